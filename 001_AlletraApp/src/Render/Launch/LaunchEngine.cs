using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;

namespace Alletra.App.Render.Launch;

// The launch engine — a 3D scene graph with one camera.
//
// Static art is rasterized once at a bucketed size and then composed as cached bitmaps,
// warped by Transform2DEffect (flat nodes) or Transform3DEffect (tilted nodes) for perspective,
// depth and projected parallax. Live content draws into its own cached target keyed by its
// live key, so render-target size is what it costs to make, never what it costs to composite.
internal sealed class LaunchEngine : IDisposable
{
    private readonly CanvasDevice device;
    private long bytes;

    private CanvasRenderTarget? frame;
    private CanvasRenderTarget? glassCopy;
    public LaunchEngine(CanvasDevice device) => this.device = device;

    public CanvasDevice Device => device;

    public void Dispose()
    {
        foreach (var e in cache.Values)
            e.Target.Dispose();
        cache.Clear();
        bytes = 0;
        frame?.Dispose();
        glassCopy?.Dispose();
        frame = glassCopy = null;
    }

    // ---------------- frame ----------------

    private static double Bucket(double v) => Math.Pow(1.19, Math.Ceiling(Math.Log(Math.Max(v, 1)) / Math.Log(1.19)));

    public void Render(CanvasDrawingSession ds, MGraph graph, double t, int W, int H)
    {
        // Reused across frames and recreated only when the output size changes.
        var scene = Target(ref frame, W, H);
        // The shorter side is the unit length: one scene unit spans s pixels at zoom 1 and z 0.
        int s = Math.Min(W, H);
        var dds = scene.CreateDrawingSession();
        try
        {
            dds.Antialiasing = CanvasAntialiasing.Antialiased;
            graph.Background(dds, W, H, t);

            foreach (var node in graph.Nodes)
            {
                if (node.Glass)
                {
                    // The scene is copied for the glass backdrop while its session is closed,
                    // because a target with an open session cannot be read as a source.
                    dds.Dispose();
                    using (var bds = Target(ref glassCopy, W, H).CreateDrawingSession())
                        bds.DrawImage(scene);
                    dds = scene.CreateDrawingSession();
                    dds.Antialiasing = CanvasAntialiasing.Antialiased;
                }
                // A failing node is logged and skipped, so the rest of the frame still draws.
                try { Project(dds, scene, node, t, W, H, s, graph.Camera); }
                catch (Exception e) when (e is COMException or InvalidOperationException or ArgumentException) { CrashLog.Write("launch node", e); }
            }
        }
        finally
        {
            dds.Dispose();
        }

        ds.DrawImage(scene);
    }

    private CanvasRenderTarget Target(ref CanvasRenderTarget? slot, int w, int h)
    {
        // Sizes are compared in pixels; the fixed 96 DPI makes pixels and DIPs equal.
        if (slot is null || (int)slot.SizeInPixels.Width != w || (int)slot.SizeInPixels.Height != h)
        {
            slot?.Dispose();
            slot = new CanvasRenderTarget(device, w, h, 96f);
        }

        return slot;
    }

    // ---------------- content cache ----------------

    private sealed class Entry
    {
        public required CanvasRenderTarget Target;
        public long Bytes;
        public long Used;
        public double LastPpu;
        public double LastT = double.NaN;
    }
    private readonly Dictionary<string, Entry> cache = new();
    private long tick;

    // GPU memory on a 1920² 32bpp target is 14MB, so the cache is bounded by a byte budget
    // and evicts least-recently-used entries.
    private const long Budget = 192L * 1024 * 1024;
    private const int MaxSide = 4096;              // hard ceiling on a raster's side

    private Entry Get(string key, int w, int h, Func<CanvasRenderTarget> make)
    {
        if (cache.TryGetValue(key, out var e))
        {
            // A monotonic tick serves as the LRU stamp; a hit only touches the entry.
            e.Used = ++tick;
            return e;
        }

        var target = make();
        // Bytes assume 4 bytes per pixel, e.g. 1000×500 gives 2,000,000.
        e = new Entry { Target = target, Bytes = (long)w * h * 4, Used = ++tick };
        cache[key] = e;
        bytes += e.Bytes;
        // Never evicts below 13 entries, so the budget can be exceeded when a few large rasters
        // are live. The new entry is never evicted, because the loop stops on it.
        while (bytes > Budget && cache.Count > 12)
        {
            // Linear scan over the cache, run only on a miss while over budget.
            var oldest = cache.MinBy(c => c.Value.Used);
            if (oldest.Value == e)
                break;
            bytes -= oldest.Value.Bytes;
            oldest.Value.Target.Dispose();
            cache.Remove(oldest.Key);
        }

        return e;
    }

    // Static art: built once per (key,size).
    public CanvasRenderTarget Cached(string key, int w, int h, Action<CanvasDrawingSession> paint) =>
        Get($"{key}@{w}x{h}", w, h, () =>
        {
            var target = new CanvasRenderTarget(device, w, h, 96f);
            using var dds = target.CreateDrawingSession();
            dds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            paint(dds);
            return target;
        }).Target;

    // Per-node raster at the node's own footprint (x projection scale).
    private CanvasRenderTarget Raster(MNode node, double t, double ppu)
    {
        // Pixel size comes from the bucketed ppu, so nearby scales hit the same key. The minimum
        // of 2 keeps effects off zero-size targets.
        int w = Math.Max(2, (int)Math.Round(node.Width * ppu));
        int h = Math.Max(2, (int)Math.Round(node.Height * ppu));

        switch (node.Kind)
        {
            case MKind.Art:
                return Get($"{node.Key}@{w}x{h}", w, h, () => Paint(w, h, ctx => node.Paint!(ctx, w, h, ppu))).Target;
            case MKind.Live:
                // The live key is evaluated at t, so an unchanged key across frames returns the
                // stale raster without painting.
                return Get($"{node.LiveKey!(t)}@{w}x{h}", w, h,
                    () => Paint(w, h, ctx => node.PaintLive!(ctx, w, h, ppu, t))).Target;
            case MKind.Image:
                // The radius is rounded to one decimal in the key, so radii that round alike share
                // a raster.
                return Get($"img:{node.ImageId}:{node.SourceRadius:0.#}@{w}x{h}", w, h, () => PaintImage(node, w, h)).Target;
            default:
                // Group / Text: nested scene, re-rendered only when time or scale changed.
                var tgt = Get($"s:{node.Id}@{w}x{h}", w, h, () => new CanvasRenderTarget(device, w, h, 96f));
                // Skips redrawing when both time and ppu match the last draw. LastT starts as NaN,
                // so the first call always draws.
                if (tgt.LastT == t && tgt.LastPpu == ppu)
                    return tgt.Target;
                tgt.LastT = t;
                tgt.LastPpu = ppu;
                using (var dds = tgt.Target.CreateDrawingSession())
                {
                    dds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
                    if (node.Kind == MKind.Text)
                        node.Text!.Render(dds, t, w, h, ppu);
                    else
                        DrawGroup(dds, node, t, w, h, ppu);
                    // Returned inside the using, so the session closes before the target is
                    // composited.
                    return tgt.Target;
                }
        }
    }

    // Art is painted into a fresh transparent target of the given pixel size.
    private CanvasRenderTarget Paint(int w, int h, Action<ArtContext> draw)
    {
        var target = new CanvasRenderTarget(device, w, h, 96f);
        using var dds = target.CreateDrawingSession();
        dds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        draw(new ArtContext(dds, w, h));
        return target;
    }

    private CanvasRenderTarget PaintImage(MNode node, int w, int h)
    {
        var target = new CanvasRenderTarget(device, w, h, 96f);
        using var dds = target.CreateDrawingSession();
        dds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));

        var bmp = node.Bitmap!;
        // Fits the source rectangle inside the target (contain) and centres it; any letterbox
        // stays transparent.
        double scale = Math.Min(w / node.Source.Width, h / node.Source.Height);
        var dst = new Rect((w - node.Source.Width * scale) / 2, (h - node.Source.Height * scale) / 2,
            node.Source.Width * scale, node.Source.Height * scale);

        if (node.SourceRadius > 0)
        {
            // Clip to the source's rounded corners.
            using var clip = CanvasGeometry.CreateRoundedRectangle(dds, dst, (float)(node.SourceRadius * scale),
                (float)(node.SourceRadius * scale));
            using (dds.CreateLayer(1, clip))
                dds.DrawImage(bmp, dst, node.Source, 1f, CanvasImageInterpolation.HighQualityCubic);
        }
        else
            dds.DrawImage(bmp, dst, node.Source, 1f, CanvasImageInterpolation.HighQualityCubic);

        return target;
    }

    private void DrawGroup(CanvasDrawingSession ds, MNode group, double t, int w, int h, double ppu)
    {
        foreach (var ch in group.Children)
        {
            double o = ch.Opacity.Value(t);
            if (o <= 0.003)
                continue;
            // Scale is floored at 0.05 so a shrinking child never asks for a near-zero raster.
            double scale = Math.Max(0.05, ch.Scale.Value(t));
            double cPpu = ppu * scale; // child art is painted at its projected size within the parent
            // Caps the longest side at MaxSide pixels; past that, the child is drawn softer rather
            // than larger.
            if (Math.Max(ch.Width, ch.Height) * cPpu > MaxSide)
                cPpu = MaxSide / Math.Max(ch.Width, ch.Height);
            var r = Raster(ch, t, cPpu);
            if (r is null)
                continue;

            uint iw = r.SizeInPixels.Width, ih = r.SizeInPixels.Height;
            double cx = w / 2d + ch.X.Value(t) * ppu, cy = h / 2d + ch.Y.Value(t) * ppu;
            double rz = ch.RotZ.Value(t);

            // Nested 2D scene: a node composites in the group session with a translate+rotate
            // transform, stacking with the parent's transform so matrices compose cleanly.
            var saved = ds.Transform;
            // Centres the raster on the origin, rotates it, moves it to the child position, then
            // applies the parent transform.
            ds.Transform = Matrix3x2.CreateTranslation((float)(-iw / 2.0), (float)(-(int)ih / 2.0)) *
                           Matrix3x2.CreateRotation((float)(rz * Math.PI / 180)) *
                           Matrix3x2.CreateTranslation((float)cx, (float)cy) * saved;
            // Blur is authored against a 1080-pixel reference and scaled by ppu and by a factor of
            // 1.8.
            double gb = ch.Blur.Value(t) * ppu / 1080d * 1.8;
            if (gb > 0.4)
            {
                using var blurred = new GaussianBlurEffect { Source = r, BlurAmount = (float)gb, BorderMode = EffectBorderMode.Soft };
                ds.DrawImage(blurred, 0, 0, new Rect(0, 0, iw, ih), (float)Math.Min(1, o));
            }
            else
                ds.DrawImage(r, 0, 0, new Rect(0, 0, iw, ih), (float)Math.Min(1, o));
            ds.Transform = saved;
        }
    }

    // ---------------- projection ----------------

    public const double Focal = 2.4;

    public static Vector2 ScreenPoint(double x, double y, double z, double t, double W, double H, MCamera cam)
    {
        double s = Math.Min(W, H);
        double zoom = cam.Zoom.Value(t);
        double px = (x - cam.X.Value(t)) * zoom, py = (y - cam.Y.Value(t)) * zoom;
        // Depth shrinks with distance: z=0 gives 1, z=2.4 gives 0.5. The denominator is floored at
        // 0.2, so z at or below -2.4 gives a factor of 12 instead of dividing by zero or flipping
        // sign.
        double persp = Focal / Math.Max(0.2, Focal + z);
        return new Vector2((float)(W / 2 + px * persp * s), (float)(H / 2 + py * persp * s));
    }

    private void Project(CanvasDrawingSession ds, CanvasRenderTarget scene, MNode node, double t,
        int W, int H, double s, MCamera cam)
    {
        double opacity = node.Opacity.Value(t);
        if (opacity <= 0.003)
            return;

        double zoom = cam.Zoom.Value(t), roll = cam.Roll.Value(t);
        double scale = node.Scale.Value(t);
        double z = node.Z.Value(t);
        double persp = Focal / Math.Max(0.2, Focal + z);
        // Rasters at about the projected pixels per unit, so cached art stays sharp on screen
        // without being oversized.
        double nodePpu = Bucket(s * zoom * Math.Max(0.05, scale) * persp); // bucketed so the cache isn't rebuilt every frame
        if (Math.Max(node.Width, node.Height) * nodePpu > MaxSide)
            nodePpu = MaxSide / Math.Max(node.Width, node.Height);

        var raster = Raster(node, t, nodePpu);
        if (raster is null)
            return;

        double iw = raster.SizeInPixels.Width, ih = raster.SizeInPixels.Height;
        double rx = node.RotX.Value(t) * Math.PI / 180;
        double ry = node.RotY.Value(t) * Math.PI / 180;
        double rz = (node.RotZ.Value(t) + roll) * Math.PI / 180;
        double cx = node.X.Value(t), cy = node.Y.Value(t);

        // Rotates the corner about X, then Y, then Z (camera roll included), pans and zooms it,
        // then projects each corner at its own depth so tilted nodes get true foreshortening.
        Vector2 Corner(double bx, double by)
        {
            double x = bx * node.Width * scale, y = by * node.Height * scale, zz = 0;
            (y, zz) = (y * Math.Cos(rx) - zz * Math.Sin(rx), y * Math.Sin(rx) + zz * Math.Cos(rx));
            (x, zz) = (x * Math.Cos(ry) + zz * Math.Sin(ry), -x * Math.Sin(ry) + zz * Math.Cos(ry));
            (x, y) = (x * Math.Cos(rz) - y * Math.Sin(rz), x * Math.Sin(rz) + y * Math.Cos(rz));
            x += cx - cam.X.Value(t);
            y += cy - cam.Y.Value(t);
            x *= zoom;
            y *= zoom;
            double d = z + zz;
            double p = Focal / Math.Max(0.2, Focal + d);
            return new Vector2((float)(W / 2 + x * p * s), (float)(H / 2 + y * p * s));
        }

        var tl = Corner(-0.5, -0.5);
        var tr = Corner(0.5, -0.5);
        var bl = Corner(-0.5, 0.5);
        var br = Corner(0.5, 0.5);

        // An untilted node stays a rectangle on screen, so a cheaper similarity warp suffices; the
        // threshold is in radians.
        bool axisAligned = Math.Abs(rx) < 0.0005 && Math.Abs(ry) < 0.0005;
        ICanvasImage image;
        // Effects created for this call; disposed when it ends.
        var owned = new List<IDisposable>();
        try
        {
        // The pure-scale/pan/roll path is an affine warp of the already-rasterized node,
        // done with Transform2DEffect; tilted nodes go through Transform3DEffect.
        if (axisAligned)
        {
            // source rectangle maps onto the projected quad: the top edge (width) and its
            // rotation fix the similarity transform.
            double screenScale = Vector2.Distance(tr, tl) / Math.Max(1, iw);
            double angle = Math.Atan2(tr.Y - tl.Y, tr.X - tl.X);
            var center = (tl + br) / 2;
            var mat = Matrix3x2.CreateTranslation((float)(-iw / 2), (float)(-ih / 2)) *
                      Matrix3x2.CreateScale((float)screenScale) *
                      Matrix3x2.CreateRotation((float)angle) *
                      Matrix3x2.CreateTranslation(center);
            image = new Transform2DEffect
            {
                Source = raster,
                TransformMatrix = mat,
                InterpolationMode = CanvasImageInterpolation.HighQualityCubic,
                BorderMode = EffectBorderMode.Soft
            };
        }
        else
        {
            image = new Transform3DEffect
            {
                Source = raster,
                TransformMatrix = Homography(iw, ih, tl, tr, bl, br),
                InterpolationMode = CanvasImageInterpolation.Anisotropic,
                BorderMode = EffectBorderMode.Soft
            };
        }
        // The effects are chained, and each one is disposed in the finally block below, even if
        // drawing throws.
        owned.Add(image);

        double blur = node.Blur.Value(t) * s / 1080d;
        if (cam.Dof > 0) // depth of field: distance from the focal plane
            blur += Math.Abs(z - cam.Focus.Value(t)) * cam.Dof * 22 * s / 1080;
        if (node.MotionBlur)
        {
            // Motion blur follows the node's own on-screen velocity.
            var prev = ScreenPoint(node.X.Value(t - 1.0 / 60.0), node.Y.Value(t - 1.0 / 60.0),
                node.Z.Value(t - 1.0 / 60.0), t - 1.0 / 60.0, W, H, cam);
            var now = ScreenPoint(cx, cy, z, t, W, H, cam);
            float v = Vector2.Distance(prev, now);
            // Moves of 6 px or less per frame are not blurred; the length is capped at 5% of s and
            // then halved.
            if (v > 6)
            {
                var dir = new DirectionalBlurEffect
                {
                    Source = image, BlurAmount = (float)(Math.Min(v * 0.45, 0.05 * s) * 0.5),
                    Angle = (float)Math.Atan2(now.Y - prev.Y, now.X - prev.X),
                    BorderMode = EffectBorderMode.Soft, Optimization = EffectOptimization.Speed
                };
                owned.Add(dir);
                image = dir;
            }
        }
        // Radii of 0.4 px or less are skipped, since they cannot be seen.
        if (blur > 0.4)
        {
            var g = new GaussianBlurEffect
            {
                Source = image, BlurAmount = (float)blur, BorderMode = EffectBorderMode.Soft,
                Optimization = EffectOptimization.Speed
            };
            owned.Add(g);
            image = g;
        }

        if (node.Glass)
        {
            // Glass: the scene composited so far, blurred and saturated, shows through the
            // node's rounded footprint before the node itself is drawn.
            var glassBounds = new Rect(Math.Min(tl.X, bl.X), Math.Min(tl.Y, tr.Y),
                Math.Abs(tr.X - tl.X), Math.Abs(bl.Y - tl.Y));
            // Uses the copy of the scene taken before this node, because the session is still
            // drawing into the scene and cannot read it as a source.
            var backdrop = glassCopy!;
            using var refraction = new GaussianBlurEffect { Source = backdrop, BlurAmount = (float)(0.035 * s), BorderMode = EffectBorderMode.Hard };
            using var vivid = new SaturationEffect { Source = refraction, Saturation = 1.3f };
            float r = (float)(0.025 * s * zoom);
            using var pill = CanvasGeometry.CreateRoundedRectangle(ds, glassBounds, r, r);
            using (ds.CreateLayer(1, pill))
                ds.DrawImage(vivid);
        }

        // Opacity is capped at 1; the lower cut-off was applied on entry.
        ds.DrawImage(image, 0f, 0f, new Rect(0, 0, W, H), (float)Math.Min(1, opacity));
        }
        finally
        {
            foreach (var d in owned)
                d.Dispose();
        }
    }

    // Homography mapping the source rectangle's corners onto the projected quad (the standard
    // perspective transform) — the 3D transform the scene renders through.
    private static Matrix4x4 Homography(double w, double h, Vector2 tl, Vector2 tr, Vector2 bl, Vector2 br)
    {
        double x0 = tl.X, y0 = tl.Y, x1 = tr.X, y1 = tr.Y, x2 = br.X, y2 = br.Y, x3 = bl.X, y3 = bl.Y;
        double dx1 = x1 - x2, dx2 = x3 - x2, dx3 = x0 - x1 + x2 - x3;
        double dy1 = y1 - y2, dy2 = y3 - y2, dy3 = y0 - y1 + y2 - y3;
        double g, hh;
        double den = dx1 * dy2 - dx2 * dy1;
        // A degenerate quad (three collinear corners) falls back to an affine map.
        if (Math.Abs(den) < 1e-12)
        {
            g = 0;
            hh = 0;
        }
        else
        {
            g = (dx3 * dy2 - dx2 * dy3) / den;
            hh = (dx1 * dy3 - dx3 * dy1) / den;
        }

        double a = x1 - x0 + g * x1, b = x3 - x0 + hh * x3, c = x0;
        double d = y1 - y0 + g * y1, e = y3 - y0 + hh * y3, f = y0;
        // map source pixel coords (0..w,0..h) rather than the unit square
        double au = a / w, bu = b / h, cu = c;
        double du = d / w, eu = e / h, fu = f;
        double gu = g / w, hu = hh / h, iu = 1;
        return new Matrix4x4((float)au, (float)du, 0, (float)gu,
            (float)bu, (float)eu, 0, (float)hu,
            0, 0, 1, 0,
            (float)cu, (float)fu, 0, (float)iu);
    }
    
}
