/*
 * Checks the pure rules behind dictation with fixed inputs and no server. Each test pins one
 * helper: app exclusion, right-Alt capture, history storage and ordering, Guko endpoint migration
 * and options, CJK spacing, transcript merging, vocabulary parsing, error texts, polish
 * validation, billing parsing, the local PCM stream, Volc frames, Ali sentence merging and update
 * size display. JSON inputs are parsed to a root element by a helper and handed straight to the
 * parser under test.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;

namespace WelneZo.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Returns the root element of the parsed text; the tests only read it.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Theory]
    [InlineData("Photoshop", "Photoshop.exe， Code", true)]
    [InlineData("code", "Photoshop.exe， Code", true)]
    [InlineData("Word", "Photoshop.exe， Code", false)]
    public void ExcludedApps(string app, string exclusions, bool excluded)
        => Assert.Equal(excluded, Native.IsExcluded(app, exclusions));

    [Fact]
    public void RightAltTrigger()
    {
        // 0xA5 is the right-Alt virtual key and counts on its own. The generic Alt key, 0x12,
        // counts as right Alt only when the second argument is 1.
        Assert.True(InputHooks.IsRightAlt(0xA5, 0));
        Assert.True(InputHooks.IsRightAlt(0x12, 1));
        Assert.False(InputHooks.IsRightAlt(0x12, 0));
        var settings = new Settings { AltEnabled = true, ExcludedApps = "Photoshop" };
        Assert.True(InputHooks.CaptureAlt(settings, "notepad", controlDown: false));
        // AltGr arrives as right Alt with Ctrl held and passes through.
        Assert.False(InputHooks.CaptureAlt(settings, "notepad", controlDown: true));
        // An excluded foreground app passes right Alt through even when capture is enabled.
        Assert.False(InputHooks.CaptureAlt(settings, "Photoshop", controlDown: false));
        // Capture is off entirely when AltEnabled is false.
        Assert.False(InputHooks.CaptureAlt(new Settings { AltEnabled = false }, "notepad", controlDown: false));
    }

    [Fact]
    public void HistoryOnDisk()
    {
        // Store reads WELNEZO_DATA_DIR once, when it is first touched.
        Environment.SetEnvironmentVariable("WELNEZO_DATA_DIR", Directory.CreateTempSubdirectory().FullName);
        Store.Initialize();
        var older = new SessionRecord { Started = new DateTime(2026, 1, 1), RawText = "旧" };
        var newer = new SessionRecord { Started = new DateTime(2026, 2, 1), RawText = "新" };
        Store.Save(older);
        Store.Save(newer);
        // A file that is not valid JSON sits among the sessions and must be skipped, not fail the
        // load.
        File.WriteAllText(Path.Combine(Store.Sessions, "broken.json"), "{ not json");
        // Sessions load newest first by Started, whatever order they were saved in.
        Assert.Equal(["新", "旧"], Store.LoadSessions().Select(r => r.RawText));
    }

    [Theory]
    [InlineData("", GukoDefaults.Endpoint)]
    [InlineData(GukoDefaults.LegacyPlaceholderEndpoint, GukoDefaults.Endpoint)]
    [InlineData("WSS://GUKO.SI/api/v1/audio/realtime/", GukoDefaults.Endpoint)]
    [InlineData("wss://lab.example/realtime", "wss://lab.example/realtime")]
    public void EndpointMigration(string stored, string migrated)
    {
        var settings = new Settings { GukoEndpoint = stored };
        // An empty value, the legacy placeholder and an upper-case variant with a trailing slash
        // all become the default endpoint. A custom endpoint is kept, and the call still reports
        // true.
        Assert.True(GukoDefaults.MigrateEndpoint(settings));
        Assert.Equal(migrated, settings.GukoEndpoint);
        settings.GukoEndpoint = "";
        // After one migration, a later call on the same Settings returns false and leaves even an
        // empty endpoint empty.
        Assert.False(GukoDefaults.MigrateEndpoint(settings));
        Assert.Equal("", settings.GukoEndpoint);
    }

    [Fact]
    public void GukoOptionsFromSettings()
    {
        Assert.Equal(GukoDefaults.Endpoint, GukoOptions.From(new Settings { GukoEndpoint = GukoDefaults.LegacyPlaceholderEndpoint }).Endpoint);
        // A blank or whitespace endpoint falls back to the default.
        Assert.Equal(GukoDefaults.Endpoint, GukoOptions.From(new Settings { GukoEndpoint = "  " }).Endpoint);
        // Surrounding spaces are trimmed from a custom endpoint.
        var options = GukoOptions.From(new Settings { GukoEndpoint = " wss://lab.example/rt ", GukoKey = "tfk_x", GukoRemoveCjkSpaces = false });
        Assert.Equal(("wss://lab.example/rt", "tfk_x", false), (options.Endpoint, options.Key, options.RemoveCjkSpaces));
        // ToString leaves the key out, so options can be logged.
        Assert.DoesNotContain("tfk_x", options.ToString());
    }

    [Theory]
    [InlineData("用 C J K 写", "用CJK写")]
    [InlineData("hello world 你好 123", "hello world你好123")]
    [InlineData("c j k是", "CJK是")]
    [InlineData("C j k 是", "Cjk是")]
    [InlineData("A B C", "A B C")]
    public void CjkSpacesAndSpelledLetters(string text, string trimmed) => Assert.Equal(trimmed, GukoText.TrimCjkSpaces(text));

    [Fact]
    public void TranscriptRules()
    {
        var transcript = new GukoTranscript();
        // Apply returns true only when the visible text changed.
        Assert.True(transcript.Apply(Json("""{"sentence_id":1,"text":"你好","sentence_end":true}""")));
        // A final sentence is not downgraded; heartbeats and blank partials are ignored.
        Assert.False(transcript.Apply(Json("""{"sentence_id":1,"text":"你","sentence_end":false}""")));
        Assert.False(transcript.Apply(Json("""{"sentence_id":2,"text":"世界","heartbeat":true}""")));
        Assert.False(transcript.Apply(Json("""{"sentence_id":2,"text":" "}""")));
        // An entry without sentence_id, keyed by begin_time, is added as unfinal text after the
        // final sentences.
        Assert.True(transcript.Apply(Json("""{"begin_time":900,"text":"世"}""")));
        Assert.Equal("你好世", transcript.Text);
        // DropUnfinal removes the unfinal text and returns what it removed, leaving only final
        // sentences.
        Assert.Equal("世", transcript.DropUnfinal());
        Assert.Equal("你好", transcript.Text);
    }

    [Fact]
    public void VocabularyLimitsAndWeights()
    {
        // Entries split on ",", "；" and newlines, and weights follow ":", "：" or "=". A weight of
        // 9 becomes 5, 0 becomes 1, 50 stays 50, and no weight means 4. The 65-character word is
        // dropped.
        var words = GukoRealtimeRecognizer.ParseVocabulary("云笺:9, 轻语：0；谷阔=50\n张三\n" + new string('长', 65));
        Assert.Equal(new Dictionary<string, int> { ["云笺"] = 5, ["轻语"] = 1, ["谷阔"] = 50, ["张三"] = 4 }, words);
        var strong = GukoRealtimeRecognizer.ParseVocabulary(string.Join(",", Enumerable.Range(0, 51).Select(i => $"w{i}:50")));
        // Only fifty words may keep weight 50: the fifty-first, w50, falls to 5.
        Assert.Equal((50, 5), (strong["w49"], strong["w50"]));
        // Six hundred words are cut to five hundred entries.
        Assert.Equal(500, GukoRealtimeRecognizer.ParseVocabulary(string.Join(",", Enumerable.Range(0, 600).Select(i => $"w{i}"))).Count);
    }

    [Fact]
    public void GukoErrorsShownToTheUser()
    {
        // Codes are trimmed and upper-cased before lookup.
        Assert.Equal(GukoErrors.Describe("RATE_LIMITED"), GukoErrors.Describe(" rate_limited "));
        // Unknown codes starting with UPSTREAM_ share the UPSTREAM_ERROR text.
        Assert.Equal(GukoErrors.Describe("UPSTREAM_ERROR"), GukoErrors.Describe("UPSTREAM_NEW"));
        // An unknown code is shown with its non-letters stripped, upper-cased, inside full-width
        // parentheses.
        Assert.Contains("（BADCODE）", GukoErrors.Describe("bad code!"));
        Assert.Equal("谷阔识别失败，录音和已有文字已保留。", GukoErrors.Describe(null));
        // A 402 with no body maps to the balance code.
        Assert.Equal("INSUFFICIENT_BALANCE", GukoErrors.CodeForHandshake(HttpStatusCode.PaymentRequired, null));
        Assert.Equal("KEY_DISABLED", GukoErrors.CodeForHandshake(HttpStatusCode.Unauthorized, " key_disabled "));
        // A body code that cannot be read gives 未知, while 418 with an empty body gives HTTP_418
        // and status 0 gives CONNECT_FAILED.
        Assert.Equal("未知", GukoErrors.CodeForHandshake(HttpStatusCode.Unauthorized, "<<>>"));
        Assert.Equal("CONNECT_FAILED", GukoErrors.CodeForHandshake(0, null));
        Assert.Equal("HTTP_418", GukoErrors.CodeForHandshake((HttpStatusCode)418, ""));
    }

    [Fact]
    public void PolishErrorsAndValidation()
    {
        // A 400 is told apart by its body: a model-not-found error gets the model-name message,
        // and anything else gets the parameter message.
        Assert.Contains("模型名称不正确", Polisher.ErrorMessage(400, "{\"error\":\"Model Not Found\"}"));
        Assert.Contains("请求参数", Polisher.ErrorMessage(400, "bad"));
        Assert.Contains("API Key 无效", Polisher.ErrorMessage(401, ""));
        // Adding a full stop passes validation.
        Polisher.Validate("下午3点开会", "下午3点开会。");
        // Rewriting the digit 3 as 三 changes a number and is rejected.
        Assert.Throws<InvalidDataException>(() => Polisher.Validate("下午3点开会", "下午三点开会。"));
        // A 103-character reply to a one-character input is rejected as too long.
        Assert.Throws<InvalidDataException>(() => Polisher.Validate("好", new string('好', 103)));
        // A blank reply is rejected.
        Assert.Throws<InvalidDataException>(() => Polisher.Validate("好", " "));
    }

    [Fact]
    public void BillingParse()
    {
        var billing = GukoBilling.Parse(Json("""
            {"header":{"attributes":{"guko":{"request_id":"hdr"}}},
             "meta":{"billed_seconds":99,"limit_reached":true},
             "payload":{"usage":{"billed_seconds":"2.5","charged_micros":"2499.6","audio_ms":1500.9,"limit_reached":false,"billing":"charged","requestId":"usage"}}}
            """));
        // payload.usage wins over meta and header. String numbers are parsed: "2499.6" micros
        // becomes 2500, audio_ms 1500.9 becomes 1500, and requestId comes from usage rather than
        // the header.
        Assert.Equal((2.5, 2500L, 1500L, false, "charged", "usage"),
            (billing.BilledSeconds, billing.ChargedMicros, billing.AudioMs, billing.LimitReached, billing.Status, billing.RequestId));
        // limit_reached inside usage alone sets LimitReached.
        Assert.True(GukoBilling.Parse(Json("""{"payload":{"usage":{"limit_reached":true}}}""")).LimitReached);
    }

    [Fact]
    public void LocalAudioStreamEnds()
    {
        using var stream = new PcmStream();
        stream.Feed([1, 2, 3]);
        stream.Complete();
        var buffer = new byte[8];
        // After Complete, the first read returns only the three fed bytes, not a full buffer.
        Assert.Equal(3, stream.Read(buffer, 0, 8));
        // The engine reads once more after the end of audio.
        Assert.Equal(0, stream.Read(buffer, 0, 8));
    }

    [Fact]
    public void VolcFrames()
    {
        var payload = Encoding.UTF8.GetBytes("""{"result":{"text":"你好"}}""");
        // The flag nibble 0b0000 decodes as a non-final result.
        Assert.Equal(("你好", false), VolcProtocol.Decode(VolcProtocol.Encode(0b1001, 0b0000, 1, payload)));
        // Flags 0b0011 with a sequence of -3 decode as the final result.
        Assert.Equal(("你好", true), VolcProtocol.Decode(VolcProtocol.Encode(0b1001, 0b0011, 1, payload, -3)));
        // Flags 0b0001 without a sequence argument are refused when the frame is built.
        Assert.Throws<ArgumentException>(() => VolcProtocol.Encode(0b1001, 0b0001, 1, payload));
        // An error frame: 4-byte code, then a sized plain body.
        var detail = Encoding.UTF8.GetBytes("quota exceeded");
        var error = new byte[12 + detail.Length];
        (error[0], error[1], error[2]) = (0x11, 0xF0, 0x10);
        // The error code and body size are big-endian at offsets 4 and 8, and the body starts at
        // offset 12.
        BinaryPrimitives.WriteUInt32BigEndian(error.AsSpan(4), 45_000_001);
        BinaryPrimitives.WriteInt32BigEndian(error.AsSpan(8), detail.Length);
        detail.CopyTo(error, 12);
        // Decode turns the error frame into an IOException whose message carries the numeric code
        // and 额度不足.
        var thrown = Assert.Throws<IOException>(() => VolcProtocol.Decode(error));
        Assert.Contains("45000001", thrown.Message);
        Assert.Contains("额度不足", thrown.Message);
    }

    [Fact]
    public void AliSentences()
    {
        var buffer = new TranscriptBuffer();
        Assert.True(AliRecognizer.ParseSentence(Json("""{"sentence_id":2,"text":"世界"}"""), buffer));
        Assert.True(AliRecognizer.ParseSentence(Json("""{"begin_time":1,"text":"你"}"""), buffer));
        // A second partial with the same begin_time replaces the first instead of adding to it.
        Assert.True(AliRecognizer.ParseSentence(Json("""{"begin_time":1,"text":"你好"}"""), buffer));
        // Heartbeat messages are ignored and return false.
        Assert.False(AliRecognizer.ParseSentence(Json("""{"sentence_id":3,"text":"！","heartbeat":true}"""), buffer));
        // The text reads 你好世界 although sentence 2 arrived first, so the buffer's order is not
        // arrival order.
        Assert.Equal("你好世界", buffer.Text);
    }

    [Theory]
    [InlineData(300, "1 KB")]
    [InlineData(1_048_575, "1023 KB")]
    [InlineData(5_242_880, "5.0 MB")]
    public void UpdateSize(long bytes, string shown) => Assert.Equal(shown, UpdateController.Size(bytes));
}
