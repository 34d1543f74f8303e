using System.Numerics;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.UI.Onboarding;

using UI = Alletra.App.Theme.UI;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;

// The playground shows ONE live demo at a time and advances automatically: the next panel appears
// because the previous interaction completed. The caption names the move under every panel.
internal sealed class PlaygroundPage : Grid
{
    readonly MakeIntent intent;
    public Play Current { get; private set; }
    public IReadOnlySet<Play> Tried => tried;
    public Demo Demo => demo;
    readonly HashSet<Play> tried = [];
    Demo? demo;
    UiTimer? advance;
    int generation;   // outruns any handler left behind by a demo that has been retired

    readonly Border stageHost = new()
    {
        Width = Demo.W, Height = Demo.H,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
    readonly StackPanel tabs = new() { Orientation = Orientation.Vertical, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Paint uses these references to restyle the tabs without rebuilding them.
    /// </summary>
    readonly Dictionary<Play, (HandBorder chip, TextBlock label, VectorIcon check)> tabViews = [];

    // The caption doubles as the rule: under every panel it names the move and confirms it once it
    // works. The mark beside it pulses until then and turns into a check afterwards.
    readonly Grid caption = new() { Height = 20, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock captionText = Kit.T("", 13, weight: UI.Medium);
    readonly Grid captionMark = new() { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };

    public PlaygroundPage(MakeIntent intent)
    {
        this.intent = intent;
        // The page opens on the first demo in the order for this intent. The tabs are built in the
        // same order.
        Current = Plays.Order(intent)[0];

        // Header - the only words the child needs to find.
        var header = new Grid { VerticalAlignment = VerticalAlignment.Top };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(UI.VStack(spacing: 4,
            Kit.T("Try it", 28, weight: UI.Bold),
            Kit.T("Everything here is live. Go ahead.", 13, brush: Mono.Secondary)));

        Grid.SetColumn(tabs, 1);
        header.Children.Add(tabs);
        foreach (var play in Plays.Order(intent)) tabs.Children.Add(Tab(play));

        // The stage is a foreground object floating above the page: a generous lift and a drop shadow.
        // A lifted surface needs no hairline - the shadow edge does the job it used to do.
        stageHost.Margin = new Thickness(0, 20, 0, 0);
        stageHost.Shadow = new ThemeShadow();
        stageHost.Translation = new Vector3(0, 0, 40);
        stageHost.CornerRadius = new CornerRadius(16);
        stageHost.Background = Mono.Canvas;

        var captionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0),
        };
        captionText.VerticalAlignment = VerticalAlignment.Center;
        captionRow.Children.Add(captionMark);
        captionRow.Children.Add(captionText);

        var column = UI.VStack(0,
            Kit.Rise(header, 0),
            Kit.Rise(stageHost, 1),
            Kit.Rise(captionRow, 2));
        column.Margin = new Thickness(60, 38, 60, 0);
        column.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(column);
        // The first panel is not animated, so it is simply there when the page opens.
        Show(Current, animated: false);

        // Stop a pending advance and invalidate any wiring a retired demo left behind.
        Unloaded += (_, _) =>
        {
            // Stopping the timer and bumping generation together make sure no stale tick can call
            // Show after the page is unloaded.
            advance?.Stop();
            generation++;
        };
    }

    HandBorder Tab(Play play)
    {
        var check = UI.Icon("checkmark", 9, Tokens.Black);      // the accent chip carries its own mark
        check.FontWeight = FontWeights.ExtraBold;
        check.Visibility = Visibility.Collapsed;
        var label = Kit.T(Plays.Title(play), 12, weight: UI.Medium, brush: Tokens.WhiteAt(0.75));
        label.VerticalAlignment = VerticalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;

        var chip = new HandBorder
        {
            Height = 28, Padding = new Thickness(11, 0, 11, 0), CornerRadius = new CornerRadius(14),
            Background = Tokens.WhiteAt(0.07),
            Child = UI.HStack(5, check, label),
        };
        // A tap always switches to the demo, even if it is already current. That rebuilds it
        // fresh.
        chip.Tapped += (_, _) => Show(play, animated: true);
        tabViews[play] = (chip, label, check);
        return chip;
    }

    // ---- Switching ------------------------------------------------------------------------------

    public void Show(Play play, bool animated)
    {
        Current = play;
        // This is bumped before the old demo is retired, so any advance tick or handler it left
        // behind is already stale.
        generation++;
        demo?.Retire();
        demo = Make(play);
        stageHost.Child = demo;
        // A panel that appeared should be performed, not snapped into place.
        if (animated) Motion.Enter(demo, Vector3.Zero, 0.35, 0.9, 0, 0.98);
        Paint();
    }

    Demo Make(Play play) => play switch
    {
        Play.Zoom     => new ZoomDemo(() => OnTried(play)),
        Play.Polish   => new PolishDemo(() => OnTried(play)),
        Play.Director => new DirectorDemo(() => OnTried(play)),
        _             => new FilmDemo(() => OnTried(play)),
    };

    // The demo reports for itself. Marking it tried never moves the page - an interaction must be
    // allowed to finish. The next panel waits a moment and only then takes over, and only if the page
    // is still on the demo that was just tried.
    void OnTried(Play play)
    {
        bool first = tried.Add(play);
        Paint();
        // Only the first try of a demo, or a repeat try of the demo on screen, can schedule an
        // advance. A repeat report from a demo that is no longer current returns here, after the
        // tabs are repainted.
        if (!first && play != Current) return;

        Play? next = Plays.NextUntried(intent, tried);
        if (next is not { } following) return;   // every move tried

        // Show bumps generation, and so does Unloaded. If either runs during the 3.2 s wait, this
        // captured token no longer matches and the tick does nothing.
        int token = generation;
        // Only one advance is ever pending. A newer try replaces the older timer instead of
        // stacking a second jump.
        advance?.Stop();
        advance = UiTimers.CreateWeakTimer(DispatcherQueue);
        advance.Interval = TimeSpan.FromSeconds(3.2);  // long enough to watch what just happened
        advance.IsRepeating = false;
        advance.Tick += (_, _) =>
        {
            // Still on the same demo, it has been tried, and the next one hasn't: take the next one.
            if (token == generation && tried.Contains(Current) && !tried.Contains(following))
                Show(following, animated: true);
        };
        advance.Start();
    }

    void Paint()
    {
        foreach (var (play, (chip, label, check)) in tabViews)
        {
            bool active = play == Current;
            chip.Background = active ? Tokens.White : Tokens.WhiteAt(0.07);
            // The cast gives both branches of the conditional the type Brush.
            label.Foreground = active ? Tokens.Black as Brush : Tokens.WhiteAt(0.75);
            label.FontWeight = active ? UI.Semibold : UI.Medium;
            check.Foreground = active ? Tokens.Black as Brush : Tokens.WhiteAt(0.75);
            // A tab's check shows whether that demo has been tried, whichever tab is active.
            check.Visibility = this.tried.Contains(play) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Before the move is tried, the mark under the caption pulses at the accent. After it works,
        // the pulse hands over to a check: done, said twice instead of once.
        bool tried = this.tried.Contains(Current);
        // The mark area holds one mark at a time. It is cleared first so a check never sits on top
        // of a pulse.
        captionMark.Children.Clear();
        captionMark.Children.Add(tried ? CheckMark() : new PulseDot());
        captionText.Text = tried ? Plays.Done(Current) : Plays.Hint(Current);
        captionText.FontWeight = tried ? FontWeights.Normal : UI.Medium;
        captionText.Foreground = tried ? Mono.Secondary : Tokens.WhiteAt(0.9);
        // The caption is reset to transparent on every Paint, so each change fades in over 0.25 s.
        captionText.Opacity = 0;
        Motion.Fade(captionText, 1, 0.25);
    }

    static FrameworkElement CheckMark()
    {
        // It arrives, it doesn't appear.
        var grid = new Grid { Width = 16, Height = 16 };
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 16, Height = 16, Fill = Tokens.AccentBrush });
        var check = UI.Icon("checkmark", 8, Tokens.White);
        check.FontWeight = FontWeights.ExtraBold;
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(check);
        // Half of 16, so the mark springs out from its centre. It starts at 0.4 times its size and
        // settles at 1.
        grid.CenterPoint = new Vector3(8, 8, 0);
        grid.Scale = new Vector3(0.4f, 0.4f, 1);
        Motion.Spring(grid, "Scale", Vector3.One, 0.4, 0.7);
        return grid;
    }
}

// The small disc the room offers before a move has been tried at all: a soft dot of the accent, and a
// ring that breathes outwards around it.
//
// Composition owns the motion: a repeating scale animation on the halo, so the UI thread is left free
// and the ring keeps breathing while a demo is busy redrawing.
internal sealed class PulseDot : Grid
{
    public PulseDot()
    {
        Width = 16;
        Height = 16;

        var halo = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7 };
        halo.Fill = Tokens.AccentAt(0.4);
        // Half of the 7 px size, so the halo scales about its own centre.
        halo.CenterPoint = new Vector3(3.5f, 3.5f, 0);

        Children.Add(halo);
        Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = Tokens.AccentBrush });

        // With reduced motion, the halo stays a static 7 px disc and no animation starts.
        if (Kit.ReduceMotion) return;  // a static dot; the colour still introduces the idea

        halo.Loaded += (_, _) =>
        {
            var c = Motion.Compositor;
            var grow = c.CreateVector3KeyFrameAnimation();
            grow.InsertKeyFrame(0f, Vector3.One);
            // At 2.6 times, the halo spans about 18.2 px, slightly wider than the 16 px grid. It
            // fades to 0 on the same 1.2 s curve.
            grow.InsertKeyFrame(1f, new Vector3(2.6f, 2.6f, 1), c.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(0.58f, 1)));
            grow.Duration = TimeSpan.FromSeconds(1.2);
            grow.IterationBehavior = AnimationIterationBehavior.Forever;
            grow.Target = "Scale";
            halo.StartAnimation(grow);

            var fade = c.CreateScalarKeyFrameAnimation();
            fade.InsertKeyFrame(0f, 1);
            fade.InsertKeyFrame(1f, 0, c.CreateCubicBezierEasingFunction(new Vector2(0, 0), new Vector2(0.58f, 1)));
            fade.Duration = TimeSpan.FromSeconds(1.2);
            fade.IterationBehavior = AnimationIterationBehavior.Forever;
            fade.Target = "Opacity";
            halo.StartAnimation(fade);
        };
    }
}

// One live demo of one idea. It drives itself: Step(dt) advances its own little world, Tap completes its
// move, and completion reports back up to the page.
internal abstract class Demo : CursorGrid
{
    public const float W = 640, H = 320;
    protected readonly StageView Stage;
    protected readonly Action Tried;
    protected Vector2? Pointer;
    bool retired;

    protected Demo(Action tried, InputSystemCursorShape cursor = InputSystemCursorShape.Arrow) : base(cursor)
    {
        Tried = tried;
        Width = W;
        Height = H;
        Background = Tokens.Clear;   // the mockup is a transparent frame: the page shows through

        // Nominal 30fps: a mockup does not need more.
        Stage = new StageView((ds, w, h, _) => Frame(ds, w, h), fps: 30)
        {
            Tick = dt => { if (!retired) Step(dt); },
        };
        Children.Add(Stage);
        PointerMoved += (_, e) => Move(Local(e.GetCurrentPoint(this).Position));
        PointerExited += (_, _) => Leave();
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                Tap(Local(e.GetCurrentPoint(this).Position));
        };

        // Once unloaded, the demo stops stepping and drawing on its own.
        Unloaded += (_, _) => Retire();
    }

    static Vector2 Local(Point p) => new((float)p.X, (float)p.Y);

    // The demo's face: rounded, hairline border (no shadow).
    void Frame(CanvasDrawingSession ds, float w, float h)
    {
        using var rounded = CanvasGeometry.CreateRoundedRectangle(ds, new Rect(0, 0, w, h), 16, 16);
        using (ds.CreateLayer(1, rounded))
            Paint(ds, w, h);
        // The half-pixel inset and the 15.5 radius put the 1 px line on whole pixels, just inside
        // the 16 px clipped layer.
        ds.DrawRoundedRectangle(new Rect(0.5, 0.5, w - 1, h - 1), 15.5f, 15.5f, Mono.Line.Color, 1f);
    }

    protected abstract void Paint(CanvasDrawingSession ds, float w, float h);
    public abstract void Step(double dt);

    public virtual void Move(Vector2 p) { Pointer = p; Stage.Paused = false; }
    public virtual void Leave() { Pointer = null; Stage.Paused = false; }
    public virtual void Tap(Vector2 p) { }

    // Called when the demo is hidden: stop stepping and repainting.
    public virtual void Retire()
    {
        retired = true;
        Stage.Paused = true;
        // This demo may have hidden the system pointer, so retiring shows it again. Otherwise the
        // pointer could stay hidden on the next panel.
        CursorHider.Show();   // never leave the real pointer vanished behind a page the child has left
    }

    // ---- Controls the host drives (the generic test flow uses these) ----
    public void Advance(double seconds)
    {
        // This uses fixed 1/60 s steps no matter what the real frame rate is. For example, 0.5 s
        // gives about 30 steps. Zero or negative seconds runs no step, but still redraws.
        for (double t = 0; t < seconds; t += 1.0 / 60) Step(1.0 / 60);
        Stage.Redraw();
    }

    public void Redraw() => Stage.Redraw();

    public void Freeze() => Stage.Paused = true;
}

// ============================================================================================
// 1 · ZOOM - moving the pointer brings the circle; pressing zooms onto it.
//     A brief expanding ring presents the zoom. The whole field scales about the press point,
//     then returns on its own.
// ============================================================================================
internal sealed class ZoomDemo : Demo
{
    readonly Spring x = new(220, 0.32, 0.82), y = new(170, 0.32, 0.82), zoom = new(1, 0.75, 0.86);
    Vector2 anchor = new(320, 160);
    Vector2? ripplePos;
    double rippleAge;
    /// <summary>
    /// A negative value means no return is scheduled. Step only counts down while it is 0 or more.
    /// </summary>
    double backIn = -1;
    public bool Zoomed => zoomed;
    public double ZoomValue => zoom.Value;
    public Vector2 Smoothed => new((float)x.Value, (float)y.Value);
    bool zoomed;

    public ZoomDemo(Action tried) : base(tried, InputSystemCursorShape.Arrow) { }

    public override void Move(Vector2 p)
    {
        base.Move(p);
        CursorHider.Hide();               // the drawn circle stands in for the pointer
        // While zoomed, the circle's target is frozen. That keeps it still inside a field that is
        // scaled about the anchor.
        if (!zoomed) { x.Target = p.X; y.Target = p.Y; } // zoom is anchored, so the move is locked then
    }

    public override void Leave()
    {
        base.Leave();
        CursorHider.Show();
    }

    public override void Tap(Vector2 p)
    {
        // A press during the zoom does not restart the ripple or push back the return.
        if (zoomed) return;   // the ring is the affordance; a press here shows no new feedback
        anchor = p;
        ripplePos = p;
        rippleAge = 0;
        zoomed = true;
        zoom.Response = 0.75; zoom.Damping = 0.86;  // read the ring first, then zoom
        zoom.Target = 2.1;
        // Seconds until the zoom returns to 1. The value -1 means no return is pending.
        backIn = 1.7;
        Stage.Paused = false;
        // Reported at the press, not when the zoom finishes. The page's 3.2 s advance timer starts
        // here, while the zoom comes back after 1.7 s, so the return is visible before the next
        // demo takes over.
        Tried();   // the trigger was shown; the effect plays afterwards
    }

    public override void Step(double dt)
    {
        x.Step(dt); y.Step(dt); zoom.Step(dt);
        if (ripplePos is not null)
        {
            rippleAge += dt;
            if (rippleAge > 0.7) ripplePos = null;
        }
        if (backIn >= 0)
        {
            backIn -= dt;
            if (backIn < 0)
            {
                zoom.Response = 0.8; zoom.Damping = 0.9;   // so the return reads as a transition
                zoom.Target = 1; zoomed = false;
            }
        }

        // Once everything has settled, repainting buys nothing - the same frame forever. Stop; the
        // next interaction starts us again.
        if (Math.Abs(x.Value - x.Target) <= 0.05 && Math.Abs(y.Value - y.Target) <= 0.05
            && Math.Abs(zoom.Value - zoom.Target) <= 0.001 && Math.Abs(zoom.Velocity) <= 0.001
            && Pointer is null && ripplePos is null && backIn < 0)
            Stage.Paused = true;
    }

    protected override void Paint(CanvasDrawingSession ds, float w, float h)
    {
        var saved = ds.Transform;
        // This scales about the press point, then applies the existing transform. With zoom 2.1
        // the press point stays fixed and everything else moves 2.1 times as far from it. Every
        // drawing in this block shares the scale, including the ripple and the drawn pointer.
        ds.Transform = Matrix3x2.CreateScale((float)zoom.Value, (float)zoom.Value, anchor) * saved;
        var bounds = new Rect(0, 0, w, h);
        using (var backdrop = Kit.DemoBackdrop(ds, bounds)) ds.FillRectangle(bounds, backdrop);
        var screen = new Rect(54, 34, w - 108, h - 68);
        Kit.Shadow(ds, screen, 8, 16, 8, 0.3);  // subject: soft drop shadow
        DemoDrawing.Screen(ds, screen, 8);
        if (ripplePos is { } ripple)
        {
            // The ring is the press: it carries the accent and reads as the zoom being shown.
            double t = Math.Clamp(rippleAge / 0.6, 0, 1);
            double eased = 1 - Math.Pow(1 - t, 2);
            // The radius goes from 22·0.2 = 4.4 up to 22·1.6 = 35.2. At t = 0.5, eased is 0.75,
            // the radius is 27.5 and the strength is 0.25.
            float radius = (float)(22 * (0.2 + 1.4 * eased));
            double strength = 1 - eased;
            ds.FillCircle(ripple, radius, Kit.A(Tokens.Accent, 0.18 * strength));
            ds.DrawCircle(ripple, radius, Kit.A(Tokens.Accent, strength), 2f);
        }
        if (Pointer is not null) Kit.Cursor(ds, new Vector2((float)x.Value, (float)y.Value), 1.25);
        ds.Transform = saved;
    }
}
