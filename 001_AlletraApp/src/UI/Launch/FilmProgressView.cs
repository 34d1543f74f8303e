/*
 * Shows the progress of a launch video render as a WinUI grid. It has a header, a body split into
 * a stage on the left and a phase checklist on the right, and a footer with Stop and Keep Working
 * buttons. Refresh runs on every model.Changed event and on a one-second timer. Each run updates
 * the percentage, the remaining-time text, the bar fill and the taskbar progress, and rebuilds the
 * checklist. The stage is rebuilt only when a composite key of model and tracker fields changes.
 * The stage shows either a LivePreview, when the model has a Preview, or a stack of artifact
 * cards: brand, screenshots, and a storyboard or script.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.Launch;
using UI = Alletra.App.Theme.UI;

sealed class FilmProgressView : Grid
{
    readonly LaunchCreatorModel model;
    /// <summary>
    /// Collects the accent-color setters registered by Header and Footer, and Refresh calls
    /// b.Refresh at the end of every pass.
    /// </summary>
    readonly Binder b = new();
    readonly Border stage = new();
    readonly StackPanel checklist = new() { Spacing = 0 };
    readonly TextBlock percent = UI.Text("0%", 28, UI.Bold, mono: true);
    readonly TextBlock remaining = UI.Text("", 11.5, null, Tokens.SecondaryText);
    readonly Border bar = new() { Height = 6, CornerRadius = new(3), Background = Tokens.Field };
    /// <summary>
    /// Starts 6 wide, the same minimum width Refresh enforces, so the pill never collapses to
    /// nothing at 0%.
    /// </summary>
    readonly Border fill = new() { Height = 6, CornerRadius = new(3), HorizontalAlignment = HorizontalAlignment.Left, Width = 6 };
    readonly TextBlock headerRemaining = UI.Text("", 11.5, null, Tokens.SecondaryText);
    readonly UiTimer tick;
    /// <summary>
    /// Holds the last key BuildStage was run for. Every key contains five '|' separators, so it can
    /// never equal this empty start value, and the first Refresh always builds the stage.
    /// </summary>
    string stageKey = "";
    /// <summary>
    /// Owned by this view: it is disposed when a different page replaces it, when the stage
    /// switches to artifacts, and on Unloaded.
    /// </summary>
    LivePreview? live;

    public FilmProgressView(LaunchCreatorModel model)
    {
        this.model = model;
        Background = Tokens.Panel;
        // The rows are an auto-height header, a 1px divider, the star-sized body, a second 1px
        // divider and a 64px footer, matching the row indexes passed to Add below.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new(1) });
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        RowDefinitions.Add(new() { Height = new(1) });
        RowDefinitions.Add(new() { Height = new(64) });

        Add(Header(), 0);
        Add(Kit.Divider(), 1);

        var split = new Grid();
        // The body columns are the stage (star), a 1px hairline and a fixed 320px checklist panel.
        split.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new() { Width = new(1) });
        split.ColumnDefinitions.Add(new() { Width = new(320) });
        split.Children.Add(stage);
        var divider = new Border { Background = Tokens.Hairline };
        Grid.SetColumn(divider, 1);
        split.Children.Add(divider);
        var checklistPanel = Checklist();
        Grid.SetColumn(checklistPanel, 2);
        split.Children.Add(checklistPanel);
        Add(split, 2);

        Add(Kit.Divider(), 3);
        Add(Footer(), 4);

        // The Unloaded handler below undoes every subscription and resource set up here, so the
        // model does not keep calling into a removed view.
        model.Changed += Refresh;
        // Takes the dispatcher queue of the current thread, so the constructor must run on the UI
        // thread.
        tick = UiTimers.CreateWeakTimer(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
        tick.Interval = TimeSpan.FromSeconds(1);
        // Re-runs Refresh every second in addition to model changes, so the remaining text and the
        // bar are redrawn even when the model raises no event.
        tick.Tick += (_, _) => Refresh();
        tick.Start();
        Unloaded += (_, _) =>
        {
            model.Changed -= Refresh;
            tick.Stop();
            live?.Dispose();
            live = null;
            // Passes null as the progress for the launch window's taskbar entry once the view goes
            // away.
            TaskbarProgress.Set(LaunchCreatorWindow.Handle, null);
        };
        // Fills every value once before the first model change or timer tick.
        Refresh();
    }

    void Add(UIElement e, int row)
    {
        // The cast throws InvalidCastException for a UIElement that is not a FrameworkElement.
        Grid.SetRow((FrameworkElement)e, row);
        Children.Add(e);
    }

    FrameworkElement Header()
    {
        var mark = Kit.Circle(UI.Icon("wand.and.stars", 20, Tokens.White), 46, Tokens.Field);
        ((FrameworkElement)mark.Child!).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)mark.Child).VerticalAlignment = VerticalAlignment.Center;
        // Registered with the binder so the circle's color follows model.Accent on every Refresh
        // instead of being fixed at construction.
        b.Add(() => mark.Background = Kit.Brush(model.Accent));

        var heading = UI.VStack(1,
            UI.Text("Making your launch video", 15, UI.Semibold),
            headerRemaining,
            Kit.Wrap(UI.Text("Your PC stays awake until it's done. The screen can turn off; keep the lid open.",
                11, null, Tokens.TertiaryText)));
        heading.VerticalAlignment = VerticalAlignment.Center;

        var g = new Grid
        {
            ColumnSpacing = 14,
            Padding = new(28, 16, 24, 16),
            Margin = new(0, 28, 0, 0)
        };
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.Children.Add(mark);
        Grid.SetColumn(heading, 1);
        g.Children.Add(heading);
        return g;
    }

    FrameworkElement Footer()
    {
        var left = UI.HStack(6,
            UI.Icon("bell", 12, Tokens.SecondaryText),
            UI.Text("We'll let you know when it's ready — even if you switch to something else.", 11.5, null, Tokens.SecondaryText));
        left.VerticalAlignment = VerticalAlignment.Center;

        var stop = Kit.Tappable(new Border
        {
            Height = 36, CornerRadius = new(10), Padding = new(18, 0, 18, 0),
            Background = Tokens.PrimaryAt(0.08),
            Child = UI.Text("Stop", 13.5, UI.Medium, new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 99, 88)))
        }, () => model.Stop());

        var keep = Kit.Tappable(new Border
        {
            Height = 36, CornerRadius = new(10), Padding = new(18, 0, 18, 0),
            Child = UI.HStack(6,
                UI.Icon("arrow.down.right.and.arrow.up.left", 11, Tokens.White),
                UI.Text("Keep Working", 13.5, UI.Semibold, Tokens.White))
        }, () => model.KeepWorking());
        ((FrameworkElement)stop.Child!).VerticalAlignment = VerticalAlignment.Center;
        ((FrameworkElement)keep.Child!).VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(keep, "Tuck this away and keep using Alletra — the film keeps going");
        // The Keep Working button gets the same binder treatment as the header circle, so its
        // background tracks the accent.
        b.Add(() => keep.Background = Kit.Brush(model.Accent));

        var right = UI.HStack(10, stop, keep);
        right.VerticalAlignment = VerticalAlignment.Center;

        var g = new Grid { Padding = new(24, 0, 24, 0) };
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.Children.Add(left);
        Grid.SetColumn(right, 1);
        g.Children.Add(right);
        return g;
    }

    FrameworkElement Checklist()
    {
        var head = new Grid();
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(percent);
        remaining.VerticalAlignment = VerticalAlignment.Bottom;
        remaining.Margin = new(0, 0, 0, 5);
        Grid.SetColumn(remaining, 1);
        head.Children.Add(remaining);
        bar.Child = fill;
        var overall = UI.VStack(8, head, bar);

        var inner = UI.VStack(18, overall, checklist);
        inner.Padding = new(24);

        return new Border
        {
            Background = Tokens.Window,
            Child = new ScrollViewer { Content = inner, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
    }

    void Refresh()
    {
        // Bails out when the element has no DispatcherQueue, so no UI work is attempted in that
        // state.
        if (DispatcherQueue is null) return;
        var tracker = model.Tracker;

        var overall = tracker.Overall;
        // The cast truncates instead of rounding: an overall of 0.996 shows as 99%, and only
        // exactly 1.0 reads 100%.
        percent.Text = $"{(int)(overall * 100)}%";
        remaining.Text = tracker.RemainingText;
        headerRemaining.Text = tracker.RemainingText;
        // Before layout, ActualWidth is 0, so 270 stands in for the track width. For example,
        // overall 0.5 gives 135, while overall 0.01 gives 2.7, which is clamped up to 6.
        var width = Math.Max(6, (bar.ActualWidth > 0 ? bar.ActualWidth : 270) * overall);
        fill.Background = Kit.Brush(model.Accent);
        fill.Width = width;
        TaskbarProgress.Set(LaunchCreatorWindow.Handle, overall);

        // The checklist is rebuilt from scratch on every pass, including each timer tick.
        BuildChecklist();

        // A null Preview or ShotList becomes an empty segment. A change in the page, phase,
        // shot-list length, Product state, detail text or screenshot count rebuilds the stage, and
        // anything else leaves it alone.
        var key = $"{model.Preview?.Page}|{tracker.Phase}|{model.ShotList?.Length}|{tracker.StateOf(FilmPhase.Product)}|{tracker.Detail}|{model.Brief.Screenshots.Count}";
        if (key != stageKey)
        {
            stageKey = key;
            BuildStage();
        }
        b.Refresh();
    }

    /// <summary>
    /// Clears the checklist and builds one row per tracker phase, in tracker order. The icon is a
    /// green check for Done, a spinning ring for Active and a hollow circle otherwise. Active
    /// titles are semibold and Pending titles are gray. Only the Active row shows Detail in the
    /// right column and Message as a caption beneath it.
    /// </summary>
    void BuildChecklist()
    {
        var tracker = model.Tracker;
        checklist.Children.Clear();
        foreach (var phase in tracker.Phases)
        {
            var state = tracker.StateOf(phase);
            UIElement mark = state switch
            {
                FilmPhaseState.Done => UI.Icon("checkmark.circle.fill", 16, new SolidColorBrush(Windows.UI.Color.FromArgb(255, 52, 199, 89))),
                FilmPhaseState.Active => new ProgressRing { Width = 16, Height = 16, IsActive = true },
                _ => new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 15, Height = 15, Stroke = Tokens.Hairline, StrokeThickness = 1.5 }
            };
            var row = new Grid { ColumnSpacing = 12, Height = 34 };
            row.ColumnDefinitions.Add(new() { Width = new(18) });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ((FrameworkElement)mark).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)mark).VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(mark);
            var title = UI.Text(FilmPhases.Title(phase), 13, state == FilmPhaseState.Active ? UI.Semibold : Microsoft.UI.Text.FontWeights.Normal,
                state == FilmPhaseState.Pending ? Tokens.SecondaryText : Tokens.Primary);
            title.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(title, 1);
            row.Children.Add(title);
            if (state == FilmPhaseState.Active && tracker.Detail is { } detail)
            {
                var d = UI.Text(detail, 11.5, UI.Medium, Tokens.SecondaryText, mono: true);
                d.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(d, 2);
                row.Children.Add(d);
            }
            var stack = UI.VStack(0, row);
            if (state == FilmPhaseState.Active && tracker.Message is { } message)
            {
                var caption = UI.Text(message, 11, null, Tokens.SecondaryText);
                caption.TextTrimming = TextTrimming.CharacterEllipsis;
                // A left margin of 30 equals the 18px icon column plus 12 of column spacing, so
                // the caption lines up under the title. The -2 top margin tucks it against the
                // row.
                caption.Margin = new(30, -2, 0, 12);
                stack.Children.Add(caption);
            }
            checklist.Children.Add(stack);
        }
    }

    void BuildStage()
    {
        // There are two modes: a live preview when the model has one, otherwise a scrolling stack
        // of artifact cards.
        if (model.Preview is { } preview)
        {
            // When the preview still shows the same page, it is kept as is, so stage-key changes
            // such as a new phase or detail do not restart playback.
            if (live?.Page == preview.Page) return;
            live?.Dispose();
            live = new LivePreview(preview.Page, preview.Music, preview.Offset);
            var footnote = UI.HStack(6,
                UI.Icon("play.circle", 12, Tokens.SecondaryText),
                UI.Text("Playing live — the final render adds motion blur and opens in the editor.", 12, null, Tokens.SecondaryText));
            footnote.HorizontalAlignment = HorizontalAlignment.Center;
            var box = UI.VStack(14, live, footnote);
            box.HorizontalAlignment = HorizontalAlignment.Center;
            box.VerticalAlignment = VerticalAlignment.Center;
            box.Padding = new(24);
            stage.Child = box;
            return;
        }

        // Artifact mode drops any live preview before building the cards.
        live?.Dispose();
        live = null;
        var tracker = model.Tracker;
        var artifacts = UI.VStack(22, BrandArtifact());
        // The screenshot card appears only for briefs that are not text-only and have at least one
        // screenshot.
        if (!model.Brief.IsTextOnly && model.Brief.Screenshots.Count > 0)
            artifacts.Children.Add(ScreensArtifact());
        // A parsed storyboard takes the place of the script preview. Script lines appear only when
        // there are no beats and the current phase ranks at or after Story.
        var beats = StoryBeat.Parse(model.ShotList ?? "");
        if (beats.Count > 0)
            artifacts.Children.Add(StoryboardArtifact(beats));
        else if (ScriptLines.Of(model.Brief) is { Count: > 0 } lines && tracker.Phase is { } phase && FilmPhases.Rank(phase) >= FilmPhases.Rank(FilmPhase.Story))
            artifacts.Children.Add(ScriptArtifact(lines));
        artifacts.Padding = new(28);
        stage.Child = new ScrollViewer { Content = artifacts, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Builds a card with an uppercase heading, a green check when ready is true, and the content
    /// below. Motion.Enter is given a 10-unit vertical offset, and because cards are recreated on
    /// each stage rebuild, it runs again for each new card.
    /// </summary>
    UIElement Artifact(string title, bool ready, UIElement content)
    {
        var heading = UI.HStack(6, UI.Text(title.ToUpperInvariant(), 10.5, UI.Semibold, Tokens.SecondaryText));
        if (ready) heading.Children.Add(UI.Icon("checkmark.circle.fill", 11, new SolidColorBrush(Windows.UI.Color.FromArgb(255, 52, 199, 89))));
        var box = UI.VStack(10, heading, content);
        Motion.Enter(box, new(0, 10, 0));
        return box;
    }

    UIElement BrandArtifact()
    {
        FrameworkElement mark;
        // When the logo bytes fail to decode, Bitmap returns null and the brand falls back to the
        // letter tile.
        if (model.Site?.Logo is { } data && Bitmap(data) is { } image)
            mark = new Border { Width = 48, Height = 48, CornerRadius = new(11), Background = new SolidColorBrush(Colors.White), Padding = new(7), Child = new Microsoft.UI.Xaml.Controls.Image { Source = image, Stretch = Stretch.Uniform } };
        else
        {
            // The letter comes from the brand name, or else from the product. For example, brand
            // "acme" gives "A", and an empty brand name with an empty product gives "?".
            var first = model.Site?.Brand.Name is { Length: > 0 } n ? n : model.Brief.Product;
            var letter = UI.Text(first.Length > 0 ? first[..1].ToUpperInvariant() : "?", 20, FontWeights.Black, Tokens.White);
            letter.HorizontalAlignment = HorizontalAlignment.Center;
            letter.VerticalAlignment = VerticalAlignment.Center;
            mark = new Border { Width = 48, Height = 48, CornerRadius = new(11), Background = Kit.Brush(model.Accent), Child = letter };
        }
        // The display name falls back to the product, and then to "Your product" when both are
        // empty.
        var name = model.Site?.Brand.Name is { Length: > 0 } n2 ? n2 : model.Brief.Product.Length == 0 ? "Your product" : model.Brief.Product;
        var meta = UI.HStack(6,
            new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 12, Height = 12, Fill = Kit.Brush(model.Accent) },
            UI.Text($"{LaunchLookInfo.Title(model.Brief.Look)} · {(int)model.Brief.Length}s", 11.5, null, Tokens.SecondaryText));
        var row = UI.HStack(14,
            mark,
            UI.VStack(3, UI.Text(name, 14, UI.Semibold), meta));
        (row.Children[1] as FrameworkElement)!.VerticalAlignment = VerticalAlignment.Center;
        // Marked ready only once the current phase ranks after Brand. A null phase is never ready.
        return Artifact("Your brand", model.Tracker.Phase is { } phase && FilmPhases.Rank(phase) > FilmPhases.Rank(FilmPhase.Brand), row);
    }

    UIElement ScreensArtifact()
    {
        var shots = model.Brief.Screenshots;
        var tracker = model.Tracker;
        var shotState = tracker.StateOf(FilmPhase.Product);
        // The number of screenshots shown as captured is all when the Product phase is done and none
        // while it waits. While the phase runs, it is the leading number in Detail, such as "3 of
        // 8", capped at the screenshot count. It falls back to 1 when Detail has no leading
        // number.
        var caught = shotState switch
        {
            FilmPhaseState.Done => shots.Count,
            FilmPhaseState.Pending => 0,
            _ => Math.Min(shots.Count, int.TryParse(tracker.Detail?.Split(' ')[0], out var n) ? n : 1)
        };
        // Lays out one 130×81 cell per screenshot, spaced 10 apart both ways.
        var grid = new WrapPanel(10, 10);
        for (int i = 0; i < shots.Count; i++)
        {
            var picture = new Microsoft.UI.Xaml.Controls.Image { Stretch = Stretch.UniformToFill };
            // An invalid URI or a bitmap failure is swallowed, leaving that cell as an empty
            // bordered box.
            try { picture.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(shots[i])) { DecodePixelWidth = 260 }; } catch (Exception) { }
            // Cells below the captured count are fully opaque and the rest are faded. For example,
            // with 8 shots and caught = 3, cells 0 to 2 are solid and cells 3 to 7 sit at 0.18.
            var cell = new Grid
            {
                Width = 130, Height = 81, CornerRadius = new(8),
                Opacity = i < caught ? 1 : 0.18,
                Children = { picture }
            };
            // The border is added after the picture, so it draws on top and keeps the rounded
            // outline visible even without an image.
            cell.Children.Add(new Border { CornerRadius = new(8), BorderBrush = Tokens.Hairline, BorderThickness = new(1) });
            grid.Children.Add(cell);
        }
        // The card shows as ready only when the Product phase is Done.
        return Artifact("Your product, rebuilt as live UI", shotState == FilmPhaseState.Done, grid);
    }

    UIElement ScriptArtifact(List<string> lines)
    {
        var stack = UI.VStack(8);
        // At most the first 10 script lines are shown.
        foreach (var line in System.Linq.Enumerable.Take(lines, 10))
            stack.Children.Add(Kit.Wrap(UI.Text(line, 13, UI.Medium)));
        // The script card is always shown as not ready, so it never gets the check mark.
        return Artifact("Your film, line by line", false, stack);
    }

    UIElement StoryboardArtifact(List<StoryBeat> beats)
    {
        var stack = UI.VStack(8);
        // At most the first 14 beats are shown.
        foreach (var beat in System.Linq.Enumerable.Take(beats, 14))
        {
            var time = UI.Text(beat.Time, 11, UI.Semibold, Kit.Brush(model.Accent), mono: true);
            // A fixed 38px time column keeps every beat's text starting at the same x position.
            time.Width = 38;
            var text = UI.VStack(2, Kit.Wrap(UI.Text(beat.Text, 13, UI.Semibold)));
            // The motion line appears only when it is non-empty, and is capped at two wrapped
            // lines with an ellipsis.
            if (beat.Motion.Length > 0)
            {
                var motion = UI.Text(beat.Motion, 11, null, Tokens.SecondaryText);
                motion.MaxLines = 2;
                motion.TextWrapping = TextWrapping.Wrap;
                motion.TextTrimming = TextTrimming.CharacterEllipsis;
                text.Children.Add(motion);
            }
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.Children.Add(time);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(new Border
            {
                CornerRadius = new(10), Padding = new(10),
                Background = Tokens.Panel,
                BorderBrush = Tokens.Hairline, BorderThickness = new(1),
                Child = row
            });
        }
        return Artifact("Storyboard", false, stack);
    }

    /// <summary>
    /// Decodes logo bytes into a bitmap at 160px decode width. It copies them into an in-memory
    /// stream, rewinds it and sets it as the source. Any exception along the way returns null.
    /// </summary>
    static Microsoft.UI.Xaml.Media.Imaging.BitmapImage? Bitmap(byte[] data)
    {
        try
        {
            var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            async System.Threading.Tasks.Task write(System.Threading.CancellationToken token)
            {
                await stream.WriteAsync(data.AsBuffer()).AsTask().ConfigureAwait(false);
            }
            // Blocks the calling thread until the write finishes. The ConfigureAwait(false) inside
            // write keeps its continuation off the blocked UI thread.
            AsyncInfo.Run(write).AsTask().GetAwaiter().GetResult();
            // Writing leaves the position at the end, and without rewinding SetSource would read
            // from the end of the stream.
            stream.Seek(0);
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = 160 };
            image.SetSource(stream);
            return image;
        }
        catch (Exception) { return null; }
    }
}
