/*
 * Runs one dictation session at a time: Start opens a microphone capture that records to a WAV
 * file and feeds audio chunks through a bounded channel to a recognizer running on the thread
 * pool. Partial text is posted back to the dispatcher into the current SessionRecord and LiveText.
 * StopAsync ends capture and waits for recognition with a timeout, then may replay the audio
 * locally, polish the text and type it into the saved input target. RetryAsync and CancelAsync
 * share the Busy flag, the cancellation source and the idle completion with the recording path.
 * Every finished session is saved to disk and reported through Completed.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Threading;

namespace WelneZo;

public sealed class Controller : IDisposable
{
    /// <summary>
    /// cancelled and destinationChanged are volatile because CancelAsync and InvalidateDestination
    /// can set them while StopAsync is suspended in awaits and re-checks them afterwards. idle
    /// completes when a session fully ends, which is what CancelAsync waits on.
    /// </summary>
    private readonly Dispatcher dispatcher; private readonly Func<Settings> settings; private IAudioCapture? capture; private readonly Func<string, int, IAudioCapture> captureFactory; private readonly Func<Settings, IRecognizer> recognizerFactory; private Channel<byte[]>? audio; private Task? recognition; private CancellationTokenSource? cancellation; private string? recognitionError; private string? recognitionNotice; private InputTarget? target; private volatile bool cancelled; private volatile bool destinationChanged; private TaskCompletionSource? idle; private readonly DispatcherTimer checkpoint; private readonly DispatcherTimer limit;
    public SessionRecord? Current { get; private set; }
    public bool Busy { get; private set; }
    public bool Recording { get; private set; }
    public string Stage { get; private set; } = "准备好了";
    public string LiveText { get; private set; } = "";
    public event Action? Changed; public event Action<double>? Level; public event Action<SessionRecord>? Completed;
    public Controller(Dispatcher dispatcher, Func<Settings> settings, Func<string, int, IAudioCapture>? captureFactory = null, Func<Settings, IRecognizer>? recognizerFactory = null)
    {
        this.dispatcher = dispatcher; this.settings = settings; this.captureFactory = captureFactory ?? ((path, device) => new AudioCapture(path, device)); this.recognizerFactory = recognizerFactory ?? Recognizers.Create;
        // This DispatcherTimer constructor starts the timer at once, so it is stopped right away
        // and only started once a recording begins; while running it saves the record every 600
        // ms.
        checkpoint = new(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) => Persist(), dispatcher); checkpoint.Stop();
        // The timer stops itself before awaiting so it cannot fire again while a long StopAsync is
        // still running.
        limit = new(TimeSpan.FromMinutes(5), DispatcherPriority.Normal, async (_, _) => { limit.Stop(); await StopAsync(); }, dispatcher); limit.Stop();
    }
    private void Update(string stage) { Stage = stage; Changed?.Invoke(); }
    /// <summary>
    /// Only IO and access errors are swallowed and reported through Stage; any other exception from
    /// Store.Save propagates to the caller.
    /// </summary>
    private void Persist() { if (Current is not null) try { Store.Save(Current); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Stage = "保存遇到问题，请及时复制文字并检查磁盘空间"; Changed?.Invoke(); } }
    public void Start(InputTarget? destination)
    {
        // The Busy guard makes a second Start, or a Start during RetryAsync, a no-op. idle runs
        // continuations asynchronously so a waiting CancelAsync does not resume inline inside
        // StopAsync's finally.
        if (Busy) return; Busy = true; idle = new(TaskCreationOptions.RunContinuationsAsynchronously); Recording = false; cancelled = false; destinationChanged = false; LiveText = ""; recognitionError = null; recognitionNotice = null; target = destination;
        var configured = settings(); cancellation = new(); SessionRecord record = Current = new() { Provider = configured.GukoEnabled ? "guko" : configured.Provider }; record.AudioPath = Path.Combine(Store.Sessions, record.Id + ".wav");
        // The capacity is 100 chunks, so when the recognizer falls that far behind, TryWrite
        // starts returning false instead of blocking the capture thread.
        audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(100) { SingleReader = true, SingleWriter = true });
        try
        {
            capture = captureFactory(record.AudioPath!, configured.Microphone); var writer = audio.Writer; int overflow = 0;
            void OnChunk(byte[] data)
            {
                // Interlocked.Exchange lets only the first failed write schedule a stop. The
                // Current and Recording check drops the request if the session has already ended
                // or been replaced.
                if (!writer.TryWrite(data) && Interlocked.Exchange(ref overflow, 1) == 0)
                    _ = dispatcher.BeginInvoke(async () => { if (Current == record && Recording) { recognitionError = "识别连接积压，已停止本次听写；录音和文字已保留"; await StopAsync(); } });
            }
            void OnLevel(double value) => dispatcher.BeginInvoke(() => Level?.Invoke(value));
            void OnFailed(Exception ex) => dispatcher.BeginInvoke(async () => { if (Current == record) { recognitionError = "麦克风录音异常，请检查设备"; await StopAsync(); } });
            capture.Chunk += OnChunk;
            capture.Level += OnLevel;
            capture.Failed += OnFailed;
            // Recording becomes true only after capture.Start succeeds, so a failure before that
            // leaves StopAsync a no-op and the catch below does the cleanup.
            capture.Start(); Recording = true; var engine = recognizerFactory(configured);
            if (engine is PlatformRecognizer platform) platform.BudgetReached += () => dispatcher.BeginInvoke(async () => { await StopAsync(); });
            // The recognition task is not awaited here; StopAsync awaits it after the channel is
            // completed.
            recognition = RunRecognitionAsync(record, engine, audio.Reader, cancellation.Token);
            checkpoint.Start(); limit.Start(); Persist(); Update(configured.Provider=="local"?"正在听 · 本机中文识别":"正在听 · 云端中文识别");
        }
        catch (Exception ex)
        {
            // The channel is completed so any reader ends, and the record is closed without
            // Recording ever being set. Completed and idle still fire, just as on a normal stop.
            capture?.Dispose(); capture = null;
            audio.Writer.TryComplete();
            record.Status = "无法开始录音：" + Friendly(ex); Busy = false; Recording = false; Persist(); Update(record.Status); Completed?.Invoke(record); idle.TrySetResult();
        }
    }
    private async Task RunRecognitionAsync(SessionRecord record, IRecognizer recognizer, ChannelReader<byte[]> reader, CancellationToken token)
    {
        // Each partial value is applied only while this record is current and not cancelled, and
        // blank values are ignored so an empty update cannot wipe earlier text. A cancellation is
        // reported as a timeout only when it was not a user cancel and no other error was already
        // recorded. Other failures keep the capture running, so audio is still saved.
        try
        {
            await Task.Run(()=>recognizer.RunAsync(reader,value=>dispatcher.BeginInvoke(()=>{if(Current!=record||cancelled)return;if(!string.IsNullOrWhiteSpace(value)){record.RawText=value;LiveText=value;Changed?.Invoke();}}),token),token);
            // A platform recognizer's own raw and final text replace the streamed text only when
            // its final text is non-empty.
            if(recognizer is PlatformRecognizer platform&&platform.FinalText.Length>0)await dispatcher.InvokeAsync(()=>{if(Current!=record)return;record.RawText=platform.RawText;record.FinalText=platform.FinalText;recognitionNotice=platform.Warning.Length>0?platform.Warning:null;});
            if(recognizer is GukoRealtimeRecognizer guko&&guko.Warning.Length>0)await dispatcher.InvokeAsync(()=>{if(Current==record)recognitionNotice=guko.Warning;});
        }
        catch (OperationCanceledException) { if (Current == record && !cancelled && recognitionError == null) recognitionError = "识别超时，已保留已有文字"; }
        catch (Exception ex) { await dispatcher.InvokeAsync(()=>{if(Current!=record)return;recognitionError=Friendly(ex); if(Recording) Update("识别暂不可用 · 仍在保存录音，松开后恢复"); });  }
    }
    public async Task StopAsync()
    {
        // Recording is cleared before the first await, so repeated stop requests from the timer,
        // an overflow, a capture failure or the budget all return here.
        if (!Busy || !Recording || Current is null) return;
        Recording = false; limit.Stop(); SessionRecord record = Current; CancellationToken token = cancellation!.Token; Update("正在完成听写…");
        // The finally block runs on every early return as well: it stops checkpointing, saves,
        // cancels, clears Busy and Recording, raises Completed and completes idle.
        try
        {
            if (capture is not null)
            {
                // Seconds is read before Dispose.
                await capture.StopAsync(); record.Seconds = capture.Seconds; capture.Dispose(); capture = null;
            }
            // Completing the writer lets the recognizer drain the remaining chunks and finish.
            audio?.Writer.TryComplete();
            if (recognition is not null)
            {
                // If CancelAsync cancels the token during this wait, OperationCanceledException
                // goes to the outer catch, which keeps the raw text and sets a cancelled status.
                try { await recognition.WaitAsync(TimeSpan.FromSeconds(record.Provider == "platform" ? 25 : 12), token); }
                catch (TimeoutException)
                {
                    recognitionError = "识别等待超时";
                    // Recognition gets two more seconds to unwind after cancellation, and any
                    // error from it is ignored.
                    cancellation.Cancel();
                    try { await recognition.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
                    // The local replay below gets a fresh source, which CancelAsync still cancels.
                    cancellation = new(); token = cancellation.Token;
                }
            }
            if (cancelled) { record.Status = "已取消 · 录音和已识别文字已保留"; return; }
            // Current settings are read here rather than those from Start. The local replay runs
            // only for a non-local provider with fallback enabled and no text at all.
            if (settings().Provider != "local" && settings().LocalFallback && string.IsNullOrWhiteSpace(record.RawText))
            {
                Update("正在用本机识别恢复录音…");
                // The replay is capped at 30 seconds and linked to the session token, so
                // CancelAsync still stops it. Any failure leaves recovered empty.
                string recovered = ""; try { Settings local = new() { Provider = "local" }; using CancellationTokenSource recoveryTimeout = CancellationTokenSource.CreateLinkedTokenSource(token); recoveryTimeout.CancelAfter(TimeSpan.FromSeconds(30)); await Recognizers.ReplayAsync(record.AudioPath!, local, value => recovered = value, recoveryTimeout.Token); } catch { }
                if (cancelled) { record.Status = "已取消 · 录音已保留"; return; }
                if (!string.IsNullOrWhiteSpace(recovered)) { record.RawText = recovered; LiveText = recovered; recognitionError = "云端未完成，已使用本机恢复稿，请核对"; }
            }
            // A platform record with its own final text keeps it; otherwise FinalText mirrors
            // RawText.
            if (record.Provider != "platform" || record.FinalText.Length == 0) record.FinalText = record.RawText;
            if (string.IsNullOrWhiteSpace(record.RawText))
            {
                record.Status = (recognitionError ?? "没有识别到文字，请检查麦克风；录音已保存");
                return;
            }
            string? notice = recognitionError ?? recognitionNotice;
            // Polishing is skipped whenever a recognition error was recorded, so partial or
            // recovered text is not rewritten.
            if (settings().Provider != "platform" && settings().PolishEnabled && recognitionError is null)
            {
                Update("正在整理表达…");
                try { record.FinalText = await Polisher.PolishAsync(record.RawText, settings(), token); } catch (Exception ex) { record.FinalText = record.RawText; notice = Friendly(ex); }
            }
            if (cancelled) { record.FinalText = record.RawText; record.Status = "已取消 · 未自动输入，原文和录音已保留"; return; }
            LiveText = record.FinalText;
            if (settings().AutoInsert && target is not null && recognitionError is null && !destinationChanged)
            {
                Update("准备输入文字…");
                // Text is typed only if the target validates, nothing was cancelled or changed,
                // the foreground window is still the target, and Native.IsDown reports none of the
                // five listed keys held.
                if (await target.ValidateAsync(token, () => !cancelled && !destinationChanged) && !cancelled && !destinationChanged && Native.GetForegroundWindow() == target.Window && !Native.IsDown(16) && !Native.IsDown(17) && !Native.IsDown(18) && !Native.IsDown(91) && !Native.IsDown(92))
                {
                    try { Native.TypeUnicode(record.FinalText); record.Status = notice is null ? "已输入 · 录音和原文已保留" : notice + " · 原文已输入"; }
                    catch (Exception ex) { record.Status = Friendly(ex); }
                    return;
                }
                record.Status = "输入位置已改变 · 文字已保留，请复制";
                return;
            }
            // A recognition error or polish failure takes precedence over the destination message.
            record.Status = notice ?? (destinationChanged ? "输入位置有操作 · 文字已保留，请复制" : "听写完成 · 可复制文字");
        }
        catch (Exception ex) { record.FinalText = record.RawText; record.Status = cancelled ? "已取消 · 录音和文字已保留" : Friendly(ex) + " · 已保留录音和已有文字"; }
        finally { checkpoint.Stop(); Persist(); cancellation?.Cancel(); Busy = false; Recording = false; capture?.Dispose(); capture = null; Update(record.Status); Completed?.Invoke(record); idle?.TrySetResult(); }
    }
    public async Task CancelAsync()
    {
        // cancelled is set before the token is cancelled, so callbacks woken by the cancellation
        // already see it. When not recording, a stop or retry is in progress, and this waits for
        // its idle signal.
        if (!Busy) return;
        cancelled = true;
        cancellation?.Cancel(); // Stop recognition promptly without discarding audio or partial text.
        if (Recording) await StopAsync(); else { Update("正在取消 · 内容会保留"); if (idle is not null) await idle.Task; }
    }
    /// <summary>
    /// This only sets a flag; StopAsync then skips auto insert and reports the change in its
    /// status.
    /// </summary>
    public void InvalidateDestination() { if (Busy) { destinationChanged = true; } }
    public async Task RetryAsync(SessionRecord record)
    {
        // A retry needs the audio file and no other session running.
        if (Busy || !File.Exists(record.AudioPath)) return;
        Busy = true; idle = new(TaskCreationOptions.RunContinuationsAsynchronously); Current = record; LiveText = record.DisplayText; cancellation = new(); cancelled = false; Update("正在重新识别录音…"); string recovered = "", old = record.RawText;
        // The replay is capped at seven minutes. Partial values update recovered and LiveText, and
        // the returned string is the recognizer's confirmed final text, which may be empty.
        try { using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token); timeout.CancelAfter(TimeSpan.FromMinutes(7)); string confirmed = await Recognizers.ReplayAsync(record.AudioPath!, settings(), value => dispatcher.BeginInvoke(() => { if (!cancelled) { recovered = value; LiveText = value; Changed?.Invoke(); } }), timeout.Token);
        if (cancelled) { record.Status = "重新识别已取消 · 原结果已保留"; return; }
        // On this and any other failure, the catch adopts the partial text only if the record
        // previously had no text; otherwise the old result is kept.
        if (string.IsNullOrWhiteSpace(recovered)) throw new InvalidOperationException("未获得新的识别文字");
        // The prior record is archived before being overwritten. FinalText prefers the confirmed
        // text and falls back to the streamed text.
        ArchiveOld(record); record.RawText = recovered; record.FinalText = confirmed.Length > 0 ? confirmed : recovered; record.Status = "重新识别完成 · 可复制"; if (settings().Provider != "platform" && settings().PolishEnabled) try { record.FinalText = await Polisher.PolishAsync(recovered, settings(), cancellation.Token); } catch { record.Status = "重新识别完成 · AI 整理未完成，已使用原文"; } LiveText = record.FinalText;
        }
        catch (Exception ex) { if (!cancelled && string.IsNullOrWhiteSpace(old) && !string.IsNullOrWhiteSpace(recovered)) { record.RawText = recovered; record.FinalText = recovered; } record.Status = cancelled ? "已取消重新识别 · 原结果已保留" : Friendly(ex) + " · 原结果与录音已保留"; LiveText = record.DisplayText; }
        finally { Busy = false; cancellation.Cancel(); Persist(); Update(record.Status); Completed?.Invoke(record); idle?.TrySetResult(); }
    }
    /// <summary>
    /// The snapshot goes to Sessions/&lt;Id&gt;.previous with a millisecond UTC timestamp name, so
    /// the files sort in time order. Records without raw text are not archived.
    /// </summary>
    private static void ArchiveOld(SessionRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.RawText)) return; string folder = Path.Combine(Store.Sessions, record.Id + ".previous"); Directory.CreateDirectory(folder); Store.AtomicWrite(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".json"), JsonSerializer.Serialize(record));
    }
    /// <summary>
    /// Known exception types map to fixed messages; any other message is cut to its first 160
    /// characters.
    /// </summary>
    private static string Friendly(Exception ex) => ex is OperationCanceledException ? "服务连接超时或已取消" : ex is System.Net.WebSockets.WebSocketException ? "语音服务连接失败，请检查网络、密钥与服务权限" : ex is HttpRequestException ? "AI 服务连接失败，已保留原文" : ex.Message.Length > 160 ? ex.Message[..160] : ex.Message;
    /// <summary>
    /// Dispose does not wait for recognition or save the record.
    /// </summary>
    public void Dispose() { checkpoint.Stop(); limit.Stop(); cancellation?.Cancel(); capture?.Dispose(); }
}
