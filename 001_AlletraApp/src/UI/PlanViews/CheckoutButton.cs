/*
 * Wraps one checkout action in a button that tracks its own progress. A tap starts Run, which
 * awaits the supplied go delegate and turns its CheckoutResult or exception into a Stage. Every
 * visible change goes through Set, which moves onto the element's dispatcher queue when called
 * from another thread. It then redraws the spinner, dimming, label and status line from the new
 * stage alone, while State and Message keep the last applied stage for callers and tests.
 */
using Alletra.App.Theme;
using Alletra.Core;
using static Alletra.Core.Billing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.UI;

namespace Alletra.App.UI.PlanViews;

using UI = Alletra.App.Theme.UI;

internal sealed class CheckoutButton : StackPanel
{
    /// <summary>
    /// Opening and Changed lock the button, while Waiting and Failed leave it tappable so the user
    /// can try again.
    /// </summary>
    public enum Stage { Idle, Opening, Waiting, Changed, Failed }

    public Stage State { get; private set; } = Stage.Idle;
    public string? Message { get; private set; }
    /// <summary>The button's title, for test reports.</summary>
    public string Description => title;

    private readonly Func<Task<CheckoutResult>> go;
    private readonly string title;
    private readonly Border button;
    private readonly TextBlock label;
    private readonly ProgressRing ring = new()
    {
        Width = 14, Height = 14, IsActive = false, Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel status = new() { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };

    public CheckoutButton(string title, Func<Task<CheckoutResult>> go)
    {
        this.title = title;
        this.go = go;
        Spacing = 8;
        label = UI.Text(title, 13.5, UI.Semibold, Tokens.White);
        var content = UI.HStack(8, ring, label);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        // The returned task is discarded, and Run catches any exception from go itself and reports
        // it through the Failed stage.
        button = UI.Button(content, () => _ = Run(),
            Tokens.AccentBrush, new SolidColorBrush(Tokens.Hex(0x4B96FF)), 10, 38, new Thickness(18, 0, 18, 0));
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        Children.Add(button);
        Children.Add(status);
    }

    public async Task Run()
    {
        // Ignores taps while a checkout is in flight and keeps Changed final, matching the
        // hit-test lock that Set applies to those two stages.
        if (State is Stage.Opening or Stage.Changed) return;
        // XamlRoot is null until the button is in the visual tree, and in that case the root
        // PlanKit already holds is left unchanged.
        if (XamlRoot is not null) PlanKit.AskRoot = XamlRoot;
        Set(Stage.Opening, null);
        try
        {
            switch (await go())
            {
                case CheckoutResult.OpenedStripe: Set(Stage.Waiting, null); break;
                case CheckoutResult.Changed: Set(Stage.Changed, null); break;
                // Any result other than OpenedStripe or Changed returns to Idle with no message.
                default: Set(Stage.Idle, null); break;
            }
        }
        catch (Exception e)
        {
            // Billing and cloud failures show their own Message text, and any other exception is
            // turned into text by CloudMessages.Describe.
            Set(Stage.Failed, e is BillingFailure or CloudException ? e.Message : CloudMessages.Describe(e));
        }
    }

    private void Set(Stage stage, string? message)
    {
        var queue = DispatcherQueue;
        // A null queue falls through and applies the stage at once, and a call from off the UI
        // thread re-enters Set on the queue.
        if (queue is { HasThreadAccess: false })
            queue.TryEnqueue(() => Set(stage, message));
        else
        {
            State = stage;
            Message = message;
            ring.IsActive = stage == Stage.Opening;
            ring.Visibility = stage == Stage.Opening ? Visibility.Visible : Visibility.Collapsed;
            button.Opacity = stage is Stage.Opening or Stage.Changed ? 0.6 : 1;
            button.IsHitTestVisible = stage is not (Stage.Opening or Stage.Changed);
            // In Waiting the same button reopens checkout, because Run accepts taps again from
            // that stage.
            label.Text = stage == Stage.Waiting ? "Reopen checkout" : title;
            // The status line is rebuilt on every call, so Idle and Opening, and Failed with no
            // message, show nothing under the button.
            status.Children.Clear();
            if (stage == Stage.Waiting)
            {
                var spin = new ProgressRing { Width = 12, Height = 12, IsActive = true };
                status.Children.Add(UI.HStack(6, spin,
                    UI.Text("Finish in your browser. Alletra updates on its own.", 11.5, null, Tokens.SecondaryText)));
            }
            else if (stage == Stage.Changed)
            {
                status.Children.Add(UI.HStack(6,
                    UI.Icon("checkmark.circle.fill", 12, PlanKit.GreenBrush),
                    UI.Text("Your plan was changed.", 11.5, null, Tokens.SecondaryText)));
            }
            else if (stage == Stage.Failed && message is not null)
            {
                var t = UI.Text(message, 11.5, null, PlanKit.OrangeBrush);
                t.TextWrapping = TextWrapping.Wrap;
                t.TextAlignment = TextAlignment.Center;
                status.Children.Add(t);
            }
        }
    }
}
