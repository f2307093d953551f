using System.Threading.Channels;

namespace WelneZo;

/// <summary>
/// Streams 16 kHz mono PCM16 chunks to a speech service and reports the text heard so far.
/// </summary>
public interface IRecognizer
{
    Task RunAsync(ChannelReader<byte[]> audio, Action<string> text, CancellationToken token);
}

/// <summary>
/// A microphone recording that hands out its audio chunk by chunk while it is saved.
/// </summary>
public interface IAudioCapture : IDisposable
{
    event Action<byte[]>? Chunk;
    event Action<double>? Level;
    event Action<Exception>? Failed;
    double Seconds { get; }
    void Start();
    Task StopAsync();
}
