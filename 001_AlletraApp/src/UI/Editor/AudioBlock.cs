/*
 * Draws one audio clip on a timeline lane and turns pointer gestures on it into editor commands.
 * The clip is drawn as a gradient card holding a waveform, fade triangles, a label pill and an
 * outline, with trim zones, a volume keyframe line and two fade knobs layered on top. During a
 * gesture the live fields hold a preview that Place redraws from, while the Clip keeps its
 * committed values. On release, or when a fade ends, the live values go to the editor as one move,
 * trim or fade update. A lost pointer capture instead restores the committed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.System;

namespace Alletra.App.UI.Editor;

/// A clip in an audio lane: waveform fill, capsule ends, fade handles with a live
/// volume line, loop/snap.
internal sealed class AudioBlock
{
    /// <summary>
    /// MinWidth keeps very short clips at 14 px so they can still be hit, and MinLength is the
    /// shortest clip in seconds that a trim can leave.
    /// </summary>
    const double Radius = 8, MinWidth = 14, MinLength = 0.1;
    readonly TimelineView view;
    readonly TimelineAudioLanes lane;
    readonly (Windows.UI.Color Hex, Windows.UI.Color Deep) tone;
    readonly Grid content;
    readonly Path wave;
    readonly Path fades = new() { Fill = Theme.Tokens.BlackAt(.35), IsHitTestVisible = false };
    readonly Border leadingCapsule, trailingCapsule, leadingKnob, trailingKnob;
    readonly KeyframeLine volumeLine;
    readonly Border labelPill;
    /// <summary>
    /// Top of the clip's own track row; vertical drag offsets are added to this and the track
    /// change is only resolved at release.
    /// </summary>
    readonly double baseY;
    bool hover;
    Drag drag = Drag.None;
    /// <summary>
    /// pressX and pressY are in lane coordinates, so deltas stay valid as Root moves under the
    /// pointer; the live fields start equal to the clip and only diverge during a gesture.
    /// </summary>
    double pressX, pressY, liveStart, liveEnd, liveDy, liveFadeIn, liveFadeOut;
    Rectangle? ghost;
    /// <summary>
    /// Snap candidates fetched once per gesture in Begin rather than on every move.
    /// </summary>
    List<double> targets = new();

    public AudioClip Clip { get; }
    public Grid Root { get; }
    public TimelineChrome Chrome { get; }

    public AudioBlock(TimelineView view, TimelineAudioLanes lane, AudioClip clip)
    {
        this.view = view; this.lane = lane; Clip = clip;
        tone = Tone(clip.Kind);
        baseY = TimelineAudioLanes.RowTop(clip.Track);
        liveStart = clip.Start; liveEnd = clip.End;
        liveFadeIn = clip.FadeIn; liveFadeOut = clip.FadeOut;
        // A track counts as active when it is not muted and either no audio track is soloed or
        // this one is; inactive enabled clips are drawn at half opacity below.
        var trackState = view.Model.Document.Track($"audio.{clip.Track}");
        var anySolo = view.Model.Document.Audio?.Any(a => view.Model.Document.Track($"audio.{a.Track}").Solo) == true;
        var active = !trackState.Muted && (!anySolo || trackState.Solo);
        content = new Grid { Background = new LinearGradientBrush
        {
            StartPoint = new(.5, 0), EndPoint = new(.5, 1),
            GradientStops = { new GradientStop { Color = Theme.Tokens.WithAlpha(tone.Hex, clip.IsEnabled ? .34 : .1), Offset = 0 },
                              new GradientStop { Color = Theme.Tokens.WithAlpha(tone.Deep, clip.IsEnabled ? .34 : .1), Offset = 1 } }
        } };
        // The waveform and fade overlay go in first so the label pill and outline ring draw over
        // them.
        wave = new Path { Fill = Theme.Tokens.Fixed(tone.Deep, .9), IsHitTestVisible = false, Margin = new(0, 3, 0, 3) };
        content.Children.Add(wave);
        content.Children.Add(fades);
        // Label pill carries kind icon + name (+ "ducks" tab), pinned top-left.
        var kindIcon = Theme.UI.Icon(AudioKindInfo.Symbol(clip.Kind), 9, Theme.Tokens.White); kindIcon.FontWeight = Theme.UI.Bold;
        var nameText = Theme.UI.Text(clip.Name, 10.5, Theme.UI.Semibold, Theme.Tokens.White); nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        var labelKids = new List<UIElement> { kindIcon, nameText };
        if (clip.Kind == AudioKind.Music && clip.Duck)
            labelKids.Add(new Border { CornerRadius = new(8), Background = Theme.Tokens.BlackAt(.3), Padding = new(5, 1, 5, 1), Child = Theme.UI.Text("ducks", 9, Theme.UI.Semibold, Theme.Tokens.White), Tag = "ducks" });
        labelPill = new Border { CornerRadius = new(10), Background = Theme.Tokens.Fixed(tone.Deep, .85), Padding = new(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(6, 3, 0, 0),
            IsHitTestVisible = false, Child = Theme.UI.HStack(5, labelKids.ToArray()) };
        content.Children.Add(labelPill);
        // Outline ring.
        content.Children.Add(new Border { CornerRadius = new CornerRadius(Radius), BorderThickness = new(1), BorderBrush = Theme.Tokens.Fixed(tone.Deep, .6), IsHitTestVisible = false });

        Chrome = new TimelineChrome(content, tone.Deep, Radius) { Enabled = clip.IsEnabled };
        Root = Chrome.Root;
        Root.Height = TimelineAudioLanes.LaneHeight;
        Root.Background = Theme.Tokens.Clear;
        // A disabled clip gets .55 whatever its track state, and its gradient alpha drops from .34
        // to .1 above.
        Root.Opacity = clip.IsEnabled ? (active ? 1 : .5) : .55;

        leadingCapsule = Capsule();
        trailingCapsule = Capsule();
        Root.Children.Add(HandleZone(HorizontalAlignment.Left, leadingCapsule, Drag.Leading));
        Root.Children.Add(HandleZone(HorizontalAlignment.Right, trailingCapsule, Drag.Trailing));

        // Edits made on the line are written straight to the clip's VolumeKeys through the editor;
        // the label shows the value as a rounded percent.
        volumeLine = new KeyframeLine(2, tone.Deep, v => $"{Math.Round(v * 100)}%",
            keys => view.Model.Editor.UpdateAudio(Clip.Id, c => c.VolumeKeys = keys))
        { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        Root.Children.Add(volumeLine);

        leadingKnob = FadeKnob(leading: true);
        trailingKnob = FadeKnob(leading: false);
        Root.Children.Add(leadingKnob);
        Root.Children.Add(trailingKnob);

        // Position and draw once before any pointer handler can fire.
        Place();

        Root.PointerEntered += (_, _) => { hover = true; Chrome.Hover = true; PaintHandles(); };
        Root.PointerExited += (_, _) => { hover = false; Chrome.Hover = false; PaintHandles(); if (drag == Drag.None) view.SetCursor(null); };
        Root.PointerPressed += OnPressed;
        Root.PointerMoved += OnMoved;
        Root.PointerReleased += (_, _) => OnReleased();
        // Losing capture mid-gesture reverts the preview through Cancel instead of committing it.
        Root.PointerCaptureLost += (_, _) => Cancel();
        Root.ContextFlyout = Menu();
    }

    /// <summary>
    /// Any kind other than Music or Effect falls through to the last colour pair.
    /// </summary>
    public static (Windows.UI.Color Hex, Windows.UI.Color Deep) Tone(AudioKind kind) => kind switch
    {
        AudioKind.Music => (Theme.Tokens.Hex(0x4DE6A8), Theme.Tokens.Hex(0x1AB285)),
        AudioKind.Effect => (Theme.Tokens.Hex(0xFFAD5C), Theme.Tokens.Hex(0xF57A38)),
        _ => (Theme.Tokens.Hex(0xEB94FF), Theme.Tokens.Hex(0xBD61FA)),
    };

    static Border Capsule() => new() { Width = 3, Height = 14, CornerRadius = new(1.5), Background = Theme.Tokens.White,
        Opacity = 0, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// One handle: a widened hit zone carrying the trim capsule.
    Border HandleZone(HorizontalAlignment side, Border capsule, Drag kind)
    {
        // The 10 px width matches the 10 px edge test in OnPressed, so the resize cursor appears
        // exactly where a press starts a trim.
        var zone = new Border { Width = 10, HorizontalAlignment = side, Background = Theme.Tokens.Clear, Child = capsule };
        zone.PointerEntered += (_, _) => view.SetCursor(InputSystemCursorShape.SizeWestEast);
        zone.PointerExited += (_, _) => { if (drag == Drag.None) view.SetCursor(null); };
        return zone;
    }

    Border FadeKnob(bool leading)
    {
        var knob = new Border { Width = 9, Height = 9, CornerRadius = new(4.5), Background = Theme.Tokens.White,
            Opacity = 0, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 0, 0) };
        ToolTipService.SetToolTip(knob, leading ? "Fade in" : "Fade out");
        // Fade drags run on the knob's own capture and are ignored by OnMoved, so a knob press
        // never also starts a move or trim of the block.
        knob.PointerPressed += (_, e) =>
        {
            drag = leading ? Drag.FadeIn : Drag.FadeOut;
            pressX = e.GetCurrentPoint(lane).Position.X;
            view.Interacting = true;
            view.Model.SelectAudio(Clip.Id);
            knob.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        knob.PointerMoved += (_, e) =>
        {
            if (drag != (leading ? Drag.FadeIn : Drag.FadeOut)) return;
            MoveFade(e.GetCurrentPoint(lane).Position.X - pressX);
            e.Handled = true;
        };
        // EndFade resets drag before the capture is released, so the second call from
        // PointerCaptureLost fails its guard and does nothing.
        knob.PointerReleased += (_, e) => { EndFade(); knob.ReleasePointerCaptures(); e.Handled = true; };
        knob.PointerCaptureLost += (_, _) => EndFade();
        return knob;
    }

    void MoveFade(double dx)
    {
        // The offset is total distance from the press applied to the committed fade, not an
        // increment. Dragging right lengthens the fade-in but shortens the fade-out. Example: Pps
        // 100, dx 50, FadeIn 1, Duration 2 gives 1.5, which is then capped at Duration/2 = 1.
        var dt = dx / view.Pps;
        if (drag == Drag.FadeIn) liveFadeIn = Math.Min(Math.Max(0, Clip.FadeIn + dt), Clip.Duration / 2);
        else liveFadeOut = Math.Min(Math.Max(0, Clip.FadeOut - dt), Clip.Duration / 2);
        Place();
    }

    void EndFade()
    {
        if (drag is not (Drag.FadeIn or Drag.FadeOut)) return;
        drag = Drag.None;
        // The live values are captured before EndInteraction and passed to a single editor update,
        // so both fades are committed together.
        var i = liveFadeIn; var o = liveFadeOut;
        view.EndInteraction();
        view.Model.Editor.UpdateAudio(Clip.Id, c => { c.FadeIn = i; c.FadeOut = o; });
    }

    public void PaintHandles()
    {
        var selected = view.Model.Selection is { Kind: SelectionKind.Audio, Id: var id } && id == Clip.Id;
        var show = hover || selected;
        leadingCapsule.Opacity = trailingCapsule.Opacity = show ? .9 : 0;
        // Knobs stay visible while their fade is being dragged even if the pointer leaves the
        // block.
        leadingKnob.Opacity = trailingKnob.Opacity = show || drag is Drag.FadeIn or Drag.FadeOut ? 1 : 0;
        ShowVolume(selected);
    }

    void ShowVolume(bool selected)
    {
        // The volume line appears only on a selected clip that is idle or merely pressed, and only
        // when wider than 60 px.
        var show = selected && drag is (Drag.None or Drag.Pending) && Width > 60;
        volumeLine.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) volumeLine.Show(Clip.VolumeKeys, Clip.Duration, Width, TimelineAudioLanes.LaneHeight);
    }

    /// <summary>
    /// Uses the live span so previews resize the block. Example: 0.1 s at Pps 50 is 5 px, raised to
    /// 14.
    /// </summary>
    double Width => Math.Max(MinWidth, (liveEnd - liveStart) * view.Pps);

    void Place()
    {
        var width = Width;
        Canvas.SetLeft(Root, view.X(liveStart));
        Canvas.SetTop(Root, baseY + liveDy);
        Root.Width = width;
        ShowVolume(view.Model.Selection is { Kind: SelectionKind.Audio, Id: var id } && id == Clip.Id);
        // The label degrades with width: the pill hides below 40 px, the name (child 1) below 70,
        // and the ducks tab below 160.
        labelPill.Visibility = width > 40 ? Visibility.Visible : Visibility.Collapsed;
        if (labelPill.Child is StackPanel sp)
        {
            if (sp.Children.Count > 1) sp.Children[1].Visibility = width > 70 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var b in sp.Children.OfType<Border>().Where(b => b.Tag as string == "ducks"))
                b.Visibility = width > 160 ? Visibility.Visible : Visibility.Collapsed;
        }
        var fi = liveFadeIn * view.Pps;
        var fo = liveFadeOut * view.Pps;
        var geo = new GeometryGroup();
        // Each fade draws a triangle from the top corner to the fade's end along the top, down to
        // the bottom corner; fades of 1 px or less are skipped.
        if (fi > 1) geo.Children.Add(Triangle(0, 0, fi, 0, 0, TimelineAudioLanes.LaneHeight));
        if (fo > 1) geo.Children.Add(Triangle(width, 0, width - fo, 0, width, TimelineAudioLanes.LaneHeight));
        fades.Data = geo;
        // 4.5 is half the 9 px knob, so the knob centres 4 px inside the fade end; the trailing
        // one is clamped to stay within the block.
        leadingKnob.Margin = new(fi + 4 - 4.5, 2, 0, 0);
        trailingKnob.Margin = new(Math.Max(0, width - fo - 4 - 4.5), 2, 0, 0);
        DrawWave();
    }

    static PathGeometry Triangle(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        var f = new PathFigure { StartPoint = new(x1, y1), IsClosed = true, IsFilled = true };
        f.Segments.Add(new LineSegment { Point = new(x2, y2) });
        f.Segments.Add(new LineSegment { Point = new(x3, y3) });
        var g = new PathGeometry(); g.Figures.Add(f);
        return g;
    }

    /// Trim-aware: sample the window the clip actually shows, so trimming hides
    /// the audio outside.
    public void DrawWave()
    {
        var env = view.Model.Waveform(Clip);
        // No envelope, or an empty one, clears the waveform instead of drawing bars.
        if (env == null || env.Length == 0) { wave.Data = null; return; }
        var width = Width;
        var height = 26.0;
        var barW = 2.5;
        // One bar per 2.5 px (1.5 px bar, 1 px gap), with at least one bar. The envelope is read
        // at 50 entries per second. Example: width 100, Duration 4, TrimStart 1 gives 40 bars, and
        // bar 10 samples t = 2, index 100.
        var count = Math.Max(1, (int)(width / barW));
        var g = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (var i = 0; i < count; i++)
        {
            var clipT = Clip.TrimStart + (double)i / count * Clip.Duration;
            // Looped clips wrap back into the source so bars past its end repeat it; indexes
            // outside the envelope leave a gap.
            if (Clip.Loop && Clip.SourceDuration > 0) clipT %= Clip.SourceDuration;
            var idx = (int)(clipT * 50);
            if (idx < 0 || idx >= env.Length) continue;
            // Bars are at least 1 px tall and at most 90% of the 26 px band, centred vertically.
            var amp = Math.Max(1.0, env[idx] * height * .9);
            g.Children.Add(new RectangleGeometry { Rect = new(i * barW, (height - amp) / 2, barW - 1, amp) });
        }
        wave.Data = g;
    }

    bool Locked => view.Model.Document.Track($"audio.{Clip.Track}").Locked;

    void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(Root);
        if (!p.Properties.IsLeftButtonPressed) return;
        // Ctrl-click only toggles multi-selection and never drags.
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control))
        {
            view.Model.ToggleInSelection(Clip.Id);
            e.Handled = true;
            return;
        }
        // Alt-click adds a volume key when the line accepts the point; otherwise the press falls
        // through to normal handling.
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Menu) && volumeLine.TryAdd(e.GetCurrentPoint(volumeLine).Position))
        {
            e.Handled = true;
            return;
        }
        // Locked tracks allow selection but no move or trim.
        if (Locked)
        {
            view.Model.SelectAudio(Clip.Id);
            e.Handled = true;
            return;
        }
        var x = p.Position.X;
        // Presses within 10 px of an edge start a trim at once; elsewhere the gesture stays
        // Pending until Move sees 3 px of travel, so a plain click selects or splits without
        // moving.
        drag = x <= 10 ? Drag.Leading : x >= Root.Width - 10 ? Drag.Trailing : Drag.Pending;
        var pt = e.GetCurrentPoint(lane).Position;
        pressX = pt.X; pressY = pt.Y;
        if (drag != Drag.Pending) Begin();
        Root.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    void Begin()
    {
        var model = view.Model;
        view.Interacting = true;
        view.HideSkimmer();
        // An existing multi-selection is kept so the other picked clips can follow via MovePicked.
        if (!model.Multi.Contains(Clip.Id)) model.SelectAudio(Clip.Id);
        targets = view.SnapTargets(Clip.Id);
        // The ghost marks the committed position at committed duration while the block previews,
        // and it is lifted out again in Finish.
        ghost = TimelineGeometry.Ghost(tone.Deep, Math.Max(MinWidth, Clip.Duration * view.Pps), TimelineAudioLanes.LaneHeight, Radius);
        Canvas.SetLeft(ghost, view.X(Clip.Start));
        Canvas.SetTop(ghost, baseY);
        lane.Children.Insert(1, ghost);
        Canvas.SetZIndex(Root, 10);
        Chrome.Dragging = true;
    }

    void OnMoved(object sender, PointerRoutedEventArgs e)
    {
        // Fade drags are driven by the knob handlers, and None means no gesture is active.
        if (drag is Drag.None or Drag.FadeIn or Drag.FadeOut) return;
        var p = view.LanePoint(e, lane);
        Move(p.X - pressX, p.Y - pressY);
    }

    /// Test-drive a gesture as a real drag.
    public void TestGesture(string kind, double seconds, double rows)
    {
        // For "fadeout" a positive seconds value shrinks the fade, matching a rightward knob drag.
        if (kind is "fadein" or "fadeout")
        {
            drag = kind == "fadein" ? Drag.FadeIn : Drag.FadeOut;
            MoveFade(seconds * view.Pps);
            EndFade();
            return;
        }
        // Any other kind string becomes Pending, so a gesture under 3 px ends as a click in
        // OnReleased.
        drag = kind switch { "leading" => Drag.Leading, "trailing" => Drag.Trailing, _ => Drag.Pending };
        pressX = pressY = 0;
        if (drag != Drag.Pending) Begin();
        Move(seconds * view.Pps, rows * TimelineAudioLanes.Step);
        OnReleased();
    }

    void Move(double dx, double dy)
    {
        if (drag == Drag.Pending)
        {
            if (Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
            drag = Drag.Move;
            Begin();
        }
        double? snapLine = null;
        var d = view.Model.Duration;
        switch (drag)
        {
            case Drag.Move:
            {
                var len = Clip.Duration;
                // The start is clamped so the whole clip stays in [0, d]. Example: d 10, length 3,
                // Start 2, dx 600 at Pps 100 gives 8, clamped to 7.
                var start = Math.Min(Math.Max(0, Clip.Start + dx / view.Pps), Math.Max(0, d - len));
                if (view.Snap([start, start + len], targets) is var (edge, line))
                {
                    // Edge 0 means the start edge snapped; otherwise the end edge did and the
                    // start is placed length before it. The result is clamped again.
                    start = edge == 0 ? line : line - len;
                    start = Math.Min(Math.Max(0, start), Math.Max(0, d - len));
                    snapLine = line;
                }
                liveStart = start; liveEnd = start + len; liveDy = dy;
                break;
            }
            case Drag.Leading:
            {
                var left = Clip.Start + dx / view.Pps;
                // A non-looping clip cannot reveal audio before its source start. Example: Start 5
                // and TrimStart 1.5 give a floor of 3.5; looping allows extending back to 0.
                var minStart = Clip.Loop ? 0.0 : Clip.Start - Clip.TrimStart;
                left = Math.Min(Math.Max(Math.Max(0, minStart), left), Clip.End - MinLength);
                // A snap is taken only if it respects the same bounds as the unsnapped drag.
                if (view.Snap([left], targets) is var (_, l) && l < Clip.End - MinLength && l >= Math.Max(0, minStart))
                { left = l; snapLine = l; }
                liveStart = left; liveEnd = Clip.End; liveDy = 0;
                break;
            }
            case Drag.Trailing:
            {
                var right = Clip.End + dx / view.Pps;
                // Without looping the end stops at the source's end. Example: Start 2,
                // SourceDuration 10, TrimStart 1 gives 11, also capped at the timeline duration d.
                var maxEnd = Clip.Loop ? d : Clip.Start + Clip.SourceDuration - Clip.TrimStart;
                // Max is applied last, so when the caps fall below Start + MinLength the minimum
                // length wins.
                right = Math.Max(Math.Min(Math.Min(d, maxEnd), right), Clip.Start + MinLength);
                if (view.Snap([right], targets) is var (_, r) && r > Clip.Start + MinLength && r <= Math.Min(d, maxEnd))
                { right = r; snapLine = r; }
                liveStart = Clip.Start; liveEnd = right; liveDy = 0;
                break;
            }
        }
        Place();
        // A null snapLine hides the snap guide.
        view.ShowSnap(snapLine);
    }

    void OnReleased()
    {
        var was = drag;
        // drag is cleared before releasing capture, so the capture-lost path into Cancel sees None
        // and leaves the preview alone.
        drag = Drag.None;
        Root.ReleasePointerCaptures();
        var model = view.Model;
        if (was == Drag.Pending)
        {
            // A click with no drag splits at the press time in cut mode; otherwise it selects the
            // clip.
            if (model.CutMode) model.Editor.SplitAudio(Clip.Id, view.T(pressX));
            else model.SelectAudio(Clip.Id);
            return;
        }
        if (was == Drag.None) return;
        // The live values are copied before Finish so the commit uses the preview as shown.
        var start = liveStart;
        var end = liveEnd;
        var dy = liveDy;
        Finish();
        if (was == Drag.Move)
        {
            // The vertical offset becomes whole track steps, never below track 0. The editor is
            // only called when the start or the track actually changed.
            var track = Math.Max(0, Clip.Track + (int)Math.Round(dy / TimelineAudioLanes.Step));
            var delta = start - Clip.Start;
            if (Math.Abs(delta) > 1e-6 || track != Clip.Track) model.Editor.MoveAudio(Clip.Id, start, track);
            // This runs even with a zero delta, so the other picked clips are handed the same time
            // shift as this one.
            model.MovePicked(Clip.Id, delta);
        }
        else if (Math.Abs(start - Clip.Start) > 1e-6 || Math.Abs(end - Clip.End) > 1e-6)
            model.Editor.TrimAudio(Clip.Id, start, end);
    }

    void Finish()
    {
        Chrome.Dragging = false;
        if (ghost != null) lane.Children.Remove(ghost);
        ghost = null;
        view.ShowSnap(null);
        view.EndInteraction();
    }

    void Cancel()
    {
        // Capture loss during a fade is left to the knob's EndFade, and an idle or pending press
        // just resets.
        if (drag is Drag.None or Drag.Pending or Drag.FadeIn or Drag.FadeOut)
        {
            if (drag is not (Drag.FadeIn or Drag.FadeOut)) drag = Drag.None;
            return;
        }
        drag = Drag.None;
        // Reverting to the committed values undoes the preview before the ghost and snap guide are
        // removed.
        liveStart = Clip.Start; liveEnd = Clip.End; liveDy = 0;
        Place();
        Finish();
    }

    MenuFlyout Menu()
    {
        var model = view.Model;
        var editor = model.Editor;
        var id = Clip.Id;
        var menu = new MenuFlyout();
        void Item(string text, Action run)
        {
            var i = new MenuFlyoutItem { Text = text };
            i.Click += (_, _) => run();
            menu.Items.Add(i);
        }
        // The menu is built once, so the Loop and Mute labels reflect the clip state at
        // construction.
        Item("Split at Playhead", () => editor.SplitAudio(id, model.Playhead));
        Item(Clip.Loop ? "Don't Loop" : "Loop", () => editor.UpdateAudio(id, a => a.Loop = !a.Loop));
        menu.Items.Add(new MenuFlyoutSeparator());
        Item(Clip.IsEnabled ? "Mute" : "Unmute", () => editor.ToggleAudio(id));
        // After deletion the view takes whatever selection the editor now holds.
        Item("Delete", () => { editor.RemoveAudio(id); model.Select(editor.Selection); });
        // Opening the menu selects this clip first, so the commands act on the visible selection.
        menu.Opening += (_, _) => model.SelectAudio(id);
        return menu;
    }

    /// <summary>
    /// Pending is a press that has not yet moved 3 px; Move, Leading and Trailing are block
    /// gestures, while FadeIn and FadeOut belong to the knobs.
    /// </summary>
    enum Drag { None, Pending, Move, Leading, Trailing, FadeIn, FadeOut }
}
