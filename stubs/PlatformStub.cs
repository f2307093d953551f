// Stand-in for the maker's platform: sign-in, quota and speech (PlatformRecognizer, AccountPanel).
// Accounts live in memory and start unpaid; only a test's own in-process call adds seconds.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace WelneZo.Stubs;

public sealed class PlatformAccounts
{
    private sealed class Account(string password) { public string Password = password; public int Seconds; }
    private readonly ConcurrentDictionary<string, Account> accounts = new();
    private readonly ConcurrentDictionary<string, string> tokens = new();

    /// <summary>The first login with a password of at least 8 characters creates the account.</summary>
    public string? Login(string username, string password)
    {
        if (password.Length < 8 || accounts.GetOrAdd(username, _ => new(password)).Password != password) return null;
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = username;
        return token;
    }

    public void Logout(string token) => tokens.TryRemove(token, out _);
    public string? User(string? token) => token is not null && tokens.TryGetValue(token, out var user) ? user : null;
    public int Seconds(string user) { lock (accounts[user]) return accounts[user].Seconds; }
    public void Credit(string user, int seconds) { lock (accounts[user]) accounts[user].Seconds += seconds; }
    public void Deduct(string user, int seconds) { lock (accounts[user]) accounts[user].Seconds = Math.Max(0, accounts[user].Seconds - seconds); }
}

public static class PlatformStub
{
    public static void Map(WebApplication app)
    {
        var accounts = app.Services.GetRequiredService<PlatformAccounts>();
        app.MapPost("/api/auth/login", async (HttpContext context) =>
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body);
            var username = body.RootElement.GetProperty("username").GetString() ?? "";
            var token = accounts.Login(username, body.RootElement.GetProperty("password").GetString() ?? "");
            return token is null ? Results.Unauthorized() : Results.Json(new { token, user = new { username, role = "user" } });
        });
        app.MapGet("/api/me", (HttpContext context) =>
            accounts.User(StubServer.Bearer(context)) is { } user ? Results.Json(new { seconds = accounts.Seconds(user) }) : Results.Unauthorized());
        app.MapPost("/api/auth/logout", (HttpContext context) =>
        {
            if (StubServer.Bearer(context) is { } token) accounts.Logout(token);
            return Results.Ok();
        });
        app.Map("/api/speech", async context =>
        {
            if (accounts.User(StubServer.Bearer(context)) is not { } user) { context.Response.StatusCode = 401; return; }
            var seconds = accounts.Seconds(user);
            if (seconds <= 0) { context.Response.StatusCode = 402; return; }
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await Send(socket, new { type = "ready", maxSeconds = seconds });
            var ear = new Ear();
            var polish = false;
            while (await Receive(socket) is ({ } data, var type))
            {
                if (type == WebSocketMessageType.Binary)
                {
                    var before = ear.Text;
                    ear.Take(data, _ => { });
                    if (ear.Text != before) await Send(socket, new { type = "partial", text = ear.Text });
                    continue;
                }
                using var message = JsonDocument.Parse(data);
                switch (message.RootElement.GetProperty("type").GetString())
                {
                    case "start":
                        polish = message.RootElement.TryGetProperty("polish", out var p) && p.ValueKind == JsonValueKind.True;
                        break;
                    case "finish":
                        ear.End(_ => { });
                        await Send(socket, new { type = "complete", text = ear.Text, finalText = polish ? ChatStub.Polish(ear.Text) : ear.Text });
                        accounts.Deduct(user, (int)Math.Ceiling(ear.Bytes / 32000.0));
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                }
            }
        });
    }

    internal static Task Send(WebSocket socket, object value)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>One whole message; null data when the peer closed or dropped.</summary>
    internal static async Task<(byte[]? Data, WebSocketMessageType Type)> Receive(WebSocket socket)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        try
        {
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return (null, result.MessageType);
                output.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return (output.ToArray(), result.MessageType);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException)
        {
            return (null, WebSocketMessageType.Close);
        }
    }
}
