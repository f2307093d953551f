/*
 * Keeps at most one reusable authenticated WebSocket ready for a service endpoint and lends it to
 * one caller at a time, switching to a backup host when the primary keeps failing to connect.
 * GukoConnection wraps a socket with a background reader that queues text messages.
 * GukoConnectionPool guards its single slot, its cached idle connection and its warm-up state with
 * one lock. Callers take a Lease from AcquireAsync and end it with Keep or Dispose; that goes
 * through Return, which may cache the socket and start a watcher or a background warm-up. A
 * generation counter is bumped whenever the target changes or the cache is dropped, so a warm-up
 * that finishes late discards its result.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace WelneZo;

public sealed record GukoTaskTiming(
    string RequestId,
    bool Warm,
    double AcquireMs,
    double ConnectMs,
    double StartMs,
    double? ServerMs,
    long PreStartBytes,
    bool PreStartWaited);

/// <summary>
/// Wraps one connected socket, and the constructor starts the reader, so messages are consumed
/// through WaitAsync and ReceiveAsync rather than by receiving on the socket directly.
/// </summary>
public sealed class GukoConnection : IDisposable
{
    private int disposed;
    /// <summary>
    /// Holds text messages assembled by PumpAsync. The writer is completed when the reader stops or
    /// the connection is disposed, and that completion is what ends WaitAsync and ReceiveAsync.
    /// </summary>
    private readonly Channel<string> inbox = Channel.CreateUnbounded<string>();

    internal GukoConnection(ClientWebSocket socket, string print, double connectMs, Uri endpoint)
    {
        Socket = socket;
        Print = print;
        ConnectMs = connectMs;
        Endpoint = endpoint;
        // One long-lived reader owns all receives. Callers wait without timeouts,
        // and cancellation disposes the socket rather than interrupting a read.
        _ = Task.Run(PumpAsync);
    }

    public ClientWebSocket Socket { get; }
    public Uri Endpoint { get; }
    internal string Print { get; }
    public double ConnectMs { get; }
    internal DateTime LastData { get; set; } = DateTime.UtcNow;
    internal CancellationTokenSource? Watch { get; set; }

    /// <summary>
    /// A connection counts as reusable only if nothing is buffered, because an unread message is
    /// something no current caller consumed, so such a socket is neither handed out nor cached.
    /// </summary>
    public bool Alive => Volatile.Read(ref disposed) == 0
        && Socket.State == WebSocketState.Open
        && !inbox.Reader.Completion.IsCompleted
        && inbox.Reader.Count == 0;

    /// <summary>Wait for the next payload/result without reading it.</summary>
    public ValueTask<bool> WaitAsync(CancellationToken token)
        => inbox.Reader.WaitToReadAsync(token);

    /// <summary>Read the next payload/result, including already buffered data.</summary>
    public async Task<string?> ReceiveAsync(CancellationToken token)
    {
        // WaitToReadAsync returns false once the channel is completed and drained, so a closed or
        // disposed connection yields null instead of throwing; if another reader took the message
        // first, the loop waits again.
        while (await inbox.Reader.WaitToReadAsync(token))
            if (inbox.Reader.TryRead(out var text))
                return text;
        return null;
    }

    private async Task PumpAsync()
    {
        // Reads in 16 KiB chunks and joins fragments until EndOfMessage. A Close frame, or a
        // message growing past 4 MiB (4,194,304 bytes), stops the reader for good.
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                using var output = new MemoryStream();
                ValueWebSocketReceiveResult first;
                do
                {
                    first = await Socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                    if (first.MessageType == WebSocketMessageType.Close) return;
                    output.Write(buffer, 0, first.Count);
                    if (output.Length > 4 * 1024 * 1024) return;
                } while (!first.EndOfMessage);
                // Binary messages are read in full and then dropped; only text reaches the inbox.
                if (first.MessageType == WebSocketMessageType.Text)
                    inbox.Writer.TryWrite(Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length));
            }
        }
        catch
        {
        }
        finally
        {
            // Completing here also covers a receive error swallowed above or an abort from
            // Dispose, so waiters learn the connection is finished and Alive turns false.
            inbox.Writer.TryComplete();
        }
    }

    public void Dispose()
    {
        // Only the first call tears down. Abort makes the pending receive in PumpAsync fail, which
        // ends the reader.
        if (Interlocked.Exchange(ref disposed, 1) == 1) return;
        try { Socket.Abort(); } catch { }
        Socket.Dispose();
        inbox.Writer.TryComplete();
    }
}

/// <summary>
/// Warm WebSocket slot with backup-domain fallback. The primary domain is skipped only after it
/// has failed twice in succession, and is retried after ten minutes.
/// </summary>
public sealed class GukoConnectionPool
{
    /// <summary>
    /// Process-wide instance; separately created pools have their own slot and fallback state.
    /// </summary>
    public static GukoConnectionPool Shared { get; } = new();

    public TimeSpan WarmIdleLimit { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);
    /// <summary>How long a primary-domain attempt may spend alone when a backup exists.</summary>
    public TimeSpan DirectConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Counts consecutive CONNECT_FAILED results on the primary before the backup window opens.
    /// With the default of 2, the first failure still tries the backup for that one call, but the
    /// next call tries the primary again.
    /// </summary>
    public int FallbackAfterFailures { get; set; } = 2;
    public TimeSpan FallbackRetryAfter { get; set; } = TimeSpan.FromMinutes(10);
    public int DirectFailures => directFailures;
    public int FallbackConnects => fallbackConnects;
    public bool UsingFallback
    {
        get { lock (sync) return DateTime.UtcNow < fallbackUntil; }
    }

    /// <summary>Backup-domain resolver.</summary>
    public Func<Uri, Uri?> FallbackFor { get; set; } = GukoDefaults.FallbackFor;
    /// <summary>
    /// ConnectAsync skips the primary until this moment; MinValue means the window is closed.
    /// </summary>
    private DateTime fallbackUntil = DateTime.MinValue;
    private int directFailures;
    private int fallbackConnects;
    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(25);
    public TimeSpan KeepAliveTimeout { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>Normal WebSocket replacement point; below the server's near-5-min close policy.</summary>
    public TimeSpan MaxIdleKeep { get; set; } = TimeSpan.FromSeconds(270);
    public bool AutoWarm { get; set; } = true;

    private readonly object sync = new();
    /// <summary>
    /// The cached connection, watched by StartWatch; it is always null while a shared lease holds
    /// the slot, because AcquireAsync takes or drops it when claiming the slot.
    /// </summary>
    private GukoConnection? idle;
    private CancellationTokenSource? idleWatch;
    /// <summary>
    /// True while a shared lease is out. A second AcquireAsync during that time gets its own
    /// unshared connection instead of waiting.
    /// </summary>
    private bool slotBusy;
    /// <summary>
    /// Set by EnsureWarm or a rotation until WarmAsync finishes, so only one warm-up runs at a
    /// time.
    /// </summary>
    private bool warming;
    /// <summary>
    /// True only during the actual connect inside WarmAsync, the window in which AcquireAsync may
    /// claim that result through warmClaim.
    /// </summary>
    private bool warmConnecting;
    private TaskCompletionSource<GukoConnection?>? warmClaim;
    private Uri? targetUri;
    private string targetKey = "";
    private string targetPrint = "";
    /// <summary>
    /// Bumped by target changes, Stop, Refresh and Reset. A warm-up compares the value it captured
    /// and drops its connection if this has moved on.
    /// </summary>
    private int generation;
    private int rotations;
    private int connectCount;
    private int backgroundConnects;
    private int idleClosures;
    private DateTime lastActivity = DateTime.MinValue;
    /// <summary>
    /// Consecutive warm-up failures, used for the backoff in EnsureWarm; at 3 or more, Touch no
    /// longer starts warm-ups.
    /// </summary>
    private int warmFailures;
    public int Rotations => rotations;
    public int ConnectCount => connectCount;
    public int BackgroundConnects => backgroundConnects;
    public int IdleClosures => idleClosures;
    public bool HasWarmConnection { get { lock (sync) return idle?.Alive == true; } }

    /// <summary>
    /// Unlike Touch, this resets warmFailures, so warming restarts even after repeated failures.
    /// </summary>
    public void Prewarm(Uri uri, string key)
    {
        lock (sync)
        {
            SetTarget(uri, key);
            lastActivity = DateTime.UtcNow;
            warmFailures = 0;
        }
        EnsureWarm();
    }

    /// <summary>Record real user activity and start/rotate the one allowed warm slot.</summary>
    public void Touch()
    {
        lock (sync)
        {
            lastActivity = DateTime.UtcNow;
            // Touch triggers a warm-up only when a target exists, nothing is cached or warming,
            // the slot is free and fewer than three warm-ups in a row have failed.
            if (targetUri is null || idle is not null || warming || slotBusy || warmFailures >= 3) return;
        }
        EnsureWarm();
    }

    /// <summary>Stop warming without closing a socket already owned by a running task.</summary>
    public void Stop()
    {
        // Clearing the target makes EnsureWarm do nothing. It also makes Return dispose a leased
        // socket, since that socket's fingerprint no longer matches.
        lock (sync)
        {
            targetUri = null;
            targetKey = targetPrint = "";
            generation++;
            DropIdle();
        }
    }

    /// <summary>Replace a cached socket after a network or identity fact changes.</summary>
    public void Refresh(string reason)
    {
        lock (sync)
        {
            warmFailures = 0;
            // With nothing cached or warming, only the failure count is reset and no warm-up is
            // started here.
            if (idle is null && !warming) return;
            generation++;
            DropIdle();
        }
        GukoDiagnostics.Write("warm connection refresh: " + reason);
        EnsureWarm();
    }

    /// <summary>Forget all warm state before graceful process shutdown.</summary>
    public void Reset()
    {
        lock (sync)
        {
            // Keeps the target, but nothing warms again until a later Prewarm, Touch, Refresh or
            // lease return.
            generation++;
            DropIdle();
        }
    }

    /// <summary>
    /// Owns one lent connection. The first of Keep or Dispose decides whether it may be cached and
    /// later calls do nothing, so calling Keep and then leaving a using block still keeps it.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly GukoConnectionPool owner;
        /// <summary>
        /// Whether this lease holds the pool's single slot; only shared leases clear slotBusy when
        /// returned.
        /// </summary>
        private readonly bool shared;
        private int done;

        internal Lease(GukoConnectionPool owner, GukoConnection connection,
            bool shared, bool reused, bool warm)
        {
            this.owner = owner;
            Connection = connection;
            this.shared = shared;
            Reused = reused;
            Warm = warm;
        }

        public GukoConnection Connection { get; }
        public ClientWebSocket Socket => Connection.Socket;
        public bool Reused { get; }
        public bool Warm { get; }
        public void Keep()
        {
            if (Interlocked.Exchange(ref done, 1) == 0)
                owner.Return(Connection, shared, healthy: true);
        }
        public void Dispose()
        {
            if (Interlocked.Exchange(ref done, 1) == 0)
                owner.Return(Connection, shared, healthy: false);
        }
    }

    /// <summary>Acquire the one shared WebSocket slot without queuing interactive work.</summary>
    public async Task<Lease> AcquireAsync(Uri uri, string key,
        CancellationToken token, bool forceNew = false)
    {
        TaskCompletionSource<GukoConnection?>? claim = null;
        var owned = false;
        lock (sync)
        {
            SetTarget(uri, key);
            lastActivity = DateTime.UtcNow;
            // Only the caller that finds the slot free takes it, and it reuses a live cached
            // socket unless forceNew is set.
            if (!slotBusy)
            {
                slotBusy = owned = true;
                if (!forceNew && idle is { } cached && cached.Alive)
                {
                    idle = null;
                    // Cancels the idle watcher before the socket is handed out, so that watcher
                    // stops treating its messages as a server close.
                    idleWatch?.Cancel();
                    idleWatch = null;
                    return new Lease(this, cached, true, reused: true, warm: true);
                }
                // Drops any cached socket. If a warm-up connect is under way, a claim is
                // registered so its result comes here instead of a second socket being opened.
                DropIdle();
                if (warmConnecting)
                    claim = warmClaim = new TaskCompletionSource<GukoConnection?>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        // The slot is busy, so a separate unshared socket is opened. On return it can still be
        // cached if the slot has been freed by then.
        if (!owned) return new Lease(
            this, await ConnectAsync(uri, key, token), false, false, false);
        try
        {
            if (claim is not null)
            {
                GukoConnection? warmed = null;
                try { warmed = await claim.Task.WaitAsync(token); }
                catch (OperationCanceledException)
                {
                    // If cancellation loses the race, the warm task has already set a result, and
                    // that socket is disposed here.
                    if (!claim.TrySetCanceled()) claim.Task.Result?.Dispose();
                    throw;
                }
                // Its result is discarded if an unrelated task changed the warm target.
                if (warmed is not null && warmed.Alive && warmed.Print == Fingerprint(uri, key))
                    return new Lease(this, warmed, true, reused: false, warm: true);
                // A warm socket that failed, died or belongs to another target is discarded, and a
                // direct connect is made instead.
                warmed?.Dispose();
            }
            return new Lease(this, await ConnectAsync(uri, key, token),
                shared: true, reused: false, warm: false);
        }
        catch
        {
            // On any failure, including cancellation, the slot is released and the claim withdrawn
            // if it is still registered, so later callers are not locked out.
            lock (sync)
            {
                slotBusy = false;
                if (ReferenceEquals(warmClaim, claim)) warmClaim = null;
            }
            throw;
        }
    }

    private void Return(GukoConnection used, bool shared, bool healthy)
    {
        GukoConnection? displaced = used;
        lock (sync)
        {
            if (shared) slotBusy = false;
            lastActivity = DateTime.UtcNow;
            // Cached only when returned healthy, still alive, the cache is empty, the slot is free
            // and the socket was built for the current target; anything else is disposed outside
            // the lock.
            if (healthy && used.Alive && idle is null
                && !slotBusy && used.Print == targetPrint)
            {
                // Resets the clock that the watcher's MaxIdleKeep rotation check measures from.
                used.LastData = DateTime.UtcNow;
                idle = used;
                StartWatch(used);
                displaced = null;
            }
        }
        displaced?.Dispose();
        // Starts a warm-up if the socket was not cached.
        EnsureWarm();
    }

    private void EnsureWarm()
    {
        Uri uri;
        string key, print;
        int gen;
        TimeSpan delay;
        lock (sync)
        {
            if (!AutoWarm || targetUri is null || idle is not null
                || warming || slotBusy
                || DateTime.UtcNow - lastActivity >= WarmIdleLimit)
                return;
            warming = true;
            uri = targetUri;
            key = targetKey;
            print = targetPrint;
            gen = generation;
            // Backoff by consecutive failures: 0 failures gives no delay, 1 gives 2 s, 2 gives 5
            // s, 3 gives 15 s, and 4 or more give 30 s.
            delay = TimeSpan.FromSeconds(warmFailures switch { 0 => 0, 1 => 2, 2 => 5, 3 => 15, _ => 30 });
        }
        // The target is captured under the lock, so the warm-up can later tell whether it went
        // stale.
        _ = Task.Run(() => WarmAsync(uri, key, print, gen, delay, null));
    }

    private async Task WarmAsync(Uri uri, string key, string print, int gen,
        TimeSpan delay, GukoConnection? replacing)
    {
        if (delay > TimeSpan.Zero) await Task.Delay(delay);
        lock (sync)
        {
            // Rechecked after the delay. replacing is null for a fresh warm-up and is the cached
            // socket for a rotation, so a rotation is abandoned if that socket has already been
            // taken or dropped.
            if (gen != generation || !ReferenceEquals(idle, replacing) || slotBusy
                || DateTime.UtcNow - lastActivity >= WarmIdleLimit)
            {
                warming = false;
                return;
            }
            warmConnecting = true;
        }

        GukoConnection? connection = null;
        var permanent = false;
        try
        {
            // Not cancellable; a claimer that gives up withdraws its claim instead.
            connection = await ConnectAsync(uri, key, CancellationToken.None);
            Interlocked.Increment(ref backgroundConnects);
        }
        catch (GukoServiceException ex)
        {
            // These codes turn off the self-retry below, though they still raise warmFailures.
            permanent = ex.Code is "INVALID_API_KEY" or "SCOPE_FORBIDDEN" or "INSUFFICIENT_BALANCE"
                or "KEY_DISABLED" or "NOT_FOUND";
            GukoDiagnostics.Write("warm connect failed: " + ex.Code);
        }
        catch (Exception ex) { GukoDiagnostics.Write("warm connect failed: " + ex.GetType().Name); }

        var personalRetry = false;
        TaskCompletionSource<GukoConnection?>? claim;
        lock (sync)
        {
            warming = false;
            warmConnecting = false;
            claim = warmClaim;
            warmClaim = null;
            if (connection is null)
            {
                warmFailures++;
                // Retries only when nobody claimed the attempt and the error was not one of the
                // listed codes. The retry goes through EnsureWarm, so the backoff delay applies.
                personalRetry = claim is null && !permanent;
            }
            else
            {
                warmFailures = 0;
            }
            // A claim takes priority. Otherwise the new socket is cached only if the generation,
            // target and replaced socket are unchanged and the slot is free.
            if (claim is null && connection is not null && gen == generation
                && print == targetPrint && ReferenceEquals(idle, replacing) && !slotBusy)
            {
                if (replacing is not null)
                {
                    // The old socket's watcher is cancelled before disposal, so it does not report
                    // a server close.
                    replacing.Watch?.Cancel();
                    replacing.Dispose();
                    rotations++;
                }
                idle = connection;
                StartWatch(connection);
                connection = null;
            }
        }
        if (claim is not null)
        {
            // The claimer receives the socket, or null after a failure; if the claimer already
            // cancelled, the socket is disposed here.
            if (!claim.TrySetResult(connection)) connection?.Dispose();
            return;
        }
        connection?.Dispose();
        if (personalRetry) EnsureWarm();
    }

    private void StartWatch(GukoConnection connection)
    {
        // Watches the cached socket. It ends the cache after WarmIdleLimit without activity,
        // starts one rotation once LastData is MaxIdleKeep old, and treats any inbound message or
        // closure as the server dropping the socket.
        var cts = new CancellationTokenSource();
        idleWatch = cts;
        connection.Watch = cts;
        _ = Task.Run(async () =>
        {
            var expired = false;
            var rotating = false;
            try
            {
                while (true)
                {
                    TimeSpan remaining;
                    lock (sync)
                        remaining = WarmIdleLimit - (DateTime.UtcNow - lastActivity);
                    if (remaining <= TimeSpan.Zero) { expired = true; break; }
                    // With defaults, a socket cached at t=0 starts a replacement at about t=270 s
                    // while activity keeps the 10-minute limit open. The rotating flag stops this
                    // from firing again on every tick.
                    if (!rotating && DateTime.UtcNow - connection.LastData >= MaxIdleKeep)
                    {
                        Uri? uri;
                        string key, print;
                        int gen;
                        lock (sync)
                        {
                            if (!ReferenceEquals(idle, connection) || warming || slotBusy
                                || targetUri is null)
                            { uri = null; print = key = ""; gen = 0; }
                            else
                            {
                                // Marking warming here stops EnsureWarm from starting a second
                                // warm-up alongside the rotation.
                                warming = true;
                                uri = targetUri; key = targetKey;
                                print = targetPrint; gen = generation;
                            }
                        }
                        if (uri is not null)
                        {
                            rotating = true;
                            GukoDiagnostics.Write("warm connection near the 5-min keep-alive limit: rotating");
                            _ = Task.Run(() => WarmAsync(uri, key, print, gen,
                                TimeSpan.Zero, connection));
                        }
                    }
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    // Wakes at least once a second, or at the idle deadline if that comes sooner,
                    // to recheck both limits; only these timeouts are swallowed, and a cancelled
                    // cts escapes to the outer catch.
                    wait.CancelAfter(remaining < TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1));
                    try
                    {
                        // Either a message arriving or the channel completing ends the loop, and
                        // the socket is then discarded.
                        await connection.WaitAsync(wait.Token);
                        break;
                    }
                    catch (OperationCanceledException) when (!cts.IsCancellationRequested)
                    {
                    }
                }
            }
            catch (OperationCanceledException) { return; }

            // Reached only on expiry or on server activity. When the pool cancels cts, the watcher
            // exits earlier and leaves disposal to whoever cancelled it.
            lock (sync)
            {
                // Another path may have taken or replaced the socket meanwhile, in which case this
                // watcher does not close it.
                if (!ReferenceEquals(idle, connection)) return;
                idle = null;
                idleWatch = null;
                if (!expired) idleClosures++;
            }
            var close = connection.Socket.CloseStatus;
            connection.Dispose();
            GukoDiagnostics.Write(expired
                ? "warm connection released after idle limit"
                : $"warm connection closed by server/network ({close?.ToString() ?? "no close frame"}): rebuilding in background");
            // A server close triggers a rebuild at once. An expiry does not, since EnsureWarm
            // would refuse anyway while activity is stale.
            if (!expired) EnsureWarm();
        });
    }

    private void DropIdle()
    {
        // Callers hold the lock. The watch is cancelled before disposal so its watcher exits
        // through cancellation.
        idleWatch?.Cancel();
        idleWatch = null;
        idle?.Dispose();
        idle = null;
    }

    private void SetTarget(Uri uri, string key)
    {
        // The same URI and key leave all state alone. A change invalidates in-flight warm-ups,
        // drops the cached socket and clears the failure count.
        var print = Fingerprint(uri, key);
        if (print == targetPrint) return;
        generation++;
        DropIdle();
        targetUri = uri;
        targetKey = key;
        targetPrint = print;
        warmFailures = 0;
    }

    private async Task<GukoConnection> ConnectAsync(Uri uri, string key,
        CancellationToken token)
    {
        var backup = FallbackFor(uri);
        if (backup is null)
            return await ConnectOnceAsync(uri, uri, key, ConnectTimeout, token);

        bool usingBackup;
        // While the window is open, the primary is not attempted at all and the call goes straight
        // to the backup.
        lock (sync) usingBackup = DateTime.UtcNow < fallbackUntil;
        // The failing path stays skipped while the TTL window is open.
        if (usingBackup)
            GukoDiagnostics.Write($"direct attempt host={uri.Host} result=skipped (backup window) fallback=yes");

        if (!usingBackup)
        {
            var attempt = Stopwatch.StartNew();
            try
            {
                // The primary gets the shorter DirectConnectTimeout (5 s by default), which leaves
                // time for a backup attempt when it is unreachable.
                var direct = await ConnectOnceAsync(uri, uri, key, DirectConnectTimeout, token);
                GukoDiagnostics.Write($"direct attempt host={uri.Host} result=ok ms={attempt.ElapsedMilliseconds} fallback=no");
                lock (sync)
                {
                    if (directFailures > 0)
                        GukoDiagnostics.Write("direct entry " + uri.Host + " reachable again");
                    directFailures = 0;
                    fallbackUntil = DateTime.MinValue;
                }
                return direct;
            }
            catch (GukoServiceException ex) when (ex.Code != "CONNECT_FAILED" || token.IsCancellationRequested)
            {
                // Authentication and scope errors prove the entry works; cancellation is the caller's choice.
                GukoDiagnostics.Write($"direct attempt host={uri.Host} result=fail stage={ex.Stage ?? "-"} code={ex.Code} ms={attempt.ElapsedMilliseconds} fallback=no");
                throw;
            }
            catch (GukoServiceException ex)
            {
                // Only CONNECT_FAILED without caller cancellation reaches here. With
                // FallbackAfterFailures at 2, the first failure sets directFailures to 1 and tries
                // the backup for this call only. The second sets it to 2 and opens the window for
                // FallbackRetryAfter.
                GukoDiagnostics.Write($"direct attempt host={uri.Host} result=fail stage={ex.Stage ?? "-"} code={ex.Code} ms={attempt.ElapsedMilliseconds} fallback=yes");
                lock (sync)
                {
                    directFailures++;
                    if (directFailures >= FallbackAfterFailures)
                        fallbackUntil = DateTime.UtcNow + FallbackRetryAfter;
                    GukoDiagnostics.Write($"direct entry {uri.Host} unreachable ({directFailures}x)"
                        + (directFailures >= FallbackAfterFailures
                            ? $": using backup {backup.Host} for {FallbackRetryAfter.TotalMinutes:0.#} min"
                            : "")
                        + $"; trying {backup.Host}");
                }
            }
        }
        // The configured URI is passed as identity, so a backup socket's fingerprint matches the
        // target and it can be cached.
        var result = await ConnectOnceAsync(backup, uri, key, ConnectTimeout, token);
        Interlocked.Increment(ref fallbackConnects);
        return result;
    }

    private async Task<GukoConnection> ConnectOnceAsync(Uri target, Uri configured, string key,
        TimeSpan timeout, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        // Every failure path below disposes the client. Caller cancellation propagates as the
        // original OperationCanceledException.
        var client = new ClientWebSocket();
        client.Options.SetRequestHeader("Authorization", "Bearer " + key);
        // Keeps the handshake's status code and headers available after a failed ConnectAsync, for
        // the error mapping below.
        client.Options.CollectHttpResponseDetails = true;
        client.Options.KeepAliveInterval = KeepAliveInterval;
        client.Options.KeepAliveTimeout = KeepAliveTimeout;
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
        connect.CancelAfter(timeout);
        try
        {
            await client.ConnectAsync(target, connect.Token);
        }
        catch (WebSocketException ex)
        {
            // Takes the first value of the X-Error-Code header; if several headers match, the last
            // one found wins.
            var status = client.HttpStatusCode;
            string? codeHeader = null;
            if (client.HttpResponseHeaders is { } headers)
                foreach (var header in headers)
                    if (header.Key.Equals("X-Error-Code", StringComparison.OrdinalIgnoreCase))
                        codeHeader = header.Value.FirstOrDefault();
            client.Dispose();
            var code = GukoErrors.CodeForHandshake(status, codeHeader);
            throw new GukoServiceException(code, GukoErrors.DescribeHandshake(code))
            { Stage = GukoErrors.HandshakeStage(ex, (int)status) };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The linked source fired from the timeout rather than the caller, so this is reported
            // as CONNECT_FAILED with stage TIMEOUT, which ConnectAsync treats as a reason to try
            // the backup.
            client.Dispose();
            throw new GukoServiceException("CONNECT_FAILED",
                "连接谷阔识别服务超时，请检查网络与服务地址；录音已保留。") { Stage = "TIMEOUT" };
        }
        catch { client.Dispose(); throw; }
        Interlocked.Increment(ref connectCount);
        GukoDiagnostics.Write($"connected to {target.Host} in {clock.ElapsedMilliseconds} ms");
        return new GukoConnection(client, Fingerprint(configured, key),
            clock.Elapsed.TotalMilliseconds, target);
    }

    /// <summary>
    /// Identifies the URI plus key, with the key replaced by the uppercase hex SHA-256 of its UTF-8
    /// bytes; it is compared against targetPrint to decide whether a socket still fits the target.
    /// </summary>
    private static string Fingerprint(Uri uri, string key)
        => uri.AbsoluteUri + "|" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
}
