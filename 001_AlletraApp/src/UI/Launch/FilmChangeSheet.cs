/*
 * Shows a sheet that drives one FilmChangeSession: the constructor builds a header, a 16:9 video
 * frame and a body slot once, then every session Changed event calls Build. Build rewrites the
 * title, the Working sweep overlay, the Before/After badge and the body, and picks a body for each
 * stage: asking, working, done, or anything else as failure. A muted MediaPlayer plays the current
 * or previous movie, and a 200 ms timer loops it over the session's Range or the whole clip. The
 * fields shown and last decide when Build restarts playback. Each undo path stops the player
 * before calling session.Undo.
 */
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI.Text;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Microsoft.UI.Xaml.Shapes;
using Colors = Microsoft.UI.Colors;
using Color = Windows.UI.Color;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;

namespace Alletra.App.UI.Launch;

using UI = Alletra.App.Theme.UI;
using MediaSource = Windows.Media.Core.MediaSource;

/// <summary>The film-change flow: the existing film keeps playing while the sheet asks, applies,
/// and shows before-and-after.</summary>
internal sealed class FilmChangeSheet : Grid
{
    /// <summary>
    /// The session supplies every stage, movie path, range and request shown here, and it raises
    /// Changed, which drives each rebuild.
    /// </summary>
    private readonly FilmChangeSession session;
    private readonly Action close, reload;
    /// <summary>
    /// Cleared at the start of each Build and refreshed at its end; the Done picker is registered
    /// against it in between.
    /// </summary>
    private readonly Binder b = new();
    private readonly Border body = new();
    /// <summary>
    /// The sweep only passes clicks through and is visible only while the session is Working.
    /// </summary>
    private readonly Border playerHost = new(), sweep = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly TextBlock title = UI.Text("", 15, UI.Semibold), tag = UI.Text("Before", 10.5, UI.Semibold, Tokens.White);
    /// <summary>
    /// Null whenever nothing plays: no file, a failed load, or after StopPlayer.
    /// </summary>
    private MediaPlayer? player;
    private UiTimer? loop;
    /// <summary>
    /// The stage seen by the previous OnChanged, used to detect stage transitions.
    /// </summary>
    private FilmChangeSession.Stage? last;
    /// <summary>
    /// Starts true, so the Done stage first plays the new version.
    /// </summary>
    private bool showAfter = true;
    /// <summary>
    /// Path of the movie now loaded; setting it to empty forces the next Build to restart the
    /// player even if the path is the same.
    /// </summary>
    private string shown = "";

    public FilmChangeSheet(FilmChangeSession session, Action close, Action reload)
    {
        this.session = session;
        this.close = close;
        this.reload = reload;
        Width = 820; Background = Tokens.Panel; Padding = new(24);
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        Children.Add(UI.VStack(18, Header(), PlayerBox(), body));
        session.Changed += OnChanged;
        // Unsubscribing stops session changes from rebuilding a sheet that has left the tree, and
        // stopping the player releases the media file.
        Unloaded += (_, _) => { session.Changed -= OnChanged; StopPlayer(); };
        Build();
    }

    private void OnChanged()
    {
        // A new stage clears shown, so the player restarts from the range start even when the same
        // movie stays selected.
        if (last != session.Current) { last = session.Current; shown = ""; }
        Build();
    }

    private UIElement Header()
    {
        var icon = new Border { Width = 32, Height = 32, CornerRadius = new(9), Background = Tokens.AccentBrush, Child = UI.Icon("sparkles", 15, Tokens.White) };
        ((FrameworkElement)icon.Child).HorizontalAlignment = HorizontalAlignment.Center; ((FrameworkElement)icon.Child).VerticalAlignment = VerticalAlignment.Center;
        // RangeText is captured once here; the header is not rebuilt later.
        var texts = UI.VStack(2, title, UI.Text("Changing " + session.RangeText + " of your film", 11.5, null, Tokens.SecondaryText));
        texts.VerticalAlignment = VerticalAlignment.Center;
        return UI.HStack(12, icon, texts);
    }

    private UIElement PlayerBox()
    {
        var frame = new Grid { CornerRadius = new(12), Background = new SolidColorBrush(Colors.Black), Children = { playerHost } };
        // Keeps a 16:9 frame: a width of 772 gives a height of 434.25.
        frame.SizeChanged += (_, e) => frame.Height = e.NewSize.Width * 9.0 / 16.0;
        var badge = new Border
        {
            CornerRadius = new(11), Height = 22, Padding = new(8, 0, 8, 0),
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), Child = tag,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new(10)
        };
        tag.VerticalAlignment = VerticalAlignment.Center;
        // A horizontal gradient of one blue, clear at both edges and at alpha 56 in the middle.
        sweep.Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0.5), EndPoint = new(1, 0.5),
            GradientStops =
            {
                new() { Color = Color.FromArgb(0, 41, 133, 255), Offset = 0 },
                new() { Color = Color.FromArgb(56, 41, 133, 255), Offset = 0.5 },
                new() { Color = Color.FromArgb(0, 41, 133, 255), Offset = 1 }
            }
        };
        frame.Children.Add(sweep);
        // The badge is added after the sweep, so it draws above it.
        frame.Children.Add(badge);
        return frame;
    }

    private void Build()
    {
        b.Clear();
        // Any stage other than the three named ones falls to the failure title, which matches the
        // Failed body chosen below.
        title.Text = session.Current switch
        {
            FilmChangeSession.Stage.Asking => "What should change?",
            FilmChangeSession.Stage.Working => "Making your change",
            FilmChangeSession.Stage.Done => "Here's the new version",
            _ => "That change didn't work out"
        };
        sweep.Visibility = session.Current == FilmChangeSession.Stage.Working ? Visibility.Visible : Visibility.Collapsed;
        // The toggle and the video agree: when the player shows before, the badge reads Before.
        var showing = session.Current == FilmChangeSession.Stage.Done && showAfter;
        tag.Text = showing ? "After" : "Before";
        // Done with After plays CurrentMovie; Done with Before plays PreviousMovie, or
        // CurrentMovie when none exists; every other stage plays CurrentMovie.
        var video = showing ? session.CurrentMovie
            : session.Current == FilmChangeSession.Stage.Done ? session.PreviousMovie ?? session.CurrentMovie
            : session.CurrentMovie;
        // Comparing paths means ordinary rebuilds, such as typing or step progress, leave playback
        // running.
        if (shown != video) { shown = video; StartPlayer(video); }
        body.Child = session.Current switch
        {
            FilmChangeSession.Stage.Asking => Asking(),
            FilmChangeSession.Stage.Working => Working(),
            FilmChangeSession.Stage.Done => Done(),
            _ => Failed()
        };
        b.Refresh();
    }

    // Playback is a view concern: the session says which file and which range to show; this is
    // where a MediaPlayer plays it.
    private void StartPlayer(string path)
    {
        // Tears down any earlier player and timer first, so at most one of each exists.
        StopPlayer();
        // A missing file leaves an empty black frame and player null.
        if (!File.Exists(path)) { playerHost.Child = null; return; }
        try
        {
            // The Uri is built straight from the file path; the video is muted and starts by
            // itself.
            player = new MediaPlayer { Source = MediaSource.CreateFromUri(new(path)), IsMuted = true, AutoPlay = true };
            var element = new MediaPlayerElement { AreTransportControlsEnabled = false, Stretch = Stretch.Uniform };
            element.SetMediaPlayer(player);
            playerHost.Child = element;
            // Range holds start and end seconds as Item1 and Item2; it is captured once, so a
            // later change to the session's range takes effect only on the next StartPlayer.
            var range = session.Range;
            if (range is { } start) player.PlaybackSession.Position = TimeSpan.FromSeconds(start.Item1);
            loop = UiTimers.CreateWeakTimer(DispatcherQueue.GetForCurrentThread());
            loop.Interval = TimeSpan.FromMilliseconds(200);
            // Every 200 ms the playhead is checked. With range (10, 10.2), the end is max(10.2,
            // 10.5) = 10.5, so at least half a second loops, and a position below 9.5 jumps back
            // to 10. With no range, the whole clip restarts once within 250 ms of its known
            // duration.
            loop.Tick += (_, _) =>
            {
                // StopPlayer nulls player before stopping the timer can be relied on, so a late
                // tick does nothing.
                if (player == null) return;
                var now = player.PlaybackSession.Position.TotalSeconds;
                if (range is { } r)
                {
                    // Loop the changed range, and snap back when playback falls outside it.
                    if (now >= Math.Max(r.Item2, r.Item1 + 0.5) || now < r.Item1 - 0.5)
                        player.PlaybackSession.Position = TimeSpan.FromSeconds(r.Item1);
                }
                else if (player.PlaybackSession.NaturalDuration > TimeSpan.Zero &&
                         player.PlaybackSession.Position >= player.PlaybackSession.NaturalDuration - TimeSpan.FromMilliseconds(250))
                    player.PlaybackSession.Position = TimeSpan.Zero;
            };
            loop.Start();
        }
        catch (Exception e) when (e is COMException or ArgumentException or UriFormatException) { player = null; }
    }

    /// <summary>Restores the before film, stopping the preview player first so playback does not
    /// keep the just-removed file open.</summary>
    public void TestUndo()
    {
        StopPlayer();
        session.Undo();
    }

    private void StopPlayer()
    {
        // The timer stops first, so no tick touches the player while it is torn down.
        loop?.Stop();
        loop = null;
        try
        {
            (playerHost.Child as MediaPlayerElement)?.SetMediaPlayer(null);
            // The source is taken before Source is cleared, so it can still be disposed after the
            // player.
            var source = player?.Source as IDisposable;
            player?.Pause();
            if (player != null) player.Source = null;
            player?.Dispose();
            source?.Dispose();
        }
        catch (Exception) { }
        player = null;
    }

    private UIElement Asking()
    {
        // The click checks CanStart again, beside the enabled state set by enable.
        var make = UI.AccentButton("Make Change", () => { if (session.CanStart) session.Start(); }, 36, "wand.and.stars");
        void enable() => UI.SetAccentEnabled(make, session.CanStart);
        var box = new TextBox
        {
            Text = session.Request, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Height = 84,
            PlaceholderText = "Describe the change — e.g. “make the headline say ‘Built for teams’” or “hold the dashboard longer”",
            Background = Tokens.Field, BorderThickness = new(0), Padding = new(12, 10, 12, 10), CornerRadius = new(10)
        };
        // Overriding these theme keys keeps the box on the Field colour when hovered and focused.
        foreach (string state in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused" })
            box.Resources[state] = Tokens.Field;
        // Each edit writes the text into the session at once and updates the Make Change button.
        box.TextChanged += (_, _) => { session.Request = box.Text; enable(); };
        var chips = new WrapPanel(6, 6);
        foreach (string suggestion in ChangeSteps.Suggestions)
            chips.Children.Add(UI.SecondaryButton(suggestion, () =>
            {
                // A suggestion ending in an ellipsis becomes an open prompt: "Make the intro…"
                // becomes "Make the intro " with the caret at the end, ready to finish.
                box.Text = suggestion.EndsWith('…') ? suggestion[..^1] + " " : suggestion;
                box.Focus(FocusState.Programmatic);
                box.SelectionStart = box.Text.Length;
            }));
        // Sets the initial button state, since TextChanged has not fired yet.
        enable();
        var bottom = new Grid { ColumnSpacing = 10 };
        bottom.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Undo is offered only when the session holds a previous movie to return to.
        if (session.PreviousMovie != null)
        {
            var undo = UI.HStack(6, UI.Icon("arrow.uturn.backward", 11, Tokens.SecondaryText), UI.Text("Undo last change", 12, null, Tokens.SecondaryText));
            undo.HorizontalAlignment = HorizontalAlignment.Left; undo.VerticalAlignment = VerticalAlignment.Center;
            // Stops playback before Undo, then closes the sheet and reloads the caller.
            Kit.Tappable(undo, () => { StopPlayer(); session.Undo(); close(); reload(); });
            bottom.Children.Add(undo);
        }
        var cancel = UI.Button(UI.Text("Cancel", 13.5, UI.Medium), close, Tokens.PrimaryAt(0.08), Tokens.PrimaryAt(0.13), 10, 36, new(18, 0, 18, 0));
        Grid.SetColumn(cancel, 1); bottom.Children.Add(cancel);
        Grid.SetColumn(make, 2); bottom.Children.Add(make);
        // Puts the caret in the box once the sheet has loaded.
        Loaded += (_, _) => box.Focus(FocusState.Programmatic);
        return UI.VStack(12, box, chips, ScreenStrip(), bottom);
    }

    /// <summary>The product's screenshots, so the agent knows what the product looks like now.</summary>
    private UIElement ScreenStrip()
    {
        var header = UI.HStack(6,
            UI.Text("Product screens", 12, UI.Semibold),
            UI.Text(session.Screens.Count == 0
                ? "This film is text only — add screenshots to show your product in it."
                : "UI changed? Click a screen to update it, or add a new one.", 11.5, null, Tokens.SecondaryText));
        var screens = UI.HStack(10);
        foreach (string image in session.Screens)
        {
            // Replacements are keyed by file name only, not by full path.
            string name = System.IO.Path.GetFileName(image);
            bool updated = session.Replacements.TryGetValue(name, out string? replacement);
            // An updated tile shows the replacement image, so the user sees what will be used.
            screens.Children.Add(ScreenTile(updated ? replacement! : image, updated, added: false,
                pick: async () =>
                {
                    var picks = await BrandEditors.Pick(this, false, new[] { ".png", ".jpg", ".jpeg", ".webp" });
                    // Only the first picked file is used, and Build redraws the strip with the
                    // Updated badge.
                    if (picks.Count > 0) { session.Replacements[name] = picks[0]; Build(); }
                },
                clear: () => { session.Replacements.Remove(name); Build(); }));
        }
        // Iterates a copy of Additions.
        foreach (string added in session.Additions.ToList())
            screens.Children.Add(ScreenTile(added, true, added: true,
                pick: () => { }, clear: () => { session.Additions.Remove(added); Build(); }));
        var add = new Border
        {
            Width = 112, Height = 70, CornerRadius = new(8), Background = Tokens.Clear,
            BorderBrush = Tokens.PrimaryAt(0.18), BorderThickness = new(1.2),
            Child = UI.VStack(4, UI.Icon("plus", 14, Tokens.SecondaryText), UI.Text("Add screen", 10.5, UI.Medium, Tokens.SecondaryText))
        };
        ((StackPanel)add.Child).VerticalAlignment = VerticalAlignment.Center;
        foreach (var child in ((StackPanel)add.Child).Children.OfType<FrameworkElement>()) child.HorizontalAlignment = HorizontalAlignment.Center;
        add.AllowDrop = true;
        // Any drag is offered as a copy; the file types are filtered on drop.
        add.DragOver += (_, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        add.Drop += async (_, e) =>
        {
            // Only files with these extensions are added, and Build runs even when the drop added
            // nothing.
            foreach (string path in await BrandEditors.Dropped(e.DataView, new[] { ".png", ".jpg", ".jpeg", ".webp" })) session.Additions.Add(path);
            Build();
        };
        Kit.Tappable(add, async () =>
        {
            // Picked files are appended to Additions; Build runs only when at least one was
            // chosen.
            var picks = await BrandEditors.Pick(this, true, new[] { ".png", ".jpg", ".jpeg", ".webp" });
            foreach (string path in picks) session.Additions.Add(path);
            if (picks.Count > 0) Build();
        });
        screens.Children.Add(add);
        // The strip scrolls only sideways, so a long row of tiles never grows the sheet's height.
        return UI.VStack(8, header, new ScrollViewer
        {
            Content = screens, Padding = new(0, 2, 0, 8),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled
        });
    }

    /// <summary>One screenshot, with the state of the change to it made visible.</summary>
    private static UIElement ScreenTile(string image, bool updated, bool added, Action pick, Action clear)
    {
        var pic = new Image { Stretch = Stretch.UniformToFill };
        // Decode small: a tile never needs the full-size asset.
        try { pic.Source = new BitmapImage(new(image)) { DecodePixelWidth = 240 }; } catch (Exception) { }
        var grid = new Grid { Width = 112, Height = 70, CornerRadius = new(8), Children = { pic } };
        // The outline ignores hits, so clicks reach the grid under it.
        grid.Children.Add(new Border
        {
            CornerRadius = new(8), BorderThickness = new(updated ? 2 : 1),
            BorderBrush = updated ? Tokens.AccentBrush : Tokens.Hairline, IsHitTestVisible = false
        });
        // Changed tiles get a badge and an x button whose clear action removes the addition or the
        // replacement.
        if (updated)
        {
            var badge = UI.Text(added ? "New" : "Updated", 9.5, UI.Bold, Tokens.White);
            grid.Children.Add(new Border
            {
                CornerRadius = new(8), Height = 16, Padding = new(6, 0, 6, 0),
                Background = Tokens.AccentBrush, Child = badge,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(4)
            });
            badge.VerticalAlignment = VerticalAlignment.Center;
            var undo = new Border
            {
                Width = 18, Height = 18, CornerRadius = new(9), Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                Child = UI.Icon("xmark", 8, Tokens.White),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new(3)
            };
            ((FrameworkElement)undo.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)undo.Child).VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(undo, added ? "Remove" : "Keep the original");
            Kit.Tappable(undo, clear);
            grid.Children.Add(undo);
        }
        ToolTipService.SetToolTip(grid, added ? "A new screen" : "Click or drop a newer screenshot to replace this screen");
        // Only existing screens can be clicked to pick a replacement.
        if (!added) Kit.Tappable(grid, pick);
        return grid;
    }

    private UIElement Working()
    {
        var steps = UI.VStack(0);
        // With no active step, current is -1, so every step shows as pending.
        int current = session.Step is { } active ? (int)active : -1;
        // The Screens step is listed only when the request includes screen updates.
        foreach (var step in Enum.GetValues<ChangeStep>().Where(x => x != ChangeStep.Screens || session.HasScreenUpdates))
        {
            // Ranks rely on enum values being in step order. With current = 2, steps 0 and 1 get
            // checkmarks, step 2 gets the spinning ring, and later steps get hollow circles.
            int rank = (int)step < current ? 0 : (int)step == current ? 1 : 2;
            UIElement mark = rank switch
            {
                1 => new ProgressRing { Width = 15, Height = 15, IsActive = true },
                0 => UI.Icon("checkmark.circle.fill", 15, new SolidColorBrush(Color.FromArgb(0xFF, 0x34, 0xC7, 0x59))),
                _ => new Ellipse { Width = 14, Height = 14, Stroke = Tokens.Hairline, StrokeThickness = 1.5 }
            };
            var line = UI.HStack(12,
                new Grid { Width = 18, Children = { mark } },
                UI.Text(ChangeSteps.Title(step), 13, rank == 1 ? UI.Semibold : Microsoft.UI.Text.FontWeights.Normal, rank == 2 ? Tokens.SecondaryText : Tokens.Primary));
            // The progress bar appears only on the active Rendering step, and only when the
            // session reports a fraction.
            if (rank == 1 && step == ChangeStep.Rendering && session.RenderFraction is { } fraction)
            {
                line.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = fraction, Width = 140, Foreground = Tokens.AccentText, VerticalAlignment = VerticalAlignment.Center });
                // The cast truncates: a fraction of 0.437 shows as 43%.
                line.Children.Add(UI.Text($"{(int)(fraction * 100)}%", 11.5, UI.Medium, Tokens.SecondaryText, tabular: true));
            }
            // Centres the mark, title and bar within the fixed 30-pixel row.
            foreach (var child in line.Children.OfType<FrameworkElement>()) child.VerticalAlignment = VerticalAlignment.Center;
            line.Height = 30;
            steps.Children.Add(line);
        }
        // Long requests are capped at two lines.
        var request = Kit.Wrap(UI.Text("“" + session.Request.Trim() + "”", 13.5, UI.Medium));
        request.MaxLines = 2;
        // Stop hands cancellation to the session; Keep Working only closes the sheet and leaves
        // the session as it is.
        var stop = UI.Button(UI.Text("Stop", 13.5, UI.Medium, new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0x63, 0x58))),
            () => session.Stop(), Tokens.PrimaryAt(0.08), Tokens.PrimaryAt(0.13), 10, 36, new(18, 0, 18, 0));
        var keep = UI.AccentButton("Keep Working", close);
        var bottom = new Grid { ColumnSpacing = 10 };
        bottom.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var hint = UI.HStack(6, UI.Icon("bell", 12, Tokens.SecondaryText), UI.Text("Keep editing — we'll tell you when it's ready.", 11.5, null, Tokens.SecondaryText));
        hint.VerticalAlignment = VerticalAlignment.Center;
        bottom.Children.Add(hint);
        Grid.SetColumn(stop, 1); bottom.Children.Add(stop);
        Grid.SetColumn(keep, 2); bottom.Children.Add(keep);
        return UI.VStack(14, request, steps, bottom);
    }

    private UIElement Done()
    {
        // Each choice clears shown, so the player reloads even when Before and After resolve to
        // the same file.
        var picker = UI.ChipPicker(b, new[] { false, true }, v => v ? "After" : "Before",
            () => showAfter, v => { showAfter = v; shown = ""; Build(); });
        picker.Width = 200; picker.HorizontalAlignment = HorizontalAlignment.Left;
        var undo = UI.Button(UI.HStack(6, UI.Icon("arrow.uturn.backward", 11, Tokens.Primary), UI.Text("Undo", 13.5, UI.Medium)),
            () => { StopPlayer(); session.Undo(); close(); reload(); }, Tokens.PrimaryAt(0.08), Tokens.PrimaryAt(0.13), 10, 36, new(18, 0, 18, 0));
        // Keep only closes and reloads; the new movie is already the session's current one.
        var keep = UI.AccentButton("Keep", () => { close(); reload(); });
        var bottom = new Grid { ColumnSpacing = 10 };
        bottom.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.Children.Add(picker);
        Grid.SetColumn(undo, 1); bottom.Children.Add(undo);
        Grid.SetColumn(keep, 2); bottom.Children.Add(keep);
        return bottom;
    }

    private UIElement Failed()
    {
        var warn = UI.Icon("exclamationmark.triangle.fill", 22, new SolidColorBrush(Color.FromArgb(255, 255, 159, 10)));
        // The session's failure text is followed by a fixed note that the film was left unchanged.
        var texts = UI.VStack(2, UI.Text("That change didn't work out", 14, UI.Semibold),
            Kit.Wrap(UI.Text(session.Failure + " Your film wasn't changed.", 12, null, Tokens.SecondaryText)));
        var why = UI.HStack(12, warn, texts);
        // This local close button hides the field, so the action must be this.close.
        var close = UI.Button(UI.Text("Close", 13.5, UI.Medium), this.close, Tokens.PrimaryAt(0.08), Tokens.PrimaryAt(0.13),
            10, 36, new(18, 0, 18, 0));
        // Retry goes to the session, whose Changed event then rebuilds the sheet for the new
        // stage.
        var retry = UI.AccentButton("Try Again", session.Retry);
        var buttons = UI.HStack(10, close, retry);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        return UI.VStack(12, why, buttons);
    }
}
