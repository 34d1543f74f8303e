using System.Diagnostics;
using System.Runtime.InteropServices;
using Alletra.App.Interop;
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using static Alletra.App.Interop.Native;

namespace Alletra.App.Recording;

/// <summary>Media Foundation async callback: when the operation completes it releases the
/// result's object and runs <c>done</c>.</summary>
internal sealed class SampleReleased(Action done) : CallbackBase, IMFAsyncCallback
{
    public Result GetParameters(out global::Vortice.MediaFoundation.AsyncCallbackFlags flags, out int queue)
    {
        // Zero flags and queue zero leave scheduling to Media Foundation's defaults.
        flags = 0;
        queue = 0;
        return Result.Ok;
    }

    public Result Invoke(IMFAsyncResult result)
    {
        // Disposing the object the result carries releases it; the block body is empty on purpose,
        // only the disposal matters.
        using (result.GetObject()) { }

        // Runs only after the release, so the caller sees the object already freed.
        done();
        return Result.Ok;
    }
}

/// <summary>A monitor, addressed by its HMONITOR handle.</summary>
internal sealed record Display(nint Handle, string Name, RECT Bounds, RECT WorkArea, double Scale, bool IsPrimary);

/// <summary>A top-level window you can record. <see cref="Bounds"/> is the window's rect
/// in screen pixels; <see cref="App"/> is its process's file description (usually the app's
/// name), falling back to the title.</summary>
internal sealed record WindowInfo(nint Handle, string Title, string App, RECT Bounds);

/// <summary>What a recording captures: a whole display, a window or an area of a display.
/// <see cref="ScreenRect"/> is the crop to apply, in virtual-desktop pixels.</summary>
internal sealed record CaptureTarget(SourceKind Kind, Display Display, WindowInfo? Window = null, RECT? Area = null)
{
    /// <summary>
    /// Area is stored relative to its display, so it is shifted by the display's top-left. With
    /// Bounds.Left 1920 and Area.Left 100, the crop starts at 1920 + 100 = 2020.
    /// </summary>
    public RECT ScreenRect => Kind switch
    {
        SourceKind.Window when Window is not null => WindowBounds(Window.Handle), // follow it wherever it is now
        SourceKind.Area when Area is { } a => new RECT
        {
            Left = Display.Bounds.Left + a.Left,
            Top = Display.Bounds.Top + a.Top,
            Right = Display.Bounds.Left + a.Right,
            Bottom = Display.Bounds.Top + a.Bottom,
        },
        _ => Display.Bounds,
    };
}

/// <summary>Enumerates what can be recorded.</summary>
internal static class Sources
{
    public static unsafe List<Display> Displays()
    {
        var list = new List<Display>();
        _ = EnumDisplayMonitors(nint.Zero, nint.Zero, (h, _, _, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (!GetMonitorInfo(h, ref info))
            {
                // A monitor whose info cannot be read is skipped and enumeration carries on.
                return true;
            }

            var primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
            // The number comes from enumeration order before sorting, so after the sort the labels
            // need not run in sequence.
            list.Add(new Display(h, primary ? "Built-in display" : $"Display {list.Count + 1}", info.rcMonitor, info.rcWork, MonitorScale(h), primary));
            return true;
        }, nint.Zero);
        // The primary comes first, then the rest from left to right; callers fall back to item
        // zero, so this list must not be empty.
        return [.. list.OrderByDescending(d => d.IsPrimary).ThenBy(d => d.Bounds.Left)];
    }

    public static Display DisplayAt(POINT p)
    {
        var h = MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST);
        var all = Displays();
        // The handle may not match any listed monitor, for example when one is unplugged between
        // calls, so the first display is used instead.
        return all.FirstOrDefault(d => d.Handle == h) ?? all[0];
    }

    public static Display DisplayOf(nint hwnd)
    {
        var h = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        var all = Displays();
        // Same fallback as DisplayAt: an unmatched monitor gives the first display.
        return all.FirstOrDefault(d => d.Handle == h) ?? all[0];
    }

    /// Top-level, visible, non-tool (`WS_EX_TOOLWINDOW`, also what hides a window from
    /// Alt-Tab), not the shell or us. Enumeration order is z-order top-down, so the active
    /// window comes first - no need to special-case "current window".
    public static List<WindowInfo> Windows()
    {
        var own = (uint)Environment.ProcessId;
        var shell = GetShellWindow();
        var list = new List<WindowInfo>();
        var names = new Dictionary<uint, string>();
        _ = EnumWindows((h, _) =>
        {
            // Minimized and cloaked windows are left out because their visible frame is either
            // absent or not on screen.
            if (h == shell || !IsWindowVisible(h) || IsIconic(h) || IsCloaked(h))
            {
                return true;
            }

            var ex = GetWindowLongPtr(h, GWL_EXSTYLE);
            // A tool window still counts when it also carries WS_EX_APPWINDOW, which puts it back
            // in the taskbar.
            if ((ex & WS_EX_TOOLWINDOW) != 0 && (ex & WS_EX_APPWINDOW) == 0)
            {
                return true;
            }

            if (GetAncestor(h, GA_ROOT) != h)
            {
                return true; // an owned window (dialog / flyout); the owner appears on its own
            }

            GetWindowThreadProcessId(h, out var pid);
            if (pid == own)
            {
                return true;
            }

            var b = WindowBounds(h);
            // Windows under 100 × 60 pixels are dropped as too small to be worth recording.
            if (b.Width < 100 || b.Height < 60)
            {
                return true;
            }

            var title = WindowTitle(h);
            if (string.IsNullOrWhiteSpace(title))
            {
                return true;
            }

            // Each process is looked up once per enumeration, so several windows of one app query
            // it only a single time.
            if (!names.TryGetValue(pid, out var app))
            {
                try
                {
                    // MainModule can throw for elevated or exited processes; any failure leaves an
                    // empty name, so the title is used instead.
                    app = Process.GetProcessById((int)pid).MainModule?.FileVersionInfo.FileDescription ?? "";
                }
                catch
                {
                    app = "";
                }

                names[pid] = app;
            }

            list.Add(new WindowInfo(h, title, string.IsNullOrEmpty(app) ? title : app, b));
            return true;
        }, nint.Zero);
        return list;
    }
}
