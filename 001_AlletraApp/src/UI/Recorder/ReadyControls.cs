/*
 * Overlays a media player with a bottom control row: a gradient backdrop, a scrubber (track, fill
 * and knob), play/pause and mute buttons, and a position/duration readout. Two clocks drive it. A
 * 100 ms timer calls Tick, which refreshes the text, icons and visibility, and places progress
 * only while paused or scrubbing. The per-frame OnFrame handler extrapolates the position from the
 * last observed pulse so the fill glides during playback. Apply decides visibility from hover,
 * scrubbing and paused state, and swaps the row for the host's hairline progress bar. Stop
 * detaches both clocks.
 */
namespace Alletra.App.UI.Recorder;
using System.Diagnostics;
using Alletra.App.Theme;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using Windows.Media.Playback;

internal sealed class ReadyControls : Microsoft.UI.Xaml.Controls.Grid
{
    readonly MediaPlayer player;
    readonly Microsoft.UI.Xaml.Controls.Border fill;
    readonly Microsoft.UI.Xaml.Controls.Border knob;
    readonly Microsoft.UI.Xaml.Controls.Grid scrubber;
    readonly VectorIcon playIcon;
    readonly VectorIcon muteIcon;
    readonly Microsoft.UI.Xaml.Controls.TextBlock time;
    readonly UiTimer timer;
    /// <summary>
    /// Set from pointer press until release or capture loss; while true OnFrame stands aside and
    /// the row stays visible.
    /// </summary>
    bool scrubbing;
    readonly Microsoft.UI.Xaml.Controls.Border hairline;
    readonly FrameworkElement host;
    bool hovering;
    /// <summary>
    /// Starts at -1 so the first real position (never negative) differs by more than 0.001 and
    /// forces an initial anchor.
    /// </summary>
    double anchorPosition = -1;
    /// <summary>
    /// Wall time since anchorPosition was recorded, scaled by playback rate in OnFrame to
    /// extrapolate between player pulses.
    /// </summary>
    readonly Stopwatch sinceAnchor = new();
    /// <summary>
    /// Visibility last faded to; starts false to match the zero opacity set in the constructor, so
    /// Apply fades only on a change.
    /// </summary>
    bool shown;
    /// <summary>
    /// Latches after DurationKnown fires, so listeners hear the duration once.
    /// </summary>
    bool durationSaid;

    public ReadyControls(MediaPlayer player, DispatcherQueue queue, Microsoft.UI.Xaml.Controls.Border hairline, FrameworkElement host)
    {
        this.player = player;
        this.hairline = hairline;
        this.host = host;
        this.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom;
        // The tall top padding gives the gradient room to fade in above the controls.
        this.Padding = new(18, 48, 18, 14);
        this.Opacity = 0;
        Microsoft.UI.Xaml.Media.LinearGradientBrush shade = new() { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
        shade.GradientStops.Add(new() { Color = Tokens.WithAlpha(Microsoft.UI.Colors.Black, 0), Offset = 0 });
        shade.GradientStops.Add(new() { Color = Tokens.WithAlpha(Microsoft.UI.Colors.Black, 0.55), Offset = 0.45 });
        shade.GradientStops.Add(new() { Color = Tokens.WithAlpha(Microsoft.UI.Colors.Black, 0.85), Offset = 1 });
        this.Background = shade;

        // Track, fill, knob. The knob rides the fill's end.
        Microsoft.UI.Xaml.Controls.Border track = new()
        {
            Height = 4,
            CornerRadius = new(2),
            Background = Tokens.WhiteAt(0.25),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        this.fill = new()
        {
            Height = 4,
            CornerRadius = new(2),
            Background = Tokens.AccentBrush,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
        };
        this.knob = new()
        {
            Width = 10,
            Height = 10,
            CornerRadius = new(5),
            Background = Tokens.White,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Opacity = 0
        };
        this.scrubber = new() { Height = 14, Background = Tokens.Clear };
        this.scrubber.Children.Add(track);
        this.scrubber.Children.Add(this.fill);
        this.scrubber.Children.Add(this.knob);
        // Capturing the pointer keeps PointerMoved arriving when a drag leaves the scrubber, and
        // Seek clamps those points to the ends.
        this.scrubber.PointerPressed += (_, e) =>
        {
            this.scrubbing = true;
            this.scrubber.CapturePointer(e.Pointer);
            this.Seek(e.GetCurrentPoint(this.scrubber).Position.X);
            e.Handled = true;
        };
        this.scrubber.PointerMoved += (_, e) =>
        {
            if (this.scrubbing) { this.Seek(e.GetCurrentPoint(this.scrubber).Position.X); }
        };
        this.scrubber.PointerReleased += (_, e) =>
        {
            this.scrubbing = false;
            this.scrubber.ReleasePointerCaptures();
        };
        // Clearing the flag here too keeps a capture taken away elsewhere from leaving the control
        // stuck in scrub mode.
        this.scrubber.PointerCaptureLost += (_, _) => this.scrubbing = false;
        Motion.Hover(this.scrubber, () => Motion.Fade(this.knob, 1, 0.12), () => Motion.Fade(this.knob, 0, 0.12));

        // Play/pause and mute.
        this.playIcon = UI.Icon("pause.fill", 14, Tokens.White);
        Microsoft.UI.Xaml.Controls.Border playPause =
            Button(this.playIcon, "Play or pause", () =>
            {
                // Tick runs at once so the icon and visibility follow the click without waiting up
                // to 100 ms for the timer.
                if (this.Playing) { player.Pause(); }
                else { player.Play(); }
                this.Tick();
            });
        this.muteIcon = UI.Icon("speaker.slash", 14, Tokens.White);
        Microsoft.UI.Xaml.Controls.Border mute =
            Button(this.muteIcon, "Sound on or off", () =>
            {
                player.IsMuted = !player.IsMuted;
                this.Tick();
            });
        this.time = UI.Text("0:00 / 0:00", 12, color: Tokens.WhiteAt(0.85), mono: true);
        Microsoft.UI.Xaml.Controls.StackPanel row = UI.HStack(14, playPause, mute, this.time);
        row.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;

        Microsoft.UI.Xaml.Controls.StackPanel stack = UI.VStack(8, this.scrubber, row);
        this.Children.Add(stack);

        // Taps on the controls eat the click, so the recording canvas beneath
        // never sees it.
        this.Tapped += static (_, e) => e.Handled = true;
        // Ticks every 100 ms for text, icons and visibility; smooth fill movement comes from
        // OnFrame instead.
        this.timer = UiTimers.CreateWeakTimer(queue);
        this.timer.Interval = TimeSpan.FromMilliseconds(100);
        this.timer.Tick += (_, _) => this.Tick();
        this.timer.Start();
        // Position and fill on every frame, off the frame clock.
        // CompositionTarget.Rendering fires once per composed frame no matter
        // how many animations a frame carries, so watching the player's
        // rounded 100 ms pulses only reintroduced the steps.
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += this.OnFrame;
    }

    /// <summary>
    /// Extrapolates progress each frame. For example, with an anchor at 2.0 s and 0.05 s elapsed at
    /// rate 1, it shows 2.05 s, capped at the duration.
    /// </summary>
    void OnFrame(object? sender, object e)
    {
        try
        {
            MediaPlaybackSession session = this.player.PlaybackSession;
            double duration = session.NaturalDuration.TotalSeconds;
            // Zero duration means the media has no length yet, which would divide by zero. While
            // scrubbing, Seek and Tick place the fill instead.
            if (duration <= 0 || this.scrubbing) { return; }
            double position = session.Position.TotalSeconds;
            // A pulse that moved the position, or any frame while not playing, re-anchors the
            // interpolation.
            if (!this.Playing || Math.Abs(position - this.anchorPosition) > 0.001)
            {
                this.anchorPosition = position;
                this.sinceAnchor.Restart();
            }
            double shown = this.Playing
                ? Math.Min(duration, this.anchorPosition + this.sinceAnchor.Elapsed.TotalSeconds * session.PlaybackRate)
                : position;
            this.PlaceProgress(shown / duration);
        }
        catch (Exception)
        {
            // The player is disposed between ticks when the window closes.
        }
    }

    /// <summary>
    /// Clamps f to 0..1. With a scrubber 200 wide and f = 0.5, the fill is 100 wide and the knob's
    /// left margin is 95, centring the 10-wide knob on the fill's end. The hairline is scaled to
    /// the host's width instead.
    /// </summary>
    void PlaceProgress(double f)
    {
        f = Math.Clamp(f, 0, 1);
        double w = this.scrubber.ActualWidth;
        this.fill.Width = w * f;
        // At the start the knob would sit at -5, so it is pinned to 0.
        this.knob.Margin = new(Math.Max(0, (w * f) - 5), 0, 0, 0);
        this.hairline.Width = this.host.ActualWidth * f;
    }

    bool Playing => this.player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;

    /// <summary>
    /// Wraps an icon in a hit-testable border that dims to 0.7 on hover and marks taps handled so
    /// they don't bubble to the canvas.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.Border Button(UIElement icon, string tooltip, Action tap)
    {
        Microsoft.UI.Xaml.Controls.Border b = new()
        {
            Child = icon,
            Padding = new(2),
            Background = Tokens.Clear
        };
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(b, tooltip);
        Motion.Hover(b, () => Motion.Fade(b, 0.7, 0.12), () => Motion.Fade(b, 1, 0.12));
        b.Tapped += (_, e) =>
        {
            e.Handled = true;
            tap();
        };
        return b;
    }

    /// <summary>True while the pointer is over the player; the row also stays
    /// up while scrubbing and whenever playback is not running.</summary>
    public void Show(bool on)
    {
        this.hovering = on;
        this.Apply();
    }

    void Apply()
    {
        // The row shows while hovered, while scrubbing, or whenever playback is paused, stopped or
        // still opening.
        bool visible = this.hovering || this.scrubbing || !this.Playing;
        // Set on every call, so the hairline shows exactly when the row is hidden, even when no
        // fade is needed.
        this.hairline.Opacity = visible ? 0 : 1;
        if (visible == this.shown) { return; }
        this.shown = visible;
        Motion.Fade(this, visible ? 1 : 0, 0.2);
    }

    /// <summary>
    /// Rendering is a static event, so leaving OnFrame attached would keep this control running
    /// after its window is gone.
    /// </summary>
    public void Stop()
    {
        this.timer.Stop();
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= this.OnFrame;
    }

    public event Action<double>? DurationKnown;

    /// <summary>
    /// Maps a pointer x to a time. With a width of 300 and a duration of 60 s, x = 150 seeks to 30
    /// s. It does nothing before the duration or layout width is known.
    /// </summary>
    void Seek(double x)
    {
        double duration = this.player.PlaybackSession.NaturalDuration.TotalSeconds;
        if (duration <= 0 || this.scrubber.ActualWidth <= 0) { return; }
        double f = Math.Clamp(x / this.scrubber.ActualWidth, 0, 1);
        this.player.PlaybackSession.Position = TimeSpan.FromSeconds(f * duration);
        this.Tick();
    }

    void Tick()
    {
        try
        {
            MediaPlaybackSession session = this.player.PlaybackSession;
            double duration = session.NaturalDuration.TotalSeconds;
            double position = session.Position.TotalSeconds;
            if (!this.durationSaid && duration > 0)
            {
                this.durationSaid = true;
                this.DurationKnown?.Invoke(duration);
            }
            // While playing, OnFrame owns the fill; placing it here as well would bring back the
            // 100 ms steps.
            if (!this.Playing || this.scrubbing)
            {
                this.PlaceProgress(duration > 0 ? position / duration : 0);
            }
            // Formats the current position and the duration through UI.Time.
            this.time.Text = UI.Time(position) + " / " + UI.Time(duration);
            // Changes with the recording's own state, so the row appears when
            // there is something to do with it.
            this.Apply();
            // While playing the button offers pause, otherwise play; the mute icon likewise
            // reflects the current state.
            this.playIcon.Symbol = this.Playing ? "pause.fill" : "play.fill";
            this.muteIcon.Symbol = this.player.IsMuted ? "speaker.slash" : "speaker.wave.2.fill";
        }
        catch (Exception)
        {
            // The player is disposed between ticks when the window closes.
        }
    }
}
