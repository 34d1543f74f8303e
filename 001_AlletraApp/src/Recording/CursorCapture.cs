using System.Runtime.InteropServices;

using Alletra.App.Interop;
using Alletra.Core;

namespace Alletra.App.Recording;

/// <summary>
/// Identifies the system's standard cursor shapes and reads the pixels of any
/// cursor.
/// </summary>
internal static class CursorCapture
{
    static Dictionary<nint, string>? kinds;

    public static string? KindOf(nint hCursor)
    {
        // Built on first use; the handles come from LoadCursor on shared system cursors, so they
        // match the handles the system reports for the same shape.
        kinds ??= Build();
        return kinds.TryGetValue(hCursor, out var k) ? k : null;
    }

    /// <summary>
    /// Reads a cursor as straight-alpha pixels. The image's key is stable per
    /// shape and hotspot, for the PNG cache.
    /// </summary>
    public static unsafe Image? Capture(nint hCursor)
    {
        if (hCursor == 0 || !Native.GetIconInfo(hCursor, out var info)) return null;
        try
        {
            Native.BITMAP bm = default;
            if (Native.GetObject(info.hbmColor != 0 ? info.hbmColor : info.hbmMask,
                sizeof(Native.BITMAP), out bm) == 0) return null;
            int w = bm.bmWidth;
            // Without a colour bitmap the mask holds the AND image over the XOR image, so the
            // cursor is half its height.
            int h = info.hbmColor != 0 ? bm.bmHeight : bm.bmHeight / 2;  // a mask holds two stacked images
            // Sizes outside 1 to 512 are rejected before anything is allocated at w * h * 4 bytes.
            if (w <= 0 || h <= 0 || w > 512 || h > 512) return null;

            // Draw over black and over white: the two differ by exactly the
            // cursor's coverage, which unpremultiplies without any fringe colour.
            // Colour transforms draw nothing and come out as a clean hole.
            var black = Draw(hCursor, w, h, 0x000000);
            var white = Draw(hCursor, w, h, 0xFFFFFF);
            if (black is null || white is null) return null;

            var argb = new byte[w * h * 4];
            for (int i = 0; i < w * h; i++)
            {
                int br = black[i * 4], bg = black[i * 4 + 1], bb = black[i * 4 + 2];
                int wr = white[i * 4], wg = white[i * 4 + 1], wb = white[i * 4 + 2];
                // The two draws differ only by the background, so the difference over
                // white identifies coverage robustly. Deriving coverage from the black
                // draw's own darkness alone would leave a dark cursor like the I-beam
                // — black strokes outlined in white — fading to nothing, because its
                // fill is the same darkness as a hole.
                int cov = 255 - Math.Clamp((wb - bb + (wg - bg) + (wr - br)) / 3, 0, 255);
                // Where the difference reads as a hole but the cursor drew something
                // on both backdrops, the pixel is taken as opaque black.
                if (cov == 0 && br + bg + bb > 0 && wr + wg + wb < 255 * 3) { cov = 255; br = bg = bb = 0; }
                // Dividing the over-black colour by coverage undoes premultiplication, e.g. a
                // value of 64 at coverage 128 gives 127; Min guards against rounding past 255.
                argb[i * 4]     = cov > 0 ? (byte)Math.Min(255, bb * 255 / cov) : (byte)0;
                argb[i * 4 + 1] = cov > 0 ? (byte)Math.Min(255, bg * 255 / cov) : (byte)0;
                argb[i * 4 + 2] = cov > 0 ? (byte)Math.Min(255, br * 255 / cov) : (byte)0;
                argb[i * 4 + 3] = (byte)cov;
            }

            // The key hashes the pixels plus the hotspot, so identical shapes with different
            // hotspots cache separately.
            string key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(argb))
                + $":{info.xHotspot},{info.yHotspot}";
            return new Image(Png.Encode(argb, w, h), w, h, info.xHotspot, info.yHotspot, key);
        }
        finally
        {
            // GetIconInfo hands back bitmap copies that the caller must delete, on every path
            // including the early returns.
            if (info.hbmColor != 0) Native.DeleteObject(info.hbmColor);
            if (info.hbmMask != 0) Native.DeleteObject(info.hbmMask);
        }
    }

    static unsafe byte[]? Draw(nint hCursor, int w, int h, uint background)
    {
        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = sizeof(Native.BITMAPINFOHEADER), biWidth = w, biHeight = -h,
            biPlanes = 1, biBitCount = 32,
        };
        nint dc = Native.CreateCompatibleDC(0);
        nint bmp = Native.CreateDIBSection(dc, ref bi, 0, out nint bits, 0, 0);
        if (bmp == 0) { Native.DeleteDC(dc); return null; }
        nint old = Native.SelectObject(dc, bmp);
        try
        {
            uint* px = (uint*)bits;
            // The 0xRRGGBB background is written straight into BGRA memory; black and white read
            // the same in either byte order.
            for (int i = 0; i < w * h; i++) px[i] = background;
            Native.DrawIconEx(dc, 0, 0, hCursor, w, h, 0, 0, 3 /* DI_NORMAL */);
            var result = new byte[w * h * 4];
            new ReadOnlySpan<byte>(px, result.Length).CopyTo(result);
            return result;
        }
        finally
        {
            // The previous bitmap is selected back before the DIB is deleted, since a bitmap still
            // selected into a DC cannot be deleted.
            Native.SelectObject(dc, old);
            Native.DeleteObject(bmp);
            Native.DeleteDC(dc);
        }
    }

    [DllImport("user32.dll", EntryPoint = "LoadCursor")] static extern nint LoadCursor(nint instance, nint name);

    internal static Dictionary<nint, string> Build()
    {
        var m = new Dictionary<nint, string>();
        void M(int id, string kind)
            { var h = LoadCursor(0, unchecked((nint)(ushort)id)); if (h != 0) m[h] = kind; }
        // Standard IDC_* resource ids.
        M(32512, "arrow");      M(32513, "ibeam");
        // Several ids share one kind, and since handles are the keys, a shape loaded under two ids
        // keeps the last kind given.
        M(32514, "arrow");      M(32515, "cross");
        M(32516, "arrow");      M(32642, "sizeNWSE");
        M(32643, "sizeNESW");   M(32644, "sizeWE");
        M(32645, "sizeNS");     M(32646, "sizeAll");
        M(32648, "no");         M(32649, "hand");
        M(32650, "arrow");      M(32651, "arrow");
        return m;
    }

    public sealed record Image(byte[] Png, int PixelWidth, int PixelHeight, int HotX, int HotY, string Key);
}
