/*
 * Builds the inspector's message box for the director. It holds a text box for notes, a pin that
 * shows either the timeline moment a new note will land on or the note being replied to, image
 * attachments, a slash-suggestion list, a quick-actions flyout and a button that applies queued
 * notes. Typing, focus changes and model changes all lead to Paint, which redraws the pin,
 * placeholder, card border and send button. Changed runs on the model's DirectorChanged event and
 * pulls in prefilled text, the working state and the pending count. Send passes the trimmed text
 * to model.Copilot as a reply or a new note, then clears the box, the attachments and the pinned
 * time.
 */
using System.Text.Json.Nodes;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Alletra.Core;


namespace Alletra.App.UI.Director;
using Ui = Alletra.App.Theme.UI;

/// <summary>
/// The message box of the inspector. The pin on the left holds where your note will land
/// and follows the playhead; the working indicator with its Stop button sits on the right
/// and only shows while the director runs; the box itself grows to fit.
/// </summary>
internal sealed class Composer
{
    /// <summary>
    /// Placeholder suggestions cycled by the rotation timer. Paint indexes them with example modulo
    /// the array length, so example 7 picks index 1.
    /// </summary>
    static readonly string[] Examples =
    [
        "Zoom into the button I click here",
        "Draw a box around the search bar",
        "Explain this step with a full-screen animation",
        "Speed up the boring part",
        "Add a title: “3 clicks to your first lead”",
        "Blur the email address on screen",
    ];

    readonly EditorModel model;
    readonly TextBox box;
    readonly Border slashHost;
    readonly StackPanel slash = new() { Spacing = 2 };
    /// <summary>
    /// Image paths waiting to go with the next new note. The picker and drag-and-drop fill it, and
    /// Send clears it. Paths aren't deduplicated, so a file added twice shows two thumbnails.
    /// </summary>
    readonly List<string> attachments = [];
    readonly StackPanel attachmentsRow = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly Border pin, send, card;
    readonly TextBlock pinText;
    readonly StackPanel pinRow;
    readonly Border queue;
    readonly TextBlock queueText;
    readonly StackPanel working;
    /// <summary>
    /// Created on each Loaded rather than in the constructor. Unloaded only stops it.
    /// </summary>
    UiTimer? rotate;
    int example;

    public FrameworkElement View { get; }

    public Composer(EditorModel model)
    {
        this.model = model;

        // LibraryParts builds the box, and the lines below turn it into a wrapping multi-line
        // input capped at 150 pixels of height.
        box = LibraryParts.PlainTextBox("", size: 13);
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.MaxHeight = 150;
        box.PreviewKeyDown += OnKey;
        // Every edit repaints the send button's enabled look and rebuilds the slash suggestions.
        box.TextChanged += (_, _) => { Paint(); ShowSlash(); };
        // Focus events repaint because the card's border colour depends on the box's focus state.
        box.GotFocus += (_, _) => Paint();
        box.LostFocus += (_, _) => Paint();

        // The pin: where your note will be. Click it to put the playhead there.
        pinText = Ui.Text("", 10.5, Ui.Semibold, DirectorLook.TextBrush, mono: true);
        pinRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        pin = new Border
        {
            Padding = new Thickness(7, 3, 7, 3),
            CornerRadius = new(11),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(24, 41, 133, 255)),
            Child = pinRow,
        };
        ToolTipService.SetToolTip(pin, "Your note will be pinned here — move the playhead to change it");
        // Moment is the pinned Composing time when set, so tapping brings the playhead back to
        // where the note will land.
        pin.Tapped += (_, _) => model.Seek(Moment);

        working = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
        working.Children.Add(new DirectorMark(CoachMood.Working, live: true, size: 16));
        var workingText = Ui.Text("Working — you can keep editing", 10.5,
            foreground: Tokens.SecondaryText);
        workingText.VerticalAlignment = VerticalAlignment.Center;
        working.Children.Add(workingText);
        var stop = new Border
        {
            Padding = new Thickness(8, 2, 9, 2), CornerRadius = new(9),
            Background = Tokens.PrimaryAt(0.08), Margin = new Thickness(2, 0, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children =
            {
                Ui.Icon("stop.fill", 8, DirectorLook.BlueBrush),
                Ui.Text("Stop", 10.5, Ui.Semibold, DirectorLook.TextBrush),
            } },
        };
        ToolTipService.SetToolTip(stop, "Stop Director — nothing it was doing is kept (Ctrl+.)");
        Motion.Pressable(stop);
        // Marking the tap handled keeps it from reaching enclosing elements.
        stop.Tapped += (_, e) => { e.Handled = true; model.StopDirectorTurn(); };
        Ui.Accessible(stop, "Stop Director", () => model.StopDirectorTurn());
        working.Children.Add(stop);

        // The pin takes an auto-width column, and the working indicator fills the star column,
        // aligned right.
        var top = new Grid { ColumnSpacing = 6 };
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        top.Children.Add(pin);
        Grid.SetColumn(working, 1);
        top.Children.Add(working);

        // Column 2 is an empty star spacer, so attach and bolt sit left while queue and send sit
        // right.
        var bottom = new Grid { ColumnSpacing = 10 };
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bottom.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var attach = IconButton("paperclip", "Attach a sketch or reference",
            () => _ = Attach());
        bottom.Children.Add(attach);
        // The bolt opens a menu of one-click notes.
        var bolt = IconButton("bolt.fill", "Quick actions — or type /", () => { });
        Ui.Press(bolt, () => QuickActions().ShowAt(bolt));
        Grid.SetColumn(bolt, 1);
        bottom.Children.Add(bolt);
        // Adds the note without applying it, which raises the pending count behind the queue
        // button.
        var batch = IconButton("text.badge.plus", "Queue it — apply later with the others",
            () => Send(now: false));
        Grid.SetColumn(batch, 3);
        bottom.Children.Add(batch);
        send = new Border
        {
            Width = 28, Height = 28, CornerRadius = new(14),
            Child = Ui.Icon("arrow.up", 12, Tokens.White),
        };
        ToolTipService.SetToolTip(send, "Send  Enter");
        Motion.Pressable(send);
        send.Tapped += (_, _) => Send(now: true);
        Grid.SetColumn(send, 4);
        bottom.Children.Add(send);

        card = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new(16),
            Background = Tokens.Field,
            BorderThickness = new(1.2),
            Child = Ui.VStack(8, top, box, attachmentsRow, bottom),
        };
        // Drop image files onto the box to attach them.
        card.AllowDrop = true;
        // Copy is accepted for any dragged content. Filtering happens only on Drop.
        card.DragOver += (_, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        card.Drop += async (_, e) =>
        {
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                // Only storage files with an image extension are kept. The drop path also accepts
                // .gif and .heic, which the picker's filter does not offer.
                if (item is Windows.Storage.StorageFile file && IsImage(file.Path))
                    attachments.Add(file.Path);
            }
            // Rebuilds the thumbnails once after all dropped items are added.
            Attachments();
        };

        // "/draw …" shows a tiny menu of the things you'd otherwise reword, every time —
        // pick one and it fills in your own editable version. Saved actions are yours alone.
        slashHost = new Border
        {
            Padding = new Thickness(4),
            CornerRadius = new(10),
            Background = Tokens.Panel,
            Child = slash,
            Visibility = Visibility.Collapsed,
        };

        // Past two or three queued notes, going back to them one at a time is the part
        // you stop doing. One button right here — always in sight — applies the lot.
        queueText = Ui.Text("", 12, Ui.Semibold, Tokens.White);
        // Shown only while PendingCount is above zero, as set in Changed.
        queue = new Border
        {
            Height = 32, CornerRadius = new(16), Background = DirectorLook.LinearBrush(),
            Visibility = Visibility.Collapsed,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children = { Ui.Icon("sparkles", 12, Tokens.White), queueText },
            },
        };
        Motion.Pressable(queue);
        queue.Tapped += (_, _) => model.Copilot.ApplyAll();

        View = new Border
        {
            Padding = new Thickness(12),
            Background = Tokens.Panel,
            Child = Ui.VStack(8, slashHost, card, queue),
        };
        View.Loaded += (_, _) =>
        {
            // The subscription lives only while loaded, and the Changed() call at the end syncs
            // whatever changed while the view was detached.
            model.DirectorChanged += Changed;
            rotate = UiTimers.CreateWeakTimer(View.DispatcherQueue);
            rotate.Interval = TimeSpan.FromSeconds(4);
            rotate.IsRepeating = true;
            // Rotates only while the box is empty, since the placeholder shows only then. The
            // example index goes 0, 1, 2… every four seconds.
            rotate.Tick += (_, _) => { if (box.Text.Length == 0) { example++; Paint(); } };
            rotate.Start();
            Changed();
        };
        View.Unloaded += (_, _) =>
        {
            // Unsubscribing stops the model from updating a view that is off screen.
            model.DirectorChanged -= Changed;
            rotate?.Stop();
        };
        model.Binder.Add(Paint);
    }

    /// <summary>Where the next note will land: wherever you last pinned it, else the playhead.</summary>
    double Moment => model.Copilot.Composing ?? model.Playhead;

    /// <summary>
    /// Resolves ReplyingTo to a note. This yields null when no reply is set or the id matches no
    /// note in Notes, and then Paint shows the clock pin and Send creates a new note.
    /// </summary>
    CopilotNote? Replying => model.Copilot.ReplyingTo is { } id
        ? model.Copilot.Notes.FirstOrDefault(n => n.Id == id) : null;

    /// <summary>
    /// Used for the emptiness checks and as the sent text. Saving a quick action uses the untrimmed
    /// box.Text instead.
    /// </summary>
    string Trimmed => box.Text.Trim();

    /// <summary>
    /// Lower-cases the extension first, so "Shot.PNG" yields ".png" and matches.
    /// </summary>
    static bool IsImage(string path) =>
        (Path.GetExtension(path).ToLowerInvariant()) is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif" or ".heic";

    Border IconButton(string symbol, string tip, Action run)
    {
        var hit = new Border { Padding = new Thickness(2), Background = Tokens.Clear };
        hit.Child = Ui.Icon(symbol, 13, brush:
            symbol == "bolt.fill" ? DirectorLook.BlueBrush : Tokens.SecondaryText);
        ToolTipService.SetToolTip(hit, tip);
        Motion.Pressable(hit);
        hit.Tapped += (_, _) => run();
        return hit;
    }

    void Changed()
    {
        var copilot = model.Copilot;
        // A click on the timeline aims the next note — land the typing cursor in it so you
        // can keep going without clicking the box as well.
        if (copilot.Prefill is { } prefill)
        {
            // The prefill is consumed once. Resetting it to null stops a later Changed from
            // overwriting what the user has typed since.
            box.Text = prefill;
            copilot.Prefill = null;
            box.Focus(FocusState.Programmatic);
            // Puts the caret after the last character, so typing continues the prefilled text.
            box.Select(box.Text.Length, 0);
        }
        // A pinned time or an open reply also pulls focus into the box, even without prefill text.
        if (copilot.Composing is not null || copilot.ReplyingTo is not null)
            box.Focus(FocusState.Programmatic);

        working.Visibility = copilot.Working ? Visibility.Visible : Visibility.Collapsed;

        var pending = copilot.PendingCount;
        queue.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        // One pending note reads "Apply the queued note", and three read "Apply 3 queued notes".
        queueText.Text = pending == 1 ? "Apply the queued note" : $"Apply {pending} queued notes";
        Paint();
    }

    void Paint()
    {
        var replying = Replying;
        // The pin's contents are rebuilt from scratch on every paint, so the reply and clock
        // layouts never mix.
        pinRow.Children.Clear();
        if (replying is not null)
        {
            pinRow.Children.Add(Ui.Icon("arrowshape.turn.up.left.fill", 9, DirectorLook.BlueBrush));
            pinRow.Children.Add(Ui.Text("Replying to " + Copilot.Clock(replying.Time), 10.5,
                Ui.Semibold, DirectorLook.TextBrush));
            var escape = new Border { Padding = new Thickness(2), Background = Tokens.Clear,
                Child = Ui.Icon("xmark", 8, Tokens.SecondaryText) };
            // Handled keeps the pin's own tap from seeking. Clearing ReplyingTo and repainting
            // brings back the clock pin.
            escape.Tapped += (_, e) => { e.Handled = true; model.Copilot.ReplyingTo = null; Paint(); };
            pinRow.Children.Add(escape);
        }
        else
        {
            pinRow.Children.Add(Ui.Icon("mappin.and.ellipse", 10, DirectorLook.BlueBrush));
            pinRow.Children.Add(Ui.Text(Copilot.Clock(Moment), 10.5, Ui.Semibold, DirectorLook.TextBrush, mono: true));
        }
        // Rotating examples appear only for new notes. A reply gets fixed wording.
        box.PlaceholderText = replying is null
            ? $"Try “{Examples[example % Examples.Length]}” — or type /"
            : "Tell me what to change about it…";
        var focused = box.FocusState != FocusState.Unfocused;
        // The border is blue while the box has any focus state and clear when unfocused.
        card.BorderBrush = focused ? new SolidColorBrush(Windows.UI.Color.FromArgb(200, 41, 133, 255)) : Tokens.Clear;
        // With only whitespace typed, the send button looks muted, matching Send's refusal of
        // empty text.
        send.Background = Trimmed.Length == 0 ? Tokens.PrimaryAt(0.14) : DirectorLook.LinearBrush();
    }

    void ShowSlash()
    {
        slash.Children.Clear();
        var text = box.Text;
        // Suggestions appear only when the text starts with '/', and at most the first six matches
        // are shown.
        var matches = text.StartsWith('/')
            ? [.. EditorModel.Snippets.Matches(text).Take(6)] : new List<CopilotSnippets.Snippet>();
        slashHost.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var snippet in matches)
        {
            var row = new Grid { Padding = new Thickness(10, 6, 10, 6), ColumnSpacing = 8,
                Background = Tokens.Clear };
            row.ColumnDefinitions.Add(new() { Width = new(16) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.Children.Add(Ui.Icon(snippet.Symbol, 11, DirectorLook.BlueBrush));
            var title = Ui.Text(snippet.Title, 12, Ui.Medium);
            Grid.SetColumn(title, 1);
            row.Children.Add(title);
            var preview = Ui.Text(snippet.Prompt, 11, foreground: Tokens.SecondaryText);
            preview.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(preview, 2);
            row.Children.Add(preview);
            Motion.Hover(row, () => row.Background = Tokens.PrimaryAt(0.07), () => row.Background = Tokens.Clear);
            row.Tapped += (_, _) =>
            {
                // Setting Text fires TextChanged, which runs ShowSlash again against the new text.
                box.Text = snippet.Prompt;
                box.Focus(FocusState.Programmatic);
                box.Select(box.Text.Length, 0);
            };
            slash.Children.Add(row);
        }
    }

    MenuFlyout QuickActions()
    {
        var menu = new MenuFlyout();
        // A disabled item used as a section header.
        menu.Items.Add(new MenuFlyoutItem { Text = "Quick actions", IsEnabled = false });
        foreach (var library in CopilotSnippets.BuiltIn)
        {
            var item = new MenuFlyoutItem { Text = library.Title };
            item.Click += (_, _) => { box.Text = library.Prompt; box.Focus(FocusState.Programmatic);
                box.Select(box.Text.Length, 0); };
            menu.Items.Add(item);
        }
        var saved = EditorModel.Snippets.Saved;
        if (saved.Count > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(new MenuFlyoutItem { Text = "Yours", IsEnabled = false });
            foreach (var snippet in saved)
            {
                var item = new MenuFlyoutItem { Text = snippet.Title };
                item.Click += (_, _) => { box.Text = snippet.Prompt; box.Focus(FocusState.Programmatic);
                    box.Select(box.Text.Length, 0); };
                menu.Items.Add(item);
            }
            // Removal goes through Snippets. The menu already open isn't updated, but the next
            // press rebuilds it.
            var forget = new MenuFlyoutSubItem { Text = "Remove a saved one" };
            foreach (var snippet in saved)
            {
                var item = new MenuFlyoutItem { Text = snippet.Title };
                item.Click += (_, _) => EditorModel.Snippets.Remove(snippet.Id);
                forget.Items.Add(item);
            }
            menu.Items.Add(forget);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        // Disabled when the box holds only whitespace.
        var saveThis = new MenuFlyoutItem { Text = "Save what I typed as a quick action",
            IsEnabled = Trimmed.Length > 0 };
        saveThis.Click += (_, _) => EditorModel.Snippets.Save(box.Text);
        menu.Items.Add(saveThis);
        return menu;
    }

    /// <summary>Images you pick become context — screenshots, sketches, logos.</summary>
    async Task Attach()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
        };
        // The picker offers five extensions, a narrower set than the drop path accepts.
        foreach (var extension in (string[])[".png", ".jpg", ".jpeg", ".webp", ".bmp"])
            picker.FileTypeFilter.Add(extension);
        if (View.XamlRoot is { } root)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(root));
        var files = await picker.PickMultipleFilesAsync();
        // The null-coalesce turns a null result into an empty loop.
        foreach (var file in files ?? [])
            attachments.Add(file.Path);
        Attachments();
    }

    void Attachments()
    {
        attachmentsRow.Children.Clear();
        // Loops over a copy, since a remove tap edits attachments and then rebuilds this row.
        foreach (var path in attachments.ToList())
        {
            var frame = new Grid { Width = 54, Height = 40, CornerRadius = new(7) };
            var photo = new Image { Width = 54, Height = 40, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            // A path that can't form a URI leaves the frame blank, but the entry stays removable.
            // A decode width of 108 is twice the 54-pixel frame.
            try { photo.Source = new BitmapImage(new(path)) { DecodePixelWidth = 108 }; } catch (Exception e) when (e is UriFormatException or ArgumentException) { }
            frame.Children.Add(photo);
            var remove = new Border { Width = 14, Height = 14, CornerRadius = new(7),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(160, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Child = Ui.Icon("xmark", 7, Tokens.White) };
            // List.Remove drops only the first equal path, so duplicates go one tap at a time.
            remove.Tapped += (_, _) => { attachments.Remove(path); Attachments(); };
            frame.Children.Add(remove);
            attachmentsRow.Children.Add(frame);
        }
    }

    /// <summary>Enter sends; Shift+Enter still drops a line for the longer briefs.</summary>
    void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter is intercepted. Every other key reaches the box unchanged.
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;
        // Handling the key stops the box from inserting a newline before sending.
        e.Handled = true;
        Send(now: true);
    }

    void Send(bool now)
    {
        var text = Trimmed;
        // Empty text or a lone "/" sends nothing, and the box keeps its content.
        if (text.Length == 0 || (text.StartsWith('/') && text.Length == 1)) return;
        var copilot = model.Copilot;
        if (Replying is { } replying)
        {
            // A reply passes only the text. The now flag isn't used here, and attachments are
            // still cleared below.
            copilot.Reply(replying.Id, text);
            copilot.ReplyingTo = null;
        }
        else
        {
            var time = Moment;
            // The spread copies attachments into a new array before the list is cleared below.
            var id = copilot.Add(time, text: text, attachments: [.. attachments]);
            // Applies straight away only for Enter or the send button, and only when Add returned
            // an id.
            if (now && id is { } noteId) copilot.Apply(noteId);
        }
        box.Text = "";
        attachments.Clear();
        Attachments();
        // Clearing Composing makes Moment follow the playhead again for the next note.
        copilot.Composing = null;
        Paint();
    }
}
