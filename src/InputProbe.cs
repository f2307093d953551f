/*
 * Runs a synchronous read on a new background MTA thread for each call and waits for it with a
 * timeout. A single busy flag makes overlapping calls return the fallback instead of starting a
 * second thread.
 */
namespace WelneZo;

/// <summary>在后台 MTA 线程上执行同步读取，带超时与防重入。</summary>
/// <remarks>
/// 每次调用新建一条后台线程执行读取。
/// 超时返回 fallback；上一次读取尚未结束时新的调用也直接返回 fallback。
/// </remarks>
public sealed class InputProbe
{
    /// <summary>
    /// Every caller of Shared uses the same busy flag.
    /// </summary>
    public static InputProbe Shared { get; } = new();

    /// <summary>
    /// The flag is 1 while a read thread is running and 0 otherwise.
    /// </summary>
    private int occupied;

    /// <summary>第二次并发调用立即返回 fallback，从而不会并行执行读取。</summary>
    public async Task<T> RunAsync<T>(Func<T> action, T fallback,
        TimeSpan timeout, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Only one caller can change the flag from 0 to 1, and any other caller gets the fallback
        // immediately.
        if (Interlocked.CompareExchange(ref occupied, 1, 0) != 0) return fallback;
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // An exception from the action becomes the fallback result. The flag is cleared only
            // when the thread ends, so after a timeout it stays set until the read finishes.
            try { completion.TrySetResult(action()); }
            catch { completion.TrySetResult(fallback); }
            finally { Interlocked.Exchange(ref occupied, 0); }
        })
        { IsBackground = true, Name = "WelneZo.InputProbe" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        try
        {
            // A timeout returns the fallback, but the thread keeps running. Cancellation by the
            // caller throws instead of returning the fallback.
            return await completion.Task.WaitAsync(timeout, token);
        }
        catch (TimeoutException)
        {
            return fallback;
        }
    }
}
