using System;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System.Numerics;

namespace Alletra.App.UI.Onboarding;

/// A make-intent tile: a living preview of its mode, its title and one line
/// of detail, and a checkmark that pops when the card is chosen.
internal sealed class IntentCard : HandBorder
{
    readonly Core.MakeIntent intent; readonly bool asAction, compact;
    readonly Border ring = new() { IsHitTestVisible = false }; readonly SolidColorBrush fill =
        new(Tokens.WithAlpha(Microsoft.UI.Colors.White, 0.04));
    readonly Border check; readonly Border suggestedTag; readonly MakePreview preview;
    bool hover, selected, suggested;
    readonly Grid overlay;

    public IntentCard(Core.MakeIntent intent, bool selected, bool suggested, bool asAction, bool compact, Action pick)
    {
        this.intent = intent; this.asAction = asAction; this.compact = compact; this.selected = selected; this.suggested = suggested;
        var radius = compact ? 16d : 18d;
        CornerRadius = new CornerRadius(radius); Background = fill;
        Padding = new Thickness(compact ? 10 : 12);
        Shadow = new ThemeShadow(); Translation = new Vector3(0, 0, 4);

        preview = new MakePreview(intent);
        // The preview keeps a 16:10 stage, measured from the card's width.
        var previewFrame = new Grid { CornerRadius = new CornerRadius(compact ? 10 : 12), Children = { preview } };
        previewFrame.SizeChanged += (_, e) =>
            previewFrame.Height = Math.Round(e.NewSize.Width * 10 / 16);
        var frame = new Border { CornerRadius = new CornerRadius(compact ? 10 : 12), BorderBrush = Tokens.WhiteAt(0.06), BorderThickness = new Thickness(1), IsHitTestVisible = false };
        suggestedTag = new Border { Background = Tokens.AccentBrush, CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Child = Kit.T("Suggested", 10, Theme.UI.Semibold),
            Shadow = new ThemeShadow(), Translation = new Vector3(0, 0, 8), IsHitTestVisible = false };
        var media = new Grid { Children = { previewFrame, frame, suggestedTag } };

        var title = Kit.T(asAction ? Core.MakeIntents.Action(intent) : Core.MakeIntents.Title(intent),
            compact ? 13.5 : 15, Theme.UI.Semibold);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var detail = Kit.T(asAction ? Core.MakeIntents.ActionDetail(intent) : Core.MakeIntents.Detail(intent),
            compact ? 11.5 : 12, null, Mono.Secondary, !compact);
        // Compact cards truncate their line, so every card keeps the same
        // size whatever its words — the grid stays even.
        if (compact) detail.TextTrimming = TextTrimming.CharacterEllipsis;
        var text = Theme.UI.VStack(4, new UIElement[] { title, detail });
        text.Padding = new Thickness(2, 0, 2, 0);
        var content = Theme.UI.VStack(compact ? 10 : 14, new UIElement[] { media, text });
        ring.CornerRadius = new CornerRadius(radius);
        check = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = Tokens.AccentBrush,
            IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, compact ? 4 : 6, compact ? 4 : 6, 0), Child = Theme.UI.Icon("checkmark", 10, Tokens.White),
            CenterPoint = new Vector3(10, 10, 0), Opacity = 0 };
        ((VectorIcon)check.Child).FontWeight = Theme.UI.Bold;
        ((FrameworkElement)check.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)check.Child).VerticalAlignment = VerticalAlignment.Center;

        Child = new Grid { Children = { content } };
        // The ring and the check sit in an overlay that reaches past the
        // card's padding, pressed against its edges and corners.
        overlay = new Grid { IsHitTestVisible = false, Margin = new Thickness(-(compact ? 10 : 12)) };
        overlay.Children.Add(ring); overlay.Children.Add(check);
        ((Grid)Child).Children.Add(overlay);
        Motion.Hover(this, () => Hover(true), () => Hover(false));
        PointerPressed += (_, _) => Motion.Spring(this, "Scale", new Vector3(0.975f, 0.975f, 1), 0.3, 0.6);
        PointerReleased += (_, _) => Motion.Spring(this, "Scale", new Vector3(hover ? 1.015f : 1, hover ? 1.015f : 1, 1), 0.3, 0.6);
        // The tap is marked handled so it does not bubble to containers. Pop runs before pick, so
        // it sees the selection state from before the pick.
        Tapped += (_, e) => { e.Handled = true; Pop(); pick(); };
        // Scale springs pivot on CenterPoint, so keeping it at the card's middle makes hover and
        // press grow and shrink in place rather than from the top-left corner.
        SizeChanged += (_, e) => CenterPoint = new Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height / 2, 0);
        Paint(false);
    }

    void Hover(bool on)
    {
        // The preview stays lively while the card is hovered or selected, so leaving a selected
        // card does not slow its film.
        hover = on; preview.Lively = on || selected; Paint(true);
        Motion.Spring(this, "Scale", on ? new Vector3(1.015f, 1.015f, 1) : Vector3.One, 0.35, 0.75);
        Motion.Spring(this, "Translation", new Vector3(0, 0, on ? 22 : 4), 0.35, 0.75);
    }

    /// <summary>
    /// Only a card that is already selected, or an action card, pops from 0.6. An unselected choice
    /// card gets its entrance from Set instead.
    /// </summary>
    void Pop() { if (!selected && !asAction) return; check.Scale = new Vector3(0.6f, 0.6f, 1);
        Motion.Spring(check, "Scale", Vector3.One, 0.4, 0.55); }

    public void Set(bool isSelected, bool isSuggested)
    {
        var was = selected; selected = isSelected; suggested = isSuggested;
        preview.Lively = hover || selected; Paint(true);
        // The check grows from 0.4 only on a false-to-true change, so repeated Set calls with the
        // same selection do not replay it.
        if (selected && !was) { check.Scale = new Vector3(0.4f, 0.4f, 1); Motion.Spring(check, "Scale", Vector3.One, 0.4, 0.7); }
    }

    void Paint(bool animated)
    {
        var color = Tokens.WithAlpha(Microsoft.UI.Colors.White, hover || selected ? 0.07 : 0.04);
        if (animated) Motion.Tint(fill, color, 0.15); else fill.Color = color;
        // A thicker ring marks both selected and suggested cards. Colour alone tells them apart.
        ring.BorderThickness = new Thickness(selected || suggested ? 2 : 1);
        ring.BorderBrush = selected ? Tokens.AccentBrush
            : suggested ? Tokens.AccentAt(hover ? 0.85 : 0.55) : Tokens.WhiteAt(hover ? 0.16 : 0.07);
        suggestedTag.Visibility = suggested ? Visibility.Visible : Visibility.Collapsed;
        // The check's visibility is driven only by opacity. Its scale is animated separately by
        // Pop and Set.
        Motion.Fade(check, selected ? 1 : 0, 0.15);
    }

    public MakePreview Preview => preview;
}

/// A miniature of a make-intent mode — the mode's own stage, kept moving.
internal sealed class MakePreview : Grid
{
    readonly Core.MakeIntent intent;
    readonly StageView stage;
    double clock;
    /// While lively (hovered or selected) the film runs faster.
    public bool Lively { get; set; }
    /// The Launch film's hero beat.
    internal const double LaunchHero = 1.6;

    public MakePreview(Core.MakeIntent intent)
    {
        this.intent = intent;
        // Starting at the hero beat makes the first frame show the mode's key moment rather than
        // an empty start.
        clock = Hero(intent);
        stage = new StageView(Paint, 30);
        stage.Tick = dt =>
        {
            // A frame gap is capped at 0.1 s, so after a stall of, say, 2 s the film advances only
            // 0.1 s instead of jumping. While lively, time runs at 1.6 times normal speed.
            clock += Math.Min(0.1, dt) * (Lively ? 1.6 : 1);
        };
        // With Reduce Motion, the stage neither ticks nor advances the clock. Only the Loaded
        // redraw paints it.
        if (Kit.ReduceMotion) { stage.Fps = 0; stage.Paused = true; /* resting stage */ }
        Children.Add(stage);
        stage.Loaded += (_, _) => stage.Redraw();
    }

    /// Freeze at one beat of the action.
    public void Freeze(double t) { stage.Paused = true; clock = t; stage.Redraw(); }

    static double Hero(Core.MakeIntent i) => i switch
    {
        Core.MakeIntent.Record => 0.9,
        Core.MakeIntent.Launch => LaunchHero,
        _ => 0.9,
    };

    void Paint(CanvasDrawingSession ds, float w, float h, double a)
    {
        // Reduce Motion freezes each mode at its hero beat — nothing travels,
        // and every card still reads its own mode at a glance.
        var t = Kit.ReduceMotion ? Hero(intent) : Kit.TestClock is double test ? Hero(intent) + test : clock;
        var rect = new Rect(0, 0, w, h);
        switch (intent)
        {
            case Core.MakeIntent.Record:
            {
                using var backdrop = Kit.Diagonal(ds, rect, Kit.C(0.36, 0.62, 1), Kit.C(0.12, 0.34, 0.95));
                ds.FillRectangle(rect, backdrop);
                DrawRecord(ds, w, h, t);
                break;
            }
            case Core.MakeIntent.Launch:
            {
                using var black = Kit.Gradient(ds, 0, 0, 0, h, Kit.Gray(0.06), Kit.Gray(0.02));
                ds.FillRectangle(rect, black);
                DrawLaunch(ds, w, h, t);
                break;
            }
            default:
            {
                using var black = Kit.Gradient(ds, 0, 0, 0, h, Kit.Gray(0.16), Kit.Gray(0.1));
                ds.FillRectangle(rect, black);
                DrawEdit(ds, w, h, t);
                break;
            }
        }
    }

    /// A cursor travels to the bar and taps it; the window swells around the
    /// bar, then settles.
    static void DrawRecord(CanvasDrawingSession ds, float w, float h, double t)
    {
        var cycle = t % 4.2;
        var bar = new Vector2(w * 0.66f, h * 0.62f);
        // Scale is one ease rising from 1.5 s minus one ease rising from 3.2 s. Where both run
        // from 0 to 1, the window sits at 1.55 between about 2.1 s and 3.2 s and is back to 1 by
        // 3.8 s.
        float scale = (float)(1.0 + 0.55 * (Kit.Ease((cycle - 1.5) / 0.6) - Kit.Ease((cycle - 3.2) / 0.6)));
        var previous = ds.Transform;
        // Scaling about the bar keeps the bar fixed on screen while the window swells around it.
        // The previous transform is composed in, not replaced, and is restored at the end.
        ds.Transform = Matrix3x2.CreateScale(scale, scale, bar) * previous;
        // An application's window: its dots and abstract content.
        var card = new Rect(w * 0.12, h * 0.14, w * 0.76, h * 0.72);
        Kit.Shadow(ds, card, 6, 10, 5, 0.35);
        Kit.Round(ds, card, 6, Kit.Gray(0.97));
        for (int i = 0; i < 3; i++)
            ds.FillEllipse((float)(card.X + 8 + i * 7), (float)(card.Y + 8), 2f, 2f, Kit.Gray(0, 0.18));
        Kit.Round(ds, new Rect(card.X + 10, card.Y + 18, card.Width * 0.4, 6), 3, Kit.Gray(0, 0.7));
        for (int i = 0; i < 3; i++)
            Kit.Round(ds, new Rect(card.X + 10, card.Y + 32 + i * 9, card.Width * (0.7 - i * 0.12), 4), 2, Kit.Gray(0, 0.12));
        // The bar itself, and a cursor that travels to its tap target.
        var pill = new Rect(bar.X - w * 0.09, bar.Y - h * 0.045, w * 0.18, h * 0.09);
        Kit.Round(ds, pill, pill.Height / 2, Kit.Blue);
        var from = new Vector2(w * 0.30f, h * 0.40f);
        float travel = (float)Kit.Ease((cycle - 0.3) / 1.0);
        var position = from + (bar - from) * travel;
        // The click runs from 1.35 s to 1.9 s of the 4.2 s cycle. Outside that range, the ring is
        // not drawn.
        double click = (cycle - 1.35) / 0.55;
        if (click > 0 && click < 1)
        {
            float ring = (float)(5 + 18 * Kit.OutCubic(click));
            ds.FillCircle(bar, ring, Kit.A(Kit.Blue, (1 - click) * 0.18));
            ds.DrawCircle(bar, ring, Kit.A(Kit.Blue, (1 - click) * 0.9), 2);
        }
        // The cursor shrinks to 88% for the first 35% of the click, about 0.19 s, to read as a
        // press.
        double press = click > 0 && click < 0.35 ? 0.88 : 1;
        // Cursor size follows stage height, h/120, but never drops below 0.8.
        Kit.Cursor(ds, position, Math.Max(0.8, h / 120f) * press);
        ds.Transform = previous;
    }

    /// The Launch film on its own black backdrop.
    internal static void PaintLaunch(CanvasDrawingSession ds, float w, float h, double t)
    {
        var rect = new Rect(0, 0, w, h);
        using (var black = Kit.Gradient(ds, 0, 0, 0, h, Kit.Gray(0.06), Kit.Gray(0.02)))
            ds.FillRectangle(rect, black);
        DrawLaunch(ds, w, h, t);
    }

    static void DrawLaunch(CanvasDrawingSession ds, float w, float h, double t)
    {
        var cycle = t % 4.0;
        // The swipe starts at 3.3 s of the 4.0 s cycle and drives the exit of both the words and
        // the spine.
        double swipe = Kit.Ease((cycle - 3.3) / 0.5);
        // The headline words arrive in turn and leave together with the swipe.
        var lead = new[] { ("Ship", 0.2), ("faster.", 0.45) };
        for (int i = 0; i < lead.Length; i++)
        {
            var (word, at) = lead[i];
            double arrive = Kit.Ease((cycle - at) / 0.45);
            // Each word starts 14 px low and rises as it arrives. The swipe lifts both words 18 px
            // while they fade.
            double y = h * (0.42 + i * 0.20) + (1 - arrive) * 14 - swipe * 18;
            Kit.CenterText(ds, word, w * 0.5, y, h * 0.17, "heavy",
                Kit.A(Microsoft.UI.Colors.White, arrive * (1 - swipe)), 600);
        }
        // The spine fills as the work completes, then the page swipes away.
        double spine = Kit.Ease((cycle - 0.9) / 0.6) * (1 - swipe);
        // The spine starts at the same left edge every frame and grows rightward to 0.36 of the
        // width.
        Kit.Round(ds, new Rect(w * 0.5 - w * 0.18, h * 0.76, (w * 0.36) * spine, 3), 1.5, Kit.Blue);
        // Sparks drift across the page.
        for (int i = 0; i < 5; i++)
        {
            // Each spark's horizontal position wraps into the range 0 to 1. Sparks start 0.21
            // apart and all drift at 0.03 of the width per second.
            double seed = (i * 0.21 + cycle * 0.03) % 1;
            var x = (float)(w * seed);
            // i % 3 puts the five sparks on three rows, at 0.18, 0.46 and 0.74 of the height.
            var ly = (float)(h * (0.18 + i % 3 * 0.28));
            ds.FillCircle(x + 1, ly + 1, 1, Kit.A(Microsoft.UI.Colors.White, 0.25));
        }
    }

    /// An edit: a framed picture above a timeline whose middle segment is cut
    /// away while a playhead sweeps it.
    static void DrawEdit(CanvasDrawingSession ds, float w, float h, double t)
    {
        { // the framed picture
            var cycle = t % 4.4;
            var alert = new Rect(w * 0.22, h * 0.10, w * 0.56, h * 0.42);
            using (var blue = Kit.Diagonal(ds, alert, Kit.C(0.36, 0.62, 1), Kit.C(0.12, 0.34, 0.95)))
                Kit.Round(ds, alert, 4, blue);
            Kit.Round(ds, new Rect(alert.X + alert.Width * 0.14, alert.Y + alert.Height * 0.16,
                alert.Width * 0.72, alert.Height * 0.68), 3, Kit.Gray(0.96));
            // The timeline strip: three segments and a sweeping playhead.
            double y0 = h * 0.66, th = h * 0.15;
            // The middle segment shrinks from 2.0 s to 2.5 s of the 4.4 s cycle.
            double eraseP = Kit.Ease((cycle - 2.0) / 0.5); // the middle segment shrinks away
            bool erased = cycle > 1.4;
            var segments = new[] {
                (0.06, 0.34, Kit.C(0.42, 0.58, 0.95)), (0.35, 0.58, Kit.C(0.55, 0.7, 1)), (0.59, 0.94, Kit.C(0.42, 0.58, 0.95))
            };
            for (int i = 0; i < segments.Length; i++)
            {
                var (a, b, c) = segments[i];
                // The erase takes width off the middle segment's right end. Once it is narrower
                // than 0.005 of the stage it is skipped, rather than drawn as a sliver.
                if (i == 1 && erased) { b = a + (b - a) * (1 - eraseP); if (b - a < 0.005) continue; }
                // The third segment slides left by the width the middle one has lost, so the
                // timeline closes up as the cut happens.
                if (i == 2 && erased) { var gap = (segments[1].Item2 - segments[1].Item1) * eraseP; a -= gap; b -= gap; }
                // The 2 px trimmed from each width leaves a visible seam between adjacent
                // segments.
                Kit.Round(ds, new Rect(w * a, y0, Math.Max(0, w * (b - a) - 2), th), 3, c);
            }
            // scissors show over the cut, then the playhead sweeps
            if (cycle > 1.2 && cycle < 2.0)
                Glyphs.Scissors(ds, new Vector2(w * 0.35f, (float)y0 - 9), (float)(h * 0.10), Kit.A(Microsoft.UI.Colors.White, 1 - Kit.Ease((cycle - 1.6) / 0.4)));
            // The playhead moves linearly from 0.06 to 0.92 of the width over each cycle, then
            // jumps back to the start.
            double head = w * (0.06 + 0.86 * (cycle / 4.4));
            ds.FillRectangle(new Rect(head - 0.75, y0 - 6, 1.5, th + 12), Microsoft.UI.Colors.White);
            ds.FillCircle((float)head, (float)(y0 - 6), 3, Microsoft.UI.Colors.White);
        }
    }
}
