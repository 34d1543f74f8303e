/*
 * Loads a project bundle into a single window that collects a short brief on the left and fills a
 * list of moment cards on the right as the model reports them. The model drives the display: each
 * Arrived event adds one card and drops a pulsing placeholder, and each Changed event runs
 * Refresh, which works out the status line, the selection count and the Continue button from the
 * model's phase. Continue asks the model for a brief, closes the window, then passes the brief,
 * the transcript words and the selected titles to OpenCreator or the fallback opener. A moment
 * viewer opens in an overlay that covers every row, and Escape closes that overlay before it
 * closes the window.
 */
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Launch;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Text;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>"Make a Launch Film" — the moments a recording captured, laid out
/// as a list you can open and flip through, with a short write-up that begins
/// a launch project from the chosen moments. Its own window, so it can be
/// opened apart from the project window at any time.</summary>
internal sealed class RecordingLaunchWindow
{
    /// <summary>
    /// Holds the one open instance. Show closes the old one first, and the Closed handler clears
    /// this field only while it still points at its own instance, so a late close of an older
    /// window cannot wipe out a newer one.
    /// </summary>
    static RecordingLaunchWindow? shown;

    public static RecordingLaunchWindow? Current => shown;

    /// Hand-off to the creator once the moments are chosen; when null, the default opener is used.
    public static Action<LaunchBrief, IReadOnlyList<string>, IReadOnlyList<string>>? OpenCreator { get; set; }

    public static void Show(string folder)
    {
        // Closing fires the old window's Closed handler, which stops its model and unhooks its
        // events before the new window is built.
        shown?.Close();
        shown = new RecordingLaunchWindow(ProjectBundle.Load(folder));
    }

    readonly Microsoft.UI.Xaml.Window window;
    public nint Handle => Windowing.Handle(window);
    public RecordingLaunchModel Model => model;

    readonly RecordingLaunchModel model;
    /// <summary>
    /// The list holds real cards and the placeholders panel sits below it. Arrive removes one
    /// placeholder per card, and Refresh clears any that are left once the phase is no longer
    /// Finding.
    /// </summary>
    readonly StackPanel list = UI.VStack(14), placeholders = UI.VStack(14);
    readonly TextBlock status, count;
    readonly ProgressRing ring = new() { Width = 16, Height = 16, IsActive = true };
    readonly Border continueButton;
    readonly TextBlock continueText;
    readonly ProgressRing continueRing;
    readonly VectorIcon continueIcon;
    readonly TextBlock error;
    readonly Grid overlay = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Maps each moment to its card so Refresh can repaint every card. Entries are only ever added,
    /// in Arrive.
    /// </summary>
    readonly Dictionary<RecordingMoment, MomentCard> cards = [];
    MomentViewer? viewer;

    RecordingLaunchWindow(ProjectBundle bundle)
    {
        window = Windowing.Create("Make a Launch Film", 1080, 760, 960, 640);
        model = new RecordingLaunchModel(bundle, window.DispatcherQueue);

        // Five rows: header, a 1-pixel hairline, the stretching body, another hairline and a
        // 64-pixel footer. The overlay later spans all five.
        var root = new Grid { Background = Tokens.Window };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new(1) });
        root.RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new(1) });
        root.RowDefinitions.Add(new RowDefinition { Height = new(64) });

        var mark = new Border { Width = 36, Height = 36, CornerRadius = new(10),
            Child = UI.Icon("sparkles", 17, Tokens.White) };
        mark.Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(1, 1),
            GradientStops = { new() { Color = Tokens.Accent, Offset = 0 },
                              new() { Color = Windows.UI.Color.FromArgb(255, 140, 92, 245), Offset = 1 } },
        };
        ((VectorIcon)mark.Child).FontWeight = UI.Semibold;
        var header = UI.HStack(14, mark,
            UI.VStack(1, UI.Text("Make a Launch Film", 15, UI.Semibold),
                UI.Text("From your recording — real moments, your words", 11.5, foreground: Tokens.SecondaryText)));
        header.Margin = new(28, 18, 160, 16);
        root.Children.Add(header);
        Row(root, new Border { Background = Tokens.Hairline }, 1);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new(420) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });

        var left = new ScrollViewer { Content = About(), Padding = new(28), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(left);
        var divider = new Border { Background = Tokens.Hairline };
        Grid.SetColumn(divider, 1);
        body.Children.Add(divider);

        status = UI.Text(model.Status, 11.5, foreground: Tokens.SecondaryText);
        status.TextWrapping = TextWrapping.Wrap;
        count = UI.Text("", 11.5, UI.Medium, Tokens.SecondaryText);
        var heading = new Grid();
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.Children.Add(UI.VStack(3, UI.Text("Moments", 15, UI.Semibold), status));
        var liveness = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(12, 2, 0, 0),
            Children = { ring, count },
        };
        Grid.SetColumn(liveness, 1);
        heading.Children.Add(liveness);
        // Two pulsing placeholders stand in for cards until the first moments arrive.
        for (var i = 0; i < 2; i++)
            placeholders.Children.Add(Placeholder());

        var gallery = UI.VStack(14, heading, list, placeholders);
        var right = new ScrollViewer { Content = gallery, Padding = new(24), Background = Tokens.Panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(right, 2);
        body.Children.Add(right);
        Row(root, body, 2);
        Row(root, new Border { Background = Tokens.Hairline }, 3);

        error = UI.Text("", 12, foreground: Tokens.Fixed(Windows.UI.Color.FromArgb(255, 255, 159, 10)));
        var cancel = UI.Button(UI.Text("Cancel", 13, UI.Medium), Close, Tokens.PrimaryAt(0.08), Tokens.PrimaryAt(0.13),
            height: 36, padding: new(18, 0, 18, 0), pressedScale: 0.97);
        continueText = UI.Text("Continue", 13.5, UI.Semibold, Tokens.White);
        continueRing = new ProgressRing { Width = 14, Height = 14, IsActive = false, Visibility = Visibility.Collapsed,
            Foreground = Tokens.White };
        continueIcon = UI.Icon("wand.and.stars", 13, Tokens.White);
        continueButton = UI.Button(UI.HStack(8, new Grid { Children = { continueIcon, continueRing } }, continueText),
            Continue, Tokens.AccentBrush, new SolidColorBrush(UI.Blend(Tokens.Accent, Microsoft.UI.Colors.White, 0.10)),
            height: 36, padding: new(20, 0, 20, 0), pressedScale: 0.97);
        var footer = new Grid { Padding = new(24, 0, 24, 0), ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(error);
        Grid.SetColumn(cancel, 1);
        footer.Children.Add(cancel);
        Grid.SetColumn(continueButton, 2);
        footer.Children.Add(continueButton);
        Row(root, footer, 4);

        Grid.SetRowSpan(overlay, 5);
        root.Children.Add(overlay);
        // Escape closes the viewer when it is open and the whole window otherwise, so one press
        // never does both.
        root.KeyboardAccelerators.Add(Key(VirtualKey.Escape,
            () => { if (overlay.Visibility == Visibility.Visible) CloseViewer(); else Close(); }));

        window.Content = root;
        model.Arrived += Arrive;
        model.Changed += Refresh;
        // Stopping the model and unhooking both events here keeps late model events from updating
        // controls of a window that has gone.
        window.Hooks().Closed += (_, _) =>
        {
            model.Stop();
            model.Changed -= Refresh;
            model.Arrived -= Arrive;
            if (ReferenceEquals(shown, this)) shown = null;
        };

        // Refresh paints the starting state before Start. The handlers are subscribed before
        // Start, so no early Arrived or Changed event is missed.
        Refresh();
        // Under UI tests the window is moved to the test offscreen point and shown without taking
        // activation.
        if (UiTest.Active)
        {
            window.AppWindow.Move(new Windows.Graphics.PointInt32(UiTest.Offscreen.X, UiTest.Offscreen.Y));
            window.AppWindow.Show(activateWindow: false);
        }
        else window.Activate();
        model.Start();
    }

    // --- Layout ---------------------------------------------------------

    static void Row(Grid grid, FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    static KeyboardAccelerator Key(VirtualKey key, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key };
        // Marking the key handled keeps it from being processed any further once the action runs.
        accelerator.Invoked += (_, e) => { e.Handled = true; action(); };
        return accelerator;
    }

    UIElement About()
    {
        var panel = UI.VStack(24,
            UI.VStack(6,
                UI.Text("Tell us about it", 22, UI.Bold),
                Kit.Wrap(UI.Text(
                    "A few words is all it takes. Alletra writes the on-screen text from them — you'll "
                    + "review it before anything is made.",
                    12.5, foreground: Tokens.SecondaryText))));

        panel.Children.Add(Question("What's it called?", null,
            Field("Product or feature name", model.Product, v => model.Product = v)));

        // The spoken-text preview and its word count appear only when the model has a transcript.
        if (model.HasTranscript)
        {
            // A preview only: capped at five lines.
            var spoken = Kit.Wrap(UI.Text("“" + model.Spoken + "”", 12.5, foreground: Tokens.SecondaryText));
            spoken.MaxLines = 5;
            spoken.TextTrimming = TextTrimming.WordEllipsis;
            panel.Children.Add(Question("What you said",
                $"{model.Transcript.Count} words",
                new Border
                {
                    CornerRadius = new(10),
                    BorderBrush = Tokens.Hairline, BorderThickness = new(1), Padding = new(14),
                    Child = spoken,
                }));
        }
        // Both heights are above 42, so Field makes this a wrapping multi-line box either way.
        // Without a transcript it is the main description and gets 150 instead of 90.
        var addition = Question(model.HasTranscript ? "Anything to add?" : "What does it do, and why should people care?",
            model.HasTranscript ? "optional" : null,
            Field(model.HasTranscript
                    ? "A point you didn't say out loud, or how you'd like it framed."
                    : "e.g. Alletra zooms in wherever you click, so demo videos look edited without any editing.",
                model.OwnWords, v => model.OwnWords = v,
                height: model.HasTranscript ? 90 : 150,
                icon: null));
        if (!model.HasTranscript)
            addition.Children.Add(UI.Text("A sentence or two is plenty. Rough is fine.",
                11, foreground: Tokens.SecondaryText));
        panel.Children.Add(addition);

        panel.Children.Add(Question("Website", "optional — for your logo and colours",
            Field("yourcompany.com", model.Website, v => model.Website = v, icon: "globe")));
        return panel;
    }

    static StackPanel Question(string title, string? hint, UIElement content)
    {
        var label = UI.Text(title, 13, UI.Semibold);
        if (hint != null)
            label.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = "  " + hint, FontSize = 11.5, FontWeight = Microsoft.UI.Text.FontWeights.Normal,
                Foreground = Tokens.TertiaryText,
            });
        return UI.VStack(8, label, content);
    }

    /// One rounded text field, the library's own idiom: tokens only, a violet
    /// ring when it has focus, no vendor chrome leaking through.
    static Border Field(string prompt, string text, Action<string> set, double height = 42, string? icon = null)
    {
        var box = LibraryParts.PlainTextBox(prompt, 13.5);
        box.Text = text;
        // Field takes its line mode from the height. The default of 42 gives a single centred
        // line, while for example 90 turns on Return, wrapping, top alignment and 10 of vertical
        // padding.
        var multi = height > 42;
        box.AcceptsReturn = multi;
        box.TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap;
        box.VerticalAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center;
        // Every edit is written straight into the model through set, so the model always holds the
        // current text and nothing needs reading back at Continue.
        box.TextChanged += (_, _) => set(box.Text);

        UIElement content = box;
        if (icon != null)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            row.Children.Add(UI.Icon(icon, 13, Tokens.SecondaryText));
            Grid.SetColumn(box, 1);
            row.Children.Add(box);
            content = row;
        }
        var well = new Border
        {
            CornerRadius = new(10), Background = Tokens.Field, BorderThickness = new(1.5), BorderBrush = Tokens.Clear,
            Padding = new(14, multi ? 10 : 0, 14, multi ? 10 : 0), MinHeight = height, Child = content,
        };
        var focused = false;
        var hover = false;
        // Both flags feed one repaint: the background is raised while focused or hovered, and the
        // accent border shows only while focused.
        void Repaint()
        {
            well.Background = focused || hover ? Tokens.Raised : Tokens.Field;
            well.BorderBrush = focused ? Tokens.AccentAt(0.9) : Tokens.Clear;
        }
        box.GotFocus += (_, _) => { focused = true; Repaint(); };
        box.LostFocus += (_, _) => { focused = false; Repaint(); };
        well.PointerEntered += (_, _) => { hover = true; Repaint(); };
        well.PointerExited += (_, _) => { hover = false; Repaint(); };
        // A tap anywhere in the well, including its padding or icon, moves focus into the text
        // box.
        well.Tapped += (_, _) => box.Focus(FocusState.Pointer);
        return well;
    }

    // --- The finding ----------------------------------------------------

    void Arrive(RecordingMoment moment)
    {
        // The card asks through these callbacks whether it may be toggled, which is only during
        // Choosing, and forwards toggles to the model.
        var card = new MomentCard(moment,
            () => model.Phase == RecordingLaunchModel.Stage.Choosing,
            () => model.Toggle(moment),
            // Resolve the index when opened: a row the finding retires shifts
            // the indices it already handed out.
            () => OpenViewer(model.Moments.IndexOf(moment)));
        // Indexing by the moment means a moment that arrives twice replaces its map entry, but the
        // first card stays in the list.
        cards[moment] = card;
        list.Children.Add(card);
        card.Loaded += (_, _) => Motion.Enter(card, new System.Numerics.Vector3(0, 10, 0), 0.40, 0.85, 0, 0.94);
        // Removes the last placeholder per arrival. After two arrivals there are none left and
        // later arrivals remove nothing.
        if (placeholders.Children.Count > 0)
            placeholders.Children.RemoveAt(placeholders.Children.Count - 1);
    }

    void Refresh()
    {
        var finding = model.Phase == RecordingLaunchModel.Stage.Finding;
        // While finding, or with no moments yet, the model's own status shows and the count is
        // blank. Otherwise a fixed hint shows with a count such as "2 of 5 selected".
        status.Text = finding || model.Moments.Count == 0
            ? model.Status
            : "Each is a real before → after from one of your clicks. Click one to look closely.";
        ring.Visibility = finding ? Visibility.Visible : Visibility.Collapsed;
        ring.IsActive = finding;
        count.Text = finding || model.Moments.Count == 0
            ? "" : $"{model.SelectedCount} of {model.Moments.Count} selected";

        // The placeholders answer "is it still working?" while it looks — they
        // have nothing to do once it stops.
        if (!finding) placeholders.Children.Clear();

        // Each card re-reads its own state, including whether it may be selected in the current
        // phase.
        foreach (var card in cards.Values) card.Refresh();

        var writing = model.Phase == RecordingLaunchModel.Stage.Writing;
        var picked = model.SelectedCount;
        // Writing is checked first because it also satisfies !finding. For example, 1 pick reads
        // "Continue with 1 moment" and 3 picks read "Continue with 3 moments".
        continueText.Text = writing ? "Writing your script…"
            : !finding ? $"Continue with {picked} moment{(picked == 1 ? "" : "s")}" : "Continue";
        continueRing.Visibility = writing ? Visibility.Visible : Visibility.Collapsed;
        continueRing.IsActive = writing;
        continueIcon.Visibility = writing ? Visibility.Collapsed : Visibility.Visible;
        // The button is clickable only in Choosing with at least one pick. It stays fully opaque
        // while writing so the spinner doesn't look disabled, even though taps are ignored.
        var can = model.Phase == RecordingLaunchModel.Stage.Choosing && picked > 0;
        continueButton.IsHitTestVisible = can;
        continueButton.Opacity = can || writing ? 1 : 0.45;
        error.Text = model.Error ?? "";
    }

    static Border Placeholder()
    {
        var card = new Border { Height = 230, CornerRadius = new(14), Background = Tokens.PrimaryAt(0.05) };
        var story = new Storyboard();
        // Opacity swings from 0.5 to 1 over 800 ms and back, forever. It starts on Loaded and
        // stops on Unloaded, so placeholders removed from the panel stop animating.
        var pulse = new DoubleAnimation { From = 0.5, To = 1, Duration = TimeSpan.FromMilliseconds(800),
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(pulse, card);
        Storyboard.SetTargetProperty(pulse, "Opacity");
        story.Children.Add(pulse);
        card.Loaded += (_, _) => story.Begin();
        card.Unloaded += (_, _) => story.Stop();
        return card;
    }

    // Hand it on: the finding's words and the chosen moments' titles begin an
    // ordinary launch project in the creator.
    void Continue()
    {
        // The guard is repeated here because TestContinue calls this directly, bypassing the
        // button's hit-test switch.
        if (model.Phase != RecordingLaunchModel.Stage.Choosing || model.SelectedCount == 0) return;
        // The brief comes from the model first. The words and labels are then copied into lists so
        // they survive Close, which stops the model.
        var brief = model.Continue();
        var words = model.Transcript.Select(w => w.Text).ToList();
        var labels = model.Moments.Where(m => m.Selected).Select(m => m.Title).ToList();
        // The opener is chosen before Close, and the window closes before the creator opens.
        var open = OpenCreator ?? DefaultOpen;
        Close();
        open.Invoke(brief, words, labels);
    }

    /// The host hands the creator over through <see cref="OpenCreator"/>; this
    /// is the fallback when nothing is listening (a bare test host).
    static void DefaultOpen(LaunchBrief brief, IReadOnlyList<string> words, IReadOnlyList<string> labels)
    {
        LaunchCreatorWindow.Show(brief, CreatorStep.Story);
        // The creator opens at the Story step either way. A draft is requested only when there are
        // words, labels or launch text to draft from, and only if the creator exposes a model.
        if (words.Count > 0 || labels.Count > 0 || brief.Launch.Length > 0)
            LaunchCreatorWindow.Model?.DraftFromRecording(words, labels);
    }

    public void Close()
    {
        model.Stop();
        // Any exception thrown while closing the window is swallowed, so callers such as Continue
        // still go on to the hand-off.
        try { window.Close(); } catch { }
    }

    void OpenViewer(int index)
    {
        // IndexOf returns -1 for a moment the finding has since dropped, so the click is ignored.
        if (index < 0) return; // the row left the finding before the click landed
        viewer = new MomentViewer(model, index, CloseViewer);
        // Clearing first means any earlier viewer and backdrop are replaced, never stacked.
        overlay.Children.Clear();
        var backdrop = new Border { Background = Tokens.BlackAt(0.45) };
        backdrop.Tapped += (_, _) => CloseViewer();
        overlay.Children.Add(backdrop);
        overlay.Children.Add(viewer);
        overlay.Visibility = Visibility.Visible;
        // The backdrop starts transparent and fades to full opacity over 0.18 while the viewer
        // slides up 14 into place.
        backdrop.Opacity = 0;
        Motion.Fade(backdrop, 1, 0.18, 0);
        Motion.Enter(viewer, new System.Numerics.Vector3(0, 14, 0), 0.38, 0.86, 0, 0.97);
        // Focus moves to the viewer so it receives keyboard input.
        viewer.Focus(FocusState.Programmatic);
    }

    void CloseViewer()
    {
        overlay.Visibility = Visibility.Collapsed;
        overlay.Children.Clear();
        viewer = null;
        // The viewer was handed the model, so Refresh brings the cards and the count up to date
        // with anything changed while it was open.
        Refresh();
    }

    /// Test hooks: open the viewer, drive it, continue.
    public void TestOpenViewer(int index) => OpenViewer(index);
    public void TestContinue() => Continue();
    /// <summary>
    /// Does nothing when no viewer is open.
    /// </summary>
    public void TestView(string which) => viewer?.TestView(which);
}
