using System.Globalization;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Editor;

/// <summary>The <b>52</b> pt command bar over the stage: tools, transport, timecode, speed and
/// zoom — every control here is about <em>when</em> and <em>how</em>.</summary>
internal sealed class TransportBar : Grid
{
    private readonly EditorModel model;
    private readonly TextBlock timecode, durationText;
    private readonly Border timecodeHost;
    private readonly VectorIcon playGlyph;
    private readonly Border selectionPill;   // moves between select and blade
    private readonly VectorIcon selectIcon, bladeIcon;
    private readonly TextBlock rateLabel, fitLabel;
    private readonly MiniSlider zoomSlider;
    private readonly Border zoomDivider = new()
    { Width = 1, Height = 14, Background = Tokens.Hairline };
    private bool editing;
    private bool lastCut;
    private string lastTime = "";

    public TransportBar(EditorModel model)
    {
        this.model = model;
        Height  = 52;
        Padding = new(12, 0, 12, 0);

        // ── Left: the two tools (selection pill + blade) + an explicit Split.
        selectIcon = Icon("cursorarrow", 12);
        bladeIcon = Icon("scissors", 12);
        selectionPill = new()
        {
            Width = 32, Height = 24, CornerRadius = new(6),
            Background = Tokens.Raised, HorizontalAlignment = HorizontalAlignment.Left,
            Shadow = new ThemeShadow(), Translation = new(0, 0, 2), // above the grid plane
        };
        var selectHint = ToolCell(selectIcon, "Select  A", () => SetCut(false));
        var bladeHit = ToolCell(bladeIcon, "Blade — click the clip to cut  B", () => SetCut(true));
        Grid.SetColumn(bladeHit, 1);
        var tools = new Grid
        {
            Background = Tokens.Field, CornerRadius = new(8), Padding = new(2),
            ColumnSpacing = 0,
            ColumnDefinitions = { new() { Width = new(32) }, new() { Width = new(32) } },
            Children = { selectionPill, selectHint, bladeHit },
        };
        // Selection is visual: plain Tapped, no focus.
        var splitLabel = Text("Split", 12, Medium);
        var split = Pill(HStack(6, Icon("square.split.2x1", 12), splitLabel), model.SplitAtPlayhead,
            "Split at playhead  C");
        // On layout the pill is placed without animation, so it starts under the active cell
        // instead of sliding in from 0.
        tools.SizeChanged += (_, _) => PlaceSelection(false);
        var tooling = HStack(8, tools, split);
        tooling.HorizontalAlignment = HorizontalAlignment.Left;
        tooling.VerticalAlignment = VerticalAlignment.Center;

        // ── Middle: playback + timecode. Time is tabular (no jitter) and tappable → type an
        // exact time.
        timecode = Text("0:00.00", 13, Semibold, mono: true);
        timecode.HorizontalAlignment = HorizontalAlignment.Right;     // numbers lean toward the slash
        timecodeHost = new()
        { Width = 84, Height = 24, Child = timecode, Background = Tokens.Clear };
        ToolTipService.SetToolTip(timecodeHost, "Go to time  Ctrl+G");
        timecodeHost.Tapped += (_, _) => BeginTimecodeEdit();

        var toStart = RoundButton("backward.end.fill", "Go to start  Home",
            () => model.Seek(0));
        var toEnd = RoundButton("forward.end.fill", "Go to end  End",
            () => model.Seek(model.Duration));
        playGlyph = Icon("play.fill", 13, Tokens.Primary);
        playGlyph.FontWeight = Bold;
        var playFill = new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = Tokens.PrimaryAt(0.08) };
        var play = new Grid
        {
            Width = 34, Height = 34, Background = Tokens.Clear,
            Children = { playFill, playGlyph },
        };
        // Hover wakes the chip; Motion.Pressable makes it physical.
        play.PointerEntered += (_, _) => playFill.Fill = Tokens.PrimaryAt(0.14);
        play.PointerExited += (_, _) => playFill.Fill = Tokens.PrimaryAt(0.08);
        ToolTipService.SetToolTip(play, "Play  Space");
        Motion.Pressable(play, 0.96);
        play.Tapped += (_, e) => { e.Handled = true; model.TogglePlay(); };
        Accessible(play, "Play or pause", model.TogglePlay);

        durationText = Text("/ 0:00.0", 13, Medium, Tokens.TertiaryText, mono: true);
        durationText.VerticalAlignment = VerticalAlignment.Center;   // the "/" sits on the same line as the time
        var durationHost = new Border { Child = durationText };
        // This replaces the fixed 84-wide frame set above. The host now sizes to the text, with 48
        // as its floor.
        timecodeHost.Width = double.NaN;     // widens with content, never below MinWidth
        timecodeHost.MinWidth = 48;          // calm at rest: the fixed 84-pt frame is gone
        timecode.HorizontalAlignment = HorizontalAlignment.Left;   // grows rightward from the slash
        var timeGroup = HStack(5, timecodeHost, durationHost);     // "⟨time⟩ / duration" reads as one thing
        timeGroup.VerticalAlignment = VerticalAlignment.Center;

        var transport = HStack(10, toStart, play, toEnd);
        transport.VerticalAlignment = VerticalAlignment.Center;

        // The transport sits in the centre column; the time group hangs off its right.
        var middle = new Grid { ColumnSpacing = 0 };
        // Equal star columns either side of the Auto column keep the transport centred on the bar
        // itself. The time group hangs in the right star column, so it doesn't shift that centre.
        middle.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        middle.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        middle.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        Grid.SetColumn(transport, 1);
        middle.Children.Add(transport);
        timeGroup.HorizontalAlignment = HorizontalAlignment.Left;
        timeGroup.Margin = new(18, 0, 0, 0);
        Grid.SetColumn(timeGroup, 2);
        middle.Children.Add(timeGroup);
        middle.HorizontalAlignment = HorizontalAlignment.Stretch;
        middle.VerticalAlignment = VerticalAlignment.Center;

        // ── Right: speed (preview only) + zoom slider + fit.
        rateLabel = Text("1×", 11.5, Semibold);
        // The pill's own tap action is empty; Press attaches the flyout, which needs the pill as
        // its anchor and so can't be passed in before it exists.
        var rate = Pill(rateLabel, () => { }, "Playback speed (preview only)");
        Press(rate, () => RateMenu().ShowAt(rate, new FlyoutShowOptions { Placement = FlyoutPlacementMode.Top }));

        zoomSlider = new MiniSlider(1, model.MaxTimelineZoom) { Width = 84 };
        AutomationProperties.SetName(zoomSlider, "Timeline zoom");
        zoomSlider.ValueChanging += v => SetZoom(v);
        zoomSlider.ValueCommitted += v => SetZoom(v);
        fitLabel = Text("Fit", 11.5, Semibold);
        var fit = new Border
        {
            Child = fitLabel, Background = Tokens.Clear, Padding = new(2, 0, 2, 0),
        };
        ToolTipService.SetToolTip(fit, "Fit timeline  Shift+Z");
        fit.Tapped += (_, _) => SetZoom(1);
        Accessible(fit, "Fit timeline", () => SetZoom(1));
        // Slider then a soft divider then Fit — the two read as one settings module.
        zoomSlider.Width = 120;
        ToolTipService.SetToolTip(zoomSlider, "Zoom the timeline  Ctrl+scroll");
        var zoomModule = new Border
        {
            Height = 28, CornerRadius = new(8), Background = Tokens.Field,
            Padding = new(12, 0, 10, 0),
            Child = HStack(10, zoomSlider, zoomDivider, fit),
        };
        ((StackPanel)zoomModule.Child).VerticalAlignment = VerticalAlignment.Center;
        var settings = HStack(8, rate, zoomModule);
        settings.HorizontalAlignment = HorizontalAlignment.Right;
        settings.VerticalAlignment = VerticalAlignment.Center;

        Children.Add(tooling);
        Children.Add(settings);
        // Middle is added last, so it sits on top of the side groups where they overlap.
        Children.Add(middle);
        // As the bar narrows, drop the secondary parts first (each control keeps its tooltip).
        SizeChanged += (_, e) =>
        {
            var w = e.NewSize.Width;
            // Parts drop out from widest to narrowest threshold: the zoom slider below 780, the
            // Split label below 680, then duration and speed below 620. Fit and the core transport
            // always stay.
            zoomSlider.Visibility = zoomDivider.Visibility = w >= 780 ? Visibility.Visible : Visibility.Collapsed;
            splitLabel.Visibility = w >= 680 ? Visibility.Visible : Visibility.Collapsed;
            durationHost.Visibility = rate.Visibility = w >= 620 ? Visibility.Visible : Visibility.Collapsed;
        };
        model.Binder.Add(Refresh);
        // The play state has its own event so the glyph flips at once instead of waiting for a
        // full Binder refresh.
        model.PlayStateChanged += RefreshPlay;      // flips the glyph instantly
    }

    /// <summary>The tool cells share one recipe: a 32×24 cell holding the glyph, with a tooltip
    /// and an accessible action.</summary>
    private Border ToolCell(VectorIcon icon, string tip, Action tap)
    {
        var tool = new Border { Width = 32, Height = 24, Child = icon, Background = Tokens.Clear };
        ToolTipService.SetToolTip(tool, tip);
        tool.Tapped += (_, _) => tap();
        // The accessible name is the tooltip up to the double space, which drops the shortcut:
        // "Select  A" becomes "Select".
        Accessible(tool, tip.Split("  ")[0], tap);
        return tool;
    }

    private static Border Pill(UIElement content, Action tap, string tip) => Theme.UI.Button(content, tap,
        Tokens.Field, Tokens.PrimaryAt(0.10), radius: 8, height: 28,
        padding: new(10, 0, 10, 0), pressedScale: 0.96, tooltip: tip);

    /// <summary>The flanking skip buttons: secondary glyphs at 30 pt, grayscale — the play chip in
    /// the middle is the only color, so it reads as primary at a glance.</summary>
    private static Border RoundButton(string symbol, string tip, Action tap)
    {
        var icon = Icon(symbol, 12, Tokens.SecondaryText);
        icon.FontWeight = Semibold;
        var button = new Border
        {
            Width = 30, Height = 30, CornerRadius = new(15), Child = icon,
            Background = Tokens.Clear,
        };
        ToolTipService.SetToolTip(button, tip);
        Motion.Hover(button,
            () => { button.Background = Tokens.PrimaryAt(0.08); icon.Foreground = Tokens.Primary; },
            () => { button.Background = Tokens.Clear; icon.Foreground = Tokens.SecondaryText; });
        Motion.Pressable(button, 0.96);
        button.Tapped += (_, e) => { e.Handled = true; tap(); };
        Accessible(button, tip.Split("  ")[0], tap);
        return button;
    }

    /// <summary>A small icon button that recolors its glyph on hover.</summary>
    private static Border SmallIcon(string symbol, string tip, Action tap)
    {
        var icon = Icon(symbol, 12, Tokens.SecondaryText);
        var button = new Border
        {
            Child = icon, Background = Tokens.Clear,
            Width = 18, Height = 24,
        };
        ToolTipService.SetToolTip(button, tip);
        Motion.Hover(button,
            () => icon.Foreground = Tokens.Primary,
            () => icon.Foreground = Tokens.SecondaryText);
        button.Tapped += (_, e) => { e.Handled = true; tap(); };
        Accessible(button, tip.Split("  ")[0], tap);
        return button;
    }

    /// <summary>The speed choices; the current one is checked.</summary>
    private MenuFlyout RateMenu()
    {
        var menu = new MenuFlyout();
        // The menu is rebuilt on every open, so the check mark always reflects the current rate
        // with no state to sync.
        foreach (var rate in new[] { 0.5, 1.0, 1.5, 2.0 })
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = rate.ToString(CultureInfo.InvariantCulture) + "×",
                IsChecked = Math.Abs(model.PlaybackRate - rate) < 0.01,
            };
            item.Click += (_, _) => model.SetPlaybackRate(rate);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Arming blade mode toasts how to use it and how to get out, so the live clip
    /// cursor never reads as a mistake.</summary>
    public void SetCut(bool on)
    {
        // The toast fires only when moving from select into blade; re-arming blade or going back
        // to select stays silent.
        if (on && !model.CutMode)
            model.ShowToast("Blade: click a clip to cut it · A to go back");
        model.CutMode = on;
        model.Binder.Refresh();
    }

    /// <summary>Slider value → timeline zoom, clamped to what the composition can support, then
    /// every surface that draws timing is told.</summary>
    public void SetZoom(double z)
    {
        // Every zoom source (drag, commit, Fit) funnels through here, so the range
        // 1…MaxTimelineZoom is enforced in one place. Fit is simply zoom 1.
        model.TimelineZoom = Math.Clamp(z, 1, model.MaxTimelineZoom);
        model.Binder.Refresh();
    }

    /// <summary>Selection → x 0, blade → x 32, so the pill lands under the active cell. Pointer
    /// and keyboard share this path.</summary>
    private void PlaceSelection(bool animate)
    {
        // The z of 2 repeats the Translation set in the constructor, so the pill keeps its lift
        // above the grid (and its shadow) as it moves.
        var target = new System.Numerics.Vector3(model.CutMode ? 32 : 0, 0, 2);
        if (animate) Motion.Snappy(selectionPill, "Translation", target, 0.25);
        else selectionPill.Translation = target;
    }

    /// <summary>EditorModel.Refresh, precisely: timecode, speed, zoom, and the tool state.</summary>
    private void Refresh()
    {
        // The pill animates only on a real tool change. Other refreshes (time, zoom) leave it
        // alone, and an unchanged mode never restarts the glide.
        if (lastCut != model.CutMode)       // switching tools means gliding the pill
        {
            lastCut = model.CutMode;
            PlaceSelection(true);
        }
        selectIcon.Foreground = model.CutMode ? Tokens.SecondaryText : Tokens.Primary;
        bladeIcon.Foreground = model.CutMode ? Tokens.Primary : Tokens.SecondaryText;
        rateLabel.Text = model.PlaybackRate.ToString(CultureInfo.InvariantCulture) + "×";
        durationText.Text = "/ " + Short(model.Duration);
        // While the thumb is being dragged, Value isn't written back, so an echo of an older zoom
        // can't snap the thumb away from the pointer.
        if (!zoomSlider.IsDragging)      // don't fight the thumb under the cursor
            zoomSlider.Value = model.TimelineZoom;
        // Fit is highlighted once zoom is past 1, and only as the clicked-into state. The 0.01
        // margin absorbs float drift from the slider near 1.
        fitLabel.Foreground = model.TimelineZoom > 1.01 ? Tokens.Primary : Tokens.SecondaryText;
        RefreshPlay();
        Tick();
    }

    /// <summary>▶ / ⏸ on the play chip.</summary>
    private void RefreshPlay()
    {
        playGlyph.Symbol = model.IsPlaying ? "pause.fill" : "play.fill";
    }

    /// <summary>Timecode as m:ss.t — minutes, then seconds to the tenth, truncated so the
    /// readout never runs ahead.</summary>
    private static string Short(double seconds)
    {
        seconds = Math.Max(0, seconds);
        var m = (int)(seconds / 60);
        // Truncation, not rounding: 59.97 s reads "0:59.9", never "1:00.0" early. At 125.46 s, m =
        // 2 and s = 5.4, giving "2:05.4". Negative input is clamped to "0:00.0" first.
        var s = Math.Floor((seconds - m * 60) * 10) / 10;
        // InvariantCulture keeps the decimal point a dot whatever the locale, which matches what
        // Parse accepts.
        return $"{m}:{s.ToString("00.0", CultureInfo.InvariantCulture)}";
    }

    /// <summary>Called while playing. Nothing on this one triggers a full refresh.</summary>
    public void Tick()
    {
        // While the field is open the label is detached, so a playing clock doesn't write into it.
        // Finish calls Tick again once the label is back.
        if (editing) return;
        var text = Short(model.CurrentTime);
        // Tick runs on every playback tick, but the label only changes when the tenth changes.
        // Comparing strings skips redundant text layout.
        if (text == lastTime) return;
        lastTime = text;
        timecode.Text = text;
    }

    // ── Tap the timecode → type an exact time in its place. Enter to seek, Esc to cancel.

    /// <summary>Swaps the readout for a field; Enter seeks, Esc or focus leaving it puts it back.</summary>
    public void BeginTimecodeEdit()
    {
        // Only one field at a time. A second tap or Ctrl+G while editing would otherwise build
        // another box over the first.
        if (editing) return;
        editing = true;
        var box = new TextBox
        {
            Text = Theme.UI.Time(model.Playhead, fraction: true), Height = 24, MinHeight = 24,
            FontSize = 13, FontWeight = Semibold, FontFamily = Tokens.Font,
            MinWidth = 84, TextAlignment = TextAlignment.Right,
            Padding = new(6, 2, 6, 2),
            Background = Tokens.AccentAt(0.14), BorderBrush = Tokens.AccentAt(0.7),
            BorderThickness = new(1), CornerRadius = new(6),
        };
        timecodeHost.Child = box;
        var finished = false;
        // Finish runs at most once. Enter seeks and then swaps the readout back, and the LostFocus
        // that follows from removing the box returns early here, so it can't undo the seek or run
        // the restore twice.
        void Finish(bool go)
        {
            if (finished) return;
            finished = true;
            // The parse is relative to Playhead, the same value the field was seeded with, so "+2"
            // means two seconds past what was shown.
            if (go && Parse(box.Text, model.Playhead) is { } seconds)
                model.Seek(seconds);
            timecodeHost.Child = timecode;
            editing = false;
            // The cached text is cleared so Tick always rewrites the readout. Without this, a seek
            // that lands on the same tenth as before the edit would leave the label stale.
            lastTime = "";
            Tick();
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter) { Finish(true); e.Handled = true; }
            if (e.Key == Windows.System.VirtualKey.Escape) { Finish(false); e.Handled = true; }
        };
        box.LostFocus += (_, _) => Finish(false);
        // Focus and select-all wait for Loaded, because the box can't take focus before it is in
        // the tree. Selecting everything lets the typed time replace the old one.
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
    }

    /// <summary>Accepts <c>s</c>, <c>m:ss</c>, <c>h:mm:ss</c>, and a leading <c>+</c> / <c>-</c>
    /// relative to <paramref name="current"/> — the forms people actually type into a jump box.</summary>
    internal static double? Parse(string text, double current)
    {
        var t = text.Trim();
        // Blank or all-whitespace input yields null, so Enter on an emptied field leaves the
        // playhead where it is.
        if (t.Length == 0) return null;
        // A leading sign makes the value relative: "+5" at a current time of 12 gives 17, "-1:30"
        // at 100 gives 10. With no sign the value is absolute.
        var sign = t[0] switch { '+' => 1, '-' => -1, _ => 0 };
        if (sign != 0) t = t[1..];
        // The colon count picks the form: "90" is 90 s, "1:30" is 90 s, "1:02:03" is 3723 s. Only
        // the last field may carry a fraction; the earlier fields go through int.Parse, so
        // "1.5:00" fails and returns null.
        var parts = t.Split(':');
        try
        {
            // Four or more fields fall to NaN and return null. A malformed number throws
            // FormatException and also returns null. A relative jump can come out negative; it
            // goes to Seek as it is.
            double seconds = parts.Length switch
            {
                1 => double.Parse(parts[0], CultureInfo.InvariantCulture),
                2 => int.Parse(parts[0], CultureInfo.InvariantCulture) * 60d
                   + double.Parse(parts[1], CultureInfo.InvariantCulture),
                3 => int.Parse(parts[0], CultureInfo.InvariantCulture) * 3600d
                   + int.Parse(parts[1], CultureInfo.InvariantCulture) * 60d
                   + double.Parse(parts[2], CultureInfo.InvariantCulture),
                _ => double.NaN,
            };
            if (double.IsNaN(seconds)) return null;
            return sign == 0 ? seconds : current + sign * seconds;
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }
}
