using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Alletra.App.Interop;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using AppWindow = Microsoft.UI.Windowing.AppWindow;

namespace Alletra.App.Theme;

/// Opening another WinUI window is expensive. Instead of closing an editor window and
/// opening a new one, we hide it and keep it; a later open, once the window has been
/// emptied, shows the same window again. The pooled instance's state (title bar, chrome,
/// backdrop, size) is whatever the previous document left it as, so every reuse must be
/// put back into document shape before it's shown.
internal static class WindowPool
{
    private const int Max = 2;
    public static bool Enabled = Environment.GetEnvironmentVariable("ALLETRA_WINDOW_POOL") != "0";

    private static readonly ConditionalWeakTable<Microsoft.UI.Xaml.Window, Entry> entries = new();
    private static readonly List<Microsoft.UI.Xaml.Window> parked = new();
    private static DispatcherQueueTimer? watch;
    private static bool draining;

    private sealed class Entry
    {
        public int Life;
        public bool Reusable;
        public bool Parked;
        public bool Ready;
    }

    /// The pool's record for a window, created on first use.
    private static Entry Of(Microsoft.UI.Xaml.Window w) => entries.GetValue(w, _ => new());

    public static int Life(Microsoft.UI.Xaml.Window w) => Of(w).Life;

    /// True once the window has been handed back out of the pool at least once.
    public static bool WasReused(Microsoft.UI.Xaml.Window w) => Of(w).Life > 0;

    public static void MarkReusable(Microsoft.UI.Xaml.Window w) => Of(w).Reusable = true;

    /// A parked window that is already emptied and can be shown right away. One that is
    /// still clearing is left alone.
    public static Microsoft.UI.Xaml.Window? Take()
    {
        if (!Enabled) return null;
        for (var i = 0; i < parked.Count; i++)
        {
            var w = parked[i];
            var e = Of(w);
            if (!e.Ready) continue;
            // Removing at i and returning at once keeps the loop index valid. Only the first ready
            // window is taken.
            parked.RemoveAt(i);
            e.Parked = false;
            e.Ready = false;
            // Bumping Life makes any Cleared call still pending from the previous life a no-op for
            // this one.
            e.Life++;
            Reused++;
            return w;
        }
        return null;
    }
    public static int ParkedCount => parked.Count;
    public static int Reused { get; private set; }

    /// Called once the stage has been cleared. The window counts as empty only if it is
    /// still parked and is in the same life it parked in.
    public static void Cleared(Microsoft.UI.Xaml.Window w, int life)
    {
        var e = Of(w);
        // A Cleared call from an earlier life, or one arriving after Take, sets nothing. The life
        // count has moved on, or Parked is already false.
        if (e.Parked && e.Life == life) e.Ready = true;
    }

    /// Put the window back into document shape: title, presenter, title bar, backdrop,
    /// alpha and dark/light title bar.
    public static void Reset(Microsoft.UI.Xaml.Window w, string title)
    {
        var handle = Windowing.Handle(w);
        try
        {
            w.Title = title;
            // Every reused window comes back as an ordinary overlapped window.
            if (w.AppWindow.Presenter is not OverlappedPresenter)
                w.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            if (w.AppWindow.Presenter is OverlappedPresenter o)
            {
                o.IsResizable = true;
                o.IsMaximizable = true;
                o.IsMinimizable = true;
                o.IsAlwaysOnTop = false;
                o.SetBorderAndTitleBar(true, true);
            }
            w.ExtendsContentIntoTitleBar = true;
            // A leftover drag region would paint a grab strip over the content.
            w.SetTitleBar(null);
            var tb = w.AppWindow.TitleBar;
            tb.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            tb.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            // Reset to the system defaults.
            tb.ButtonForegroundColor = null;
            tb.ButtonHoverForegroundColor = null;
            tb.ButtonHoverBackgroundColor = null;
            tb.ButtonPressedForegroundColor = null;
            tb.ButtonPressedBackgroundColor = null;
            tb.ButtonInactiveForegroundColor = null;
            // Clearing region rects can throw when no non-client source exists. Failure is ignored
            // so the rest of the reset still runs.
            try { Microsoft.UI.Input.InputNonClientPointerSource.GetForWindowId(w.AppWindow.Id).ClearAllRegionRects(); }
            catch (Exception) { }
            // Mica where the system supports it, no backdrop otherwise.
            if (MicaController.IsSupported()) { if (w.SystemBackdrop is not MicaBackdrop) w.SystemBackdrop = new MicaBackdrop { Kind = MicaKind.Base }; }
            else w.SystemBackdrop = null;
            w.AppWindow.IsShownInSwitchers = true;
            Native.ClearWindowAlpha(handle);
            Native.SetDarkTitleBar(handle, Tokens.IsDark);
        }
        catch (Exception ex) { CrashLog.Write("window pool reset", ex, title); }
        // Entrance reset runs outside the try, so it happens even when the chrome reset failed.
        WindowEntrance.Reset(w);
        // Without the entrance animation nothing else un-cloaks a pooled window.
        if (!WindowEntrance.Enabled) Native.Cloak(handle, false);
    }

    /// Called when a window closes: a reusable one is parked and hidden instead.
    public static void AfterClosed(Microsoft.UI.Xaml.Window w, WindowEventArgs args)
    {
        var e = Of(w);
        // Any one of these sends the close through normally. That includes a close Drain issues
        // itself, a full pool, quitting, or no other visible window. The drain check still runs,
        // so parked windows can go once nothing else is open.
        if (draining || !Enabled || !e.Reusable ||
                e.Parked || parked.Count >= Max || Shell.IsQuitting || OthersThan(w) == 0)
        { QueueDrainCheck(w); return; }
        // Handling the close keeps the native window alive so it can be parked instead of
        // destroyed.
        args.Handled = true;
        var handle = Windowing.Handle(w);
        try
        {
            // Cloaked so the user sees none of the changes below.
            Native.Cloak(handle, true);
            if (w.AppWindow.Presenter is not OverlappedPresenter) w.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
            w.AppWindow.Hide();
            // Restoring keeps the maximised state from leaking into the next open.
            if (w.AppWindow.Presenter is OverlappedPresenter o && o.State != OverlappedPresenterState.Restored)
            {
                o.Restore(false);
                // Restoring can make the window visible again, so it is hidden a second time.
                if (w.AppWindow.IsVisible) w.AppWindow.Hide();
            }
        }
        catch (Exception ex) { CrashLog.Write("window pool park", ex, w.Title); }
        // Ready stays false until Cleared reports the stage emptied in this same life, so Take
        // skips a window that is still clearing.
        e.Parked = true;
        e.Ready = false;
        parked.Add(w);
        Watch(w);
    }

    /// Windows other than this one or a parked one. A parked window counts for nothing —
    /// only what the user can actually see or reach decides whether the process may end.
    /// Detection is by top-level window class on this thread, so any of our windows counts.
    private static int OthersThan(Microsoft.UI.Xaml.Window? w)
    {
        var mine = w is null ? IntPtr.Zero : Windowing.Handle(w);
        // Parked windows are hidden, not destroyed, so they would still be enumerated. Excluding
        // them lets a pool of hidden windows count as nothing open.
        var parkedHandles = parked.Select(Windowing.Handle).ToHashSet();
        var count = 0;
        var name = new StringBuilder(64);
        EnumThreadWindows(Native.GetCurrentThreadId(), (h, _) =>
        {
            name.Clear();
            // Only WinUI top-level windows on this thread count, so other windows such as tool or
            // helper windows don't keep the pool alive.
            if (h != mine && !parkedHandles.Contains(h) &&
                GetClassName(h, name, name.Capacity) > 0 && name.ToString() == "WinUIDesktopWin32WindowClass")
                count++;
            return true;
        }, IntPtr.Zero);
        return count;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint thread, EnumProc proc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

    /// Checked at the back of the dispatcher queue, after every close/activate that was
    /// already pending: a document switch closes the old window and opens the new one,
    /// and the old one must not be mistaken for the last thing worth exiting for.
    private static void QueueDrainCheck(Microsoft.UI.Xaml.Window w)
    {
        if (parked.Count == 0) return;
        w.DispatcherQueue.TryEnqueue(global::Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, Drain);
    }

    private static void Drain()
    {
        // A visible window means parked ones may still be reused. Draining only happens when
        // nothing else is open.
        if (draining || parked.Count == 0 || OthersThan(null) > 0) return;
        // The flag makes the Close calls below go through AfterClosed as real closes instead of
        // parking again.
        draining = true;
        try
        {
            // The loop iterates a copy because parked is modified inside it.
            foreach (var w in parked.ToList())
            {
                parked.Remove(w);
                Of(w).Parked = false;
                // Clearing Reusable means a later AfterClosed for this window will not park it
                // again.
                Of(w).Reusable = false; // real window close: memory goes
                try { w.Close(); } catch (Exception) { }
            }
        }
        finally { draining = false; watch?.Stop(); }
    }

    private static void Watch(Microsoft.UI.Xaml.Window w)
    {
        if (watch is null)
        {
            watch = w.DispatcherQueue.CreateTimer();
            watch.Interval = TimeSpan.FromSeconds(1.5);
            watch.IsRepeating = true;
            // The timer polls every 1.5 seconds while anything is parked, catching the moment
            // other windows close without a close event of their own reaching this pool. It stops
            // itself once the pool empties.
            watch.Tick += (_, _) => { if (parked.Count == 0) { watch.Stop(); return; } Drain(); };
        }
        if (!watch.IsRunning) watch.Start();
    }
}
