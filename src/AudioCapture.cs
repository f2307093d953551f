/*
 * Records 16 kHz 16-bit mono audio from a wave-in device, writing each buffer to a WAV file and
 * passing a copy to Chunk along with the buffer's peak level. Errors go to Failed.
 * RecordingStopped closes the file and completes the task that StopAsync awaits.
 */
using System.Threading.Tasks;
using NAudio.Wave;

namespace WelneZo;

public sealed class AudioCapture : IAudioCapture
{
    readonly WaveInEvent input;
    WaveFileWriter? writer;
    public event Action<byte[]>? Chunk;
    public event Action<double>? Level;
    public event Action<Exception>? Failed;
    public double Seconds { get; private set; }
    /// <summary>
    /// Continuations run asynchronously, so StopAsync callers do not resume on the capture callback
    /// thread.
    /// </summary>
    readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>同时写本地 WAV 并逐块发出音频；录音在本机完成。</summary>
    public AudioCapture(string path, int device)
    {
        // Each 200 ms buffer holds 6400 bytes.
        input = new WaveInEvent { DeviceNumber = device, WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 200 };
        writer = new WaveFileWriter(path, input.WaveFormat);
        input.DataAvailable += (_, e) =>
        {
            try
            {
                writer!.Write(e.Buffer, 0, e.BytesRecorded);
                writer.Flush();
                // 32000 bytes per second is 16000 samples × 2 bytes, so a 6400-byte buffer adds
                // 0.2 s.
                Seconds += e.BytesRecorded / 32000.0;
                var copy = e.Buffer.AsSpan(0, e.BytesRecorded).ToArray();
                double level = 0;
                // Peak of the absolute 16-bit samples scaled by 32768; a sample of -32768 gives
                // 1.0.
                for (int i = 0; i + 1 < copy.Length; i += 2)
                    level = Math.Max(level, Math.Abs((int)BitConverter.ToInt16(copy, i)) / 32768.0);
                Chunk?.Invoke(copy);
                Level?.Invoke(level);
            }
            catch (Exception ex) { Failed?.Invoke(ex); input.StopRecording(); }
        };
        input.RecordingStopped += (_, e) =>
        {
            writer?.Dispose(); writer = null;
            if (e.Exception != null) Failed?.Invoke(e.Exception);
            stopped.TrySetResult();
        };
    }
    public void Start() => input.StartRecording();
    public async Task StopAsync()
    {
        input.StopRecording();
        // Throws TimeoutException if RecordingStopped does not arrive within 4 s.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(4));
    }
    public void Dispose() { input.Dispose(); writer?.Dispose(); writer = null; }
}
