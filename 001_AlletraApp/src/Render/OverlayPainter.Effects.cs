/*
 * Draws full-frame effect layers: particles, light and colour treatments, camera overlays and a
 * countdown. DrawEffect combines the layer's enter and exit progress into a fade amount and
 * multiplies it by intensity to get a strength. It skips the layer when that strength is near
 * zero, then switches on the effect kind. Most particle effects draw through Bounded, which
 * records into a command list and composites it faded by the amount. Particle properties come from
 * Rnd, a hash of particle index and salt, combined with the overlay's local time, so a given time
 * always produces the same picture with no stored particle state.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.Render;

internal sealed partial class OverlayPainter
{
    /// <summary>
    /// Lists the effects that sample behind; NeedsFrameBehind uses it to decide whether the frame
    /// must be baked before overlays draw. Vhs and ColorWash are the effects below that read
    /// behind.
    /// </summary>
    public static bool ReadsFrame(Alletra.Core.EffectKind kind) =>
        kind is Alletra.Core.EffectKind.Vhs or Alletra.Core.EffectKind.ColorWash;

    /// <summary>
    /// Returns the fractional part of a scaled sine, always in [0, 1), including for negative
    /// products. The same (i, salt) pair always gives the same value, and different salts give each
    /// particle separate values for position, size and speed.
    /// </summary>
    static double Rnd(int i, int salt)
    {
        var v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
        return v - Math.Floor(v);
    }

    /// <summary>
    /// Takes components in 0..1 and clamps only alpha; r, g and b are expected to be within range
    /// already.
    /// </summary>
    static Color C(double r, double g, double b, double a = 1) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    static Color WithAlpha(Color c, double a) => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);

    void DrawEffect(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Alletra.Core.OverlayPlan op, Alletra.Core.LayerPlan lp, Alletra.Core.BrandKit brand, Alletra.Core.FramePlan plan)
    {
        var W = plan.Width;
        var H = plan.Height;
        var local = op.LocalTime;
        // The fade amount is the smaller of the eased enter progress and the exit progress, so
        // whichever is further from complete governs. Strength k is that amount scaled by
        // intensity.
        var amount = Math.Min(Alletra.Core.OverlayGeometry.EaseOut(lp.EnterProgress), lp.ExitProgress);
        var k = amount * layer.Intensity;
        if (k <= 0.001) return;
        var duration = op.Clip.Duration;
        // Accent is the layer's Fill colour, or a blue fallback when Fill does not resolve.
        var accent = FromBrand(layer.Fill, C(0.2, 0.5, 1));

        Color FromBrand(string? spec, Color fallback) => brand.Resolve(spec) is { } c ? C(c.R, c.G, c.B, c.A) : fallback;

        // Effects are laid out with y up; this flips to screen space.
        float Sy(double a) => (float)(H - a);

        // Draws into one list, then onto the frame faded by the effect's progress, with an optional glow.
        void Bounded(double glow, Action<CanvasDrawingSession> draw)
        {
            // The layer opacity is amount, not k, so intensity changes particle counts while enter
            // and exit only fade the result. When glow is set, a blurred copy is drawn beneath the
            // sharp one.
            using var list = new CanvasCommandList(ds);
            using (var s = list.CreateDrawingSession()) draw(s);
            using var fade = ds.CreateLayer((float)Math.Min(1, amount));
            if (glow > 0)
            {
                using var blur = new GaussianBlurEffect { Source = list, BlurAmount = (float)glow, BorderMode = EffectBorderMode.Soft };
                ds.DrawImage(blur);
            }
            ds.DrawImage(list);
        }

        void Dot(CanvasDrawingSession d, double x, double y, double r, Color color) =>
            d.FillEllipse((float)x, Sy(y), (float)r, (float)r, color);

        // Fills the whole frame with a radial gradient from inner at the centre to outer at the
        // radius. Callers give outer zero alpha, so the burst fades out.
        void Burst(double cx, double cy, double radius, Color inner, Color outer)
        {
            using var glow = new CanvasRadialGradientBrush(ds, new[]
            {
                new CanvasGradientStop { Position = 0, Color = inner },
                new CanvasGradientStop { Position = 1, Color = outer },
            })
            {
                Center = new Vector2((float)cx, Sy(cy)),
                RadiusX = (float)radius,
                RadiusY = (float)radius,
            };
            ds.FillRectangle(0, 0, (float)W, (float)H, glow);
        }

        switch (layer.Effect)
        {
            case Alletra.Core.EffectKind.Confetti:
                // n = 220 times intensity, truncated. Particles with i % 3 == 2 drift down from
                // the top edge with a sideways sway. Those with i % 3 == 0 spray from the left
                // edge and i % 3 == 1 from the right, as projectiles. Launch delays spread the
                // starts, and a particle is skipped until its own time t is positive.
                Bounded(0, d =>
                {
                    Color[] palette = [accent, C(1, 0.8, 0.25), C(1, 0.36, 0.55), C(0.3, 0.85, 0.6), C(0.6, 0.45, 1), C(1, 1, 1)];
                    var n = (int)(220 * layer.Intensity);
                    var g = 1.5 * H;
                    for (var i = 0; i < n; i++)
                    {
                        var size = (0.012 + Rnd(i, 4) * 0.014) * H;
                        double px, py, t;
                        if (i % 3 == 2)
                        {
                            t = local - Rnd(i, 1) * 0.6;
                            if (t <= 0) continue;
                            px = Rnd(i, 2) * W + Math.Sin(t * (2 + Rnd(i, 3) * 2) + i) * 0.03 * W;
                            py = H + size - t * (0.22 + Rnd(i, 5) * 0.2) * H;
                        }
                        else
                        {
                            var spray = i % 3 == 0;
                            t = local - Rnd(i, 1) * 0.25;
                            if (t <= 0) continue;
                            // The launch angle is 0.95 to 1.40 rad and the speed is 1.3 to 2.2
                            // times H per second. Horizontal speed is cut to 60%, and drag reduces
                            // it by up to 60% more as t grows.
                            var angle = 0.95 + Rnd(i, 2) * 0.45;
                            var speed = (1.3 + Rnd(i, 3) * 0.9) * H;
                            var dx = Math.Cos(angle) * speed * (spray ? 1 : -1) * 0.6;
                            var dy = Math.Sin(angle) * speed;
                            var drag = 1 - Math.Min(0.6, t * 0.35);
                            px = (spray ? 0 : W) + dx * t * drag + Math.Sin(t * 5 + i) * 0.01 * W;
                            // Effective gravity is 1.5H scaled by 0.55. Example at H 1080 with
                            // angle 1.2 and speed 1620: dy is about 1510, so at t = 1 py is 1510 -
                            // 445.5, about 1064 px up. The peak comes near t = 1.69.
                            py = dy * t - 0.5 * g * t * t * 0.55;
                        }
                        // A piece is culled once it drops a full size below the bottom edge or
                        // rises more than two sizes above the top.
                        if (py <= -size || py >= H + size * 2) continue;
                        var saved = d.Transform;
                        // Applied right to left: a vertical squash oscillating between 0.15 and
                        // 1.0 imitates a tumbling flake, a rotation that grows with time spins it,
                        // and a translation places it on screen.
                        d.Transform = System.Numerics.Matrix3x2.CreateScale(1f, (float)(Math.Abs(Math.Cos(t * (4 + Rnd(i, 6) * 6))) * 0.85 + 0.15))
                            * System.Numerics.Matrix3x2.CreateRotation((float)(-(t * (3 + Rnd(i, 5) * 7))))
                            * System.Numerics.Matrix3x2.CreateTranslation((float)px, Sy(py))
                            * saved;
                        var color = palette[i % palette.Length];
                        // The shape follows i % 4: a round dot, a long thin strip, or a plain
                        // rectangle for the last two cases. The colour cycles through the six
                        // palette entries by index.
                        switch (i % 4)
                        {
                            case 0: d.FillEllipse(0, 0, (float)(size * 0.4), (float)(size * 0.4), color); break;
                            case 1: d.FillRectangle((float)(-size / 2), (float)(-size * 0.18), (float)(size * 1.1), (float)(size * 0.36), color); break;
                            default: d.FillRectangle((float)(-size / 2), (float)(-size * 0.3), (float)size, (float)(size * 0.6), color); break;
                        }
                        d.Transform = saved;
                    }
                });
                break;

            case Alletra.Core.EffectKind.Sparkles:
                // Each sparkle runs its own cycle of 1.2 to 2.6 s with a random phase. sin(pi t)
                // rises from 0 to 1 and back once per cycle, driving both size and visibility.
                // Example: cycle 2 and offset 0.5 at local 0.5 gives t = 0.5 and full size. Every
                // fourth sparkle uses the accent colour.
                Bounded(0.006 * H, d =>
                {
                    for (var i = 0; i < (int)(28 * layer.Intensity); i++)
                    {
                        var cycle = 1.2 + Rnd(i, 1) * 1.4;
                        var offset = Rnd(i, 2) * cycle;
                        var t = ((local + offset) % cycle) / cycle;
                        var twinkle = Math.Sin(Math.PI * t);
                        if (twinkle <= 0.02) continue;
                        var px = Rnd(i, 3) * W;
                        var py = Rnd(i, 4) * H;
                        var size = (0.010 + Rnd(i, 5) * 0.022) * H * twinkle;
                        Star(d, px, Sy(py), size, local * 0.8 + i, i % 4 == 0 ? accent : C(1, 0.96, 0.80, 0.95));
                    }
                });
                break;

            case Alletra.Core.EffectKind.Snow:
                // A speed factor from 0.4 to 1 sets each flake's fall rate, size and opacity
                // together, so nearer-looking flakes are faster, larger and brighter. Wrapping
                // modulo 1.05H brings a flake back in at the top, and the extra 5% lets it clear
                // the bottom first. Example: at H 1000 with speed 1, a flake falls 150 px/s.
                Bounded(0.002 * H, d =>
                {
                    for (var i = 0; i < (int)(140 * layer.Intensity); i++)
                    {
                        var speed = 0.4 + Rnd(i, 1) * 0.6;
                        var fall = (0.05 + 0.10 * speed) * H;
                        var py = H - ((Rnd(i, 2) * H + local * fall) % (H * 1.05));
                        var px = Rnd(i, 3) * W + Math.Sin(local * (0.6 + Rnd(i, 4)) + i) * 0.02 * W;
                        var size = (0.0015 + 0.004 * speed) * H;
                        Dot(d, px, py, size, C(1, 1, 1, 0.5 + 0.45 * speed));
                    }
                });
                break;

            case Alletra.Core.EffectKind.Dust:
                // Motes drift slowly sideways and climb at 1.2% of H per second, wrapping modulo
                // H. Twinkle stays between 0.4 and 1, so opacity ranges from 0.3 to 0.75.
                Bounded(0.003 * H, d =>
                {
                    for (var i = 0; i < (int)(70 * layer.Intensity); i++)
                    {
                        var px = Rnd(i, 1) * W + local * (Rnd(i, 2) - 0.5) * 0.03 * W + Math.Sin(local * 0.7 + i) * 0.01 * W;
                        var py = (Rnd(i, 3) * H + local * 0.012 * H) % H;
                        var twinkle = 0.4 + 0.6 * Math.Abs(Math.Sin(local * (1 + Rnd(i, 4) * 2) + i));
                        Dot(d, px, py, (0.001 + Rnd(i, 5) * 0.0025) * H, C(1, 0.93, 0.80, 0.75 * twinkle));
                    }
                });
                break;

            case Alletra.Core.EffectKind.Bokeh:
                {
                    // Bokeh does not use Bounded because it needs additive blending. Each disc is
                    // filled at alpha 0.16 to 0.30 and rimmed at 0.25. The discs are blurred as a
                    // group and added so overlaps brighten, and the previous blend mode is
                    // restored afterwards.
                    using var list = new CanvasCommandList(ds);
                    using (var s = list.CreateDrawingSession())
                    {
                        for (var i = 0; i < (int)(18 * layer.Intensity); i++)
                        {
                            var px = Rnd(i, 1) * W + Math.Sin(local * 0.25 + i) * 0.04 * W;
                            var py = Rnd(i, 2) * H + Math.Cos(local * 0.2 + i * 1.3) * 0.04 * H;
                            var radius = (0.04 + Rnd(i, 3) * 0.09) * H;
                            var color = i % 3 == 0 ? accent : i % 3 == 1 ? C(1, 0.75, 0.45) : C(1, 1, 1);
                            s.FillEllipse((float)px, Sy(py), (float)radius, (float)radius, WithAlpha(color, 0.16 + 0.14 * Rnd(i, 4)));
                            s.DrawEllipse((float)px, Sy(py), (float)radius, (float)radius, WithAlpha(color, 0.25), (float)(0.002 * H));
                        }
                    }
                    using var blur = new GaussianBlurEffect { Source = list, BlurAmount = (float)(0.006 * H), BorderMode = EffectBorderMode.Soft };
                    using var fade = ds.CreateLayer((float)Math.Min(1, amount));
                    var blend = ds.Blend;
                    ds.Blend = CanvasBlend.Add;
                    ds.DrawImage(blur);
                    ds.Blend = blend;
                    break;
                }

            case Alletra.Core.EffectKind.Hearts:
                Bounded(0, d =>
                {
                    for (var i = 0; i < (int)(26 * layer.Intensity); i++)
                    {
                        // Each heart starts at a random offset within the clip duration minus 1.5
                        // s, with a floor of 0.5 s, and lives 2.6 s. Hearts rise from the lower
                        // right, between 70% and 96% of the width. They grow to full size over the
                        // first 0.25 s and fade linearly to zero. Example: a 5 s clip spreads
                        // starts over 0 to 3.5 s.
                        var offset = Rnd(i, 1) * Math.Max(0.5, duration - 1.5);
                        var t = local - offset;
                        if (t <= 0 || t >= 2.6) continue;
                        var px = (0.7 + Rnd(i, 2) * 0.26) * W + Math.Sin(t * 3 + i) * 0.025 * W;
                        var py = 0.08 * H + t * (0.28 + Rnd(i, 3) * 0.15) * H;
                        var size = (0.02 + Rnd(i, 4) * 0.02) * H * Math.Min(1, t * 4);
                        var fade = Math.Max(0, 1 - t / 2.6);
                        Heart(d, px, Sy(py), size, i % 2 == 0 ? C(1, 0.25, 0.42, fade) : C(1, 0.5, 0.65, fade));
                    }
                });
                break;

            case Alletra.Core.EffectKind.EmojiRain:
                {
                    var emoji = layer.Symbol.Length == 0 ? "🎉" : layer.Symbol;
                    Bounded(0, d =>
                    {
                        for (var i = 0; i < (int)(34 * layer.Intensity); i++)
                        {
                            // Start times are spread over the clip duration minus 1.2 s, with a
                            // floor of 0.3 s. An item is culled once py reaches H plus its size.
                            var t = local - Rnd(i, 1) * Math.Max(0.3, duration - 1.2);
                            if (t <= 0) continue;
                            var size = (0.04 + Rnd(i, 2) * 0.04) * H;
                            var py = -size + t * (0.5 + Rnd(i, 3) * 0.4) * H;
                            if (py >= H + size) continue;
                            var px = Rnd(i, 4) * W;
                            using var format = new CanvasTextFormat
                            {
                                FontFamily = "Segoe UI Emoji",
                                FontSize = (float)size,
                                HorizontalAlignment = CanvasHorizontalAlignment.Center,
                                VerticalAlignment = CanvasVerticalAlignment.Center,
                            };
                            // The 2x size layout drawn at (-size, -size) centres the glyph on the
                            // origin, so the rocking rotation pivots around the emoji's middle.
                            using var text = new CanvasTextLayout(d, emoji, format, (float)(size * 2), (float)(size * 2)) { Options = CanvasDrawTextOptions.EnableColorFont };
                            var saved = d.Transform;
                            d.Transform = Matrix3x2.CreateRotation((float)(-(Math.Sin(t * 2 + i) * 0.4))) * Matrix3x2.CreateTranslation((float)px, Sy(py)) * saved;
                            d.DrawTextLayout(text, (float)(-size), (float)(-size), Microsoft.UI.Colors.White);
                            d.Transform = saved;
                        }
                    });
                    break;
                }

            case Alletra.Core.EffectKind.LightLeak:
                {
                    var blend = ds.Blend;
                    ds.Blend = CanvasBlend.Add;
                    // Two additive bursts with centres that wander on slow sines. Strength enters
                    // only through k in their inner alpha, since this case draws no fade layer.
                    Burst(W * (0.1 + 0.3 * Math.Sin(local * 0.6)), H * (0.85 - 0.1 * Math.Cos(local * 0.5)), 0.8 * W, C(1, 0.55, 0.2, 0.75 * k), C(1, 0.2, 0.3, 0));
                    Burst(W * (0.95 - 0.2 * Math.Sin(local * 0.4)), H * 0.15, 0.6 * W, C(1, 0.3, 0.55, 0.5 * k), C(1, 0.8, 0.3, 0));
                    ds.Blend = blend;
                    break;
                }

            case Alletra.Core.EffectKind.FilmGrain:
                {
                    // The turbulence offset is reseeded from the frame index at 24 per second, so
                    // the grain pattern changes 24 times a second whatever the output frame rate.
                    var seedFrame = (int)(local * 24);
                    using var noise = new TurbulenceEffect
                    {
                        Frequency = new System.Numerics.Vector2(0.9f, 0.9f),
                        Octaves = 1,
                        Noise = TurbulenceEffectNoise.FractalSum,
                        Size = new System.Numerics.Vector2((float)W, (float)H),
                        Offset = new System.Numerics.Vector2((float)(Rnd(seedFrame, 1) * 500), (float)(Rnd(seedFrame, 2) * 500)),
                    };
                    // In this colour matrix, M14 sends input red to output alpha at 0.2k, and the
                    // constant row sets red, green and blue to 1. The result is white specks whose
                    // opacity follows the noise.
                    using var grain = new ColorMatrixEffect
                    {
                        Source = noise,
                        ColorMatrix = new Matrix5x4 { M14 = 0.2f * (float)k, M51 = 1, M52 = 1, M53 = 1 },
                    };
                    ds.DrawImage(grain);
                    Vignette(ds, W, H, 0.4 * k);
                    break;
                }

            case Alletra.Core.EffectKind.Vignette:
                Vignette(ds, W, H, 0.9 * k);
                break;

            case Alletra.Core.EffectKind.Letterbox:
                {
                    // Each bar is 11% of the height at full strength; at H 1080 that is 118.8 px.
                    var thickness = (float)(0.11 * H * Math.Min(1, k));
                    ds.FillRectangle(0, 0, (float)W, thickness, Microsoft.UI.Colors.Black);
                    ds.FillRectangle(0, (float)H - thickness, (float)W, thickness, Microsoft.UI.Colors.Black);
                    break;
                }

            case Alletra.Core.EffectKind.Vhs:
                Vhs(ds, W, H, local, k, amount);
                break;

            case Alletra.Core.EffectKind.GlowFrame:
                {
                    // A rounded frame is inset 1.8% of H and stroked with a three-stop gradient.
                    // The gradient's axis runs through the frame centre and rotates at 1.4 rad per
                    // second. A blurred copy goes under the sharp stroke, and both fade by k
                    // rather than by amount.
                    var inset = 0.018 * H;
                    var second = FromBrand(layer.Fill2, C(1, 0.37, 0.64, 1));
                    using var listA = new CanvasCommandList(ds);
                    using (var lr = listA.CreateDrawingSession())
                    {
                        var frame = new Rect(inset, inset, W - 2 * inset, H - 2 * inset);
                        using var clip = CanvasGeometry.CreateRoundedRectangle(lr, frame, (float)(0.03 * H), (float)(0.03 * H));
                        var t = local * 1.4;   // one lap per ~4.5 s
                        using var swept = new CanvasLinearGradientBrush(lr, new[]
                        {
                            new CanvasGradientStop { Position = 0, Color = accent },
                            new CanvasGradientStop { Position = 0.5f, Color = second },
                            new CanvasGradientStop { Position = 1, Color = accent },
                        })
                        {
                            StartPoint = new System.Numerics.Vector2((float)(W / 2 + Math.Cos(t) * W), Sy(H / 2 + Math.Sin(t) * H)),
                            EndPoint = new System.Numerics.Vector2((float)(W / 2 - Math.Cos(t) * W), Sy(H / 2 - Math.Sin(t) * H)),
                        };
                        lr.DrawGeometry(clip, swept, (float)(0.006 * H));
                    }
                    using var blur = new GaussianBlurEffect { Source = listA, BlurAmount = (float)(0.012 * H), BorderMode = EffectBorderMode.Soft };
                    using var fade = ds.CreateLayer((float)Math.Min(1, k));
                    ds.DrawImage(blur);
                    ds.DrawImage(listA);
                    break;
                }

            case Alletra.Core.EffectKind.Viewfinder:
                Bounded(0, d => Viewfinder(d, W, H, local));
                break;

            case Alletra.Core.EffectKind.Countdown:
                {
                    // count is 3 for local 0 to 1, 2 for 1 to 2, and then 1 from 2 on. fraction is
                    // the position within the current second and drives both the arc and the pop.
                    var count = Math.Max(1, 3 - (int)local);
                    var fraction = local - Math.Floor(local);
                    // The dim backdrop is drawn directly, so Bounded's fade does not apply to it
                    // twice.
                    ds.FillRectangle(0, 0, (float)W, (float)H, C(0, 0, 0, 0.45 * Math.Min(1, amount)));
                    Bounded(0, d =>
                    {
                        var cx = (float)(W / 2);
                        var cy = (float)(H / 2);
                        var radius = (float)(0.2 * H);
                        d.DrawEllipse(cx, cy, radius, radius, C(1, 1, 1, 0.18), (float)(0.012 * H));
                        using var path = new CanvasPathBuilder(d);
                        var sweep = 2 * Math.PI * fraction;
                        path.BeginFigure(cx, cy - radius);
                        // The arc runs clockwise from 12 o'clock. It switches to the large arc
                        // form past half a turn. For a near-zero sweep only the start point is
                        // added, which draws nothing visible.
                        if (sweep > 0.001)
                        {
                            var end = new Vector2((float)(cx + radius * Math.Sin(sweep)), (float)(cy - radius * Math.Cos(sweep)));
                            path.AddArc(end, radius, radius, 0, CanvasSweepDirection.Clockwise, sweep > Math.PI ? CanvasArcSize.Large : CanvasArcSize.Small);
                        }
                        path.EndFigure(CanvasFigureLoop.Open);
                        using var arc = CanvasGeometry.CreatePath(path);
                        d.DrawGeometry(arc, accent, (float)(0.012 * H), new CanvasStrokeStyle { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round });
                        // The digit starts 25% larger and shrinks to normal over the first quarter
                        // of each second. Example: fraction 0.1 gives a scale of 1.15.
                        var pop = 1 + 0.25 * Math.Max(0, 1 - fraction * 4);
                        using var format = new CanvasTextFormat
                        {
                            FontFamily = "Segoe UI Variable Display",
                            FontSize = (float)(0.22 * H * pop),
                            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                            HorizontalAlignment = CanvasHorizontalAlignment.Center,
                            VerticalAlignment = CanvasVerticalAlignment.Center,
                        };
                        using var text = new CanvasTextLayout(d, count.ToString(), format, (float)W, (float)H);
                        d.DrawTextLayout(text, 0, 0, Microsoft.UI.Colors.White);
                    });
                    break;
                }

            case Alletra.Core.EffectKind.ColorWash:
                {
                    // The second colour is Fill2, or a pink fallback when Fill2 does not resolve.
                    var second = FromBrand(layer.Fill2, C(1, 0.37, 0.64, 1));
                    ColorWash(ds, W, H, k, accent, second);
                    break;
                }
        }
    }

    /// <summary>
    /// Draws a four-pointed star from eight points that alternate between r and 0.18r, turned by
    /// rotation radians. cy is already in screen space, so the sine is subtracted.
    /// </summary>
    static void Star(CanvasDrawingSession d, double cx, double cy, double r, double rotation, Color color)
    {
        using var path = new CanvasPathBuilder(d);
        for (var i = 0; i < 8; i++)
        {
            var a = i * Math.PI / 4 + rotation;
            var rr = i % 2 == 0 ? r : r * 0.18;
            var p = new System.Numerics.Vector2((float)(cx + Math.Cos(a) * rr), (float)(cy - Math.Sin(a) * rr));
            if (i == 0) path.BeginFigure(p); else path.AddLine(p);
        }
        path.EndFigure(CanvasFigureLoop.Closed);
        using var geometry = CanvasGeometry.CreatePath(path);
        d.FillGeometry(geometry, color);
    }

    /// <summary>
    /// The heart's point sits at the bottom, at cy + 0.9s. Cubic curves rise to the outer sides and
    /// two radius-0.5s arcs form the lobes, so the shape spans cx - s to cx + s.
    /// </summary>
    static void Heart(CanvasDrawingSession d, double cx, double cy, double s, Color color)
    {
        using var path = new CanvasPathBuilder(d);
        path.BeginFigure((float)cx, (float)(cy + s * 0.9));
        path.AddCubicBezier(new System.Numerics.Vector2((float)(cx - s * 0.4), (float)(cy + s * 0.5)), new System.Numerics.Vector2((float)(cx - s), (float)(cy + s * 0.3)), new System.Numerics.Vector2((float)(cx - s), (float)(cy - s * 0.2)));
        path.AddArc(new System.Numerics.Vector2((float)cx, (float)(cy - s * 0.2)), (float)(s * 0.5), (float)(s * 0.5), 0, CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        path.AddArc(new System.Numerics.Vector2((float)(cx + s), (float)(cy - s * 0.2)), (float)(s * 0.5), (float)(s * 0.5), 0, CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        path.AddCubicBezier(new System.Numerics.Vector2((float)(cx + s), (float)(cy + s * 0.3)), new System.Numerics.Vector2((float)(cx + s * 0.4), (float)(cy + s * 0.5)), new System.Numerics.Vector2((float)cx, (float)(cy + s * 0.9)));
        path.EndFigure(CanvasFigureLoop.Closed);
        using var geometry = CanvasGeometry.CreatePath(path);
        d.FillGeometry(geometry, color);
    }

    /// <summary>
    /// The shade is clear out to 55% of the gradient radius and darkens to strength * 0.85 at the
    /// edge, capped at 1. The radius is 0.62 * 1.35 times the longer side. Example: at 1920x1080 it
    /// is about 1607, so the centre stays clear for about 884 px.
    /// </summary>
    static void Vignette(CanvasDrawingSession ds, double W, double H, double strength)
    {
        var radius = (float)(0.62 * Math.Max(W, H));
        using var shade = new CanvasRadialGradientBrush(ds, new[]
        {
            new CanvasGradientStop { Position = 0.55f, Color = C(0, 0, 0, 0) },
            new CanvasGradientStop { Position = 1f, Color = C(0, 0, 0, Math.Min(1, strength * 0.85)) },
        })
        {
            Center = new Vector2((float)(W / 2), (float)(H / 2)),
            RadiusX = radius * 1.35f,
            RadiusY = radius * 1.35f,
        };
        ds.FillRectangle(0, 0, (float)W, (float)H, shade);
    }

    /// <summary>
    /// When behind exists, a red-only copy is shifted sideways and added to a copy with green and
    /// blue only. That yields a colour fringe, saturation is raised to 1.25, and the result is
    /// drawn opaque over the frame. The shift swings between 0.4 and 1.6 times 0.004 * W * k; at W
    /// 1920 with k 1 that is about 3.1 to 12.3 px.
    /// </summary>
    void Vhs(CanvasDrawingSession ds, double W, double H, double local, double k, double amount)
    {
        if (behind is not null)
        {
            // Red channel shifted sideways, added back onto green and blue.
            using var red = new ColorMatrixEffect
            {
                Source = behind,
                ColorMatrix = new Matrix5x4 { M11 = 1, M22 = 0, M33 = 0, M44 = 1 },
            };
            var xShift = (float)(0.004 * W * k * (1 + 0.6 * Math.Sin(local * 9)));
            using var redShifted = new Transform2DEffect
            {
                Source = red,
                TransformMatrix = System.Numerics.Matrix3x2.CreateTranslation(xShift, 0),
            };
            using var blue = new ColorMatrixEffect
            {
                Source = behind,
                ColorMatrix = new Matrix5x4 { M11 = 0, M22 = 1, M33 = 1, M44 = 1 },
            };
            using var sum = new ArithmeticCompositeEffect
            {
                Source1 = redShifted,
                Source2 = blue,
                Source1Amount = 1,
                Source2Amount = 1,
                MultiplyAmount = 0,
                Offset = 0,
            };
            using var saturated = new SaturationEffect { Source = sum, Saturation = 1.25f };
            ds.DrawImage(saturated);
        }

        // Scanlines are dark bands max(1.5, H/360) tall with an equal gap between them. At H 1080
        // that means 3 px dark and 3 px clear, at alpha 0.18k.
        var scaleH = Math.Max(1.5, H / 360d);
        var band = 0.0;
        while (band < H)
        {
            ds.FillRectangle(0, (float)band, (float)W, (float)scaleH, C(0, 0, 0, 0.18 * k));
            band += scaleH * 2;
        }

        using var tag = new CanvasTextFormat { FontFamily = "Cascadia Mono", FontSize = (float)(0.045 * H), FontWeight = Microsoft.UI.Text.FontWeights.Bold };
        using (ds.CreateLayer((float)Math.Min(1, amount)))
        {
            var ink = C(1, 1, 1, 0.85);
            ds.DrawText("PLAY ▶", (float)(0.05 * W), (float)(0.05 * H), ink, tag);
            // Shows minutes and seconds of local time after a fixed 00 hour field; for example,
            // local 75.4 gives 00:01:15. The text fades by amount.
            ds.DrawText($"00:{(int)local / 60:00}:{(int)local % 60:00}", (float)(0.05 * W), (float)(H - 0.1 * H), ink, tag);
        }
    }

    /// <summary>
    /// Draws four corner brackets, using sign pairs so each bracket points into the frame, plus a
    /// blinking REC dot, a timecode and centre ticks. The dot is visible whenever the whole number
    /// of half seconds elapsed is even, so it flashes once per second.
    /// </summary>
    static void Viewfinder(CanvasDrawingSession d, double W, double H, double local)
    {
        var inset = 0.06 * H;
        var len = 0.07 * H;
        var color = C(1, 1, 1, 0.9);
        using var style = new CanvasStrokeStyle { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round };
        foreach (var corner in new (double x, double y, double sx, double sy)[] { (inset, inset, 1, 1), (W - inset, inset, -1, 1), (inset, H - inset, 1, -1), (W - inset, H - inset, -1, -1) })
        {
            d.DrawLine((float)(corner.x + corner.sx * len), (float)corner.y, (float)corner.x, (float)corner.y, color, (float)(0.004 * H), style);
            d.DrawLine((float)corner.x, (float)corner.y, (float)corner.x, (float)(corner.y + corner.sy * len), color, (float)(0.004 * H), style);
        }
        if ((int)(local * 2) % 2 == 0) d.FillEllipse((float)(inset + 0.032 * H), (float)(inset + 0.077 * H), (float)(0.012 * H), (float)(0.012 * H), C(1, 0.23, 0.19));
        using var tag = new CanvasTextFormat { FontFamily = "Cascadia Mono", FontSize = (float)(0.03 * H), FontWeight = Microsoft.UI.Text.FontWeights.Bold };
        d.DrawText("REC", (float)(inset + 0.055 * H), (float)(inset + 0.03 * H), Microsoft.UI.Colors.White, tag);
        // Frames are counted at 30 per second; local 2.5 gives 00:00:02:15. The measured layout
        // width is used to right-align the code against the inset.
        var frame = (int)(local * 30) % 30;
        var code = $"00:{(int)local / 60:00}:{(int)local % 60:00}:{frame:00}";
        using var layout = new CanvasTextLayout(d, code, tag, 1000, 100);
        d.DrawTextLayout(layout, (float)(W - inset - 0.02 * H - layout.LayoutBounds.Width), (float)(inset + 0.03 * H), Microsoft.UI.Colors.White);
        // center ticks
        var cx = W / 2;
        var cy = H / 2;
        var tick = 0.02 * H;
        d.DrawLine((float)(cx - tick), (float)cy, (float)(cx + tick), (float)cy, color, (float)(0.002 * H));
        d.DrawLine((float)cx, (float)(cy - tick), (float)cx, (float)(cy + tick), color, (float)(0.002 * H));
    }

    /// <summary>
    /// Without behind, the diagonal gradient from bottom-left to top-right is painted directly.
    /// With behind, the gradient is soft-light blended onto the frame and drawn at opacity min(1,
    /// 1.6k); for example, k 0.5 gives 0.8.
    /// </summary>
    void ColorWash(CanvasDrawingSession ds, double W, double H, double k, Color a, Color b)
    {
        using var wash = new CanvasLinearGradientBrush(ds, a, b) { StartPoint = new System.Numerics.Vector2(0, (float)H), EndPoint = new System.Numerics.Vector2((float)W, 0) };
        if (behind is null)
        {
            ds.FillRectangle(0, 0, (float)W, (float)H, wash);
            return;
        }
        // Soft-light the gradient over the frame.
        using var tint = new CanvasCommandList(ds);
        using (var s = tint.CreateDrawingSession())
            s.FillRectangle(0, 0, (float)W, (float)H, wash);
        using var soft = new BlendEffect { Background = behind, Foreground = tint, Mode = BlendEffectMode.SoftLight };
        ds.DrawImage(soft, 0, 0, new Rect(0, 0, W, H), (float)Math.Min(1, k * 1.6));
    }
}
