/*
 * Defines a fixed catalogue of procedurally drawn wallpapers and caches each as a JPEG under the
 * local app data folder. Resolve and ResolveExisting map a stored wallpaper path back to a usable
 * file. Resolve goes through EnsureFile, which renders and saves the JPEG via a temp file when it
 * is absent. Render creates a target on the shared device and dispatches on Style to Mesh, Aurora
 * or Ripple, then overlays Grain. Colors holds packed 0xRRGGBB values that C and Blend unpack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI;
using Alletra.App.Interop;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;

namespace Alletra.App.Render;

/// <summary>Original artwork sets. The renderer draws each on-GPU and writes a JPEG
/// the fullscreen renderer paints at wallpaper scale — no external assets.</summary>
internal sealed record WallpaperArt(string Id, string Name, string Category, WallpaperArt.Kind Style, uint[] Colors)
{
    /// <summary>
    /// Selects the drawing routine in Render; the switch there has no default, so any other value
    /// yields grain over an empty target.
    /// </summary>
    public enum Kind { Mesh, Aurora, Ripple }

    /// <summary>
    /// Each Id becomes the cache file name, and Resolve matches stored names against it. Mesh
    /// indexes Colors[0..3] directly, while Aurora and Ripple clamp their indices to the array
    /// length.
    /// </summary>
    public static readonly IReadOnlyList<WallpaperArt> All =
    [
        // Gradients
        new("mesh-dawn", "Dawn", "Gradients", Kind.Mesh, [0xFF9A8B, 0xFF6A88, 0xFAD0C4, 0xFF99AC]),
        new("mesh-lagoon", "Lagoon", "Gradients", Kind.Mesh, [0x0BA4D8, 0x5CE1E6, 0x3A7BD5, 0x00D2FF]),
        new("mesh-plum", "Plum", "Gradients", Kind.Mesh, [0x3A1C71, 0xD76D77, 0x5B247A, 0xFFAF7B]),
        new("mesh-mint", "Mint", "Gradients", Kind.Mesh, [0xA8E6CF, 0x3EC1A4, 0xDCEDC1, 0x56AB91]),
        new("mesh-citrus", "Citrus", "Gradients", Kind.Mesh, [0xF9D423, 0xFF4E50, 0xF7B733, 0xFC913A]),
        new("mesh-lavender", "Lavender", "Gradients", Kind.Mesh, [0xE0C3FC, 0xA18CD1, 0xFBC2EB, 0x8EC5FC]),
        new("mesh-ocean", "Ocean", "Gradients", Kind.Mesh, [0x1A2980, 0x26D0CE, 0x2E3192, 0x1BFFFF]),
        new("mesh-sand", "Sand", "Gradients", Kind.Mesh, [0xF3E7D3, 0xD9B99B, 0xEAD7C3, 0xB08968]),
        new("mesh-graphite", "Graphite", "Gradients", Kind.Mesh, [0x2B2D31, 0x5A5F66, 0x1C1D21, 0x3D4148]),
        new("mesh-cloud", "Cloud", "Gradients", Kind.Mesh, [0xF5F7FA, 0xC3CFE2, 0xE4E9F2, 0xFFFFFF]),
        // Aurora
        new("aurora-northern", "Northern", "Aurora", Kind.Aurora,
            [0x050816, 0x22D3A6, 0x3B82F6, 0x8B5CF6]),   // base, green, blue, violet
        new("aurora-nebula", "Nebula", "Aurora", Kind.Aurora,
            [0x0B0217, 0xEC4899, 0x8B5CF6, 0xF97316]),
        new("aurora-midnight", "Midnight", "Aurora", Kind.Aurora,
            [0x020617, 0x4F46E5, 0x06B6D4, 0x1E3A8A]),
        new("aurora-ember", "Ember", "Aurora", Kind.Aurora,
            [0x120604, 0xF97316, 0xDC2626, 0xFBBF24]),
        new("aurora-deepsea", "Deep Sea", "Aurora", Kind.Aurora,
            [0x01161E, 0x14B8A6, 0x0EA5E9, 0x0F766E]),
        new("aurora-orchid", "Orchid", "Aurora", Kind.Aurora,
            [0x14051F, 0xD946EF, 0x6366F1, 0xF472B6]),
        // Ripple — liquid-glass ribbons
        new("ripple-blue", "Blue Ripple", "Ripple", Kind.Ripple, [0xB9D7FF, 0x4F7FE8]),
        new("ripple-green", "Green Ripple", "Ripple", Kind.Ripple, [0xC9F2D5, 0x3BA866]),
        new("ripple-coral", "Coral Ripple", "Ripple", Kind.Ripple, [0xFFD3C2, 0xE8573C]),
        new("ripple-pink", "Pink Ripple", "Ripple", Kind.Ripple, [0xFFD1DF, 0xE2537D]),
        new("ripple-violet", "Violet Ripple", "Ripple", Kind.Ripple, [0xDCD4FF, 0x7B61E8]),
        new("ripple-silver", "Silver Ripple", "Ripple", Kind.Ripple, [0xE8EBF2, 0x8A93A8]),
        new("ripple-gold", "Gold Ripple", "Ripple", Kind.Ripple, [0xFFF1C1, 0xE0A92E]),
        new("ripple-midnight", "Night Ripple", "Ripple", Kind.Ripple, [0x39415C, 0x0E1220]),
    ];

    /// <summary>
    /// The directory is created on every access, so FilePath and the temp file in EnsureFile can
    /// assume it exists.
    /// </summary>
    public static string Folder
    {
        get
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Wallpapers");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// For example, "mesh-dawn" gives "&lt;Folder&gt;\mesh-dawn-v1.jpg". Resolve keys on the "id-v"
    /// prefix of this name.
    /// </summary>
    public string FilePath => System.IO.Path.Combine(Folder, Id + "-v1.jpg");

    /// Maps a persisted wallpaper path to a live art file — the raw file when it
    /// still exists, or the current regeneration for a known artwork id.
    public static string? Resolve(string? wallpaper)
    {
        // A null or empty value returns null without consulting the catalogue.
        if (string.IsNullOrEmpty(wallpaper)) return null;
        // Any existing path is returned unchanged, including paths that are not art files.
        if (System.IO.File.Exists(wallpaper)) return wallpaper;
        // Both separators are normalised before taking the last segment. For example,
        // "C:\old\aurora-ember-v1.jpg" becomes "aurora-ember-v1.jpg", which starts with
        // "aurora-ember-v" and selects that art. Unknown names give null.
        var name = wallpaper.Replace('\\', '/').Split('/').Last();
        // EnsureFile may render and save at this point, so the call can block. It returns null if
        // generation fails.
        return All.FirstOrDefault(a => name.StartsWith(a.Id + "-v", StringComparison.Ordinal))?.EnsureFile();
    }

    /// Like Resolve but never generates — null when the file is unavailable.
    public static string? ResolveExisting(string? wallpaper)
    {
        if (string.IsNullOrEmpty(wallpaper)) return null;
        if (System.IO.File.Exists(wallpaper)) return wallpaper;
        var name = wallpaper.Replace('\\', '/').Split('/').Last();
        var art = All.FirstOrDefault(a => name.StartsWith(a.Id + "-v", StringComparison.Ordinal));
        // Only the current cache location is checked. A stale stored path therefore resolves only
        // if the art was already generated, and nothing is rendered here.
        return art is not null && System.IO.File.Exists(art.FilePath) ? art.FilePath : null;
    }

    public string? EnsureFile()
    {
        // On a cache hit, rendering is skipped entirely.
        if (System.IO.File.Exists(FilePath)) return FilePath;
        try
        {
            // Renders at a fixed 3200×1800. The target is disposed once the save completes.
            using var target = Render(3200, 1800);
            // Saving to ".tmp" and then moving means a half-written JPEG never sits at FilePath,
            // where the existence check above would accept it.
            var tmp = FilePath + ".tmp";
            // SaveAsync is waited on synchronously, and the stream closes before the Move runs.
            using (var stream = System.IO.File.Create(tmp))
                target.SaveAsync(stream.AsRandomAccessStream(),
                    CanvasBitmapFileFormat.Jpeg, 0.9f).AsTask().Wait();
            // overwrite replaces a file that another call may have produced in the meantime.
            System.IO.File.Move(tmp, FilePath, overwrite: true);
            return FilePath;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Each shift is truncated to its low byte, so 0xFF6A88 gives R=0xFF, G=0x6A, B=0x88. An alpha
    /// of 0.85 rounds 216.75 up to 217.
    /// </summary>
    private static Color C(uint hex, double alpha = 1) => Color.FromArgb(
        (byte)Math.Round(alpha * 255), (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex);

    /// <summary>
    /// The caller owns and must dispose the returned target. At 96 DPI, pixels and DIPs coincide.
    /// </summary>
    public CanvasRenderTarget Render(int w, int h)
    {
        var device = Graphics.Shared.Canvas;
        var target = new CanvasRenderTarget(device, w, h, 96);
        using var ds = target.CreateDrawingSession();
        switch (Style)
        {
            case Kind.Mesh: Mesh(ds, device, w, h); break;
            case Kind.Aurora: Aurora(ds, w, h); break;
            case Kind.Ripple: Ripple(ds, device, w, h); break;
        }
        // Grain is drawn last so it sits on top of every style.
        Grain(ds, device, w, h);
        return target;
    }

    // 4 blurred corner blobs.
    private void Mesh(CanvasDrawingSession ds, CanvasDevice device, int w, int h)
    {
        // The 2×2 bitmap is filled row by row: top-left Colors[2], top-right Colors[3],
        // bottom-left Colors[0], bottom-right Colors[1].
        var corners = new[] { C(Colors[2]), C(Colors[3]), C(Colors[0]), C(Colors[1]) };
        using var source = CanvasBitmap.CreateFromColors(device, corners, 2, 2, 96);
        // Translating by -0.5 puts pixel centres at (0,0) and (1,1). Scaling then moves them to
        // (0,0) and (w,h), so the four colours land exactly on the canvas corners. Linear
        // interpolation blends between them, and Clamp supplies edge colours outside.
        var transform = new Transform2DEffect
        {
            Source = new BorderEffect
            {
                Source = source,
                ExtendX = CanvasEdgeBehavior.Clamp,
                ExtendY = CanvasEdgeBehavior.Clamp
            },
            TransformMatrix = Matrix3x2.CreateTranslation(-0.5f, -0.5f)
                              * Matrix3x2.CreateScale(w, h),
            InterpolationMode = CanvasImageInterpolation.Linear
        };
        // The blur is 8% of the shorter side, for example 144 at 1800 high. The hard border keeps
        // the edges from fading toward transparent.
        var blur = new GaussianBlurEffect
        {
            Source = transform,
            BlurAmount = Math.Min(w, h) * 0.08f,
            BorderMode = EffectBorderMode.Hard
        };
        ds.DrawImage(blur, new Rect(0, 0, w, h), new Rect(0, 0, w, h));
    }

    // Soft upward-glow layers: radial gradients that fade to transparent,
    // alpha-composited over a dark base.
    private void Aurora(CanvasDrawingSession ds, int w, int h)
    {
        // Radii scale with the longer side. At 3200 wide, the first layer's radius is 1760.
        var span = Math.Max(w, h);
        // The opaque base colour shows wherever the glows fade out.
        ds.Clear(C(Colors[0]));
        (Vector2 at, float radius, int color, double alpha)[] layers =
        [
            (new Vector2(w * 0.22f, h * 0.78f), span * 0.55f, 1, 0.85),
            (new Vector2(w * 0.78f, h * 0.62f), span * 0.50f, 2, 0.75),
            (new Vector2(w * 0.52f, h * 0.12f), span * 0.45f, 3, 0.70),
            (new Vector2(w * 0.95f, h * 0.05f), span * 0.30f, 1, 0.40)
        ];
        // Layers composite in array order, with later ones over earlier ones. Colour indices are
        // clamped to the last entry.
        foreach (var (at, radius, color, alpha) in layers)
        {
            // Canvas y is top-down while the design is bottom-up.
            var center = new Vector2(at.X, h - at.Y);
            // The brush runs from the chosen colour at the layer alpha to full transparency at the
            // radius. Filling the whole rectangle lets the brush alone shape the glow.
            using var brush = new CanvasRadialGradientBrush(ds,
                C(Colors[Math.Min(color, Colors.Length - 1)], alpha),
                Color.FromArgb(0, 0, 0, 0))
            {
                Center = center, RadiusX = radius, RadiusY = radius
            };
            ds.FillRectangle(0, 0, w, h, brush);
        }
    }

    // Liquid-glass ribbons: each sweeps its own sine path down the canvas,
    // carries a soft shadow, is filled, then refraction-lit — an outline and
    // a glassy gradient across its width (light on the left, darker on the right).
    private void Ripple(CanvasDrawingSession ds, CanvasDevice device, int w, int h)
    {
        // Ribbons are drawn offscreen so the finished composite can be softened by a single blur
        // at the end.
        using var canvas = new CanvasRenderTarget(device, w, h, 96);
        using (var dt = canvas.CreateDrawingSession())
        {
            var c0 = Colors[0];
            // With only one colour, c1 falls back to Colors[0].
            var c1 = Colors[Math.Min(1, Colors.Length - 1)];
            using (var field = new CanvasLinearGradientBrush(dt, C(c0), C(c1))
            {
                StartPoint = new Vector2(0, 0), EndPoint = new Vector2(w, h)
            })
                dt.FillRectangle(0, 0, w, h, field);

            const int ribbons = 7;
            // At w=3200, period is about 533. The left edges run from about -213 to 2987, so the
            // seven ribbons cover the width.
            float period = w / 6f;            // each ribbon one period across the design
            // The ribbon fill lies 35% of the way from c1 toward c0.
            var shade = Blend(c1, c0, 0.35);
            for (int i = 0; i < ribbons; i++)
            {
                using var path = new CanvasPathBuilder(dt);
                float left = i * period - period * 0.4f;
                float amp = period * 0.42f;
                // One sine cycle spans h/1.6 of height, for example 1125 at 1800 high, giving 1.6
                // waves top to bottom.
                float span0 = h / 1.6f;
                float phase = i * 0.9f;
                // The outline runs up the left edge in 4px steps from the bottom, since h - y
                // flips the axis. It then runs down a right edge offset 0.78 period and
                // phase-shifted 0.35, and closing the figure makes a band.
                path.BeginFigure(left, h);
                for (float y = 0; y <= h; y += 4)
                    path.AddLine(left + MathF.Sin(y / span0 * MathF.PI * 2 + phase) * amp, h - y);
                for (float y = h; y >= 0; y -= 4)
                    path.AddLine(left + period * 0.78f + MathF.Sin(y / span0 * MathF.PI * 2 + phase + 0.35f) * amp, h - y);
                path.EndFigure(CanvasFigureLoop.Closed);

                using var geometry = CanvasGeometry.CreatePath(path);
                // The geometry is filled solid black into a command list. ShadowEffect blurs it by
                // period/8 at alpha 71 and draws it shifted right by 6% of a period.
                using (var shadowMask = new CanvasCommandList(dt))
                {
                    using (var mask = shadowMask.CreateDrawingSession())
                        mask.FillGeometry(geometry, Color.FromArgb(255, 0, 0, 0));
                    var sh = new ShadowEffect
                    {
                        Source = shadowMask, BlurAmount = period * 0.25f / 2,
                        ShadowColor = Color.FromArgb(71, 0, 0, 0)
                    };
                    dt.DrawImage(sh, period * 0.06f, 0);
                }
                // The ribbon is filled after its shadow so it covers the part of the shadow
                // beneath it.
                dt.FillGeometry(geometry, shade);

                // The left edge of the bounds anchors the glass gradient, so each ribbon is lit
                // from its own left side.
                var b = geometry.ComputeBounds();
                // The layer clips to the ribbon, so the full-canvas FillRectangle only colours
                // inside it.
                using (dt.CreateLayer(1f, geometry))
                using (var lit = new CanvasLinearGradientBrush(dt,
                    [new CanvasGradientStop { Position = 0f, Color = Color.FromArgb(140, 255, 255, 255) },
                     new CanvasGradientStop { Position = 0.55f, Color = Color.FromArgb(20, 255, 255, 255) },
                     new CanvasGradientStop { Position = 1f, Color = Color.FromArgb(46, 0, 0, 0) }])
                {
                    StartPoint = new Vector2((float)b.X, 0),
                    EndPoint = new Vector2((float)b.X + period * 0.9f, 0)
                })
                    dt.FillRectangle(0, 0, w, h, lit);
                // The outline width never drops below 1px. At a period of 533 it is about 4.3.
                dt.DrawGeometry(geometry, Color.FromArgb(89, 255, 255, 255), Math.Max(1f, period * 0.008f));
            }
        }
        // The final blur is 0.6% of the shorter side, for example 10.8 at 1800.
        ds.DrawImage(new GaussianBlurEffect
        {
            Source = canvas,
            BlurAmount = Math.Min(w, h) * 0.006f,
            BorderMode = EffectBorderMode.Hard
        });
    }

    private static Color Blend(uint a, uint b, double f)
    {
        // Each channel is blended linearly, so f=0 returns a and f=1 returns b. Alpha is always
        // opaque.
        byte M(int shift) => (byte)Math.Round((a >> shift & 0xFF) * (1 - f) + (b >> shift & 0xFF) * f);
        return Color.FromArgb(255, M(16), M(8), M(0));
    }

    // Deterministic 256px noise tile at low alpha — soft colours stop banding.
    private static void Grain(CanvasDrawingSession ds, CanvasDevice device, int w, int h)
    {
        // No grain is drawn at widths of 400 or less.
        if (w <= 400) return;
        // A fixed seed produces an identical tile on every call, so regenerated files match.
        var rng = new Random(7);
        var pixels = new Color[256 * 256];
        for (int i = 0; i < pixels.Length; i++)
        {
            var v = (byte)rng.Next(256);
            // This maps 0..255 onto 0..9. Since p never exceeds the alpha of 9, the colours remain
            // valid premultiplied values.
            var p = (byte)Math.Round(v * 9 / 255.0);
            pixels[i] = Color.FromArgb(9, p, p, p);
        }
        using var tiny = CanvasBitmap.CreateFromColors(device, pixels, 256, 256, 96, CanvasAlphaMode.Premultiplied);
        // TileEffect repeats the 256px tile across the full w×h.
        ds.DrawImage(new TileEffect { Source = tiny, SourceRectangle = new Rect(0, 0, 256, 256) },
            new Rect(0, 0, w, h), new Rect(0, 0, w, h));
    }
}
