/*
 * Composites scene transitions over the whole frame. DrawWithTransitions builds the frame in work,
 * starting from behind. Overlays without a running transition draw straight into work. For a
 * transitioning scene, it copies work into before, draws the same copy plus the scene into after,
 * and Transition blends the two back into work. Outgoing scenes swap the arguments, so a is always
 * the picture at the start of the transition and b the picture at its end. The three targets are
 * reused between frames and rebuilt only when the size changes.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.Render;

internal sealed partial class OverlayPainter
{
    // ── Transitions: composite the outgoing and incoming scenes over the whole frame ─────────────

    CanvasRenderTarget? work;
    /// <summary>
    /// Snapshot of the accumulated frame without the transitioning scene.
    /// </summary>
    CanvasRenderTarget? before;
    /// <summary>
    /// The same snapshot with the transitioning scene drawn on it.
    /// </summary>
    CanvasRenderTarget? after;

    /// <summary>
    /// True when any overlay in the plan is inside its transition-in or transition-out window.
    /// </summary>
    public static bool HasActiveTransition(Alletra.Core.FramePlan plan) =>
        plan.Overlays.Any(o => ActiveTransition(o) is not null);

    /// <summary>The running transition of a scene, if any: its kind, its progress over the transition
    /// window (capped at half the clip) and whether the scene is the outgoing one.</summary>
    static (Alletra.Core.SceneTransition Kind, double Progress, bool Outgoing)? ActiveTransition(Alletra.Core.OverlayPlan op)
    {
        var clip = op.Clip;
        if (!clip.IsScene) return null;
        // The window is capped at half the clip so the in and out windows never overlap. Example:
        // a 2 s clip with a 1.5 s transition gets a 1 s window. At t 0.25 the in-progress is 0.25;
        // at t 1.6 the out-progress is 1 - 0.4/1 = 0.6.
        var effective = Math.Min(clip.TransitionDuration, clip.Duration / 2);
        var t = op.LocalTime;
        if (clip.TransitionIn is { } kindIn && t < effective) return (kindIn, t / effective, false);
        if (clip.TransitionOut is { } kindOut && clip.Duration - t < effective) return (kindOut, 1 - (clip.Duration - t) / effective, true);
        return null;
    }

    /// <summary>
    /// Reuses the slot at the same pixel size; otherwise it disposes the old target and creates one
    /// at 96 DPI, so its pixel size equals w by h.
    /// </summary>
    static CanvasRenderTarget Target(ref CanvasRenderTarget? slot, CanvasDevice device, int w, int h)
    {
        if (slot is null || (int)slot.SizeInPixels.Width != w || (int)slot.SizeInPixels.Height != h)
        {
            slot?.Dispose();
            slot = new CanvasRenderTarget(device, w, h, 96);
        }
        return slot;
    }

    void DrawWithTransitions(CanvasDrawingSession ds, Alletra.Core.FramePlan plan, Alletra.Core.BrandKit brand)
    {
        var W = (int)plan.Width;
        var H = (int)plan.Height;
        var current = Target(ref work, device, W, H);
        var accumulate = current.CreateDrawingSession();
        try
        {
            // Callers reach this method only when behind is set.
            accumulate.DrawImage(behind!);

            foreach (var op in plan.Overlays)
            {
                try
                {
                    // An error in one overlay is logged and the loop moves to the next. accumulate
                    // is reopened in the inner finally, so the outer finally always disposes a
                    // live session.
                    if (ActiveTransition(op) is not { } active)
                    {
                        DrawOverlay(accumulate, op, brand, plan);
                        continue;
                    }
                    var (kind, raw, outgoing) = active;
                    // The frame without the scene and the frame with it, then the transition between them.
                    var otherTarget = Target(ref before, device, W, H);
                    var oursTarget = Target(ref after, device, W, H);
                    // before is a snapshot of current without this scene; after is that snapshot
                    // with the scene drawn. current's session is closed while it is read.
                    accumulate.Dispose();
                    try
                    {
                        using (var s = otherTarget.CreateDrawingSession()) s.DrawImage(current);
                        using (var s = oursTarget.CreateDrawingSession())
                        {
                            s.DrawImage(current);
                            DrawOverlay(s, op, brand, plan);
                        }
                    }
                    finally { accumulate = current.CreateDrawingSession(); }
                    // Outgoing: the scene leaves, so with-scene is a and without-scene is b.
                    // Incoming: the roles are reversed.
                    if (outgoing) Transition(accumulate, kind, oursTarget, otherTarget, raw, W, H);
                    else Transition(accumulate, kind, otherTarget, oursTarget, raw, W, H);
                }
                catch (Exception error) { CrashLog.Write("overlay", error, op.Clip.Title); }
            }
        }
        finally { accumulate.Dispose(); }
        // The finished composite is copied onto the caller's session after its own session closes.
        ds.DrawImage(current);
    }

    static Color Black(double alpha = 1) => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), 0, 0, 0);

    /// <summary>
    /// Rotates and scales about the frame centre.
    /// </summary>
    static System.Numerics.Matrix3x2 Around(double scale, double angle, double W, double H) =>
        System.Numerics.Matrix3x2.CreateTranslation((float)(-W / 2), (float)(-H / 2))
        * System.Numerics.Matrix3x2.CreateRotation((float)angle)
        * System.Numerics.Matrix3x2.CreateScale((float)scale)
        * System.Numerics.Matrix3x2.CreateTranslation((float)(W / 2), (float)(H / 2));

    /// <summary>
    /// Skips images that are almost transparent. An optional transform is applied through a
    /// soft-bordered effect, and alpha is capped at 1.
    /// </summary>
    static void Paint(CanvasDrawingSession ds, ICanvasImage image, Rect full, double alpha = 1, System.Numerics.Matrix3x2? transform = null)
    {
        if (alpha <= 0.001) return;
        if (transform is { } m)
        {
            using var positioned = new Transform2DEffect { Source = image, TransformMatrix = m, BorderMode = EffectBorderMode.Soft };
            ds.DrawImage(positioned, 0, 0, full, (float)Math.Min(1, alpha));
        }
        else ds.DrawImage(image, 0, 0, full, (float)Math.Min(1, alpha));
    }

    /// <summary>
    /// Returns the same image below sigma 0.3; otherwise it returns a new effect the caller must
    /// dispose, which the reference comparison later checks.
    /// </summary>
    static ICanvasImage Blurred(ICanvasImage image, double sigma) => sigma < 0.3
        ? image
        : new GaussianBlurEffect { Source = image, BlurAmount = (float)sigma, BorderMode = EffectBorderMode.Hard };

    void Transition(CanvasDrawingSession ds, Alletra.Core.SceneTransition kind, ICanvasImage a, ICanvasImage b, double raw, double W, double H)
    {
        var p = Math.Clamp(raw, 0, 1);
        // e is a cubic ease-in-out: p 0.25 gives 0.0625 and p 0.75 gives 0.9375. peak is zero at
        // both ends and 1 at the midpoint, and drives effects that swell and fade back.
        var e = p < 0.5 ? 4 * p * p * p : 1 - Math.Pow(-2 * p + 2, 3) / 2;
        var peak = Math.Sin(Math.PI * p);
        var full = new Rect(0, 0, W, H);
        switch (kind)
        {
            case Alletra.Core.SceneTransition.Crossfade:
                // Crossfade draws b over a at alpha e.
                Paint(ds, a, full);
                Paint(ds, b, full, e);
                break;
            case Alletra.Core.SceneTransition.BlurDissolve:
                // Blur swells to 3.5% of H at the midpoint, about 37.8 at H 1080.
                var sigma = peak * 0.035 * H;
                var blurredA = Blurred(a, sigma);
                var blurredB = Blurred(b, sigma);
                Paint(ds, blurredA, full);
                Paint(ds, blurredB, full, e);
                if (blurredA != a) (blurredA as IDisposable)?.Dispose();
                if (blurredB != b) (blurredB as IDisposable)?.Dispose();
                break;
            case Alletra.Core.SceneTransition.Push:
                Push(ds, a, b, e, W, H);
                break;
            case Alletra.Core.SceneTransition.Swipe:
                var swing = peak * 0.09 * W;
                // A horizontal directional blur of up to 9% of W over the push, halved for the
                // effect's amount. Under 1 px of swing the push is drawn plain.
                if (swing < 1) { Push(ds, a, b, e, W, H); break; }
                using (var list = new CanvasCommandList(ds))
                {
                    using (var s = list.CreateDrawingSession()) Push(s, a, b, e, W, H);
                    using var blur = new DirectionalBlurEffect { Source = list, BlurAmount = (float)(swing / 2), Angle = 0, BorderMode = EffectBorderMode.Hard };
                    ds.DrawImage(blur);
                }
                break;
            case Alletra.Core.SceneTransition.SlideOver:
                // a shrinks to 94% and darkens by up to 45%. b rises from the bottom with its top
                // at H(1 - e), its rounded corners flattening as it arrives, and a soft shadow
                // sits just above its top edge.
                var outScale = 1 - 0.06 * e;
                ds.FillRectangle(full, Microsoft.UI.Colors.Black);
                Paint(ds, a, full, 1, Around(outScale, 0, W, H));
                ds.FillRectangle(full, Black(0.45 * e));
                var zoomTop = H * (1 - e);
                using (var shadowList = new CanvasCommandList(ds))
                {
                    using (var s = shadowList.CreateDrawingSession()) s.FillRectangle(0, (float)(zoomTop - 0.01 * H), (float)W, (float)H, Black(1));
                    using var zoomShadow = new GaussianBlurEffect { Source = shadowList, BlurAmount = (float)(0.03 * H), BorderMode = EffectBorderMode.Soft };
                    ds.DrawImage(zoomShadow, 0, 0, full, 0.6f);
                }
                using (var clip = CanvasGeometry.CreateRoundedRectangle(ds, new Rect(0, zoomTop, W, H), (float)((1 - e) * 0.04 * H), (float)((1 - e) * 0.04 * H)))
                using (ds.CreateLayer(1, clip))
                    ds.DrawImage(b, 0, (float)zoomTop);
                break;
            case Alletra.Core.SceneTransition.ZoomThrough:
                // On black, a grows to 1.6x while fading out and b grows from 0.86x to 1x while
                // fading in.
                ds.FillRectangle(full, Microsoft.UI.Colors.Black);
                Paint(ds, a, full, 1 - e, Around(1 + 0.6 * e, 0, W, H));
                Paint(ds, b, full, e, Around(0.86 + 0.14 * e, 0, W, H));
                break;
            case Alletra.Core.SceneTransition.Iris:
                Paint(ds, a, full);
                // The circle opens from the centre to half the diagonal, so it reaches the corners
                // at e = 1; at 1920x1080 that is about 1101 px. The last 2% of H is a soft edge. A
                // faint white ring at peak strength follows it.
                var reach = Math.Sqrt(W * W + H * H) / 2 * e;
                var clear = Math.Max(0, reach - 0.02 * H);
                using (var iris = new CanvasRadialGradientBrush(ds, new[]
                {
                    new CanvasGradientStop { Position = 0, Color = Microsoft.UI.Colors.White },
                    new CanvasGradientStop { Position = (float)Math.Clamp(clear / (reach + 1), 0, 1), Color = Microsoft.UI.Colors.White },
                    new CanvasGradientStop { Position = 1, Color = Microsoft.UI.Colors.Transparent },
                })
                {
                    Center = new System.Numerics.Vector2((float)(W / 2), (float)(H / 2)),
                    RadiusX = (float)(reach + 1),
                    RadiusY = (float)(reach + 1),
                })
                using (ds.CreateLayer(iris, full))
                    ds.DrawImage(b);
                // border
                var ring = reach + 0.02 * H;
                if (ring > 1)
                {
                    using var border = new CanvasRadialGradientBrush(ds, new[]
                    {
                        new CanvasGradientStop { Position = 0, Color = Microsoft.UI.Colors.Transparent },
                        new CanvasGradientStop { Position = (float)Math.Clamp(reach / ring, 0, 1), Color = Microsoft.UI.Colors.Transparent },
                        new CanvasGradientStop { Position = (float)Math.Clamp((reach + 0.004 * H) / ring, 0, 1), Color = Color.FromArgb((byte)Math.Round(0.35 * peak * 255), 255, 255, 255) },
                        new CanvasGradientStop { Position = 1, Color = Microsoft.UI.Colors.Transparent },
                    })
                    {
                        Center = new System.Numerics.Vector2((float)(W / 2), (float)(H / 2)),
                        RadiusX = (float)ring,
                        RadiusY = (float)ring,
                    };
                    ds.FillRectangle(full, border);
                }
                break;
            case Alletra.Core.SceneTransition.SoftWipe:
                Paint(ds, a, full);
                // The gradient mask's front moves from -0.2 to 1.2 times (W + H), sliding a soft
                // diagonal edge across the frame so b is revealed from the lower left.
                var span = W + H;
                var front = -0.2 * span + 1.4 * span * e;
                using (var mask = new CanvasLinearGradientBrush(ds, Microsoft.UI.Colors.White, Microsoft.UI.Colors.Transparent)
                {
                    StartPoint = new System.Numerics.Vector2((float)(front - 0.12 * span), (float)H),
                    EndPoint = new System.Numerics.Vector2((float)front, (float)(H - 0.3 * span)),
                })
                using (ds.CreateLayer(mask, full))
                    ds.DrawImage(b);
                break;
            case Alletra.Core.SceneTransition.Spin:
                using (var spun = new CanvasCommandList(ds))
                {
                    using (var s = spun.CreateDrawingSession())
                    {
                        s.FillRectangle(full, Microsoft.UI.Colors.Black);
                        // a shrinks toward 0.65x while turning 36 degrees, and b grows from 0.65x,
                        // turning back from -36 degrees. The result is blurred around the midpoint
                        // when peak exceeds 0.05.
                        Paint(s, a, full, 1 - e, Around(1 - 0.35 * e, e * Math.PI / 5, W, H));
                        Paint(s, b, full, e, Around(0.65 + 0.35 * e, -(1 - e) * Math.PI / 5, W, H));
                    }
                    if (peak > 0.05)
                    {
                        using var motion = new GaussianBlurEffect { Source = spun, BlurAmount = (float)(peak * 0.006 * H), BorderMode = EffectBorderMode.Hard };
                        ds.DrawImage(motion);
                    }
                    else ds.DrawImage(spun);
                }
                break;
            case Alletra.Core.SceneTransition.Glitch:
                // Shows a in the first half and b in the second.
                Glitch(ds, p < 0.5 ? a : b, p, peak, W, H);
                break;
            case Alletra.Core.SceneTransition.LightLeak:
                Paint(ds, a, full);
                Paint(ds, b, full, e);
                // A crossfade with an additive orange radial flare whose centre sweeps from 15% to
                // 85% of the width.
                using (var leak = new CanvasRadialGradientBrush(ds, Color.FromArgb((byte)Math.Round(0.85 * peak * 255), 255, 158, 64), Color.FromArgb(0, 255, 51, 115))
                {
                    Center = new System.Numerics.Vector2((float)(W * (0.15 + 0.7 * p)), (float)(H * 0.3)),
                    RadiusX = (float)(0.9 * W),
                    RadiusY = (float)(0.9 * W),
                })
                {
                    var blend = ds.Blend;
                    ds.Blend = CanvasBlend.Add;
                    ds.FillRectangle(full, leak);
                    ds.Blend = blend;
                }
                break;
            case Alletra.Core.SceneTransition.Flash:
                // The picture switches at the midpoint under a white flash whose alpha is peak
                // raised to 1.5.
                Paint(ds, p < 0.5 ? a : b, full);
                ds.FillRectangle(full, Color.FromArgb((byte)Math.Round(Math.Pow(peak, 1.5) * 255), 255, 255, 255));
                break;
            case Alletra.Core.SceneTransition.DipToBlack:
                // In the first half, black over a reaches full opacity at p 0.5, where e is 0.5.
                // In the second half, b fades in over black as e goes from 0.5 to 1.
                if (p < 0.5)
                {
                    Paint(ds, a, full);
                    ds.FillRectangle(full, Black(e * 2));
                }
                else
                {
                    ds.FillRectangle(full, Microsoft.UI.Colors.Black);
                    Paint(ds, b, full, (e - 0.5) * 2);
                }
                break;
            case Alletra.Core.SceneTransition.PageCurl:
                Paint(ds, b, full);
                // b lies underneath, and a is drawn only inside the Diagonal region, whose slanted
                // edge moves right with e. A dark line traces that edge.
                var edge = -0.1 * (W + H) + 1.2 * (W + H) * e;
                using (var diag = Diagonal(ds, W, H, edge))
                {
                    using (ds.CreateLayer(1, diag))
                        ds.DrawImage(a);
                    var crest = 0.3 * (W + H);
                    ds.DrawLine((float)edge, (float)H, (float)(edge + crest), (float)(H - crest), Black(0.3 * Math.Max(peak, 0.3)), (float)(0.008 * H));
                }
                break;
            case Alletra.Core.SceneTransition.Ripple:
                Paint(ds, a, full);
                Paint(ds, b, full, e);
                // A crossfade plus a white ring that grows to half the diagonal, with a stroke of
                // 1.5% of W.
                var haloRadius = Math.Sqrt(W * W + H * H) / 2 * e;
                ds.DrawEllipse((float)(W / 2), (float)(H / 2), (float)haloRadius, (float)haloRadius, Color.FromArgb((byte)Math.Round(0.3 * peak * 255), 255, 255, 255), (float)(0.1 * W * 0.15));
                break;
            default:
                Paint(ds, a, full);
                // Blinds: slats are 6% of W tall, and each reveals b from left to right. Later
                // rows lag by up to 0.3: row 0 completes at e of about 0.77, and the last row
                // starts at about 0.23 and completes at 1.
                var slat = 0.06 * W;
                var rows = (int)Math.Ceiling(H / slat);
                for (var r = 0; r < rows; r++)
                {
                    var local = Math.Clamp(e * 1.3 - 0.3 * r / Math.Max(1, rows - 1), 0, 1);
                    if (local <= 0) continue;
                    using (ds.CreateLayer(1, new Rect(0, r * slat, W * local, slat)))
                        ds.DrawImage(b);
                }
                break;
        }
    }

    /// <summary>
    /// a slides left by W * e while b enters from the right edge, both clipped to the frame.
    /// </summary>
    static void Push(CanvasDrawingSession ds, ICanvasImage a, ICanvasImage b, double e, double W, double H)
    {
        using (ds.CreateLayer(1, new Rect(0, 0, W, H)))
        {
            ds.DrawImage(a, (float)(-W * e), 0);
            ds.DrawImage(b, (float)(W * (1 - e)), 0);
        }
    }

    /// <summary>
    /// Traces a closed region bounded by the slanted edge from (edge, H) up to (edge + crest, H -
    /// crest). It extends 10 px past the right and bottom of the frame, so no unclipped strip is
    /// left at those sides.
    /// </summary>
    static CanvasGeometry Diagonal(ICanvasResourceCreator creator, double W, double H, double edge)
    {
        using var path = new CanvasPathBuilder(creator);
        var crest = 0.3 * (W + H);
        path.BeginFigure((float)edge, (float)H);
        path.AddLine((float)(edge + crest), (float)(H - crest));
        path.AddLine((float)(W + crest + 10), (float)(H - crest));
        path.AddLine((float)(W + crest + 10), (float)(H + 10));
        path.AddLine((float)edge, (float)(H + 10));
        path.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(path);
    }

    static void Glitch(CanvasDrawingSession ds, ICanvasImage baseImage, double p, double bell, double W, double H)
    {
        var full = new Rect(0, 0, W, H);
        if (bell < 0.05)
        {
            Paint(ds, baseImage, full);
            return;
        }
        // The red channel moves right and green plus blue move left by up to 2.5% of W, and the
        // two are summed into a fringed image. Below a bell of 0.05 the base image is drawn plain.
        var shake = (float)(bell * 0.025 * W);
        using var redLayer = new ColorMatrixEffect { Source = baseImage, ColorMatrix = new Matrix5x4 { M11 = 1, M44 = 1 } };
        using var redScene = new Transform2DEffect { Source = redLayer, TransformMatrix = System.Numerics.Matrix3x2.CreateTranslation(shake, 0) };
        using var blueLayer = new ColorMatrixEffect { Source = baseImage, ColorMatrix = new Matrix5x4 { M22 = 1, M33 = 1, M44 = 1 } };
        using var blueScene = new Transform2DEffect { Source = blueLayer, TransformMatrix = System.Numerics.Matrix3x2.CreateTranslation(-shake, 0) };
        using var channelShake = new ArithmeticCompositeEffect { Source1 = redScene, Source2 = blueScene, Source1Amount = 1, Source2Amount = 1, MultiplyAmount = 0, Offset = 0 };
        ds.DrawImage(channelShake, 0, 0, full);

        for (var i = 0; i < 7; i++)
        {
            // The seed changes with floor(p * 14), so the band pattern jumps 14 times over the
            // transition. Each of the seven slots from the bottom shows a band only when its hash
            // exceeds 0.45. A band is 30 to 80% of a slot tall and is shifted by (hash - 0.7) *
            // 12% of W * bell, to the left or to the right.
            var seed = Math.Sin(i * 12.9898 + Math.Floor(p * 14) * 78.233) * 43758.5453;
            var probability = seed - Math.Floor(seed);
            if (probability <= 0.45) continue;
            var bandH = H / 7 * (0.3 + probability * 0.5);
            var bandTop = H - H * i / 7 - bandH;
            var displace = (float)((probability - 0.7) * 0.12 * W * bell);
            using (ds.CreateLayer(1, new Rect(0, bandTop, W, bandH)))
                ds.DrawImage(baseImage, displace, 0);
        }
    }
}
