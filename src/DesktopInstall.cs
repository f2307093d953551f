/*
 * Copies the running executable into a per-user, version-named folder and points desktop and Start
 * menu shortcuts at it. EnsureAsync gathers the process path, the three-part entry assembly
 * version and the standard user folders, then hands them to InstallAsync. InstallAsync does all
 * file and COM work on its own STA thread and reports through the returned task. A
 * current-version.txt file under the root is read first, to decide which version the shortcuts
 * target and whether anything needs doing, and is written only after every shortcut has been
 * saved.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;

namespace WelneZo;
/// <summary>Installs a user-level copy of the EXE and creates desktop and Start menu shortcuts.</summary>
public static class DesktopInstall
{
    public static Task<string> EnsureAsync(bool repair = false)
    {
        var source = Environment.ProcessPath ?? throw new IOException("无法找到当前程序。");
        // Continues only when the entry assembly's Location is empty, which is how a single-file
        // bundled EXE reports it.
        if (Assembly.GetEntryAssembly()?.Location.Length != 0)
            throw new IOException("请使用网站下载的完整 EXE 创建快捷方式。");
        var version = Assembly.GetEntryAssembly()!.GetName().Version!.ToString(3);
        return InstallAsync(source, version,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WelneZo"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), repair);
    }
    public static Task<string> InstallAsync(string source, string version, string root, string desktop, string programs, bool repair = false)
    {
        // RunContinuationsAsynchronously keeps awaiting code from resuming on the installer
        // thread.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => {
            dynamic? shell = null;
            try {
                var current = Version.Parse(version);
                var pointer = Path.Combine(root, "current-version.txt");
                // A newer recorded version wins: running 1.2.0 with the file saying 1.3.0
                // retargets everything to root\1.3.0\WelneZo.exe.
                if (File.Exists(pointer) && Version.TryParse(File.ReadAllText(pointer).Trim(), out var pointed)
                    && pointed > current) version = pointed.ToString(3);
                var exe = Path.Combine(root, version, "WelneZo.exe");
                // Nothing to do when the recorded version, the exe and a non-repair call all
                // agree; repair skips this and rewrites the shortcuts.
                if (File.Exists(pointer) && File.ReadAllText(pointer).Trim() == version && File.Exists(exe) && !repair) { done.TrySetResult(exe); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
                if (!File.Exists(exe)) {
                    // Only the running version can be copied from source, so a missing newer exe
                    // cannot be rebuilt here.
                    if (Version.Parse(version) != current) throw new IOException("已安装的新版文件丢失，请重新下载新版。");
                    var temp = exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        File.Copy(source, temp);
                        using (var a = File.OpenRead(source)) using (var b = File.OpenRead(temp))
                            if (!SHA256.HashData(a).SequenceEqual(SHA256.HashData(b))) throw new IOException("程序复制校验失败。");
                        // The exe appears under its final name only after the hashes match; the
                        // finally removes the temp file whenever the move did not happen.
                        File.Move(temp, exe);
                    } finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows 快捷方式组件不可用。"));
                foreach (var folder in new[] { desktop, Path.Combine(programs, "轻语") }) {
                    Directory.CreateDirectory(folder);
                    dynamic link = shell.CreateShortcut(Path.Combine(folder, "轻语.lnk"));
                    try {
                        link.TargetPath = exe;
                        link.WorkingDirectory = Path.GetDirectoryName(exe);
                        link.Description = "轻语 · 中文语音输入";
                        link.IconLocation = exe + ",0";
                        link.Save();
                    } finally { Marshal.FinalReleaseComObject(link); }
                }
                // Written last, so any earlier failure leaves the previous version record in place
                // for the next attempt.
                File.WriteAllText(pointer, version);
                done.TrySetResult(exe);
            } catch (Exception ex) { done.TrySetException(ex); }
            finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
        }) { IsBackground = true, Name = "WelneZo.DesktopInstall" };
        // The WScript.Shell COM object is created and released on this STA thread.
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); return done.Task;
    }
}
