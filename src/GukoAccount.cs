/*
 * Looks up transcription tasks and the account balance over HTTP, using the same Bearer key for
 * both. LookupTaskAsync derives the task URL from the streaming endpoint, tries it once, and on a
 * transport failure retries once against a backup endpoint when one exists. ParseLookup turns the
 * JSON reply into a GukoTaskLookup and rebuilds each finalized sentence. GetSummaryAsync checks
 * the key and URL, sends one GET, and reads the balance whether or not it is wrapped in "data".
 * Both requests share ErrorCode, so a failed reply becomes a GukoServiceException whose code comes
 * from the error envelope or, when that is absent, from the HTTP status.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace WelneZo;

/// <summary>谷阔账户查询的传输细节：端点派生、请求与响应分类。</summary>
/// <remarks>
/// 两个读接口：任务查询与余额查询，均用 Bearer 鉴权，Key 与流式听写相同。
/// 任务查询地址由听写端点派生，换端点后查询跟着走。
/// </remarks>
public static class GukoAccount
{
    /// <summary>进程级共享客户端，超时 10 秒。</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>跟着听写端点派生查询地址：换端点（实验网等）后查询自动跟着走。</summary>
    public static Uri LookupUri(Uri endpoint, string requestId)
    {
        var b = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == "ws" ? "http" : "https",
            Query = ""
        };
        if (endpoint.IsDefaultPort) b.Port = -1;
        // The id is escaped so that a slash or question mark in it cannot change the path.
        b.Path = endpoint.AbsolutePath.TrimEnd('/') + "/tasks/" + Uri.EscapeDataString(requestId);
        return b.Uri;
    }

    /// <summary>查任务（免计费，Bearer 鉴权）。null = 未找到（已丢则放弃不收费）。</summary>
    public static async Task<GukoTaskLookup?> LookupTaskAsync(
        Uri endpoint, string key, string requestId, CancellationToken token)
    {
        // The filter catches only transport errors and HttpClient timeouts, and only when the
        // caller has not cancelled and a backup endpoint exists. Service errors and JSON errors
        // propagate, and a failure on the backup is not retried.
        try
        {
            return await LookupOnceAsync(endpoint, key, requestId, token);
        }
        catch (Exception e) when (
            (e is HttpRequestException or TaskCanceledException)
            && !token.IsCancellationRequested
            && GukoDefaults.FallbackFor(endpoint) is { } backup)
        {
            GukoDiagnostics.Write($"lookup via {endpoint.Host} failed ({e.GetType().Name}): trying the backup");
            return await LookupOnceAsync(backup, key, requestId, token);
        }
    }

    /// <summary>一条端点、不救：请求或传输层失败由 LookupTaskAsync 换备用端点重试。</summary>
    private static async Task<GukoTaskLookup?> LookupOnceAsync(
        Uri endpoint, string key, string requestId, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, LookupUri(endpoint, requestId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await Http.SendAsync(request, token);
        // A 404 returns null before the body is read, which means the task is gone rather than
        // that the lookup failed.
        if (response.StatusCode == HttpStatusCode.NotFound) return null; // 任务已丢：按谷阔规则放弃不收费
        var body = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            // When the body carries no error code, the status supplies one: 429 becomes
            // RATE_LIMITED, and 502 becomes "HTTP_502".
            var code = ErrorCode(body);
            if (code.Length == 0)
                code = response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "RATE_LIMITED" : "HTTP_" + (int)response.StatusCode;
            throw new GukoServiceException(code, GukoErrors.Describe(code));
        }
        return ParseLookup(body);
    }

    /// <summary>任务查询响应 → 可落账的部分。对象形，非 JSON 抛 <see cref="JsonException"/>。</summary>
    public static GukoTaskLookup ParseLookup(string body)
    {
        // A non-JSON body throws JsonException. A root that is not an object makes the later
        // TryGetProperty calls throw InvalidOperationException.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // 已转写的已定稿句：¬draining 时这就是最终文本（整段粘贴的来源）。
        var sentences = new List<JsonElement>();
        var tails = 0;
        if (root.TryGetProperty("sentences", out var ss) && ss.ValueKind == JsonValueKind.Array)
            foreach (var s in ss.EnumerateArray())
            {
                // An entry is skipped unless it is an object with a numeric sentence_id, so a
                // malformed entry drops out without failing the whole lookup.
                if (s.ValueKind != JsonValueKind.Object
                    || !s.TryGetProperty("sentence_id", out var idEl)
                    || idEl.ValueKind != JsonValueKind.Number) continue;
                var text = Str(s, "text") ?? "";
                // 服务器给的排空截断标记：只在收尾正文里删剔掉的那一段尾巴。
                if (s.TryGetProperty("drained_tail", out var tail) && tail.ValueKind == JsonValueKind.True)
                {
                    // Each trimmed tail is counted, so DrainedTails equals the number of sentences
                    // that were shortened.
                    text = GukoText.TrimSentenceEnd(text);
                    tails++;
                }
                // Each sentence is serialized into a new element that does not depend on doc,
                // which is disposed when this method returns. A missing time becomes null, and
                // sentence_end is always true.
                sentences.Add(JsonSerializer.SerializeToElement(new
                {
                    sentence_id = idEl.GetInt64(),
                    begin_time = Num(s, "begin_time"),
                    end_time = Num(s, "end_time"),
                    text,
                    sentence_end = true,
                }));
            }

        // Number fields pass through double, and the casts to long truncate, so an audio_ms of
        // 1234.9 becomes 1234. PartialText becomes "" when the field is missing and otherwise has
        // its trailing whitespace removed.
        return new GukoTaskLookup(
            Status: Str(root, "status"),
            Draining: root.TryGetProperty("draining", out var d) && d.ValueKind == JsonValueKind.True,
            Drained: Str(root, "drained"),
            Outcome: Str(root, "outcome"),
            AudioMs: Num(root, "audio_ms") is { } am ? (long)am : null,
            BilledSeconds: Num(root, "billed_seconds"),
            ChargedMicros: Num(root, "charged_micros") is { } cm ? (long)cm : null,
            ChargedUsd: Num(root, "charged_usd") is { } cu ? (decimal)cu : null,
            Sentences: sentences,
            // 收尾/终态任务的唯一文本来源（新服务器）：已定稿句全是心跳、整单失败等。
            PartialText: (Str(root, "partial_text") ?? "").TrimEnd(),
            DrainedTails: tails);
    }

    /// <summary>读取账户可用余额。</summary>
    /// <remarks>
    /// GET summaryUrl（Bearer 同 Key）。读 wallet.availableMicros（微美元），
    /// 响应可能包了一层 data，直接/包层两种形态都读。
    /// 只接受 HTTPS 或本机回环 HTTP。最后一个参数供测试注入假 HTTP。
    /// </remarks>
    public static async Task<GukoBalance> GetSummaryAsync(
        string summaryUrl, string key, CancellationToken token,
        HttpMessageHandler? handler = null)
    {
        // The key is checked before any network call.
        GukoRealtimeRecognizer.ValidateKey(key);
        if (!Uri.TryCreate(summaryUrl?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            throw new InvalidOperationException("谷阔余额地址必须使用 HTTPS。");
        // A new client is created for each call. An injected handler is not disposed with it, so
        // the caller keeps ownership of the handler.
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        http.Timeout = TimeSpan.FromSeconds(15);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await http.SendAsync(request, token);
        var body = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            // The checks run in order: a 403 with SCOPE_FORBIDDEN or no code gets the scope
            // message, and a 401 with no code becomes INVALID_API_KEY. Any other code is then
            // described, and what remains is a generic HTTP_n error.
            var code = ErrorCode(body);
            // 端点 403 SCOPE_FORBIDDEN：这把 Key 没开余额读取范围——听写照常可用。
            if (response.StatusCode == HttpStatusCode.Forbidden
                && (code is "SCOPE_FORBIDDEN" or ""))
                throw new GukoServiceException("SCOPE_FORBIDDEN",
                    "该谷阔 Key 不允许读取余额：请在 guko.si 新建 Key 时勾选「允许软件读取账户余额」。听写不受影响。");
            if (response.StatusCode == HttpStatusCode.Unauthorized && code.Length == 0) code = "INVALID_API_KEY";
            if (code.Length > 0) throw new GukoServiceException(code, GukoErrors.Describe(code));
            throw new GukoServiceException(
                "HTTP_" + (int)response.StatusCode,
                $"谷阔余额查询失败（HTTP {(int)response.StatusCode}），请稍后重试。");
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // The reply is unwrapped from "data" only when the root has no top-level wallet, so a
            // top-level wallet takes precedence.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                && !root.TryGetProperty("wallet", out _))
                root = data;
            var wallet = root.GetProperty("wallet");
            var avail = wallet.GetProperty("availableMicros");
            // availableMicros is accepted either as a string or as an integer, so "2500000" and
            // 2500000 both give 2,500,000 micros.
            var micros = avail.ValueKind == JsonValueKind.String
                ? long.Parse(avail.GetString()!, CultureInfo.InvariantCulture)
                : avail.GetInt64();
            return new GukoBalance(micros);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("谷阔余额响应格式无法识别。");
        }
    }

    /// <summary>读错误信封里的 error.code（对象形或字符串形），非 JSON 时返回空串。</summary>
    private static string ErrorCode(string body)
    {
        // An empty or non-JSON body, a non-object root, or a code that is not a string all fall
        // through to an empty string.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.Object
                    && err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) return GukoErrors.Sanitize(c.GetString() ?? "");
                if (err.ValueKind == JsonValueKind.String) return GukoErrors.Sanitize(err.GetString() ?? "");
            }
        }
        catch (JsonException) { }
        return "";
    }

    /// <summary>
    /// Str returns null when the property is missing or is not a string.
    /// </summary>
    internal static string? Str(JsonElement o, string n)
        => o.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// Num returns null when the property is missing or is not a number.
    /// </summary>
    internal static double? Num(JsonElement o, string n)
        => o.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : null;
}
