/*
 * Outlines a screen rectangle with four thin, topmost, click-through popup windows placed just
 * outside it. The constructor works out each strip's bounds and passes them to Create. Create
 * registers the shared window class on first use, creates the window, makes it partly transparent,
 * excludes it from capture and shows it without taking focus. Each window created is listed so
 * Dispose can destroy them together.
 */
using System.Runtime.InteropServices;
using Alletra.App.Interop;

namespace Alletra.App.UI.Recorder
{
    /// <summary>
    /// Four 2px strips around the recorded rectangle, so you can see what is
    /// being recorded while you use the app. Semi-transparent so the content
    /// stays visible; WS_EX_TOOLWINDOW so it never shows in Alt+Tab.
    /// </summary>
    internal sealed class AreaHighlight : IDisposable
    {
        /// <summary>
        /// Process-wide: the first Create call of any instance registers the class, and every later
        /// strip reuses it.
        /// </summary>
        private static bool registered;
        private static readonly string ClassName = "AlletraAreaHighlight";
        // Kept in a field so the delegate is never collected.
        private static readonly WndProc proc = (h, m, w, l) => DefWindowProc(h, m, w, l);
        /// <summary>
        /// Only strips that were actually created are listed, so this can hold fewer than four
        /// handles.
        /// </summary>
        private readonly List<nint> strips = [];

        public AreaHighlight(Native.RECT area)
        {
            // The frame sits 3px outside the area with 2px strips, leaving a 1px gap so no
            // recorded pixel is covered. For Left=100, Top=50, Right=300, Bottom=150 the outer box
            // is 97,47 to 303,153, and the top strip covers rows 47–48.
            int x = area.Left - 3, y = area.Top - 3;
            int right = area.Right + 3, bottom = area.Bottom + 3;
            Create(x, y, right - x, 2);                       // top
            Create(x, bottom - 2, right - x, 2);              // bottom
            // Side strips run between the top and bottom strips so no corner is drawn twice; in
            // the example each starts at row 49 and is 102 rows tall.
            Create(x, y + 2, 2, bottom - y - 4);              // left
            Create(right - 2, y + 2, 2, bottom - y - 4);      // right
        }

        private void Create(int x, int y, int w, int h)
        {
            // A degenerate area can give a zero or negative size, and that strip is then skipped.
            if (w <= 0 || h <= 0) return;
            if (!registered)
            {
                var wc = new WNDCLASSEX
                {
                    cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc),
                    hInstance = Native.GetModuleHandle(null),
                    hbrBackground = GetStockObject(0),
                    lpszClassName = ClassName,
                };
                RegisterClassEx(ref wc);
                registered = true;
            }
            const uint WS_EX_TOPMOST = 0x00000008, WS_EX_TRANSPARENT = 0x00000020,
                WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000, WS_EX_LAYERED = 0x00080000,
                WS_POPUP = 0x80000000, LWA_ALPHA = 2;
            // Layered plus transparent lets mouse input fall through to what lies underneath, and
            // no-activate keeps focus in the app being recorded.
            var hwnd = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED,
                ClassName, "", WS_POPUP, x, y, w, h, nint.Zero, nint.Zero, Native.GetModuleHandle(null), nint.Zero);
            // A failed creation is dropped quietly.
            if (hwnd == nint.Zero) return;
            // Mostly transparent: the strips decorate the area without hiding
            // it from the person actually using the app.
            SetLayeredWindowAttributes(hwnd, 0, 140, LWA_ALPHA);
            // Never burned into the recording itself.
            Native.ExcludeFromCapture(hwnd);
            const int SW_SHOWNA = 4; // shown without activating
            ShowWindow(hwnd, SW_SHOWNA);
            strips.Add(hwnd);
        }

        public void Dispose()
        {
            // Clearing afterwards makes a second Dispose do nothing.
            foreach (var h in strips) DestroyWindow(h);
            strips.Clear();
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public int cbSize;
            public uint style;
            public nint lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public nint hIconSm;
        }

        private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint CreateWindowEx(uint ex, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
        [DllImport("user32.dll")]
        private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);
        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(nint hwnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hwnd, int cmd);
        [DllImport("user32.dll")]
        private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
        [DllImport("gdi32.dll")]
        private static extern nint GetStockObject(int obj);
    }
}
