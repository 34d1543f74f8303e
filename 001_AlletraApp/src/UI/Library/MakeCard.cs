using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Color = Windows.UI.Color;
using Microsoft.UI.Composition;
using Alletra.App.Theme;

using Alletra.App.UI.Onboarding;
using Alletra.Core;

namespace Alletra.App.UI.Library;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// One lane in the Make group — record a screen, launch a project, or open the
/// editor. Each card is a gradient miniature over the lane's name and one-line
/// description; <c>Suggested</c> puts a badge on the miniature.
///
/// Thumbnails are plain brushes and composition animations rather than images or video,
/// so every one of them exists before anything plays.
/// </summary>
internal static class MakeCard
{
    /// <summary>The card's name and preview copy, as the card shows them.</summary>
    public static (string Title, string Detail) Text(MakeIntent i) => i switch
    {
        MakeIntent.Record => ("Record your screen", "Pick a display, window or area."),
        MakeIntent.Launch => (MakeIntents.Action(MakeIntent.Launch), MakeIntents.ActionDetail(MakeIntent.Launch)),
        _ => ("Open the editor", "Open a project, or bring a video.")
    };

    public static Border Build(MakeIntent intent, bool suggested, Action pick, MotionGroup motion = null)
    {
        var (title, detail) = Text(intent);
        var miniature = Miniature(intent, motion);
        var previewFrame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = Tokens.PrimaryAt(0.06),
            BorderThickness = new Thickness(1),
            Child = miniature
        };
        // 16:10. Width is known after the grid lays out, not at first measure.
        previewFrame.SizeChanged += (_, e) => previewFrame.Height = Math.Round(e.NewSize.Width * 10.0 / 16.0);

        // The grid stacks the badge over the preview in the same cell.
        var thumb = new Grid();
        thumb.Children.Add(previewFrame);

        // The badge is lifted above the card's own resting lift of 4, so its shadow falls onto the
        // preview.
        if (suggested) thumb.Children.Add(new Border
        {
            Background = Tokens.AccentBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 3, 7, 3),
            Child = UI.Text("Suggested", 10, weight: UI.Semibold, color: Tokens.White),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 8)
        });

        var caption = UI.VStack(4,
            UI.Text(title, 13.5, weight: UI.Semibold),
            UI.Text(detail, 11.5, color: Tokens.SecondaryText));
        caption.Padding = new Thickness(2, 0, 2, 0);

        // The starting alpha of 0.04 equals Hover's resting value, so the first call to Tint does
        // not visibly change anything.
        var fill = new SolidColorBrush(Tokens.WithAlpha(Tokens.IsDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black, 0.04));
        var card = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(10),
            Background = fill,
            BorderThickness = new Thickness(1),
            Child = UI.VStack(10, thumb, caption),
            MaxWidth = 380,
            Shadow = new ThemeShadow()
        };

        // The fill and the border both deepen on hover, and follow the theme.
        var hov = false;
        void Hover()
        {
            var tint = Tokens.IsDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
            Motion.Tint(fill, Tokens.WithAlpha(tint, hov ? 0.07 : 0.04), 0.12);
            card.BorderBrush = Tokens.PrimaryAt(hov ? 0.16 : 0.07);
        }
        Hover();
        // Running Hover again on a theme change swaps the tint between white and black for the
        // current hover state.
        Tokens.Changed += Hover;

        Motion.Hover(card, () =>
        {
            hov = true;
            Hover();
            // The centre is set on every entry because the card's size is known only after layout.
            // This makes the scale grow from the middle.
            card.CenterPoint = new Vector3((float)card.ActualWidth / 2f, (float)card.ActualHeight / 2f, 0);
            Motion.Spring(card, "Scale", new Vector3(1.015f, 1.015f, 1), 0.35, 0.75);
            Motion.Spring(card, "Translation", new Vector3(0, 0, 24), 0.35, 0.75);
        }, () =>
        {
            hov = false;
            Hover();
            Motion.Spring(card, "Scale", Vector3.One, 0.35, 0.75);
            Motion.Spring(card, "Translation", new Vector3(0, 0, 4), 0.35, 0.75);
        });

        // This resting lift is the same one the leave handler returns to.
        card.Translation = new Vector3(0, 0, 4);
        card.PointerPressed += (_, _) => Motion.Spring(card, "Scale", new Vector3(0.975f, 0.975f, 1), 0.3, 0.6);
        // On release, the card returns to the hover scale if the pointer is still over it, and to
        // 1 otherwise.
        card.PointerReleased += (_, _) => Motion.Spring(card, "Scale", new Vector3(hov ? 1.015f : 1f, hov ? 1.015f : 1f, 1), 0.3, 0.6);
        // The tap is marked handled so it goes no further up the tree than the card.
        card.Tapped += (_, e) => { e.Handled = true; pick(); };

        UI.Accessible(card, title, pick);
        return card;
    }

    /// <summary>The lane's preview miniature.</summary>
    static Grid Miniature(MakeIntent intent, MotionGroup motion) => intent switch
    {
        MakeIntent.Record => RecordMiniature(motion),
        MakeIntent.Launch => LaunchMiniature(),
        _ => EditMiniature(motion)
    };

    /// <summary>
    /// The launch lane's thumbnail, painted by <c>MakePreview.PaintLaunch</c>. Held still
    /// until the pointer comes; hover runs the loop, and leaving resets it.
    /// </summary>
    static Grid LaunchMiniature()
    {
        // The still frame is the painting 1.6 s into the loop. The same value is used at startup
        // and when the pointer leaves, so the resting picture is always identical.
        var clock = MakePreview.LaunchHero;
        var playing = false;
        var stage = new StageView((ds, w, h, _) => MakePreview.PaintLaunch(ds, w, h, clock), 30) { Paused = true, IsHitTestVisible = false };
        // Time advances only while hovered. Pausing the stage alone would not stop the clock from
        // moving on.
        stage.Tick = dt => { if (playing) clock += dt; };
        stage.Loaded += (_, _) => stage.Redraw();

        // The stage itself is not hit-test visible, so the grid's background is what lets it
        // receive pointer enter and exit events.
        var root = new Grid { Background = Tokens.Clear, Children = { stage } };
        root.PointerEntered += (_, _) => { playing = true; stage.Paused = false; };
        // The clock is reset before redrawing so the paused stage shows the resting frame again
        // rather than wherever the loop stopped.
        root.PointerExited += (_, _) => { playing = false; stage.Paused = true; clock = MakePreview.LaunchHero; stage.Redraw(); };
        return root;
    }

    /// <summary>A top-left to bottom-right gradient between two colours.</summary>
    static LinearGradientBrush Diagonal(Color a, Color b) => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0),
        EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops = { new GradientStop { Color = a, Offset = 0 }, new GradientStop { Color = b, Offset = 1 } }
    };

    /// <summary>
    /// The record lane's preview: a small window with a title bar and a few lines on a
    /// gradient field, and a cursor that loops — glide to a point, dwell, a ripple as
    /// the click indicator while the window presses in, glide back.
    /// </summary>
    static Grid RecordMiniature(MotionGroup motion)
    {
        var root = new Grid { Background = Diagonal(Tokens.Hex(0x5c9eff), Tokens.Hex(0x1f57f2)) };
        // The screen frame: a frosted, lifted window.
        var screen = new Border
        {
            Child = new Grid
            {
                CornerRadius = new CornerRadius(5),
                Background = Tokens.WhiteAt(0.92),
                Children =
                {
                    // The window's title row.
                    new Border { Height = 10, Background = Tokens.Fixed(Tokens.Hex(0xe9edf5), 1.0), VerticalAlignment = VerticalAlignment.Top }
                }
            },
            Margin = new Thickness(18, 14, 18, 14),
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 6)
        };
        var lines = UI.VStack(5); // the window's rows in miniature
        lines.Margin = new Thickness(10, 18, 10, 8); // below the title row
        foreach (var (widthFrac, hex) in new[] { (0.7, 0xd7deeau), (0.5, 0xd7deeau), (0.85, 0xe3e8f1u), (0.35, 0x8fb4ffu) })
        {
            lines.Children.Add(new Border
            {
                Height = 5,
                CornerRadius = new CornerRadius(2.5),
                Background = Tokens.Fixed(Tokens.Hex(hex), 1.0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Tag = widthFrac
            });
        }
        lines.SizeChanged += (_, e) =>
        {
            // Tag holds each row's width fraction. At a width of 160, the first row becomes 112
            // wide.
            foreach (FrameworkElement child in lines.Children) child.Width = e.NewSize.Width * (double)child.Tag;
        };
        (screen.Child as Grid).Children.Add(lines);
        root.Children.Add(screen);

        // The cursor is a vector glyph and the ripple a translucent halo at its glide point.
        var cursor = UI.Icon("cursorarrow", 13, Tokens.Black);
        var cursorHost = new Border { Width = 14, Height = 14, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Child = cursor };
        var ripple = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Tokens.WhiteAt(0.9),
            Background = Tokens.WhiteAt(0.25),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0
        };
        root.Children.Add(ripple);
        root.Children.Add(cursorHost);

        // Four animations: cursor offset, ripple opacity, ripple scale and the window's
        // scale — all of them are stopped together.
        var playing = new List<(UIElement, ICompositionAnimationBase)>();
        void Restart()
        {
            // The previous set is stopped first so that the four animations kept in the list are
            // always the ones currently running.
            foreach (var (el, anim) in playing) el.StopAnimation(anim);
            playing = AnimateRecord(root, screen, cursorHost, ripple);
        }
        // Restart and the reset are registered with the group, which decides when the loop runs.
        // Without a group, the loop runs whenever the tile has a size.
        motion?.Add(
            Restart,
            () =>
            {
                foreach (var (el, anim) in playing) el.StopAnimation(anim);
                playing.Clear();
                // The list has already been cleared by this point. With no size there is no
                // sensible start pose, so the elements are left where they are.
                if (root.ActualWidth <= 0) return;
                // This matches the glide's first keyframe, so the stopped cursor sits where the
                // loop will begin.
                cursorHost.Translation = new Vector3((float)root.ActualWidth * 0.3f, (float)root.ActualHeight * 0.35f, 0);
                ripple.Opacity = 0;
                screen.Scale = Vector3.One;
            });

        // A grid with no size starts nothing, so the loop restarts once the tile is
        // loaded and whenever its size changes — unless the group has it stopped.
        root.Loaded += (_, _) => { if (motion?.Running ?? true) Restart(); };
        // Every keyframe is in pixels derived from the tile's size, so a resize has to rebuild the
        // whole loop.
        root.SizeChanged += (_, _) => { if (motion?.Running ?? true) Restart(); };
        return root;
    }

    /// <summary>The recording loop, 4.8 seconds. Returns the started animations. Skips when the root has no size yet.</summary>
    static List<(UIElement, ICompositionAnimationBase)> AnimateRecord(Grid root, FrameworkElement screen, FrameworkElement cursor, FrameworkElement ripple)
    {
        // Without a laid-out size every keyframe would sit at the origin, so nothing is started.
        // The caller gets an empty list, which Restart's stop loop handles.
        if (root.ActualWidth <= 0) return new List<(UIElement, ICompositionAnimationBase)>();

        var compositor = Motion.Compositor;
        var width = (float)root.ActualWidth;
        var height = (float)root.ActualHeight;
        var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(0.4f, 0), new Vector2(0.2f, 1));
        var cycle = TimeSpan.FromSeconds(4.8);
        var pausePoint = new Vector3(width * 0.62f, height * 0.58f, 0);

        var glide = compositor.CreateVector3KeyFrameAnimation();
        glide.Target = "Translation";
        glide.Duration = cycle;
        glide.IterationBehavior = AnimationIterationBehavior.Forever;
        // Keyframes are fractions of the 4.8 s cycle: the cursor rests until 0.18 (0.86 s), glides
        // to the dwell point by 0.38 (1.82 s), holds to 0.75 (3.6 s), then returns by 0.95 (4.56
        // s). Keyframes 0 and 1 share the start point so the loop has no jump.
        glide.InsertKeyFrame(0f, new Vector3(width * 0.3f, height * 0.35f, 0));
        glide.InsertKeyFrame(0.18f, new Vector3(width * 0.3f, height * 0.35f, 0));
        glide.InsertKeyFrame(0.38f, pausePoint, easing);
        glide.InsertKeyFrame(0.75f, pausePoint);
        glide.InsertKeyFrame(0.95f, new Vector3(width * 0.3f, height * 0.35f, 0), easing);
        glide.InsertKeyFrame(1f, new Vector3(width * 0.3f, height * 0.35f, 0));
        cursor.StartAnimation(glide);

        // The ripple is 18 by 18, so shifting it back by half its size puts its centre on the
        // dwell point, and the centre point of 9,9 makes the scale animation grow it from that
        // centre.
        ripple.Translation = pausePoint - new Vector3(9, 9, 0);
        ripple.CenterPoint = new Vector3(9, 9, 0);

        var flash = compositor.CreateScalarKeyFrameAnimation();
        flash.Target = "Opacity";
        flash.Duration = cycle;
        flash.IterationBehavior = AnimationIterationBehavior.Forever;
        flash.InsertKeyFrame(0f, 0);
        // The ripple flashes just after the cursor arrives. It is hidden until 0.40 (1.92 s),
        // fully visible at 0.42 (2.02 s) and gone by 0.55 (2.64 s).
        flash.InsertKeyFrame(0.40f, 0);
        flash.InsertKeyFrame(0.42f, 1);
        flash.InsertKeyFrame(0.55f, 0);
        flash.InsertKeyFrame(1f, 0);
        ripple.StartAnimation(flash);

        var grow = compositor.CreateVector3KeyFrameAnimation();
        grow.Target = "Scale";
        grow.Duration = cycle;
        grow.IterationBehavior = AnimationIterationBehavior.Forever;
        grow.InsertKeyFrame(0f, new Vector3(0.4f, 0.4f, 1));
        // The ripple grows from 0.4 to 1.6 over the same span that it fades, then stays large
        // while invisible, so the reset at keyframe 0 is never seen.
        grow.InsertKeyFrame(0.40f, new Vector3(0.4f, 0.4f, 1));
        grow.InsertKeyFrame(0.55f, new Vector3(1.6f, 1.6f, 1));
        grow.InsertKeyFrame(1f, new Vector3(1.6f, 1.6f, 1));
        ripple.StartAnimation(grow);

        // The window presses in while the pointer dwells, pivoting at the dwell point
        // relative to the frame's margin.
        screen.CenterPoint = new Vector3(width * 0.62f - 18, height * 0.58f - 14, 0);
        // The window sits inside an 18 by 14 margin, so the pivot is the dwell point minus that
        // margin, in the window's own space. For a 200 by 125 tile the dwell point is 124, 72.5
        // and the pivot 106, 58.5. Scaling by 1.35 about that point keeps the clicked spot still
        // while the window grows toward the viewer.
        var press = compositor.CreateVector3KeyFrameAnimation();
        press.Target = "Scale";
        press.Duration = cycle;
        press.IterationBehavior = AnimationIterationBehavior.Forever;
        // The press starts at 0.36, slightly before the cursor lands at 0.38. It is released from
        // 0.78 and finishes by 0.94, just before the cursor completes its return.
        press.InsertKeyFrame(0f, Vector3.One);
        press.InsertKeyFrame(0.36f, Vector3.One);
        press.InsertKeyFrame(0.50f, new Vector3(1.35f, 1.35f, 1), easing);
        press.InsertKeyFrame(0.78f, new Vector3(1.35f, 1.35f, 1));
        press.InsertKeyFrame(0.94f, Vector3.One, easing);
        press.InsertKeyFrame(1f, Vector3.One);
        screen.StartAnimation(press);
        return new List<(UIElement, ICompositionAnimationBase)> { (cursor, glide), (ripple, flash), (ripple, grow), (screen, press) };
    }

    /// <summary>
    /// The edit lane's preview: a framed picture over a two-lane timeline, with a
    /// playhead sweeping across the lanes.
    /// </summary>
    static Grid EditMiniature(MotionGroup motion)
    {
        var root = new Grid { Background = Diagonal(Tokens.Hex(0x2b2e3b), Tokens.Hex(0x15161c)), Padding = new Thickness(14, 12, 14, 12), RowSpacing = 8 };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = Diagonal(Tokens.Hex(0x6b8cff), Tokens.Hex(0xa880ff)),
            Child = new Border
            {
                Margin = new Thickness(14, 9, 14, 9),
                CornerRadius = new CornerRadius(3),
                Background = Tokens.WhiteAt(0.9)
            },
            Margin = new Thickness(26, 0, 26, 0)
        });

        // Fixed proportions: a video lane of three clips over a lane of two zoom blocks.
        var lanes = new Grid { Height = 26, RowSpacing = 4 };
        // The row heights of 14 and 8 plus the spacing of 4 add up to the lanes' fixed height of
        // 26.
        lanes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        lanes.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        var videoLane = new Grid { ColumnSpacing = 2 };
        foreach (var col in new[] { 3.0, 2.0, 4.0 })
        {
            videoLane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(col, GridUnitType.Star) });
            var seg = new Border
            {
                CornerRadius = new CornerRadius(3),
                Background = TimelineTones.Gradient(TimelineTones.Video, 1.0)
            };
            // The column index is the count before adding, so the three clips fill columns 0, 1
            // and 2.
            Grid.SetColumn(seg, videoLane.Children.Count);
            videoLane.Children.Add(seg);
        }
        lanes.Children.Add(videoLane);
        var pluginLane = new Grid();
        foreach (var col in new[] { 1.2, 2.2, 2.0, 1.6, 2.0 })
        {
            pluginLane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(col, GridUnitType.Star) });
        }
        // The zoom blocks take columns 1 and 3, so columns 0, 2 and 4 stay empty as gaps.
        foreach (var idx in new[] { 1, 3 })
        {
            var seg = new Border
            {
                CornerRadius = new CornerRadius(3),
                Background = TimelineTones.Gradient(TimelineTones.Zoom, 1.0)
            };
            Grid.SetColumn(seg, idx);
            pluginLane.Children.Add(seg);
        }
        Grid.SetRow(pluginLane, 1);
        lanes.Children.Add(pluginLane);
        var playhead = new Border
        {
            Width = 1.5,
            Background = Tokens.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, -3, 0, -3)
        };
        // The playhead spans both rows, and its negative margins let it reach 3 past the top and
        // bottom of the lanes.
        Grid.SetRowSpan(playhead, 2);
        lanes.Children.Add(playhead);
        Grid.SetRow(lanes, 1);
        root.Children.Add(lanes);

        ICompositionAnimationBase sweeping = null;
        void Sweep()
        {
            // With no width the sweep would end at zero. A stopped group also keeps resizes from
            // restarting the sweep.
            if (lanes.ActualWidth <= 0 || motion?.Running == false) return;
            if (sweeping != null) playhead.StopAnimation(sweeping);
            var compositor = Motion.Compositor;
            var sweep = compositor.CreateVector3KeyFrameAnimation();
            sweep.Target = "Translation";
            sweep.Duration = TimeSpan.FromSeconds(5.2);
            sweep.IterationBehavior = AnimationIterationBehavior.Forever;
            sweep.InsertKeyFrame(0f, Vector3.Zero, compositor.CreateLinearEasingFunction());
            // The playhead moves from the left edge across the full width of the lanes in 5.2 s at
            // a constant rate. Because the distance is in pixels, a size change needs a new
            // animation.
            sweep.InsertKeyFrame(1f, new Vector3((float)lanes.ActualWidth, 0, 0), compositor.CreateLinearEasingFunction());
            playhead.StartAnimation(sweep);
            sweeping = sweep;
        }
        motion?.Add(
            Sweep,
            () =>
            {
                if (sweeping != null) playhead.StopAnimation(sweeping);
                sweeping = null;
                playhead.Translation = Vector3.Zero;
            });

        // The sweep's end depends on the lanes' width, so it restarts when that changes.
        lanes.SizeChanged += (_, _) => Sweep();
        return root;
    }
}
