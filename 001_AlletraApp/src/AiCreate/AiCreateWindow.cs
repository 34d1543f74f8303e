/*
 * Lets the user describe a video element in words, optionally with a reference image or sketch,
 * and previews what the model makes from it, either as a new design or as a change to an existing
 * layer. The static Show method keeps one open window in a static slot. A model left running after
 * Keep Editing is parked in a second static slot, and opening the same target in the same project
 * again resumes it. Model events are marshalled onto the UI dispatcher queue and end in Rebuild,
 * which compares a composer key and a stage key to decide which half of the window to rebuild.
 * Large previews run on weak timers registered with Previewing, which are stopped on every stage
 * rebuild and on close. The public Type, Press, Pick and related methods let a test harness drive
 * the same paths the controls use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Alletra.App.Claude;
using Alletra.App.Render;
using Alletra.App.Render.Motion;
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace Alletra.App.AiCreate;

using UI = Alletra.App.Theme.UI;

/// <summary>One composer, one video preview. The user types; the window shows what that becomes and updates it as they go.</summary>
internal sealed class AiCreateWindow
{
    /// <summary>
    /// The single window instance, which the Closed handler clears. Current hides it once it has
    /// closed.
    /// </summary>
    private static AiCreateWindow shared;
    /// <summary>
    /// The model that was still working when its window closed with Keep Editing. It pairs with
    /// backgroundEditor, and Show resumes it only when both the editing target and the editor
    /// match.
    /// </summary>
    private static AiCreateModel background;
    private static Alletra.App.Editor.EditorModel backgroundEditor;
    /// <summary>
    /// Set only by the Keep Editing button and Keep(). The Closed handler reads it to choose
    /// between handing the work to KeepGoing and cancelling it.
    /// </summary>
    private bool keepWorking;

    public static void Show(Alletra.App.Editor.EditorModel editor, AiCreateRequest request = null)
    {
        // A missing request is replaced with a default one so the comparisons below can read
        // request.Editing.
        request ??= new AiCreateRequest();
        var open = shared;
        // Only one window at a time. Asking again for the same target (the same layer, or null for
        // a new design, in the same project) just brings the open window forward, while a different
        // target closes it first.
        if (open != null && !open.closed && open.model.Editing == request.Editing && open.editor == editor) { open.window.Activate(); return; }
        // Closing the old window runs its Closed handler, which either cancels its work or parks
        // it in the background slot, before the check for resumable work below.
        shared?.window.Close();
        AiCreateModel resumed = null;
        // Picks up background work for the same target in the same project, so closing with Keep
        // Editing and opening again shows the same model. The slot is cleared so that work is
        // resumed only once.
        if (background != null && background.Editing == request.Editing && backgroundEditor == editor) { resumed = background; background = null; }
        // The constructor builds and shows the window. The static slot is assigned only after the
        // constructor returns.
        shared = new AiCreateWindow(editor, request, resumed);
    }

    /// <summary>
    /// Returns null both when there is no window and when the stored window has already closed.
    /// </summary>
    public static AiCreateWindow Current { get => shared is { closed: false } ? shared : null; }
    public nint Handle { get => Windowing.Handle(window); }
    public AiCreateModel Model => model;

    private readonly Grid root = new() { Background = Tokens.Panel };
    private readonly Border composerHost = new() { Width = 400 };
    /// <summary>
    /// The last keys Rebuild built each half from. An empty string never matches a built key, so it
    /// forces that half to rebuild on the next pass.
    /// </summary>
    private string stageKey = "", composerKey = "";
    private readonly Border stageHost = new();
    private readonly Alletra.App.Editor.EditorModel editor;
    private readonly AiCreateModel model;
    private readonly Window window;
    private UiTimer loop;
    /// <summary>
    /// The text box from the most recent composer build. Each composer rebuild replaces it, so
    /// Rebuild reads focus and caret from the old box before swapping it out.
    /// </summary>
    private TextBox promptBox;
    /// <summary>
    /// closed makes queued dispatcher callbacks return without doing anything. rebuilding blocks
    /// nested calls to Rebuild.
    /// </summary>
    private bool closed, rebuilding;
    /// <summary>
    /// Index into Examples, taken modulo its length, that picks the composer's placeholder text.
    /// </summary>
    private int placeholder;
    /// <summary>
    /// Recreated by Header and GenerateButton on each build. OnChanged and ChangeButtonState update
    /// them in place between rebuilds.
    /// </summary>
    private Border keep, generate;
    private TextBlock generateLabel;
    /// <summary>
    /// The dispatcher of the thread that constructs the window. Model callbacks are pushed through
    /// it before they touch any control.
    /// </summary>
    private readonly DispatcherQueue ui = DispatcherQueue.GetForCurrentThread();

    private AiCreateWindow(Alletra.App.Editor.EditorModel editor, AiCreateRequest request, AiCreateModel resumed)
    {
        this.editor = editor;
        // A resumed model is reused as it is. Otherwise the new model gets the layer whose Id
        // matches request.Editing, or null when not editing or when no layer matches.
        model = resumed ?? new AiCreateModel(request, request.Editing is { } id ? editor.Editor.Layers.FirstOrDefault(o => o.Id == id) : null);
        window = Windowing.Create(model.Editing == null ? "Create with AI" : "Edit with AI", 1140, 740, 980, 640, true);
        var titlebar = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        window.SetTitleBar(titlebar);

        // Rows: a 72-pixel header, a 1-pixel hairline, and the rest for the composer and stage.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(Header());

        var line = new Border { Background = Tokens.Hairline };
        Grid.SetRow(line, 1);
        root.Children.Add(line);

        // One composer on the left, one monitor on the right. The user's words and the resulting picture are never more than a glance apart.
        var split = new Grid();
        // Columns: the composer, whose width comes from composerHost's 400, a 1-pixel divider, and
        // the stage filling the remaining space.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.Children.Add(composerHost);
        var divider = new Border { Background = Tokens.Hairline };
        Grid.SetColumn(divider, 1);
        split.Children.Add(divider);
        Grid.SetColumn(stageHost, 2);
        split.Children.Add(stageHost);
        Grid.SetRow(split, 2);
        root.Children.Add(split);
        window.Content = root;

        // Escape closes the window, and with keepWorking false that cancels any work. Ctrl+Enter
        // calls Go directly, without the opacity check the generate button's tap applies.
        root.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Escape) { e.Handled = true; window.Close(); }
            else if (e.Key == VirtualKey.Enter && Ctrl()) { e.Handled = true; Go(); }
        };

        // Changed goes through OnChanged, which rebuilds only what changed. Arrived forces a full
        // rebuild of both halves whatever the keys say.
        model.Changed += OnChanged;
        model.Arrived += _ => ui.TryEnqueue(() => { if (!closed) Rebuild(true); });
        window.Hooks().Closed += (_, _) =>
        {
            // Set first, so callbacks already queued on the dispatcher see the window as closed
            // and do nothing.
            closed = true;
            model.Changed -= OnChanged;
            // Closing with Keep Editing isn't cancelling. The work keeps going and Alletra says so.
            if (keepWorking && model.Working) KeepGoing(editor, model);
            else model.Cancel();
            // Stops the header loop and every preview timer registered with Previewing, so no
            // animation keeps drawing into a closed window.
            loop?.Stop();
            Previewing.Stop();
            // Guarded so that a newer window already stored in the slot is not cleared by this
            // one's close.
            if (shared == this) shared = null;
        };
        // Both keys start empty, so this first pass builds the composer and the stage.
        RebuildAll();
        // Under UI tests the window is moved far off-screen and shown without activation, so a
        // test run does not take focus. Otherwise the prompt box gets focus straight away.
        if (UiTest.Active) { window.AppWindow.MoveAndResize(new(-4000, 40, 1140, 740)); window.AppWindow.Show(false); }
        else { window.Activate(); promptBox?.Focus(FocusState.Programmatic); }
    }

    private static bool Ctrl() => InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>Watches the work with no window open, then says so with a toast.</summary>
    private static void KeepGoing(Alletra.App.Editor.EditorModel editor, AiCreateModel working)
    {
        // Storing the model here lets Show resume it. A later KeepGoing replaces both slots with
        // its own model and editor.
        background = working; backgroundEditor = editor;
        // Captured now so the toast is raised through this dispatcher, whatever thread raises
        // Changed.
        var ui = DispatcherQueue.GetForCurrentThread();
        working.Changed += Finished;

        void Finished()
        {
            // Runs on every Changed event and ignores each one until Working turns false.
            if (working.Working) return;
            // Unsubscribes at the first finished state, so each background run produces at most
            // one toast.
            working.Changed -= Finished;
            ui.TryEnqueue(() =>
            {
                // Someone may have opened Create with AI again in the meantime. Their new work is the current one.
                if (!ReferenceEquals(background, working)) return;
                // An error wins over results. With no error and no options, no toast is shown at
                // all.
                if (working.Error is { } why) editor.ShowToast("Create with AI didn't finish: " + why);
                else if (working.Options.Count > 0) editor.ShowToast(working.Editing == null
                    ? "Your AI design is ready. Open Create with AI to see it."
                    : "Your new version is ready. Open Edit with AI on the layer to see it.");
            });
        }
    }

    /// <summary>
    /// Updates only the Keep Editing visibility and then does a keyed rebuild, so model changes
    /// that alter neither key rebuild nothing.
    /// </summary>
    private void OnChanged() => ui.TryEnqueue(() =>
    {
        if (closed) return;
        keep.Visibility = model.Working ? Visibility.Visible : Visibility.Collapsed;
        Rebuild(false);
    });

    /// <summary>
    /// Editing a layer routes the request to ApplyChange, and creating routes it to Generate. Both
    /// receive the editor this window belongs to.
    /// </summary>
    private void Go()
    {
        if (model.Editing != null) model.ApplyChange(editor);
        else model.Generate(editor);
    }

    // MARK: Commands the test harness drives

    public void Type(string words)
    {
        // Writes the text the same way the composer's TextChanged handler does, then forces a
        // rebuild so the box shows it.
        if (model.Editing != null) model.Change = words; else { model.Prompt = words; model.Understand(); }
        RebuildAll();
    }
    public void Press() => Go();
    public void CancelWork() => model.Cancel();
    public void Keep() { keepWorking = true; window.Close(); }

    public void Pick(int index)
    {
        // The index is bounds-checked under the Options lock. An out-of-range index leaves the
        // selection unchanged, but the window still rebuilds.
        lock (model.Options) if (index >= 0 && index < model.Options.Count) model.Selected = model.Options[index].Id;
        RebuildAll();
    }
    public void UseSelected()
    {
        AiOption chosen;
        // The option is found by Id under the lock. With no match, nothing is used and the window
        // stays open.
        lock (model.Options) chosen = model.Options.FirstOrDefault(o => o.Id == model.Selected);
        if (chosen == null) return;
        model.Use(chosen, editor);
        // keepWorking is false at this point, so the Closed handler cancels any work still
        // running.
        window.Close();
    }
    public void SaveSelected()
    {
        AiOption chosen;
        lock (model.Options) chosen = model.Options.FirstOrDefault(o => o.Id == model.Selected);
        if (chosen != null) model.Save(chosen, editor);
    }

    // MARK: Header

    private UIElement Header()
    {
        var badge = new Border { Width = 32, Height = 32, CornerRadius = new(9), Background = AiColors.Gradient(), Child = UI.Icon("sparkles", 15, Tokens.White) };
        ((VectorIcon)badge.Child).FontWeight = UI.Bold;
        var text = UI.Text(model.Editing == null ? "Create with AI" : "Edit with AI", 15, UI.Semibold);
        var subtitle = UI.Text(model.Editing == null
            ? "Say what should appear in your video. Alletra makes it in your brand."
            : "Say what should change. Alletra remakes this layer and keeps the rest.", 11.5, null, Tokens.SecondaryText);
        var copy = UI.VStack(1, text, subtitle);
        copy.VerticalAlignment = VerticalAlignment.Center;

        // Close cancels the work before closing. The Closed handler then calls Cancel again, since
        // keepWorking stays false.
        var close = UI.SecondaryButton("Close", () => { model.Cancel(); window.Close(); });
        keep = UI.SecondaryButton("Keep Editing", () => { keepWorking = true; window.Close(); });
        ToolTipService.SetToolTip(keep, "Close this window and keep editing. Alletra tells you when the results are ready.");
        // Only shown while work is running. OnChanged keeps this in step without rebuilding the
        // header.
        keep.Visibility = model.Working ? Visibility.Visible : Visibility.Collapsed;

        var bar = new Grid { Padding = new(20, 14, 150, 14), ColumnSpacing = 12 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(badge);
        Grid.SetColumn(copy, 1);
        bar.Children.Add(copy);
        var buttons = UI.HStack(8, keep, close);
        Grid.SetColumn(buttons, 2);
        bar.Children.Add(buttons);
        return new Grid { Children = { new Border { Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Stretch }, bar } };
    }

    // MARK: Composer

    private static readonly string[] Examples =
    {
        "A title that says “Meet Alletra”",
        "Lower third: Sam Rivera, Head of Product",
        "3× faster onboarding, as a big stat",
        "A “Try it free” button with our link",
        "Our logo drawing itself, then a glint",
        "An intro slide for the launch",
    };

    private void RebuildAll()
    {
        // Clearing the keys makes the next keyed comparison see both halves as changed, on top of
        // the force flag.
        composerKey = stageKey = "";
        Rebuild(true);
    }

    private void Rebuild(bool force)
    {
        // A Rebuild requested while one is running, for instance from an event raised by the
        // controls being built, returns at once instead of nesting.
        if (rebuilding) return;
        rebuilding = true;
        try
        {
            // The composer and the monitor update independently. Rebuilding the composer (which takes every keystroke)
            // mustn't tear down the monitor, and the monitor's own clock must not be able to rebuild the composer.
            // Both are skipped when nothing they show actually changed, except by an explicit rebuild.
            var c = ComposerKey();
            if (force || c != composerKey)
            {
                composerKey = c;
                // A missing prompt box gives null here, and null does not match the pattern, so it
                // counts as unfocused.
                var focused = promptBox?.FocusState is FocusState and not FocusState.Unfocused;
                var caret = promptBox?.SelectionStart ?? 0;
                composerHost.Child = Composer();
                if (focused && promptBox != null)
                {
                    promptBox.Focus(FocusState.Programmatic);
                    // The caret is clamped to the new text. For example, a caret at 12 with new
                    // text 5 characters long lands at 5.
                    promptBox.SelectionStart = Math.Min(caret, promptBox.Text.Length);
                }
            }
            var s = StageKey();
            if (force || s != stageKey)
            {
                stageKey = s;
                // Preview timers from the old stage are stopped before the new stage starts its
                // own.
                loop?.Stop(); Previewing.Stop();
                stageHost.Child = Stage();
            }
        }
        finally { rebuilding = false; }
    }

    /// <summary>
    /// Includes whether the prompt is empty with no reference, which is what switches Gallery to
    /// Ready. Typing the first character changes that part from True to False and rebuilds the
    /// stage once. Later keystrokes leave the key alone, so the stage stays put.
    /// </summary>
    private string StageKey() => $"{model.Working}|{model.Options.Count}|{model.Selected}|{model.Error}|{model.Steps.Count}|{model.Steps.LastOrDefault()}|{model.Prompt.Length == 0 && model.Reference == null}|{model.Saved.Count}";
    /// <summary>
    /// Holds only whether the prompt is non-empty, not its text, so ordinary typing never rebuilds
    /// the composer under the caret. The first character and clearing the box do rebuild it,
    /// because the examples list and the Understood line depend on that state.
    /// </summary>
    private string ComposerKey() => $"{model.Mode}|{model.Kind}|{model.Working}|{model.Options.Count > 0}|{model.Error}|{model.Reference?.Length}|{model.Prompt.Length > 0}|{model.HasKey}";

    private UIElement Composer()
    {
        var editing = model.Editing != null;
        var column = UI.VStack(18, []);
        column.Margin = new(22);
        column.Children.Add(UI.Text(editing ? "What should change?" : "What should appear in your video?", 15, UI.Semibold));

        Border focusRing = null;
        // When editing, the placeholder below replaces this example.
        var box = LibraryParts.PlainTextBox(Examples[placeholder % Examples.Length], 14);
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.MinHeight = 110;
        box.VerticalAlignment = VerticalAlignment.Stretch;
        // Editing says what to change; creating says what to make.
        if (editing)
        {
            box.PlaceholderText = "e.g. bigger title, warmer colours, add an icon";
            box.Text = model.Change;
        }
        else
        {
            box.Text = model.Prompt;
        }
        // The composer key ignores the text itself, so the button state is refreshed here on every
        // keystroke.
        box.TextChanged += (_, _) =>
        {
            if (editing) { model.Change = box.Text; ChangeButtonState(); return; }
            model.Prompt = box.Text;
            // Alletra works out, as the user types, what they're asking for.
            model.Understand();
            ChangeButtonState();
        };
        promptBox = box;
        focusRing = new Border { CornerRadius = new(14), Background = Tokens.Field, BorderThickness = new(1.5), Padding = new(12, 10, 12, 10), Child = box };
        // The composer is where you say what you want, so it should be obviously where you are. A gradient rim, matching the button you press.
        box.GotFocus += (_, _) => focusRing.BorderBrush = AiColors.Gradient();
        box.LostFocus += (_, _) => focusRing.BorderBrush = Tokens.Clear;
        // Any drag is offered as a copy. BrandEditors.Dropped does the filtering by extension.
        focusRing.AllowDrop = true;
        focusRing.DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
        focusRing.Drop += async (_, e) =>
        {
            var paths = await BrandEditors.Dropped(e.DataView, ".png", ".jpg", ".jpeg", ".webp", ".bmp");
            // Only the first dropped file is used.
            if (paths.Count > 0) model.SetReference(await Sendable(await File.ReadAllBytesAsync(paths[0])));
        };

        var boxes = UI.VStack(8, focusRing, Attachments(focusRing));
        column.Children.Add(boxes);

        // Three examples appear only when creating with an empty prompt. Tapping one fills the
        // prompt and forces a rebuild.
        if (!editing && model.Prompt.Length == 0)
        {
            var examples = UI.VStack(6);
            foreach (var e in Examples.Take(3))
            {
                var example = e;
                var row = UI.HStack(7, UI.Icon("sparkle", 9, new SolidColorBrush(AiColors.Blue)), UI.Text(example, 12, null, Tokens.SecondaryText));
                row.Background = Tokens.Clear;
                Motion.Pressable(row);
                row.Tapped += (_, _) => { model.Prompt = example; model.Understand(); RebuildAll(); };
                examples.Children.Add(row);
            }
            column.Children.Add(examples);
        }
        // Shown once there is text or a reference for Alletra to have read.
        if (model.Prompt.Length > 0 || model.Reference != null) column.Children.Add(Understood());

        if (model.Mode == AiCreateMode.Images) column.Children.Add(ImageProviderBox());

        // Only when creating in Motion mode: a length from 2 to 10 seconds in 0.5-second steps.
        // The label is updated directly, since Length is in neither key.
        if (model.Mode == AiCreateMode.Motion && !editing)
        {
            var value = UI.Text($"{model.Length:0.0}s", 11.5, null, Tokens.SecondaryText, mono: true);
            var slider = new Slider { Minimum = 2, Maximum = 10, StepFrequency = 0.5, Value = model.Length, MinWidth = 150 };
            slider.ValueChanged += (_, e) => { model.Length = e.NewValue; value.Text = $"{e.NewValue:0.0}s"; };
            column.Children.Add(UI.PropertyRow("Length", UI.HStack(8, slider, value), 70));
        }

        if (model.Error is { } error)
        {
            var warning = UI.HStack(6, UI.Icon("exclamationmark.triangle.fill", 11, new SolidColorBrush(Color.FromArgb(255, 255, 159, 10))),
                UI.Text(error, 11.5, null, new SolidColorBrush(Color.FromArgb(255, 255, 159, 10))));
            ((TextBlock)warning.Children[1]).TextWrapping = TextWrapping.Wrap;
            column.Children.Add(warning);
        }

        var page = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var host = new Grid();
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        host.Children.Add(page);
        // Shown before any options exist, and always when editing. Once options exist, Results
        // supplies Change it and Make more instead.
        if (model.Options.Count == 0 || editing)
        {
            var button = GenerateButton();
            button.Margin = new(22, 0, 22, 20);
            Grid.SetRow(button, 1);
            host.Children.Add(button);
        }
        return host;
    }

    /// <summary>Create, or Change It when editing a layer.</summary>
    private Border GenerateButton()
    {
        var editing = model.Editing != null;
        generateLabel = UI.Text(model.Working ? "Making it…" : editing ? "Change It" : "Create", 14, UI.Semibold, Tokens.White);
        var content = UI.HStack(8, UI.Icon("sparkles", 13, Tokens.White), generateLabel);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        generate = new() { Height = 44, CornerRadius = new(12), Background = AiColors.Gradient(), Child = content };
        ToolTipService.SetToolTip(generate, "Ctrl+Enter");
        Motion.Pressable(generate);
        // A tap while the button is dimmed to 0.5 does nothing.
        generate.Tapped += (_, _) => { if (generate.Opacity >= 0.99) Go(); };
        ChangeButtonState();
        return generate;
    }

    /// <summary>Dims the button until there's something to run, a key to run it with and no work under way.</summary>
    private void ChangeButtonState()
    {
        if (generate == null) return;
        // Editing needs a change that is not blank after trimming, so "  " keeps the button
        // dimmed. Creating defers to CanGenerate. Both also need a key and no work under way.
        var runnable = (model.Editing != null ? model.Change.Trim().Length > 0 : model.CanGenerate)
            && model.HasKey && !model.Working;
        generate.Opacity = runnable ? 1 : 0.5;
    }

    private UIElement Attachments(FrameworkElement anchor)
    {
        var row = UI.HStack(6);
        // With a reference, this shows a chip with a thumbnail and an x that clears it. Without
        // one, it shows three ways to attach an image.
        if (model.Reference is { } reference)
        {
            var thumb = new Image { Width = 26, Height = 18, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            // The thumbnail loads in the background, and the chip appears before it has decoded.
            _ = SetImage(thumb, reference);
            var chip = new Border { CornerRadius = new(4), Child = thumb };
            var x = new Border { Padding = new(4), Background = Tokens.Clear, Child = UI.Icon("xmark", 8, Tokens.SecondaryText) };
            x.Tapped += (_, _) => model.SetReference(null);
            row.Children.Add(new Border
            {
                CornerRadius = new(13), Height = 26, Padding = new(8, 0, 4, 0), Background = Tokens.PrimaryAt(0.08),
                Child = UI.HStack(6, chip, UI.Text(model.ReferenceIsSketch ? "Your sketch" : "Reference", 11, UI.Medium), x)
            });
        }
        else
        {
            row.Children.Add(Attach("photo", "Show an image: a screenshot or a design you like", async () =>
            {
                var paths = await BrandEditors.Pick(anchor, false, ".png", ".jpg", ".jpeg", ".webp", ".bmp");
                if (paths.Count > 0) model.SetReference(await Sendable(await File.ReadAllBytesAsync(paths[0])));
            }));
            row.Children.Add(Attach("doc.on.clipboard", "Paste an image", async () =>
            {
                var content = Clipboard.GetContent();
                // A toast is shown instead when the clipboard holds no bitmap.
                if (!content.Contains(StandardDataFormats.Bitmap)) { editor.ShowToast("There's no image on the clipboard."); return; }
                var stream = await (await content.GetBitmapAsync()).OpenReadAsync();
                // The buffer is sized to the stream's reported Size, and the whole of it is read
                // in one call.
                var bytes = new byte[stream.Size];
                await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
                model.SetReference(await Sendable(bytes));
            }));
            row.Children.Add(Attach("scribble.variable", "Sketch it", () =>
            {
                // The sketch pad hands back PNG bytes, which go to the model without Sendable and
                // with the second argument set to true.
                SketchPad.Show(png => model.SetReference(png, true));
                return Task.CompletedTask;
            }));
        }
        return row;
    }

    /// <summary>
    /// A picture as the API takes it: PNG, JPEG, GIF and WebP as they are, any other (a .bmp, a clipboard bitmap)
    /// re-encoded as a JPEG; null when it can't be read.
    /// </summary>
    private static async Task<byte[]?> Sendable(byte[] bytes)
    {
        // A non-null media type means the bytes are already in a format the API takes, so they
        // pass through untouched.
        if (ClaudeContent.MediaType(bytes) is not null) return bytes;
        // JpegAsync works from a file, so the bytes go to a uniquely named temp file. The finally
        // block deletes it even if the conversion throws.
        var path = Path.Combine(Path.GetTempPath(), $"alletra-reference-{Guid.NewGuid():N}");
        await File.WriteAllBytesAsync(path, bytes);
        try { return await Film.ScreenImage.JpegAsync(path, 1568); }
        finally { File.Delete(path); }
    }

    private static async Task SetImage(Image image, byte[] bytes)
    {
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        // Decoded at 96 pixels wide, enough for the 26×18 chip.
        var bitmap = new BitmapImage { DecodePixelWidth = 96 };
        await bitmap.SetSourceAsync(stream);
        image.Source = bitmap;
    }

    private static Border Attach(string symbol, string tip, Func<Task> action)
    {
        var pill = new Border { Width = 28, Height = 26, CornerRadius = new(13), Background = Tokens.PrimaryAt(0.07), Child = UI.Icon(symbol, 12, Tokens.SecondaryText) };
        ToolTipService.SetToolTip(pill, tip);
        Motion.Pressable(pill);
        pill.Tapped += async (_, _) => await action();
        return pill;
    }

    /// <summary>Alletra's reading of the request, as two plain words the user can change. This is how they learn Alletra understood them, before anything runs.</summary>
    private UIElement Understood()
    {
        // The menu is built fresh on each press, so it always reflects the current model.
        Microsoft.UI.Xaml.FrameworkElement Pill(string text, Action<MenuFlyout> fill)
        {
            var pill = new Border
            {
                Background = Tokens.Clear, Padding = new(2),
                Child = UI.HStack(4, UI.Text(text, 12, UI.Semibold), UI.Icon("chevron.down", 7, Tokens.SecondaryText))
            };
            Motion.Pressable(pill);
            UI.Press(pill, () => { var menu = new MenuFlyout(); fill(menu); menu.ShowAt(pill); });
            UI.Accessible(pill, text, () => { });
            return pill;
        }

        var what = Pill(model.Kind == AiComponentKind.Auto ? "Anything" : model.Kind.Title(), menu =>
        {
            foreach (var kind in Enum.GetValues<AiComponentKind>())
            {
                var picked = kind;
                // Each item records the choice as the user's own and sets Kind, and then Item
                // forces a rebuild.
                menu.Items.Add(Item(kind == AiComponentKind.Auto ? "Let Alletra decide" : kind.Title(), () => { model.PickedKind = true; model.Kind = picked; }));
            }
        });
        var how = Pill(ModeTitle(model.Mode), menu =>
        {
            menu.Items.Add(Item("Animated: moves, like After Effects", () => { model.PickedMode = true; model.Mode = AiCreateMode.Motion; }));
            // On the Free plan, Editable and Picture carry a Creator tag. The tag is only a label,
            // and nothing here stops either from being picked.
            var tag = Billing.Current == Plan.Free ? " · Creator" : "";
            menu.Items.Add(Item("Editable: every word yours to change" + tag, () => { model.PickedMode = true; model.Mode = AiCreateMode.Design; }));
            menu.Items.Add(Item("Picture: a generated image" + tag, () => { model.PickedMode = true; model.Mode = AiCreateMode.Images; }));
        });
        var line = UI.HStack(6, UI.Icon("sparkle", 10, new SolidColorBrush(AiColors.Blue)), what, UI.Text("·", 12, null, Tokens.TertiaryText), how);
        ToolTipService.SetToolTip(line, "What Alletra understood from your words. Click to change either.");
        return line;
    }

    private MenuFlyoutItem Item(string text, Action pick)
    {
        var item = new MenuFlyoutItem { Text = text };
        // Every pick is followed by a full rebuild, so the pills and both halves show the new
        // choice.
        item.Click += (_, _) => { pick(); RebuildAll(); };
        return item;
    }

    /// <summary>
    /// Any mode other than Design and Motion is titled Picture.
    /// </summary>
    public static string ModeTitle(AiCreateMode m) => m switch { AiCreateMode.Design => "Editable", AiCreateMode.Motion => "Animated", _ => "Picture" };

    /// <summary>Which model renders AI pictures, and where to plug one in.</summary>
    private UIElement ImageProviderBox()
    {
        var binder = new Binder();
        var picker = UI.ChipPicker<ImageProvider>(binder, Enum.GetValues<ImageProvider>().ToList(),
            p => p.Title(), () => AiServices.Integrations.PreferredImage, p => { AiServices.Integrations.PreferredImage = p; RebuildAll(); });
        // Refreshed once after the picker is built, so it shows the current preferred provider.
        binder.Refresh();

        var note = UI.Text("Images land in your project as b-roll. Describe subject, style and light, e.g. "
            + "“an astronaut lying in a green field holding pink balloons, golden hour, 35mm”.", 10.5, null, Tokens.SecondaryText);
        note.TextWrapping = TextWrapping.Wrap;
        var connect = UI.Text(model.HasKey ? "Connections in Settings → Integrations" : "Connect an image provider in Settings → Integrations", 11, UI.Medium, Tokens.AccentText);
        connect.Tapped += (_, _) => AiServices.OpenIntegrations();
        return UI.VStack(8, UI.Text("Image model", 12, UI.Semibold), picker, connect, note);
    }

    // MARK: Stage

    private UIElement Stage()
    {
        var grid = new Grid { Background = new SolidColorBrush(Color.FromArgb(56, 0, 0, 0)) };
        // Order matters here. Work under way with no options shows progress. Any options show
        // Results, even while more are arriving. Creating with no prompt and no reference shows
        // the Gallery. Anything else shows Ready, so editing with an empty change shows Ready
        // rather than the Gallery.
        if (model.Working && model.Options.Count == 0) grid.Children.Add(WorkingStage());
        else if (model.Options.Count > 0) grid.Children.Add(Results());
        else if (model.Editing == null && model.Prompt.Length == 0 && model.Reference == null) grid.Children.Add(Gallery());
        else grid.Children.Add(Ready());
        return grid;
    }

    /// <summary>A bordered, video-shaped well for whatever the stage shows.</summary>
    private Border Plate(UIElement inside = null)
    {
        var plate = new Grid { CornerRadius = new(14), Background = new SolidColorBrush(Color.FromArgb(255, 20, 23, 36)) };
        // Keep 16:9 at any width so the placeholder doesn't jump when a tile's added.
        plate.SizeChanged += (_, e) => plate.Height = e.NewSize.Width * 9 / 16;
        if (inside != null) plate.Children.Add(inside);
        return new Border
        {
            Margin = new(36, 0, 36, 0), VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new(14), BorderBrush = Tokens.PrimaryAt(0.08), BorderThickness = new(1),
            Child = plate
        };
    }

    /// <summary>Shown until there's something to audition: a hint over the empty plate.</summary>
    private UIElement Ready()
    {
        var icon = UI.Icon("sparkles", 26, new SolidColorBrush(AiColors.Blue));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var hint = new Border
        {
            Padding = new(18), CornerRadius = new(14), Background = new SolidColorBrush(Color.FromArgb(115, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = UI.VStack(8,
                icon,
                UI.Text(model.Editing == null ? "Press Create, and it appears here on your video" : "Say what should change, then Change It", 13, UI.Medium, Tokens.PrimaryAt(0.85)))
        };
        return Plate(hint);
    }

    /// <summary>The first screen of Create with AI: what do you want to make. Offers, not a form.</summary>
    private UIElement Gallery()
    {
        var page = UI.VStack(14);
        page.Margin = new(36, 30, 36, 30);
        page.Children.Add(UI.Text("What do you want to make?", 17, UI.Semibold));
        var note = UI.Text("Describe it, or start from one of these. Everything is made in your brand, on your own video.", 12, null, Tokens.SecondaryText);
        note.TextWrapping = TextWrapping.Wrap;
        page.Children.Add(note);
        // Animated is what most people come here for, so it's the first thing offered.
        var offers = new[]
        {
            ("wand.and.rays", "Animated graphic", "Our logo drawing itself, then a glint", AiComponentKind.Graphic, AiCreateMode.Motion),
            ("textformat.size", "Title", "A title that says “Meet Alletra”", AiComponentKind.Title, AiCreateMode.Design),
            ("person.text.rectangle", "Lower third", "Lower third: Sam Rivera, Head of Product", AiComponentKind.LowerThird, AiCreateMode.Design),
            ("bubble.left.and.text.bubble.right", "Stat callout", "3× faster onboarding, as a big stat", AiComponentKind.Callout, AiCreateMode.Design),
            ("hand.tap", "Call to action", "A “Try it free” button with our link", AiComponentKind.Cta, AiCreateMode.Design),
            ("rectangle.inset.filled", "Slide", "An intro slide for the launch", AiComponentKind.Slide, AiCreateMode.Design),
        };
        page.Children.Add(UI.Columns(2, 12, offers.Select<(string symbol, string title, string example, AiComponentKind kind, AiCreateMode mode), UIElement>(c =>
        {
            var row = new Grid { Padding = new(14), ColumnSpacing = 12, CornerRadius = new(12), Background = Tokens.PrimaryAt(0.05) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new Border { Width = 34, Height = 34, CornerRadius = new(10), Background = AiColors.Gradient(), Child = UI.Icon(c.symbol, 15, Tokens.White) });
            var text = UI.VStack(3, UI.Text(c.title, 13, UI.Semibold), UI.Text(c.example, 11, null, Tokens.SecondaryText));
            (text.Children[1] as TextBlock).TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Motion.Hover(row, () => row.Background = Tokens.PrimaryAt(0.09), () => row.Background = Tokens.PrimaryAt(0.05));
            Motion.Pressable(row);
            // Fills the prompt, kind and mode from the offer and marks both as picked. The prompt
            // is now non-empty, so the rebuild swaps the Gallery for Ready.
            row.Tapped += (_, _) => { model.Prompt = c.example; model.Kind = c.kind; model.Mode = c.mode; model.PickedKind = model.PickedMode = true; RebuildAll(); };
            return row;
        })));
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private UIElement WorkingStage()
    {
        var steps = UI.VStack(8);
        // Only the last step gets a spinner and emphasis, and earlier steps get a check. With no
        // steps, the card is empty.
        for (var i = 0; i < model.Steps.Count; i++)
        {
            var current = i == model.Steps.Count - 1;
            UIElement dot = current ? new ProgressRing { Width = 14, Height = 14, IsActive = true } : UI.Icon("checkmark.circle.fill", 13, new SolidColorBrush(AiColors.Blue));
            steps.Children.Add(UI.HStack(8, dot, UI.Text(model.Steps[i], 12.5, current ? UI.Medium : null, current ? Tokens.Primary : Tokens.SecondaryText)));
        }

        var card = new Border
        {
            Padding = new(22), CornerRadius = new(14), Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MinWidth = 260, Child = steps
        };
        var cancel = UI.SecondaryButton("Stop", () => model.Cancel());
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        cancel.VerticalAlignment = VerticalAlignment.Bottom;
        cancel.Margin = new(0, 0, 0, 28);
        var layout = new Grid { Children = { Plate(card) } };
        layout.Children.Add(cancel);
        return layout;
    }

    // Works from a snapshot of the options taken under the lock, since more may still be arriving.
    private UIElement Results()
    {
        AiOption chosen;
        List<AiOption> shown;
        lock (model.Options)
        {
            shown = model.Options.ToList();
            // Falls back to the first option when Selected matches nothing, for instance when it
            // is null right after Make more.
            chosen = shown.FirstOrDefault(o => o.Id == model.Selected) ?? shown.FirstOrDefault();
        }
        var panel = new Grid { Margin = new(0, 24, 0, 18) };
        panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var preview = Plate(chosen == null ? null : Preview(chosen, large: true));
        preview.VerticalAlignment = VerticalAlignment.Top;
        panel.Children.Add(preview);

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 16, 0, 0) };
        foreach (var option in shown) strip.Children.Add(OptionTile(option, option.Id == chosen?.Id));
        // A placeholder for each option still expected.
        for (var i = shown.Count; model.Working && i < model.Expected; i++) strip.Children.Add(Placeholder());
        Grid.SetRow(strip, 1); panel.Children.Add(strip);

        var actions = (FrameworkElement)Actions(chosen);
        actions.Margin = new(36, 16, 36, 0);
        Grid.SetRow(actions, 2); panel.Children.Add(actions);

        return panel;
    }
    private UIElement Placeholder()
    {
        var spinner = new ProgressRing { Width = 16, Height = 16, IsActive = true };
        return new Border { Width = 150, Height = 84, CornerRadius = new(9), Background = Tokens.PrimaryAt(0.05), Child = spinner };
    }

    private UIElement OptionTile(AiOption o, bool selected)
    {
        var thumb = new Grid { Width = 150, Height = 84, CornerRadius = new(9), Background = new SolidColorBrush(Color.FromArgb(255, 33, 33, 38)) };
        thumb.Children.Add(Preview(o, large: false));
        var frame = new Border { CornerRadius = new(9), BorderThickness = new(selected ? 2 : 1),
            BorderBrush = selected ? Tokens.AccentBrush : Tokens.PrimaryAt(0.08), Child = thumb };
        var stack = UI.VStack(5, frame, UI.Text(o.Label, 11, selected ? UI.Semibold : UI.Medium, selected ? Tokens.Primary : Tokens.SecondaryText));
        stack.Background = Tokens.Clear;
        Motion.Pressable(stack);
        // Selected is part of the stage key, and the forced rebuild shows the new large preview.
        stack.Tapped += (_, _) => { model.Selected = o.Id; RebuildAll(); };
        return stack;
    }

    /// <summary>Real pictures from the model, not words. The large preview keeps playing; tiles show one frame.</summary>
    private UIElement Preview(AiOption o, bool large)
    {
        switch (o)
        {
            case AiOption.Design design:
            {
                var w = large ? 800 : 300;
                // The bitmap is 800×450 for the large preview. Tiles use 300×168, since integer
                // division drops the 0.75.
                var bitmap = new WriteableBitmap(w, w * 9 / 16);
                var image = new Image { Source = bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                var template = design.Result.Template;
                // Drawn straight away; the large preview is then animated on a weakly-held timer.
                Draw(TemplatePreviews.SettledAt(template));
                if (large)
                {
                    var started = DateTime.UtcNow;
                    // The loop is the template's duration capped at 4.5 seconds, plus half a
                    // second. An 8-second template loops every 5 seconds, and a 2-second one every
                    // 2.5. Elapsed time wraps modulo that length.
                    var length = Math.Min(template.Duration, 4.5) + 0.5;
                    var animate = UiTimers.CreateWeakTimer(ui);
                    animate.Interval = TimeSpan.FromMilliseconds(40);
                    animate.Tick += (_, _) => Draw((DateTime.UtcNow - started).TotalSeconds % length);
                    // Registering the timer with Previewing lets Rebuild and close stop it.
                    Previewing.Hold(animate); animate.Start();
                }
                return image;

                // Drawing errors are logged rather than thrown, so one bad frame does not break
                // the timer.
                void Draw(double local) { try { editor.Previews.FrameSized(bitmap, template, editor.Brand, local); } catch (Exception e) { CrashLog.Write("ai design preview", e); } }
            }
            case AiOption.Image i:
                return new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Source = new BitmapImage(new Uri(i.Path)) { DecodePixelWidth = large ? 960 : 300 } };
            case AiOption.Motion m:
            {
                var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
                var described = MotionClips.Describe(m.Component.Folder);
                // No description, or a frame count of 0, leaves an empty image instead of dividing
                // by zero below.
                if (described is not { Item2: > 0 }) return image;
                var (fps, count, _, _) = described.Value;
                // Started part-way in, so the candidate isn't caught at the animation's hidden or complete first frame.
                void Show(int frame) => image.Source = new BitmapImage(new Uri(MotionClips.FramePath(m.Component.Folder, Math.Clamp(frame, 0, count - 1))))
                    { DecodePixelWidth = large ? 960 : 300 };
                // The still frame is 45% of the way in. For 40 frames that is frame 18, and a
                // single-frame clip shows frame 0.
                Show(Math.Min(count - 1, (int)(count * 0.45)));
                if (large)
                {
                    var started = DateTime.UtcNow;
                    var loop = UiTimers.CreateWeakTimer(ui);
                    loop.Interval = TimeSpan.FromMilliseconds(66);
                    // The frame is elapsed time × fps, taken modulo the count. At 30 fps and 2.5
                    // seconds, 75 mod 40 gives frame 35. The timer ticks every 66 ms.
                    loop.Tick += (_, _) => Show((int)((DateTime.UtcNow - started).TotalSeconds * fps) % count);
                    Previewing.Hold(loop); loop.Start();
                }
                return image;
            }
            default:
                // Option types not listed above show an empty border.
                return new Border();
        }
    }

    private UIElement Actions(AiOption chosen)
    {
        var panel = UI.VStack(12);
        // With no chosen option, there are no actions.
        if (chosen is null) return panel;

        var change = LibraryParts.PlainTextBox("Make the title bigger, warmer colours, add an icon…", 12.5);
        change.Text = model.Change;
        change.TextChanged += (_, _) => model.Change = change.Text;
        // Enter applies the change at once, and Shift+Enter does not add a line. The Change it
        // button also checks Working before applying.
        change.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; model.ApplyChange(editor); } };
        var field = new Border { CornerRadius = new(10), Background = Tokens.Field, Padding = new(12, 8, 12, 8), Child = change };
        var set = UI.SecondaryButton(model.Working ? "Changing…" : "Change it", () => { if (!model.Working) model.ApplyChange(editor); });
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(field);
        Grid.SetColumn(set, 1);
        row.Children.Add(set);
        panel.Children.Add(row);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Picture options get no Save button.
        if (chosen is not AiOption.Image)
        {
            // Read when the panel is built. Saved.Count is in the stage key, so a save is expected
            // to rebuild the panel with the Saved label.
            var saved = model.Saved.Contains(chosen.Id);
            buttons.Children.Add(UI.SecondaryButton(saved ? "Saved" : "Save to My templates",
                () => { if (!saved) model.Save(chosen, editor); }, saved ? "checkmark" : "plus"));
        }
        // Options is cleared under the lock the model uses, since a worker may still be adding to it.
        buttons.Children.Add(UI.SecondaryButton("Make more", () => { lock (model.Options) model.Options.Clear(); model.Selected = null; model.Generate(editor); }));
        // The window closes right after Use. Since keepWorking is false, the Closed handler
        // cancels anything still running.
        var add = UI.AccentButton(model.Editing == null ? "Add to video" : "Use this version", () => { model.Use(chosen, editor); window.Close(); }, 32, "plus");
        buttons.Children.Add(add);
        panel.Children.Add(buttons);
        return panel;
    }
}
