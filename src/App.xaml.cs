/*
 * Runs a single-instance tray app for voice input and manages its lifetime. OnStartup takes a
 * named mutex. A later launch signals the owner's named show event instead, except in a packaged
 * install, where it first closes still-running legacy copies and then retries the mutex. The
 * owning instance loads and migrates settings, builds the controller, windows, input hooks and
 * tray menu, and routes hook events to the controller. Preview flags run a temporary UI under a
 * separate mutex, with no hooks, no tray and no settings writes. ExitAsync stops work before
 * Shutdown, and OnExit releases the remaining handles.
 */
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.IO;
using Application = System.Windows.Application;

namespace WelneZo;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole process and disposed in OnExit; its name decides which other launches
    /// count as duplicates.
    /// </summary>
    Mutex? instance;
    EventWaitHandle? showEvent;
    /// <summary>
    /// Thread-pool wait on showEvent; it is unregistered in OnExit before the event itself is
    /// disposed.
    /// </summary>
    RegisteredWaitHandle? showWait;
    public Controller Controller { get; private set; } = null!;
    InputHooks? hooks; NotifyIcon? tray; OverlayWindow? overlay;
    public bool Exiting { get; private set; }
    public Settings Settings { get; set; } = new();
    public UpdateController? Updates { get; private set; }
    public string? VelopackLauncher { get; private set; }
    /// <summary>
    /// Blocks re-entry into ToggleAlt while it awaits input-target detection.
    /// </summary>
    bool startingAlt;
    /// <summary>
    /// Refreshed by the foreground timer; while it is still empty, ExcludeForeground does nothing.
    /// </summary>
    string lastExternalApp = "";
    System.Windows.Threading.DispatcherTimer? foregroundTimer;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Returns before any mutex is created here, so the dialog preview claims its own mutex
        // inside PreviewUpdateDialog.
        if (e.Args.Contains("--preview-update-dialog")) { base.OnStartup(e); PreviewUpdateDialog(e.Args); return; }
        bool preview = e.Args.Contains("--preview-overlay");
        base.OnStartup(e);
        // 预览用独立 mutex，避免与装入进程冲突。
        instance = new Mutex(true, preview ? @"Local\WelneZo.StylePreview" : @"Local\WelneZo.Desktop.V1", out bool owns);
        string? velopackRoot = null;
        // Packaging is only checked outside preview, so a preview never sets the launcher path or
        // the update log file.
        bool asPackage = !preview && VelopackInstall.IsInstalled(out velopackRoot);
        if (asPackage)
        {
            VelopackLauncher = velopackRoot;
            UpdateLog.FilePath = UpdateConfig.LogPath;
        }
        if (!owns && asPackage)
        {
            // Another process owns the mutex; if it belongs to the legacy install, closing it (up
            // to 15 s) and waiting up to 5 s more lets this launch take over.
            var legacy = LegacyInstall.FindRunning(VelopackInstall.RootDir, "WelneZo.dll");
            if (legacy is { Count: > 0 })
            {
                // Only the count is needed here, so the process handles are released immediately.
                legacy.ForEach(p => p.Dispose());
                if (LegacyInstall.CloseRunning(VelopackInstall.RootDir,
                        TimeSpan.FromSeconds(15), msg => UpdateLog.Write(msg), "WelneZo.dll"))
                    owns = TakeMutex(instance!);
            }
        }
        if (!owns)
        {
            if (preview) { Shutdown(); return; }
            try
            {
                // Throws if no instance has created the event yet, which leads to the fallback
                // message below.
                using var running = EventWaitHandle.OpenExisting(@"Local\WelneZo.ShowMain.V1");
                running.Set();
            }
            catch { System.Windows.MessageBox.Show("轻语已经在运行，请点击右下角托盘图标。", "轻语"); }
            Shutdown();
            return;
        }
        try
        {
            Store.Initialize();
            // A failed load leaves the default Settings instance in place.
            try { Settings = Store.LoadSettings(); }
            catch { System.Windows.MessageBox.Show("设置无法读取，已使用默认设置。原录音与文字不受影响。", "轻语"); }
            // 平台与本机兜底已并入轻语 Beta；只转换旧设置，不向界面暴露内部切换。
            Settings.Provider = "platform";
            Settings.LocalFallback = false;
            // 鼠标触发默认开启。
            if (!preview && !Settings.MouseEnabled) { Settings.MouseEnabled = true; try { Store.SaveSettings(Settings); } catch { } }
            // 预览参数只影响临时 UI，必须最晚应用且不保存。
            if (preview && e.Args.Contains("--dark-theme")) Settings.Appearance = "dark";
            if (preview && e.Args.Contains("--light-theme")) Settings.Appearance = "light";
            // One-time defaults migration: raising the revision to 1 ensures that later starts
            // skip this block.
            if (Settings.DefaultsRevision < 1 && !preview)
            {
                // 用稳定的中性灰黑替代已删除的黑稳定方案。
                Settings.Appearance = "dark";
                Settings.HoldMilliseconds = 500;
                Settings.PolishEnabled = true;
                if (string.IsNullOrWhiteSpace(Settings.ExcludedApps)) Settings.ExcludedApps = "Photoshop";
                Settings.DefaultsRevision = 1;
                Store.SaveSettings(Settings);
            }
            // 修正更早开发构建遗留的本机服务地址；只替换旧默认端点，不改用户的鉴权码。
            if (!preview && GukoDefaults.MigrateEndpoint(Settings)) { try { Store.SaveSettings(Settings); } catch { } }
            Theme.Initialize(Settings.Appearance);
            // The controller reads settings through a delegate, so it sees any later replacement
            // of the Settings object.
            Controller = new Controller(Dispatcher, () => Settings);
            MainWindow = new MainWindow(); overlay = new OverlayWindow();
            if (preview)
            {
                // 长文只影响临时浮窗预览，不会写入真实文字或状态历史。
                Exiting = true;
                MainWindow.Closed += (_, _) => { overlay.Close(); Shutdown(); };
                MainWindow.Show();
                overlay.PreviewStyle(e.Args.Contains("--long-text"));
                return;
            }
            // Hooks query Busy on demand so that they can decide how to react to input while a
            // session runs.
            hooks = new InputHooks(Dispatcher, () => Settings, () => Controller.Busy);
            hooks.HoldStarted += target => Controller.Start(target);
            hooks.HoldReleased += async () => await Controller.StopAsync();
            hooks.AltPressed += ToggleAlt;
            hooks.EscapePressed += async () => await Controller.CancelAsync();
            GukoDiagnostics.FilePath = Path.Combine(Store.Root, "logs", "guko.log");
            GukoWarmup.Apply(Settings);
            hooks.DestinationActivity += Controller.InvalidateDestination;
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开轻语", null, (_, _) => ShowMain());
            menu.Items.Add("暂停 / 恢复鼠标触发", null, (_, _) => ToggleMouse());
            menu.Items.Add("对此应用关闭语音触发", null, (_, _) => ExcludeForeground());
            menu.Items.Add("检查更新", null, async (_, _) => { if (Updates != null) await Updates.CheckAsync(true); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出轻语", null, async (_, _) => await ExitAsync());
            tray = new NotifyIcon { Text = "轻语 · 中文语音输入", Icon = CreateIcon(), Visible = true, ContextMenuStrip = menu };
            tray.MouseClick += (_, x) => { if (x.Button == MouseButtons.Left) ToggleMain(); };
            // This event is raised off the UI thread, so the icon refresh is marshalled to the
            // dispatcher.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.BeginInvoke(RefreshTrayIcon);
            // 记录最近一个真实外部窗口，使托盘菜单在 WPF 获得焦点时也能排除正确程序。
            foregroundTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(500), System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
            {
                // Ignores this app's own windows and windows whose class name contains "TrayWnd",
                // so the tray menu targets the last real external program.
                var handle = Native.GetForegroundWindow(); var name = Native.AppName(handle);
                var builder = new System.Text.StringBuilder(128); Native.GetClassName(handle, builder, 128);
                if (name.Length > 0 && !name.Equals("WelneZo", StringComparison.OrdinalIgnoreCase) && !builder.ToString().Contains("TrayWnd")) lastExternalApp = name;
            }, Dispatcher);
            MainWindow.Show();
            // Created only once the owner is fully set up, so an earlier launch's OpenExisting
            // fails rather than signalling a half-built instance.
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\WelneZo.ShowMain.V1");
            // Because executeOnlyOnce is false, the wait re-arms after every signal, and each Set
            // on the auto-reset event triggers one ShowMain.
            showWait = ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => Dispatcher.BeginInvoke(ShowMain), null, Timeout.Infinite, false);
            // Packaged installs migrate legacy files on a background thread and log only the
            // exception type name on failure; other installs ensure their shortcuts instead.
            if (asPackage)
                _ = Task.Run(() => { try { LegacyInstall.Migrate(LegacyInstall.DefaultRoot,
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    VelopackLauncher, UpdateLog.Write); }
                catch (Exception ex) { UpdateLog.Write("legacy migrate failed: " + ex.GetType().Name); } });
            else _ = CreateShortcutsAsync();
            // 升级器始终可重试；账户流程未完成不会阻止托盘版继续工作。
            Updates = new UpdateController(this);
            // 把更新器的进度/错误文本推到主界面页脚。
            Updates.StatusChanged += text => Dispatcher.BeginInvoke(() => ((MainWindow)MainWindow).ShowUpdateInfo(Updates.DisplayVersion, text));
            ((MainWindow)MainWindow).ShowUpdateInfo(Updates.DisplayVersion, "");   // 启动即显示当前版本号
            Updates.Start();
            // 使用平台且未登录时自动弹出账户框，免得用户不知道要先登录。
            if (Settings.Provider == "platform" && Settings.PlatformToken.Length == 0 && !Settings.GukoEnabled)
                Dispatcher.BeginInvoke(() => ((MainWindow)MainWindow).ShowAccount());
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("启动失败：" + ex.Message, "轻语"); Exiting = true; Shutdown(); }
    }

    /// <summary>仅供界面验证使用；通过独立互斥量启动，不连接内核钩子。</summary>
    void PreviewUpdateDialog(string[] args)
    {
        // Runs the update window with fixed sample text, and no hooks or settings are involved.
        const string notes = "# 轻语 0.2.18（预览假数据）\n\n" +
            "- 修复：电脑使用深色外观时，更新提示窗的标题和更新说明看不清。\n" +
            "- 更新提示里的版本号不再显示 -beta 等后缀。";
        instance = new Mutex(true, @"Local\WelneZo.UpdateDialogPreview", out bool owns);
        if (!owns) { Shutdown(); return; }
        Exiting = true;
        Theme.Initialize(args.Contains("--dark-theme") ? "dark" : args.Contains("--light-theme") ? "light" : "system");
        var w = new UpdateWindow { Title = "轻语 · 更新（预览）" };
        w.Closed += (_, _) => { Theme.Dispose(); Shutdown(); };
        // Picks the first argument that names a state; with none, the window starts at the offer
        // page and then animates.
        var pick = args.FirstOrDefault(a => a is "offer" or "downloading" or "ready");
        w.Primary = () => Task.CompletedTask; w.Secondary = () => w.Close();
        switch (pick)
        {
            case "downloading": w.ShowDownloading("0.2.18", notes); w.SetButtons(null, "后台下载"); w.SetProgress(42); break;
            case "ready": w.ShowReady("0.2.18", notes); w.SetButtons("重启完成更新", "稍后"); break;
            default: w.ShowOffer("0.2.18", "0.2.17-beta", 233_000, true, false, notes); w.SetButtons("立即更新", "稍后"); break;
        }
        w.Show(); w.Activate();
        if (pick != null) return;  // 静态确认页，手动关闭。
        // 未指定状态时演示真实流程：有更新 → 确认 → 下载动画 → 完成 → 关闭。
        int step = 0, percent = 0;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) =>
        {
            // Ticks every 400 ms. Step 20 (8 s) switches to downloading at 0%, steps 21 to 39 add
            // 5% each and reach 95%, and step 40 (16 s) shows the ready page and stops the timer.
            if (++step == 20) { w.ShowDownloading("0.2.18", notes); w.SetButtons(null, "后台下载"); w.SetProgress(percent = 0); }
            else if (step > 20 && step < 40) w.SetProgress(percent = Math.Min(100, percent + 5));
            else if (step == 40) { w.ShowReady("0.2.18", notes); w.SetButtons("重启完成更新", "稍后"); timer.Stop(); }
        };
        timer.Start();
    }

    async Task CreateShortcutsAsync()
    {
        // On failure, a balloon tells the user how to repair the shortcuts; the tray already
        // exists at this point.
        try { await DesktopInstall.EnsureAsync(); }
        catch { tray?.ShowBalloonTip(4000, "轻语", "快捷方式创建未完成，可在设置中点击“创建 / 修复桌面与开始菜单快捷方式”。", ToolTipIcon.Info); }
    }


    // 托盘须使用真正的小图标，不可让系统缩放 256px 正式图标。
    static System.Drawing.Icon CreateIcon()
    {
        // Loads the image of the current tray size from the multi-size icon resource.
        var size = Native.TrayIconSize();
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"))!.Stream;
        if (stream.CanSeek) stream.Position = 0;
        using var source = new System.Drawing.Icon(stream, size);
        // The clone outlives the source icon and stream, which are both disposed on return.
        return (System.Drawing.Icon)source.Clone();
    }
    void RefreshTrayIcon()
    {
        if (tray == null || Exiting) return;
        var current = tray.Icon?.Size; var wanted = Native.TrayIconSize();
        // Recreating the icon only when the tray size changes avoids replacing it on every display
        // event.
        if (current == wanted) return;
        // The old icon is disposed only after the tray has its replacement.
        var old = tray.Icon; tray.Icon = CreateIcon(); old?.Dispose();
    }

    public void ToggleMouse()
    {
        // A failed save is ignored, so the toggle still applies for this session.
        Settings.MouseEnabled = !Settings.MouseEnabled;
        try { Store.SaveSettings(Settings); } catch { }
        ((MainWindow)MainWindow).SyncMouseSetting();
        if (tray != null) tray.Text = Settings.MouseEnabled ? "轻语 · 鼠标触发已开启" : "轻语 · 鼠标触发已暂停";
    }
    async void ToggleAlt()
    {
        if (startingAlt) return;
        // A press during recording stops it. When the controller is busy but not recording, the
        // press is ignored.
        if (Controller.Busy) { if (Controller.Recording) await Controller.StopAsync(); return; }
        startingAlt = true;
        try
        {
            // Captured before the await. If focus moves during detection, recording is not started
            // in the wrong window.
            var source = Native.GetForegroundWindow();
            var target = await InputTarget.PrepareAsync(null, Settings);
            if (target != null && source == Native.GetForegroundWindow() && !Controller.Busy) Controller.Start(target);
            else if (!Controller.Busy) tray?.ShowBalloonTip(3500, "轻语", "未找到可编辑输入位置。请先点击输入框中的光标位置，再按一下右 Alt。", ToolTipIcon.Info);
        }
        catch (TimeoutException) { tray?.ShowBalloonTip(3500, "轻语", "输入框检测超时，请重新点击输入框后再试。", ToolTipIcon.Info); }
        finally { startingAlt = false; }
    }
    void ExcludeForeground()
    {
        string name = lastExternalApp;
        if (name.Length == 0) return;
        // Splits, trims and appends the name, then removes case-insensitive duplicates. For
        // example, "Photoshop" plus "Notepad" gives "Photoshop, Notepad", while adding "photoshop"
        // leaves the list as it is.
        Settings.ExcludedApps = string.Join(", ", Settings.ExcludedApps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Append(name).Distinct(StringComparer.OrdinalIgnoreCase));
        try { Store.SaveSettings(Settings); } catch { }
        ((MainWindow)MainWindow).ExcludedApps.Text = Settings.ExcludedApps;
        tray?.ShowBalloonTip(2500, "轻语", "已关闭 " + name + " 的语音触发，可在设置中调整。", ToolTipIcon.Info);
    }
    void ToggleMain()
    {
        // A visible, non-minimized window hides; a hidden or minimized one is restored and
        // activated.
        if (MainWindow.IsVisible && MainWindow.WindowState != WindowState.Minimized) MainWindow.Hide();
        else ShowMain();
    }
    void ShowMain()
    {
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }
    public Task ExitForUpdateAsync() => ExitAsync();

    /// <summary>
    /// Waits up to 5 s for the mutex after the legacy instance has been closed.
    /// </summary>
    static bool TakeMutex(Mutex mutex)
    {
        // An abandoned mutex still passes ownership to this thread, so it counts as acquired.
        try { return mutex.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { return true; }
    }

    async Task ExitAsync()
    {
        // Set first so that RefreshTrayIcon skips any late display events during teardown.
        Exiting = true;
        GukoConnectionPool.Shared.Stop();
        // Cancels the running session before the controller is disposed.
        await Controller.CancelAsync();
        Controller.Dispose();
        hooks?.Dispose(); overlay?.Close(); tray?.Dispose(); Shutdown();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Unregisters the wait before disposing the event it watches.
        showWait?.Unregister(null); showEvent?.Dispose(); Theme.Dispose();
        foregroundTimer?.Stop(); hooks?.Dispose(); tray?.Dispose(); Controller?.Dispose(); instance?.Dispose(); base.OnExit(e);
    }
}
