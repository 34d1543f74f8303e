using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Alletra.App.Theme;
using Windows.Foundation;
using Windows.System;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Alletra.App.Editor;
using Alletra.App.UI.BrandViews;
using Alletra.Core;
using Windows.Storage;

namespace Alletra.App.UI.Onboarding;

using Rect = Windows.Foundation.Rect;

// The door, as its steps on one stage: `Backdrop` is the luminance
// behind everything, `StepDots` carry the thin thread of progress, and
// `pageHost` holds whichever world is in view - so moving forward and
// back is one gesture on the door itself, never a navigation.
// Arrows, Return, 1-3 and Escape carry the door.
internal sealed class OnboardingView : Grid
{
    public const double Width0 = 760, Height0 = 580;

    private readonly Action<MakeIntent> finish;
    private readonly StepDots dots;
    private readonly FrameworkElement skip;
    private readonly FrameworkElement back;
    private OnboardingStep step;
    private bool revealing;
    private BrandBuilder? builder;
    private FrameworkElement? page;
    private int build;
    public Action<MakeIntent>? Reveal;

    public OnboardingView(OnboardingStep start, Action<MakeIntent> finish)
    {
        this.finish = finish;
        step = start;
        Width = Width0; Height = Height0;
        Background = Mono.Canvas;
        RequestedTheme = ElementTheme.Dark;
        IsTabStop = true;

        dots = new StepDots(() => step, s => OnboardingFlow.Reachable(s, intent, permissions.RequiredOk), GoTo);
        skip = Kit.QuietButton("Skip", DoSkip);
        back = Kit.QuietButton("←  Back", () => Go(-1));
        primary.Invoked += Advance;

        footer.Padding = FooterPadding;
        // Back's exact left edge is the page margin.
        footer.ColumnSpacing = 10;
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        back.HorizontalAlignment = HorizontalAlignment.Left;
        // Text is measured on its own advance, which leaves trailing
        // inset beside a glyph's left edge - so Back's box starts
        // further left than its ink to put the word on the page margin.
        back.Margin = new Thickness(-14, 0, 0, 0);
        footer.Children.Add(back);
        Grid.SetColumn(dots, 1);
        footer.Children.Add(dots);
        // Spanning every column lets the pill centre on the whole footer rather than on one
        // column.
        Grid.SetColumn(pillHost, 0); Grid.SetColumnSpan(pillHost, 5);
        pillHost.HorizontalAlignment = HorizontalAlignment.Center;
        pillHost.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(pillHost);
        actions.Spacing = 18;
        actions.Children.Add(skip);
        actions.Children.Add(primary);
        Grid.SetColumn(actions, 4);
        footer.Children.Add(actions);

        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pageHost.SizeChanged += (_, e) =>
            pageHost.Clip = new RectangleGeometry { Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
        content.Children.Add(pageHost);
        Grid.SetRow(footer, 1);
        content.Children.Add(footer);
        // FadeOut scales the content about the view's center.
        content.CenterPoint = new Vector3(380, 290, 0);

        Children.Add(backdrop);
        Children.Add(content);
        backdrop.Aim(step);
        ShowPage(false);
        Refresh();

        KeyDown += (_, e) => { if (HandleKey(e.Key)) e.Handled = true; };
        // Focus settles at Loaded, so a pointer release is what gives it
        // back after controls that hold it away - the look/motion menus
        // closing on the choice they just made.
        AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => ReclaimFocus()), true);

        // Permission polling starts with the window rather than with the
        // world it happens to show, so Required readiness keeps updating
        // on every step.
        Loaded += (_, _) =>
        {
            Focus(FocusState.Programmatic);
            // Refresh runs on every permission poll, so the primary title and button state follow
            // changes in the granted permissions.
            permissions.Start(DispatcherQueue, Refresh);
        };
        Unloaded += (_, _) => permissions.Stop();
    }

    private readonly Grid pageHost = new();
    private readonly Backdrop backdrop = new();
    private readonly Grid content = new();
    private readonly Grid footer = new();
    private readonly Kit.PrimaryButton primary = new();
    private readonly Permissions permissions = new();
    // The last saved choice comes preselected.
    private MakeIntent? intent = MakeIntentStore.Saved;
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border pillHost = new() { VerticalAlignment = VerticalAlignment.Center };
    private bool forward = true;
    private string site = "";
    public OnboardingStep Step => step;
    public MakeIntent? Intent => intent;
    public BrandBuilder? Builder => builder;
    public Permissions Permissions => permissions;
    public string Site { get => site; set { site = value; Refresh(); } }
    public bool Revealing => revealing;

    private bool CanContinue => OnboardingFlow.CanContinue(step, intent, permissions.RequiredOk);
    /// <summary>
    /// With no intent yet, pages get the enum's default value.
    /// </summary>
    private MakeIntent Choice => intent ?? default;
    private bool BuildStarted => builder is not null;

    public void Refresh()
    {
        primary.Title = OnboardingFlow.PrimaryTitle(step, intent, BuildStarted, site, CanContinue);
        // Only Intent can disable the button, and only until a choice exists.
        primary.Enabled = step != OnboardingStep.Intent || intent.HasValue;
        skip.Visibility = OnboardingFlow.ShowsSkip(step, BuildStarted) ? Visibility.Visible : Visibility.Collapsed;
        back.Visibility = OnboardingFlow.ShowsBack(step) ? Visibility.Visible : Visibility.Collapsed;
        dots.Refresh();
        UpdatePill();
    }

    /// The build's progress pill: shown once a build has started, absent
    /// on Brand, and updated in place rather than stacked.
    private void UpdatePill()
    {
        // Brand shows its own progress, so the pill is dropped there and rebuilt, faded in, on the
        // next step.
        if (builder is null || step == OnboardingStep.Brand) { pillHost.Child = null; return; }
        // An existing pill is updated in place, so it neither fades in again nor stacks.
        if (pillHost.Child is BrandBuildPill existing) { existing.Update(); return; }
        var pill = new BrandBuildPill(builder);
        pillHost.Child = pill;
        pill.Opacity = 0;
        Motion.Fade(pill, 1, 0.2);
    }

    public void Pick(MakeIntent choice)
    {
        intent = choice;
        Refresh();
    }

    private void DoSkip()
    {
        // Skipping Intent with nothing picked falls back to Edit, so later steps always have a
        // choice to work with.
        if (step == OnboardingStep.Intent && intent is null) Pick(MakeIntent.Edit);
        Go(1);
    }

    private void Go(int delta)
    {
        if (OnboardingFlow.Move(step, delta) is { } next) GoTo(next);
    }

    public void GoTo(OnboardingStep next)
    {
        // Moving is refused during the reveal and to steps the flow locks, so dots, keys and Back
        // all share one gate.
        if (next == step || revealing || !OnboardingFlow.Reachable(next, intent, permissions.RequiredOk)) return;
        // Direction comes from enum order, so the slide goes right-to-left only when the new step
        // sits later in the flow.
        forward = next > step;
        step = next;
        backdrop.Aim(step);
        ShowPage(true);
        Refresh();
    }

    // All the primary button does is advance: Start begins.
    private void Advance()
    {
        if (revealing) return;
        switch (OnboardingFlow.PrimaryAction(step, intent, BuildStarted, site, permissions.RequiredOk))
        {
            case OnboardingFlow.Advance.Begin:
                Begin(Choice);
                break;
            case OnboardingFlow.Advance.BuildThenNext:
                StartBuild();
                // The build rides to Playground, where the pill carries it.
                Go(1);
                break;
            case OnboardingFlow.Advance.AskPermission:
                permissions.RequestRequired();
                Refresh();
                break;
            case OnboardingFlow.Advance.Stay:
                break;
            default:
                Go(1);
                break;
        }
    }

    public void Begin(MakeIntent chosen)
    {
        if (revealing) return;
        // Only here does the choice become the one Alletra opens into.
        MakeIntentStore.Saved = intent ?? chosen;
        // This is set before the handoff, so every key, Advance and GoTo is ignored from here on.
        revealing = true;
        // With a Reveal handler the host runs the handoff; otherwise the
        // view just finishes.
        if (Reveal is not null) Reveal(chosen);
        else finish(chosen);
    }

    // The page fades and, unless motion is reduced, shrinks a touch;
    // the backdrop stays.
    public void FadeOut()
    {
        Motion.Fade(content, 0, 0.22);
        if (!Kit.ReduceMotion) Motion.Spring(content, "Scale", new Vector3(0.96f, 0.96f, 1), 0.30, 0.9);
    }

    public void Done(MakeIntent chosen) => finish(chosen);

    /// Starts (or ensures) the build that Alletra learns its website out
    /// of. The view keeps its own reference so anything later can adopt
    /// it instead of starting its own.
    public void StartBuild()
    {
        // This is a no-op once a builder exists or when the site fails validation, so repeated
        // Advance or Return presses start at most one build.
        if (builder is not null || !OnboardingFlow.ValidSite(site)) return;
        var b = new BrandBuilder(site);
        builder = b;
        // Each build bumps the token, so only the newest build's completion matches `build` when
        // it comes back.
        int token = ++build;
        DispatcherQueue.TryEnqueue(async () =>
        {
            // The view gets refreshed after every build, including one that lost the token, so the
            // pill and primary title still track whichever builder is held.
            await b.BuildAsync();
            // A build this view lost the token to must not claim the
            // default.
            if (token == build) Brands.DefaultId = b.Brand.Id;
            Refresh();
        });
        // Changed may be raised off the UI thread, so the refresh is marshalled through the
        // dispatcher before it touches any element.
        b.Changed += () => DispatcherQueue.TryEnqueue(Refresh);
        // A Brand page that is already showing gets the live builder straight away rather than
        // waiting for a rebuild.
        if (page is BrandPage bp) bp.Learn(b);
        Refresh();
    }

    /// Finishes with a starter company as the brand: the same navigation
    /// a learned build uses (default to it, then onward), so skipped
    /// paths behave identically.
    private void Adopt(Core.BrandStarters.Starter starter)
    {
        var brand = BrandStarting.Adopt(starter);
        Brands.DefaultId = brand.Id;
        Go(1);
    }

    private static readonly Thickness FooterPadding = new(32, 10, 32, 26);

    private Microsoft.UI.Xaml.FrameworkElement Build(OnboardingStep s) => s switch
    {
        OnboardingStep.Welcome => new WelcomePage(),
        OnboardingStep.Intent => new IntentPage(intent, Pick, () => Go(1)),
        OnboardingStep.Brand => new BrandPage(this, Adopt),
        OnboardingStep.Tour => new PlaygroundPage(Choice),
        OnboardingStep.Permissions => new PermissionsPage(permissions),
        _ => new StartPage(Choice, Begin),
    };

    /// Hands keyboard focus back to the view unless a text box holds it.
    private void ReclaimFocus()
    {
        // Before the view is in a tree there is no root to ask, so nothing is reclaimed.
        if (XamlRoot is null) return;
        var focused = FocusManager.GetFocusedElement(XamlRoot);
        // Typing in a text field must keep its focus, or the view would swallow every keystroke
        // meant for the box.
        if (focused is TextBox or PasswordBox or RichEditBox) return;
        Focus(FocusState.Programmatic);
    }

    private void ShowPage(bool animated)
    {
        var previous = page;
        page = Build(step);
        // Focus is reclaimed once the new page is in place.
        DispatcherQueue.TryEnqueue(ReclaimFocus);
        pageHost.Children.Add(page);

        // The first page, or an unanimated swap, replaces the old one at once with no transition.
        if (!animated || previous is null)
        {
            if (previous is not null) pageHost.Children.Remove(previous);
            return;
        }
        if (Kit.ReduceMotion)
        {
            page.Opacity = 0;
            Motion.Fade(page, 1, 0.20);
            Motion.Fade(previous, 0, 0.20);
        }
        else
        {
            float dir = forward ? 6f : -6f;
            Motion.Enter(page, new Vector3(dir, 0, 0), 0.50, 0.86);
            Motion.Fade(previous, 0, 0.06);
        }
        // Removal waits 90 ms whichever branch ran. With reduced motion this is shorter than the
        // 0.20 s fade on the old page.
        Kit.After(DispatcherQueue, 90, () => pageHost.Children.Remove(previous));
    }

    // The door's steering: wherever Back is showing, Left and Escape do
    // what Back does; Right moves on wherever the flow allows it. 1-3
    // pick the choice cards while Intent is showing and fall through
    // everywhere else. Return carries the same path the primary button
    // does when it is lit, and is handled whether or not it is.
    private bool ShowsBack => OnboardingFlow.ShowsBack(step);

    // Every key arrives here, from the window or from TestKey.
    private bool HandleKey(VirtualKey key)
    {
        if (revealing) return false;
        switch (key)
        {
            case VirtualKey.Left:
                if (!ShowsBack) return false;
                Go(-1);
                return true;
            case VirtualKey.Right:
                if (!OnboardingFlow.RightArrowMoves(step, CanContinue)) return false;
                Go(1);
                return true;
            case VirtualKey.Escape:
                if (!ShowsBack) return false;
                Go(-1);
                return true;
            case VirtualKey.Enter:
                if (primary.Enabled) Advance();
                // Return is consumed even when the button is unlit, so it never falls through to
                // the window.
                return true;
            case VirtualKey.Number1 or VirtualKey.NumberPad1:
                return KeyPick(0);
            case VirtualKey.Number2 or VirtualKey.NumberPad2:
                return KeyPick(1);
            case VirtualKey.Number3 or VirtualKey.NumberPad3:
                return KeyPick(2);
            default:
                return false;
        }
    }

    /// The page rebuilds whenever the step changes, so the live page is
    /// the one showing right now.
    public FrameworkElement? CurrentPage => page;

    // --- test support --- ------------------------------------------

    public void TestAdvance() => Advance();
    public void TestBack() => Go(-1);
    public void TestSkip() => DoSkip();
    public string PrimaryText => primary.Title;
    public bool PrimaryEnabled => primary.Enabled;
    public bool SkipVisible => skip.Visibility == Visibility.Visible;
    public bool BackVisible => back.Visibility == Visibility.Visible;
    public bool PillVisible => pillHost.Child is not null;
    public void TestDot(int i) => dots.TestTap(i);
    /// Adopts starter `i`, exactly as its world's card would.
    public void TestStarter(int i) => Adopt(BrandStarters.All[i]);
    /// A key exactly as the window delivers it, steering included.
    public bool TestKey(VirtualKey key) => HandleKey(key);

    private bool KeyPick(int i)
    {
        // A page check is made as well as a step check, so a key pressed during a transition only
        // picks once IntentPage is the live page.
        if (step != OnboardingStep.Intent || page is not IntentPage ip) return false;
        // The index follows the enum's declared order, so keys 1-3 map to the first three
        // MakeIntent values.
        ip.Choose(System.Enum.GetValues<MakeIntent>()[i]);
        return true;
    }
}

// Two soft glows that drift to a spot of each step's own, so moving
// between worlds moves the light.
internal sealed class Backdrop : Grid
{
    private readonly StageView stage;
    private bool aimed;
    private readonly Spring x = new(0.5, 1, 0.9);
    private readonly Spring y = new(0.32, 1, 0.9);
    // One spot per step, wrapping past the last.
    private static readonly (double x, double y)[] Spots = [(0.5, 0.32), (0.5, 0.5), (0.78, 0.42), (0.2, 0.25), (0.5, 0.4)];
    public Backdrop()
    {
        IsHitTestVisible = false;
        stage = new StageView(Draw, 30);
        // Once the springs settle the stage pauses, so a still window
        // burns no frames.
        stage.Tick = dt =>
        {
            x.Step(dt); y.Step(dt);
            // The y velocity is not checked, so the stage can pause while y is still close to the
            // target but moving slowly.
            if (System.Math.Abs(x.Value - x.Target) < 4e-4 && System.Math.Abs(y.Value - y.Target) < 4e-4
                && System.Math.Abs(x.Velocity) < 1e-3) stage.Paused = true;
        };
        Children.Add(stage);
    }

    public void Aim(OnboardingStep step)
    {
        // The step's ordinal picks its spot, and the modulo wraps any later step back to the
        // start. For example, with five spots, step 5 uses spot 0.
        var (xx, yy) = Spots[(int)step % Spots.Length];
        // The first aim lands where the light already is.
        if (Kit.ReduceMotion || !aimed) { x.Snap(xx); y.Snap(yy); aimed = true; }
        else { x.Target = xx; y.Target = yy; }
        // This wakes a stage that the tick paused, since a paused stage would never reach the new
        // target.
        stage.Paused = false;
        stage.Redraw();
    }

    private void Draw(CanvasDrawingSession ds, float w, float h, double t)
    {
        float cx = (float)(w * x.Value), cy = (float)(h * y.Value);
        // One light `cx` along the run, its partner the same distance
        // from the other end, a touch lower and fainter.
        Glow(ds, cx, cy, 260, 0.06);
        // The partner mirrors x about the center and sits 0.35 of the height lower. For example, x
        // 0.78 puts it at 0.22 of the width.
        Glow(ds, (float)(w * (1 - x.Value)), (float)(h * (y.Value + 0.35)), 200, 0.025);
    }

    private static void Glow(CanvasDrawingSession ds, float cx, float cy, float radius, double alpha)
    {
        using var brush = new CanvasRadialGradientBrush(ds, Kit.A(Colors.White, alpha), Kit.A(Colors.White, 0))
        {
            Center = new System.Numerics.Vector2(cx, cy), RadiusX = radius, RadiusY = radius,
        };
        // This only fills the square the gradient covers, since outside the radius the brush is
        // transparent.
        ds.FillRectangle(new Rect(cx - radius, cy - radius, radius * 2, radius * 2), brush);
    }
}

// Thin oblong segments, one per step, the current one widened - the
// door's whole record of where it is. A tap on a reachable one goes
// there.
internal sealed class StepDots : CursorGrid
{
    private readonly Func<OnboardingStep> current;
    private readonly Func<OnboardingStep, bool> reachable;
    private readonly Action<OnboardingStep> select;
    private readonly StageView stage;
    /// <summary>
    /// There is one spring per flow step, starting at the 7 px resting width.
    /// </summary>
    private readonly Spring[] widths = Enumerable.Range(0, OnboardingFlow.Steps.Count).Select(_ => new Spring(7, 0.4, 0.75)).ToArray();
    private int hovered = -1;

    public StepDots(Func<OnboardingStep> current, Func<OnboardingStep, bool> reachable, Action<OnboardingStep> select) : base(Microsoft.UI.Input.InputSystemCursorShape.Arrow)
    {
        this.current = current;
        this.reachable = reachable;
        this.select = select;
        // 95 px fits six segments: one 22 px, five of 7 px, and five 6 px gaps (22 + 35 + 30 =
        // 87), with room left over while a spring overshoots.
        Width = 95; Height = 20;
        Background = Tokens.Clear;
        VerticalAlignment = VerticalAlignment.Center;
        stage = new StageView(Draw, 30);
        stage.Tick = dt =>
        {
            bool settled = true;
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i].Step(dt);
                if (System.Math.Abs(widths[i].Value - widths[i].Target) > 0.01 || System.Math.Abs(widths[i].Velocity) > 0.01) settled = false;
            }
            stage.Paused = settled;
        };
        Children.Add(stage);
        // Snapping here means the first draw already shows the current dot widened, with no
        // opening animation.
        for (int i = 0; i < widths.Length; i++) widths[i].Snap(i == (int)current() ? 22 : 7);

        // The band takes the pointer for whichever dot it falls
        // under, not just a dot's own bounds.
        PointerMoved += (_, e) =>
        {
            int i = IndexAt(e.GetCurrentPoint(this).Position.X);
            if (i == hovered) return;   // only when the target changes
            hovered = i;
            SetCursor(i >= 0 && reachable((OnboardingStep)i)
                ? Microsoft.UI.Input.InputSystemCursorShape.Hand
                : Microsoft.UI.Input.InputSystemCursorShape.Arrow);
        };
        PointerExited += (_, _) => { hovered = -1; SetCursor(Microsoft.UI.Input.InputSystemCursorShape.Arrow); };
        Tapped += (_, e) => { int i = IndexAt(e.GetPosition(this).X); if (i >= 0 && reachable((OnboardingStep)i)) select((OnboardingStep)i); };
        AutomationProperties.SetName(this, "Step dots");
    }

    /// Selects step `i` directly, the way a tap would (no-op to a
    /// locked step).
    public void TestTap(int i)
    {
        // This uses the same bounds and reachability gate as a tap, so tests can't select a locked
        // step.
        if (i >= 0 && i < widths.Length && reachable((OnboardingStep)i)) select((OnboardingStep)i);
    }

    /// The dot `x` falls in, with a little air each side; -1 off the
    /// row.
    private int IndexAt(double x)
    {
        double left = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            double w = widths[i].Value;
            // The 3 px slack each side overlaps the 6 px gap exactly, so every point between dots
            // still maps to one dot and the first match wins.
            if (x >= left - 3 && x <= left + w + 3) return i;
            // The stride matches Draw's except for Draw's 7 px floor, so hit areas can drift
            // slightly from the drawn dots while a spring undershoots.
            left += w + 6;
        }
        return -1;
    }

    public void Refresh()
    {
        for (int i = 0; i < widths.Length; i++) widths[i].Target = i == (int)current() ? 22 : 7;
        stage.Paused = false;
        stage.Redraw();
    }

    private void Draw(Microsoft.Graphics.Canvas.CanvasDrawingSession ds, float w, float h, double t)
    {
        int on = (int)current();
        double x = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            // The floor keeps a spring overshooting below 7 px from drawing a sliver.
            double d = System.Math.Max(7, widths[i].Value);
            // Steps already passed stay brighter than those still ahead.
            var color = i == on ? Colors.White : Kit.A(Colors.White, i < on ? 0.35 : 0.15);
            ds.FillRoundedRectangle(new Rect(x, (h - 7) / 2, d, 7), 3.5f, 3.5f, color);
            x += d + 6;
        }
    }
}

/// A quiet pill in the footer: a spinner while the brand is being
/// learned, then its cover once it is ready.
internal sealed class BrandBuildPill : ChildGrid
{
    private readonly BrandBuilder builder;
    private bool finishedShown;

    public BrandBuildPill(BrandBuilder builder)
    {
        this.builder = builder;
        Height = 26;
        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(13);
        Padding = new Thickness(10, 0, 10, 0);
        Margin = new Thickness(10, 0, 0, 0);
        Background = Mono.Surface;
        BorderBrush = Mono.Line;
        BorderThickness = new Thickness(1);
        Update();
    }

    public void Update()
    {
        // Once the finished state has been drawn, later updates are skipped, so the cover is built
        // only once.
        if (finishedShown && builder.Finished) return;
        finishedShown = builder.Finished;
        if (builder.Finished)
        {
            Child = Theme.UI.HStack(7, new BrandCover(builder.Brand, BrandCover.Look.Thumb, false) { Width = 22, Height = 15 },
                Kit.T($"{builder.Brand.Name} is ready", 11.5, Theme.UI.Semibold));
        }
        else
        {
            var ring = new ProgressRing { Width = 12, Height = 12, IsActive = true, Foreground = Mono.Secondary };
            Child = Theme.UI.HStack(7, ring, Kit.T($"Learning {builder.Brand.Name}…", 11.5, Theme.UI.Medium, Mono.Secondary));
        }
        // Each item sits on the pill's center line.
        foreach (var child in ((Microsoft.UI.Xaml.Controls.StackPanel)Child).Children)
            if (child is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
    }
}
