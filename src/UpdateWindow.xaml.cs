using System.Windows;

namespace WelneZo;
/// <summary>Update offer, download progress and restart prompt.</summary>
public partial class UpdateWindow : Window
{
    public Func<Task>? Primary { get; set; }
    public Action? Secondary { get; set; }
    public UpdateWindow()
    {
        InitializeComponent();
        // The window handle exists from SourceInitialized on, so the title bar can be styled
        // there.
        SourceInitialized += (_, _) => Theme.SetTitleBar(this);
    }
    public void ShowOffer(string version, string currentVersion, long bytes, bool hasDelta, bool isDowngrade, string notes) =>
        SetContent((isDowngrade ? "可回退到 " : "发现新版本 ") + UpdateConfig.DisplayVersion(version),
            $"当前版本 {UpdateConfig.DisplayVersion(currentVersion)}，{(hasDelta ? "增量更新" : "完整安装包")}约 {UpdateController.Size(bytes)}。", notes);
    public void ShowDownloading(string version, string notes) =>
        SetContent("正在下载 " + UpdateConfig.DisplayVersion(version), "可以继续听写；下载完成后会提示重启。", notes);
    public void ShowReady(string version, string notes) =>
        SetContent("新版本 " + UpdateConfig.DisplayVersion(version) + " 已下载", "重启轻语即可完成更新，录音和文字不受影响。", notes);
    public void SetContent(string title, string body, string notes)
    {
        TitleText.Text = title;
        BodyText.Text = body;
        NotesText.Text = notes.Trim();
        // Notes that are only whitespace hide the panel.
        NotesPanel.Visibility = notes.Trim().Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // New content always clears a leftover hint.
        SetHint("");
    }
    /// <summary>A null text hides that button.</summary>
    public void SetButtons(string? primaryText, string? secondaryText)
    {
        PrimaryButton.Content = primaryText;
        PrimaryButton.Visibility = primaryText is null ? Visibility.Collapsed : Visibility.Visible;
        SecondaryButton.Content = secondaryText;
        SecondaryButton.Visibility = secondaryText is null ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>A null percent hides the bar.</summary>
    public void SetProgress(int? percent)
    {
        Progress.Visibility = percent is null ? Visibility.Collapsed : Visibility.Visible;
        // A hidden bar is reset to 0 so it never shows an old value when shown again.
        Progress.Value = percent ?? 0;
    }
    public void SetHint(string text)
    {
        HintText.Text = text;
        HintText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// An exception from Primary surfaces on the dispatcher, since an async void handler has no
    /// caller to await it.
    /// </summary>
    private async void PrimaryClick(object sender, RoutedEventArgs e) { if (Primary is { } run) await run(); }
    private void SecondaryClick(object sender, RoutedEventArgs e) => Secondary?.Invoke();
}
