using System.IO;
using Velopack;

namespace WelneZo;

/// <summary>
/// Update channel, feed, paths and timing for the Velopack updater.
/// </summary>
public static class UpdateConfig
{
    /// <summary>The build's three-part version, e.g. 0.2.17.</summary>
    public static string AppVersion { get; } = typeof(UpdateConfig).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string UserAgent(string version) => "WelneZo/" + version;

    /// <summary>Blank channels mean "stable"; names are compared in lower case.</summary>
    public static string NormalizeChannel(string? channel)
        => string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim().ToLowerInvariant();

    /// <summary>
    /// The channel chosen in the settings wins; without one the installed package's channel is
    /// kept.
    /// </summary>
    public static string ResolveChannel(string? settingsChannel, string? installedChannel)
        => NormalizeChannel(string.IsNullOrWhiteSpace(settingsChannel) ? installedChannel : settingsChannel);

    /// <summary>The channel's feed folder on the update host.</summary>
    public static string FeedUrl(string channel) => "https://voice-platform.example/updates/" + NormalizeChannel(channel) + "/";

    public static string LogPath => Path.Combine(Store.Root, "logs", "update.log");
    public static string CacheDir => Path.Combine(Store.Root, "updates");

    /// <summary>Release notes carrying [mandatory] mark an update that cannot be put off.</summary>
    public static bool IsMandatory(string? notesMarkdown)
        => notesMarkdown?.Contains("[mandatory]", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Drops a pre-release or build suffix: "0.2.17-beta" shows as "0.2.17".</summary>
    public static string DisplayVersion(string version) => version.Split('-', '+')[0];

    public static TimeSpan Interval { get; } = TimeSpan.FromHours(6);
    public static TimeSpan FirstCheckMin { get; } = TimeSpan.FromMinutes(1);
    public static TimeSpan FirstCheckMax { get; } = TimeSpan.FromMinutes(5);
}

/// <summary>Update breadcrumbs (URL, status, bytes; never secrets), one timestamped line each.</summary>
public static class UpdateLog
{
    private static readonly object gate = new();

    /// <summary>Null writes nothing.</summary>
    public static string? FilePath { get; set; }

    public static void Write(string line)
    {
        if (FilePath is not { } path) return;
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
        }
        catch { }
    }
}

public sealed record UpdateOffer(string Version, string Notes, bool Mandatory, bool IsDowngrade, bool HasDelta, long Bytes, UpdateInfo Info);

/// <summary>A downloaded package failed its checksum; the message is shown to the user.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);
