// Stand-in for the Guko realtime gateway (GukoRealtimeRecognizer, GukoConnectionPool,
// GukoAccount): realtime tasks over one WebSocket, task lookup and the wallet summary. Wallets
// start at 0; only a test's own in-process call adds money.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace WelneZo.Stubs;

public sealed class GukoTaskRecord(string key, string taskId, int maxSeconds, bool disfluencyRemoval)
{
    public string Key { get; } = key;
    public string TaskId { get; } = taskId;
    public string RequestId { get; } = "req_" + Guid.NewGuid().ToString("N");
    public int MaxSeconds { get; } = maxSeconds;
    public Ear Ear { get; } = new();
    public string Status { get; set; } = "running";
    public double BilledSeconds { get; set; }
    public long ChargedMicros { get; set; }

    /// <summary>What the gateway reports of a sentence: without fillers when the client asked.</summary>
    public string Text(Sentence s) => disfluencyRemoval ? ChatStub.WithoutFillers(s.Text) : s.Text;
}

public sealed class GukoGateway
{
    public const long MicrosPerSecond = 100;
    private readonly ConcurrentDictionary<string, long> wallets = new();
    private readonly ConcurrentDictionary<string, GukoTaskRecord> tasks = new();

    public long Balance(string key) => wallets.GetValueOrDefault(key);
    public void Credit(string key, long micros) => wallets.AddOrUpdate(key, micros, (_, held) => held + micros);

    public GukoTaskRecord Open(string key, string taskId, int maxSeconds, bool disfluencyRemoval)
    {
        var task = new GukoTaskRecord(key, taskId, maxSeconds, disfluencyRemoval);
        tasks[task.RequestId] = task;
        return task;
    }

    public GukoTaskRecord? Find(string key, string requestId)
        => tasks.TryGetValue(requestId, out var task) && task.Key == key ? task : null;

    /// <summary>Charges whole seconds of the audio that arrived.</summary>
    public void Charge(GukoTaskRecord task)
    {
        task.BilledSeconds = Math.Ceiling(task.Ear.AudioMs / 1000.0);
        task.ChargedMicros = (long)task.BilledSeconds * MicrosPerSecond;
        task.Status = "charged";
        wallets.AddOrUpdate(task.Key, -task.ChargedMicros, (_, held) => held - task.ChargedMicros);
    }
}

public static class GukoStub
{
    public static void Map(WebApplication app)
    {
        var gateway = app.Services.GetRequiredService<GukoGateway>();
        app.Map("/api/v1/audio/realtime", async context =>
        {
            if (Key(context) is not { } key) { Refuse(context, 401, "INVALID_API_KEY"); return; }
            if (gateway.Balance(key) < 5 * GukoGateway.MicrosPerSecond) { Refuse(context, 402, "INSUFFICIENT_BALANCE"); return; }
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            var maxSeconds = int.TryParse(context.Request.Query["max_seconds"], out var max) && max > 0 ? max : 180;
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            GukoTaskRecord? task = null;
            try
            {
                // Tasks run one after another on the connection.
                while (await PlatformStub.Receive(socket) is ({ } data, var type))
                {
                    if (type == WebSocketMessageType.Binary)
                    {
                        if (task is { Status: "running" }) await HearAsync(socket, gateway, task, data);
                        continue;
                    }
                    using var message = JsonDocument.Parse(data);
                    var header = message.RootElement.GetProperty("header");
                    switch (header.GetProperty("action").GetString())
                    {
                        case "run-task":
                            var payload = message.RootElement.GetProperty("payload");
                            var removal = payload.GetProperty("parameters").TryGetProperty("disfluency_removal_enabled", out var enabled) && enabled.GetBoolean();
                            task = gateway.Open(key, header.GetProperty("task_id").GetString() ?? "", maxSeconds, removal);
                            var model = payload.GetProperty("model").GetString();
                            await PlatformStub.Send(socket, new { header = new { @event = "task-started", task_id = task.TaskId, attributes = new { guko = new { request_id = task.RequestId, max_seconds = maxSeconds, model } } } });
                            break;
                        case "finish-task" when task is { Status: "running" }:
                            await FinishAsync(socket, gateway, task, limitReached: false);
                            break;
                    }
                }
            }
            finally
            {
                // A connection that drops mid-task drains it: the open sentence ends where the
                // audio stopped and the task is charged for what arrived.
                if (task is not null)
                    lock (task)
                        if (task.Status == "running") { task.Ear.End(_ => { }); gateway.Charge(task); }
            }
        });
        app.MapGet("/api/v1/audio/realtime/tasks/{requestId}", (HttpContext context, string requestId) =>
        {
            if (Key(context) is not { } key) return Results.Unauthorized();
            if (gateway.Find(key, requestId) is not { } task) return Results.NotFound();
            lock (task)
                return Results.Json(new
                {
                    status = task.Status,
                    audio_ms = task.Ear.AudioMs,
                    billed_seconds = task.BilledSeconds,
                    charged_micros = task.ChargedMicros,
                    sentences = task.Ear.Sentences.Where(s => s.Final)
                        .Select(s => new { sentence_id = s.Id, begin_time = s.Begin, end_time = s.End, text = task.Text(s) })
                });
        });
        app.MapGet("/api/v1/account/summary", (HttpContext context) =>
            Key(context) is { } key ? Results.Json(new { wallet = new { availableMicros = gateway.Balance(key) } }) : Results.Unauthorized());
    }

    private static string? Key(HttpContext context)
        => StubServer.Bearer(context) is { } key && key.StartsWith("tfk_", StringComparison.Ordinal) ? key : null;

    private static void Refuse(HttpContext context, int status, string code)
    {
        context.Response.StatusCode = status;
        context.Response.Headers["X-Error-Code"] = code;
    }

    /// <summary>Audio past max_seconds ends the task at the limit.</summary>
    private static async Task HearAsync(WebSocket socket, GukoGateway gateway, GukoTaskRecord task, byte[] data)
    {
        var room = task.MaxSeconds * 32000L - task.Ear.Bytes;
        var changed = new List<object>();
        lock (task) task.Ear.Take(data.AsSpan(0, (int)Math.Min(room, data.Length)), s => changed.Add(Result(task, s)));
        foreach (var result in changed) await PlatformStub.Send(socket, result);
        if (data.Length > room) await FinishAsync(socket, gateway, task, limitReached: true);
    }

    private static async Task FinishAsync(WebSocket socket, GukoGateway gateway, GukoTaskRecord task, bool limitReached)
    {
        var changed = new List<object>();
        lock (task)
        {
            task.Ear.End(s => changed.Add(Result(task, s)));
            gateway.Charge(task);
        }
        foreach (var result in changed) await PlatformStub.Send(socket, result);
        await PlatformStub.Send(socket, new
        {
            header = new { @event = "task-finished", task_id = task.TaskId },
            payload = new
            {
                usage = new
                {
                    billed_seconds = task.BilledSeconds,
                    duration = task.Ear.AudioMs / 1000.0,
                    audio_ms = task.Ear.AudioMs,
                    charged_micros = task.ChargedMicros,
                    billing = "charged",
                    requestId = task.RequestId,
                    limit_reached = limitReached
                }
            }
        });
    }

    private static object Result(GukoTaskRecord task, Sentence s) => new
    {
        header = new { @event = "result-generated", task_id = task.TaskId },
        payload = new { output = new { sentence = new { sentence_id = s.Id, begin_time = s.Begin, end_time = s.End, text = task.Text(s), sentence_end = s.Final } } }
    };
}
