/*
 * Maps service error codes and connection failures to stable codes and user-facing messages, and
 * decides retry behavior. During the WebSocket upgrade, CodeForHandshake turns a server error
 * header or an HTTP status into a code. DescribeHandshake turns that code into text and falls back
 * to Describe for anything that is not a connection failure or a bare HTTP code. HandshakeStage
 * classifies where a failed connection broke, while Reconnectable and TransientStart are
 * allow-lists that choose which codes lead to reconnection or a start retry. Codes from outside
 * pass through Sanitize before they are placed into message text.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace WelneZo;

/// <summary>
/// 谷阔协议错误码 → 用户可见文案。
/// </summary>
public static class GukoErrors
{
    public static string Describe(string? code)
    {
        // The code is trimmed and uppercased first, so " rate_limited " matches RATE_LIMITED, and
        // null becomes the empty key that gets the generic message.
        string key = (code ?? "").Trim().ToUpperInvariant();
        // Exact labels are tried before the UPSTREAM_ prefix rule, so UPSTREAM_TIMEOUT gets its
        // own message while an unlisted code such as UPSTREAM_FOO gets the shared upstream
        // message.
        return key switch
        {
            "INSUFFICIENT_BALANCE" =>
                "谷阔账户余额不足（少于 5 秒可用额度），请到 guko.si 充值后再试。录音和已有文字已保留。",
            "SCOPE_FORBIDDEN" =>
                "当前谷阔 Key 无权使用实时语音识别（需统一分组的 Key 且已开通计费），请在 guko.si 重新创建 Key。",
            "INVALID_API_KEY" or "UNAUTHORIZED" =>
                "谷阔 Key 无效、格式错误或已停用，请在设置中重新填写 tfk_ 开头的 Key。",
            "CONCURRENCY_LIMIT" =>
                "同一谷阔 Key 同时进行的识别已达上限（3 个任务 / 6 条连接），请结束其他设备上的听写后再试。",
            "RATE_LIMITED" => "谷阔请求过于频繁，请稍后再试。",
            "KEY_CALL_LIMIT_REACHED" => "该谷阔 Key 的调用次数已达上限，请在 guko.si 调整 Key 限额或新建 Key。",
            "GATEWAY_BUSY" => "谷阔识别网关繁忙，请稍后再试；录音已保留。",
            "GATEWAY_NOT_READY" => "谷阔实时识别暂未开放，请稍后再试。",
            "SERVICE_UNAVAILABLE" => "谷阔平台暂时不可用，请稍后重试；录音已保留。",
            "SERVICE_RESTARTING" => "谷阔识别服务正在重启，已自动重连；录音已保留。",
            "MODEL_NOT_ALLOWED" => "所选识别模型在谷阔不可用，请在设置中改用 flash-message 或 flash-streaming。",
            "INVALID_PARAMETER" => "谷阔拒绝了识别参数（仅支持 16kHz 单声道 PCM），录音已保留。",
            "TASK_ALREADY_RUNNING" => "上一段识别尚未结束，请稍后再试。",
            "IDLE_TIMEOUT" => "60 秒内没有收到音频，谷阔已结束本次识别；已有文字已保留。",
            "UPSTREAM_TIMEOUT" => "上游识别服务响应超时，已保留已有文字与录音，可稍后重新识别。",
            "UPSTREAM_UNAVAILABLE" or "UPSTREAM_REJECTED" or "UPSTREAM_DISCONNECTED"
                or "UPSTREAM_ERROR" =>
                "上游识别服务暂时异常，已保留已有文字与录音，可稍后重新识别。",
            "CONNECTION_LOST" => "谷阔识别连接中途断开，已保留收到的文字与录音。",
            _ when key.StartsWith("UPSTREAM_", StringComparison.Ordinal) =>
                "上游识别服务暂时异常，已保留已有文字与录音，可稍后重新识别。",
            _ => key.Length == 0
                ? "谷阔识别失败，录音和已有文字已保留。"
                : "谷阔识别失败（" + Sanitize(key) + "），录音和已有文字已保留。",
        };
    }

    /// <summary>
    /// 握手失败阶段（报错文案用）：有 HTTP 状态时为 HTTP_N，
    /// 否则沿异常链区分 DNS / TCP / TLS，其余归为 WS。
    /// </summary>
    public static string HandshakeStage(Exception ex, int status)
    {
        // A nonzero status takes precedence over the exception chain; for example, 404 gives
        // HTTP_404 whatever the exception is.
        if (status != 0)
        {
            return "HTTP_" + status;
        }
        // The chain is checked from the outermost exception inward, and the first node that
        // matches decides; an HttpRequestException with an unmatched error kind falls through to
        // its inner exception.
        for (Exception? node = ex; node is not null; node = node.InnerException)
        {
            switch (node)
            {
                case SocketException se when se.SocketErrorCode
                    is SocketError.HostNotFound or SocketError.TryAgain
                    or SocketError.NoRecovery or SocketError.NoData:
                    return "DNS";
                // Any other socket error code, such as a refused connection, counts as TCP.
                case SocketException:
                    return "TCP";
                case AuthenticationException:
                    return "TLS";
                case HttpRequestException h when h.HttpRequestError == HttpRequestError.NameResolutionError:
                    return "DNS";
                case HttpRequestException h when h.HttpRequestError == HttpRequestError.SecureConnectionError:
                    return "TLS";
                // A ConnectionError that wraps a SocketException is left to the next iteration, so
                // the socket code can still tell DNS from TCP.
                case HttpRequestException h when h.HttpRequestError == HttpRequestError.ConnectionError
                    && h.InnerException is not SocketException:
                    return "TCP";
            }
        }
        return "WS";
    }

    /// <summary>
    /// WebSocket 升级阶段的错误码：优先取服务端错误头（已净化），
    /// 否则按 HTTP 状态码映射类别码。
    /// </summary>
    public static string CodeForHandshake(HttpStatusCode status, string? headerCode)
    {
        // A code sent by the server in a header overrides the status and is uppercased and
        // sanitized; a header made only of disallowed characters becomes Sanitize's placeholder.
        if (!string.IsNullOrWhiteSpace(headerCode))
        {
            return Sanitize(headerCode.Trim().ToUpperInvariant());
        }
        // Status 0 means no HTTP response arrived; any unmapped status becomes HTTP_ plus the
        // number, for example HTTP_500.
        return (int)status switch
        {
            401 => "INVALID_API_KEY",
            402 => "INSUFFICIENT_BALANCE",
            403 => "SCOPE_FORBIDDEN",
            429 => "RATE_LIMITED",
            503 => "GATEWAY_BUSY",
            0 => "CONNECT_FAILED",
            _ => "HTTP_" + (int)status,
        };
    }

    /// <summary>握手失败向用户展示的文案。</summary>
    public static string DescribeHandshake(string code)
    {
        // code[5..] drops the five-character HTTP_ prefix, so HTTP_500 is shown as HTTP 500.
        return code switch
        {
            "CONNECT_FAILED" => "无法连接谷阔识别服务，请检查网络与服务地址；录音已保留。",
            _ when code.StartsWith("HTTP_", StringComparison.Ordinal)
                => "谷阔识别服务拒绝连接（HTTP " + code[5..] + "），请检查服务地址与 Key。",
            _ => Describe(code),
        };
    }

    /// <summary>可自动重连恢复的错误码。</summary>
    public static bool Reconnectable(string? code)
        => code is "SERVICE_RESTARTING" or "UPSTREAM_DISCONNECTED" or "UPSTREAM_ERROR"
            or "CONNECTION_LOST" or "IDLE_TIMEOUT";

    /// <summary>
    /// 开工前失败可立即重试的错误码白名单：除这些码以外一律硬失败。
    /// </summary>
    public static bool TransientStart(string? code)
        => code is "GATEWAY_BUSY" or "RATE_LIMITED" or "SERVICE_UNAVAILABLE" or "SERVICE_RESTARTING"
            or "UPSTREAM_UNAVAILABLE" or "TASK_ALREADY_RUNNING" or "UPSTREAM_TIMEOUT"
            or "CONNECTION_LOST" or "CONNECT_FAILED" or "START_TIMEOUT";

    /// <summary>开工重试延迟：线性放大；RATE_LIMITED 指数退避（500ms 起，上限 8 秒，另加随机抖动）。</summary>
    public static TimeSpan RetryDelay(string? code, int attempt, TimeSpan baseDelay)
        => code == "RATE_LIMITED"
            ? TimeSpan.FromMilliseconds(Math.Min(8000, 500 * Math.Pow(2, attempt)) + Random.Shared.Next(0, 250))
            : TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * (attempt + 1));

    /// <summary>
    /// 错误码拼进界面文案前的净化：只保留 ASCII 字母数字与 - . _，最多 48 个字符。
    /// </summary>
    internal static string Sanitize(string code)
    {
        // Filtering happens before the 48-character cut, so disallowed characters do not use up
        // the limit; for example, "rate limited!" becomes ratelimited.
        string safe = new(code.Where(c => char.IsAsciiLetterOrDigit(c)
            || c == '-' || c == '.' || c == '_').Take(48).ToArray());
        return safe.Length > 0 ? safe : "未知";
    }
}

/// <summary>
/// 服务端业务错误，携带稳定错误码与可选阶段。
/// </summary>
public sealed class GukoServiceException : IOException
{
    public GukoServiceException(string code, string message) : base(message) => Code = code;

    public string Code { get; }

    /// <summary>
    /// Stage is init-only, so it can be set only in an object initializer when the exception is
    /// created.
    /// </summary>
    public string? Stage { get; init; }
}
