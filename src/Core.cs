/*
 * Stores settings and dictation sessions as JSON under a per-user data folder, with the key and
 * token fields encrypted for the current Windows user. Global low-level mouse and keyboard hooks
 * turn a long left-button press, or a right Alt press, into dictation events, and raise those
 * events on the WPF dispatcher. Before recording starts, UI Automation finds an enabled, writable
 * edit or document element under the cursor or at the focus. It also remembers that element's
 * selection. Before text is inserted, the code confirms the same element still has focus and the
 * selection is unchanged. Text is then typed as synthetic Unicode key presses.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Velopack;
using Velopack.Sources;

namespace WelneZo;

/// <summary>
/// User preferences that Store round-trips through settings.json. A property missing from the file
/// keeps the default written here. The key and token fields hold plain text in memory and encrypted
/// text only on disk.
/// </summary>
public sealed class Settings
{
    public string Appearance { get; set; } = "dark";
    public bool MouseEnabled { get; set; } = true;
    public bool AltEnabled { get; set; } = true;
    /// <summary>
    /// LoadSettings clamps this to 500–1500 ms. A stored 200 becomes 500, and a stored 3000 becomes
    /// 1500.
    /// </summary>
    public int HoldMilliseconds { get; set; } = 500;
    public int Microphone { get; set; } = -1;
    public string Provider { get; set; } = "platform";
    public string PlatformToken { get; set; } = "";
    public string PlatformUser { get; set; } = "";
    public string PlatformEndpoint { get; set; } = "https://voice-platform.example";
    public string VolcKey { get; set; } = "";
    public string VolcResource { get; set; } = "volc.seedasr.sauc.duration";
    public string AliKey { get; set; } = "";
    public string AliEndpoint { get; set; } = "wss://dashscope.aliyuncs.com/api-ws/v1/inference";
    public string AliModel { get; set; } = "fun-asr-realtime";
    public bool PolishEnabled { get; set; } = true;
    public string LlmEndpoint { get; set; } = "https://api.deepseek.com/chat/completions";
    public string LlmModel { get; set; } = "";
    public string LlmKey { get; set; } = "";
    public bool AutoInsert { get; set; } = true;
    /// <summary>
    /// Entries are separated by ',', ';', newline or '，'. Native.IsExcluded compares them with
    /// process names, ignoring case and any extension.
    /// </summary>
    public string ExcludedApps { get; set; } = "Photoshop";
    public string UpdateChannel { get; set; } = "stable";
    public bool LocalFallback { get; set; } = true;
    public int DefaultsRevision { get; set; }
    public bool GukoEnabled { get; set; }
    public string GukoKey { get; set; } = "";
    public string GukoEndpoint { get; set; } = GukoDefaults.Endpoint;
    public string GukoModel { get; set; } = GukoDefaults.Model;
    public string GukoVocabulary { get; set; } = "";
    public bool GukoDisfluencyRemoval { get; set; }
    public bool GukoRemoveCjkSpaces { get; set; } = true;
    public string GukoAccountEndpoint { get; set; } = GukoDefaults.AccountSummary;
    public int GukoEndpointRevision { get; set; }
}

/// <summary>
/// One dictation session, persisted by Store.Save as sessions/&lt;Id&gt;.json. The "N" format makes
/// Id 32 hex digits with no hyphens.
/// </summary>
public sealed class SessionRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime Started { get; set; } = DateTime.Now;
    public double Seconds { get; set; }
    public string AudioPath { get; set; } = "";
    public string RawText { get; set; } = "";
    public string FinalText { get; set; } = "";
    public string Status { get; set; } = "录音中";
    public string Provider { get; set; } = "";
    public string DisplayTime => Started.ToString("MM月dd日 HH:mm");
    /// <summary>
    /// Shows FinalText, then RawText, then a placeholder. Whitespace-only text counts as missing.
    /// </summary>
    public string DisplayText => !string.IsNullOrWhiteSpace(FinalText) ? FinalText : !string.IsNullOrWhiteSpace(RawText) ? RawText : "还没有识别文字 · 录音可重新识别";
}

/// <summary>
/// Disk persistence for Settings and SessionRecord. All writes go through AtomicWrite.
/// </summary>
public static class Store
{
    /// <summary>
    /// Used only for writing. Reads use the default serializer options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// WELNEZO_DATA_DIR overrides the data folder. A relative value is resolved against the current
    /// directory.
    /// </summary>
    public static string Root { get; } = Environment.GetEnvironmentVariable("WELNEZO_DATA_DIR") is { Length: > 0 } overridden ? Path.GetFullPath(overridden) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelneZo");
    public static string Sessions => Path.Combine(Root, "sessions");
    /// <summary>
    /// Must run before Save or LoadSessions, because enumerating or writing into a missing sessions
    /// folder throws. CreateDirectory also creates Root as the parent.
    /// </summary>
    public static void Initialize()
    {
        Directory.CreateDirectory(Sessions);
    }
    /// <summary>
    /// A missing file, or one containing JSON null, yields defaults. Malformed JSON, or a secret
    /// encrypted by another Windows user, makes this throw instead.
    /// </summary>
    public static Settings LoadSettings()
    {
        var path = Path.Combine(Root, "settings.json");
        if (!File.Exists(path)) return new();
        var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new();
        s.VolcKey = Unprotect(s.VolcKey);
        s.AliKey = Unprotect(s.AliKey);
        s.LlmKey = Unprotect(s.LlmKey);
        s.PlatformToken = Unprotect(s.PlatformToken);
        s.GukoKey = Unprotect(s.GukoKey);
        s.HoldMilliseconds = Math.Clamp(s.HoldMilliseconds, 500, 1500);
        return s;
    }
    /// <summary>
    /// Serializing and then deserializing makes a detached copy. Encrypting the copy's secrets
    /// therefore leaves the caller's in-memory object in plain text.
    /// </summary>
    public static void SaveSettings(Settings settings)
    {
        var copy = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(settings))!;
        copy.VolcKey = Protect(copy.VolcKey);
        copy.AliKey = Protect(copy.AliKey);
        copy.LlmKey = Protect(copy.LlmKey);
        copy.PlatformToken = Protect(copy.PlatformToken);
        copy.GukoKey = Protect(copy.GukoKey);
        AtomicWrite(Path.Combine(Root, "settings.json"), JsonSerializer.Serialize(copy, JsonOptions));
    }
    /// <summary>
    /// Writing the same Id again overwrites that session's file.
    /// </summary>
    public static void Save(SessionRecord record) => AtomicWrite(Path.Combine(Sessions, record.Id + ".json"), JsonSerializer.Serialize(record, JsonOptions));
    /// <summary>
    /// Files that fail to read or parse are skipped rather than failing the whole list. Results are
    /// ordered newest Started first.
    /// </summary>
    public static List<SessionRecord> LoadSessions() => Directory.EnumerateFiles(Sessions, "*.json").Select(path => { try { return JsonSerializer.Deserialize<SessionRecord>(File.ReadAllText(path)); } catch { return null; } }).OfType<SessionRecord>().OrderByDescending(r => r.Started).ToList();
    /// <summary>
    /// The text goes to a sibling .tmp file first and is then moved over the target with overwrite.
    /// Readers therefore see either the old complete file or the new one, never a partial write.
    /// </summary>
    public static void AtomicWrite(string path, string text) { File.WriteAllText(path + ".tmp", text, Encoding.UTF8); File.Move(path + ".tmp", path, true); }
    /// <summary>
    /// DPAPI in CurrentUser scope, stored as Base64. An empty or null value is stored as "" so that
    /// unset keys stay blank.
    /// </summary>
    private static string Protect(string value) => string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    /// <summary>
    /// Inverse of Protect. Invalid Base64 or data from another user throws, which propagates out of
    /// LoadSettings.
    /// </summary>
    private static string Unprotect(string value) => string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
}

/// <summary>
/// Thread-safe collector for recognition results. A provider can either replace the whole text or
/// supply sentences keyed by id.
/// </summary>
public sealed class TranscriptBuffer
{
    private readonly object gate = new();
    private readonly SortedDictionary<long, string> sentences = [];
    private string whole = "";
    /// <summary>
    /// Any non-blank Replace wins over the sentences. Otherwise sentences are joined in ascending
    /// id order with no separator. For example, Sentence(2,"b") then Sentence(1,"a") gives "ab".
    /// </summary>
    public string Text { get { lock (gate) return whole.Length > 0 ? whole : string.Concat(sentences.Values); } }
    /// <summary>
    /// Blank updates are ignored, so a late empty result cannot erase text already received.
    /// </summary>
    public void Replace(string text) { lock (gate) if (!string.IsNullOrWhiteSpace(text)) whole = text; }
    /// <summary>
    /// A repeated id overwrites the earlier text for that sentence.
    /// </summary>
    public void Sentence(long id, string text) { lock (gate) if (!string.IsNullOrWhiteSpace(text)) sentences[id] = text; }
}
/// <summary>
/// Win32 imports and the structs they marshal, plus small helpers built on them.
/// </summary>
public static class Native
{
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string className, string? title);
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(nint hwnd, StringBuilder name, int count);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll", SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    public delegate nint HookProc(int code, nint wParam, nint lParam);
    /// <summary>
    /// Uses the taskbar window's DPI, then the system DPI, to ask for the small-icon metrics at
    /// that DPI. It falls back to the WinForms small icon size when the DPI functions are not
    /// exported or return zero.
    /// </summary>
    public static System.Drawing.Size TrayIconSize()
    {
        try
        {
            var tray = FindWindow("Shell_TrayWnd", null);
            var dpi = tray != 0 ? GetDpiForWindow(tray) : 0;
            if (dpi == 0) dpi = GetDpiForSystem();
            if (dpi > 0)
            {
                const int smallIconWidth = 49, smallIconHeight = 50;
                var width = GetSystemMetricsForDpi(smallIconWidth, dpi);
                var height = GetSystemMetricsForDpi(smallIconHeight, dpi);
                if (width > 0 && height > 0) return new System.Drawing.Size(width, height);
            }
        }
        catch (EntryPointNotFoundException) { }
        return System.Windows.Forms.SystemInformation.SmallIconSize;
    }
    /// <summary>
    /// Bit 0x8000 of GetAsyncKeyState is set while the key is physically down.
    /// </summary>
    public static bool IsDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
    /// <summary>
    /// Must be called after the window handle exists. -20 is the extended style index. The added
    /// 0x08000000 and 0x80 bits are WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW. Answering message 0x21
    /// (WM_MOUSEACTIVATE) with 3 (MA_NOACTIVATE) lets clicks on the window leave focus in the other
    /// application.
    /// </summary>
    public static void NoActivate(Window window)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        SetWindowLongPtr(handle, -20, GetWindowLongPtr(handle, -20) | 0x08000000 | 0x00000080);
        System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook((nint h, int m, nint w, nint l, ref bool handled) => { if (m == 0x21) { handled = true; return 3; } return 0; });
    }
    /// <summary>
    /// Returns the process name without ".exe", or "" if the process cannot be resolved.
    /// </summary>
    public static string AppName(nint hwnd) { try { GetWindowThreadProcessId(hwnd, out var pid); return Process.GetProcessById((int)pid).ProcessName; } catch { return ""; } }
    /// <summary>
    /// Each entry loses any extension before the comparison, so "Photoshop.exe" in settings matches
    /// the process name "Photoshop".
    /// </summary>
    public static bool IsExcluded(string app, string exclusions) => exclusions.Split([',', ';', '\n', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(s => string.Equals(Path.GetFileNameWithoutExtension(s), app, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Each UTF-16 code unit becomes a key-down and a key-up with KEYEVENTF_UNICODE (0x4), and the
    /// up also carries KEYEVENTF_KEYUP (0x2). "hi" thus sends 4 inputs, and a surrogate pair sends
    /// its two units separately.
    /// </summary>
    public static void TypeUnicode(string text)
    {
        var inputs = text.SelectMany(c => new[]
        {
            new INPUT { Type = 1, Data = new InputUnion { Keyboard = new KEYBDINPUT { Scan = c, Flags = 0x0004 } } },
            new INPUT { Type = 1, Data = new InputUnion { Keyboard = new KEYBDINPUT { Scan = c, Flags = 0x0004 | 0x0002 } } },
        }).ToArray();
        // SendInput reports how many events it accepted. Fewer than requested means input was
        // blocked, as the message notes for a higher-privilege target.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
            throw new InvalidOperationException("文字输入未完成，已保留结果，请复制；目标程序权限可能更高。");
    }
    /// <summary>
    /// Mouse and keyboard data overlap at offset 0, as in the native union. This makes
    /// Marshal.SizeOf&lt;INPUT&gt; the size SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] public struct InputUnion { [FieldOffset(0)] public MOUSEINPUT Mouse; [FieldOffset(0)] public KEYBDINPUT Keyboard; }
    [StructLayout(LayoutKind.Sequential)] public struct INPUT { public uint Type; public InputUnion Data; }
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)] public struct MOUSEINPUT { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)] public struct KEYBDINPUT { public ushort Key; public ushort Scan; public uint Flags; public uint Time; public nuint Extra; }
    /// <summary>
    /// MouseData and KeyData mirror the low-level hook structures read from lParam in InputHooks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] public struct MouseData { public POINT Point; public uint Mouse; public uint Flags; public uint Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)] public struct KeyData { public uint Key; public uint Scan; public uint Flags; public uint Time; public nuint Extra; }
}

/// <summary>
/// An editable UI Automation element in the foreground window, captured when dictation starts. It
/// is re-checked before text is inserted.
/// </summary>
public sealed class InputTarget
{
    /// <summary>
    /// Cloned ranges, so later comparisons use the selection as it was when remembered, not live
    /// ranges.
    /// </summary>
    private System.Windows.Automation.Text.TextPatternRange[]? selection;
    private bool selectionReady, lockSelection;
    private string? documentSnapshot;
    public nint Window { get; init; }
    public AutomationElement Element { get; init; } = null!;
    /// <summary>
    /// Finds a target and checks it is focused now. It then records its selection, with
    /// lockSelection deciding whether the document text is also snapshotted. The work runs through
    /// InputProbe.Shared with a 700 ms limit and null as the fallback result. It returns null
    /// whenever any of these steps fails.
    /// </summary>
    public static Task<InputTarget?> PrepareAsync(Native.POINT? point, Settings settings, CancellationToken token = default, bool lockSelection = false) => InputProbe.Shared.RunAsync(() =>
    {
        var target = Find(point, settings);
        if (target is null || !target.StillFocused()) return null;
        target.lockSelection = lockSelection;
        target.RememberSelection();
        return target.selectionReady ? target : null;
    }, null, TimeSpan.FromMilliseconds(700), token);
    /// <summary>
    /// Starts at the element under the point, or at the focused element, and walks up through at
    /// most five elements. It returns the first enabled, writable Edit or Document element. A
    /// password field, or this app's own UI other than the DemoInput box, ends the search with
    /// null.
    /// </summary>
    public static InputTarget? Find(Native.POINT? point, Settings settings)
    {
        try
        {
            var hwnd = Native.GetForegroundWindow();
            var app = Native.AppName(hwnd);
            if (Native.IsExcluded(app, settings.ExcludedApps)) return null;
            var element = point is { } p ? AutomationElement.FromPoint(new System.Windows.Point(p.X, p.Y)) : AutomationElement.FocusedElement;
            for (var depth = 0; element != null && depth < 5; depth++, element = TreeWalker.ControlViewWalker.GetParent(element))
            {
                var current = element.Current;
                if (current.IsPassword) return null;
                if (!current.IsEnabled) continue;
                if (current.ProcessId == Environment.ProcessId && current.AutomationId != "DemoInput") return null;
                if (current.ControlType != ControlType.Edit && current.ControlType != ControlType.Document) continue;
                if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern) && ((ValuePattern)valuePattern).Current.IsReadOnly) continue;
                if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textPattern) && ((TextPattern)textPattern).DocumentRange.GetAttributeValue(TextPattern.IsReadOnlyAttribute) is true) continue;
                return new() { Window = hwnd, Element = element, Identity = element.GetRuntimeId(), App = app };
            }
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or COMException) { }
        return null;
    }
    /// <summary>
    /// Elements without TextPattern still count as ready, but with no selection. For them,
    /// StillFocused checks only focus.
    /// </summary>
    public void RememberSelection()
    {
        try
        {
            if (Element.TryGetCurrentPattern(TextPattern.Pattern, out var value))
            {
                selection = ((TextPattern)value).GetSelection().Select(r => r.Clone()).ToArray();
                if (lockSelection)
                {
                    // Asking for 100001 characters detects documents longer than 100000. Those get
                    // no snapshot, so selection restore is disabled for them.
                    var snapshot = ((TextPattern)value).DocumentRange.GetText(100001);
                    documentSnapshot = snapshot.Length <= 100_000 ? snapshot : null;
                }
            }
            selectionReady = true;
        }
        catch
        {
            selection = null;
            selectionReady = false;
        }
    }
    /// <summary>
    /// Always false when RememberSelection failed. Cancellation of the token also vetoes a
    /// selection restore inside StillFocused.
    /// </summary>
    public Task<bool> ValidateAsync(CancellationToken token = default, Func<bool>? canRestore = null) => InputProbe.Shared.RunAsync(() => selectionReady && StillFocused(() => !token.IsCancellationRequested && (canRestore?.Invoke() ?? true)), false, TimeSpan.FromMilliseconds(700), token);
    /// <summary>
    /// Requires the same foreground window, and the remembered runtime id on the focused element or
    /// one of its first five ancestors. If a selection was remembered, it must have the same number
    /// of ranges with identical endpoints. Any exception counts as not focused.
    /// </summary>
    public bool StillFocused(Func<bool>? canRestore = null)
    {
        try
        {
            if (Native.GetForegroundWindow() != Window) return false;
            var focused = AutomationElement.FocusedElement;
            var match = false;
            for (var depth = 0; focused != null && depth < 6; depth++)
            {
                if (focused.GetRuntimeId().AsSpan().SequenceEqual(Identity)) { match = true; break; }
                focused = TreeWalker.ControlViewWalker.GetParent(focused);
            }
            if (!match) return false;
            if (selection is not null && Element.TryGetCurrentPattern(TextPattern.Pattern, out var value))
            {
                var current = ((TextPattern)value).GetSelection();
                if (current.Length != selection.Length) return false;
                var changed = false;
                for (var i = 0; i < current.Length; i++)
                    if (current[i].CompareEndpoints(TextPatternRangeEndpoint.Start, selection[i], TextPatternRangeEndpoint.Start) != 0
                        || current[i].CompareEndpoints(TextPatternRangeEndpoint.End, selection[i], TextPatternRangeEndpoint.End) != 0)
                        changed = true;
                // A moved selection is put back only for a locked target with one range whose
                // document text still equals the snapshot. The foreground and canRestore are
                // re-checked just before Select, and the result is verified afterwards.
                if (changed)
                {
                    if (!lockSelection || selection.Length != 1 || documentSnapshot is null
                        || ((TextPattern)value).DocumentRange.GetText(100001) != documentSnapshot)
                        return false;
                    if (Native.GetForegroundWindow() != Window || canRestore?.Invoke() is false) return false;
                    selection[0].Select();
                    var restored = ((TextPattern)value).GetSelection();
                    if (restored.Length != 1
                        || restored[0].CompareEndpoints(TextPatternRangeEndpoint.Start, selection[0], TextPatternRangeEndpoint.Start) != 0
                        || restored[0].CompareEndpoints(TextPatternRangeEndpoint.End, selection[0], TextPatternRangeEndpoint.End) != 0)
                        return false;
                }
            }
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// The element's UI Automation runtime id, compared by StillFocused to recognize the same
    /// element later.
    /// </summary>
    public int[] Identity { get; init; } = [];
    public string App { get; init; } = "";
}

/// <summary>
/// Low-level mouse (14) and keyboard (13) hooks. The callbacks do only quick checks and queue the
/// real work to the dispatcher, where every event is raised.
/// </summary>
public sealed class InputHooks : IDisposable
{
    private readonly System.Windows.Threading.Dispatcher dispatcher;
    private readonly Func<Settings> settings;
    private readonly Func<bool> busy;
    /// <summary>
    /// The delegates are kept in fields so they are not garbage-collected while Windows still holds
    /// pointers to them.
    /// </summary>
    private readonly Native.HookProc mouseCallback, keyboardCallback;
    private nint mouseHook, keyboardHook;
    private Native.POINT origin;
    /// <summary>
    /// Cancellation source for the pending hold started by the latest button press; it is null when
    /// no hold is pending.
    /// </summary>
    private CancellationTokenSource? candidate;
    private bool leftDown, altDown, heldRecording;
    public event Action<InputTarget>? HoldStarted;
    public event Action? HoldReleased, AltPressed, EscapePressed, DestinationActivity;
    public InputHooks(System.Windows.Threading.Dispatcher dispatcher, Func<Settings> settings, Func<bool> busy)
    {
        this.dispatcher = dispatcher; this.settings = settings; this.busy = busy;
        mouseCallback = Mouse; keyboardCallback = Keyboard;
        mouseHook = Native.SetWindowsHookEx(14, mouseCallback, Native.GetModuleHandle(null), 0); keyboardHook = Native.SetWindowsHookEx(13, keyboardCallback, Native.GetModuleHandle(null), 0);
        // If either hook fails, any hook already installed is removed before the exception is
        // thrown.
        if (mouseHook == 0 || keyboardHook == 0) { Dispose(); throw new InvalidOperationException("无法监听鼠标或快捷键，请重新启动轻语。"); }
    }
    /// <summary>
    /// Events flagged as injected (flag bit 1) are ignored. Every event is passed on to the next
    /// hook, so mouse input is never swallowed.
    /// </summary>
    private nint Mouse(int code, nint w, nint l)
    {
        if (code >= 0)
        {
            var data = Marshal.PtrToStructure<Native.MouseData>(l);
            if ((data.Flags & 1) == 0)
            {
                switch ((int)w)
                {
                    // On a button press while busy, DestinationActivity is raised first. BeginHold
                    // then returns without starting a hold.
                    case 0x0201:
                        leftDown = true;
                        origin = data.Point;
                        Queue(() =>
                        {
                            if (busy()) DestinationActivity?.Invoke();
                            BeginHold(data.Point);
                        });
                        break;
                    case 0x0202:
                        leftDown = false;
                        Queue(EndHold);
                        break;
                    // Moving more than 14 px on either axis cancels a pending hold. A press at
                    // (100,100) moved to (115,100) cancels it, but a move to (114,114) does not.
                    case 0x0200 when leftDown && !heldRecording && candidate is not null && (Math.Abs(data.Point.X - origin.X) > 14 || Math.Abs(data.Point.Y - origin.Y) > 14):
                        Queue(() => { if (!heldRecording) CancelCandidate(); });
                        break;
                }
            }
        }
        return Native.CallNextHookEx(mouseHook, code, w, l);
    }
    private void Queue(Action action) => dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Input);
    /// <summary>
    /// Waits HoldMilliseconds, then requires the button still down both by the hook's flag and by
    /// GetAsyncKeyState(1). It prepares a locked-selection target and rechecks every condition
    /// after that wait, and only then raises HoldStarted.
    /// </summary>
    private async void BeginHold(Native.POINT point)
    {
        CancelCandidate();
        if (!settings().MouseEnabled || busy()) return;
        var source = candidate = new CancellationTokenSource();
        var token = source.Token;
        try
        {
            await Task.Delay(settings().HoldMilliseconds, token);
            if (!leftDown || !Native.IsDown(1)) return;
            var target = await InputTarget.PrepareAsync(point, settings(), token, true);
            if (token.IsCancellationRequested || !leftDown || !Native.IsDown(1) || busy() || target is null || Native.GetForegroundWindow() != target.Window) return;
            heldRecording = true;
            HoldStarted?.Invoke(target);
        }
        catch (OperationCanceledException) { }
        catch (TimeoutException) { }
        finally { if (ReferenceEquals(candidate, source)) candidate = null; source.Dispose(); }
    }
    private void CancelCandidate() => candidate?.Cancel();
    /// <summary>
    /// HoldReleased fires only for a hold that actually raised HoldStarted. A shorter press just
    /// cancels the pending wait.
    /// </summary>
    private void EndHold()
    {
        CancelCandidate();
        if (heldRecording) { heldRecording = false; HoldReleased?.Invoke(); }
    }
    /// <summary>
    /// Injected keys (flag 0x10) are ignored. 0x100/0x104 are key-down messages and 0x101/0x105
    /// key-up, including system keys.
    /// </summary>
    private nint Keyboard(int code, nint w, nint l)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<Native.KeyData>(l);
            if ((key.Flags & 0x10) == 0)
            {
                var down = (int)w is 0x0100 or 0x0104;
                var up = (int)w is 0x0101 or 0x0105;
                if (IsRightAlt(key.Key, key.Flags))
                {
                    // Once right Alt is captured, its repeats and its release are swallowed, so
                    // the foreground application never sees any part of that press.
                    if (up && altDown) { altDown = false; return 1; }
                    if (down && altDown) return 1;
                    if (down && CaptureAlt(settings(), Native.AppName(Native.GetForegroundWindow()), Native.IsDown(0x11)))
                    {
                        altDown = true; Queue(() => AltPressed?.Invoke()); return 1;
                    }
                }
                // While busy, Escape is swallowed and raises EscapePressed on key-down only. Other
                // key-downs raise DestinationActivity but still reach the application.
                if (key.Key == 0x1B && busy()) { if (down) Queue(() => EscapePressed?.Invoke()); return 1; }
                if (down && busy()) Queue(() => DestinationActivity?.Invoke());
            }
        }
        return Native.CallNextHookEx(keyboardHook, code, w, l);
    }
    /// <summary>
    /// 0xA5 is the right Alt virtual key. 0x12 (Alt) counts as right Alt when the extended-key flag
    /// is set.
    /// </summary>
    public static bool IsRightAlt(uint key, uint flags) => key == 0xA5 || (key == 0x12 && (flags & 1) != 0);
    /// <summary>
    /// A held Ctrl leaves the key to the application. This covers AltGr, which Windows delivers as
    /// Ctrl plus right Alt.
    /// </summary>
    public static bool CaptureAlt(Settings settings, string foregroundApp, bool controlDown) =>
        settings.AltEnabled && !controlDown && !Native.IsExcluded(foregroundApp, settings.ExcludedApps);
    /// <summary>
    /// Zeroing the handles makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        CancelCandidate();
        if (mouseHook != 0) Native.UnhookWindowsHookEx(mouseHook);
        if (keyboardHook != 0) Native.UnhookWindowsHookEx(keyboardHook);
        mouseHook = keyboardHook = 0;
    }
}
