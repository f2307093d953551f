/*
 * Drives the app's update flow. A dispatcher timer, or a manual request, calls CheckAsync, which
 * asks the AppUpdater for an offer and shows it in one lazily created UpdateWindow. Accepting the
 * offer runs DownloadAsync, and a finished download becomes the ready asset that RestartAsync
 * applies on exit. The checking and downloading flags stop a second check or download from
 * starting while one is under way. Offer and ready prompts wait until dictation is idle, and every
 * status text goes through SetStatus so listeners see each change.
 */
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace WelneZo;

/// <summary>
/// Automatic updates.
///
/// - Checks on a timer (first check after a random delay) and on request.
/// - Offers and ready-to-install prompts wait until dictation is idle.
/// - A downloaded update is installed when the app exits for the update and
///   restarts.
/// </summary>
public sealed class UpdateController
{
    private readonly App app;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Not readonly because Reload rebuilds it from settings, but never while a download is
    /// running.
    /// </summary>
    private AppUpdater updater;
    private UpdateWindow? window;
    private UpdateOffer? offer;
    /// <summary>
    /// Asset already downloaded and waiting for a restart; while it is set, CheckAsync shows the
    /// ready prompt again instead of querying the feed.
    /// </summary>
    private VelopackAsset? ready;
    /// <summary>
    /// Version the user postponed with the secondary button; automatic checks stay silent for it
    /// unless the offer is mandatory, while manual checks still show it.
    /// </summary>
    private string? dismissed;
    private bool checking;
    private bool downloading;

    public bool Available => updater.IsInstalled;
    public string CurrentVersion => updater.CurrentVersion;
    public string DisplayVersion => UpdateConfig.DisplayVersion(updater.CurrentVersion);
    public string Status { get; private set; } = "";
    public event Action<string>? StatusChanged;

    public UpdateController(App app)
    {
        this.app = app;
        updater = AppUpdater.ForApp(app.Settings);
        UpdateLog.FilePath = UpdateConfig.LogPath;
        timer = new DispatcherTimer(DispatcherPriority.Background, app.Dispatcher);
        timer.Tick += async (_, _) =>
        {
            // The first tick fires after the random delay set in Start; each tick then switches to
            // the regular interval for later checks.
            timer.Interval = UpdateConfig.Interval;
            await CheckAsync(false);
        };
    }

    public void Start()
    {
        if (!updater.IsInstalled)
        {
            SetStatus("当前不是安装版，不能自动更新；请从官网下载安装版。");
            UpdateLog.Write("updates off: not a Velopack install (version " + UpdateConfig.AppVersion + ")");
            return;
        }
        SetStatus("当前版本 " + DisplayVersion);
        // An update downloaded in an earlier session is offered for restart.
        var pending = updater.PendingRestart;
        if (pending != null)
        {
            ready = pending;
            app.Dispatcher.BeginInvoke(new Action(() =>
                ShowReady(pending.Version!.ToString(), pending.NotesMarkdown ?? "", false)));
        }
        // The first delay is spread evenly between FirstCheckMin and FirstCheckMax; for example,
        // 60 s and 300 s with NextDouble 0.5 gives 60 + 0.5 × 240 = 180 s.
        var first = UpdateConfig.FirstCheckMin +
            TimeSpan.FromMilliseconds(Random.Shared.NextDouble()
                * (UpdateConfig.FirstCheckMax - UpdateConfig.FirstCheckMin).TotalMilliseconds);
        timer.Interval = first;
        timer.Start();
        UpdateLog.Write($"updates on: {CurrentVersion} channel={updater.Channel} feed={updater.FeedUrl} first check in {first.TotalSeconds:0}s");
    }

    public void Reload()
    {
        // Rebuilding picks up a changed channel from settings; during a download the current
        // updater is kept, so the running download is left alone.
        if (!downloading) updater = AppUpdater.ForApp(app.Settings);
    }

    public async Task CheckAsync(bool manual)
    {
        if (checking || downloading)
        {
            // A manual request during a running check or download only brings the existing window
            // forward; no second check starts.
            if (manual) ShowWindow(true);
            return;
        }
        // A package already waiting for the next restart is shown again
        // instead of checking.
        if (ready != null)
        {
            ShowReady(ready.Version!.ToString(), ready.NotesMarkdown ?? "", manual);
            return;
        }
        if (!updater.IsInstalled)
        {
            if (manual) SetStatus("当前不是安装版，不能自动更新；请从官网下载安装版。");
            return;
        }
        checking = true;
        if (manual) SetStatus("正在检查更新…");
        try
        {
            var found = await updater.CheckAsync();
            if (found == null)
            {
                SetStatus("已是最新版本 " + DisplayVersion);
                return;
            }
            offer = found;
            SetStatus((found.IsDowngrade ? "可回退到 " : "发现新版本 ") + UpdateConfig.DisplayVersion(found.Version));
            // The status text has already been updated for a dismissed version; only the window is
            // held back.
            if (!manual && dismissed == found.Version && !found.Mandatory) return;
            // Defer the window while dictation is busy.
            await WhenIdleAsync();
            ShowOffer(found, manual);
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"check failed ({(manual ? "manual" : "auto")}): {ex.GetType().Name}: {ex.Message}");
            SetStatus(manual
                ? "检查更新失败，请检查网络后重试。"
                : "当前版本 " + DisplayVersion);
        }
        finally { checking = false; }
    }

    private async Task WhenIdleAsync()
    {
        // Polls every five seconds; a missing Controller counts as idle.
        while (app.Controller?.Busy ?? false)
            await Task.Delay(5000);
    }

    private void ShowOffer(UpdateOffer o, bool activate)
    {
        var w = Ensure();
        w.ShowOffer(o.Version, CurrentVersion, o.Bytes, o.HasDelta, o.IsDowngrade, o.Notes);
        w.SetButtons("立即更新", o.Mandatory ? null : "稍后");
        w.Primary = async () => await DownloadAsync(o);
        // Postponing records the version, so later automatic checks skip it.
        w.Secondary = () => { dismissed = o.Version; w.Hide(); };
        ShowWindow(activate);
    }

    private async Task DownloadAsync(UpdateOffer o)
    {
        if (downloading) return;
        downloading = true;
        var w = Ensure();
        w.ShowDownloading(o.Version, o.Notes);
        w.SetButtons(null, "后台下载");
        w.Secondary = () => w.Hide();
        w.SetProgress(0);
        try
        {
            // Progress updates are posted to the dispatcher before they touch the window or the
            // status text.
            await updater.DownloadAsync(o, p => app.Dispatcher.BeginInvoke(new Action(() =>
            {
                w.SetProgress(p);
                SetStatus($"正在下载 {UpdateConfig.DisplayVersion(o.Version)}：{p}%");
            })));
            // Uses the asset Velopack reports as pending, and falls back to the offer's target
            // release when that is null.
            ready = updater.PendingRestart ?? o.Info.TargetFullRelease;
            // Cleared before waiting for idle, so checks and Reload are no longer blocked while
            // the ready prompt waits; a check in this state re-shows the ready prompt because
            // ready is set.
            downloading = false;
            // Show the ready prompt only once dictation is idle.
            await WhenIdleAsync();
            ShowReady(o.Version, o.Notes, true);
        }
        catch (UpdateVerificationException bad)
        {
            downloading = false;
            w.SetContent("更新文件校验失败", bad.Message + " 可以稍后重试。", "");
            w.SetProgress(null);
            w.SetButtons("重试", "关闭");
            w.Primary = async () => await DownloadAsync(o);
            w.Secondary = () => w.Hide();
            SetStatus("更新文件校验失败，已丢弃。");
            // A rejected package forces the window to show and take focus, while the generic
            // failure below only updates the window, which stays hidden if the user sent the
            // download to the background.
            ShowWindow(true);
        }
        catch (Exception ex)
        {
            downloading = false;
            UpdateLog.Write("download failed: " + ex.GetType().Name + ": " + ex.Message);
            w.SetContent("下载没有完成", "网络中断或服务器暂不可用。已下载的部分会保留，下次继续。", "");
            w.SetProgress(null);
            w.SetButtons("重试", "关闭");
            w.Primary = async () => await DownloadAsync(o);
            w.Secondary = () => w.Hide();
            SetStatus("更新下载未完成，稍后会重试。");
        }
    }

    private void ShowReady(string version, string notes, bool activate)
    {
        var w = Ensure();
        w.ShowReady(version, notes);
        w.SetButtons("重启完成更新", "稍后");
        w.Primary = async () => await RestartAsync();
        w.Secondary = () => w.Hide();
        SetStatus("新版本 " + UpdateConfig.DisplayVersion(version) + " 已下载，重启后生效。");
        ShowWindow(activate);
    }

    private async Task RestartAsync()
    {
        if (ready == null) return;
        // Applying is refused while dictation is busy; the window shows a hint and the user must
        // click again later.
        if (app.Controller?.Busy ?? false)
        {
            window?.SetHint("正在听写，结束后再点重启。");
            return;
        }
        // ApplyOnExit only arranges the apply; the files are replaced after this process exits.
        try { updater.ApplyOnExit(ready); }
        catch (Exception ex)
        {
            UpdateLog.Write("apply failed: " + ex.Message);
            window?.SetHint("无法启动更新程序，请稍后重试。");
            return;
        }
        // The update is applied once this process exits.
        window?.Close();
        window = null;
        await app.ExitForUpdateAsync();
    }

    private UpdateWindow Ensure()
    {
        if (window == null)
        {
            window = new UpdateWindow();
            // Dropping the reference on close makes Ensure build a fresh window next time, since a
            // closed WPF window cannot be shown again.
            window.Closed += (_, _) => window = null;
        }
        return window;
    }

    private void ShowWindow(bool activate)
    {
        // With no window there is nothing to show; ShowWindow never creates one.
        if (window == null) return;
        window.ShowActivated = activate;
        if (!window.IsVisible) window.Show();
        if (activate) window.Activate();
    }

    private void SetStatus(string text)
    {
        Status = text;
        StatusChanged?.Invoke(text);
    }

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB, at least 1; for example, 500 bytes gives "1 KB"
    /// and 3,670,016 bytes gives "3.5 MB".
    /// </summary>
    public static string Size(long bytes)
        => bytes < 1_048_576L ? $"{Math.Max(1, bytes / 1024)} KB"
            : $"{bytes / 1_048_576.0:0.0} MB";
}
