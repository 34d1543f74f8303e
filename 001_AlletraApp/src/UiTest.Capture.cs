using Alletra.Core;
using System.Runtime.InteropServices;

namespace Alletra.App;

// In-window interaction smoke test; findings are appended to a report file.
internal static partial class UiTest
{
    // Same PrintWindow route as Capture, but hands back the raw BGRA bytes instead of writing a PNG.
    internal static (byte[] Bgra, int W, int H) CaptureBgra(nint hwnd)
    {
        GetWindowRect(hwnd, out RECT r);
        int w = r.R - r.L, h = r.B - r.T;
        nint screen = GetDC(0); nint mem = CreateCompatibleDC(screen);
        // A negative height makes the DIB top-down, so row 0 is the top of the window and the
        // bytes need no vertical flip.
        var bmi = new BITMAPINFO { Size = Marshal.SizeOf<BITMAPINFO>(), Width = w, Height = -h, Planes = 1, BitCount = 32 };
        nint bmp = CreateDIBSection(mem, ref bmi, 0, out nint bits, 0, 0);
        nint old = SelectObject(mem, bmp);
        // Flag 2 asks PrintWindow to render the full content, which is what lets it capture GPU
        // and composition-drawn windows.
        PrintWindow(hwnd, mem, 2);
        // Width and height come straight from the window rectangle, so the buffer holds exactly
        // w*h 32-bit pixels; a 0x0 rectangle gives an empty array.
        var px = new byte[w * h * 4];
        Marshal.Copy(bits, px, 0, px.Length);
        // The original bitmap is selected back before the DIB is deleted, because a GDI object
        // cannot be deleted while a DC still holds it.
        SelectObject(mem, old); DeleteObject(bmp); DeleteDC(mem); ReleaseDC(0, screen);
        return (px, w, h);
    }

    /// <summary>Capture a specific window (not just the foreground one) to a PNG.</summary>
    public static string CaptureWindow(nint hwnd, string path) => Capture(hwnd, path);

    private static string Capture(nint hwnd, string path)
    {
        GetWindowRect(hwnd, out RECT r);
        int w = r.R - r.L, h = r.B - r.T;
        nint screen = GetDC(0); nint mem = CreateCompatibleDC(screen);
        var bmi = new BITMAPINFO { Size = Marshal.SizeOf<BITMAPINFO>(), Width = w, Height = -h, Planes = 1, BitCount = 32 };
        nint bmp = CreateDIBSection(mem, ref bmi, 0, out nint bits, 0, 0);
        nint old = SelectObject(mem, bmp);
        PrintWindow(hwnd, mem, 2);                    // PrintWindow works for GPU/composition content
        var px = new byte[w * h * 4];
        Marshal.Copy(bits, px, 0, px.Length);
        SelectObject(mem, old); DeleteObject(bmp); DeleteDC(mem); ReleaseDC(0, screen);
        // PrintWindow's DIB is BGRA; PNG wants RGBA.
        for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        // PrintWindow leaves the alpha byte at zero for any window whose frame is not a
        // layered composition surface, and an all-zero alpha plane decodes as fully
        // transparent. Force a uniform 255 so the bytes mean what they say.
        for (int i = 3; i < px.Length; i += 4) px[i] = 255;
        File.WriteAllBytes(path, Alletra.Core.Png.Encode(px, w, h));
        return $"saved {path} ({w}x{h})";
    }
    public static readonly List<string> StrayTitles = new();

    private static string filmQuality = "classic";

    /// <summary>
    /// Matching ignores case, and an unknown name throws instead of returning a default.
    /// </summary>
    internal static Feature ParseFeature(string n) => Enum.Parse<Feature>(n, true);

    /// <summary>
    /// Returns the same token on every call and ignores cancellation, so scripted runs need no
    /// sign-in.
    /// </summary>
    private sealed class FixedToken : IAccessTokenSource
    {
        private readonly string token;

        public FixedToken(string token)
        {
            this.token = token;
        }

        public Task<string> AccessTokenAsync(CancellationToken cancel) => Task.FromResult(token);
    }
}
