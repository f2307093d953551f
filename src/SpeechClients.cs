/*
 * Streams 16 kHz mono PCM16 audio from a channel to a speech recognizer and reports recognized
 * text through a callback. Recognizers.Create picks the implementation from settings, and
 * ReplayAsync feeds a WAV file through a bounded channel to it, linking cancellation so that
 * either side ending stops the other. AliRecognizer and VolcRecognizer each open a WebSocket, send
 * a start request, run a receive loop alongside the audio send loop, then send a finishing message
 * and wait up to ten seconds for the loop to end. SocketMessages reassembles fragmented frames,
 * and VolcProtocol builds and parses the binary framing used by VolcRecognizer.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace WelneZo;

public static class Recognizers
{
    /// <summary>
    /// GukoEnabled takes precedence over Provider; any provider string not matched here, "local"
    /// included, falls through to LocalRecognizer.
    /// </summary>
    public static IRecognizer Create(Settings s) => s.GukoEnabled
        ? new GukoRealtimeRecognizer(GukoOptions.From(s)) { PreStartBufferBytes = GukoDefaults.AppPreStartBufferBytes }
        : s.Provider switch
        {
            "platform" => new PlatformRecognizer(s),
            "volc" => new VolcRecognizer(s.VolcKey, s.VolcResource),
            "aliyun" => new AliRecognizer(s.AliKey, s.AliEndpoint, s.AliModel),
            _ => new LocalRecognizer()
        };

    public static async Task<string> ReplayAsync(string path, Settings settings, Action<string> onText,
        CancellationToken token)
    {
        // Ten slots of 6400-byte chunks hold at most 64000 bytes, two seconds of audio, so the
        // producer waits whenever the recognizer falls behind.
        var channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(10)
        {
            SingleReader = true,
            SingleWriter = true
        });
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        var recognizer = Create(settings);
        var recognition = recognizer.RunAsync(channel.Reader, onText, linked.Token);
        // Once recognition ends for any reason, cancelling the linked token stops the producer,
        // which could otherwise block forever writing to a full channel nobody reads.
        _ = recognition.ContinueWith(_ => linked.Cancel(), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        var producer = Task.Run(async () =>
        {
            try
            {
                using var wav = new NAudio.Wave.WaveFileReader(path);
                if (wav.WaveFormat.SampleRate != 16_000 || wav.WaveFormat.Channels != 1 ||
                    wav.WaveFormat.BitsPerSample != 16)
                    throw new InvalidDataException("录音格式必须为 16kHz 单声道 PCM16。");
                // 6400 bytes is 200 ms: 16000 samples per second times 2 bytes is 32 bytes per
                // millisecond.
                var buffer = new byte[6400];
                int size;
                while ((size = wav.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The slice is copied because the next Read overwrites buffer while the
                    // recognizer may still hold the previous chunk.
                    await channel.Writer.WriteAsync(buffer.AsSpan(0, size).ToArray(), linked.Token);
                    // Remote providers receive the file at realtime speed (32 bytes per millisecond).
                    if (settings.Provider != "local") await Task.Delay(size / 32, linked.Token);
                }
            }
            finally { channel.Writer.TryComplete(); }
        }, token);
        try
        {
            // Awaiting both tasks surfaces a failure from either side; the filter below treats
            // only an early, successful recognizer stop as normal.
            await Task.WhenAll([producer, recognition]);
        }
        catch when (recognition.IsCompletedSuccessfully && producer.IsCanceled && !token.IsCancellationRequested)
        {
            // Recognition finished first (the platform stops at its quota) and stopped the
            // producer: that is no failure.
        }
        catch
        {
            // Whichever task is still running is cancelled, and the producer's own error is
            // swallowed so it does not mask the one already caught.
            linked.Cancel();
            try
            {
                await producer;
            }
            catch
            {
            }

            // A faulted recognizer's exception is rethrown in place of the caught one, since
            // awaiting it throws before the bare rethrow runs.
            if (recognition.IsFaulted) await recognition;
            throw;
        }

        // Only PlatformRecognizer exposes a final text here; for the others the result is an empty
        // string and all text has already gone through onText.
        return recognizer is PlatformRecognizer platform ? platform.FinalText : "";
    }
}

public static class SocketMessages
{
    /// <summary>
    /// Reads frames into one buffer until EndOfMessage. A Close frame throws IOException rather
    /// than returning partial data, and the 4 MiB limit is checked after each fragment, so an
    /// oversized message fails before it is fully read.
    /// </summary>
    public static async Task<byte[]> Receive(ClientWebSocket socket, CancellationToken token)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close)
                throw new IOException("识别连接已断开，已保留收到的文字与录音。");
            output.Write(buffer, 0, result.Count);
            if (output.Length > 4 * 1024 * 1024) throw new InvalidDataException("识别响应过大。");
        } while (!result.EndOfMessage);
        return output.ToArray();
    }

    /// <summary>
    /// Anonymous objects serialize with default options, so the property names written by callers,
    /// such as task_id, go on the wire unchanged.
    /// </summary>
    public static Task SendJson(ClientWebSocket socket, object value, CancellationToken token) =>
        socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(value)), WebSocketMessageType.Text,
            true, token);
}

public sealed class AliRecognizer(string key, string endpoint, string model) : IRecognizer
{
    public async Task RunAsync(ChannelReader<byte[]> audio, Action<string> text, CancellationToken cancellation)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("请在设置中填写阿里云 API Key；录音仍会保存。");
        // Only an absolute wss URI is accepted, so the API key in the Authorization header is
        // never sent over plain ws.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != "wss")
            throw new InvalidOperationException("阿里云地址必须以 wss:// 开头。");
        using var socket = new ClientWebSocket();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
        // A separate linked source confines the ten-second timeout to the handshake; later sends
        // use the longer-lived linked token.
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(linked.Token))
        {
            connect.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(uri, connect.Token);
        }
        var id = Guid.NewGuid().ToString("N");
        // The same task id is used again in the finish-task message.
        await SocketMessages.SendJson(socket, new
        {
            header = new { action = "run-task", task_id = id, streaming = "duplex" },
            payload = new
            {
                task_group = "audio",
                task = "asr",
                function = "recognition",
                model,
                parameters = new { format = "pcm", sample_rate = 16000 },
                input = new { }
            }
        }, linked.Token);
        // Completed by the receive loop on task-started; asynchronous continuations keep the
        // sending code from resuming inline on the receive loop.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var receive = ReceiveLoop(socket, started, text, linked.Token);
        // If the loop ends before task-started (failure, cancellation or an early task-finished),
        // started is failed with the loop's error or a generic IOException, so the wait below
        // fails at once instead of timing out.
        _ = receive.ContinueWith(t =>
        {
            if (!started.Task.IsCompleted)
                started.TrySetException(t.Exception?.InnerException ?? new IOException("识别服务启动失败。"));
        }, TaskScheduler.Default);
        try
        {
            // Audio is held until the service accepts the task; after ten seconds WaitAsync throws
            // TimeoutException.
            await started.Task.WaitAsync(TimeSpan.FromSeconds(10), linked.Token);
            await foreach (var bytes in audio.ReadAllAsync(linked.Token))
            {
                // If the receive loop has already ended, for example on task-failed, awaiting it
                // rethrows its error and sending stops.
                if (receive.IsCompleted) await receive;
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, linked.Token);
            }
            await SocketMessages.SendJson(socket, new
            {
                header = new { action = "finish-task", task_id = id, streaming = "duplex" },
                payload = new { input = new { } }
            }, linked.Token);
            // After finish-task the loop ends when task-finished arrives; ten seconds is the
            // limit.
            await receive.WaitAsync(TimeSpan.FromSeconds(10), linked.Token);
        }
        finally
        {
            // Cancelling and aborting ends the receive loop even when sending failed; its
            // exception is ignored so the send path's outcome is the one reported.
            linked.Cancel();
            socket.Abort();
            try { await receive; }
            catch { }
        }
    }

    private static async Task ReceiveLoop(ClientWebSocket socket, TaskCompletionSource started,
        Action<string> text, CancellationToken token)
    {
        var transcript = new TranscriptBuffer();
        while (true)
        {
            // A message without header or header.event throws from GetProperty and ends the loop
            // with that error.
            using var response = JsonDocument.Parse(await SocketMessages.Receive(socket, token));
            var root = response.RootElement;
            var header = root.GetProperty("header");
            var eventName = header.GetProperty("event").GetString();
            if (eventName == "task-started") started.TrySetResult();
            if (eventName == "task-finished") break;
            if (eventName == "task-failed")
            {
                var code = header.TryGetProperty("error_code", out var errorCode)
                    ? errorCode.GetString() : "未知";
                throw new IOException("阿里云识别失败（" + code + "），请检查密钥、模型权限及额度。");
            }
            // task-started also reaches here and is skipped, as is any other event that is not
            // result-generated.
            if (eventName != "result-generated") continue;
            var output = root.GetProperty("payload").GetProperty("output");
            if (output.TryGetProperty("sentence", out var sentence) && ParseSentence(sentence, transcript))
                text(transcript.Text);
        }
    }

    /// <summary>
    /// Returns false for heartbeats and for missing or blank text. The sentence key is sentence_id
    /// when present, otherwise begin_time, which must then exist or GetProperty throws. On true the
    /// caller forwards the buffer's whole Text, not just this sentence.
    /// </summary>
    public static bool ParseSentence(JsonElement sentence, TranscriptBuffer buffer)
    {
        if (sentence.TryGetProperty("heartbeat", out var heartbeat) &&
            heartbeat.ValueKind == JsonValueKind.True)
            return false;
        if (!sentence.TryGetProperty("text", out var content) ||
            string.IsNullOrWhiteSpace(content.GetString()))
            return false;
        var key = sentence.TryGetProperty("sentence_id", out var id)
            ? id.GetInt64() : sentence.GetProperty("begin_time").GetInt64();
        buffer.Sentence(key, content.GetString()!);
        return true;
    }
}

public static class VolcProtocol
{
    /// <summary>
    /// The payload is always gzip-compressed. Byte 0 is 0x11; byte 1 holds type and flags; byte 2
    /// holds serialization and compression 1 (gzip); byte 3 stays zero. With a sequence and 100
    /// compressed bytes the array is 112 bytes: sequence at 4 to 7, size at 8 to 11, data from 12.
    /// </summary>
    public static byte[] Encode(byte type, byte flags, byte serialization, byte[] payload, int? sequence = null)
    {
        using var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            gzip.Write(payload);
        var data = compressed.ToArray();
        var header = sequence is null ? 8 : 12;
        var bytes = new byte[header + data.Length];
        // Flag bit 0 announces the sequence field, so the flag and the argument must agree or the
        // receiver would misread the header length.
        if (((flags & 0b0001) != 0) != sequence is not null) throw new ArgumentException("序号标记与序号字段不匹配。");
        bytes[0] = 0x11;
        bytes[1] = (byte)((type << 4) | flags);
        bytes[2] = (byte)((serialization << 4) | 1);
        if (sequence is not null) BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4, 4), sequence.Value);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(header - 4, 4), data.Length);
        data.CopyTo(bytes, header);
        return bytes;
    }

    public static (string Text, bool Final) Decode(byte[] packet)
    {
        if (packet.Length < 8 || packet[0] >> 4 != 1)
            throw new InvalidDataException("无法解析语音识别响应。");
        // The low nibble of byte 0 counts 4-byte header words, so 0x11 gives a 4-byte base header;
        // anything under 4 is rejected below.
        var offset = (packet[0] & 0x0f) * 4;
        // Checks against the current offset, which the local function captures and so sees each
        // advance.
        void Require(int count)
        {
            if (offset + count > packet.Length) throw new InvalidDataException("识别响应不完整。");
        }
        var type = packet[1] >> 4;
        var flags = packet[1] & 0x0f;
        if (offset < 4) throw new InvalidDataException("识别响应头长度异常。");
        // Type 0b1111 is an error frame: a 4-byte code, then optionally a size and a body that is
        // gunzipped when the compression nibble is 1.
        if (type == 0b1111)
        {
            Require(4);
            var code = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset, 4));
            offset += 4;
            var detail = "";
            // The detail is read only if bytes remain after the code; otherwise ServiceError gets
            // an empty string.
            if (offset < packet.Length)
            {
                Require(4);
                var size = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset, 4));
                offset += 4;
                if (size is < 0 or > 4 * 1024 * 1024)
                    throw new InvalidDataException("识别错误响应大小异常。");
                Require(size);
                using var raw = new MemoryStream(packet, offset, size);
                using Stream body = (packet[2] & 0x0f) == 1
                    ? new GZipStream(raw, CompressionMode.Decompress) : raw;
                using var reader = new StreamReader(body, Encoding.UTF8);
                detail = reader.ReadToEnd();
            }
            throw ServiceError(code, detail);
        }
        // Any type other than 0b1001 yields empty, non-final text, which the receive loop skips.
        if (type != 0b1001) return ("", false);
        // Flag bit 0 marks a 4-byte sequence field, skipped because only the payload matters here.
        if ((flags & 0b0001) != 0) { Require(4); offset += 4; }
        Require(4);
        var length = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(offset, 4));
        offset += 4;
        if (length is < 0 or > 4 * 1024 * 1024) throw new InvalidDataException("识别响应大小异常。");
        Require(length);
        using var stream = new MemoryStream(packet, offset, length);
        using Stream jsonStream = (packet[2] & 0x0f) == 1
            ? new GZipStream(stream, CompressionMode.Decompress)
            : stream;
        using var document = JsonDocument.Parse(jsonStream);
        // A JSON code other than 0, 1000 or 20000000 is treated as a service error; a missing or
        // non-integer code passes.
        if (document.RootElement.TryGetProperty("code", out var responseCode) &&
            responseCode.TryGetInt32(out var responseValue) && responseValue != 0 && responseValue != 1000 &&
            responseValue != 20_000_000)
            throw ServiceError((uint)responseValue, document.RootElement.ToString());
        var root = document.RootElement;
        // Flag bit 1 or a true is_last_package marks the final response; the result text is read
        // from payload_msg when that wrapper is present, otherwise from the root.
        var final = (flags & 0b0010) != 0 || (root.TryGetProperty("is_last_package", out var last) &&
            last.ValueKind == JsonValueKind.True);
        if (root.TryGetProperty("payload_msg", out var payload)) root = payload;
        var text = root.TryGetProperty("result", out var result) &&
            result.ValueKind == JsonValueKind.Object &&
            result.TryGetProperty("text", out var value)
            ? value.GetString() ?? "" : "";
        return (text, final);
    }

    /// <summary>
    /// Keywords are tested on the lowercased detail in a fixed order and the first match wins, so a
    /// detail containing both "token" and "quota" gets the quota message; code 45000000 is used
    /// only when no keyword matched.
    /// </summary>
    public static IOException ServiceError(uint code, string detail)
    {
        var lower = detail.ToLowerInvariant();
        var reason = lower.Contains("quota") || lower.Contains("balance") ||
            lower.Contains("credit")
            ? "服务额度不足或达到并发限制，请查看控制台额度、余额及并发用量。"
            : lower.Contains("grant") || lower.Contains("permission") ||
            lower.Contains("access denied") || lower.Contains("not activated")
            ? "当前密钥没有此语音服务的使用权限。请在密钥所属项目开通豆包流式语音识别 2.0 小时版。"
            : lower.Contains("api key") || lower.Contains("api-key") ||
            lower.Contains("authentication") || lower.Contains("token")
            ? "密钥验证未通过，请复制新版控制台的完整 API Key。"
            : lower.Contains("audio") || lower.Contains("format") || lower.Contains("payload")
            ? "服务拒绝了音频或请求格式，请保留录音并检查接入协议。"
            : code == 45_000_000
            ? "服务拒绝请求，请核对模型是否已开通、密钥所属项目及可用额度。"
            : "服务返回异常，请检查服务状态；文字与录音仍会保留。";
        return new IOException($"火山引擎识别失败（{code}）：{reason}");
    }
}

public sealed class VolcRecognizer(string key, string resource) : IRecognizer
{
    public async Task RunAsync(ChannelReader<byte[]> audio, Action<string> text, CancellationToken cancellation)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("请在设置中填写火山引擎 API Key；录音仍会保存。");
        // Only the four listed resource ids pass; anything else throws before a connection is
        // made.
        ValidateResource(resource);
        using var socket = new ClientWebSocket();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        socket.Options.SetRequestHeader("X-Api-Key", key);
        socket.Options.SetRequestHeader("X-Api-Resource-Id", resource);
        var requestId = Guid.NewGuid().ToString();
        socket.Options.SetRequestHeader("X-Api-Request-Id", requestId);
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(linked.Token))
        {
            connect.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.ConnectAsync(new Uri("wss://openspeech.bytedance.com/api/v3/sauc/bigmodel_async"),
                connect.Token);
        }
        // The start request is sent as type 0b0001 with sequence 1; audio packets follow as type
        // 0b0010 with raw serialization and rising sequence numbers.
        var requestBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            user = new { uid = "welnezo-desktop" },
            audio = new { format = "pcm", codec = "raw", rate = 16000, bits = 16, channel = 1 },
            request = new
            {
                model_name = "bigmodel",
                result_type = "full",
                enable_itn = true,
                enable_punc = true,
                enable_ddc = true,
                show_utterances = true
            }
        });
        var sequence = 1;
        await socket.SendAsync(new ArraySegment<byte>(VolcProtocol.Encode(0b0001, 0b0001, 0b0001, requestBytes, sequence)),
            WebSocketMessageType.Binary, true, linked.Token);
        var receive = ReceiveLoop(socket, text, linked.Token);
        try
        {
            byte[]? pending = null;
            await foreach (var bytes in audio.ReadAllAsync(linked.Token))
            {
                // One audio packet is held back so the last packet can be marked with the
                // negative-sequence terminator.
                if (receive.IsCompleted) await receive;
                // Empty chunks are skipped so they are never sent or held back as the terminating
                // packet.
                if (bytes.Length == 0) continue;
                if (pending is not null)
                    await socket.SendAsync(new ArraySegment<byte>(VolcProtocol.Encode(0b0010, 0b0001, 0,
                        pending, ++sequence)), WebSocketMessageType.Binary, true, linked.Token);
                pending = bytes;
            }
            // The held chunk goes out with flags 0b0011 and a negated sequence: after chunks A, B
            // and C, A is sent as 2, B as 3 and C as -4. With no audio at all, 6400 zero bytes are
            // sent instead.
            await socket.SendAsync(new ArraySegment<byte>(VolcProtocol.Encode(0b0010, 0b0011, 0,
                pending ?? new byte[6400], -(++sequence))), WebSocketMessageType.Binary, true, linked.Token);
            await receive.WaitAsync(TimeSpan.FromSeconds(10), linked.Token);
        }
        catch (IOException error)
        {
            // Only IOExceptions get the request id appended; other exceptions pass through
            // unchanged.
            throw new IOException(error.Message + " 请求编号：" + requestId, error);
        }
        finally
        {
            linked.Cancel();
            socket.Abort();
            try { await receive; }
            catch { }
        }
    }

    public static void ValidateResource(string resource)
    {
        if (resource is not "volc.seedasr.sauc.duration" and not "volc.seedasr.sauc.concurrent" and
            not "volc.bigasr.sauc.duration" and not "volc.bigasr.sauc.concurrent")
            throw new InvalidOperationException("资源 ID 应填写语音模型编号，例如 volc.seedasr.sauc.duration（2.0 小时版），不能填写 API Key 的名称。");
    }

    /// <summary>
    /// Runs until a decoded packet is final; blank text is not forwarded, and error frames throw
    /// out of the loop through Decode.
    /// </summary>
    private static async Task ReceiveLoop(ClientWebSocket socket, Action<string> text, CancellationToken token)
    {
        bool final;
        do
        {
            var (value, isFinal) = VolcProtocol.Decode(await SocketMessages.Receive(socket, token));
            final = isFinal;
            if (!string.IsNullOrWhiteSpace(value)) text(value);
        } while (!final);
    }
}
