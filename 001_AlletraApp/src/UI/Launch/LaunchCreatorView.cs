/*
 * Builds a four-step form for making a launch film over a LaunchCreatorModel. Its three parts are
 * a scrolling page, a fixed preview pane and a footer of step buttons. Edits write into
 * Model.Brief or other model properties and then call Model.Touch; the model's Changed event
 * arrives in OnModelChanged. That method refreshes two lists of binding actions and rebuilds the
 * current page only when a key of page-shaping values differs from the one the page was built
 * with. The binder b holds the current page's and footer's refresh actions and is cleared on every
 * rebuild, while fixedB holds the header and preview actions registered once in the constructor.
 * While Model.Progress is set, a progress view covers the form and the form stops taking input.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Alletra.App.Editor;
using Alletra.App.Film;
using Alletra.App.Render.Launch;
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI.Text;

namespace Alletra.App.UI.Launch;

using UI = Alletra.App.Theme.UI;
using Path = System.IO.Path;

/// <summary>The step-by-step launch film creator: brand, story, product and style, with a live preview.</summary>
internal sealed class LaunchCreatorView : Grid
{
    /// <summary>
    /// Read and written by every page. The view subscribes to its Changed event in the constructor
    /// and unsubscribes on Unloaded.
    /// </summary>
    public readonly LaunchCreatorModel Model;
    /// <summary>
    /// The page being shown; with no start step it keeps the enum's zero value. Back, Continue and
    /// Ctrl+[ move by one enum value, so page order is enum value order.
    /// </summary>
    public CreatorStep Step { get; private set; }
    /// <summary>
    /// Invoked by the Cancel button, and by Escape when no film is being made.
    /// </summary>
    private readonly Action close;
    /// <summary>
    /// b collects refresh actions for the current page and footer and is cleared in ShowPage before
    /// they are rebuilt, so actions bound to discarded controls stop running. fixedB is filled
    /// once, by Header and PreviewPane, and is never cleared. Both are refreshed on each model
    /// change that isn't swallowed by the progress overlay.
    /// </summary>
    private readonly Binder b = new(), fixedB = new();

    /// <summary>
    /// pageHost holds the scrolling page stack built by ShowPage; stepBarHost holds the step pills,
    /// replaced whole on every PaintStepBar.
    /// </summary>
    private readonly Border pageHost = new(), stepBarHost = new();
    private readonly Grid footer = new();
    private readonly Border heading = new();
    /// <summary>
    /// Plays track previews for the music rows. Its Playing id drives the play and pause glyphs,
    /// and it is disposed when the view unloads.
    /// </summary>
    private readonly Listener listener = new();
    /// <summary>
    /// forward picks the slide direction of the next page entrance. showNotes and showAdvanced are
    /// view-only toggles kept outside the brief; both sit in the page key, so flipping either one
    /// rebuilds the page.
    /// </summary>
    private bool forward = true, showNotes, showAdvanced;
    private readonly Dictionary<string, int> versions = [];
    private readonly Grid formGrid = new();
    /// <summary>
    /// Non-null exactly while the progress overlay is in the tree; OnModelChanged uses it to add
    /// the overlay once and remove it once.
    /// </summary>
    private FrameworkElement? progressView;
    /// <summary>
    /// The page key the current page was built for: written in ShowPage, compared in
    /// OnModelChanged.
    /// </summary>
    private string shownKey = "";
    /// <summary>
    /// The website box from the most recent Brand page build, kept so its replacement can tell
    /// whether the user was typing in it.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.TextBox? siteBox;

    /// <summary>
    /// Prefix on the text a dragged screenshot tile carries, so a tile's drop handler can tell a
    /// reorder from any other dropped text.
    /// </summary>
    private const string ShotPrefix = "alletra-shot:";

    /// <summary>
    /// Lays out the form, subscribes to the model and shows the first page. ShowPage records the
    /// page key, so the OnModelChanged call that follows finds no key change and does not rebuild.
    /// That call still refreshes fixedB, which paints the header mark and the preview, and it adds
    /// the progress overlay if a film is already being made.
    /// </summary>
    public LaunchCreatorView(LaunchCreatorModel model, Action close, CreatorStep? start = null)
    {
        Model = model;
        this.close = close;
        if (start is { } s) Step = s;
        Background = Tokens.Window;
        MinWidth = 980; MinHeight = 740;

        // Form rows, top to bottom: header, one-pixel divider, page-and-preview body taking the
        // rest, one-pixel divider, 64-pixel footer. Place puts the later pieces into these rows by
        // index.
        formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        formGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        formGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        formGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        formGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });
        formGrid.Children.Add(Header());
        Place(Kit.Divider(), 1);

        Grid body = new();
        // Body columns: the scrolling page takes the remaining width, then a one-pixel rule, then
        // a fixed 340-pixel preview. Horizontal scrolling is off, so pages lay out to the column's
        // width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        body.Children.Add(new ScrollViewer { Content = pageHost, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled });
        Border divider = new() { Background = Tokens.Hairline };
        Grid.SetColumn(divider, 1);
        body.Children.Add(divider);
        FrameworkElement preview = PreviewPane();
        Grid.SetColumn(preview, 2);
        body.Children.Add(preview);
        Place(body, 2);
        Place(Kit.Divider(), 3);
        BuildFooter();
        Place(footer, 4);
        Children.Add(formGrid);

        model.Changed += OnModelChanged;
        // Unhooks from the model and releases the listener when the view leaves the tree, so later
        // model changes no longer reach controls that are gone.
        Unloaded += (_, _) => { model.Changed -= OnModelChanged; listener.Dispose(); };
        // The listener's change is posted onto this view's dispatcher queue rather than run in
        // place; the null check skips it when the view has no queue.
        listener.Changed += () => DispatcherQueue?.TryEnqueue(b.Refresh);
        ShowPage(animate: false);
        OnModelChanged();
        KeyDown += OnKey;
    }

    /// <summary>
    /// Sets the grid row and adds to formGrid; the cast means only FrameworkElements can be placed
    /// here.
    /// </summary>
    private void Place(UIElement e, int row)
    {
        Grid.SetRow((FrameworkElement)e, row);
        formGrid.Children.Add(e);
    }

    /// <summary>
    /// Diagnostic one-line summary of view, form, page and footer sizes, the form's opacity, and
    /// the overlay and load state. When pageHost has no FrameworkElement child, the page size
    /// prints empty, because a null value formats as nothing in an interpolated string.
    /// </summary>
    public string Probe() =>
        $"view {ActualWidth:0}x{ActualHeight:0} form {formGrid.ActualWidth:0}x{formGrid.ActualHeight:0} opacity {formGrid.Opacity} page {(pageHost.Child as FrameworkElement)?.ActualWidth:0}x{(pageHost.Child as FrameworkElement)?.ActualHeight:0} footer {footer.ActualHeight:0} progress {progressView != null} loaded {IsLoaded}";

    // ── chrome ──

    private void OnModelChanged()
    {
        // A view with no dispatcher queue skips all of this, both overlay handling and refresh.
        if (DispatcherQueue == null) return;
        // While a film is being made, the overlay is added once and fades in over 0.15 s as the
        // form fades out over 0.2 s and stops taking hits. Every further change during that time
        // returns here without refreshing the form's bindings.
        if (Model.Progress != null)
        {
            if (progressView == null)
            {
                progressView = new FilmProgressView(Model);
                Children.Add(progressView);
                progressView.Opacity = 0;
                Motion.Fade(progressView, 1, 0.15);
                Motion.Fade(formGrid, 0, 0.2);
                formGrid.IsHitTestVisible = false;
            }
            return;
        }
        // The film finished or was dropped: take the overlay out and bring the form back before
        // refreshing it below.
        if (progressView != null)
        {
            Children.Remove(progressView);
            progressView = null;
            formGrid.IsHitTestVisible = true;
            Motion.Fade(formGrid, 1, 0.2);
        }
        // Bindings refresh on every change; the page itself is rebuilt below only when its key
        // moves.
        b.Refresh();
        fixedB.Refresh();
        // Rebuilds the page only when something in this key changes, because those values decide
        // which controls the page holds. Other edits just refresh the bindings, so a text box
        // being typed in is never replaced; the website box, whose emptiness is in the key, hands
        // its caret on to the new one (see BrandPage). This string must match the one built in
        // ShowPage term for term, or the page will rebuild either on every change or never.
        string key = $"{Step}|{Model.FeatureCount}|{Model.Phase}|{Model.Brief.Screenshots.Count}|{Model.Brief.IsTextOnly}|{Model.Site != null}|{Model.Brief.Website.Trim().Length > 0}|{Model.Brief.Voice != null}{Model.Brief.Voiceover != null}|{showNotes}|{showAdvanced}|{Model.Brief.Tone}|{Model.Brief.BrandId ?? ""}|{LaunchStudio.AiReady}|{Model.Brief.FreshLook}";
        // For example, typing a product name leaves the key as it was and only refreshes bound
        // values, while adding a screenshot changes the screenshot count and rebuilds the page.
        if (key != shownKey) ShowPage(animate: true);
    }

    /// <summary>What stops the film from being made right now, if anything.</summary>
    private string Blocker()
    {
        // Returns the first reason the film can't be made, or an empty string when nothing blocks
        // it. A brief with a blank product name and a blank website fails the first check even if
        // screens exist; one with a name but no screens, not set to text only, fails the second.
        // Whitespace-only text counts as blank because both fields are trimmed. The footer shows
        // this text and gates Create on its length.
        LaunchBrief br = Model.Brief;
        if (br.Product.Trim().Length == 0 && br.Website.Trim().Length == 0) return "Add your website or product name";
        if (!br.IsTextOnly && br.Screenshots.Count == 0) return "Add product screens, or choose Text only";
        return "";
    }

    /// <summary>
    /// Moves to a step and repaints. Going to the current step does nothing. forward is true when
    /// the target's enum value is higher, so the new page slides in from the right; going back it
    /// slides in from the left.
    /// </summary>
    public void Go(CreatorStep s)
    {
        if (s == Step) return;
        forward = (int)s > (int)Step;
        Step = s;
        ShowPage(animate: true);
        PaintFooter();
    }

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // True while Control is down, read from the keyboard state of the current thread rather
        // than from the event arguments.
        bool shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Escape closes the creator except while a film is being made, when the key is left
        // unhandled.
        if (e.Key == VirtualKey.Escape && Model.Progress == null) { e.Handled = true; close(); }
        else if (shift && (int)e.Key == 219 && Step != CreatorStep.Brand) // Ctrl+[
        { e.Handled = true; Go(Step - 1); }
    }

    // ── Header ──

    private FrameworkElement Header()
    {
        // A 36-pixel rounded tile; its background is set later through fixedB so it follows the
        // accent.
        Border mark = new()
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(10),
            Child = UI.Icon("sparkles.tv", 16, Tokens.White),
        };
        StackPanel copy = UI.VStack(1,
            UI.Text("New Launch Film", 15, UI.Semibold),
            UI.Text("Script, scenes and motion — made from your brand", 11.5, default, Tokens.SecondaryText));
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid row = new() { ColumnSpacing = 14, Padding = new Thickness(28, 16, 24, 16) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(mark);
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        stepBarHost.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(stepBarHost, 2);
        row.Children.Add(stepBarHost);
        // Registered on fixedB because the header is built once and never rebuilt with the pages.
        // The gradient runs top to bottom from the accent to the same colour at alpha 178 of 255,
        // about 70 percent opacity.
        fixedB.Add(() =>
        {
            mark.Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0),
                EndPoint = new Windows.Foundation.Point(0.5, 1),
                GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = Kit.Colour(Model.Accent), Offset = 0 }, new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(178, Kit.Colour(Model.Accent).R, Kit.Colour(Model.Accent).G, Kit.Colour(Model.Accent).B), Offset = 1 } },
            };
        });
        row.Margin = new Thickness(0, 28, 0, 0);
        return row;
    }

    /// <summary>Brand → Story → Product → Style as pills you can jump between: what's left at a
    /// glance, and backwards costs nothing.</summary>
    private void PaintStepBar()
    {
        // Rebuilt whole on each call. Steps are laid out in enum order; every step after the first
        // gets a short connector before it, tinted when that step's value is at or below the
        // current one. With the current step at index 2, steps 0 and 1 show checkmarks, step 2
        // shows its number 3 in white on the accent, step 3 shows a grey 4, and the connectors
        // before steps 1 and 2 are tinted.
        StackPanel bar = UI.HStack(4);
        foreach (CreatorStep s in Enum.GetValues<CreatorStep>())
        {
            if (s != 0) bar.Children.Add(new Border { Width = 18, Height = 2, CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Center, Background = (int)s <= (int)Step ? Kit.Brush(Model.Accent, 0.6) : Tokens.Hairline });
            int n = (int)s + 1;
            bool done = s < Step, current = s == Step;
            UIElement mark = done ? UI.Icon("checkmark", 9, Tokens.White)
                : UI.Text(n.ToString(), 10.5, UI.Bold, current ? Tokens.White : Tokens.SecondaryText);
            if (mark is FrameworkElement fe) { fe.HorizontalAlignment = HorizontalAlignment.Center; fe.VerticalAlignment = VerticalAlignment.Center; }
            Border circle = new() { Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = done || current ? Kit.Fill(Model.Accent) : Tokens.Field, Child = mark };
            TextBlock word = UI.Text(CreatorSteps.Title(s), 12, current ? UI.Semibold : UI.Medium, current ? Tokens.Primary : Tokens.SecondaryText);
            Border pill = new() { Height = 30, CornerRadius = new CornerRadius(15), Padding = new Thickness(8, 0, 10, 0), Background = current ? Kit.Brush(Model.Accent, 0.10) : Tokens.Clear, Child = UI.HStack(6, circle, word) };
            ((StackPanel)pill.Child).VerticalAlignment = VerticalAlignment.Center;
            // Any pill, earlier or later, jumps straight to its step through Go; no step is
            // checked before moving forward.
            Kit.Tappable(pill, () => Go(s));
            ToolTipService.SetToolTip(pill, CreatorSteps.Title(s));
            bar.Children.Add(pill);
        }
        stepBarHost.Child = bar;
    }

    // ── Footer ──

    private void BuildFooter()
    {
        footer.Padding = new Thickness(24, 0, 24, 0);
        footer.ColumnSpacing = 10;
        PaintFooter();
    }

    private void PaintFooter()
    {
        // Clears and rebuilds the footer for the current step: Cancel on the left, a flexible gap,
        // then the action group on the right.
        footer.Children.Clear();
        footer.ColumnDefinitions.Clear();
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Cancel calls close directly on every step.
        Border cancel = LargeButton("Cancel", close);
        footer.Children.Add(cancel);

        StackPanel actions = UI.HStack(10);
        actions.VerticalAlignment = VerticalAlignment.Center;

        // Blocker line shown only on Style. Its second child is the text label that repaint fills
        // in, and repaint hides the whole row when there is no blocker.
        StackPanel reason = UI.HStack(6, UI.Icon("exclamationmark.circle", 12, Tokens.SecondaryText), UI.Text("", 11.5, default, Tokens.SecondaryText));
        reason.VerticalAlignment = VerticalAlignment.Center;
        if (Step == CreatorStep.Style) actions.Children.Add(reason);

        // There is no Back on the first step; Back moves one enum value down.
        if (Step != CreatorStep.Brand) actions.Children.Add(LargeButton("Back", () => Go(Step - 1)));

        Border primary;
        // Style ends the form with Create Video. It is painted by repaint on every refresh of b,
        // so it follows Blocker and the drafting state as the brief changes.
        if (Step == CreatorStep.Style)
        {
            TextBlock label = UI.Text("Create Video", 13.5, UI.Semibold, Tokens.White);
            Microsoft.UI.Xaml.Controls.ProgressRing ring = new() { Width = 14, Height = 14, IsActive = true, Visibility = Visibility.Collapsed };
            VectorIcon wand = UI.Icon("wand.and.stars", 12, Tokens.White);
            void repaint()
            {
                // Disabled is a real softer state, not lowered contrast.
                string blocker = Blocker();
                // The soft look applies only when something blocks and no drafting is running.
                // While drafting, the button keeps the accent fill and shows the spinner and the
                // drafting label instead of the wand.
                bool needsText = blocker.Length > 0 && !Model.Drafting;
                primary.Background = needsText ? Tokens.PrimaryAt(0.08) : Kit.Fill(Model.Accent);
                primary.Opacity = 1;
                label.Foreground = wand.Foreground = needsText ? Tokens.TertiaryText : Tokens.White;
                label.Text = Model.Drafting ? "Writing your on-screen text…" : "Create Video";
                ring.Visibility = Model.Drafting ? Visibility.Visible : Visibility.Collapsed;
                wand.Visibility = Model.Drafting ? Visibility.Collapsed : Visibility.Visible;
                ((TextBlock)reason.Children[1]).Text = blocker;
                reason.Visibility = blocker.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            primary = new Border
            {
                Height = 36, CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 0, 20, 0),
                Child = UI.HStack(8, wand, ring, label),
            };
            // The tap repeats the same test, so a softened or drafting button does nothing when
            // pressed.
            Kit.Tappable(primary, () => { if (Blocker().Length == 0 && !Model.Drafting) Model.Create(); });
            ((StackPanel)primary.Child).VerticalAlignment = VerticalAlignment.Center;
            b.Add(repaint);
        }
        else if (StoryChoiceLeads)
        {
            primary = LargeButton("Continue", () => Go(Step + 1));
        }
        else
        {
            primary = new Border
            {
                Height = 36, CornerRadius = new CornerRadius(10), Padding = new Thickness(20, 0, 20, 0),
                Child = UI.HStack(6,
                    UI.Text("Continue", 13.5, UI.Semibold, Tokens.White),
                    UI.Icon("arrow.right", 11, Tokens.White)),
            };
            Kit.Tappable(primary, () => Go(Step + 1));
            ((StackPanel)primary.Child).VerticalAlignment = VerticalAlignment.Center;
            // Bound so the fill follows accent changes without rebuilding the footer.
            b.Add(() => primary.Background = Kit.Fill(Model.Accent));
        }
        actions.Children.Add(primary);
        Grid.SetColumn(actions, 2);
        footer.Children.Add(actions);
        // The step bar is repainted with the footer, so both follow the current step.
        PaintStepBar();
        // Applies the actions just added to b, so the new footer shows real values at once.
        b.Refresh();
    }

    private bool StoryChoiceLeads => Step == CreatorStep.Brand && LaunchStudio.AiReady && !Model.Phase.HasValue
        && Model.Brief.Website.Trim().Length > 0;

    /// <summary>
    /// Grey pill button used for Cancel, Back and the quieter Continue. Its background is 0.08 at
    /// rest and 0.13 under the pointer.
    /// </summary>
    private static Border LargeButton(string title, Action tap, bool accent = false)
    {
        TextBlock label = UI.Text(title, 13.5, UI.Medium, Tokens.Primary);
        Border b = new()
        {
            Height = 36, CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 0, 18, 0),
            Background = Tokens.PrimaryAt(0.08), Child = label, VerticalAlignment = VerticalAlignment.Center,
        };
        label.VerticalAlignment = VerticalAlignment.Center;
        Motion.Hover(b, () => b.Background = Tokens.PrimaryAt(0.13), () => b.Background = Tokens.PrimaryAt(0.08));
        return Kit.Tappable(b, tap);
    }

    // ── Pages ──

    private void ShowPage(bool animate)
    {
        // The key is recorded first; the page it describes is then built below from the same model
        // state.
        shownKey = $"{Step}|{Model.FeatureCount}|{Model.Phase}|{Model.Brief.Screenshots.Count}|{Model.Brief.IsTextOnly}|{Model.Site != null}|{Model.Brief.Website.Trim().Length > 0}|{Model.Brief.Voice != null}{Model.Brief.Voiceover != null}|{showNotes}|{showAdvanced}|{Model.Brief.Tone}|{Model.Brief.BrandId ?? ""}|{LaunchStudio.AiReady}|{Model.Brief.FreshLook}";
        // Drops the old page's and footer's refresh actions before any new ones are added. Without
        // this, actions bound to discarded controls would keep running, and more would pile up on
        // every rebuild.
        b.Clear();
        // Rebuilds the footer so its buttons match the new step, re-adding its bindings to the
        // freshly cleared b.
        PaintFooterKeepingBinder();
        StackPanel page = UI.VStack(6,
            UI.Text(CreatorSteps.Heading(Step), 22, UI.Bold),
            Kit.Wrap(UI.Text(CreatorSteps.Subtitle(Step), 12.5, default, Tokens.SecondaryText)));
        UIElement content;
        try
        {
            // The default arm makes Style the page for any step value not named above.
            content = Step switch
            {
                CreatorStep.Brand => BrandPage(),
                CreatorStep.Story => StoryPage(),
                CreatorStep.Product => ProductPage(),
                _ => StylePage(),
            };
        }
        catch (Exception ex)
        {
            // A step that throws while being built is logged with the step name and replaced by a
            // short message, so the header, footer and preview stay usable.
            CrashLog.Write("building a Launch Film step", ex, Step.ToString());
            content = Kit.Wrap(UI.Text("Couldn't show this step: " + ex.Message, 12, default, Tokens.SecondaryText));
        }
        StackPanel stack = UI.VStack(22, page, content);
        stack.Padding = new Thickness(32, 26, 32, 32);
        stack.MaxWidth = 760; stack.HorizontalAlignment = HorizontalAlignment.Stretch;
        pageHost.Child = stack;
        // The page slides in 28 pixels from the right when moving forward and from the left when
        // going back, fading from 0 to 1 over 0.25 s.
        if (animate)
        {
            stack.Opacity = 0;
            Motion.Enter(stack, new System.Numerics.Vector3(forward ? 28 : -28, 0, 0), 0.42, 0.88);
            Motion.Fade(stack, 1, 0.25);
        }
        // Fills in the values of every control just bound on the new page and footer.
        b.Refresh();
    }

    /// <summary>
    /// Used by ShowPage; the footer's actions land in b, which ShowPage has just cleared.
    /// </summary>
    private void PaintFooterKeepingBinder() => PaintFooter();

    private LaunchBrief Brief() => Model.Brief;

    /// <summary>
    /// Makes a StoryInput wired to b and the accent. With a key, it also gets a check that reports
    /// whether Model.Pending contains that key; without one it gets null.
    /// </summary>
    private StoryInput Input(string title, string? hint, string prompt, Func<string> get, Action<string> set, int lines = 1, bool large = false, string? key = null) =>
        new(b, title, hint, prompt, get, set, () => Model.Accent, lines, large,
            key == null ? null : () => Model.Pending.Contains(key));

    private FrameworkElement PlainInput(string prompt, Func<string> get, Action<string> set, int lines = 1, Action? submit = null)
    {
        Microsoft.UI.Xaml.Controls.TextBox box = Alletra.App.UI.Editor.LibraryParts.PlainTextBox(prompt);
        // Return inserts new lines only in multi-line boxes. Single-line boxes instead pass Enter
        // to submit when one is given.
        box.AcceptsReturn = lines > 1;
        box.TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap;
        box.Text = get();
        // Holds the text last written by code. A TextChanged caused by that write is ignored, so
        // it is never echoed back to the model; code writes only while the box is unfocused, so
        // typing that brings the same text back still counts.
        string pushed = box.Text;
        box.TextChanged += (_, _) =>
        {
            if (box.Text == pushed && box.FocusState == FocusState.Unfocused) return;
            // Writes only real differences, so a change event carrying the model's own text sets
            // nothing.
            if (box.Text != get()) set(box.Text);
        };
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter && submit != null && lines == 1) { e.Handled = true; submit(); } };
        // Copies the model value into the box only while the box has no focus, so a refresh never
        // overwrites text being typed.
        b.Add(() =>
        {
            if (box.FocusState == FocusState.Unfocused && box.Text != get()) { pushed = get(); box.Text = pushed; }
        });
        return new Border { CornerRadius = new CornerRadius(9), Background = Tokens.Field, Padding = new Thickness(12, 10, 12, 10), Child = box };
    }

    // ── 1. Brand ──

    private UIElement BrandPage()
    {
        // Brand page: saved brands, the website field with its Read Site button, the read brand
        // card, the story choice and the assistant card, in that order, each shown only when its
        // condition holds.
        StackPanel stack = UI.VStack(18);
        UIElement? saved = SavedBrandRow();
        if (saved != null) stack.Children.Add(saved);
        Microsoft.UI.Xaml.Controls.TextBox box = Alletra.App.UI.Editor.LibraryParts.PlainTextBox("yourcompany.com", 14);
        box.Text = Model.Brief.Website;
        // The first character typed, or the box cleared, rebuilds the page while the old box has
        // focus; the new box takes the focus and the caret at the end, so typing carries on.
        if (siteBox != null && siteBox.FocusState != FocusState.Unfocused)
            box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectionStart = box.Text.Length; };
        // Replaced only after the focus test above, so that test reads the box being thrown away.
        siteBox = box;
        // Same echo guard as PlainInput: a TextChanged caused by code writing this value while the
        // box is unfocused is not sent back to the model.
        string pushed = box.Text;
        box.TextChanged += (_, _) =>
        {
            if (box.Text == pushed && box.FocusState == FocusState.Unfocused) return;
            if (Model.Brief.Website != box.Text)
            {
                Model.Brief.Website = box.Text;
                Model.Touch();
            }
        };
        // Enter in the box starts Model.Fetch directly.
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; Model.Fetch(); } };
        Grid fieldRow = new() { Height = 44, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(11), Background = Tokens.Field, ColumnSpacing = 8 };
        fieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fieldRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        VectorIcon globe = UI.Icon("globe", 14, Tokens.SecondaryText);
        globe.VerticalAlignment = VerticalAlignment.Center;
        fieldRow.Children.Add(globe);
        Grid.SetColumn(box, 1);
        fieldRow.Children.Add(box);
        TextBlock readLabel = UI.Text("Read Site", 13, UI.Medium);
        Microsoft.UI.Xaml.Controls.ProgressRing readRing = new() { Width = 16, Height = 16, IsActive = true, Visibility = Visibility.Collapsed };
        Border action = new()
        {
            Width = 96, Height = 44, CornerRadius = new CornerRadius(11), Background = Tokens.Field,
            Child = new Grid { Children = { readLabel, readRing } },
        };
        readLabel.HorizontalAlignment = HorizontalAlignment.Center;
        readLabel.VerticalAlignment = VerticalAlignment.Center;
        // The button does nothing while the website is blank or only whitespace.
        Kit.Tappable(action, () => { if (Model.Brief.Website.Trim().Length > 0) Model.Fetch(); });
        // Refreshed on every change: the label reads Read Again once a site has been read, the
        // spinner replaces it while fetching, and the label greys out when there is no address.
        b.Add(() =>
        {
            bool any = Model.Brief.Website.Trim().Length > 0;
            // Label swaps for the spinner in place, so the button keeps its width.
            readLabel.Text = Model.Site == null ? "Read Site" : "Read Again";
            readLabel.Visibility = Model.Fetching ? Visibility.Collapsed : Visibility.Visible;
            readRing.Visibility = Model.Fetching ? Visibility.Visible : Visibility.Collapsed;
            readLabel.Foreground = any ? Tokens.Primary : Tokens.TertiaryText;
            // The model value goes into the box only while it is unfocused, and pushed is updated
            // first so the echo guard ignores the TextChanged that follows.
            if (box.FocusState == FocusState.Unfocused && box.Text != Model.Brief.Website)
            {
                pushed = Model.Brief.Website;
                box.Text = pushed;
            }
        });
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(fieldRow);
        Grid.SetColumn(action, 1);
        row.Children.Add(action);
        stack.Children.Add(row);

        if (Model.Site is { } site) stack.Children.Add(BrandCard(site));
        // The story choice and the skip link below are exclusive: one needs a website, the other
        // needs none. Website emptiness is in the page key, so typing the first character or
        // clearing the box swaps them.
        if (Model.Brief.Website.Trim().Length > 0) stack.Children.Add(WriteStoryChoice());
        stack.Children.Add(AssistantCard());
        if (Model.Brief.Website.Trim().Length == 0)
        {
            TextBlock never = UI.Text("No website yet? Skip this — describe it yourself in the next step →", 12, default, Tokens.SecondaryText);
            Kit.Tappable(never, () => Go(CreatorStep.Story));
            stack.Children.Add(never);
        }
        return stack;
    }

    /// <summary>Saved brands, picked up without re-reading the site.</summary>
    private UIElement? SavedBrandRow()
    {
        // Returns null when no brands are saved, and BrandPage then leaves the row out.
        if (Alletra.App.Editor.Brands.All.Count == 0) return null;
        StackPanel strip = UI.HStack(10);
        foreach (BrandProfile brand in Alletra.App.Editor.Brands.All)
        {
            // A chip is selected when its id matches the brief's BrandId. Tapping a selected chip
            // passes null to UseBrand; tapping another chip passes that brand.
            bool selected = Model.Brief.BrandId == brand.Id;
            var cover = new Alletra.App.UI.BrandViews.BrandCover(brand, Alletra.App.UI.BrandViews.BrandCover.Look.Thumb) { Width = 46, Height = 32, CornerRadius = new CornerRadius(6) };
            StackPanel chip = UI.HStack(8, cover, UI.Text(brand.Name, 12.5, UI.Semibold));
            if (selected) chip.Children.Add(UI.Icon("checkmark.circle.fill", 14, Kit.Brush(Model.Accent, 1)));
            ((FrameworkElement)chip.Children[0]).VerticalAlignment = VerticalAlignment.Center;
            Border card = new()
            {
                Height = 44, CornerRadius = new CornerRadius(11), Padding = new Thickness(6, 0, 12, 0),
                Background = selected ? Kit.Brush(Model.Accent, 0.14) : Tokens.Field,
                BorderBrush = selected ? Kit.Brush(Model.Accent, 0.6) : Tokens.Clear, BorderThickness = new Thickness(1),
                Child = chip,
            };
            chip.VerticalAlignment = VerticalAlignment.Center;
            Kit.Tappable(card, () => Model.UseBrand(selected ? null : brand));
            strip.Children.Add(card);
        }
        // Chips scroll sideways with the bar hidden and vertical scrolling off.
        return UI.VStack(8,
            UI.Text("Make it in your brand", 12, UI.Semibold, Tokens.SecondaryText),
            new ScrollViewer { Content = strip, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled });
    }

    private UIElement BrandCard(SiteRead site)
    {
        // Real logo when the site exposed one; otherwise a letter tile in the brand colour.
        FrameworkElement logo;
        // Bitmap returns null for bytes that fail to decode, which also falls through to the
        // letter tile.
        if (site.Logo is { } data && Bitmap(data) is { } image)
        {
            logo = new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(12), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White), Padding = new Thickness(6), Child = new Image { Source = image, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform } };
        }
        else
        {
            // First letter of the brand name, upper-cased, or a question mark for an empty name.
            TextBlock initial = UI.Text(site.Brand.Name.Length > 0 ? site.Brand.Name[..1].ToUpperInvariant() : "?", 20, Microsoft.UI.Text.FontWeights.Black, Tokens.White);
            initial.HorizontalAlignment = HorizontalAlignment.Center;
            initial.VerticalAlignment = VerticalAlignment.Center;
            logo = new Border { Width = 52, Height = 52, CornerRadius = new CornerRadius(12), Child = initial };
            // Only the letter tile is bound, so its colour follows the accent; the logo tile keeps
            // its white backing.
            b.Add(() => ((Border)logo).Background = Kit.Fill(Model.Accent));
        }
        TextBlock name = UI.Text(site.Brand.Name.Length == 0 ? "Your brand" : site.Brand.Name, 14, UI.Semibold);
        TextBlock about = UI.Text(site.Brand.Description.Length == 0 ? "No description found" : site.Brand.Description, 11.5, default, Tokens.SecondaryText);
        about.MaxLines = 2; about.TextWrapping = TextWrapping.Wrap; about.TextTrimming = TextTrimming.CharacterEllipsis;
        // The colour well edits Model.Accent directly and touches the model; the header, preview
        // and other accent bindings pick the new colour up on refresh.
        Alletra.App.UI.Editor.ColorWell well = new(b, () => Model.Accent, hex => { Model.Accent = hex; Model.Touch(); });
        StackPanel chrome = UI.VStack(4, well, UI.Text("Brand colour", 10, default, Tokens.SecondaryText));
        chrome.HorizontalAlignment = HorizontalAlignment.Center;
        Grid row = new() { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(logo);
        StackPanel copy = UI.VStack(3, name, about);
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        chrome.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chrome, 2);
        row.Children.Add(chrome);
        Border card = Kit.Card(row, 14);
        // Slides down 8 pixels into place as it appears.
        Motion.Enter(card, new System.Numerics.Vector3(0, -8, 0), 0.4, 0.88);
        return card;
    }

    /// <summary>
    /// Decodes image bytes for display at 160 pixels wide, or returns null on any failure so
    /// callers fall back to their text version.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage? Bitmap(byte[] data)
    {
        try
        {
            Windows.Storage.Streams.InMemoryRandomAccessStream stream = new();
            // Waits for the write synchronously on the calling thread.
            stream.WriteAsync(data.AsBuffer()).AsTask().GetAwaiter().GetResult();
            // The write leaves the position at the end; rewinding lets SetSource read the image
            // from the start.
            stream.Seek(0);
            var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage { DecodePixelWidth = 160 };
            image.SetSource(stream);
            return image;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The story choice on Brand: AI writes it from the site, or the user writes it.</summary>
    private UIElement WriteStoryChoice()
    {
        LaunchCreatorModel.DraftPhase? phase = Model.Phase;
        StackPanel panel = UI.VStack(10);
        // Taken when the draft is finished or the model is working. Tapping the row opens Story in
        // both cases; a finished draft shows the seal and "Your story is written", anything else
        // shows the spinner.
        if (phase == LaunchCreatorModel.DraftPhase.Done || Model.Working)
        {
            // A finished draft reads as settled; one still being written shows a spinner.
            bool working = phase != LaunchCreatorModel.DraftPhase.Done;
            FrameworkElement mark = working
                ? new Microsoft.UI.Xaml.Controls.ProgressRing { Width = 16, Height = 16, IsActive = true }
                : UI.Icon("checkmark.seal.fill", 18, Kit.Brush(Model.Accent, 1));
            StackPanel copy = UI.VStack(1,
                UI.Text(phase == LaunchCreatorModel.DraftPhase.Done ? "Your story is written" : $"Writing your story from {Model.SiteName}…", 13, UI.Semibold),
                UI.Text(phase == LaunchCreatorModel.DraftPhase.Done ? $"From {Model.SiteName}. Read it through on the next step." : "Watch it on the next step.", 11.5, default, Tokens.SecondaryText));
            TextBlock viewLabel = UI.Text("View Story", 12, UI.Semibold, Kit.Ink(Model.Accent));
            Grid row = new() { ColumnSpacing = 12, Height = 58 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(mark);
            copy.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);
            StackPanel view = UI.HStack(6, viewLabel, UI.Icon("arrow.right", 11, Kit.Brush(Model.Accent, 1)));
            view.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(view, 2);
            row.Children.Add(view);
            mark.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(Kit.Tappable(Kit.Outline(row, Model.Accent, 12, 0.08, 0.25, new Thickness(16, 0, 16, 0)), () => Go(CreatorStep.Story)));
            return panel;
        }

        // Read at build time. AiReady is in the page key, so this card is rebuilt when it changes.
        bool ai = LaunchStudio.AiReady;
        StackPanel label = UI.VStack(2,
            UI.Text($"Write my story from {Model.SiteName}", 14, UI.Semibold, Tokens.White),
            // The one place text is allowed to be sentence-wide: it wraps onto two lines.
            Kit.Wrap(UI.Text("Alletra reads your site and drafts every line. You check it on the next step.", 11.5, default, Tokens.WhiteAt(0.85))));
        Grid cta = new() { ColumnSpacing = 12, Height = 62 };
        cta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cta.Children.Add(UI.Icon("sparkles", 17, Tokens.White));
        Grid.SetColumn(label, 1);
        cta.Children.Add(label);
        VectorIcon arrow = UI.Icon("arrow.right", 13, Tokens.White);
        Grid.SetColumn(arrow, 2);
        cta.Children.Add(arrow);
        foreach (FrameworkElement piece in cta.Children.OfType<FrameworkElement>()) piece.VerticalAlignment = VerticalAlignment.Center;
        // Without AI the card is drawn at half opacity and its tap does nothing.
        Border card = new()
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 0, 18, 0), Child = cta,
            Opacity = ai ? 1 : 0.5,
        };
        // Diagonal gradient from the accent fill colour to Tokens.Over of black and that colour at
        // 0.14, bound so it follows the accent.
        b.Add(() => card.Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = Kit.FillColour(Model.Accent), Offset = 0 }, new Microsoft.UI.Xaml.Media.GradientStop { Color = Tokens.Over(Microsoft.UI.Colors.Black, Kit.FillColour(Model.Accent), 0.14), Offset = 1 } },
        });
        Kit.Tappable(card, () =>
        {
            if (!ai) return;
            // Starts drafting from the site and opens the Story step.
            Model.DraftFromWebsite();
            Go(CreatorStep.Story);
        });
        panel.Children.Add(card);
        // Two columns: the connect hint sits in the flexible first column only when AI is missing;
        // the write-it-myself link always sits in the second.
        var choice = new Microsoft.UI.Xaml.Controls.Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } } };
        if (!ai) choice.Children.Add(UI.Text("Connect Claude in Integrations to have Alletra write it.", 11, default, Tokens.SecondaryText));
        TextBlock write = UI.Text("I'll write it myself →", 12, UI.Medium, Tokens.SecondaryText);
        Kit.Tappable(write, () => Go(CreatorStep.Story));
        Grid.SetColumn(write, 1);
        choice.Children.Add(write);
        panel.Children.Add(choice);
        return panel;
    }

    private UIElement AssistantCard()
    {
        // The text depends on AiReady; the link opens integrations whether or not AI is connected.
        bool ai = LaunchStudio.AiReady;
        Border mark = Kit.Circle(UI.Icon("text.badge.star", 15, Kit.Brush(Model.Accent, 1)), 30, Kit.Brush(Model.Accent, 0.14));
        ((FrameworkElement)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)mark.Child).VerticalAlignment = VerticalAlignment.Center;
        StackPanel header = UI.HStack(10, mark, UI.VStack(1,
            UI.Text("Writing assistant", 13, UI.Semibold),
            Kit.Wrap(UI.Text(ai ? "Claude writes the script and directs the storyboard." : "Optional — connect Claude and AI writes like a creative director.", 11, default, Tokens.SecondaryText))));
        ((FrameworkElement)header.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        TextBlock deep = UI.Text("Manage Claude connections →", 11.5, UI.Medium, Kit.Ink(Model.Accent));
        Kit.Tappable(deep, () => Claude.AiServices.OpenIntegrations());
        Border card = new() { CornerRadius = new CornerRadius(12), BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1), Padding = new Thickness(14) };
        card.Child = UI.VStack(10, header, deep);
        return card;
    }

    // ── 2. Story ──

    private UIElement StoryPage()
    {
        // Story page: an optional draft card, then the opening, features and ending sections. Each
        // Input's key names its field for Model.Pending.
        StackPanel stack = UI.VStack(26);
        // Shown once any draft phase exists; its two actions start drafting again and stop it.
        if (Model.Phase != null) stack.Children.Add(DraftCard.Build(Model, () => Model.DraftFromWebsite(), () => Model.StopDrafting()));
        stack.Children.Add(Kit.Section("The opening", "What people see first. Short and sharp beats complete.",
            Input("Product name", null, "e.g. Alletra", () => Brief().Product, v => { Brief().Product = v; Model.Touch(); }, large: true, key: "product"),
            Input("The problem your users have", "your opening title", "e.g. Making demo videos takes days of editing", () => Brief().Aida.Hook, v => { Brief().Aida.Hook = v; Model.Touch(); }, lines: 2, key: "hook"),
            Input("What it is, in a sentence", "right after the opening", "e.g. A screen recorder that edits the video for you", () => Brief().Aida.OneLiner, v => { Brief().Aida.OneLiner = v; Model.Touch(); }, lines: 2, key: "oneLiner")));

        StackPanel features = UI.VStack(12);
        // One card per counted feature; FeatureCard reads Model.Brief.Aida.Features by the same
        // index.
        for (int i = 0; i < Model.FeatureCount; i++)
            features.Children.Add(FeatureCard(i));
        // Adding is capped at four features and hidden while the model is working.
        if (Model.FeatureCount < 4 && !Model.Working)
        {
            Border add = new()
            {
                Height = 40, CornerRadius = new CornerRadius(12),
                BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1),
                Child = UI.HStack(6, UI.Icon("plus", 12, Kit.Brush(Model.Accent, 1)),
                    UI.Text("Add a feature", 12.5, UI.Medium, Kit.Ink(Model.Accent))),
            };
            ((StackPanel)add.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((StackPanel)add.Child).VerticalAlignment = VerticalAlignment.Center;
            // FeatureCount is in the page key, so the count change rebuilds the page with one more
            // card.
            Kit.Tappable(add, () => { Model.FeatureCount++; Model.Touch(); });
            features.Children.Add(add);
        }
        stack.Children.Add(Kit.Section("Features", "One scene each. A single feature, told well, is a great film.", features));

        Grid cta = new() { ColumnSpacing = 12 };
        cta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Button text and link share one row in two equal columns.
        StoryInput button = Input("Button", null, "e.g. Get started for free", () => Brief().Aida.Cta, v => { Brief().Aida.Cta = v; Model.Touch(); }, key: "cta");
        StoryInput link = Input("Link", null, "yoururl.com", () => Brief().Aida.Url, v => { Brief().Aida.Url = v; Model.Touch(); }, key: "url");
        cta.Children.Add(button);
        Grid.SetColumn(link, 1);
        cta.Children.Add(link);
        stack.Children.Add(Kit.Section("The ending", "How the film lands, and where people go next.",
            Input("End on", "optional", "e.g. No editing skills needed", () => Brief().Aida.Closing, v => { Brief().Aida.Closing = v; Model.Touch(); }, lines: 2, key: "closing"),
            cta));
        return stack;
    }

    /// <summary>
    /// Card for feature i, where the number shown is i + 1. Its inputs use keys such as f1t and f1d
    /// for the second feature's title and description.
    /// </summary>
    private UIElement FeatureCard(int i)
    {
        Border number = Kit.Circle(UI.Text((i + 1).ToString(), 12, UI.Bold, Kit.Ink(Model.Accent)), 24, Kit.Brush(Model.Accent, 0.14));
        ((FrameworkElement)number.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)number.Child).VerticalAlignment = VerticalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Top;
        number.Margin = new Thickness(0, 8, 0, 0);
        StackPanel fields = UI.VStack(8,
            Input(null, null, "Feature name", () => Model.Brief.Aida.Features[i].Title, v => { Model.Brief.Aida.Features[i].Title = v; Model.Touch(); }, large: true, key: $"f{i}t"),
            Input(null, null, "What it does for the people using it", () => Model.Brief.Aida.Features[i].Description, v => { Model.Brief.Aida.Features[i].Description = v; Model.Touch(); }, lines: 2, key: $"f{i}d"));
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(number);
        Grid.SetColumn(fields, 1);
        row.Children.Add(fields);
        // Remove appears only when more than one feature exists and nothing is being written, so
        // the last feature can't be removed from here.
        if (Model.FeatureCount > 1 && !Model.Working)
        {
            Border remove = Kit.Circle(UI.Icon("xmark", 10, Tokens.SecondaryText), 22, Tokens.Field);
            ((FrameworkElement)remove.Child).HorizontalAlignment = HorizontalAlignment.Center;
            ((FrameworkElement)remove.Child).VerticalAlignment = VerticalAlignment.Center;
            remove.VerticalAlignment = VerticalAlignment.Top;
            remove.Margin = new Thickness(0, 9, 0, 0);
            ToolTipService.SetToolTip(remove, "Remove this feature");
            Kit.Tappable(remove, () => Model.RemoveFeature(i));
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
        }
        return new Border { CornerRadius = new CornerRadius(14), Background = Tokens.PrimaryAt(0.025), BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1), Padding = new Thickness(14), Child = row };
    }

    // ── 3. Product ──

    private UIElement ProductPage()
    {
        // Product page: the two film type cards, then either the text-only note or the screens
        // section with add tiles, the grid and notes.
        StackPanel stack = UI.VStack(18);
        Grid type = new() { ColumnSpacing = 10 };
        type.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        type.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FrameworkElement product = FilmTypeCard("product", "Text + product", "macwindow", "Type, then your real UI proving each feature.");
        FrameworkElement words = FilmTypeCard("text", "Text only", "textformat", "Kinetic type on the beat. No screens needed — fastest.");
        type.Children.Add(product);
        Grid.SetColumn(words, 1);
        type.Children.Add(words);
        stack.Children.Add(type);

        if (Model.Brief.IsTextOnly)
            stack.Children.Add(UI.HStack(8, UI.Icon("info.circle", 12, Tokens.SecondaryText),
                Kit.Wrap(UI.Text("Text-only films don't need screens. Continue to pick a look and a track.", 12, default, Tokens.SecondaryText))));
        else
        {
            StackPanel screens = UI.VStack(22, AddScreens(), ScreensGrid(), NotesField());
            stack.Children.Add(screens);
        }
        return stack;
    }

    private FrameworkElement FilmTypeCard(string tag, string title, string symbol, string detail)
    {
        // A brief with no film type counts as product, so the first card starts selected.
        bool selected = (Model.Brief.FilmType ?? "product") == tag;
        Grid head = new();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(UI.Icon(symbol, 20, selected ? Kit.Brush(Model.Accent, 1) : Tokens.SecondaryText));
        VectorIcon check = UI.Icon(selected ? "checkmark.circle.fill" : "circle", 16, selected ? Kit.Brush(Model.Accent, 1) : Tokens.Hairline);
        Grid.SetColumn(check, 1);
        head.Children.Add(check);
        Border card = new()
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14),
            Background = selected ? Kit.Brush(Model.Accent, 0.08) : Tokens.Field,
            BorderBrush = selected ? Kit.Brush(Model.Accent, 1) : Tokens.Clear,
            BorderThickness = new Thickness(1.5),
            Child = UI.VStack(10, head, UI.Text(title, 13.5, UI.Semibold), Kit.Wrap(UI.Text(detail, 11.5, default, Tokens.SecondaryText))),
        };
        return Kit.Tappable(card, () =>
        {
            // Picking a type also asks the model to fix the music choice for that type before the
            // touch.
            Model.Brief.FilmType = tag;
            Model.FixMusicForFilmType();
            Model.Touch();
        });
    }

    private UIElement AddScreens()
    {
        Grid row = new() { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Multi-select picker limited to common image types; whatever it returns goes through
        // AddShots.
        Border drop = DropTile("photo.badge.plus", "Drop screenshots", "or click to choose", async () =>
        {
            var files = await BrandEditors.Pick(this, true, ".png", ".jpg", ".jpeg", ".webp", ".bmp");
            AddShots(files);
        });
        drop.AllowDrop = true;
        // Accepts drags as copies and tints the tile in the accent while a drag is over it;
        // leaving or dropping restores the plain look.
        drop.DragOver += (_, e) => { e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy; drop.BorderBrush = Kit.Brush(Model.Accent, 1); drop.Background = Kit.Brush(Model.Accent, 0.10); };
        drop.DragLeave += (_, _) => { drop.BorderBrush = Tokens.Clear; drop.Background = Tokens.Field; };
        // Dropped items are filtered to the same image extensions before being added.
        drop.Drop += async (_, e) => { drop.BorderBrush = Tokens.Clear; drop.Background = Tokens.Field; AddShots(await BrandEditors.Dropped(e.DataView, ".png", ".jpg", ".jpeg", ".webp", ".bmp")); };
        Border paste = DropTile("doc.on.clipboard", "Paste a screenshot", "from the clipboard (Win+Shift+S)", async () => await PasteScreenshot());
        Grid.SetColumn(paste, 1);
        row.Children.Add(drop); row.Children.Add(paste);
        return row;
    }

    /// <summary>
    /// Appends new paths in order, skipping any already in the list by exact string, then touches
    /// the model once even when nothing was added.
    /// </summary>
    private void AddShots(IEnumerable<string> files)
    {
        foreach (string f in files) if (!Model.Brief.Screenshots.Contains(f)) Model.Brief.Screenshots.Add(f);
        Model.Touch();
    }

    /// <summary>Screenshot → PNG on disk → brief, exactly like the other editors, so it survives and
    /// renders through the same path. Copy with Win+Shift+S and click.</summary>
    private async Task PasteScreenshot()
    {
        try
        {
            Windows.ApplicationModel.DataTransfer.DataPackageView content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            // No bitmap on the clipboard is reported through Model.Error rather than thrown.
            if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap))
            {
                Model.Error = "There's no screenshot on the clipboard. Press Win+Shift+S, drag over your product, then try again.";
                Model.Touch();
                return;
            }
            var reference = await content.GetBitmapAsync();
            using Windows.Storage.Streams.IRandomAccessStreamWithContentType stream = await reference.OpenReadAsync();
            // Pasted images go to an AlletraShots folder under the temp path, named by the local
            // time to the second.
            string dir = Path.Combine(Path.GetTempPath(), "AlletraShots");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png");
            // The buffer is sized from the stream's reported length and filled in one read.
            byte[] bytes = new byte[stream.Size];
            await stream.ReadAsync(bytes.AsBuffer(), (uint)stream.Size, Windows.Storage.Streams.InputStreamOptions.None);
            await File.WriteAllBytesAsync(path, bytes);
            AddShots(new[] { path });
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or IOException)
        {
            // Only COM and IO failures become this clipboard message; other exceptions propagate
            // to the caller.
            Model.Error = "Couldn't read the clipboard. Try again.";
            Model.Touch();
        }
    }

    private UIElement ScreensGrid()
    {
        List<string> shots = Model.Brief.Screenshots;
        // With no screens, a hint replaces the grid.
        if (shots.Count == 0)
            return UI.HStack(10, UI.Icon("rectangle.on.rectangle", 18, Tokens.TertiaryText),
                Kit.Wrap(UI.Text("Your screens will appear here. Alletra animates the real UI: it never invents screens.",
                    12, default, Tokens.SecondaryText)));
        StackPanel grid = UI.HStack(8, UI.Text("Your screens", 14, UI.Semibold),
            UI.Text($"{shots.Count} in this film", 11.5, default, Tokens.SecondaryText));
        WrapPanel tiles = new(14, 14);
        // Iterates a snapshot of the list, so tiles are built in a fixed order.
        foreach (string path in shots.ToList()) tiles.Children.Add(ScreenshotTile(path));
        return UI.VStack(12, grid, tiles);
    }

    private UIElement ScreenshotTile(string path)
    {
        Microsoft.UI.Xaml.Controls.Image image = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        // A path that fails to load leaves the tile blank rather than failing the page.
        try { image.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)) { DecodePixelWidth = 340 }; }
        catch (Exception) { }
        Border x = Kit.Circle(UI.Icon("xmark", 9, Tokens.White), 20, new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0)));
        ((FrameworkElement)x.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)x.Child).VerticalAlignment = VerticalAlignment.Center;
        x.HorizontalAlignment = HorizontalAlignment.Right;
        x.VerticalAlignment = VerticalAlignment.Top;
        x.Margin = new Thickness(0, 6, 6, 0);
        ToolTipService.SetToolTip(x, "Remove");
        // Removing a screen also drops its label. The count change in the page key then rebuilds
        // the grid.
        Kit.Tappable(x, () => { Model.Brief.Screenshots.Remove(path); Model.Brief.ScreenshotLabels?.Remove(path); Model.Touch(); });
        Grid thumb = new() { Width = 190, Height = 104, CornerRadius = new CornerRadius(9), Children = { image } };
        Border frame = new() { CornerRadius = new CornerRadius(9), BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1), IsHitTestVisible = false };
        thumb.Children.Add(frame);
        thumb.Children.Add(x);
        TextBox label = Alletra.App.UI.Editor.LibraryParts.PlainTextBox("What is this screen?", 11.5);
        label.Text = Model.Brief.ScreenshotLabels?.GetValueOrDefault(path) ?? "";
        // An empty box is absence, not a label.
        label.TextChanged += (_, _) =>
        {
            // Starts from an empty map when none exists. An emptied label removes its entry, and a
            // map left with no entries is stored as null; for example, clearing the only label
            // sets ScreenshotLabels back to null.
            var map = Model.Brief.ScreenshotLabels ?? [];
            if (label.Text.Length == 0) map.Remove(path); else map[path] = label.Text;
            Model.Brief.ScreenshotLabels = map.Count == 0 ? null : map;
        };
        UIElement tile = UI.VStack(6, thumb, label);
        tile.CanDrag = true;
        tile.AllowDrop = true;
        // Dragging a tile carries its path behind ShotPrefix as text, offered as a move.
        tile.DragStarting += (_, e) =>
        {
            e.Data.SetText(ShotPrefix + path);
            e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        };
        tile.DragOver += (_, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        // Reorders by moving the dragged path to the drop target's index. With [A, B, C], dropping
        // C on A gives [C, A, B]; dropping A on C removes A first, leaving [B, C], then inserts at
        // min(2, 2) = 2, giving [B, C, A]. A tile dropped on a later tile lands after it, and on
        // an earlier tile lands before it. Drops onto a tile no longer in the list, or onto the
        // dragged tile itself, do nothing.
        tile.Drop += async (_, e) =>
        {
            e.Handled = true;
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
            string text = await e.DataView.GetTextAsync();
            // Text without the prefix, such as text dragged in from elsewhere, is ignored.
            if (!text.StartsWith(ShotPrefix)) return;
            string moved = text[ShotPrefix.Length..];
            var shots = Model.Brief.Screenshots;
            int target = shots.IndexOf(path);
            if (target < 0 || moved == path) return;
            shots.Remove(moved);
            shots.Insert(Math.Min(shots.Count, target), moved);
            // The page key holds only the count, so the grid is rebuilt here to show the new order.
            ShowPage(animate: false);
            Model.Touch();
        };
        return tile;
    }

    private UIElement NotesField()
    {
        // Collapsed to a link until notes exist or the link has been tapped. showNotes is in the
        // page key, so the touch that follows rebuilds the page with the field.
        if (!showNotes && (Model.Brief.Notes ?? "").Length == 0)
        {
            StackPanel link = UI.HStack(6, UI.Icon("plus", 11, Tokens.SecondaryText), UI.Text("Add direction notes", 12, UI.Medium, Tokens.SecondaryText));
            return Kit.Tappable(new Border { Background = Tokens.Clear, Child = link, HorizontalAlignment = HorizontalAlignment.Left },
                () => { showNotes = true; Model.Touch(); });
        }
        // Notes are stored as null when emptied.
        return Input("Direction notes", "optional", "e.g. use stomp type for the hook, push into the Export button, end on the logo", () => Model.Brief.Notes ?? "", v => Model.Brief.Notes = v.Length == 0 ? null : v, lines: 2);
    }

    // ── 4. Style ──

    private UIElement StylePage()
    {
        // Style page: an approved-look banner when BrandLock finds one for this product and
        // website, then look, shape and length, music, voiceover and the advanced section.
        StackPanel stack = UI.VStack(30);
        var kept = Alletra.Core.Film.BrandLock.Find(Model.Brief.Product, Model.Brief.Website);
        if (kept != null) stack.Children.Add(LockedLookBanner(kept));
        // One card per LaunchLook value, in a three-column grid.
        Grid looks = UI.Columns(3, 12, Enum.GetValues<LaunchLook>().Select(LookCard));
        StackPanel lookSection = Kit.Section("Look", "How the film feels. Your brand colour runs through all of them.", looks);
        // The tone picker is added only when DirectorFlags.Tones is set.
        if (Alletra.Core.Film.DirectorFlags.Tones) lookSection.Children.Add(ToneField());
        stack.Children.Add(lookSection);

        // Wide is stored as null and the other shapes by name; a null format reads back as wide,
        // so the two forms round-trip.
        FrameworkElement shape = UI.ChipPicker(b, ["wide", "vertical", "feed", "square"],
            LaunchCreatorModel.FormatTitle,
            () => Model.Brief.Format ?? "wide", v => { Model.Brief.Format = v == "wide" ? null : v; Model.Touch(); });
        // Lengths of 15, 30, 45 and 60 seconds, labelled by their whole-second value.
        FrameworkElement length = UI.ChipPicker(b, [15.0, 30, 45, 60], v => $"{(int)v} seconds", () => Model.Brief.Length, v => { Model.Brief.Length = v; Model.Touch(); });
        stack.Children.Add(Kit.Section("Shape and length", "Where it'll be watched, and for how long.", shape, length));
        stack.Children.Add(Kit.Section("Music", Model.Brief.IsTextOnly ? "Stomp tracks come first: every word lands on a hit." : "Cuts land on the beat. Press play to listen.", MusicList()));
        stack.Children.Add(Kit.Section("Voiceover", "A voice telling the story, or none: the words on screen carry it either way.", VoiceoverField()));
        stack.Children.Add(Advanced());
        return stack;
    }

    private UIElement LockedLookBanner(Alletra.Core.Film.ResolvedLock kept)
    {
        // Only a FreshLook of true counts as fresh; the action sets true, or sets it back to null
        // rather than false. FreshLook is in the page key, so each tap rebuilds the banner.
        bool fresh = Model.Brief.FreshLook == true;
        StackPanel copy = UI.VStack(2,
            UI.Text(fresh ? "Starting fresh — a new look for " + kept.Lock.Brand : "Using your approved " + kept.Lock.Brand + " look", 12.5, UI.Semibold),
            Kit.Wrap(UI.Text(fresh ? "This film gets its own creative direction. Your approved look stays saved."
                : "Same stage, type, moves and screens as " + kept.Lock.Source + ". New scenes are designed to match it.", 11.5, default, Tokens.SecondaryText)));
        TextBlock action = UI.Text(fresh ? "Use the approved look" : "Start fresh", 11.5, UI.Medium, Kit.Ink(Model.Accent));
        Kit.Tappable(action, () => { Model.Brief.FreshLook = fresh ? null : true; Model.Touch(); });
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(UI.Icon("lock.fill", 14, Kit.Brush(Model.Accent, 1)));
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        action.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(action, 2);
        row.Children.Add(action);
        return Kit.Outline(row, Model.Accent, 12, 0.07, 0.22, new Thickness(14, 12, 14, 12));
    }

    /// <summary>The look, shown as the thing it changes rather than its name.</summary>
    private UIElement LookCard(LaunchLook look)
    {
        // Builds a palette for this look with the current accent, so each card previews the look
        // in the user's colour.
        LaunchPalette palette = new(look, new BrandKit { Accent = Model.Accent });
        TextBlock title = UI.Text("Launch", 14, UI.Bold, new Microsoft.UI.Xaml.Media.SolidColorBrush(palette.Text));
        Border rule = new() { Width = 36, Height = 9, CornerRadius = new CornerRadius(4.5), Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(palette.Accent), HorizontalAlignment = HorizontalAlignment.Center };
        // Studio gets a fainter glow: alpha 70 rather than 140.
        Ellipse glow = new() { Width = 120, Height = 120, Fill = Glow(palette.Accent, look == LaunchLook.Studio ? (byte)70 : (byte)140), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -62) };
        StackPanel inner = UI.VStack(5, title, rule);
        inner.HorizontalAlignment = HorizontalAlignment.Center; inner.VerticalAlignment = VerticalAlignment.Center;
        Grid swatch = new() { Height = 78, CornerRadius = new CornerRadius(11), Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1), GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = palette.Background, Offset = 0 }, new Microsoft.UI.Xaml.Media.GradientStop { Color = palette.Background2, Offset = 1 } } }, Children = { glow, inner } };
        Border outline = new() { CornerRadius = new CornerRadius(11), IsHitTestVisible = false };
        swatch.Children.Add(outline);
        TextBlock name = UI.Text(LaunchLookInfo.Title(look), 11.5, UI.Medium); name.HorizontalAlignment = HorizontalAlignment.Center;
        StackPanel card = UI.VStack(7, swatch, name);
        card.Background = Tokens.Clear;
        // Only the selection state is bound: a 2.5-pixel accent outline and a stronger name on the
        // chosen look, a 1-pixel hairline on the rest.
        b.Add(() =>
        {
            bool on = Model.Brief.Look == look;
            outline.BorderThickness = new Thickness(on ? 2.5 : 1);
            outline.BorderBrush = on ? Kit.Brush(Model.Accent, 1) : Tokens.Hairline;
            name.FontWeight = on ? UI.Semibold : UI.Medium;
            name.Foreground = on ? Tokens.Primary : Tokens.SecondaryText;
        });
        return Kit.Tappable(card, () => { Model.Brief.Look = look; Model.Touch(); });
    }

    private UIElement ToneField()
    {
        var ids = LaunchTone.All.Select(t => t.Id).ToList();
        // An unknown tone shows in the Custom box rather than silently reading as Default.
        bool custom = Model.Brief.Tone is { } given && !ids.Contains(given);
        // A missing tone looks up the id default; if no tone matches, the button reads Default.
        var current = LaunchTone.All.FirstOrDefault(x => x.Id == (Model.Brief.Tone ?? "default"));
        TextBlock value = UI.Text(custom ? "Your own direction…" : (current != null ? current.Title + " — " + current.Detail : "Default"), 12.5, UI.Semibold);
        Border button = new() { Padding = new Thickness(10, 7, 10, 7), CornerRadius = new CornerRadius(8), Background = Tokens.Field, Child = UI.Row(value, UI.Icon("chevron.down", 8, Tokens.SecondaryText), 8), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 280 };
        Motion.Pressable(button, 0.96);
        button.Tapped += (_, _) =>
        {
            var flyout = new MenuFlyout();
            foreach (var tone in LaunchTone.All)
            {
                MenuFlyoutItem item = new() { Text = tone.Title + " — " + tone.Detail };
                string id = tone.Id;
                // The default entry is stored as null; any other preset is stored by its id.
                item.Click += (_, _) => { Model.Brief.Tone = id == "default" ? null : id; Model.Touch(); };
                flyout.Items.Add(item);
            }
            flyout.Items.Add(new MenuFlyoutSeparator());
            MenuFlyoutItem other = new() { Text = "Your own direction…" };
            // A single space marks a custom tone: a value that is set but, unless some tone's id
            // is a space, matches no preset, so the custom box appears. Tone is in the page key,
            // so this touch rebuilds the page with that box.
            other.Click += (_, _) => { Model.Brief.Tone = " "; Model.Touch(); };
            flyout.Items.Add(other);
            flyout.ShowAt(button);
        };
        StackPanel stack = UI.VStack(8, Kit.Label("Tone"), button);
        // The custom box shows the tone trimmed and writes an emptied box back as a single space,
        // so the custom state survives clearing it.
        if (custom) stack.Children.Add(PlainInput("e.g. fake Series A launch from 2016", () => Model.Brief.Tone?.Trim() ?? "", v => Model.Brief.Tone = v.Length == 0 ? " " : v));
        return stack;
    }

    private UIElement MusicList()
    {
        // Track rows with hairline separators between them and none after the last, then a divider
        // and the add-your-own row.
        IReadOnlyList<MusicTrack> tracks = Model.MusicTracks;
        StackPanel list = UI.VStack(0);
        for (int i = 0; i < tracks.Count; i++)
        {
            list.Children.Add(MusicRow(tracks[i]));
            if (i < tracks.Count - 1)
                list.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(56, 0, 0, 0) });
        }
        list.Children.Add(Kit.Divider());
        Border add = Kit.Circle(UI.Icon("plus", 12, Kit.Brush(Model.Accent, 1)), 30, Kit.Brush(Model.Accent, 0.14));
        ((FrameworkElement)add.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((FrameworkElement)add.Child).VerticalAlignment = VerticalAlignment.Center;
        Border addRow = new()
        {
            Padding = new Thickness(12, 9, 12, 9),
            Background = Tokens.Clear,
            Child = UI.HStack(12, add, UI.Text("Add your own music…", 12.5, UI.Medium)),
        };
        ((StackPanel)addRow.Child).VerticalAlignment = VerticalAlignment.Center;
        // Copies picked audio files into MusicCatalog.Folder, keeping an existing file of the same
        // name instead of overwriting it. The first file copied or already present becomes the
        // selected music; a file whose copy throws an IOException is skipped. ShowPage then
        // rebuilds so the list re-reads Model.MusicTracks.
        Kit.Tappable(addRow, async () =>
        {
            var files = await BrandEditors.Pick(this, true, ".mp3", ".wav", ".m4a", ".aac", ".wma", ".flac");
            if (files.Count == 0) return;
            Directory.CreateDirectory(MusicCatalog.Folder);
            string? first = null;
            foreach (string path in files)
            {
                string dest = Path.Combine(MusicCatalog.Folder, Path.GetFileName(path));
                try { if (!File.Exists(dest)) File.Copy(path, dest); first ??= dest; }
                catch (IOException) { }
            }
            if (first != null) Model.Brief.Music = first;
            ShowPage(animate: false);
        });
        list.Children.Add(addRow);
        return new Border { CornerRadius = new CornerRadius(14), Background = Tokens.Field, Child = list };
    }

    private UIElement MusicRow(MusicTrack t)
    {
        VectorIcon glyph = UI.Icon("play.fill", 11, Tokens.Primary);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        Border dial = Kit.Circle(glyph, 30, Tokens.PrimaryAt(0.08));
        // The dial plays or stops a preview through the listener, separately from selecting the
        // track.
        Kit.Tappable(dial, () => listener.Toggle(t));
        StackPanel title = UI.HStack(6, UI.Text(t.Name, 13, UI.Semibold));
        // The text-only badge appears only on stomp tracks when the film is text only.
        if (t.Stomp && Model.Brief.IsTextOnly) title.Children.Add(Pill("For text only", accent: true));
        if (t.BuiltIn) title.Children.Add(Pill("Alletra", accent: false));
        List<string> facts = [];
        if (t.Mood is { Length: > 0 } m) facts.Add(m);
        // For details that mention BPM, every part after the first dot-separated part is listed: a
        // Detail of "Pop · 120 BPM · Bright" adds "120 BPM" and "Bright".
        if (t.Detail.Contains("BPM")) facts.AddRange(t.Detail.Split('·').Skip(1).Select(x => x.Trim()));
        // Duration as minutes and zero-padded seconds: 95.6 seconds truncates to 95 and reads
        // 1:35.
        if (t.Seconds > 0) facts.Add($"{(int)t.Seconds / 60}:{(int)t.Seconds % 60:00}");
        StackPanel copy = UI.VStack(2, title, UI.Text(string.Join(" · ", facts), 11, default, Tokens.SecondaryText));
        VectorIcon check = UI.Icon("circle", 17, Tokens.PrimaryAt(0.2));
        Grid name = new() { ColumnSpacing = 10, Background = Tokens.Clear };
        name.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        name.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        name.Children.Add(copy);
        check.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(check, 1);
        name.Children.Add(check);
        // Tapping the name area selects the track; the play dial is a separate target.
        Kit.Tappable(name, () => { Model.Brief.Music = t.Id; Model.Touch(); });
        Grid row = new() { ColumnSpacing = 12, Padding = new Thickness(12, 9, 12, 9) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(dial);
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        // Refreshed on every refresh of b, including those posted by the listener, so the play
        // glyph follows what is playing.
        b.Add(() =>
        {
            bool selected = Model.Brief.Music == t.Id;
            bool playing = listener.Playing == t.Id;
            glyph.Symbol = playing ? "pause.fill" : "play.fill";
            glyph.Foreground = playing ? Tokens.White : Tokens.Primary;
            dial.Background = playing ? Kit.Brush(Model.Accent, 1) : Tokens.PrimaryAt(0.08);
            ToolTipService.SetToolTip(dial, playing ? "Stop" : "Listen");
            check.Symbol = selected ? "checkmark.circle.fill" : "circle";
            check.Foreground = selected ? Kit.Brush(Model.Accent, 1) : Tokens.PrimaryAt(0.2);
            row.Background = selected ? Kit.Brush(Model.Accent, 0.08) : Tokens.Clear;
        });
        return row;
    }

    /// <summary>
    /// Small tag; accent pills use accent ink on a 0.14 accent wash, the others grey text on a
    /// faint grey.
    /// </summary>
    private UIElement Pill(string text, bool accent)
    {
        TextBlock label = UI.Text(text, 9.5, UI.Bold, accent ? Kit.Ink(Model.Accent) : Tokens.SecondaryText);
        return new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1), Background = accent ? Kit.Brush(Model.Accent, 0.14) : Tokens.PrimaryAt(0.07), Child = label, VerticalAlignment = VerticalAlignment.Center };
    }

    private UIElement VoiceoverField()
    {
        // The chip's state is derived rather than stored: a recording file wins, then an AI voice,
        // else off.
        FrameworkElement choice = UI.ChipPicker(b, ["off", "ai", "file"], v => v switch { "off" => "None", "ai" => "AI voice", _ => "Your recording" },
            () => Model.Brief.Voiceover != null ? "file" : Model.Brief.Voice != null ? "ai" : "off",
            v =>
            {
                // Off stops any playing sample and clears both voice fields.
                if (v == "off") { Model.StopSamples(); Model.Brief.Voice = Model.Brief.Voiceover = null; Model.Touch(); return; }
                // AI clears the file and keeps an existing voice choice, or takes the first voice
                // in the list.
                if (v == "ai") { Model.Brief.Voiceover = null; Model.Brief.Voice ??= Alletra.Core.Film.Voiceover.Voices[0].Id; Model.Touch(); return; }
                // Your recording opens the file picker, which returns at once when a file is
                // already set.
                _ = ChooseVoiceFile(force: false);
            });
        StackPanel stack = UI.VStack(12, choice);
        // Shows the file row or the voice list, matching the derived chip state. Voice and
        // Voiceover are both in the page key, so switching between them rebuilds.
        if (Model.Brief.Voiceover is { } file)
        {
            Border change = Alletra.App.Theme.UI.SecondaryButton("Change…", () => _ = ChooseVoiceFile(force: true));
            Grid fileRow = new() { ColumnSpacing = 10, Padding = new Thickness(12), CornerRadius = new CornerRadius(12), Background = Tokens.Field };
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fileRow.Children.Add(UI.Icon("waveform", 14, Kit.Brush(Model.Accent, 1)));
            TextBlock fileName = UI.Text(Path.GetFileName(file), 12.5, UI.Medium);
            fileName.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(fileName, 1);
            fileRow.Children.Add(fileName);
            Grid.SetColumn(change, 2);
            fileRow.Children.Add(change);
            foreach (FrameworkElement piece in fileRow.Children.OfType<FrameworkElement>()) piece.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(fileRow);
            stack.Children.Add(UI.Text("The film is timed to your recording; the music dips under it.", 11, default, Tokens.SecondaryText));
        }
        else if (Model.Brief.Voice != null)
        {
            StackPanel voices = UI.VStack(0);
            // Each row except the last gets a separator; the last is found by comparing with the
            // final voice in the list.
            foreach (var v in Alletra.Core.Film.Voiceover.Voices)
                voices.Children.Add(VoiceRow(v, last: v == Alletra.Core.Film.Voiceover.Voices[^1]));
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = Tokens.Field, Child = voices });
            Border manage = new()
            {
                Background = Tokens.Clear,
                Child = UI.HStack(5, UI.Icon("puzzlepiece.extension", 11, Kit.Brush(Model.Accent, 1)), UI.Text("Voice connections", 11.5, UI.Medium, Kit.Ink(Model.Accent))),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            manage.Tapped += (_, _) => Claude.AiServices.OpenIntegrations();
            stack.Children.Add(manage);
            stack.Children.Add(UI.Text("Written from your approved script, timed to the film; the music dips under the voice.", 11, default, Tokens.SecondaryText));
        }
        return stack;
    }

    private UIElement VoiceRow(Alletra.Core.Film.NarrationVoice v, bool last)
    {
        var strong = Kit.Brush(Model.Accent, 1);
        VectorIcon check = UI.Icon("circle", 15, Tokens.SecondaryText);
        VectorIcon playIcon = UI.Icon("play.circle.fill", 18, strong);
        // Bound so the check follows Voice and the play icon shows stop while this voice is being
        // sampled.
        b.Add(() =>
        {
            bool on = Model.Brief.Voice == v.Id;
            check.Symbol = on ? "checkmark.circle.fill" : "circle";
            check.Foreground = on ? strong : Tokens.SecondaryText;
            playIcon.Symbol = Model.Sampling == v.Id ? "stop.circle.fill" : "play.circle.fill";
        });
        Border play = new() { Background = Tokens.Clear, Padding = new Thickness(2), Child = playIcon };
        ToolTipService.SetToolTip(play, "Hear " + v.Name);
        // Marks the tap handled so the row's tap, which selects the voice, does not also fire; the
        // sample task is not awaited.
        play.Tapped += (_, e) => { e.Handled = true; _ = Model.PlaySample(v); };
        Grid row = new() { ColumnSpacing = 10, Padding = new Thickness(12, 9, 12, 9), Background = Tokens.Clear };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(check);
        StackPanel copy = UI.VStack(1, UI.Text(v.Name, 12.5, UI.Semibold), UI.Text(v.Detail, 11, default, Tokens.SecondaryText));
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        Grid.SetColumn(play, 2);
        row.Children.Add(play);
        foreach (FrameworkElement piece in row.Children.OfType<FrameworkElement>()) piece.VerticalAlignment = VerticalAlignment.Center;
        row.Tapped += (_, _) => { Model.Brief.Voice = v.Id; Model.Touch(); };
        StackPanel stack = UI.VStack(0, row);
        if (!last) stack.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(37, 0, 0, 0) });
        return stack;
    }

    /// <summary>
    /// Without force, an existing recording is kept and no picker opens. A cancelled picker still
    /// touches the model; a chosen file replaces any AI voice.
    /// </summary>
    private async Task ChooseVoiceFile(bool force)
    {
        if (!force && Model.Brief.Voiceover != null) return;
        var files = await BrandEditors.Pick(this, false, ".mp3", ".wav", ".m4a", ".aac", ".wma");
        if (files.Count == 0) { Model.Touch(); return; }
        Model.Brief.Voiceover = files[0];
        Model.Brief.Voice = null;
        Model.Touch();
    }

    private UIElement Advanced()
    {
        VectorIcon chevron = UI.Icon("chevron.right", 10, Tokens.SecondaryText);
        chevron.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // The chevron is turned 90 degrees while the section is open. showAdvanced is in the page
        // key, so toggling rebuilds the page.
        chevron.RenderTransform = new Microsoft.UI.Xaml.Media.RotateTransform { Angle = showAdvanced ? 90 : 0 };
        Border head = Kit.Tappable(new Border
        {
            Background = Tokens.Clear,
            Child = UI.HStack(6, chevron, UI.Text("Advanced", 12.5, UI.Semibold, Tokens.SecondaryText)),
            HorizontalAlignment = HorizontalAlignment.Left,
        }, () => { showAdvanced = !showAdvanced; Model.Touch(); });
        StackPanel stack = UI.VStack(14, head);
        if (showAdvanced)
        {
            // Both toggles write straight to Settings rather than to the brief: the smart director
            // defaults off, blurring private details defaults on.
            Grid director = UI.ToggleRow(b, "Smart director", () => Settings.Get("flag.director.smart", false),
                v => Settings.Set("flag.director.smart", v),
                "Experimental: fewer tokens per film, a readability check and backgrounds that move with the music. Off = the classic director.");
            Grid privacy = UI.ToggleRow(b, "Blur private details", () => Settings.Get("flag.director.privacyScrub", true),
                v => Settings.Set("flag.director.privacyScrub", v),
                "Names, home folders, emails and keys in your screenshots are blurred before the film is made.");
            // The smart director row is shown only when DirectorFlags.ShowsInternalSettings is
            // set; the blur toggle shows whenever the section is open.
            stack.Children.Add(Alletra.Core.Film.DirectorFlags.ShowsInternalSettings
                ? UI.VStack(6, Kit.Label("Director"), director, privacy)
                : UI.VStack(6, Kit.Label("Director"), privacy));
        }
        return stack;
    }

    /// <summary>
    /// Radial glow in colour c: the given alpha at the centre, a third of it at 0.55, fully clear
    /// at the edge. With alpha 140 the middle stop is 46, since integer division drops the
    /// fraction.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Glow(Windows.UI.Color c, byte alpha)
    {
        Microsoft.UI.Xaml.Media.RadialGradientBrush b = new();
        b.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(alpha, c.R, c.G, c.B), Offset = 0 });
        b.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb((byte)(alpha / 3), c.R, c.G, c.B), Offset = 0.55 });
        b.GradientStops.Add(new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0, c.R, c.G, c.B), Offset = 1 });
        return b;
    }

    // ── Preview pane ──

    private FrameworkElement PreviewPane()
    {
        // Builds the right-hand preview: a 16:9 title card and a summary table, both filled in by
        // one fixedB action that reruns on every model change.
        TextBlock headline = UI.Text("", 17, UI.Bold);
        TextBlock cta = UI.Text("", 9.5, UI.Semibold, Tokens.White);
        TextBlock product = UI.Text("", 11, UI.Semibold);
        Microsoft.UI.Xaml.Controls.Image? logo = new() { Height = 18, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        headline.TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center;
        headline.TextWrapping = TextWrapping.Wrap; headline.MaxLines = 3; headline.TextTrimming = TextTrimming.CharacterEllipsis;
        headline.Margin = new Thickness(18, 0, 18, 0);
        // Windows fits text to its box only for wraps: a single line overran a narrow card, so a
        // full-width pill hung over the edges. Sizing to the text and centring stops both.
        Border ctaPill = new() { CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 5, 10, 5), Child = cta, HorizontalAlignment = HorizontalAlignment.Center };
        Ellipse glow = new() { Width = 260, Height = 260, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -130), IsHitTestVisible = false };
        StackPanel titleCard = UI.VStack(10, logo, product, headline, ctaPill);
        titleCard.VerticalAlignment = VerticalAlignment.Center; titleCard.HorizontalAlignment = HorizontalAlignment.Center;
        Grid card = UI.Artwork(new Grid { CornerRadius = new CornerRadius(12), Children = { glow, titleCard } });
        // Keeps the card at 16:9; a card 296 pixels wide gets 166.5 pixels of height.
        card.SizeChanged += (_, e) => card.Height = e.NewSize.Width * 9 / 16;
        Border frame = new()
        {
            CornerRadius = new CornerRadius(12),
            BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1),
            Child = card,
        };
        StackPanel summary = UI.VStack(0);
        List<TextBlock> rows = [];
        // Adds one summary line and records its value text in rows, in call order. Every line but
        // the last is followed by a separator, which sets the child indices used below.
        void Row(string title, string symbol, bool last = false)
        {
            TextBlock value = UI.Text("", 12, UI.Medium);
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            value.HorizontalAlignment = HorizontalAlignment.Right;
            rows.Add(value);
            Grid line = new() { Height = 34, ColumnSpacing = 10, Padding = new Thickness(12, 0, 12, 0) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.Children.Add(UI.Icon(symbol, 11, Tokens.SecondaryText));
            TextBlock name = UI.Text(title, 12, default, Tokens.SecondaryText);
            Grid.SetColumn(name, 1); line.Children.Add(name);
            Grid.SetColumn(value, 2); line.Children.Add(value);
            foreach (FrameworkElement piece in line.Children.OfType<FrameworkElement>()) piece.VerticalAlignment = VerticalAlignment.Center;
            summary.Children.Add(line);
            if (!last) summary.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, Margin = new Thickness(38, 0, 0, 0) });
        }
        Row("Film", "film"); Row("Look", "paintpalette"); Row("Size", "aspectratio");
        Row("Length", "timer"); Row("Voice", "waveform"); Row("Music", "music.note"); Row("Screens", "photo.on.rectangle"); Row("Writer", "text.badge.star", last: true);
        Border summaryFrame = new() { CornerRadius = new CornerRadius(12), Background = Tokens.Panel, BorderBrush = Tokens.Hairline, BorderThickness = new Thickness(1), Child = summary };

        StackPanel stack = UI.VStack(18, UI.Text("PREVIEW", 10.5, UI.Semibold, Tokens.SecondaryText), frame, summaryFrame);
        stack.Padding = new Thickness(22);
        fixedB.Add(() =>
        {
            LaunchBrief br = Model.Brief;
            LaunchPalette palette = new(br.Look, new BrandKit { Accent = Model.Accent });
            card.Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0.5, 0), EndPoint = new Windows.Foundation.Point(0.5, 1),
                GradientStops = { new Microsoft.UI.Xaml.Media.GradientStop { Color = palette.Background, Offset = 0 }, new Microsoft.UI.Xaml.Media.GradientStop { Color = palette.Background2, Offset = 1 } },
            };
            // Brighter than the look cards' glow: 90 for Studio, 170 otherwise.
            glow.Fill = Glow(palette.Accent, br.Look == LaunchLook.Studio ? (byte)90 : (byte)170);
            string[] text = [br.Aida.Hook, br.Aida.OneLiner, br.Launch, br.Product];
            // The headline is the first non-blank of hook, one-liner, launch line and product
            // name, trimmed, else a stock line.
            headline.Text = text.Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0) ?? "Your launch, in motion.";
            headline.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(palette.Text);
            // CTA text prefers the story's button, then the brief's own Cta, then Get started.
            string ctaText = br.Aida.Cta.Length == 0 ? br.Cta : br.Aida.Cta;
            cta.Text = ctaText.Length == 0 ? "Get started" : ctaText;
            ctaPill.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(palette.Accent);
            // The logo is decoded again on every refresh. Without a logo, or if decoding fails,
            // the product name takes its place at alpha 178, hidden when the name is empty.
            if (Model.Site?.Logo is { } mark && Bitmap(mark) is { } logoImage)
            {
                logo.Source = logoImage;
                logo.Visibility = Visibility.Visible;
                product.Visibility = Visibility.Collapsed;
            }
            else
            {
                logo.Visibility = Visibility.Collapsed;
                product.Visibility = br.Product.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                product.Text = br.Product;
                product.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(178, palette.Text.R, palette.Text.G, palette.Text.B));
            }
            rows[0].Text = br.IsTextOnly ? "Text only" : "Text + product";
            rows[1].Text = LaunchLookInfo.Title(br.Look);
            rows[2].Text = LaunchCreatorModel.FormatTitle(br.Format ?? "wide");
            rows[3].Text = $"{(int)br.Length} seconds";
            // Voice row: Your recording when a file is set, else the name Find returns for the
            // voice id, else AI voice when an id is set, else Off.
            rows[4].Text = br.Voiceover != null ? "Your recording" : Alletra.Core.Film.Voiceover.Find(br.Voice ?? "")?.Name ?? (br.Voice != null ? "AI voice" : "Off");
            rows[5].Text = Model.MusicTracks.FirstOrDefault(t => t.Id == br.Music)?.Name ?? "—";
            rows[6].Text = br.Screenshots.Count == 0 ? "None yet" : $"{br.Screenshots.Count} added";
            // Lines and separators alternate, so child 12 is the seventh line, Screens, hidden for
            // text-only films.
            summary.Children[12].Visibility = br.IsTextOnly ? Visibility.Collapsed : Visibility.Visible;
            rows[7].Text = LaunchStudio.AiReady ? "Claude" : "Your words";
        });
        return new Border { Background = Tokens.Window, Child = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
    }

    #region Pickers

    /// <summary>
    /// Tappable tile with an icon, title and detail, used for the screenshot drop and paste
    /// targets; the caller adds any drag handling.
    /// </summary>
    internal static Border DropTile(string symbol, string title, string detail, Action tap, bool target = false)
    {
        Border card = new()
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), MinHeight = 92,
            Background = Tokens.Field, BorderThickness = new Thickness(1.5),
            BorderBrush = Tokens.Clear,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = UI.VStack(10, UI.Icon(symbol, 19, Tokens.Primary),
                UI.VStack(2, UI.Text(title, 12.5, UI.Semibold), UI.Text(detail, 11, default, Tokens.SecondaryText))),
        };
        return Kit.Tappable(card, tap);
    }

    #endregion

}
