/*
 * Holds the fixed Gukoleap endpoints, model names and audio sizing constants, plus a fallback
 * lookup, a one-time endpoint migration and a model check.
 */
namespace WelneZo;
/// <summary>Gukoleap endpoint and model defaults.</summary>
public static class GukoDefaults
{
    public const string Endpoint = "wss://rt.guko.si/api/v1/audio/realtime";
    public const string FallbackEndpoint = "wss://guko.si/api/v1/audio/realtime";
    public const string LegacyPlaceholderEndpoint = "wss://guko.si/api-ws/v1/inference";
    public const string AccountSummary = "https://guko.si/api/v1/account/summary";
    public const string MessageModel = "qwen-audio-3.1-asr-flash-message";
    public const string StreamingModel = "qwen-audio-3.1-asr-flash-streaming";
    public const string Model = MessageModel;
    public const int FrameBytes = 3200; // 100 ms of 16-bit 16 kHz mono audio
    /// <summary>
    /// 16,000 samples per second times 2 bytes per sample.
    /// </summary>
    public const int BytesPerSecond = 32000;
    public const int MaxTaskSeconds = 180;
    /// <summary>
    /// Two seconds of audio at BytesPerSecond.
    /// </summary>
    public const int AppPreStartBufferBytes = 64000;
    /// <summary>
    /// Only the primary endpoint has a fallback; a trailing slash and letter case are ignored, and
    /// any other endpoint yields null.
    /// </summary>
    public static Uri? FallbackFor(Uri endpoint)
        => string.Equals(endpoint.AbsoluteUri.TrimEnd('/'), Endpoint, StringComparison.OrdinalIgnoreCase)
            ? new(FallbackEndpoint) : null;

    /// <summary>Moves an empty, legacy or fallback endpoint to the default endpoint once;
    /// returns whether the settings changed.</summary>
    public static bool MigrateEndpoint(Settings s)
    {
        // The revision marker makes this run at most once per settings object, so a custom
        // endpoint keeps its value.
        if (s.GukoEndpointRevision >= 1) return false;
        var endpoint = (s.GukoEndpoint ?? "").Trim().TrimEnd('/');
        if (endpoint.Length == 0 || endpoint == LegacyPlaceholderEndpoint
            || endpoint.Equals(FallbackEndpoint, StringComparison.OrdinalIgnoreCase))
            s.GukoEndpoint = Endpoint;
        // Returns true even when the endpoint was left as it was, because the revision itself
        // changed.
        s.GukoEndpointRevision = 1;
        return true;
    }

    /// <summary>
    /// Exact, case-sensitive match against the two known model names.
    /// </summary>
    public static bool IsAllowedModel(string model) =>
        model == MessageModel || model == StreamingModel;
}
