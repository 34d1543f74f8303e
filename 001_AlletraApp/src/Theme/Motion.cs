/*
 * Starts composition animations on an element's own Scale, Translation and Opacity, and blends
 * brush colors with a timer. Every animation bounds its duration or spring period against the
 * class constants, so callers can pass generous values and still get short motion. Enter combines
 * ScaleTo, Move and Fade with one shared, capped delay. Pressable and Hover wire pointer events to
 * Scale or to caller actions. All work uses the compositor and dispatcher queue of the calling
 * thread, so calls belong on the UI thread.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Alletra.App.Theme;

/// <summary>Motion helpers aligned with the shipped Motion spec: short springs where appropriate, bounded scale, direct opacity.</summary>
internal static class Motion
{
    /// <summary>
    /// Bounds in seconds that the methods below clamp to, except SpringDampingMin, which is a
    /// damping floor, and EnterTravelMax, which is the longest starting offset Enter allows.
    /// </summary>
    public const double SnappyMax = 0.120;
    public const double SpringMax = 0.160;
    public const double SpringDampingMin = 0.8;
    public const double FadeMax = 0.150;
    public const double MoveMax = 0.180;
    public const double TintMax = 0.120;
    public const double EnterDuration = 0.150;
    public const double EnterDelayMax = 0.050;
    public const float EnterTravelMax = 6;

    public static Compositor Compositor => CompositionTarget.GetCompositorForCurrentThread();
    /// <summary>
    /// Ignores its element argument and returns the current thread's compositor.
    /// </summary>
    private static Compositor C(UIElement _) => Compositor;

    // ── Springs
    public static void Spring(UIElement e, string property, System.Numerics.Vector3 to,
        double response = 0.5, double damping = 0.86, double delay = 0)
    {
        var a = C(e).CreateSpringVector3Animation();
        a.Target = property;
        a.FinalValue = to;
        // Period is capped at SpringMax and damping is floored at SpringDampingMin, so the default
        // response of 0.5 runs as 0.16 s, and Pressable's release damping of 0.7 runs as 0.8.
        a.Period = TimeSpan.FromSeconds(Math.Clamp(response, .01, SpringMax));
        a.DampingRatio = (float)Math.Max(damping, SpringDampingMin);
        if (delay > 0) a.DelayTime = TimeSpan.FromSeconds(delay);
        e.StartAnimation(a);
    }

    public static void Spring(UIElement e, string property, float to,
        double response = 0.5, double damping = 0.86, double delay = 0)
    {
        var a = C(e).CreateSpringScalarAnimation();
        a.Target = property;
        a.FinalValue = to;
        a.Period = TimeSpan.FromSeconds(Math.Clamp(response, .01, SpringMax));
        a.DampingRatio = (float)Math.Max(damping, SpringDampingMin);
        if (delay > 0) a.DelayTime = TimeSpan.FromSeconds(delay);
        e.StartAnimation(a);
    }

    // ── Snappy ease (hover/press response)
    public static void Snappy(UIElement e, string property, System.Numerics.Vector3 to, double duration = .5)
    {
        var c = C(e); var a = c.CreateVector3KeyFrameAnimation();
        a.Target = property;
        a.InsertKeyFrame(1f, to, c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(.2f, .9f), new System.Numerics.Vector2(.25f, 1)));
        // Capped at 0.12 s, so the default of .5 runs as 0.12 s.
        a.Duration = TimeSpan.FromSeconds(Math.Min(duration, .12));
        e.StartAnimation(a);
    }

    public static void Snappy(UIElement e, string property, float to, double duration = .5)
    {
        var c = C(e); var a = c.CreateScalarKeyFrameAnimation();
        a.Target = property;
        a.InsertKeyFrame(1f, to, c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(.2f, .9f), new System.Numerics.Vector2(.25f, 1)));
        a.Duration = TimeSpan.FromSeconds(Math.Min(duration, .12));
        e.StartAnimation(a);
    }

    // ── Scale / Fade / Move / ScaleTo / GrowX
    public static void Scale(UIElement e, double to = 1, double response = .3, double damping = .8)
    {
        // Centers scaling on the element's middle. Before layout, ActualWidth and ActualHeight are
        // 0, so scaling then pivots on the top-left corner.
        if (e is FrameworkElement fe)
            e.CenterPoint = new System.Numerics.Vector3((float)fe.ActualWidth / 2f, (float)fe.ActualHeight / 2f, 0);
        Spring(e, "Scale", new System.Numerics.Vector3((float)to, (float)to, 1), response, damping);
    }

    public static void Fade(UIElement e, double to, double duration = .12, double delay = 0)
    {
        var c = C(e);
        var a = c.CreateScalarKeyFrameAnimation();
        a.Target = "Opacity";
        a.InsertKeyFrame(1f, (float)to, c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(.0f, 0), new System.Numerics.Vector2(.58f, 1)));
        a.Duration = TimeSpan.FromSeconds(Math.Clamp(duration, .01, FadeMax));
        if (delay > 0) a.DelayTime = TimeSpan.FromSeconds(delay);
        e.StartAnimation(a);
    }

    public static void Move(UIElement e, System.Numerics.Vector3 to, double duration, double delay = 0)
    {
        var c = C(e);
        var a = c.CreateVector3KeyFrameAnimation();
        a.Target = "Translation";
        a.InsertKeyFrame(1f, to, c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(.2f, .9f), new System.Numerics.Vector2(.25f, 1)));
        a.Duration = TimeSpan.FromSeconds(Math.Clamp(duration, .01, MoveMax));
        if (delay > 0) a.DelayTime = TimeSpan.FromSeconds(delay);
        e.StartAnimation(a);
    }

    public static void ScaleTo(UIElement e, float to, double duration, double delay = 0)
    {
        var c = C(e);
        var a = c.CreateVector3KeyFrameAnimation();
        a.Target = "Scale";
        a.InsertKeyFrame(1f, new System.Numerics.Vector3(to, to, 1), c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(.2f, .9f), new System.Numerics.Vector2(.25f, 1)));
        a.Duration = TimeSpan.FromSeconds(Math.Clamp(duration, .01, MoveMax));
        if (delay > 0) a.DelayTime = TimeSpan.FromSeconds(delay);
        e.StartAnimation(a);
    }

    public static void GrowX(FrameworkElement e, double duration = .9, double delay = .1)
    {
        // When allowed, waits for Loaded and then collapses the element to zero width anchored at
        // its left edge before animating it to full size. Duration is capped at 0.3 s and delay at
        // EnterDelayMax, so the defaults of .9 and .1 run as 0.3 and 0.05.
        if (!WindowEntrance.Enabled || WindowEntrance.Reduced) return;
        e.Loaded += (_, _) =>
        {
            e.CenterPoint = System.Numerics.Vector3.Zero;
            e.Scale = new System.Numerics.Vector3(0, 1, 1);
            var c = C(e);
            var a = c.CreateVector3KeyFrameAnimation();
            a.Target = "Scale";
            a.InsertKeyFrame(1f, System.Numerics.Vector3.One, c.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(.16f, .84f), new System.Numerics.Vector2(.3f, 1)));
            a.Duration = TimeSpan.FromSeconds(Math.Min(duration, 0.3));
            a.DelayTime = TimeSpan.FromSeconds(Math.Min(delay, EnterDelayMax));
            e.StartAnimation(a);
        };
    }

    // ── UI feedback
    public static void Enter(UIElement e, System.Numerics.Vector3 from,
        double response = .5, double damping = .86, double delay = 0, double fromScale = 1)
    {
        // Longer offsets keep their direction but shrink to EnterTravelMax. For example, (8, 6, 0)
        // has length 10 and becomes (4.8, 3.6, 0).
        delay = Math.Min(delay, EnterDelayMax);
        if (from.Length() > EnterTravelMax) from *= EnterTravelMax / from.Length();
        e.Translation = from; e.Opacity = 0;
        if (fromScale != 1)
        {
            if (e is FrameworkElement fe)
                e.CenterPoint = new System.Numerics.Vector3((float)fe.ActualWidth / 2f, (float)fe.ActualHeight / 2f, 0);
            // The starting scale never goes below .985, so a fromScale of 0.9 starts at 0.985.
            e.Scale = new System.Numerics.Vector3((float)Math.Max(fromScale, .985), (float)Math.Max(fromScale, .985), 1);
            ScaleTo(e, 1, EnterDuration, delay);
        }
        // Move and ScaleTo both run for EnterDuration. The fade's .105 s is already under FadeMax,
        // so all three finish close together after the same delay.
        Move(e, System.Numerics.Vector3.Zero, EnterDuration, delay);
        Fade(e, 1, .105, delay);
    }

    /// <summary>Press/release with visible sink. Depress scale is passed explicitly by caller.</summary>
    public static void Pressable(UIElement e, double pressed = .96)
    {
        // Release, capture loss and pointer exit all spring back to 1, so a press that is dragged
        // off the element does not stay sunk.
        e.PointerPressed += (_, _) => Scale(e, pressed, 0.15, 0.9);
        e.PointerReleased += (_, _) => Scale(e, 1, 0.25, 0.7);
        e.PointerCaptureLost += (_, _) => Scale(e, 1, 0.25, 0.7);
        e.PointerExited += (_, _) => Scale(e, 1, 0.25, 0.7);
    }

    public static void Hover(UIElement e, Action enter, Action exit)
    {
        e.PointerEntered += (_, _) => enter();
        e.PointerExited += (_, _) => exit();
        e.PointerCanceled += (_, _) => exit();
    }

    /// <summary>
    /// Holds each running tint timer until its blend completes, and then the tick handler removes
    /// it.
    /// </summary>
    private static readonly HashSet<UiTimer> tints = new();

    /// <summary>Color tint over a resting duration (spec forbids spring color physics).</summary>
    public static void Tint(SolidColorBrush brush, Color to, double duration = .12)
    {
        // Duration is clamped to 0.01–TintMax. The start color is read once, so the blend runs
        // from the brush's color at the time of the call.
        duration = Math.Clamp(duration, .01, TintMax);
        var from = brush.Color;
        var start = DateTime.UtcNow;
        var d = UiTimers.CreateWeakTimer(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
        d.Interval = TimeSpan.FromMilliseconds(8);
        tints.Add(d);
        d.Tick += (t, _) =>
        {
            // Progress p is elapsed time over duration, capped at 1. An ease-out cubic shapes it,
            // so p = 0.5 gives e = 0.875. Each ARGB channel is interpolated and rounded. The tick
            // where p reaches 1 writes the exact target color, then stops the timer and drops it
            // from the set.
            double p = Math.Min(1, (DateTime.UtcNow - start).TotalSeconds / duration);
            double e = 1 - Math.Pow(1 - p, 3);
            byte L(byte a, byte b) => (byte)Math.Round(a + (b - a) * e);
            brush.Color = Color.FromArgb(L(from.A, to.A), L(from.R, to.R), L(from.G, to.G), L(from.B, to.B));
            if (p >= 1) { t.Stop(); tints.Remove(t); }
        };
        d.Start();
    }
}
