/*
 * Defines the values that the account lookups return: a server balance held in micro-dollars with
 * a dollar display, and the parsed task-lookup record.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace WelneZo;

/// <summary>谷阔账户余额：取自服务器，不靠本机估算。</summary>
public sealed record GukoBalance(long AvailableMicros)
{
    /// <summary>服务器可用余额（美元；1 美元 = 1,000,000 微美元）。</summary>
    public decimal Dollars => AvailableMicros / 1_000_000m;
    /// <summary>
    /// The balance is shown rounded to cents in invariant culture, so 2,345,678 micros is 2.345678
    /// dollars and displays as "$2.35".
    /// </summary>
    public string Display => "$" + Dollars.ToString("0.00", CultureInfo.InvariantCulture);
}

/// <summary>任务查询结果：状态、计费字段、已定稿句与收尾文本。</summary>
public sealed record GukoTaskLookup(
    string? Status, bool Draining, string? Drained, string? Outcome,
    long? AudioMs, double? BilledSeconds, long? ChargedMicros, decimal? ChargedUsd,
    IReadOnlyList<JsonElement> Sentences, string PartialText = "", int DrainedTails = 0);
