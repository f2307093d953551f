/*
 * Streams recorded audio to the cloud speech platform over a WebSocket and collects the recognized
 * text. It checks the login token and endpoint, then connects with a bearer header. It waits for a
 * "ready" message that gives the time budget and sends "start". A background loop reads server
 * messages into RawText, FinalText and Warning and passes text to the callback. Meanwhile the
 * caller's thread sends audio chunks until the channel ends or the byte cap is hit, then sends
 * "finish" and waits for the "complete" message.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace WelneZo;

public sealed class PlatformRecognizer(Settings settings) : IRecognizer
{
    /// <summary>
    /// Overwritten by every "partial" message and again by "complete", so it holds the latest
    /// recognized text even if the session fails midway.
    /// </summary>
    public string RawText { get; private set; } = "";
    /// <summary>
    /// Set only by a "complete" message; falls back to RawText when the server's finalText is null.
    /// </summary>
    public string FinalText { get; private set; } = "";
    public string Warning { get; private set; } = "";
    /// <summary>
    /// Raised after "finish" is sent, and only when the bytes sent reached maxSeconds * 32000.
    /// </summary>
    public event Action? BudgetReached;

    public async Task RunAsync(ChannelReader<byte[]> audio, Action<string> text, CancellationToken token)
    {
        if (settings.PlatformToken.Length == 0)
            throw new InvalidOperationException("请点击“账号与额度”登录云笺平台。");
        var endpoint = new Uri(settings.PlatformEndpoint);
        // Plain ws is allowed only for loopback hosts; any other non-https endpoint is rejected
        // before a socket is opened.
        if (endpoint.Scheme != "https" && !endpoint.IsLoopback)
            throw new InvalidOperationException("平台地址必须使用 HTTPS。");
        using var socket = new ClientWebSocket();
        // The linked source lets the finally block stop the receive loop and the audio read
        // together without cancelling the caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        socket.Options.SetRequestHeader("Authorization", "Bearer " + settings.PlatformToken);
        // UriBuilder keeps the host and port, swaps http(s) for ws(s) and replaces the path.
        var uri = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == "https" ? "wss" : "ws",
            Path = "/api/speech"
        }.Uri;
        try
        {
            // The 10-second limit covers only the handshake; a timeout surfaces as a cancellation
            // exception, not as the IOException below.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(uri, connectTimeout.Token);
        }
        catch (WebSocketException)
        {
            throw new IOException("平台连接失败，请检查登录状态、可用额度或稍后重试。录音已保留。");
        }

        // The first message must have type "ready"; if "type" or "maxSeconds" is missing,
        // GetProperty throws.
        var started = await SocketMessages.Receive(socket, token);
        int maxSeconds;
        using (var json = JsonDocument.Parse(started))
        {
            if (json.RootElement.GetProperty("type").GetString() != "ready")
                throw new IOException("平台暂时无法开始听写。");
            maxSeconds = json.RootElement.GetProperty("maxSeconds").GetInt32();
        }
        long sent = 0;
        await SocketMessages.SendJson(socket, new
        {
            type = "start",
            polish = settings.PolishEnabled
        }, token);

        // Runs alongside the send loop; it returns on "complete", throws on "error" and ignores
        // any other message type.
        var receiveTask = Task.Run(async () =>
        {
            while (true)
            {
                var bytes = await SocketMessages.Receive(socket, linked.Token);
                using var json = JsonDocument.Parse(bytes);
                var message = json.RootElement;
                var type = message.GetProperty("type").GetString();
                if (type == "partial")
                {
                    RawText = message.GetProperty("text").GetString() ?? "";
                    text(RawText);
                    continue;
                }
                if (type == "complete")
                {
                    RawText = message.GetProperty("text").GetString() ?? "";
                    FinalText = message.GetProperty("finalText").GetString() ?? RawText;
                    Warning = message.TryGetProperty("warning", out var warning)
                        ? warning.GetString() ?? ""
                        : "";
                    text(RawText);
                    return;
                }
                if (type == "error")
                {
                    var error = message.GetProperty("text").GetString();
                    // The server's error text goes to the callback before the throw, so the caller
                    // can show it.
                    if (!string.IsNullOrWhiteSpace(error)) text(error);
                    throw new IOException("平台听写未完成，已有文字与录音已保留，本次未扣费。");
                }
            }
        }, linked.Token);

        try
        {
            await foreach (var chunk in audio.ReadAllAsync(linked.Token))
            {
                // If the receive loop already ended on "complete" or "error", awaiting it returns
                // or rethrows, and no "finish" is sent.
                if (receiveTask.IsCompleted)
                {
                    await receiveTask;
                    return;
                }
                // For example, maxSeconds 60 gives a cap of 1,920,000 bytes; with 1,918,000 sent
                // and a 4,000-byte chunk, only 2,000 bytes go out, sent reaches the cap and the
                // loop stops.
                long remaining = maxSeconds * 32000L - sent;
                if (remaining <= 0) break;
                int count = (int)Math.Min(chunk.Length, remaining);
                await socket.SendAsync(chunk.AsMemory(0, count), WebSocketMessageType.Binary,
                    true, linked.Token);
                sent += count;
                if (sent >= maxSeconds * 32000L) break;
            }
            // Reached both when the audio channel completes and when the byte cap breaks the loop.
            await SocketMessages.SendJson(socket, new { type = "finish" }, linked.Token);
            if (sent >= maxSeconds * 32000L) BudgetReached?.Invoke();
            // Throws TimeoutException if "complete" does not arrive within 20 seconds.
            await receiveTask.WaitAsync(TimeSpan.FromSeconds(20), linked.Token);
        }
        finally
        {
            // Cancelling and aborting ends the pending receive; its exception is swallowed because
            // the outcome was already decided above.
            linked.Cancel();
            socket.Abort();
            try { await receiveTask; } catch { }
        }
    }
}
