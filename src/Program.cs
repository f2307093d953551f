/*
 * Runs Velopack startup handling without auto-applying updates, then builds and runs the App.
 */
using Velopack;

namespace WelneZo;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
