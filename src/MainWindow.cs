/*
 * Runs the app's main settings and history window. The constructor loads saved sessions from Store
 * and fills the controls from Host.Settings. It then subscribes to the controller: Changed
 * refreshes the status line, and Completed moves the finished record to the top of the history and
 * refreshes the account balance. The full Save collects every control into a new Settings object
 * through ReadSettings and writes it to disk before swapping it into Host.Settings. The right Alt
 * toggle and excluded-app removal instead edit Host.Settings in place and save at once. History
 * rows offer copy, raw text, retry and playback, and closing the window only hides it unless the
 * app is exiting.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using NAudio.Wave;
using WpfButton = System.Windows.Controls.Button;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfContentControl = System.Windows.Controls.ContentControl;
using WpfItem = System.Windows.Controls.ComboBoxItem;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfWrapPanel = System.Windows.Controls.WrapPanel;

namespace WelneZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Casts the running Application on every access, so each use sees whatever Settings object
    /// Host holds at that moment, including one just replaced by SaveClick.
    /// </summary>
    private App Host => (App)System.Windows.Application.Current;
    /// <summary>
    /// Kept newest first: completed records are inserted at index 0, and RefreshHistory binds only
    /// the first 30.
    /// </summary>
    private readonly List<SessionRecord> records;
    /// <summary>
    /// At most one playback exists at a time: PlayRecordClick disposes this player and its reader
    /// before creating the next pair.
    /// </summary>
    private WaveOutEvent? player;
    private AudioFileReader? playingFile;
    private AccountPanel? accountPanel;

    public MainWindow()
    {
        InitializeComponent();
        // Must be filled before RefreshHistory and before any Completed event can touch the list.
        records = Store.LoadSessions();
        LoadSettings();
        RefreshHistory();
        accountPanel = new AccountPanel();
        AccountHost.Content = accountPanel;
        // Refreshes the account panel's balance after each completed session, alongside the
        // history update below.
        Host.Controller.Completed += _ => accountPanel.RefreshBalanceAsync();
        SourceInitialized += (_, _) => Theme.SetTitleBar(this);
        Host.Controller.Changed += RefreshStatus;
        Host.Controller.Completed += record =>
        {
            // Removing by Id before inserting means a retried record that keeps its Id replaces
            // its old row instead of appearing twice.
            records.RemoveAll(current => current.Id == record.Id);
            records.Insert(0, record);
            RefreshHistory();
        };
        // Unless Host.Exiting is set, the close is cancelled and the window is only hidden, so the
        // same instance and its state can be shown again.
        Closing += (_, e) =>
        {
            if (!Host.Exiting)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    private void LoadSettings()
    {
        var settings = Host.Settings;
        // "light" selects item 1, "dark" selects item 2, and any other value selects item 0. This
        // relies on the item order matching the Tags that ReadSettings reads back.
        ThemeSelect.SelectedIndex = settings.Appearance == "light" ? 1 : settings.Appearance == "dark" ? 2 : 0;
        // "aliyun" maps to item 1, "platform" to item 2, and any other value, including an unknown
        // one, to item 0.
        ProviderSelect.SelectedIndex = settings.Provider == "aliyun" ? 1 : settings.Provider == "platform" ? 2 : 0;
        VolcKey.Password = settings.VolcKey;
        VolcResource.Text = settings.VolcResource;
        AliKey.Password = settings.AliKey;
        AliModel.Text = settings.AliModel;
        AliEndpoint.Text = settings.AliEndpoint;
        LlmKey.Password = settings.LlmKey;
        LlmEndpoint.Text = settings.LlmEndpoint;
        LlmModel.Text = settings.LlmModel;
        MouseEnabled.IsChecked = settings.MouseEnabled;
        AltEnabled.IsChecked = settings.AltEnabled;
        AutoInsert.IsChecked = settings.AutoInsert;
        LocalFallback.IsChecked = settings.LocalFallback;
        PolishEnabled.IsChecked = settings.PolishEnabled;
        ExcludedApps.Text = settings.ExcludedApps;
        GukoEnabled.IsChecked = settings.GukoEnabled;
        GukoKey.Password = settings.GukoKey;
        // Shows the endpoint resolved by GukoOptions.From rather than the raw stored string.
        GukoEndpoint.Text = GukoOptions.From(settings).Endpoint;
        GukoVocabulary.Text = settings.GukoVocabulary;
        GukoDisfluency.IsChecked = settings.GukoDisfluencyRemoval;
        GukoTrimSpaces.IsChecked = settings.GukoRemoveCjkSpaces;
        // Item 1 is chosen only when the stored model equals GukoDefaults.StreamingModel; every
        // other value shows item 0.
        GukoModel.SelectedIndex = settings.GukoModel == GukoDefaults.StreamingModel ? 1 : 0;
        // Called directly so GukoFields visibility matches the checkbox value just loaded.
        GukoChanged(this, new());
        // 500 ms selects item 0, 1000 ms selects item 2, and anything else selects item 1; for
        // example, 800 ms shows item 1.
        HoldSelect.SelectedIndex = settings.HoldMilliseconds == 500 ? 0 : settings.HoldMilliseconds == 1000 ? 2 : 1;
        // Tag -1 stands for the system default device, and real devices use their index from 0 to
        // WaveIn.DeviceCount - 1.
        MicrophoneSelect.Items.Add(new WpfItem { Content = "系统默认麦克风", Tag = -1 });
        for (var device = 0; device < WaveIn.DeviceCount; device++)
            MicrophoneSelect.Items.Add(new WpfItem { Content = WaveIn.GetCapabilities(device).ProductName, Tag = device });
        // Adding 1 turns the stored device index into a list position, so -1 maps to item 0 and
        // device 0 to item 1. The clamp covers a device that has since disappeared: a stored 3
        // with two devices gives Clamp(4, 0, 2) = 2, which is the last device.
        MicrophoneSelect.SelectedIndex = Math.Clamp(settings.Microphone + 1, 0, MicrophoneSelect.Items.Count - 1);
        LocalHint.Visibility = ConnectionTestButton.Visibility = AliFields.Visibility = VolcFields.Visibility = ProviderConfiguration.Visibility = Visibility.Collapsed;
        GukoCard.Visibility = settings.GukoEnabled ? Visibility.Visible : Visibility.Collapsed;
        RefreshStatus();
        // A "volc" provider with a blank key opens tab 1 with a hint instead of leaving the user
        // on the main tab.
        if (settings.Provider == "volc" && string.IsNullOrWhiteSpace(settings.VolcKey))
        {
            Tabs.SelectedIndex = 1;
            SettingsStatus.Text = "先填写火山引擎 API Key；暂时没有密钥可选本机识别试用。";
        }
    }

    /// <summary>
    /// Builds a fresh Settings object from the controls, trimming every text field. Values this
    /// window does not edit, such as DefaultsRevision, the Platform fields, GukoAccountEndpoint,
    /// GukoEndpointRevision and UpdateChannel, are copied from Host.Settings so a save keeps them.
    /// LocalFallback is always written as false whatever its checkbox shows. A blank Guko endpoint
    /// falls back to GukoDefaults.Endpoint, and a missing model selection falls back to
    /// GukoDefaults.Model. The microphone Tag is unboxed as an int, while the hold Tag is parsed
    /// from its string.
    /// </summary>
    private Settings ReadSettings() => new()
    {
        DefaultsRevision = Host.Settings.DefaultsRevision,
        PlatformToken = Host.Settings.PlatformToken,
        PlatformUser = Host.Settings.PlatformUser,
        PlatformEndpoint = Host.Settings.PlatformEndpoint,
        Appearance = ((WpfItem)ThemeSelect.SelectedItem).Tag!.ToString()!,
        Provider = ((WpfItem)ProviderSelect.SelectedItem).Tag!.ToString()!,
        VolcKey = VolcKey.Password.Trim(),
        VolcResource = VolcResource.Text.Trim(),
        AliKey = AliKey.Password.Trim(),
        AliEndpoint = AliEndpoint.Text.Trim(),
        AliModel = AliModel.Text.Trim(),
        LlmKey = LlmKey.Password.Trim(),
        LlmEndpoint = LlmEndpoint.Text.Trim(),
        LlmModel = LlmModel.Text.Trim(),
        MouseEnabled = MouseEnabled.IsChecked == true,
        AltEnabled = AltEnabled.IsChecked == true,
        AutoInsert = AutoInsert.IsChecked == true,
        LocalFallback = false,
        PolishEnabled = PolishEnabled.IsChecked == true,
        Microphone = (int)((WpfItem)MicrophoneSelect.SelectedItem).Tag!,
        HoldMilliseconds = int.Parse(((WpfItem)HoldSelect.SelectedItem).Tag!.ToString()!),
        ExcludedApps = ExcludedApps.Text.Trim(),
        GukoEnabled = GukoEnabled.IsChecked == true,
        GukoKey = GukoKey.Password.Trim(),
        GukoEndpoint = GukoEndpoint.Text.Trim().Length > 0 ? GukoEndpoint.Text.Trim() : GukoDefaults.Endpoint,
        GukoModel = (GukoModel.SelectedItem as WpfItem)?.Tag?.ToString() ?? GukoDefaults.Model,
        GukoVocabulary = GukoVocabulary.Text.Trim(),
        GukoDisfluencyRemoval = GukoDisfluency.IsChecked == true,
        GukoRemoveCjkSpaces = GukoTrimSpaces.IsChecked == true,
        GukoAccountEndpoint = Host.Settings.GukoAccountEndpoint,
        GukoEndpointRevision = Host.Settings.GukoEndpointRevision,
        UpdateChannel = Host.Settings.UpdateChannel
    };

    private void RefreshStatus()
    {
        StatusLabel.Text = Host.Controller.Stage;
        PauseButton.Content = Host.Settings.MouseEnabled ? "暂停鼠标触发" : "恢复鼠标触发";
        // Dividing by 1000.0 and formatting with one decimal turns 500 ms into "0.5".
        HoldHint.Text = $"在输入框里长按左键 {Host.Settings.HoldMilliseconds / 1000.0:0.0} 秒，看到录音提示后开始说话。";
        // GukoEnabled takes priority over Provider, so the badge names the Guko service whenever
        // it is on, whatever provider is selected.
        ProviderBadge.Text =
            Host.Settings.GukoEnabled ? "谷阔 · 实时" :
            Host.Settings.Provider == "platform" ? "轻语平台 · 实时" :
            Host.Settings.Provider == "volc" ? "火山引擎 · 实时" :
            Host.Settings.Provider == "aliyun" ? "阿里云 · 实时" :
            "本机识别 · 离线";
    }

    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        // Drags that start on a button are ignored so its click still happens. DragMove is called
        // only while the left button is down, because it throws otherwise.
        if (e.OriginalSource is WpfButton || e.LeftButton != MouseButtonState.Pressed) return;
        DragMove();
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void RefreshHistory()
    {
        // Clearing first forces the list to rebind and re-run the lazy Take(30) query over the
        // changed records.
        HistoryList.ItemsSource = null;
        HistoryList.ItemsSource = records.Take(30);
        // Checks the whole list, not just the 30 shown rows.
        EmptyHistory.Visibility = records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PauseClick(object sender, RoutedEventArgs e)
    {
        Host.ToggleMouse();
        // Copies whatever MouseEnabled value Host.ToggleMouse left in Host.Settings back into the
        // checkbox and the status text.
        SyncMouseSetting();
    }

    public void SyncMouseSetting()
    {
        MouseEnabled.IsChecked = Host.Settings.MouseEnabled;
        RefreshStatus();
    }

    private void AltEnabledClick(object sender, RoutedEventArgs e)
    {
        // The previous value is kept so a failed write can restore both the live setting and the
        // checkbox.
        var old = Host.Settings.AltEnabled;
        Host.Settings.AltEnabled = AltEnabled.IsChecked == true;
        try
        {
            Store.SaveSettings(Host.Settings);
            SettingsStatus.Text = Host.Settings.AltEnabled
                ? "右 Alt 已开启：按一下开始，再按一下结束。"
                : "右 Alt 已关闭。";
        }
        catch
        {
            Host.Settings.AltEnabled = old;
            AltEnabled.IsChecked = old;
            SettingsStatus.Text = "保存失败，请检查本机目录权限。";
        }
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        // Saving is refused while a dictation is running, so the running session never sees its
        // settings replaced.
        if (Host.Controller.Busy)
        {
            SettingsStatus.Text = "请先结束本次听写，再保存设置。";
            return;
        }
        var updated = ReadSettings();
        // The key and endpoint are checked only when Guko is enabled. An InvalidOperationException
        // message is shown and stops the save, while any other exception propagates.
        if (updated.GukoEnabled)
        {
            try
            {
                GukoRealtimeRecognizer.ValidateKey(updated.GukoKey);
                GukoRealtimeRecognizer.ValidateEndpoint(updated.GukoEndpoint);
            }
            catch (InvalidOperationException ex)
            {
                SettingsStatus.Text = ex.Message;
                return;
            }
        }
        try
        {
            // 保存新对象，确认写入成功后再切换运行时设置。
            // The file is written before Host.Settings is replaced, so a failed write leaves the
            // running settings unchanged.
            Store.SaveSettings(updated);
            Host.Settings = updated;
            // Runs after Host.Settings is replaced, using the same new object.
            GukoWarmup.Apply(updated);
            SettingsStatus.Text = "已保存，下一次听写生效。";
            RefreshStatus();
        }
        catch
        {
            SettingsStatus.Text = "保存失败，请检查本机目录权限。";
        }
    }

    private void ProviderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before the named panels are
        // assigned, so a null panel means the window is still loading.
        if (VolcFields is null) return;
        // Every selection collapses all three panels, so none of them is shown for any provider.
        VolcFields.Visibility = AliFields.Visibility = LocalHint.Visibility = Visibility.Collapsed;
        if (PolishFields is not null) PolishFields.Visibility = Visibility.Collapsed;
    }

    private void PolishChanged(object sender, RoutedEventArgs e)
    {
        if (PolishFields is not null) PolishFields.Visibility = Visibility.Collapsed;
    }

    private void GukoChanged(object sender, RoutedEventArgs e)
    {
        if (GukoFields is not null) GukoFields.Visibility = GukoEnabled.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void GukoBalanceClick(object sender, RoutedEventArgs e)
    {
        var button = (WpfButton)sender;
        button.IsEnabled = false;
        GukoBalanceText.Text = "正在查询…";
        try
        {
            // Caps the query at 15 seconds; a timeout surfaces as OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Uses the key currently typed in the box, so an unsaved key can be checked, but the
            // account endpoint from the saved settings.
            var balance = await GukoAccount.GetSummaryAsync(Host.Settings.GukoAccountEndpoint, GukoKey.Password.Trim(), timeout.Token);
            GukoBalanceText.Text = "可用余额 " + balance.Display;
        }
        catch (Exception ex)
        {
            // Timeouts and HTTP failures get a generic network message, and any other exception
            // shows its own message.
            GukoBalanceText.Text = ex is OperationCanceledException or HttpRequestException ? "余额查询失败，请检查网络后重试。" : ex.Message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void AccountClick(object sender, RoutedEventArgs e)
    {
        if (Host.Controller.Busy)
        {
            SettingsStatus.Text = "请先结束本次听写。";
            return;
        }
        ShowAccount();
    }

    public void ShowAccount() => accountPanel?.ShowLogin();


    private void ExclusionsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Also fires during XAML loading, before ExcludedTags exists.
        if (ExcludedTags is null) return;
        ExcludedTags.Children.Clear();
        // Splits on commas, trims entries, drops empty ones and removes duplicates ignoring case:
        // "a, A ,b,," yields the tags a and b.
        var apps = ExcludedApps.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in apps)
        {
            var remove = new WpfButton { Content = $"{name}  ×", ToolTip = $"移除 {name}", Padding = new(10, 4, 10, 4) };
            remove.Click += (_, _) =>
            {
                if (Host.Controller.Busy)
                {
                    SettingsStatus.Text = "请先结束本次听写。";
                    return;
                }
                // Removes every case-insensitive match and rejoins the rest with ", ". Setting
                // Text raises TextChanged, which runs ExclusionsChanged again and rebuilds the
                // tags.
                ExcludedApps.Text = string.Join(", ", ExcludedApps.Text
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Where(app => !app.Equals(name, StringComparison.OrdinalIgnoreCase)));
                // Unlike the full Save, this edits the live settings object directly and writes it
                // at once.
                Host.Settings.ExcludedApps = ExcludedApps.Text;
                try { Store.SaveSettings(Host.Settings); } catch { SettingsStatus.Text = "保存失败，请检查本机目录权限。"; return; }
                SettingsStatus.Text = $"已移除 {name}";
            };
            ExcludedTags.Children.Add(remove);
        }
    }

    private void TraySettingsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A ms-settings URI only opens through the shell, hence UseShellExecute.
            Process.Start(new ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true });
            SettingsStatus.Text = "在系统托盘图标设置中开启轻语，或从任务栏小箭头内把轻语图标拖到外面。显示位置由 Windows 管理。";
        }
        catch
        {
            SettingsStatus.Text = "请右键任务栏打开任务栏设置，开启轻语图标。";
        }
    }

    private async void RepairShortcutsClick(object sender, RoutedEventArgs e)
    {
        var button = (WpfButton)sender;
        button.IsEnabled = false;
        try
        {
            // When a launcher is available, the shortcut repair runs on a worker thread and
            // returns early; otherwise DesktopInstall creates the shortcuts.
            if (Host.VelopackLauncher is { } launcher)
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                await Task.Run(() => LegacyInstall.RepairVelopackShortcuts(launcher, desktop, startMenu));
                SettingsStatus.Text = "已修复桌面和开始菜单的轻语快捷方式。";
                return;
            }

            await DesktopInstall.EnsureAsync(repair: true);
            SettingsStatus.Text = "已创建桌面和开始菜单的轻语快捷方式，下载文件移动后仍可打开。";
        }
        catch
        {
            SettingsStatus.Text = "快捷方式创建失败，请检查磁盘空间及桌面写入权限，并确认使用完整下载版 EXE。";
        }
        finally { button.IsEnabled = true; }
    }

    public void ShowUpdateInfo(string version, string status)
    {
        VersionText.Text = $"当前版本 {version}";
        UpdateStatus.Text = status;
        FooterText.Text = $"轻语 {version} · 中文优先 · 原文与录音始终保留";
    }

    private async void CheckUpdateClick(object sender, RoutedEventArgs e)
    {
        // Updates is null when the update service was never started.
        if (Host.Updates is not { } updates)
        {
            UpdateStatus.Text = "更新功能未启动。";
            return;
        }
        CheckUpdateButton.IsEnabled = false;
        // The button is re-enabled even if CheckAsync throws, but the exception itself is not
        // caught here.
        try { await updates.CheckAsync(manual: true); }
        finally { CheckUpdateButton.IsEnabled = true; }
    }

    public void SyncPlatformSetting()
    {
        // 普通听写切到平台身份；GUKO 开关保持用户当前选择。
        ProviderSelect.SelectedIndex = 2;
        RefreshStatus();
        PolishChanged(this, new RoutedEventArgs());
    }

    private void ThemeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The null-conditional covers SelectionChanged firing before ThemeSelect is assigned
        // during loading.
        if (ThemeSelect?.SelectedItem is WpfItem item)
            Theme.Apply(item.Tag!.ToString()!);
    }

    private async void TestConnectionClick(object sender, RoutedEventArgs e)
    {
        var button = (WpfButton)sender;
        button.IsEnabled = false;
        try
        {
            // Tests the values currently in the controls, not the saved settings, so changes can
            // be checked before saving.
            var settings = ReadSettings();
            SettingsStatus.Text = "正在测试识别服务（云端会发送 0.2 秒静音）…";
            if (settings.Provider == "platform" && !settings.GukoEnabled)
            {
                // Without a platform token there is nothing to test, so the user is sent to log
                // in.
                if (settings.PlatformToken.Length == 0) { SettingsStatus.Text = "请先点击账号与额度，登录平台。"; return; }
                // An invalid PlatformEndpoint makes the Uri constructor throw, and the catch below
                // shows that message.
                using var http = new HttpClient { BaseAddress = new(settings.PlatformEndpoint), Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.PlatformToken);
                using var response = await http.GetAsync("/api/me");
                // Any success status from /api/me counts as a valid login; any other status is
                // reported as an expired login.
                SettingsStatus.Text = response.IsSuccessStatusCode ? "平台连接与登录状态正常；可在输入框实际听写。" : "登录已失效，请重新登录。";
                return;
            }
            // The local recognizer is not run; the test only checks that a Chinese recognizer
            // component is installed.
            if (settings.Provider == "local" && !settings.GukoEnabled)
            {
                SettingsStatus.Text = LocalRecognizer.InstalledChinese().Length > 0
                    ? "中文组件已安装，实际听写请在试用框测试。"
                    : "未安装本机中文识别组件。";
                return;
            }
            // Sends one zero-filled buffer, which the status text describes as 0.2 seconds of
            // silence. Completing the writer lets the recognizer's reader end after that single
            // chunk.
            var channel = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
            channel.Writer.TryWrite(new byte[6400]);
            channel.Writer.Complete();
            using var token = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The test passes if RunAsync finishes without throwing within 15 seconds; any
            // recognition output is ignored by the no-op callback.
            await Recognizers.Create(settings).RunAsync(channel.Reader, _ => { }, token.Token);
            SettingsStatus.Text = "识别连接测试通过；请保存设置后实际听写。";
        }
        catch (Exception ex)
        {
            SettingsStatus.Text = ex is OperationCanceledException ? "连接超时，请检查网络与服务设置。" : ex.Message;
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each history row's buttons inherit the row's SessionRecord as DataContext; any other context
    /// gives null.
    /// </summary>
    private SessionRecord? Record(object sender) => ((FrameworkElement)sender).DataContext as SessionRecord;

    private void CopyRecordClick(object sender, RoutedEventArgs e)
    {
        var record = Record(sender);
        // Prefers FinalText when it is non-empty and otherwise uses RawText. A null record yields
        // null, which the blank check below rejects.
        var text = record?.FinalText.Length > 0 ? record.FinalText : record?.RawText;
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusLabel.Text = "没有可复制文字，可播放录音或重新识别。";
            return;
        }
        try
        {
            // SetText can throw while another process holds the clipboard, hence the catch.
            System.Windows.Clipboard.SetText(text);
            StatusLabel.Text = "已复制。";
        }
        catch
        {
            StatusLabel.Text = "剪贴板暂不可用，请稍后重试。";
        }
    }

    private void RawRecordClick(object sender, RoutedEventArgs e)
    {
        if (Record(sender) is not { } record) return;
        var text = new WpfTextBox
        {
            Text = record.RawText,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(20),
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        // A modal dialog owned by this window and centred on it, with the raw text read-only but
        // selectable.
        var dialog = new Window
        {
            Title = "听写原文 · 可选择复制",
            Width = 640,
            Height = 440,
            Content = text,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Theme.FollowTitleBar(dialog);
        dialog.ShowDialog();
    }

    private async void RetryRecordClick(object sender, RoutedEventArgs e)
    {
        if (Record(sender) is not { } record) return;
        // A retry is refused while another dictation is running.
        if (Host.Controller.Busy) { StatusLabel.Text = "请先结束当前听写。"; return; }
        await Host.Controller.RetryAsync(record);
    }

    private void PlayRecordClick(object sender, RoutedEventArgs e)
    {
        if (Record(sender) is not { } record) return;
        try
        {
            // The previous player and reader are released before the new file is opened, so
            // starting a new playback stops the old one.
            player?.Dispose();
            playingFile?.Dispose();
            playingFile = new AudioFileReader(record.AudioPath);
            player = new WaveOutEvent();
            player.Init(playingFile);
            player.Play();
            StatusLabel.Text = "正在播放录音。";
        }
        catch
        {
            StatusLabel.Text = "无法播放录音，请检查文件是否仍存在。";
        }
    }

    /// <summary>
    /// Opens the sessions folder in Explorer; unlike the other handlers, this call has no error
    /// handling.
    /// </summary>
    private void OpenDataClick(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("explorer.exe", Store.Sessions) { UseShellExecute = true });
}
