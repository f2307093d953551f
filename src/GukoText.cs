/*
 * Keeps a live transcript keyed by sentence and tidies dictated text. GukoTranscript stores each
 * sentence's text and final flag under a numeric key in a sorted map guarded by one lock, so the
 * joined text follows key order. Apply records sentence events, SetPartial keeps a single preview
 * at the largest possible key, and DropUnfinal strips out whatever never became final. GukoText
 * removes spaces around CJK characters, then rejoins letters that were spelled out one by one, and
 * also computes the RMS level of 16-bit little-endian audio frames.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelneZo;

/// <summary>
/// 按句子键拼接的转录：终局句与中间结果预览。
/// </summary>
public sealed class GukoTranscript
{
    // 锁覆盖 sentences 的任何访问。
    private readonly object gate = new();
    /// <summary>
    /// Keys are sentence ids or begin times taken from events, and long.MaxValue is reserved for
    /// the preview so that it always sorts last.
    /// </summary>
    private readonly SortedDictionary<long, (string Text, bool Final)> sentences = new();

    /// <summary>按键顺序拼接的全部句子文本。</summary>
    public string Text
    {
        get
        {
            lock (gate)
            {
                return string.Concat(sentences.Values.Select(v => v.Text));
            }
        }
    }

    /// <summary>是否所有句子都已终局。</summary>
    public bool AllFinal
    {
        get
        {
            lock (gate)
            {
                // All is true for an empty map, so AllFinal does not mean that any text was
                // received.
                return sentences.Values.All(v => v.Final);
            }
        }
    }

    /// <summary>
    /// 丢弃转录中尚未终局的句子，返回被丢弃句子的文本。
    /// </summary>
    public string DropUnfinal()
    {
        lock (gate)
        {
            // The matches are copied to a list before removal, because a SortedDictionary cannot
            // be changed while it is being enumerated.
            var dropped = sentences.Where(p => !p.Value.Final).ToList();
            foreach (var remove in dropped)
            {
                sentences.Remove(remove.Key);
            }
            return string.Concat(dropped.Select(p => p.Value.Text));
        }
    }

    /// <summary>移除未终局的句子；预览非空时以最大键写入新的预览。</summary>
    public void SetPartial(string text)
    {
        lock (gate)
        {
            // This removes every non-final entry, including partial sentences stored by Apply, not
            // just a previous preview.
            foreach (var remove in sentences.Where(p => !p.Value.Final).Select(p => p.Key).ToList())
            {
                sentences.Remove(remove);
            }
            if (text.Length > 0)
            {
                // An empty preview only clears, and leaves nothing at the reserved key.
                sentences[long.MaxValue] = (text, false);
            }
        }
    }

    /// <summary>
    /// 应用一个句子事件：以 sentence_id（缺失时 begin_time）为键写入文本与终局标记。
    /// 返回这次事件是否改变了转录。
    /// </summary>
    public bool Apply(JsonElement sentence)
    {
        if (sentence.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // heartbeat 帧不改变转录。
        if (sentence.TryGetProperty("heartbeat", out var heartbeat)
            && heartbeat.ValueKind == JsonValueKind.True)
        {
            return false;
        }
        string current = sentence.TryGetProperty("text", out var textProp)
            && textProp.ValueKind == JsonValueKind.String ? textProp.GetString() ?? "" : "";
        bool isFinal = sentence.TryGetProperty("sentence_end", out var endProp)
            && endProp.ValueKind == JsonValueKind.True;
        long key;
        if (sentence.TryGetProperty("sentence_id", out var idProp)
            && idProp.ValueKind == JsonValueKind.Number)
        {
            // GetInt64 throws if sentence_id is fractional or outside the range of long.
            key = idProp.GetInt64();
        }
        else if (sentence.TryGetProperty("begin_time", out var timeProp)
            && timeProp.ValueKind == JsonValueKind.Number)
        {
            key = timeProp.GetInt64();
        }
        else
        {
            return false;
        }
        // Key 0 with empty text is treated as carrying no sentence; key 0 with text is still
        // stored.
        if (key == 0 && current.Length == 0)
        {
            return false;
        }
        lock (gate)
        {
            // A final frame with empty text still passes this check, so a sentence can be
            // finalized as empty.
            if (!isFinal && string.IsNullOrWhiteSpace(current))
            {
                // 中间结果全空帧不落入转录。
                return false;
            }
            if (sentences.TryGetValue(key, out var prior) && prior.Text == current && prior.Final == isFinal)
            {
                return false; // 重复帧
            }
            // Once final, a sentence changes only through another final frame: after final "hi", a
            // partial "h" is ignored, while a final "hi." replaces it.
            if (sentences.TryGetValue(key, out prior) && prior.Final && !isFinal)
            {
                return false; // 已终局的句子不降级为中间结果
            }
            sentences[key] = (current, isFinal);
            return true;
        }
    }
}

/// <summary>
/// 听写文本格式化：去除中文与中文、中文与字母数字之间的空格，
/// 并合并逐字母拼写的英文缩写。
/// </summary>
public static class GukoText
{
    private const string Cjk = @"[\u2E80-\u9FFF\uF900-\uFAFF\u3000-\u303F\uFF00-\uFFEF]";

    /// <summary>
    /// The first alternative removes whitespace after a CJK character when a CJK character, letter
    /// or digit follows; the second removes whitespace between a letter or digit and a following
    /// CJK character, so "用 GPU 跑" becomes "用GPU跑".
    /// </summary>
    private static readonly Regex Spaces = new(
        @"(?<=" + Cjk + @")[ \t\u00A0\u3000]+(?=(?:" + Cjk + @")|[A-Za-z0-9])|" +
        @"(?<=[A-Za-z0-9])[ \t\u00A0\u3000]+(?=(?:" + Cjk + @"))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex CjkChar = new(Cjk, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // 以单个空格隔开的单字母连跑，如「C J K」。
    private static readonly Regex LetterRun = new(
        @"(?<![A-Za-z])[A-Za-z](?: [A-Za-z])+(?![A-Za-z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>去掉句末的空格、全角空格与句号、叹号、问号。</summary>
    public static string TrimSentenceEnd(string text)
    {
        // TrimEnd strips any trailing run of these characters, so "好的。。 " becomes "好的".
        return text.TrimEnd(' ', '\u3000', '。', '！', '？', '.', '!', '?');
    }

    public static double Rms(byte[] frame, int length)
    {
        double sum = 0;
        // Each sample is two bytes, little-endian and signed; an odd trailing byte is ignored, and
        // a length under 2 gives 0. For example, bytes 00 10 00 F0 are samples 4096 and -4096,
        // with RMS 4096.
        int samples = length / 2;
        for (int i = 0; i + 1 < length; i += 2)
        {
            short s = (short)(frame[i] | (frame[i + 1] << 8));
            sum += (double)s * s;
        }
        return samples == 0 ? 0 : Math.Sqrt(sum / samples);
    }

    /// <summary>
    /// 去除中文两侧（与中文或字母数字相邻）的空格、NBSP 与全角空格，再合并逐字母拼写。
    /// </summary>
    public static string TrimCjkSpaces(string text)
    {
        // Spaces are removed first, so "用 C J K" reaches the join as "用C J K", with a CJK neighbor
        // before the run, and ends as "用CJK".
        return string.IsNullOrEmpty(text) ? text : JoinSpelledLetters(Spaces.Replace(text, ""));
    }

    public static string PostProcess(string text, bool removeCjkSpaces)
    {
        if (!removeCjkSpaces)
        {
            return text;
        }
        return TrimCjkSpaces(text);
    }

    /// <summary>字符是否属于中日韩字符及全角符号区段。</summary>
    internal static bool IsCjk(char? c)
    {
        // The char is turned into a one-character string and matched against the CJK class; null
        // is never CJK.
        return c.HasValue && CjkChar.IsMatch(c.Value.ToString());
    }

    internal static bool IsBoundary(char? c)
    {
        // Null stands for the start or end of the text and always counts as a boundary; letters
        // and whitespace are not boundaries.
        return c is null || char.IsDigit(c.Value) || IsCjk(c) || char.IsPunctuation(c.Value) || char.IsSymbol(c.Value);
    }

    /// <summary>
    /// 把单独拼出的「C J K」合回「CJK」：仅当字母连跑两侧都是边界
    /// （文本首尾、数字、中文、标点或符号）且至少一侧是中文时生效；
    /// 全小写的结果转为大写。
    /// </summary>
    public static string JoinSpelledLetters(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return LetterRun.Replace(text, m =>
        {
            char? before = m.Index > 0 ? text[m.Index - 1] : null;
            char? after = m.Index + m.Length < text.Length ? text[m.Index + m.Length] : null;
            // Both neighbors must be boundaries and at least one must be CJK, so "(a b)" stays
            // unchanged because neither parenthesis is CJK.
            if (!IsBoundary(before) || !IsBoundary(after) || (!IsCjk(before) && !IsCjk(after)))
            {
                return m.Value;
            }
            string joined = m.Value.Replace(" ", "");
            // Only an all-lowercase run is uppercased, so "c j k" becomes CJK while "c J k"
            // becomes cJk.
            return joined.All(char.IsLower) ? joined.ToUpperInvariant() : joined;
        });
    }
}
