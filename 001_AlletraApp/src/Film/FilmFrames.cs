using System.Text.Json;
using Alletra.App.Render.Motion;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>
/// Shared pieces of the frame pipelines: reading the renderer scripts, the grey downscale
/// and the box markers drawn onto rendered frames.
/// </summary>
internal static class FilmFrames
{
    /// <summary>Read a renderer script out of Assets/motion (which is COPIED into the bundle, never embedded).</summary>
    public static string? Runtime(string relative)
    {
        // The scripts are read from disk next to the app, so a missing or unreadable file yields
        // null rather than an exception.
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "motion", relative);
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Downscale a BGRA frame to w×h greys, LUMA-weighted: each grey is the mean luma of the
    /// source pixels it covers.
    /// </summary>
    public static byte[] Gray(byte[] bgra, int sw, int sh, int w, int h)
    {
        // Each grey cell averages the source block it covers. For example, 1920×1080 to 192×108
        // averages 10×10 pixels per cell.
        var grey = new byte[w * h];
        for (var y = 0; y < h; y++)
        {
            // The Max keeps at least one source row per cell when h exceeds sh; otherwise y0 == y1
            // and the cell would stay empty.
            var y0 = y * sh / h; var y1 = Math.Max(y0 + 1, (y + 1) * sh / h);
            for (var x = 0; x < w; x++)
            {
                var x0 = x * sw / w; var x1 = Math.Max(x0 + 1, (x + 1) * sw / w);
                long sum = 0; var n = 0;
                // The bounds checks against sh and sw keep the rounding of y1 and x1 from reading
                // past the last row or column.
                for (var py = y0; py < y1 && py < sh; py++)
                for (var px = x0; px < x1 && px < sw; px++)
                {
                    var o = (py * sw + px) * 4;
                    // This is the 299/587/114 luma weighting in integer thousandths. Each pixel's
                    // luma is truncated before summing, so a grey can sit up to 1 below the exact
                    // mean.
                    sum += (bgra[o + 2] * 299 + bgra[o + 1] * 587 + bgra[o] * 114) / 1000;
                    n++;
                }
                // The zero-count guard only matters if the source is empty. It writes black
                // instead of dividing by zero.
                grey[y * w + (x)] = (byte)(n == 0 ? 0 : sum / n);
            }
        }
        return grey;
    }

    /// <summary>
    /// Permanent red dots along each box (BGRA, in place): box coordinates are in
    /// 1920-wide units and are scaled to the frame.
    /// </summary>
    public static void Annotate(byte[] bgra, int w, int h, IEnumerable<List<JsonElement>> boxes)
    {
        void Dot(int px, int py)
        {
            // There is no bounds check here. The clamping of x0..x1 and y0..y1 below keeps every
            // call inside the frame.
            var o = (py * w + px) * 4;
            bgra[o] = 64; bgra[o + 1] = 46; bgra[o + 2] = 255; bgra[o + 3] = 255; // BGRA red, opaque
        }
        var scale = w / 1920.0;                                   // markers sized for 1920-wide frames
        // The stroke thickness scales with the frame but never drops below 3 px. For example, 1920
        // wide gives 4, and 960 wide gives round(2) = 2, raised to 3.
        var len = Math.Max(3, (int)Math.Round(4 * scale));
        foreach (var b in boxes)
        {
            // Entries with fewer than four numbers are not boxes and are skipped. Index 3 must
            // exist before reading.
            if (b.Count < 4) continue;
            var x = (int)(FrameQaWorst.Num(b[0]) * scale); var y = (int)(FrameQaWorst.Num(b[1]) * scale);
            var bw = (int)(FrameQaWorst.Num(b[2]) * scale); var bh = (int)(FrameQaWorst.Num(b[3]) * scale);
            // The box is kept 2 px inside the left and top edges and 3 px inside the right and
            // bottom edges, so a box spilling off-frame still draws visibly.
            var x0 = Math.Max(2, x); var y0 = Math.Max(2, y);
            var x1 = Math.Min(w - 3, x + bw); var y1 = Math.Min(h - 3, y + bh);
            // A box that is entirely off-frame, or collapses after clamping, draws nothing.
            if (x1 <= x0 || y1 <= y0) continue;
            for (var i = 0; i < len; i++)
            {
                // Each pass i draws one row inward from the top and bottom edges, building a
                // stroke len rows thick.
                for (var px = x0; px <= x1; px++) { if (y0 + i < h) Dot(px, y0 + i); if (y1 - i >= 0) Dot(px, y1 - i); }
                for (var py = y0; py <= y1; py++) { if (x0 + i < w) Dot(x0 + i, py); if (x1 - i >= 0) Dot(x1 - i, py); }
            }
        }
    }
}
