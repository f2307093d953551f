using System.IO;
using System.Net.WebSockets;

namespace WelneZo;

public sealed partial class GukoRealtimeRecognizer
{
    private sealed partial class GukoTask
    {
        /// <summary>
        /// Sends one audio frame. Before task-started a frame goes out at once while the pre-start
        /// buffer has room; past it the send waits for the start. False means the frame did not go
        /// out: the start failed, the task is sealed or the socket broke. The caller's own
        /// cancellation propagates.
        /// </summary>
        public async Task<bool> TrySendAudioAsync(byte[] frame, int length, CancellationToken token)
        {
            if (!started.Task.IsCompleted && SentBytes + length > preStartBytes)
            {
                preStartWaited = true;
                try { await started.Task.WaitAsync(token); }
                catch when (!token.IsCancellationRequested) { return false; }
            }
            if (started.Task is { IsFaulted: true } or { IsCanceled: true }) return false;
            // The caller reuses its buffer, and FramesAfter replays from these copies after a drop.
            var copy = frame[..length];
            try
            {
                if (!await Send(copy, WebSocketMessageType.Binary, token)) return false;
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException || ex is OperationCanceledException && !token.IsCancellationRequested)
            {
                return false;
            }
            lock (sentFrames) sentFrames.Add(copy);
            SentBytes += length;
            return true;
        }
    }
}
