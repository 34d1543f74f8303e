using System.Text.Json;

namespace Alletra.Core;

public sealed class UiRegion {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public double[] Box { get; set; } = [];
    public string? Bg { get; set; }
    public string? Fg { get; set; }
    public double[]? Text { get; set; }
}

public readonly record struct OcrLine(string Text, Rect Box);

/// <summary>A real screenshot, as pixels — every number in the map comes from here.</summary>
public sealed class Pixels {
    private readonly byte[] data;
    public Pixels(byte[] data, int width, int height) { this.data = data; Width = width; Height = height; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>The red, green and blue of an exact pixel, clamped to the image.</summary>
    public (int R, int G, int B) At(int x, int y) {
        // Four bytes per pixel with red, green, blue first; coordinates are clamped, so edges
        // repeat instead of throwing.
        int i = (Math.Clamp(y, 0, Height - 1) * Width + Math.Clamp(x, 0, Width - 1)) * 4;
        return (data[i], data[i + 1], data[i + 2]);
    }

    /// <summary>The solid color under a model point — blending the four corners would pick up the antialias ring.</summary>
    public (int R, int G, int B) ColorAt(double x, double y) => At((int)x, (int)y);

    /// <summary>Are two samples within a small tolerance? For glyph-AA immune comparisons.</summary>
    static bool Close((int R, int G, int B) a, (int R, int G, int B) b, int tol = 22) =>
        Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) <= tol;

    /// <summary>The strongest foreground color inside a box — the face, not the ring, not the divider.</summary>
    public (int R, int G, int B)? Contrasting(Rect box, (int, int, int)? background) {
        // With no background known there is nothing to contrast against.
        if (background is not var (br, bg, bb)) return null;
        var best = (br, bg, bb); int bestDelta = -1;
        // Every second row and column is sampled; for an empty box the background itself is
        // returned.
        for (int y = (int)box.MinY; y < (int)box.MaxY; y += 2)
            for (int x = (int)box.MinX; x < (int)box.MaxX; x += 2) {
                var c = At(x, y);
                // Distance is the sum of channel differences, so 0 to 765.
                int d = Math.Abs(c.R - br) + Math.Abs(c.G - bg) + Math.Abs(c.B - bb);
                if (d > bestDelta) { bestDelta = d; best = c; }
            }
        return best;
    }

    /// <summary>Walk each edge outward while it's solid background. A ring means background gave in.</summary>
    public Rect Snap(Rect box, double lineHeight, bool wide) {
        var expanded = box.Inset(-3, -3);
        var corners = new[] { At((int)expanded.MinX, (int)expanded.MidY), At((int)expanded.MaxX, (int)expanded.MidY),
            At((int)expanded.MidX, (int)expanded.MinY), At((int)expanded.MidX, (int)expanded.MaxY) };
        // Sorting the four edge samples by brightness and taking the second avoids a single
        // outlier, such as a rounded corner, setting the background.
        var bg = corners.OrderBy(s => s.R + s.G + s.B).ElementAt(1);                   // the median covers rounded corners
        double ColumnMatches(int x, int y0, int y1) {
            int samples = 0, match = 0;
            // A column counts as background when over 80% of samples lie within a summed distance
            // of 22 of it.
            for (int y = y0; y <= y1; y += 2) { samples++; if (Close(At(x, y), bg)) match++; }
            return samples == 0 ? 0 : (double)match / samples;
        }
        double RowMatches(int y, int x0, int x1) {
            int samples = 0, match = 0;
            for (int x = x0; x <= x1; x += 2) { samples++; if (Close(At(x, y), bg)) match++; }
            return samples == 0 ? 0 : (double)match / samples;
        }
        // Wide boxes may grow up to half the image width sideways; others only four line heights.
        double reach = wide ? Width * 0.5 : lineHeight * 4;                  // never swallow the page
        double over = lineHeight * 1.6;
        double x = expanded.X, y = expanded.Y, w = expanded.Width, h = expanded.Height;
        int grew = 0;
        int c;
        for (c = (int)x; c > box.MinX - reach && c > 0 && ColumnMatches(c - 1, (int)y, (int)(y + h)) > 0.8; c--) { }
        // Growth counts only if the walk stopped on a non-background edge before the limit or
        // image border.
        if (c > box.MinX - reach && c > 0) { x = c; grew++; }
        for (c = (int)expanded.MaxX; c < box.MaxX + reach && c < Width - 1 && ColumnMatches(c + 1, (int)y, (int)(y + h)) > 0.8; c++) { }
        // If the right walk hit the limit, width keeps the expanded right edge against the
        // possibly moved left edge.
        if (c < box.MaxX + reach && c < Width - 1) { w = c - x; grew++; } else w = expanded.MaxX - x;
        for (c = (int)y; c > box.MinY - over && c > 0 && RowMatches(c - 1, (int)x, (int)(x + w)) > 0.8; c--) { }
        if (c > box.MinY - over && c > 0) { double keep = y + h; y = c; h = keep - y; grew++; }
        for (c = (int)(y + h); c < box.MaxY + over && c < Height - 1 && RowMatches(c + 1, (int)x, (int)(x + w)) > 0.8; c++) { }
        if (c < box.MaxY + over && c < Height - 1) { h = c - y; grew++; }
        // Unless at least three edges found a border, the text box is padded by 0.6 and 0.45 line
        // heights instead.
        return grew >= 3 ? new Rect(x, y, w, h) : box.Inset(-lineHeight * 0.6, -lineHeight * 0.45);   // glyphs reach everywhere
    }
}
