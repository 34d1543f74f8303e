using System.Runtime.InteropServices;
using System.Threading;
using Alletra.App.UI.Editor;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppLifecycle;

namespace Alletra.App.Interop;

/// <summary>
/// The graphics device vanished under us (the driver reset) and every handle Alletra holds
/// on it is dead. Nothing comes back without a restart, so recovery is one prompt that
/// saves everything and restarts.
/// </summary>
internal static class GpuReset
{
    /// <summary>DXGI_ERROR_DEVICE_REMOVED / _RESET, D2DERR_RECREATE_TARGET.</summary>
    private static readonly int[] LostHResults =
    [
        unchecked((int)0x887A0005), // DEVICE_REMOVED
        unchecked((int)0x887A0007), // DEVICE_RESET
        unchecked((int)0x8899000C), // RECREATE_TARGET
    ];

    /// <summary>
    /// Matches only on the exception's own HResult; a lost-device code carried by an InnerException
    /// is not recognised here.
    /// </summary>
    public static bool IsDeviceLost(Exception e) => LostHResults.Contains(e.HResult);

    /// <summary>
    /// 0 until the first report, then 1 for the rest of the process; never reset.
    /// </summary>
    private static int handled;

    /// <summary>What the user chose, for the run log. Null means the prompt never ran.</summary>
    public static string? LastDecision { get; private set; }

    /// <summary>True once the user has either accepted or declined a restart this session.</summary>
    public static bool AlreadyOffered => Volatile.Read(ref handled) == 1;

    /// <summary>
    /// Safe from the render thread. The prompt itself is queued onto ``ui``.
    /// </summary>
    public static void Report(DispatcherQueue? ui, Exception e)
    {
        // The exchange lets exactly one caller through even when several threads hit the lost
        // device at once; every later report, including its log entry, is dropped.
        if (Interlocked.Exchange(ref handled, 1) == 1) return;

        CrashLog.Write("graphics device lost", e);
        // With no dispatcher the error is logged but nothing is saved and no prompt is shown,
        // although the flag stays set.
        ui?.TryEnqueue(Handle);
    }

    private static void Handle()
    {
        // Their work first, in case this is the last chance a restart gives them anyway.
        EditorWindow.SaveAll();

        // Under UI tests the modal box would block the run, so the decision is recorded without
        // asking.
        if (UiTest.Active)
        {
            LastDecision = "saved, asked to restart";
            return;
        }

        const int Yes = 6;
        bool yes = MessageBoxW(
            IntPtr.Zero,
            "Windows restarted the graphics driver, so Alletra can't show video until it restarts.\n\n" +
                "Your projects are saved. Restart Alletra now?",
            "Alletra needs to restart",
            0x00000004 | // YES/NO
            0x00000040 | // information
            0x00010000 | // set foreground
            0x00040000) == Yes; // always on top — this has to reach someone looking elsewhere

        // Recorded before the restart attempt, so "restart" is kept even when the restart then
        // fails.
        LastDecision = yes ? "restart" : "later";
        if (!yes) return;

        try
        {
            // On success the call does not return; on failure the app quits instead, so it never
            // keeps running on a dead device after the user said yes.
            var reason = AppInstance.Restart("");
            CrashLog.Write("restarting after a graphics reset", new InvalidOperationException(reason.ToString()));
            Shell.Quit();
        }
        catch (Exception e)
        {
            CrashLog.Write("restarting after a graphics reset", e);
            Shell.Quit();
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
