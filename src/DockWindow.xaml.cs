/*
 * Shows a small always-on-top indicator that raises ExpandRequested when its expand control is
 * clicked.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace WelneZo;
/// <summary>Compact, non-activating, always-on-top state indicator.</summary>
public partial class DockWindow : Window
{
    public event Action? ExpandRequested;
    public DockWindow()
    {
        InitializeComponent();
        // Applied in SourceInitialized, the first point where the window has a native handle.
        SourceInitialized += (_, _) => Native.NoActivate(this);
    }
    public void ShowDock()
    {
        var area = SystemParameters.WorkArea;
        // Places the window 22 units in from the bottom-right corner of the work area.
        Left = area.Right - Width - 22; Top = area.Bottom - Height - 22;
        Show(); BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120)));
    }
    private void ExpandClick(object sender, RoutedEventArgs e) => ExpandRequested?.Invoke();
}
