using Windows.Graphics;
using Windows.System;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.Core;
using Alletra.App.UI.Integrations;
using Alletra.App.Claude;

namespace Alletra.App.UI;

using Alletra.App.Theme;

/// <summary>
/// The choice offered before an AI action so a person cannot be charged for credits
/// they did not mean to spend. It offers both ways forward as equals and remembers
/// the selection only when it is asked to.
/// </summary>
internal static class CreditPrompt
{
    /// <summary>
    /// Only the most recent prompt is tracked, and the test hooks act on that one alone.
    /// </summary>
    static Microsoft.UI.Xaml.Window? open;

    /// <summary>A test driver answers the prompt instead of a person.</summary>
    public static Action<CreditAnswer?>? TestAnswer;

    /// <summary>Chooses from the open prompt, exactly as a click does, so a gate test
    /// exercises the real selection, remembrance, and dismissal code.</summary>
    static Action<ClaudeCreditChoice?, bool>? choose;

    /// <summary>Handle of the open prompt window, so an automated test can capture it.</summary>
    public static nint TestHandle => open is null ? nint.Zero : Windowing.Handle(open);

    /// <summary>Makes a selection on the open prompt, returning false when there isn't one.</summary>
    public static bool TestChoose(ClaudeCreditChoice? choice, bool remember)
    {
        // No prompt is open, or the last one has closed.
        if (choose is null) return false;
        choose(choice, remember);
        return true;
    }

    /// <summary>
    /// Asks how an AI action should access Claude. The task completes with the
    /// chosen way, remembered or not, when the person decides, and is null when they
    /// set the action aside.
    /// </summary>
    public static Task<CreditAnswer?> PresentAsync(CreditDetails details, CancellationToken cancel)
    {
        // Continuations run asynchronously, so an awaiting caller does not resume inside Finish on
        // the UI thread while the window is still being closed.
        var done = new TaskCompletionSource<CreditAnswer?>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var queue = AiServices.Ui;
        if (queue is null)
        {
            // No interface to ask on, so the action simply does not run.
            done.SetResult(null);
            return done.Task;
        }

        queue.TryEnqueue(() =>
        {
            // Show builds WinUI elements, so it has to run on the UI dispatcher queue rather than
            // on the caller's thread.
            try { Show(details, cancel, done); }
            catch (Exception ex)
            {
                CrashLog.Write("credit prompt", ex);
                // TrySetResult, not SetResult, because Show may already have completed the task
                // before it threw.
                done.TrySetResult(null);
            }
        });
        return done.Task;
    }

    /// <summary>Shows the prompt for a design review.</summary>
    public static void ShowForTest(CreditDetails details)
    {
        // Nothing awaits this task, so the answer is dropped and only the window and the hooks
        // matter.
        Show(details, CancellationToken.None,
            new TaskCompletionSource<CreditAnswer?>());
    }

    static void Show(CreditDetails details, CancellationToken cancel,
        TaskCompletionSource<CreditAnswer?> done)
    {
        var window = Windowing.Create("Claude connection", 560, 640);
        // The window options only apply when the window uses an overlapped presenter, so they are
        // skipped for any other kind.
        if (window.AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }
        // One flag shared by Finish, the Closed handler and the cancellation callback: whichever
        // runs first settles the task, and the rest do nothing.
        var finished = false;
        var remember = false;

        void Finish(CreditAnswer? answer)
        {
            // A second choice, a close, or a cancellation after the first answer is ignored.
            if (finished) return;
            finished = true;
            // The result is set before Close, so the Closed handler that Close raises finds
            // finished already true and does not overwrite the answer with null.
            done.TrySetResult(answer);
            TestAnswer?.Invoke(answer);
            // The window may already be closing, for example when Finish is reached from the
            // cancel path.
            try { window.Close(); } catch { /* already closing */ }
        }

        // The lambda reads remember at the moment of the click, not when it is built, so the
        // checkbox state at that time is what gets recorded.
        window.Content = Build(details,
            c => Finish(c is { } pick ? new CreditAnswer(pick, remember) : null),
            value => remember = value);

        // Choosing goes through the same path as a click, which is what an
        // automated test relies on.
        choose = (picked, isRemembered) =>
        {
            // Keeps the captured flag in step with the test's value, as a checkbox click would.
            remember = isRemembered;
            Finish(picked is { } pick ? new CreditAnswer(pick, isRemembered) : null);
        };
        // Dismissing the window is the same as setting the action aside.
        // Forget the prompt when it goes, so a stale test path cannot touch the next one.
        window.Hooks().Closed += (_, _) =>
        {
            // Only the window that is still recorded as open clears the test hooks, so a prompt
            // closing late cannot unhook a newer prompt that replaced it.
            if (open == window) { open = null; choose = null; }
            if (!finished)
            {
                finished = true;
                done.TrySetResult(null);
            }
        };

        // Abandoning the action closes the prompt too.
        cancel.Register(() => window.DispatcherQueue.TryEnqueue(() =>
        {
            if (finished) return;
            finished = true;
            done.TrySetResult(null);
            try { window.Close(); } catch { /* already closing */ }
        }));

        open = window;
        // The window is recorded as open before it is shown, so TestHandle and TestChoose can
        // reach it as soon as it appears.
        if (UiTest.Active)
        {
            // Under UI tests the window is placed far off screen and shown without activation, so
            // it can be captured without taking focus from the desktop.
            window.AppWindow.MoveAndResize(new RectInt32(-4000, 40, 600, 700));
            window.AppWindow.Show(false);
        }
        else
        {
            window.Activate();
        }
    }

    static UIElement Build(CreditDetails d, Action<ClaudeCreditChoice?> choose,
        Action<bool> remember)
    {
        // Cancel at the top right. Prompts disappearing is disorienting on its own,
        // and there was no way to set an action aside without making a choice.
        var close = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Background = Tokens.PrimaryAt(0.06),
            Child = UI.Icon("xmark", 11, Tokens.SecondaryText) };
        ToolTipService.SetToolTip(close, "Cancel this action");
        Motion.Pressable(close);
        // Null is the "set aside" answer: no choice is made and the action does not run.
        close.Tapped += (_, _) => choose(null);

        UIElement Option(AiBrand brand, string name, string detail, string trailing)
        {
            var row = new Grid { Padding = new Thickness(14), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tile = new BrandTile(brand, 30);
            tile.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(tile);
            var text = UI.VStack(4.0,
                UI.Text(name, 12.5, UI.Semibold),
                UI.Text(detail, 11, foreground: Tokens.SecondaryText));
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var badge = new Border
            {
                Padding = new Thickness(8, 5, 8, 5),
                CornerRadius = new CornerRadius(12),
                Background = Tokens.PrimaryAt(0.06),
                VerticalAlignment = VerticalAlignment.Center,
                Child = UI.Text(trailing, 10.5, UI.Medium, Tokens.SecondaryText),
            };
            Grid.SetColumn(badge, 2);
            row.Children.Add(badge);
            return row;
        }

        // Claude and Alletra side by side, with the close button at the far end.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new BrandTile(AiBrand.Claude, 42));
        var link = UI.Icon("arrow.left.arrow.right", 12, Tokens.TertiaryText);
        link.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(link, 1);
        header.Children.Add(link);
        var ours = new BrandTile(AiBrand.Alletra, 42);
        Grid.SetColumn(ours, 2);
        header.Children.Add(ours);
        close.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(close, 4);
        header.Children.Add(close);

        var title = UI.Text(d.Title, 25, UI.Semibold);
        title.TextWrapping = TextWrapping.Wrap;
        var body = UI.Text(d.Explanation, 13, foreground: Tokens.SecondaryText);
        body.TextWrapping = TextWrapping.Wrap;
        body.LineHeight = 19;

        // Both options sit inside one card with a hairline between them, so the
        // choice reads as a single control rather than two strangers.
        var options = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = Tokens.PrimaryAt(0.035),
            BorderBrush = Tokens.PrimaryAt(0.09),
            BorderThickness = new Thickness(1),
            Child = UI.VStack(0.0,
                // Claude speaks here, so the name sits beside its mark. The
                // detail names the TWO sources Claude offers, subscription OR
                // API key, instead of leaving "Claude" unexplained and making
                // every non-subscriber think they are excluded.
                Option(AiBrand.Claude,
                    d.Team ? "Your API key" : "Your Claude account or API key",
                    d.Free ? "Available with Pro · your own allowance" : "Uses your own allowance",
                    "Your connection"),
                new Border { Height = 1, Background = Tokens.PrimaryAt(0.08),
                    Margin = new Thickness(54, 0, 0, 0) },
                Option(AiBrand.Alletra,
                    "Alletra AI",
                    $"Uses {(d.Team ? "workspace" : "Alletra")} credits",
                    d.Balance is { } credits ? $"{credits:N0} left" : "Credits apply")),
        };

        // Click is used because it fires when the user toggles the box, and remember then follows
        // what the box shows.
        CheckBox? box = new() { Content = "Remember my choice and don’t ask again", FontSize = 12, MinWidth = 0 };
        // IsChecked is a nullable bool, so an unset or indeterminate box counts as not
        // remembering.
        box.Click += (_, _) => remember(box.IsChecked == true);

        Border Choice(string text, bool primary, Action tap)
        {
            var label = UI.Text(text, 13, UI.Semibold,
                primary ? Tokens.White : Tokens.Primary);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            // A prompt made of two indistinguishable buttons cannot hint at which
            // answer is asked for, so the intended one is filled.
            var rest = primary ? (Brush)Tokens.AccentBrush : Tokens.PrimaryAt(0.07);
            // The hover shade mixes 10% white into the accent colour, so the filled button
            // lightens slightly under the pointer.
            var hover = primary ? new SolidColorBrush(UI.Blend(Tokens.Accent, Microsoft.UI.Colors.White, 0.10))
                                : Tokens.PrimaryAt(0.11);
            var button = new Border
            {
                Height = 40,
                CornerRadius = new CornerRadius(11),
                Background = rest,
                BorderBrush = Tokens.PrimaryAt(primary ? 0.08 : 0.05),
                BorderThickness = new Thickness(1),
                Child = label,
            };
            Motion.Hover(button, () => button.Background = hover, () => button.Background = rest);
            Motion.Pressable(button);
            button.Tapped += (_, _) => tap();
            return button;
        }

        var skip = UI.Text("You can change this in Settings → Integrations → Claude.",
            11, foreground: Tokens.TertiaryText);
        skip.Margin = new Thickness(28, 0, 0, 0);

        var choices = new Grid { ColumnSpacing = 10 };
        choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The filled primary button is the one that connects the user's own account, and it maps
        // to the Connect choice.
        choices.Children.Add(Choice(d.ConnectTitle, true,
            () => choose(ClaudeCreditChoice.Connect)));
        // The credits button is the unfilled one, so spending credits is never the default-looking
        // answer.
        var useCredits = Choice("Use Alletra credits", false,
            () => choose(ClaudeCreditChoice.Credits));
        Grid.SetColumn(useCredits, 1);
        choices.Children.Add(useCredits);

        var note = UI.Text("Connecting opens settings. This action won’t run until you try again.",
            10.5, foreground: Tokens.TertiaryText);

        var content = UI.VStack(22.0,
            header,
            UI.VStack(9.0, title, body),
            options,
            UI.VStack(7.0, box, skip),
            choices,
            note);
        content.Margin = new Thickness(28, 44, 28, 28);

        // The same whisper of accent light the other surfaces use, so this sheet
        // lives in the same space rather than dropping into one.
        var stage = new Grid
        {
            Background = Tokens.Window,
        };
        // A CornerRadius of 170 is half of the 340 width and height, which makes the shape a
        // circle. The −120 margins push it partly past the top-right corner, and hit testing is
        // turned off so it never blocks clicks.
        var glow = new Border
        {
            Width = 340, Height = 340,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Margin = new Thickness(0, -120, -120, 0),
            CornerRadius = new CornerRadius(170),
        };
        // The glow fades from 16% accent at the centre to fully transparent at the edge, so it has
        // no visible rim.
        glow.Background = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = Tokens.WithAlpha(Tokens.Accent, 0.16), Offset = 0 },
                new GradientStop { Color = Tokens.WithAlpha(Tokens.Accent, 0.00), Offset = 1 },
            },
        };
        stage.Children.Add(glow);
        // The content is added after the glow, so it is drawn on top of it.
        stage.Children.Add(content);

        stage.KeyDown += (_, e) =>
        {
            // KeyDown only reaches the stage while focus is inside this window. Every other key
            // passes through untouched.
            if (e.Key != VirtualKey.Escape) return;
            // Escape is a way to set it aside, nothing more.
            e.Handled = true;
            choose(null);
        };
        return stage;
    }
}
