/*
 * Runs each speech path end to end against the HTTP and WebSocket app that StubFixture starts:
 * platform dictation, Guko realtime dictation, replay of a saved WAV, the Guko balance lookup and
 * the chat-based polisher. Helpers build a Settings for each case and fund accounts through the
 * app's singleton PlatformAccounts and GukoGateway, so balances last as long as the shared app
 * does. Each platform case signs in as its own user to keep the cases apart. Audio comes from
 * Speech as 100 ms frames, one per character, which the recognizers are expected to return as
 * those characters.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using WelneZo.Stubs;

namespace WelneZo.Tests;

[Collection("stubs")]
public sealed class DictationTests(StubFixture stubs)
{
    /// <summary>
    /// The funded Guko key. Guko() always credits this key, whatever key it is asked to use, so any
    /// other key stays unpaid.
    /// </summary>
    private const string Key = "tfk_dictation";

    /// <summary>Signs in through the login route as AccountPanel does, then credits the account.</summary>
    private async Task<Settings> PlatformAsync(string user, int seconds)
    {
        using var http = new HttpClient { BaseAddress = new(stubs.Http) };
        using var response = await http.PostAsJsonAsync("/api/auth/login", new { username = user, password = "password1" });
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Zero seconds skips the credit and leaves the account with no quota, which the unpaid
        // case relies on.
        if (seconds > 0) stubs.App.Services.GetRequiredService<PlatformAccounts>().Credit(user, seconds);
        // The token from the login reply is what the recognizer presents to the platform.
        return new Settings { Provider = "platform", PlatformEndpoint = stubs.Http, PlatformToken = body.RootElement.GetProperty("token").GetString()! };
    }

    private Settings Guko(string key = Key, string query = "", bool disfluencyRemoval = false)
    {
        stubs.App.Services.GetRequiredService<GukoGateway>().Credit(Key, 1_000_000);
        // The query string is appended to the endpoint, so a case can pass gateway options such as
        // max_seconds.
        return new Settings { GukoEnabled = true, GukoKey = key, GukoEndpoint = stubs.Ws + "/api/v1/audio/realtime" + query, GukoDisfluencyRemoval = disfluencyRemoval };
    }

    [Fact]
    public async Task PlatformDictation()
    {
        var recognizer = (PlatformRecognizer)Recognizers.Create(await PlatformAsync("ada@example.com", 60));
        await recognizer.RunAsync(Speech.Channel("嗯今天开会...明天出差..."), _ => { }, default);
        Assert.Equal("嗯今天开会明天出差", recognizer.RawText);
        // RawText keeps the filler 嗯 and drops the silences. FinalText is the cleaned form with a
        // closing full stop.
        Assert.Equal("今天开会明天出差。", recognizer.FinalText);

        // One second of quota against two seconds of speech: the first second is kept.
        var budget = (PlatformRecognizer)Recognizers.Create(await PlatformAsync("bob@example.com", 1));
        var reached = false;
        budget.BudgetReached += () => reached = true;
        // Twenty characters are twenty 100 ms frames, which is two seconds, against a one-second
        // credit. Only the first ten characters fit.
        await budget.RunAsync(Speech.Channel("一二三四五六七八九十百千万亿兆京垓秭穰沟"), _ => { }, default);
        Assert.True(reached);
        Assert.Equal("一二三四五六七八九十", budget.RawText);

        var unpaid = Recognizers.Create(await PlatformAsync("cy@example.com", 0));
        // With no quota the run fails with an IOException carrying the platform connection
        // message.
        var error = await Assert.ThrowsAsync<IOException>(() => unpaid.RunAsync(Speech.Channel("你好"), _ => { }, default));
        Assert.StartsWith("平台连接失败", error.Message);
    }

    [Fact]
    public async Task GukoDictation()
    {
        var recognizer = (GukoRealtimeRecognizer)Recognizers.Create(Guko());
        // A 100 ms pause after each 200 ms chunk feeds the audio faster than real time while still
        // spacing the chunks.
        await recognizer.RunAsync(Speech.Channel("嗯今天开会...明天出差...", 100), _ => { }, default);
        Assert.Equal("嗯今天开会明天出差", recognizer.FinalText);

        // 去除口头语: the gateway leaves out the fillers.
        var fluent = (GukoRealtimeRecognizer)Recognizers.Create(Guko(disfluencyRemoval: true));
        await fluent.RunAsync(Speech.Channel("嗯我们开会...呃明天出差...", 100), _ => { }, default);
        Assert.Equal("我们开会明天出差", fluent.FinalText);

        // Tasks of at most two seconds: five seconds of speech run on several.
        const string said = "春眠不觉晓处处闻啼鸟夜来风雨声花落知多少白日依山尽黄河入海流欲穷千里目更上一层楼";
        // max_seconds=2 caps each gateway task at two seconds, so this speech needs more than one
        // task, and the text must join across the tasks without loss.
        var rolled = (GukoRealtimeRecognizer)Recognizers.Create(Guko(query: "?max_seconds=2"));
        await rolled.RunAsync(Speech.Channel(said, 100), _ => { }, default);
        Assert.True(rolled.TaskCount > 1);
        Assert.Equal(said, rolled.FinalText);

        var unpaid = Recognizers.Create(Guko(key: "tfk_unpaid"));
        var error = await Assert.ThrowsAsync<GukoServiceException>(() => unpaid.RunAsync(Speech.Channel("你好"), _ => { }, default));
        // The unpaid key's failure must show exactly the text GukoErrors gives for the balance
        // code.
        Assert.Equal(GukoErrors.Describe("INSUFFICIENT_BALANCE"), error.Message);
    }

    [Fact]
    public async Task GukoDictationSurvivesNetworkDrop()
    {
        const string first = "床前明月光疑是地上霜", second = "举头望明月低头思故乡";
        var recognizer = (GukoRealtimeRecognizer)Recognizers.Create(Guko());
        var audio = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        var run = recognizer.RunAsync(audio.Reader, _ => { }, default);
        foreach (var chunk in Speech.Chunks(first + second + "..."))
        {
            // The drop fires once, after six characters are recognised. Checking Reconnects == 0
            // stops it from firing again after the reconnect.
            if (recognizer.RawText.Length >= 6 && recognizer.Reconnects == 0) recognizer.SimulateNetworkDrop();
            audio.Writer.TryWrite(chunk);
            // A 200 ms wait for each 200 ms chunk paces the audio like a live microphone, so the
            // drop lands mid-stream.
            await Task.Delay(200);
        }
        audio.Writer.Complete();
        // The trailing "..." adds three silent frames before the writer completes, and the run
        // ends only after the audio ends.
        await run;
        Assert.Equal(first + second, recognizer.FinalText);
        // The gateway's task lookup confirmed what the dropped task heard.
        Assert.Equal(1, recognizer.LookupRecoveries);
    }

    [Fact]
    public async Task RerecognitionFromHistory()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
            writer.Write(Speech.Pcm("你好世界..."));
        Assert.Equal("你好世界。", await Recognizers.ReplayAsync(path, await PlatformAsync("dee@example.com", 60), _ => { }, default));

        // Recognition ends first when the quota runs out: its text is still the result.
        using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
            writer.Write(Speech.Pcm("一二三四五六七八九十百千万亿兆京垓秭穰沟甲乙丙丁戊己庚辛壬癸"));
        // Thirty characters are three seconds of audio. One second of quota stops recognition
        // after ten characters, and the replay still returns those ten with a full stop.
        Assert.Equal("一二三四五六七八九十。", await Recognizers.ReplayAsync(path, await PlatformAsync("eve@example.com", 1), _ => { }, default));
        File.Delete(path);
    }

    [Fact]
    public async Task GukoBalance()
    {
        stubs.App.Services.GetRequiredService<GukoGateway>().Credit("tfk_wallet", 500_000);
        var balance = await GukoAccount.GetSummaryAsync(stubs.Http + "/api/v1/account/summary", "tfk_wallet", default);
        // A credit of 500,000 shows as $0.50, so one credit unit displays as a millionth of a
        // dollar.
        Assert.Equal("$0.50", balance.Display);

        // A key without the tfk_ prefix is refused, and the message names the expected prefix.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => GukoAccount.GetSummaryAsync(stubs.Http + "/api/v1/account/summary", "sk-wallet", default));
        Assert.Contains("tfk_", error.Message);
    }

    [Fact]
    public async Task AiPolish()
    {
        var settings = new Settings { LlmEndpoint = stubs.Http + "/chat/completions", LlmModel = "editor", LlmKey = "sk-test" };
        // The fillers 嗯 and 呃 are removed and a full stop is added, while the digit 3 stays as
        // written.
        Assert.Equal("今天下午3点开会。", await Polisher.PolishAsync("嗯今天下午3点呃开会", settings, default));
    }
}
