using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace WelneZo;

/// <summary>
/// Keeps the recognizer's socket open so the first utterance doesn't pay for a fresh handshake.
/// Everything here is best-effort: a failed prewarm or a lost network just leaves the slow path.
/// </summary>
public static class GukoWarmup
{
    /// <summary>
    /// Set once by Apply via Interlocked.Exchange, so the network, power and focus handlers are
    /// attached only once however often settings are re-applied.
    /// </summary>
    private static int hooked;

    public static void Apply(Settings s)
    {
        if (!s.GukoEnabled)
        {
            GukoConnectionPool.Shared.Stop();
            return;
        }

        // Invalid key or endpoint surfaces as InvalidOperationException; the pool is stopped
        // rather than left holding a socket for stale settings.
        GukoOptions options;
        try
        {
            options = GukoOptions.From(s);
            GukoRealtimeRecognizer.ValidateKey(options.Key);
            GukoConnectionPool.Shared.Prewarm(
                GukoRealtimeRecognizer.ValidateEndpoint(options.Endpoint), options.Key);
        }
        catch (InvalidOperationException)
        {
            GukoConnectionPool.Shared.Stop();
            return;
        }

        // Reached only with valid settings, so a disabled or misconfigured first call never
        // installs the handlers; a later valid call still can.
        if (Interlocked.Exchange(ref hooked, 1) == 1) return;

        NetworkChange.NetworkAddressChanged += (_, _) =>
            GukoConnectionPool.Shared.Refresh("network changed");
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume) GukoConnectionPool.Shared.Refresh("resume");
        };
        FocusHook.Start(GukoConnectionPool.Shared.Touch);
    }

    /// <summary>
    /// WinEventHook on EVENT_OBJECT_FOCUS: the cheap way to know "the user is about to talk"
    /// without owning an input hook or polling. The callback is throttled and swallows
    /// everything: a thrown exception here would tear down the WinEvent pump.
    /// </summary>
    private static class FocusHook
    {
        private const uint EventObjectFocus = 0x8005;
        private const uint OutOfContext = 0x0000;
        /// <summary>
        /// Skipping our own process keeps focus moves inside this app from counting as prewarm
        /// triggers.
        /// </summary>
        private const uint SkipOwnProcess = 0x0002;

        private static WinEventProc? proc; // rooted, or the delegate is GC'd while Windows holds it
        private static IntPtr handle;
        private static long last;

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module,
            WinEventProc proc, uint process, uint thread, uint flags);

        public static void Start(Action onFocus)
        {
            // Start is a no-op once a hook handle exists; if SetWinEventHook fails, handle stays
            // zero and a later call retries.
            if (handle != IntPtr.Zero) return;
            proc = (_, _, _, _, _, _, _) =>
            {
                // Throttle window is 3000 ms: a focus change at 10,000 then 12,500 fires once; the
                // next fires at 13,000 or later.
                var now = Environment.TickCount64;
                if (now - Interlocked.Read(ref last) < 3000) return;
                Interlocked.Exchange(ref last, now);
                try { onFocus(); }
                catch { }
            };
            try
            {
                handle = SetWinEventHook(EventObjectFocus, EventObjectFocus, IntPtr.Zero, proc,
                    0, 0, OutOfContext | SkipOwnProcess);
            }
            catch { }
        }

        private delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);
    }
}
