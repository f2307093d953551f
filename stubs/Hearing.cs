// How the speech stand-ins "hear": no served package recognises speech, so 16 kHz mono PCM16 is
// read in 100 ms frames of 3200 bytes. A frame whose peak |sample| is under 500 is silence; any
// other frame is one character, its first sample read as an unsigned code point when that is a
// CJK ideograph, otherwise 嗯. Three silent frames after heard ones, or the end, end a sentence.
namespace WelneZo.Stubs;

public sealed class Sentence
{
    public int Id { get; init; }
    /// <summary>Milliseconds within the audio this ear took in.</summary>
    public long Begin { get; init; }
    public long End { get; set; }
    public string Text { get; set; } = "";
    public bool Final { get; set; }
}

public sealed class Ear
{
    public const int FrameBytes = 3200;
    private readonly byte[] frame = new byte[FrameBytes];
    private int filled, silent;
    public long Bytes { get; private set; }
    public long AudioMs => Bytes / 32;
    public List<Sentence> Sentences { get; } = [];
    public Sentence? Open => Sentences is [.., { Final: false } last] ? last : null;
    public string Text => string.Concat(Sentences.Select(s => s.Text));

    /// <summary>Takes audio in; <paramref name="changed"/> gets each sentence that grew or ended.</summary>
    public void Take(ReadOnlySpan<byte> audio, Action<Sentence> changed)
    {
        while (audio.Length > 0)
        {
            var take = Math.Min(FrameBytes - filled, audio.Length);
            audio[..take].CopyTo(frame.AsSpan(filled));
            filled += take;
            audio = audio[take..];
            if (filled == FrameBytes) Frame(changed);
        }
    }

    /// <summary>The end of the audio: a shorter last frame is heard and the open sentence ends.</summary>
    public void End(Action<Sentence> changed)
    {
        if (filled > 0) Frame(changed);
        if (Open is { } open) { open.Final = true; changed(open); }
    }

    private void Frame(Action<Sentence> changed)
    {
        var length = filled;
        filled = 0;
        var begin = Bytes / 32;
        Bytes += length;
        var peak = 0;
        for (var i = 0; i + 1 < length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)(short)(frame[i] | frame[i + 1] << 8)));
        if (peak < 500)
        {
            if (Open is { } open && ++silent == 3) { open.Final = true; changed(open); }
            return;
        }
        silent = 0;
        var code = (char)(frame[0] | frame[1] << 8);
        var heard = Open ?? new Sentence { Id = Sentences.Count + 1, Begin = begin };
        if (heard.Text.Length == 0) Sentences.Add(heard);
        heard.Text += code is >= '\u4E00' and <= '\u9FFF' ? code : '嗯';
        heard.End = Bytes / 32;
        changed(heard);
    }
}
