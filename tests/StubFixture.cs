using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using WelneZo.Stubs;

namespace WelneZo.Tests;

/// <summary>The stand-ins, started in-process on 127.0.0.1 port 0.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public WebApplication App { get; } = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
    public string Http { get; private set; } = "";
    public string Ws => "ws" + Http[4..];
    public async Task InitializeAsync() { await App.StartAsync(); Http = App.Address(); }
    public async Task DisposeAsync() => await App.DisposeAsync();
}

[CollectionDefinition("stubs")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;

/// <summary>Speech as the stand-ins hear it.</summary>
public static class Speech
{
    /// <summary>One 100 ms frame a character, every sample its code point; '.' is a silent frame.</summary>
    public static byte[] Pcm(string frames)
    {
        var pcm = new byte[frames.Length * 3200];
        for (var i = 0; i < frames.Length; i++)
            if (frames[i] != '.')
                for (var j = i * 3200; j < (i + 1) * 3200; j += 2) { pcm[j] = (byte)frames[i]; pcm[j + 1] = (byte)(frames[i] >> 8); }
        return pcm;
    }

    /// <summary>6400-byte chunks, as AudioCapture delivers them.</summary>
    public static IEnumerable<byte[]> Chunks(string frames) => Pcm(frames).Chunk(6400);

    /// <summary>The chunks with a pause after each; a live microphone gives one every 200 ms.</summary>
    public static ChannelReader<byte[]> Channel(string frames, int pauseMs = 0)
    {
        var channel = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        _ = Task.Run(async () =>
        {
            foreach (var chunk in Chunks(frames)) { channel.Writer.TryWrite(chunk); await Task.Delay(pauseMs); }
            channel.Writer.Complete();
        });
        return channel.Reader;
    }
}
