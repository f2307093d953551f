/*
 * Shows a floating panel near the bottom-right of the work area with the controller's stage, live
 * transcript and level meter, and shrinks it into a separate dock window after ten idle seconds
 * while the controller is not busy. The controller's Changed event drives Refresh, which expands
 * the panel when work is under way and otherwise rearms the idle timer. Collapse, expand and close
 * share animationVersion, and each of them bumps it. A collapse fade that finishes after a later
 * bump sees a stale version and leaves the window alone.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelneZo;

public partial class OverlayWindow
{
    private App Host => (App)Application.Current;
    private readonly DispatcherTimer idleTimer;
    private readonly DockWindow dock;
    private bool shrinking;
    /// <summary>
    /// A collapse fade acts on completion only if no expand, collapse or close has bumped this
    /// since it started.
    /// </summary>
    private int animationVersion;

    public OverlayWindow()
    {
        InitializeComponent();
        // SourceInitialized fires once the native window handle exists, so the native call runs
        // after that point.
        SourceInitialized += (_, _) => Native.NoActivate(this);
        // Left and Top depend on ActualWidth and ActualHeight, so the panel is re-anchored
        // whenever its size changes.
        SizeChanged += (_, _) => Place();

        dock = new DockWindow();
        dock.ExpandRequested += ExpandPanel;
        idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        idleTimer.Tick += (_, _) =>
        {
            idleTimer.Stop();
            // State is checked again at tick time because it may have changed since the timer was
            // armed.
            if (!Host.Controller.Busy && IsVisible)
                CollapsePanel();
        };

        PreviewMouseDown += (_, _) => ArmIdle();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                ArmIdle();
            else
                idleTimer.Stop();
        };
        // The lambda is kept in a local so the same delegate instance can be removed on close; a
        // new lambda there would not match the subscription.
        Action<double> level = value => Meter.Value = value;
        Closed += (_, _) =>
        {
            idleTimer.Stop();
            dock.Close();
            Host.Controller.Changed -= Refresh;
            Host.Controller.Level -= level;
        };
        Host.Controller.Changed += Refresh;
        Host.Controller.Level += level;
    }

    private void ArmIdle()
    {
        // Stopping before starting restarts the full ten seconds, so each mouse press delays the
        // collapse.
        idleTimer.Stop();
        if (!Host.Controller.Busy && IsVisible && !shrinking)
            idleTimer.Start();
    }

    private void CollapsePanel()
    {
        if (Host.Controller.Busy || shrinking)
            return;
        shrinking = true;
        // Captured so the fade's Completed handler can tell whether it is still the latest
        // animation.
        var version = ++animationVersion;
        var duration = TimeSpan.FromMilliseconds(260);
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.12, duration) { EasingFunction = easing });
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, 0.12, duration) { EasingFunction = easing });
        var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, duration);
        fade.Completed += (_, _) =>
        {
            // After a mid-fade expand, close or new work, the handler returns and leaves shrinking
            // as that step set it.
            if (version != animationVersion || Host.Controller.Busy)
                return;
            Hide();
            // Clearing the held animation values means the panel is at full scale and opacity the
            // next time it is shown.
            ResetAnimation();
            shrinking = false;
            dock.ShowDock();
        };
        PanelRoot.BeginAnimation(OpacityProperty, fade);
    }

    private void ResetAnimation()
    {
        // Passing null removes the animation, so each property falls back to its base value
        // instead of holding the last animated one.
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        PanelRoot.BeginAnimation(OpacityProperty, null);
    }

    private void ExpandPanel()
    {
        // Makes any running collapse fade stale.
        animationVersion++;
        shrinking = false;
        dock.Hide();
        ResetAnimation();
        Show();
        Place();
        var duration = TimeSpan.FromMilliseconds(180);
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        PanelScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.85, 1, duration) { EasingFunction = easing });
        PanelScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.85, 1, duration) { EasingFunction = easing });
        PanelRoot.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, duration));
        ArmIdle();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        // 45% of the work area height, kept between 100 and 320; a height of 1040 gives 468,
        // clamped to 320, and 200 gives 90, raised to 100.
        TranscriptScroll.MaxHeight = Math.Clamp(area.Height * 0.45, 100, 320);
        // Keeps a 22-pixel margin from the right and bottom edges of the work area.
        Left = area.Right - ActualWidth - 22;
        Top = area.Bottom - ActualHeight - 22;
    }

    /// <summary>
    /// Fills the panel with sample text without touching the controller; longText repeats one
    /// passage twelve times to reach the scroll height limit.
    /// </summary>
    public void PreviewStyle(bool longText = false)
    {
        Title = "轻语浮窗样式预览";
        StageLabel.Text = "样式预览 · 未录音";
        Transcript.Text = longText
            ? string.Concat(Enumerable.Repeat("明天下午三点讨论方案，请提前准备材料。我们需要核对尺寸、数量和交付时间。", 12))
            : "另外这两天我会出去一趟。";
        StopButton.Visibility = Visibility.Collapsed;
        CopyButton.Visibility = Visibility.Visible;
        Show();
    }

    private void Refresh()
    {
        var controller = Host.Controller;
        StageLabel.Text = controller.Stage;
        Transcript.Text = controller.LiveText.Length > 0
            ? controller.LiveText
            : controller.Recording ? "开始说话，文字会显示在这里。" : "录音已保留，可从最近听写重新识别。";
        // Queued at Background priority so the scroll runs after the new text has been laid out.
        Dispatcher.BeginInvoke(TranscriptScroll.ScrollToEnd, DispatcherPriority.Background);
        StopButton.Visibility = controller.Recording ? Visibility.Visible : Visibility.Collapsed;
        CopyButton.Visibility = !controller.Busy && controller.LiveText.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        PauseButton.Content = Host.Settings.MouseEnabled ? "暂停鼠标触发" : "恢复鼠标触发";
        if (controller.Busy)
        {
            idleTimer.Stop();
            // Busy work forces the panel back when it is hidden or in the middle of collapsing.
            if (!IsVisible || shrinking)
                ExpandPanel();
        }
        else
        {
            ArmIdle();
        }
        // Zeroed whenever recording is off so the last level does not stay on the meter.
        if (!controller.Recording)
            Meter.Value = 0;
    }

    private async void StopClick(object sender, RoutedEventArgs e) => await Host.Controller.StopAsync();

    private async void CloseClick(object sender, RoutedEventArgs e)
    {
        // Cancels any work in progress, then the version bump makes a pending collapse fade do
        // nothing before both windows are hidden.
        if (Host.Controller.Busy)
            await Host.Controller.CancelAsync();
        animationVersion++;
        shrinking = false;
        idleTimer.Stop();
        Hide();
        dock.Hide();
        ResetAnimation();
    }
    private void CopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Setting the clipboard can throw while another process holds it, so failure is shown
            // in the stage label instead.
            Clipboard.SetText(Host.Controller.LiveText);
            StageLabel.Text = "已复制";
        }
        catch
        {
            StageLabel.Text = "剪贴板暂不可用，请重试";
        }
    }
    private void HistoryClick(object sender, RoutedEventArgs e) { Host.MainWindow.Show(); Host.MainWindow.Activate(); }
    /// <summary>
    /// Refresh runs right away so the pause button label matches the toggled setting.
    /// </summary>
    private void PauseClick(object sender, RoutedEventArgs e) { Host.ToggleMouse(); Refresh(); }
}
