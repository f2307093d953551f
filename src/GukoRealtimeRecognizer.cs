/*
 * Streams PCM audio from a channel into a chain of recognition tasks over pooled WebSocket
 * connections and merges their transcripts into RawText. RunAsync regroups incoming chunks into
 * fixed-size frames and holds back leading silence. It then pushes each frame through
 * SendFrameAsync, which starts a new task when the current one nears its length limit or has
 * ended, and resends frames the old task had not confirmed. Each GukoTask owns a lease, a receive
 * loop that feeds its transcript and completes Started and Completion, and the list of frames it
 * sent. After a dropped connection, RecoverAsync may ask the gateway how much audio was processed,
 * and that answer decides the resend offset. Publish joins all transcripts under publishGate and
 * calls the text callback outside it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace WelneZo;

/// <summary>
/// The service runs one task at a time on a duplex WebSocket, so a long
/// recording runs several tasks in turn behind one capture stream.
///
/// After a handover the audio the previous task had not confirmed is resent.
/// Anything that may still be missing is reported in Warning.
/// </summary>
public sealed partial class GukoRealtimeRecognizer : IRecognizer
{
    /// <summary>
    /// Key, endpoint, model and text options, read by validation, task creation and Publish.
    /// </summary>
    private GukoOptions options;
    /// <summary>
    /// Leases connections for every task; the shared pool is used when none is passed in.
    /// </summary>
    private readonly GukoConnectionPool connections;
    /// <summary>
    /// Tasks in start order, guarded by publishGate; Publish joins their transcripts in this order.
    /// A task that failed before task-started is removed again when it is retried.
    /// </summary>
    private readonly List<GukoTask> tasks = [];
    /// <summary>
    /// Guards tasks, RawText and Warning, which receive loops and background lookups touch
    /// concurrently.
    /// </summary>
    private readonly object publishGate = new();
    /// <summary>
    /// Serialises text callbacks so that concurrent publishes cannot overlap inside onText.
    /// </summary>
    private readonly object deliverGate = new();
    /// <summary>
    /// A no-op until RunAsync installs the caller's callback.
    /// </summary>
    private Action<string> onText = _ => { };
    /// <summary>
    /// Background gateway lookups started by reconnects, locked on itself and awaited by
    /// WaitRecoveriesAsync.
    /// </summary>
    private readonly List<Task> recoveries = [];
    /// <summary>
    /// Counts retries of tasks that failed before task-started, across the whole run. It is capped
    /// by MaxStartRetries and also multiplies the retry delay.
    /// </summary>
    private int startRetries;

    public GukoRealtimeRecognizer(GukoOptions options, GukoConnectionPool? pool = null)
    {
        this.options = options;
        connections = pool ?? GukoConnectionPool.Shared;
    }
    public string RawText { get; private set; } = "";
    public string FinalText { get; private set; } = "";
    public string Warning { get; private set; } = "";

    /// <summary>
    /// The newest task's id, or empty before any task has been added.
    /// </summary>
    public string TaskId => tasks.Count > 0 ? tasks[^1].TaskId : "";
    public int TaskCount => tasks.Count;
    public int Reconnects { get; private set; }
    /// <summary>
    /// Session totals; each task adds its own billing to Billing.Tasks while holding a lock on this
    /// object.
    /// </summary>
    public GukoSessionBilling Billing { get; } = new();

    /// <summary>Timing of every task that has started.</summary>
    public IReadOnlyList<GukoTaskTiming> Timings
    {
        // Returns a copied list; tasks that never received task-started have no Timing and are
        // skipped.
        get
        {
            lock (publishGate)
                return tasks.Where(t => t.Timing is not null).Select(t => t.Timing!).ToList();
        }
    }

    /// <summary>
    /// Receives every raw inbound event frame. Null unless set.
    /// </summary>
    public Action<string>? EventTap { get; init; }

    /// <summary>
    /// StartTimeout applies to each task separately, while FinishTimeout is one deadline shared by
    /// all tasks in DrainAsync.
    /// </summary>
    public TimeSpan StartTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan FinishTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public bool ProactiveRollover { get; init; } = true;
    /// <summary>
    /// Seconds before a task's limit within which a quiet frame may trigger an early rollover;
    /// ShouldRollOver caps it at half the task limit.
    /// </summary>
    public double RolloverWindowSeconds { get; init; } = 8;
    public double QuietRms { get; init; } = 600;
    /// <summary>
    /// Counts reconnects over the whole run, not per task.
    /// </summary>
    public int MaxReconnects { get; init; } = 3;
    /// <summary>
    /// Base delay; retries wait this value times the retry count, e.g. 400, 800, then 1200 ms.
    /// </summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromMilliseconds(400);

    /// <summary>Audio kept before task-started, in bytes (~2 s by default).</summary>
    public int PreStartBufferBytes { get; init; } = 2 * 16000 * 2;

    /// <summary>How long to wait between result lookups while a task is draining.</summary>
    public TimeSpan LookupRetryDelay { get; init; } = TimeSpan.FromMilliseconds(700);

    /// <summary>
    /// Longest the client will keep asking for a dropped task's result.
    /// </summary>
    public TimeSpan LookupTimeout { get; init; } = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Counts reconnects where a gateway lookup supplied the exact resend offset.
    /// </summary>
    public int LookupRecoveries { get; private set; }

    /// <summary>RMS below which a frame counts as leading silence.</summary>
    public double LeadingSilenceRms { get; init; } = 250;

    /// <summary>Audio kept before the first frame that clears the threshold.</summary>
    public int KeepBeforeSpeechMs { get; init; } = 200;

    /// <summary>Leading silence withheld from the server (unbilled).</summary>
    public long TrimmedBytes { get; private set; }

    /// <summary>Most retries of tasks that failed before they started.</summary>
    public int MaxStartRetries { get; init; } = 3;

    /// <summary>
    /// Aborts the newest task's socket without a close frame. Its receive loop then fails with a
    /// lost connection, and the next frame send goes down the reconnect path.
    /// </summary>
    public void SimulateNetworkDrop()
    {
        GukoTask? current;
        lock (publishGate) current = tasks.Count > 0 ? tasks[^1] : null;
        current?.AbortSocket();
    }

    /// <summary>
    /// Accepts any absolute wss URI after trimming, and ws only when the host is loopback; a ws URI
    /// to any other host throws.
    /// </summary>
    public static Uri ValidateEndpoint(string? endpoint)
    {
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != "wss" && !(uri.Scheme == "ws" && uri.IsLoopback))
            throw new InvalidOperationException("谷阔识别地址必须以 wss:// 开头（仅本机测试可用 ws://127.0.0.1）。");
        return uri;
    }

    /// <summary>
    /// A key must be non-blank, start with "tfk_", contain no whitespace and be at most 512
    /// characters.
    /// </summary>
    public static void ValidateKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("请在设置中填写谷阔 Key（tfk_ 开头）；录音仍会保存。");
        if (!key.StartsWith("tfk_", StringComparison.Ordinal) || key.Any(char.IsWhiteSpace) || key.Length > 512)
            throw new InvalidOperationException("谷阔 Key 应以 tfk_ 开头且不含空格，请从 guko.si 复制完整 Key。");
    }

    /// <summary>
    /// A blank model falls back to the default; the trimmed name must be on the allowed list.
    /// </summary>
    public static string ValidateModel(string? model)
    {
        var name = string.IsNullOrWhiteSpace(model) ? GukoDefaults.Model : model.Trim();
        if (!GukoDefaults.IsAllowedModel(name))
            throw new InvalidOperationException("谷阔只支持 qwen-audio-3.1-asr-flash-message 和 qwen-audio-3.1-asr-flash-streaming 两个模型。");
        return name;
    }

    /// <summary>
    /// Entries are split on newlines, commas and semicolons (ASCII and full-width). Each entry is
    /// "word", "word:weight" or "word=weight", and a missing or unparsable weight becomes 4. For
    /// example, "alpha:50, beta=9, gamma" gives alpha 50, beta 5 and gamma 4. Words that are empty
    /// or longer than 64 characters are skipped, and a repeated word takes its last weight.
    /// </summary>
    public static Dictionary<string, int> ParseVocabulary(string? text)
    {
        var words = new Dictionary<string, int>(StringComparer.Ordinal);
        var strongWeights = 0;
        foreach (var entry in (text ?? "").Split(['\n', '\r', ',', '，', ';', '；'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = entry.Split([':', '：', '='], 2, StringSplitOptions.TrimEntries);
            if (parts[0].Length == 0 || parts[0].Length > 64) continue;
            var weight = parts.Length == 2 && int.TryParse(parts[1], out var parsed) ? parsed : 4;
            // Only the first 50 entries weighted 50 keep that weight; every other weight,
            // including later 50s, is clamped to 1..5.
            weight = weight == 50 && strongWeights < 50 ? 50 : Math.Clamp(weight, 1, 5);
            if (weight == 50) strongWeights++;
            words[parts[0]] = weight;
            // Stops once 500 distinct words are stored; a repeated word does not raise the count.
            if (words.Count >= 500) break;
        }
        return words;
    }

    /// <summary>
    /// Builds the run-task message as an anonymous object that System.Text.Json serialises with the
    /// property names exactly as written. Vocabulary and disfluency removal are added only when
    /// set.
    /// </summary>
    public static object BuildRunTask(string taskId, GukoOptions o)
    {
        var parameters = new Dictionary<string, object>
        {
            ["format"] = "pcm",
            ["sample_rate"] = 16000,
            ["intermediate_result_enabled"] = true
        };
        var vocabulary = ParseVocabulary(o.Vocabulary);
        if (vocabulary.Count > 0) parameters["vocabulary"] = vocabulary;
        if (o.DisfluencyRemoval) parameters["disfluency_removal_enabled"] = true;
        return new
        {
            header = new { action = "run-task", task_id = taskId, streaming = "duplex" },
            payload = new
            {
                task_group = "audio",
                task = "asr",
                function = "recognition",
                model = string.IsNullOrWhiteSpace(o.Model) ? GukoDefaults.Model : o.Model.Trim(),
                parameters,
                input = new { }
            }
        };
    }

    /// <summary>
    /// Validates key, endpoint and model before any connection is opened. The first task is started
    /// before audio is read, so its startup overlaps with capture.
    /// </summary>
    public async Task RunAsync(ChannelReader<byte[]> audio, Action<string> text, CancellationToken cancellation)
    {
        ValidateKey(options.Key);
        var uri = ValidateEndpoint(options.Endpoint);
        ValidateModel(options.Model);
        onText = text;
        // Cancelling the linked source in finally stops waits and sends owned by this run even
        // when the caller's token was never cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var token = linked.Token;
        var completed = false;
        try
        {
            var current = await StartTaskAsync(uri, false, token);
            // Incoming chunks of any size are regrouped into frames of GukoDefaults.FrameBytes;
            // only the last frame may be shorter.
            var frame = new byte[GukoDefaults.FrameBytes];
            var filled = 0;
            // True only while trimming is enabled and the gate has not yet opened.
            var gate = LeadingSilenceRms > 0;
            var held = new Queue<byte[]>();
            // Ceiling of the kept span in bytes divided by the frame size, at least 1. For
            // example, with 3200-byte frames and 32000 bytes per second, 200 ms is 6400 bytes, so
            // 2 frames are held.
            var keepFrames = Math.Max(1,
                (KeepBeforeSpeechMs * GukoDefaults.BytesPerSecond / 1000 + frame.Length - 1) / frame.Length);
            async Task Dispatch(int length)
            {
                if (gate)
                {
                    // Keep a short stretch before speech and drop the silence
                    // before it, so idle microphone time before the user starts
                    // talking is not sent. TrimmedBytes does not count the held
                    // window — that audio is still sent once the gate opens.
                    if (!current.Started.IsCompleted && GukoText.Rms(frame, length) < LeadingSilenceRms)
                    {
                        // Copies the frame because the frame buffer is reused for the next one.
                        held.Enqueue(frame[..length]);
                        // The oldest held frame beyond the window is dropped and counted as
                        // trimmed.
                        if (held.Count > keepFrames) TrimmedBytes += held.Dequeue().Length;
                        return;
                    }
                    gate = false;
                    if (TrimmedBytes > 0)
                        GukoDiagnostics.Write($"leading silence not sent: {TrimmedBytes * 1000 / GukoDefaults.BytesPerSecond} ms");
                    // Held frames go out first, in order, so the pre-speech stretch comes before
                    // the frame that opened the gate.
                    while (held.TryDequeue(out var reserved))
                        current = await SendFrameAsync(current, reserved, reserved.Length, uri, token);
                }
                current = await SendFrameAsync(current, frame, length, uri, token);
            }
            // Reads until the writer completes the channel; cancellation ends the loop with an
            // exception.
            await using var source = audio.ReadAllAsync(token).GetAsyncEnumerator();
            while (await source.MoveNextAsync())
            {
                var chunk = source.Current;
                var offset = 0;
                while (offset < chunk.Length)
                {
                    // Takes whatever fills the frame or exhausts the chunk. With 3200-byte frames,
                    // 3000 filled and a 1000-byte chunk, it takes 200 bytes, dispatches the frame,
                    // then puts the remaining 800 into the next frame.
                    var take = Math.Min(frame.Length - filled, chunk.Length - offset);
                    Buffer.BlockCopy(chunk, offset, frame, filled, take);
                    filled += take;
                    offset += take;
                    if (filled != frame.Length) continue;
                    await Dispatch(filled);
                    filled = 0;
                }
            }
            // A final partial frame is sent with its real length.
            if (filled > 0) await Dispatch(filled);
            // If the audio ended while still gated, the held window is sent anyway.
            gate = false;
            while (held.TryDequeue(out var reserved))
                current = await SendFrameAsync(current, reserved, reserved.Length, uri, token);
            // finish-task only works on a started task, so a task that failed before starting is
            // replaced first.
            current = await EnsureStartedAsync(current, uri, token);
            await current.SendFinishAsync(token);
            // Recoveries run after draining because gateway lookups can still add text to tasks
            // that have already completed.
            await DrainAsync(token);
            await WaitRecoveriesAsync();
            // FinalText is copied from RawText only when every step above succeeded.
            completed = true;
        }
        catch (GukoServiceException) when (!cancellation.IsCancellationRequested)
        {
            // Finish the outstanding tasks so the text they confirmed is
            // kept, then surface the error.
            foreach (var task in tasks)
                await task.SendFinishAsync(CancellationToken.None);
            // Drain errors are ignored so that the original service error is the one rethrown.
            try { await DrainAsync(token); } catch { }
            throw;
        }
        finally
        {
            // Aborting an already completed task only cancels its stop token and observes its
            // exception; the last Publish keeps whatever text arrived.
            linked.Cancel();
            foreach (var task in tasks) task.Abort();
            Publish();
            if (completed) FinalText = RawText;
        }
    }

    /// <summary>Waits for every task to finish and merges pending chains.</summary>
    private async Task DrainAsync(CancellationToken token)
    {
        // One deadline for all tasks, so later tasks wait only for the time left. The 1 ms floor
        // makes an expired deadline time out at once.
        var deadline = DateTime.UtcNow + FinishTimeout;
        var timedOut = false;
        // Faults are deferred until every task has been inspected: a successor
        // may still be able to complete its predecessor's unbilled tail, and
        // throwing at the first one would discard that recovery work.
        var failures = new List<GukoServiceException>();
        // Iterates over a copy of the task list.
        foreach (var task in tasks.ToList())
        {
            try
            {
                var remaining = deadline - DateTime.UtcNow;
                await task.Completion.WaitAsync(remaining > TimeSpan.Zero ? remaining : TimeSpan.FromMilliseconds(1), token);
            }
            catch (TimeoutException) { task.Abort(); timedOut = true; }
            // A task whose end was already handled by a reconnect is not
            // reported again.
            catch (GukoServiceException ex) when (token is { IsCancellationRequested: false })
            {
                if (!task.Handled) failures.Add(ex);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        }
        Publish();
        // With no text at all, the last unhandled failure or the timeout becomes the error. Once
        // some text exists, both are reported as warnings instead.
        if (RawText.Length == 0)
        {
            if (failures.Count > 0) throw failures[^1];
            if (timedOut) throw new GukoServiceException("FINISH_TIMEOUT", "谷阔未在规定时间内返回最终结果，录音已保留。");
            return;
        }
        if (timedOut) AddWarning("谷阔未及时返回最终结果，已保留中间文字，请核对。");
        foreach (var ex in failures) AddWarning(ex.Message);
    }

    /// <summary>
    /// Loops until the frame is accepted. An ended task is continued, a task near its limit is
    /// rolled over, and a refused send waits up to 500 ms for the receive loop's fault before
    /// failing the task itself. The guard of MaxReconnects + 4 passes bounds the loop, after which
    /// a lost connection is thrown.
    /// </summary>
    private async Task<GukoTask> SendFrameAsync(GukoTask current, byte[] frame, int length, Uri uri, CancellationToken token)
    {
        var guard = 0;
        while (guard < MaxReconnects + 4)
        {
            if (current.Completion.IsCompleted)
            {
                current = await ContinueAfterEndAsync(current, uri, token);
            }
            else if (ProactiveRollover && current.ShouldRollOver(frame, length, RolloverWindowSeconds, QuietRms))
            {
                // The old task keeps delivering results on its own receive loop, and the same
                // frame is retried on the new task.
                await current.SendFinishAsync(token);
                current = await StartTaskAsync(uri, false, token);
            }
            else if (await current.TrySendAudioAsync(frame, length, token))
            {
                return current;
            }
            else
            {
                // Sealed but not faulted yet: wait (bounded) for the fault.
                await Task.WhenAny(current.Completion, Task.Delay(500, CancellationToken.None));
                if (!current.Completion.IsCompleted)
                    current.Fail(new GukoServiceException("CONNECTION_LOST", GukoErrors.Describe("CONNECTION_LOST")));
            }
            guard++;
        }
        throw new GukoServiceException("CONNECTION_LOST", GukoErrors.Describe("CONNECTION_LOST"));
    }

    /// <summary>
    /// Marks the task handled so DrainAsync does not report its failure again, then decides the
    /// replay list and the next task from how the task ended. Exceptions not matched below
    /// propagate to the caller.
    /// </summary>
    private async Task<GukoTask> ContinueAfterEndAsync(GukoTask ended, Uri uri, CancellationToken token)
    {
        ended.Handled = true;
        var replay = new List<byte[]>();
        GukoTask next;
        try
        {
            await ended.Completion;   // rethrows a task failure below
            if (ended.Billing.LimitReached)
            {
                // Resends from the billed audio position, or from MaxBytes if none is known. For
                // example, AudioMs 300000 gives an offset of 300 seconds of bytes, and the frame
                // straddling that offset is included.
                replay = ended.FramesAfter(ended.Billing.AudioMs is { } audioMs ? audioMs * GukoDefaults.BytesPerSecond / 1000 : ended.MaxBytes);
                AddWarning("单次识别达到谷阔时长上限，已自动续接" + (replay.Count > 0 ? "并补发被截断的音频" : "") + "；请核对衔接处。");
            }
            next = await StartTaskAsync(uri, false, token);
        }
        catch (GukoServiceException ex) when (!ended.WasStarted && GukoErrors.TransientStart(ex.Code)
            && startRetries < MaxStartRetries && !token.IsCancellationRequested)
        {
            // The task failed before task-started, so none of its audio was
            // processed: resend all of it on a fresh task.
            startRetries++;
            // Every sent frame is replayed, and the task is removed so its empty transcript is not
            // joined.
            replay = ended.FramesAfter(0);
            lock (publishGate) tasks.Remove(ended);
            GukoDiagnostics.Write($"task failed before task-started ({ex.Code}), retry {startRetries}");
            // A lost reused connection is retried at once; every other
            // failure waits first.
            if (ex.Code != "CONNECTION_LOST" || !ended.Reused)
                await Task.Delay(TimeSpan.FromMilliseconds(RetryDelay.TotalMilliseconds * startRetries), token);
            next = await StartTaskAsync(uri, true, token);
        }
        catch (GukoServiceException ex) when (GukoErrors.Reconnectable(ex.Code) && Reconnects < MaxReconnects && !token.IsCancellationRequested)
        {
            Reconnects++;
            var audioKnown = new TaskCompletionSource<long?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // When the failed task has a request id and no billing status yet,
            // ask the gateway how far it got before deciding what to resend.
            if (ended.Billing.RequestId is { Length: > 0 } && ended.Billing.Status is null
                && ex.Code is "CONNECTION_LOST" or "SERVICE_RESTARTING")
            {
                // The lookup runs in the background while the new task starts; its answer is
                // awaited only after that.
                var recovery = RecoverAsync(uri, ended, audioKnown, token);
                lock (recoveries) recoveries.Add(recovery);
            }
            else audioKnown.TrySetResult(null);
            if (ex.Code != "CONNECTION_LOST")
                await Task.Delay(TimeSpan.FromMilliseconds(RetryDelay.TotalMilliseconds * Reconnects), token);
            next = await StartTaskAsync(uri, true, token);
            // For example, a confirmed value of 12000 ms resends every frame from 12 s on.
            // DroppedTail is cleared because the lookup filled the transcript itself.
            if (await audioKnown.Task is { } confirmed)
            {
                // The gateway drained: every frame reached the engine and is
                // timestamped up to `confirmed`. Resend only what it lacks.
                replay = ended.FramesAfter(confirmed * GukoDefaults.BytesPerSecond / 1000);
                ended.DroppedTail = "";
                LookupRecoveries++;
                GukoDiagnostics.Write($"resume request_id={ended.Billing.RequestId} after audio_ms={confirmed}: resend_bytes={replay.Sum(f => (long)f.Length)}");
            }
            else
            {
                // Timestamps are the only way to know which frames the engine
                // actually consumed. A final sentence without them proves the
                // audio arrived but not where it ended, so nothing is resent
                // and the possible gap is stated in the warning.
                var resendTail = !ended.SawFinal || ended.HasTimestamps;
                if (resendTail)
                {
                    replay = ended.FramesAfter(ended.ConfirmedBytes);
                    ended.DroppedTail = ended.Transcript.DropUnfinal();
                }
                AddWarning("识别连接中断（" + ex.Code + "），已自动重连"
                    + (resendTail ? "并续传未确认的音频；请核对衔接处。" : "继续识别；衔接处可能缺少少量文字，请核对。"));
            }
            // Linking the successor lets Publish decide whether to show this task's dropped tail.
            ended.Successor = next;
        }
        // Replayed frames go through SendFrameAsync, so they can themselves cause a rollover or
        // another reconnect.
        foreach (var frame in replay)
            next = await SendFrameAsync(next, frame, frame.Length, uri, token);
        return next;
    }

    /// <summary>
    /// Polls the gateway by request id on the ended task's own endpoint. It stops on a terminal
    /// status, a give-up, or LookupTimeout. The finally block settles audioKnown with null so the
    /// reconnect path never hangs, and the first value set wins.
    /// </summary>
    private async Task RecoverAsync(Uri uri, GukoTask ended, TaskCompletionSource<long?> audioKnown, CancellationToken token)
    {
        var requestId = ended.Billing.RequestId!;
        var deadline = DateTime.UtcNow + LookupTimeout;
        uri = ended.Endpoint;
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                GukoTaskLookup? found;
                var lookupFailed = false;
                // A rate limit waits with a delay that grows with the attempt count. Any other
                // error gives up only while the resend is still undecided; after that, polling
                // continues so final sentences can still be collected.
                try { found = await GukoAccount.LookupTaskAsync(uri, options.Key, requestId, token); }
                catch (Exception ex) when (token is { IsCancellationRequested: false })
                {
                    var code = (ex as GukoServiceException)?.Code;
                    GukoDiagnostics.Write("lookup request_id=" + requestId + " failed: " + (code ?? ex.GetType().Name));
                    found = null;
                    lookupFailed = true;
                    // A rate limit waits and tries again; any other failure
                    // gives up unless the resend is already settled.
                    if (code == "RATE_LIMITED")
                        await Task.Delay(GukoErrors.RetryDelay(code, attempt - 1, LookupRetryDelay), token);
                    else if (!audioKnown.Task.IsCompleted)
                        return;
                }
                // No result and no error means the record was not found.
                if (found is null)
                {
                    if (!lookupFailed)
                    {
                        GukoDiagnostics.Write("lookup request_id=" + requestId + ": 404 (gateway restarted?)");
                        // The gateway lost its record, so the charged state is
                        // unknown and nothing is resent.
                        if (!audioKnown.Task.IsCompleted) return;
                    }
                }
                else switch (found.Status)
                {
                    // A terminal status supplies final sentences and billing. Unfinished text is
                    // dropped, and the task's billing is added to the session only if the
                    // task-finished path has not already added it.
                    case "charged" or "released":
                        if (found.AudioMs is null && !audioKnown.Task.IsCompleted)
                        {
                            GukoDiagnostics.Write("lookup request_id=" + requestId + ": audio_ms null (gateway restarted)");
                            return;   // charged state unknown: resending could bill twice
                        }
                        foreach (var detail in found.Sentences) ended.Transcript.Apply(detail);
                        ended.Transcript.DropUnfinal();
                        lock (Billing)
                        {
                            var task = ended.Billing;
                            task.Status = found.Status;
                            task.BilledSeconds = found.BilledSeconds;
                            task.DurationSeconds = found.BilledSeconds;
                            task.ChargedMicros = found.ChargedMicros;
                            task.ChargedUsd = found.ChargedUsd;
                            task.AudioMs = found.AudioMs;
                            if (!Billing.Tasks.Contains(task)) Billing.Tasks.Add(task);
                        }
                        GukoDiagnostics.Write($"recovered request_id={requestId} attempt {attempt} status={found.Status} " +
                            $"audio_ms={found.AudioMs?.ToString() ?? "-"} sentences={found.Sentences.Count} " +
                            $"drained_tail={found.DrainedTails} drained={found.Drained ?? "-"} " +
                            $"charged_micros={found.ChargedMicros}");
                        // Has no effect if a draining answer already settled the offset.
                        audioKnown.TrySetResult(found.AudioMs);
                        Publish();
                        return;
                    default:
                        GukoDiagnostics.Write($"lookup request_id={requestId} attempt {attempt}: status={found.Status} " +
                            $"draining={found.Draining} audio_ms={found.AudioMs?.ToString() ?? "-"} sentences={found.Sentences.Count} " +
                            $"partial={found.PartialText.Length}");
                        // A draining answer with audio_ms settles the resend offset early so the
                        // new task can continue. Polling goes on to collect the remaining
                        // sentences.
                        if (found.Draining && found.AudioMs is { } drained)
                        {
                            foreach (var detail in found.Sentences) ended.Transcript.Apply(detail);
                            if (found.PartialText.Length > 0) ended.Transcript.SetPartial(found.PartialText);
                            audioKnown.TrySetResult(drained);
                            Publish();
                        }
                        break;
                }
                // Stops before a delay would overrun the deadline. The warning is added only when
                // the offset was already settled; an unsettled lookup leaves the warning to the
                // reconnect path.
                if (DateTime.UtcNow + LookupRetryDelay > deadline)
                {
                    if (audioKnown.Task.IsCompleted)
                    {
                        GukoDiagnostics.Write($"lookup request_id={requestId}: not settled within {LookupTimeout.TotalSeconds:0} s");
                        AddWarning("网关未及时确认上一段的收尾结果，衔接处可能缺少少量文字，请核对。");
                    }
                    return;
                }
                await Task.Delay(LookupRetryDelay, token);
            }
        }
        catch (OperationCanceledException) { return; }
        finally { audioKnown.TrySetResult(null); }
    }

    /// <summary>
    /// Waits at most LookupTimeout plus 2 s for every lookup, ignores their errors, then publishes
    /// any recovered text.
    /// </summary>
    private async Task WaitRecoveriesAsync()
    {
        Task[] pending;
        lock (recoveries) pending = [.. recoveries];
        if (pending.Length == 0) return;
        try { await Task.WhenAll(pending).WaitAsync(LookupTimeout + TimeSpan.FromSeconds(2)); }
        catch { }
        Publish();
    }

    /// <summary>
    /// On a start failure, ContinueAfterEndAsync retries or reconnects and replays the frames. Once
    /// the guard is used up, awaiting Started rethrows the last failure.
    /// </summary>
    private async Task<GukoTask> EnsureStartedAsync(GukoTask current, Uri uri, CancellationToken token)
    {
        var guard = 0;
        while (guard < MaxStartRetries + MaxReconnects + 2)
        {
            try { await current.Started.WaitAsync(token); return current; }
            catch (GukoServiceException) when (!token.IsCancellationRequested)
            {
                current = await ContinueAfterEndAsync(current, uri, token);
            }
            guard++;
        }
        await current.Started;
        return current;
    }

    /// <summary>
    /// Makes at most three attempts. Any retry, or forceNew, asks the pool for a fresh connection.
    /// A task is added to the list once run-task has been sent, not once task-started arrives.
    /// </summary>
    private async Task<GukoTask> StartTaskAsync(Uri uri, bool forceNew, CancellationToken token)
    {
        var attempt = 0;
        while (true)
        {
            GukoConnectionPool.Lease? lease = null;
            GukoTask? task = null;
            var clock = Stopwatch.StartNew();
            try
            {
                // The stopwatch measures lease acquisition, which the task reports as acquireMs.
                lease = await connections.AcquireAsync(uri, options.Key, token, forceNew || attempt > 0);
                task = new GukoTask(lease, Guid.NewGuid().ToString("N"), options, Billing, Publish, EventTap, PreStartBufferBytes, clock.Elapsed.TotalMilliseconds);
                await task.BeginAsync(StartTimeout, token);
                lock (publishGate) tasks.Add(task);
                return task;
            }
            catch (GukoServiceException ex) when (GukoErrors.TransientStart(ex.Code) && attempt < 2 && !token.IsCancellationRequested)
            {
                Abort(task, lease);
                // A dead cached connection deserves one immediate attempt on a
                // fresh one; only a second failure warrants a wait.
                if (ex.Code != "CONNECTION_LOST" || lease?.Reused != true)
                    await Task.Delay(GukoErrors.RetryDelay(ex.Code, attempt, RetryDelay), token);
            }
            catch
            {
                // Any other failure releases the task and lease before rethrowing.
                Abort(task, lease);
                throw;
            }
            lease = null;
            task = null;
            attempt++;
        }
    }

    private void AddWarning(string message)
    {
        // Skips a message already contained in Warning; new messages are joined with a space.
        lock (publishGate) if (!Warning.Contains(message)) Warning = Warning.Length == 0 ? message : Warning + " " + message;
    }

    /// <summary>
    /// Rebuilds the full text from every task each time. If it is unchanged, returns without
    /// calling back.
    /// </summary>
    private void Publish()
    {
        string text;
        lock (publishGate)
        {
            // A task's dropped tail is only kept while its successor has
            // produced neither text nor a dropped tail of its own.
            text = string.Concat(tasks.Select(t => t.Transcript.Text + (t is { Successor.Transcript.Text.Length: > 0 } or { Successor.DroppedTail.Length: > 0 } ? "" : t.DroppedTail)));
            text = GukoText.PostProcess(text, options.RemoveCjkSpaces);
            if (text == RawText) return;
            RawText = text;
        }
        // The callback runs outside publishGate, so it cannot deadlock with receive threads that also
        // publish. A text that a newer publish has already replaced is not delivered.
        lock (deliverGate) if (text == RawText) onText.Invoke(text);
    }

    /// <summary>
    /// Returns the event name, or empty if missing. A frame without an object header throws, which
    /// the receive loop turns into a lost connection.
    /// </summary>
    private static (string Type, JsonElement Header) Header(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("header", out var header) || header.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("无法解析谷阔识别响应。");
        return (header.TryGetProperty("event", out var type) && type.ValueKind == JsonValueKind.String ? type.GetString() ?? "" : "", header);
    }

    private static void Abort(GukoTask? task, GukoConnectionPool.Lease? lease)
    {
        task?.Abort();
        lease?.Dispose();
    }

    private sealed partial class GukoTask
    {
        private GukoConnectionPool.Lease lease;
        private GukoOptions options;
        private GukoSessionBilling sessionBilling;
        private Action publish;
        private Action<string>? tap;
        private int preStartBytes;
        private double acquireMs;
        /// <summary>
        /// Completed by task-started or task-finished, faulted by a failure or the start timeout,
        /// and cancelled by Abort.
        /// </summary>
        private readonly TaskCompletionSource started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Stopwatch startClock = new();
        private bool preStartWaited;
        /// <summary>
        /// Lets only one send, or Seal, touch the socket at a time.
        /// </summary>
        private readonly SemaphoreSlim sendGate = new(1, 1);
        private readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Cancels the receive loop and the start-timeout timer.
        /// </summary>
        private readonly CancellationTokenSource stop = new();
        /// <summary>
        /// Once Seal sets this, Send refuses and returns false.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Prevents a second finish-task and stops rollover checks.
        /// </summary>
        private bool finishSent;
        /// <summary>
        /// Frames sent on this task, in order, read by FramesAfter under a lock on the list.
        /// </summary>
        private readonly List<byte[]> sentFrames = new();

        public GukoTask(GukoConnectionPool.Lease lease, string taskId, GukoOptions options,
            GukoSessionBilling session, Action changed, Action<string>? tap, int preStartBytes, double acquireMs)
        {
            this.lease = lease;
            this.options = options;
            sessionBilling = session;
            publish = changed;
            this.tap = tap;
            this.preStartBytes = preStartBytes;
            this.acquireMs = acquireMs;
            DroppedTail = "";
            TaskId = taskId;
            Transcript = new();
            Billing = new();
            // The default limit applies until task-started supplies max_seconds.
            MaxSeconds = GukoDefaults.MaxTaskSeconds;
        }

        public Task Started => started.Task;
        public bool WasStarted => started.Task.IsCompletedSuccessfully;
        public bool Reused => lease.Reused;
        public Uri Endpoint => lease.Connection.Endpoint;
        public GukoTaskTiming? Timing { get; private set; }
        public bool Handled { get; set; }
        public GukoTask? Successor { get; set; }
        public string DroppedTail { get; set; }

        /// <summary>True once the engine produced a sentence it had finished.</summary>
        public bool SawFinal { get; private set; }
        public bool HasTimestamps { get; private set; }
        public long ConfirmedBytes { get; private set; }
        public string TaskId { get; }
        public GukoTranscript Transcript { get; }
        public GukoBilling Billing { get; }
        public long SentBytes { get; private set; }
        public int MaxSeconds { get; private set; }
        /// <summary>
        /// Computed in long so a large limit cannot overflow int.
        /// </summary>
        public long MaxBytes => MaxSeconds * (long)GukoDefaults.BytesPerSecond;
        public Task Completion => done.Task;

        public async Task BeginAsync(TimeSpan timeout, CancellationToken token)
        {
            // Observes a faulted start so the exception is not reported as unobserved.
            started.Task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            startClock.Start();
            try
            {
                await Send(JsonSerializer.SerializeToUtf8Bytes(GukoRealtimeRecognizer.BuildRunTask(TaskId, options)), WebSocketMessageType.Text, token);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException || ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                // Socket errors while sending run-task become a lost-connection or restart
                // failure.
                throw Lost();
            }
            _ = Task.Run(ReceiveLoop);
            // The timer is cancelled by stop and fails the task only if task-started has not
            // arrived.
            _ = Task.Delay(timeout, stop.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled && !started.Task.IsCompleted)
                    Fail(new GukoServiceException("START_TIMEOUT", "谷阔识别服务启动超时，请稍后重试；录音已保留。"));
            }, TaskScheduler.Default);
        }

        private void OnStarted(JsonElement header)
        {
            string? model = null;
            double? serverMs = null;
            if (GukoBilling.GukoAttributes(header) is { } limits)
            {
                if (limits.TryGetProperty("max_seconds", out var max) && max.ValueKind == JsonValueKind.Number
                    && max.TryGetInt32(out var seconds) && seconds > 0)
                    MaxSeconds = Math.Min(seconds, 3600);
                if (limits.TryGetProperty("request_id", out var id) && id.ValueKind == JsonValueKind.String)
                    Billing.RequestId = id.GetString();
                if (limits.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String)
                    model = m.GetString();
                if (limits.TryGetProperty("server_ms", out var sm) && sm.ValueKind == JsonValueKind.Number)
                    serverMs = sm.GetDouble();
            }
            // Total time from asking for task-started to receiving it. This
            // includes any pre-start queue wait, which delays nothing but the
            // first result; the warm/reused flags say how it should be read.
            var start = startClock.Elapsed.TotalMilliseconds;
            // network_ms in the log below is this total minus the server-reported time.
            var total = acquireMs + start;
            Timing = new GukoTaskTiming(Billing.RequestId, lease.Warm, acquireMs,
                lease.Reused ? 0 : lease.Connection.ConnectMs, start, serverMs, SentBytes, preStartWaited);
            GukoDiagnostics.Write($"task-started request_id={Billing.RequestId ?? "-"} model={model ?? options.Model} " +
                $"warm={lease.Warm} total_ms={total:0} acquire_ms={acquireMs:0} connect_ms={(lease.Reused ? 0 : lease.Connection.ConnectMs):0} " +
                $"start_ms={start:0} server_ms={serverMs?.ToString("0") ?? "-"} network_ms={(serverMs is { } s ? (total - s).ToString("0") : "-")} " +
                $"max_seconds={MaxSeconds} prestart_bytes={SentBytes}");
            started.TrySetResult();
        }

        private async Task ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    // A null receive means the connection closed.
                    var text = await lease.Connection.ReceiveAsync(stop.Token) ?? throw Lost();
                    tap?.Invoke(text);
                    using var document = JsonDocument.Parse(text);
                    var root = document.RootElement;
                    var (type, header) = GukoRealtimeRecognizer.Header(root);
                    // Skips frames that echo another non-empty task id.
                    if (!SameTask(header))
                        continue;
                    switch (type)
                    {
                        case "task-started":
                            OnStarted(header);
                            break;
                        case "result-generated":
                            if (!(root.TryGetProperty("payload", out var payload) && payload.TryGetProperty("output", out var output) && output.TryGetProperty("sentence", out var sentence)))
                                break;
                            if (sentence.ValueKind == JsonValueKind.Object
                                && sentence.TryGetProperty("sentence_end", out var end) && end.ValueKind == JsonValueKind.True)
                            {
                                SawFinal = true;
                                if (sentence.TryGetProperty("end_time", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var endMs))
                                {
                                    HasTimestamps = true;
                                    // end_time is in milliseconds. For example, 4500 becomes 4.5 s
                                    // of bytes; Math.Max keeps the value from moving backwards.
                                    ConfirmedBytes = Math.Max(ConfirmedBytes, endMs * GukoDefaults.BytesPerSecond / 1000);
                                }
                            }
                            // Publishes only when the transcript actually changed.
                            if (!Transcript.Apply(sentence)) break;
                            publish();
                            break;
                        case "task-finished":
                            GukoBilling.Parse(root, Billing);
                            lock (sessionBilling) sessionBilling.Tasks.Add(Billing);
                            // Resolves Started too, so a finish that arrives without task-started
                            // still counts as started.
                            started.TrySetResult();
                            GukoDiagnostics.Write($"task-finished request_id={Billing.RequestId ?? "-"} " +
                                $"billed_seconds={Billing.BilledSeconds} " +
                                $"charged_micros={Billing.ChargedMicros} billing={Billing.Status}");
                            // Sealing before Keep ensures nothing more is sent on the connection
                            // after this clean finish; every failure path disposes the lease
                            // instead.
                            await Seal();
                            lease.Keep();
                            done.TrySetResult();
                            return;
                        case "task-failed":
                            GukoBilling.Parse(root, Billing);
                            // A failed task's billing is recorded only if it carries a charge or a
                            // status.
                            if (Billing.HasCharge || Billing.Status is not null)
                                lock (sessionBilling) sessionBilling.Tasks.Add(Billing);
                            // `error_code` in the header carries the reason.
                            throw Failure(root, header);
                    }
                }
            }
            catch (Exception ex)
            {
                await Seal();
                lease.Dispose(); // Never reuse a WebSocket whose request failed or remains mid-IO.
                // Service errors pass through, and a cancellation caused by stop stays a
                // cancellation. Everything else, including parse errors, becomes a lost
                // connection.
                var failure = ex is GukoServiceException || ex is OperationCanceledException && stop.IsCancellationRequested
                    ? ex switch { GukoServiceException => ex, _ => new OperationCanceledException() }
                    : Lost();
                if (failure is GukoServiceException gx)
                    GukoDiagnostics.Write($"task-failed request_id={Billing.RequestId ?? "-"} code={gx.Code} " +
                        $"started={WasStarted}");
                started.TrySetException(failure);
                done.TrySetException(failure);
            }
        }

        /// <summary>
        /// Forces a rollover when this frame would come within one frame of MaxBytes. Otherwise it
        /// rolls over on a quiet frame inside the window. With a 300 s limit and an 8 s window, the
        /// window is min(8, 150) = 8 s, so a quiet frame past 292 s triggers it.
        /// </summary>
        public bool ShouldRollOver(byte[] frame, int length, double windowSeconds, double quietRms)
        {
            if (finishSent) return false;
            var byteLength = SentBytes + length;
            // The frame being sent must still fit: the service rejects the
            // request (and the task fails) if it would cross maxSeconds.
            if (byteLength > MaxBytes - GukoDefaults.FrameBytes) return true;
            var window = (long)(Math.Min(windowSeconds, MaxSeconds / 2.0) * GukoDefaults.BytesPerSecond);
            return byteLength > MaxBytes - window && GukoText.Rms(frame, length) < quietRms;
        }

        /// <summary>Tears the socket down without a close frame.</summary>
        public void AbortSocket()
        {
            try { lease.Socket.Abort(); } catch { }
        }

        public async Task SendFinishAsync(CancellationToken token)
        {
            // Waits for the start; if the start failed, the finish is skipped silently.
            if (finishSent || Completion.IsCompleted) return;
            try { await started.Task.WaitAsync(token); }
            catch (GukoServiceException) { return; }
            // Set before sending, so a send error never causes a second attempt.
            finishSent = true;
            var json = JsonSerializer.SerializeToUtf8Bytes(new
            {
                header = new { action = "finish-task", task_id = TaskId, streaming = "duplex" },
                payload = new { input = new { } }
            });
            try { await Send(json, WebSocketMessageType.Text, token); }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException || ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                // Audio may already be confirmed; wait for the finish response.
            }
        }

        /// <summary>
        /// Returns frames whose end lies past the byte offset, including the one that straddles it.
        /// With 3200-byte frames and offset 5000, frames from 3200 onward are returned; offset 0
        /// returns all frames.
        /// </summary>
        public List<byte[]> FramesAfter(long offset)
        {
            var result = new List<byte[]>();
            long position = 0;
            lock (sentFrames)
            {
                foreach (var frame in sentFrames)
                {
                    if (position + frame.Length > offset) result.Add(frame);
                    position += frame.Length;
                }
            }
            return result;
        }

        /// <summary>
        /// The TrySet calls let the first outcome win; the lease is disposed so the connection is
        /// not reused.
        /// </summary>
        public void Fail(Exception ex)
        {
            started.TrySetException(ex);
            done.TrySetException(ex);
            stop.Cancel();
            lease.Dispose();
        }

        /// <summary>
        /// Completes Started as cancelled. Completion is faulted only if it was still pending, so a
        /// finished task keeps its result.
        /// </summary>
        public void Abort()
        {
            stop.Cancel();
            started.TrySetCanceled();
            if (!Completion.IsCompleted)
            {
                lease.Dispose();
                done.TrySetException(new OperationCanceledException());
            }
            _ = Completion.Exception; // Prevent unobserved-exception noise after cancellation.
        }

        /// <summary>
        /// Returns false instead of sending once the task is sealed.
        /// </summary>
        private async Task<bool> Send(ReadOnlyMemory<byte> data, WebSocketMessageType type, CancellationToken token)
        {
            await sendGate.WaitAsync(token);
            try
            {
                if (closed)
                    return false;
                await lease.Socket.SendAsync(data, type, true, token);
                return true;
            }
            finally
            {
                sendGate.Release();
            }
        }

        private async Task Seal()
        {
            // Taking the gate lets any in-flight send finish before the flag is set.
            await sendGate.WaitAsync();
            closed = true;
            sendGate.Release();
        }

        private bool SameTask(JsonElement header)
        {
            // Frames without a task id are taken as belonging to this task.
            return !(header.TryGetProperty("task_id", out var id)
                && id.ValueKind == JsonValueKind.String
                && id.GetString() is { Length: > 0 } echoed
                && echoed != TaskId);
        }

        private GukoServiceException Lost()
        {
            // Close status 1012 (service restart) means the engine tore the
            // session down; any other close is treated as a network drop.
            return lease.Socket.CloseStatus == (WebSocketCloseStatus)1012
                ? new GukoServiceException("SERVICE_RESTARTING", GukoErrors.Describe("SERVICE_RESTARTING"))
                : new GukoServiceException("CONNECTION_LOST", GukoErrors.Describe("CONNECTION_LOST"));
        }

        private static GukoServiceException Failure(JsonElement root, JsonElement header)
        {
            var raw = header.TryGetProperty("error_code", out var err) && err.ValueKind == JsonValueKind.String ? err.GetString() ?? "" : "";
            // The code is upper-cased and sanitised, while the message is described from the raw
            // code; a missing error_code becomes empty.
            return new GukoServiceException(GukoErrors.Sanitize(raw.ToUpperInvariant()), GukoErrors.Describe(raw));
        }
    }
}
