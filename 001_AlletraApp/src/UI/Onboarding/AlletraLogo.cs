using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.UI.Onboarding;

/// The Alletra mark: a fan of slices drawn from far outside a rounded square toward a
/// focus point, clipped to the square and finished by a focus dot.
internal static class AlletraLogo
{
    /// Where rays converge, as a fraction of the mark.
    public static readonly System.Numerics.Vector2 Focus = new(0.62f, 0.6f);

    /// `converge`: how completed the sweep is (0..1). `dot`: the focus dot's own growth.
    /// `rays` overrides the default slice count, which scales with the mark's size.
    public static void Draw(CanvasDrawingSession ds, Rect rect, Color ink, Color paper,
                            double converge = 1, double dot = 1, int? rays = null)
    {
        var size = (float)rect.Width;
        // Slice count falls with size, e.g. 30 at 120 px or more, 14 from 40 px, 8 below, so small
        // marks stay legible.
        int n = rays ?? (size >= 120 ? 30 : size >= 40 ? 14 : 8);
        var focus = new System.Numerics.Vector2((float)rect.X + Focus.X * size, (float)rect.Y + Focus.Y * size);
        // The rays start on a square three times the mark's width, centred on it, so their edges
        // look parallel inside the clip.
        var big = new Rect(rect.X - size, rect.Y - size, rect.Width + size * 2, rect.Height + size * 2);

        System.Numerics.Vector2 Edge(double t)
        {
            var perimeter = 2 * (big.Width + big.Height);
            // t wraps modulo 1 and walks the perimeter clockwise from the top-left corner: top,
            // right, bottom, left.
            var d = t % 1 * perimeter;
            if (d < big.Width) return new((float)(big.Left + d), (float)big.Top);
            d -= big.Width;
            if (d < big.Height) return new((float)big.Right, (float)(big.Top + d));
            d -= big.Height;
            if (d < big.Width) return new((float)(big.Right - d), (float)big.Bottom);
            d -= big.Width;
            return new((float)big.Left, (float)(big.Bottom - d));
        }

        // The fan is clipped to the rounded square.
        using var region = CanvasGeometry.CreateRoundedRectangle(ds, rect, size * 0.24f, size * 0.24f);
        using var _ = ds.CreateLayer(1f, region);

        // Each slice is drawn from a point that drifts toward `focus` as the sweep
        // completes, so slices near the end converge visibly before the dot appears.
        var slices = n * 2;
        for (int i = 0; i < slices; i += 2)
        {
            // Only even slots are filled, leaving alternate gaps; the quarter-slot offset shifts
            // every slice off the corners.
            var a = Edge((double)i / slices + 0.25 / slices);
            var b = Edge((double)(i + 1) / slices + 0.25 / slices);
            // Later slices start later: at converge 0.5 slice 0 has local 0.675 while the last is
            // near 0.33; every slice reaches 1 by converge 1.
            var local = Math.Clamp(converge * 1.35 - (double)i / slices * 0.35, 0, 1);
            // An ease-out quartic; slices with no pull yet are skipped rather than drawn as
            // zero-area triangles.
            var pull = (float)(1 - Math.Pow(1 - local, 4));
            if (pull <= 0) continue;
            var mid = (a + b) / 2;
            var apex = mid + (focus - mid) * pull;
            using var tri = CanvasGeometry.CreatePolygon(ds, [apex, a, b]);
            ds.FillGeometry(tri, ink);
        }

        // The focus dot: the point every ray was aimed at.
        var r = size * (size >= 40 ? 0.17f : 0.26f) * (float)dot;
        // r is used as a diameter, so the filled radius is half of it; at 70 px that is 0.17 × 70
        // / 2 ≈ 6 px.
        if (r > 0.01f) ds.FillCircle(focus, r / 2, paper);
    }
}
