/*
 * Turns recognition-service JSON events into one billing record per task and sums those records
 * across a session. Parse first runs Walk, a depth-limited recursive scan that matches property
 * names after Normalize strips underscores and hyphens and lowercases them. Exact then overwrites
 * fields from a fixed-name usage block, and a nested header supplies the request id as a last
 * fallback. Number accepts JSON numbers or invariant-culture numeric strings, so either form fills
 * the numeric fields. Passing an existing record as into lets several events build up one record,
 * with later values overwriting earlier ones.
 */
using System.Globalization;
using System.Text.Json;

namespace WelneZo;

/// <summary>
/// 谷阔识别任务的计费派生值与单任务记录。
/// 字段按大小写无关、忽略下划线和横线的名称递归定位；
/// 任何一个候选字段缺失或不是预期类型都只会留空，让流程继续。
/// </summary>
public sealed class GukoBilling
{
    /// <summary>任务已识别的语音秒数，权威计费字段。</summary>
    public double? BilledSeconds { get; set; }

    /// <summary>任务总音频秒数。</summary>
    public double? DurationSeconds { get; set; }

    /// <summary>音频毫秒数。</summary>
    public long? AudioMs { get; set; }

    /// <summary>任务扣费金额（百万分之一美元）。</summary>
    public long? ChargedMicros { get; set; }

    /// <summary>任务扣费金额（美元）。</summary>
    public decimal? ChargedUsd { get; set; }

    /// <summary>计费状态。</summary>
    public string? Status { get; set; }

    /// <summary>是否触发账户使用上限。</summary>
    public bool LimitReached { get; set; }

    /// <summary>服务端请求标识。</summary>
    public string? RequestId { get; set; }

    /// <summary>总 token 数。</summary>
    public long? TotalTokens { get; set; }

    /// <summary>
    /// True when either charge figure was seen; duration, audio length or tokens alone do not count
    /// as a charge.
    /// </summary>
    public bool HasCharge => BilledSeconds.HasValue || ChargedMicros.HasValue;

    /// <summary>
    /// 解析一个事件：先对全对象递归采集，再以 payload.usage
    /// （或顶层含 billed_seconds 的对象）的固定字段覆盖。
    /// </summary>
    public static GukoBilling Parse(JsonElement root, GukoBilling? into = null)
    {
        // Reusing into keeps fields that this event lacks at their earlier values, while fields
        // present here are overwritten.
        GukoBilling billing = into ?? new GukoBilling();
        // The recursive scan runs first so that the fixed-name pass below can overwrite anything
        // it picked up from loosely matched names.
        Walk(root, billing, 0);
        // payload.usage 用量块的固定字段名优先于递归猜名。
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("payload", out JsonElement payload)
            && payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("usage", out JsonElement usage)
            && usage.ValueKind == JsonValueKind.Object)
        {
            Exact(usage, billing);
        }
        else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("billed_seconds", out _))
        {
            // A top-level billed_seconds makes the root itself the usage block; when payload.usage
            // exists this branch is skipped, even if the root also has billed_seconds.
            Exact(root, billing);
        }
        // 仍缺请求标识时，取 header.attributes.guko.request_id。
        if (billing.RequestId is null
            && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("header", out JsonElement header)
            && GukoAttributes(header) is JsonElement container
            && container.TryGetProperty("request_id", out JsonElement requestId)
            && requestId.ValueKind == JsonValueKind.String)
        {
            // This fallback runs only when neither pass found an id, and it takes the string
            // without the 1 to 128 character length check used elsewhere.
            billing.RequestId = requestId.GetString();
        }
        return billing;
    }

    /// <summary>
    /// 返回 header["attributes"]["guko"] 对象；任一层缺失或不是对象时返回 null。
    /// </summary>
    internal static JsonElement? GukoAttributes(JsonElement header)
    {
        // The kind checks must come before each TryGetProperty, because JsonElement.TryGetProperty
        // throws on an element that is not an object.
        if (header.ValueKind != JsonValueKind.Object
            || !header.TryGetProperty("attributes", out JsonElement attributes)
            || attributes.ValueKind != JsonValueKind.Object
            || !attributes.TryGetProperty("guko", out JsonElement container)
            || container.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return container;
    }

    /// <summary>用量块固定字段：缺失或类型不符的字段保持原值。</summary>
    private static void Exact(JsonElement usage, GukoBilling billing)
    {
        // Each field is written only when present and of a usable type, so a usage block that
        // lacks a field leaves the value from Walk or an earlier event in place.
        if (usage.TryGetProperty("billed_seconds", out var billed)
            && Number(billed) is double billedValue)
        {
            billing.BilledSeconds = billedValue;
        }
        if (usage.TryGetProperty("duration", out var duration)
            && Number(duration) is double durationValue)
        {
            billing.DurationSeconds = durationValue;
        }
        if (usage.TryGetProperty("audio_ms", out var audio)
            && Number(audio) is double audioValue)
        {
            // The cast truncates toward zero, so 1500.9 ms is stored as 1500.
            billing.AudioMs = (long)audioValue;
        }
        if (usage.TryGetProperty("charged_micros", out var charged)
            && Number(charged) is double microsValue)
        {
            // Math.Round rounds half to even by default, so 2.5 micros becomes 2 and 3.5 becomes
            // 4.
            billing.ChargedMicros = (long)Math.Round(microsValue);
        }
        // charged_usd is taken only from a JSON number, not from a numeric string; it is read as
        // decimal so the value keeps its decimal digits, and a number outside decimal range is
        // skipped.
        if (usage.TryGetProperty("charged_usd", out var usd)
            && usd.ValueKind == JsonValueKind.Number && usd.TryGetDecimal(out decimal chargedUsd))
        {
            billing.ChargedUsd = chargedUsd;
        }
        if (usage.TryGetProperty("billing", out var status) && status.ValueKind == JsonValueKind.String)
        {
            billing.Status = status.GetString();
        }
        if (usage.TryGetProperty("limit_reached", out var limit))
        {
            // Any limit_reached that is present decides the flag: only JSON true sets it, while
            // false, null or a string clears a true that Walk set.
            billing.LimitReached = limit.ValueKind == JsonValueKind.True;
        }
        // Here the id is read from the exact name requestId; an empty string or one longer than
        // 128 characters leaves the current id unchanged.
        if (usage.TryGetProperty("requestId", out var key)
            && key.ValueKind == JsonValueKind.String
            && key.GetString() is { Length: > 0 and <= 128 } requestKey)
        {
            billing.RequestId = requestKey;
        }
    }

    /// <summary>
    /// Normalize turns x-request-id into xrequestid and X_Request_ID or requestId into requestid,
    /// so one switch label covers each spelling.
    /// </summary>
    private static string Normalize(string name)
        => name.Replace("_", "").Replace("-", "").ToLowerInvariant();

    private static void Walk(JsonElement element, GukoBilling billing, int depth)
    {
        // The root is depth 0, so five levels of nested objects are scanned and anything deeper is
        // ignored; arrays are never entered.
        if (depth > 4 || element.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // Properties are visited in document order and most matches overwrite, so when nested
        // objects repeat a field the last one encountered wins.
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // A matched name stops descent into its value; only billing or billingstatus holding a
            // non-string value, and unmatched names holding objects, are walked further.
            switch (Normalize(property.Name))
            {
                // "seconds" 不在此列——它语义含糊，可能是时长而非计费。
                case "billedseconds" or "billedsecs" or "billingseconds" or "chargedseconds"
                    or "billableseconds":
                    if (Number(property.Value) is double seconds)
                    {
                        billing.BilledSeconds = seconds;
                    }
                    break;
                case "chargedmicros" or "costmicros" or "billedmicros" or "amountmicros"
                    or "chargemicros":
                    if (Number(property.Value) is double micros)
                    {
                        billing.ChargedMicros = (long)Math.Round(micros);
                    }
                    break;
                case "xrequestid" or "requestid" or "reqid":
                    if (property.Value.ValueKind == JsonValueKind.String
                        && property.Value.GetString() is { Length: > 0 and <= 128 } request)
                    {
                        billing.RequestId = request;
                    }
                    break;
                case "duration":
                    if (Number(property.Value) is double duration)
                    {
                        billing.DurationSeconds = duration;
                    }
                    break;
                case "audioms":
                    if (Number(property.Value) is double audio)
                    {
                        billing.AudioMs = (long)audio;
                    }
                    break;
                case "limitreached":
                    if (property.Value.ValueKind == JsonValueKind.True)
                    {
                        // This only ever sets the flag and never clears it, so a true anywhere in
                        // the scanned tree survives later false values.
                        billing.LimitReached = true;
                    }
                    break;
                case "totaltokens":
                    if (Number(property.Value) is double total)
                    {
                        billing.TotalTokens = (long)total;
                    }
                    break;
                case "billingstatus" or "billing":
                    // 标量字符串是计费状态；否则继续向下采集。
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        billing.Status = property.Value.GetString();
                    }
                    else
                    {
                        Walk(property.Value, billing, depth + 1);
                    }
                    break;
                default:
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        Walk(property.Value, billing, depth + 1);
                    }
                    break;
            }
        }
    }

    private static double? Number(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.GetDouble(),
            JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed) => parsed,
            _ => null,
        };
    }
}

/// <summary>
/// 用量会话跨任务累计：每个任务一份用量记录，按需汇总。
/// </summary>
public sealed class GukoSessionBilling
{
    /// <summary>
    /// Holds one record per task; the totals below are recomputed on every access.
    /// </summary>
    public List<GukoBilling> Tasks { get; } = new();

    /// <summary>
    /// Missing values count as zero, so an empty list gives 0, and one task with 12.5 seconds plus
    /// one task with none gives 12.5.
    /// </summary>
    public double BilledSeconds => Tasks.Sum(t => t.BilledSeconds ?? 0);

    public long ChargedMicros => Tasks.Sum(t => t.ChargedMicros ?? 0);

    /// <summary>各任务的非空请求标识，按任务顺序。</summary>
    public IEnumerable<string> RequestIds => Tasks.Select(t => t.RequestId).OfType<string>();
}
