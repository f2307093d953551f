using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace WelneZo;

/// <summary>
/// Wraps Velopack: feed discovery, delta update checks, resumable downloads,
/// apply-on-exit.
/// </summary>
public sealed class AppUpdater
{
    public ResumableDownloader Downloader { get; }
    public UpdateManager Manager { get; }
    public string Channel { get; }
    public string FeedUrl { get; }

    /// <param name="feedUrl">Directory of the channel feed (RELEASES/assets).</param>
    /// <param name="channel">Update channel; drives which releases are eligible.</param>
    /// <param name="userAgent">User agent sent with feed and package requests.</param>
    /// <param name="cacheDir">Resumable package-cache root.</param>
    /// <param name="log">Structured breadcrumbs (URL/status/bytes, no secrets).</param>
    /// <param name="locator">Explicit locator for tests; null resolves the
    /// installed app.</param>
    /// <param name="handler">Optional HttpClient handler (tests).</param>
    public AppUpdater(string feedUrl, string channel, string userAgent,
        string? cacheDir, Action<string> log, IVelopackLocator? locator = null,
        HttpMessageHandler? handler = null)
    {
        this.log = log;
        Channel = UpdateConfig.NormalizeChannel(channel);
        FeedUrl = feedUrl;
        Downloader = new ResumableDownloader(userAgent, cacheDir, log, handler);
        Manager = new UpdateManager(new SimpleWebSource(feedUrl, Downloader),
            new UpdateOptions
            {
                ExplicitChannel = Channel,
                // Rollback = download+restart the previous full version on this
                // channel; never delta backward.
                AllowVersionDowngrade = true,
            }, locator);
    }

    /// <summary>Resolves feed url, channel and user agent from the installed
    /// app and the settings.</summary>
    public static AppUpdater ForApp(Settings s)
    {
        var channel = UpdateConfig.ResolveChannel(s.UpdateChannel, VelopackInstall.Channel);
        return new AppUpdater(UpdateConfig.FeedUrl(channel),
            channel, UpdateConfig.UserAgent(UpdateConfig.AppVersion),
            UpdateConfig.CacheDir, UpdateLog.Write);
    }

    public bool IsInstalled
    {
        get { try { return Manager.IsInstalled; } catch { return false; } }
    }

    public string CurrentVersion => IsInstalled
        ? Manager.CurrentVersion?.ToString() ?? UpdateConfig.AppVersion
        : UpdateConfig.AppVersion;

    /// <summary>An already-downloaded update waiting for the next restart,
    /// e.g. after a previous app session. Null when not installed.</summary>
    public VelopackAsset? PendingRestart
    {
        get { try { return IsInstalled ? Manager.UpdatePendingRestart : null; } catch { return null; } }
    }

    /// <summary>Checks the channel feed. Null on "already latest" or when the
    /// app is not installed.</summary>
    public async Task<UpdateOffer?> CheckAsync()
    {
        if (!IsInstalled)
        {
            log("check skipped: not installed by Velopack (development or legacy copy)");
            return null;
        }

        var info = await Manager.CheckForUpdatesAsync();
        if (info == null)
        {
            log($"check {Channel}: up to date ({CurrentVersion})");
            return null;
        }

        var target = info.TargetFullRelease;
        // Seed the per-asset checksums (delta + any fallback full package) into
        // the package-cache verifier before download/apply.
        Downloader.ExpectedSha256.Clear();
        // The target full package is included alongside the deltas so a fallback to the full
        // package is still checked against its own checksum; assets without a SHA256 are simply
        // not registered.
        foreach (var asset in new[] { target }.Concat(info.DeltasToTarget ?? []))
        {
            if (!string.IsNullOrEmpty(asset.SHA256))
                Downloader.ExpectedSha256[asset.FileName] = asset.SHA256;
        }

        var deltas = info.DeltasToTarget ?? [];
        // A downgrade never counts as a delta update, even when deltas are listed, since rollback
        // always takes the full package of the older version.
        var usesDelta = deltas.Length > 0 && info.BaseRelease != null && !info.IsDowngrade;
        // The reported size is the sum of the delta sizes, e.g. deltas of 2 MB and 3 MB give 5 MB,
        // otherwise the size of the full package.
        var bytes = usesDelta ? deltas.Sum(d => d.Size) : target.Size;
        var notes = target.NotesMarkdown ?? "";
        log($"check {Channel}: {CurrentVersion} -> {target.Version}{(info.IsDowngrade ? " (downgrade/rollback)" : "")} delta={(usesDelta ? deltas.Length : 0)} bytes={bytes}");

        return new UpdateOffer(target.Version.ToString(), notes,
            UpdateConfig.IsMandatory(notes), info.IsDowngrade, usesDelta, bytes, info);
    }

    /// <summary>Downloads with byte-level resume; packages are verified by
    /// their checksums.
    ///
    /// The base package of a delta update is kept aside in the cache's "base"
    /// folder during the download and restored if the download fails, so a
    /// later delta update still finds it.</summary>
    /// <exception cref="UpdateVerificationException">The downloaded package
    /// failed checksum verification; it is deleted and never applied.</exception>
    public async Task DownloadAsync(UpdateOffer offer, Action<int>? progress,
        CancellationToken ct = default)
    {
        // The base must be kept before the download starts, because applying deltas can remove it
        // from the packages folder even when the download later fails.
        var keptBase = KeepBase(offer.Info);
        try
        {
            await Manager.DownloadUpdatesAsync(offer.Info, progress, ct);
            log($"downloaded {offer.Version}; pending restart");
            // The partial-download cache is only cleared after success or a checksum rejection;
            // other failures leave it so the next attempt resumes.
            Downloader.ClearCache();
            // After success the kept copy is no longer needed, since the new version becomes the
            // base for later deltas.
            DropBase(keptBase);
        }
        catch (Exception ex) when (FindVerification(ex) is { } badPackage)
        {
            // A rejected package is never resumed: the cache is cleared so a retry downloads from
            // the first byte.
            RestoreBase(keptBase);
            Downloader.ClearCache();
            log("download rejected: " + badPackage.Message);
            throw badPackage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException
            && ex.ToString().Contains("checksum", StringComparison.OrdinalIgnoreCase))
        {
            // A checksum failure raised by Velopack rather than ours: the
            // archive is bad. Same recovery, surfaced via the same user path.
            RestoreBase(keptBase);
            Downloader.ClearCache();
            log("download rejected by Velopack checksum: " + ex.Message);
            throw new UpdateVerificationException("更新文件校验失败，已丢弃。");
        }
        catch
        {
            // Network and other failures restore the base but keep the partial cache for resume.
            RestoreBase(keptBase);
            throw;
        }
    }

    /// <summary>Keeps a copy of the base package; returns (original, kept)
    /// so it can be restored later.</summary>
    private (string Original, string Kept)? KeepBase(UpdateInfo info)
    {
        try
        {
            var name = info.BaseRelease?.FileName;
            // Null means there is nothing to keep or restore; the download then goes ahead without
            // a kept base.
            if (name == null || !VelopackLocator.IsCurrentSet) return null;
            var packagesDir = VelopackLocator.Current.PackagesDir;
            if (packagesDir == null) return null;
            var original = Path.Combine(packagesDir, name);
            if (!File.Exists(original)) return null;
            var dir = Path.Combine(Downloader.CacheDir, "base");
            Directory.CreateDirectory(dir);
            var kept = Path.Combine(dir, name);
            // An existing kept copy from an earlier attempt is reused. A hard link shares the
            // data, so it costs no space and survives deletion of the original name.
            if (!File.Exists(kept) && !CreateHardLink(kept, original, IntPtr.Zero))
            {
                // Volume without hardlinks: copy.
                File.Copy(original, kept, overwrite: true);
            }
            return (original, kept);
        }
        catch (Exception ex)
        {
            // Keeping the base is best effort; a failure here must never block the download.
            log("keep base failed: " + ex.GetType().Name);
            return null;
        }
    }

    private void RestoreBase((string Original, string Kept)? keep)
    {
        if (keep is not { } k) return;
        try
        {
            // The kept copy is moved back only when the original is gone; if it still exists the
            // spare copy is simply removed.
            if (!File.Exists(k.Original) && File.Exists(k.Kept))
            {
                File.Move(k.Kept, k.Original);
                log("base package restored for future delta updates");
            }
            else
            {
                DropBase(keep);
            }
        }
        catch (Exception ex)
        {
            log("restore base failed: " + ex.GetType().Name);
        }
    }

    private static void DropBase((string Original, string Kept)? keep)
    {
        // Deleting the spare copy is best effort; a leftover file only takes space in the cache.
        try { if (keep is { } k && File.Exists(k.Kept)) File.Delete(k.Kept); }
        catch { }
    }

    /// <summary>Waits for this process to exit, then replaces files and
    /// restarts. Optional restart args are passed to the restarted app.</summary>
    public void ApplyOnExit(VelopackAsset target, string[]? restartArgs = null)
    {
        log($"apply {target.Version} after exit (restart)");
        // Velopack waits for this process to exit before replacing files, so the caller must exit
        // afterwards for the update to take effect.
        Manager.WaitExitThenApplyUpdates(target, silent: true, restart: true, restartArgs ?? Array.Empty<string>());
    }

    /// <summary>Creates a hard link; returns false on filesystems without
    /// hardlink support.</summary>
    [DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string fileName, string existingFileName, IntPtr securityAttributes);

    private readonly Action<string> log;

    private static UpdateVerificationException? FindVerification(Exception ex)
    {
        // Walks inner exceptions and every branch of an AggregateException, because our
        // verification error can arrive wrapped by Velopack's download code.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is UpdateVerificationException direct) return direct;
            if (cur is AggregateException agg)
                foreach (var inner in agg.InnerExceptions)
                    if (FindVerification(inner) is { } hit) return hit;
        }
        return null;
    }
}

/// <summary>
/// Whether this copy was installed by Velopack, and where.
/// </summary>
public static class VelopackInstall
{
    /// <summary>Root dir of the install. Null when not installed.</summary>
    public static string? RootDir { get; private set; }
    public static string? Channel { get; private set; }

    public static bool IsInstalled(out string? launcher)
    {
        launcher = null;
        try
        {
            // The feed URL only builds the manager for the installed check; the channel read below
            // comes from the installed app, not from this feed.
            var um = new UpdateManager(UpdateConfig.FeedUrl("stable"));
            if (!um.IsInstalled) return false;

            var root = VelopackLocator.IsCurrentSet
                ? VelopackLocator.Current.RootAppDir : null;
            RootDir = root;
            Channel = VelopackLocator.IsCurrentSet
                ? VelopackLocator.Current.Channel : null;
            // Resolve the user-facing launcher, not Update.exe.
            var launcherPath = root is { } && Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*.exe")
                    .FirstOrDefault(f => !Path.GetFileName(f).Equals(
                        "Update.exe", StringComparison.OrdinalIgnoreCase))
                : null;
            launcher = launcherPath ?? Environment.ProcessPath;
            return true;
        }
        catch
        {
            // Discovery failure counts as not installed.
            return false;
        }
    }
}
