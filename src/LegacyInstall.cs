using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelneZo;

/// Shortcut + folder handling for the pre-Velopack (squirrel) install.
public static class LegacyInstall
{
  public const string ShortcutName = "轻语.lnk";
  public const string BlockMarker = "9999.0.0";

  [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
  private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);

  [DllImport("rstrtmgr.dll")]
  private static extern int RmEndSession(uint pSessionHandle);

  [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
  private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
      uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

  [DllImport("rstrtmgr.dll")]
  private static extern int RmShutdown(uint pSessionHandle, uint lActionFlags, nint fnStatus);

  private struct RM_UNIQUE_PROCESS
  {
    public int dwProcessId;
    public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
  }

  /// The legacy install root.
  public static string DefaultRoot =>
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "Programs", "WelneZo");

  /// True when `path` lives under `root` (case-insensitive, '\' bounded).
  public static bool IsUnder(string path, string root)
  {
    if (string.IsNullOrWhiteSpace(path))
      return false;
    try
    {
      string full = Path.GetFullPath(path);
      // A trailing '\' is forced so that a root of "...\WelneZo" does not match a sibling such as
      // "...\WelneZoX\app.exe".
      string bounded = Path.GetFullPath(root).TrimEnd('\\') + '\\';
      return full.StartsWith(bounded, StringComparison.OrdinalIgnoreCase);
    }
    catch
    {
      return false;
    }
  }

  /// WelneZo processes still running from outside `excludeRoot`,
  /// in this session only, identified by the version resource.
  public static List<Process> FindRunning(string? excludeRoot, string originalFilename = "WelneZo.dll")
  {
    var found = new List<Process>();
    // Compared against each candidate's SessionId to keep the search to the current user's
    // session.
    int session = Process.GetCurrentProcess().SessionId;
    foreach (Process p in Process.GetProcesses())
    {
      try
      {
        // Skips this process and those in other logon sessions.
        if (p.Id == Environment.ProcessId || p.SessionId != session)
          continue;
        string? path = p.MainModule?.FileName;
        if (path is not null && (excludeRoot is null || !IsUnder(path, excludeRoot)) &&
            string.Equals(FileVersionInfo.GetVersionInfo(path).OriginalFilename,
                originalFilename, StringComparison.OrdinalIgnoreCase))
        {
          found.Add(p);
          // Matched processes stay undisposed for the caller; every other Process is disposed
          // below.
          continue;
        }
      }
      catch
      {
        // MainModule needs elevation for protected processes; not ours then
      }
      p.Dispose();
    }
    return found;
  }

  /// Ask the legacy instance to close and wait. True when it is gone.
  public static bool CloseRunning(string? excludeRoot, TimeSpan wait, Action<string> log,
      string originalFilename = "WelneZo.dll")
  {
    List<Process> victims = FindRunning(excludeRoot, originalFilename);
    if (victims.Count == 0)
      return true;

    try
    {
      // A path that can no longer be read is dropped, and paths differing only in case collapse to
      // one entry.
      string[] paths = victims.Select(p =>
      {
        try { return p.MainModule!.FileName!; } catch { return null; }
      })
          .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      log("legacy running: " + string.Join(", ", victims.Select(p => $"{p.Id}:{p.ProcessName}")) +
          "; asking it to close");

      const int RmRebootReasonNone = 0;
      if (RmStartSession(out uint sessionHandle, RmRebootReasonNone,
          System.Guid.NewGuid().ToString("N")) != 0)
      {
        log("legacy close: RmStartSession failed");
        return false;
      }
      try
      {
        // Restart Manager is given the executable paths, not the process ids, so it asks every
        // holder of those files to close. The shutdown runs only if registration returned 0.
        int rc = RmRegisterResources(sessionHandle, (uint)paths.Length, paths, 0, null, 0, null);
        if (rc == 0)
          rc = RmShutdown(sessionHandle, 0, nint.Zero);
        log($"legacy close: RmShutdown rc={rc}");
      }
      finally
      {
        // The session is always ended, even when registration or shutdown failed, and before the
        // wait begins.
        _ = RmEndSession(sessionHandle);
      }

      // One deadline is shared by all processes, so the total wait stays near `wait` however many
      // there are, rather than `wait` per process.
      DateTime deadline = DateTime.UtcNow + wait;
      foreach (Process p in victims)
      {
        TimeSpan left = deadline - DateTime.UtcNow;
        if (left > TimeSpan.Zero)
          p.WaitForExit(left);
      }
      // A process whose state can no longer be read counts as exited.
      bool exited = victims.All(p => { try { return p.HasExited; } catch { return true; } });
      log("legacy close: " + (exited ? "closed" : "still running"));
      return exited;
    }
    catch (Exception ex)
    {
      log("legacy close failed: " + ex.GetType().Name);
      return false;
    }
    finally
    {
      // FindRunning hands ownership of the matched Process objects to this method, so they are
      // disposed here on every exit path.
      foreach (Process p in victims)
        p.Dispose();
    }
  }

  /// What the migration did, for the log.
  public sealed record Result(
    int ShortcutsRemoved,
    int ShortcutsRetargeted,
    int DirectoriesRemoved,
    bool MarkerWritten);

  /// Shortcuts store their target as text in the `.lnk`, so the comparison
  /// is string based; version folders are matched by name.
  public static Result Migrate(string root, string desktop, string programs,
      string newTarget, Action<string> log, string? keepRunningExe = null)
  {
    int removed = 0;
    int retargeted = 0;
    int dirs = 0;

    bool wroteMarker = false;

    // With no legacy root nothing is touched and all counts are zero.
    if (!Directory.Exists(root))
      return new(0, 0, 0, false);

    RunSta(() =>
    {
      dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
      try
      {
        // The old Start menu folder shortcut goes when it points into the
        // legacy root, and its folder with it once empty.
        string folderShortcut = Path.Combine(programs, "轻语", ShortcutName);
        if (File.Exists(folderShortcut) && IsUnder(TargetOf(shell, folderShortcut), root))
        {
          File.Delete(folderShortcut);
          removed++;
          string dir = Path.GetDirectoryName(folderShortcut)!;
          // The folder is removed only when deleting the shortcut left it empty.
          if (!Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
        }

        // Desktop and Start menu shortcuts into the legacy root are repointed
        // at the new build when it is present, otherwise removed. Shortcuts
        // to anything else are never touched.
        foreach (string link in new[] { Path.Combine(desktop, ShortcutName),
                                        Path.Combine(programs, ShortcutName) })
        {
          if (File.Exists(link) && IsUnder(TargetOf(shell, link), root))
          {
            // Retargeting needs the new executable to exist on disk; otherwise the shortcut is
            // deleted instead.
            if (newTarget is not null && File.Exists(newTarget))
            {
              Retarget(shell, link, newTarget);
              retargeted++;
            }
            else
            {
              File.Delete(link);
              removed++;
            }
          }
        }
      }
      finally
      {
        Marshal.FinalReleaseComObject(shell);
      }
    });

    try
    {
      // Written after the shortcuts are handled and before the folders are deleted. A failure is
      // logged and `MarkerWritten` reports false.
      File.WriteAllText(Path.Combine(root, "current-version.txt"), BlockMarker);
      wroteMarker = true;
    }
    catch (Exception ex)
    {
      log("legacy marker failed: " + ex.GetType().Name);
    }

    // Version folders go last; the folder of the running exe is kept, and a
    // folder that cannot be deleted is logged and skipped.
    foreach (string dir in Directory.EnumerateDirectories(root))
    {
      // Only folders whose names parse as a version, such as "1.2.3", are candidates.
      if (!Version.TryParse(Path.GetFileName(dir), out _))
        continue;
      // The folder holding `keepRunningExe` is kept even when it would qualify.
      if (keepRunningExe is not null && IsUnder(keepRunningExe, dir))
        continue;
      // A folder is deleted only when it is empty or holds nothing but WelneZo.exe and .tmp files;
      // any subfolder or other file keeps it. ToList takes the listing once before the check.
      bool holdsLive = Directory.EnumerateFileSystemEntries(dir).ToList()
          .Any(f => Directory.Exists(f) ||
                    (!Path.GetFileName(f).Equals("WelneZo.exe", StringComparison.OrdinalIgnoreCase) &&
                     !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)));
      if (holdsLive)
        continue;
      try
      {
        Directory.Delete(dir, recursive: true);
        dirs++;
      }
      catch (Exception ex)
      {
        log($"legacy dir {Path.GetFileName(dir)} kept ({ex.GetType().Name})");
      }
    }

    log($"legacy migrate: shortcuts removed={removed} retargeted={retargeted} dirs removed={dirs} marker={wroteMarker}");
    return new(removed, retargeted, dirs, wroteMarker);
  }

  /// Points the desktop and Start menu shortcuts at `target`, creating them
  /// (and their folders) where missing.
  public static void RepairVelopackShortcuts(string target, string desktop, string programs)
  {
    RunSta(() =>
    {
      dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
      try
      {
        foreach (string dir in new[] { desktop, programs })
        {
          Directory.CreateDirectory(dir);
          Retarget(shell, Path.Combine(dir, ShortcutName), target);
        }
      }
      finally
      {
        Marshal.FinalReleaseComObject(shell);
      }
    });
  }

  /// The target path stored in a shortcut.
  public static string TargetOf(dynamic shell, string link)
  {
    dynamic sc = shell.CreateShortcut(link);
    try
    {
      return (string)sc.TargetPath;
    }
    finally
    {
      Marshal.FinalReleaseComObject(sc);
    }
  }

  private static void Retarget(dynamic shell, string link, string target)
  {
    dynamic sc = shell.CreateShortcut(link);
    try
    {
      sc.TargetPath = target;
      sc.WorkingDirectory = Path.GetDirectoryName(target);
      // Icon index 0 of the target executable.
      sc.IconLocation = target + ",0";
      sc.Description = "轻语 · 中文语音输入";
      sc.Save();
    }
    finally
    {
      Marshal.FinalReleaseComObject(sc);
    }
  }

  /// <summary>
  /// Runs `action` on a dedicated STA thread because the WScript.Shell COM object is created and
  /// used there. The caller blocks until it finishes.
  /// </summary>
  private static void RunSta(Action action)
  {
    Exception? error = null;
    var thread = new Thread(() =>
    {
      try
      {
        action();
      }
      catch (Exception ex)
      {
        error = ex;
      }
    })
    {
      // A background thread does not keep the process alive if it is shutting down.
      IsBackground = true
    };
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
    thread.Join();
    // An exception from `action` is rethrown on the calling thread, with the stack restarted at
    // this point.
    if (error is not null)
      throw error;
  }
}
