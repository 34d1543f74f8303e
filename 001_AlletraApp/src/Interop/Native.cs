using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Alletra.App.Interop;

/// <summary>The Win32 calls the app makes, and the small window helpers built on them.</summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        /// <summary>
        /// This must hold the struct's size before GetMonitorInfo, or the call fails.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
        /// <summary>
        /// 32 characters matches the Win32 device name buffer, so the field layout must stay as
        /// declared.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public nint hbmMask, hbmColor; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    public delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    public const int GWL_EXSTYLE = -20;
    public const long WS_EX_TOOLWINDOW = 0x80, WS_EX_APPWINDOW = 0x40000, WS_EX_LAYERED = 0x80000;
    public const uint GA_ROOT = 2, MONITOR_DEFAULTTONEAREST = 2, MONITORINFOF_PRIMARY = 1;
    /// <summary>
    /// This value places a window above all non-topmost windows in SetWindowPos.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

    const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAK = 13, DWMWA_CLOAKED = 14, DWMWA_USE_IMMERSIVE_DARK_MODE = 20,
        DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34;
    const uint LWA_ALPHA = 2, WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] public static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    /// <summary>
    /// The Ptr entry points keep the full pointer width for style values on 64-bit.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern nint GetWindowLongPtr(IntPtr hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern nint SetWindowLongPtr(IntPtr hwnd, int index, nint value);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern short GetKeyState(int key);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] public static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] public static extern bool PostThreadMessage(uint thread, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("user32.dll")] public static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")] public static extern int GetObject(nint obj, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("dwmapi.dll")] public static extern unsafe int DwmGetWindowAttribute(IntPtr hwnd, int attribute, void* value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Seconds on the performance counter, the clock capture frames are stamped with.</summary>
    public static double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    static readonly object awakeGate = new();
    static int awake;
    static Thread? awakeThread;

    /// <summary>Keeps the system and display awake while any caller holds it on; calls nest.</summary>
    public static void KeepAwake(bool on)
    {
        lock (awakeGate)
        {
            // The count is clamped at zero, so an extra release can't make a later hold count as
            // already released.
            awake = Math.Max(0, awake + (on ? 1 : -1));
            if (awake > 0 && awakeThread is null)
            {
                // The execution state belongs to the thread that set it, so one thread holds it
                // for the whole process until the last caller lets go.
                awakeThread = new Thread(() =>
                {
                    // Continuous keeps the flags in force until changed, rather than resetting the
                    // idle timer just once.
                    const uint Continuous = 0x80000000, System = 0x1, Display = 0x2;
                    SetThreadExecutionState(Continuous | System | Display);
                    // The thread leaves once the count is zero or a newer thread has replaced it
                    // after a quick off and on. Execution state is per thread, so the old thread
                    // clearing its own request doesn't undo the new one's.
                    lock (awakeGate) while (awake > 0 && awakeThread == Thread.CurrentThread) Monitor.Wait(awakeGate);
                    // Continuous alone drops this thread's request before it ends.
                    SetThreadExecutionState(Continuous);
                }) { IsBackground = true, Name = "Alletra keep awake" };
                awakeThread.Start();
            }
            else if (awake == 0 && awakeThread is not null)
            {
                // Nulling the field before the pulse is what tells the waiting thread to stop. A
                // later call that turns it on starts a fresh thread.
                awakeThread = null;
                Monitor.PulseAll(awakeGate);
            }
        }
    }

    /// <summary>Hides or shows a window from the compositor without changing its state.</summary>
    public static void Cloak(IntPtr hwnd, bool on)
    {
        int value = on ? 1 : 0;
        // 4 is the byte size of the int the DWM reads.
        DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref value, 4);
    }

    public static unsafe bool IsCloaked(IntPtr hwnd)
    {
        int cloaked = 0;
        // A failed call counts as not cloaked.
        return DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, &cloaked, 4) == 0 && cloaked != 0;
    }

    public static void SetDarkTitleBar(IntPtr hwnd, bool dark)
    {
        int value = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, 4);
    }

    /// <summary>0 lets the system round the corners, 1 keeps them square.</summary>
    public static void SetCorners(IntPtr hwnd, int preference) =>
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, 4);

    public static void HideBorder(IntPtr hwnd)
    {
        // This is the value the DWM reads as no border colour at all.
        int none = unchecked((int)0xFFFFFFFE);
        DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref none, 4);
    }

    public static void DefaultBorder(IntPtr hwnd)
    {
        // This is the value the DWM reads as its default border colour.
        int standard = unchecked((int)0xFFFFFFFF);
        DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref standard, 4);
    }

    /// <summary>Keeps the window out of screen captures, ours included.</summary>
    public static void ExcludeFromCapture(IntPtr hwnd) => SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Makes the window layered and sets its whole-window opacity.</summary>
    public static void SetWindowAlpha(IntPtr hwnd, byte alpha)
    {
        var ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        // SetLayeredWindowAttributes affects only a layered window, so the flag is added first,
        // and only when missing.
        if ((ex & WS_EX_LAYERED) == 0) SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(ex | WS_EX_LAYERED));
        SetLayeredWindowAttributes(hwnd, 0, alpha, LWA_ALPHA);
    }

    /// <summary>Drops the layered flag, so the window draws fully opaque again.</summary>
    public static void ClearWindowAlpha(IntPtr hwnd)
    {
        var ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        if ((ex & WS_EX_LAYERED) != 0) SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(ex & ~WS_EX_LAYERED));
    }

    /// <summary>The window's visible frame in screen pixels, without the invisible resize border.</summary>
    public static unsafe RECT WindowBounds(IntPtr hwnd)
    {
        RECT r;
        // The DWM bounds leave out the invisible resize border. GetWindowRect, which includes it,
        // is used only when the DWM call fails.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, &r, sizeof(RECT)) == 0) return r;
        GetWindowRect(hwnd, out r);
        return r;
    }

    public static string WindowTitle(IntPtr hwnd)
    {
        int length = GetWindowTextLength(hwnd);
        // A zero length means no title or a failed call, and both give an empty title.
        if (length <= 0) return "";
        // One extra slot holds the terminating null that GetWindowText writes.
        var text = new StringBuilder(length + 1);
        GetWindowText(hwnd, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>The monitor's scale factor, 1 at 96 DPI.</summary>
    public static double MonitorScale(nint monitor) =>
        GetDpiForMonitor(monitor, 0, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96.0 : 1;
}
