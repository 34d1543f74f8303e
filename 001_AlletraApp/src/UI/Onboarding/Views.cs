/*
 * Builds the last onboarding page and two flags kept in settings. StartPage stacks a heading, a
 * subtitle, a row of equal-width action cards in the order MakeIntents.StartOrder gives, and a row
 * of key chips spelled from the record hotkey label. Each card calls the supplied callback with
 * its own intent. MakeIntentStore and OnboardingState read and write named settings keys, so their
 * values persist after the window closes.
 */
using System;
using System.Linq;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Onboarding;

/// <summary>
///  The page that ends onboarding: one card for each way to begin, the suggested one marked,
///  and a reminder of the shortcut that records from anywhere.
/// </summary>
internal sealed class StartPage : Grid {

    public StartPage(MakeIntent suggested, Action<MakeIntent> begin) {
        var heading = Kit.T("You're ready", 32, weight: Theme.UI.Bold);
        var sub = Kit.T("Pick where to begin. Everything else is a click away, any time.",
                        14, brush: Mono.Secondary);
        sub.Margin = new Thickness(0, 8, 0, 0);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        sub.HorizontalAlignment = HorizontalAlignment.Center;

        var withIt = MakeIntents.StartOrder(suggested);
        var cards = new Grid { ColumnSpacing = 14, Margin = new Thickness(0, 30, 0, 0) };
        for (var i = 0; i < withIt.Count; i++) {
            // A fresh local for each pass, so each card's lambda captures its own intent, not the
            // loop counter.
            var choice = withIt[i];
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var card = new IntentCard(choice, selected: false,
                                      suggested: choice == suggested, asAction: true, compact: true,
                                      () => begin(choice));
            AutomationProperties.SetName(card, MakeIntents.Action(choice) + ". " + MakeIntents.ActionDetail(choice));
            Grid.SetColumn(card, i);
            // Entrance order is heading 0, subtitle 1, cards 2 and up, and reminder 5.
            cards.Children.Add(Kit.Rise(card, 2 + i));
        }

        // Naming the shortcut here, by its actual chord, is what lets the user find it
        // without discovering it by accident.
        var reminder = Theme.UI.HStack(8, Kit.T("Record from anywhere", 12, brush: Mono.Secondary));
        // "Ctrl+Shift+R" gives three chips; empty segments from doubled or trailing '+' are
        // dropped.
        foreach (var part in HotKeys.RecordLabel.Split('+', StringSplitOptions.RemoveEmptyEntries))
            reminder.Children.Add(MiniKey(part));
        // Aligns the caption and every chip on one centre line.
        foreach (var key in reminder.Children.OfType<FrameworkElement>())
            key.VerticalAlignment = VerticalAlignment.Center;
        reminder.HorizontalAlignment = HorizontalAlignment.Center;
        reminder.Margin = new Thickness(0, 26, 0, 0);

        var stack = Theme.UI.VStack(0, Kit.Rise(heading, 0), Kit.Rise(sub, 1), cards, Kit.Rise(reminder, 5));
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.Margin = new Thickness(36, 0, 36, 10);
        Children.Add(stack);
    }

    private static FrameworkElement MiniKey(string label) {
        var chip = new Border {
            MinWidth = 24, MinHeight = 22, CornerRadius = new CornerRadius(6),
            Background = Mono.Surface, BorderBrush = Mono.Line, BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 0, 6, 0),
            Child = Kit.T(label, 12, Theme.UI.Medium),
            Translation = new System.Numerics.Vector3(0, 0, 0)
        };
        ((TextBlock)chip.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)chip.Child).VerticalAlignment = VerticalAlignment.Center;

        // A faint border shifted 2 px down sits under the chip as a keycap edge; the outer bottom
        // margin leaves room for that offset.
        return new Grid {
            Children = {
                new Border { CornerRadius = new CornerRadius(6), Background = Tokens.WhiteAt(0.08), Margin = new Thickness(0, 2, 0, -2) },
                chip
            },
            Margin = new Thickness(0, 0, 0, 2)
        };
    }
}

/// <summary>
///  Where a first choice is kept. It lives in settings so that it outlives the window.
/// </summary>
internal static class MakeIntentStore {
    public static MakeIntent? Saved {
        // A missing key passes null to Parse.
        get => MakeIntents.Parse(Settings.Get<string>("makeIntent", null));
        // Assigning null stores null rather than a raw string.
        set => Settings.Set("makeIntent", value is { } v ? MakeIntents.Raw(v) : null);
    }
}

/// <summary>
///  Whether first run is over.
/// </summary>
internal static class OnboardingState {
    public static bool Done {
        // Defaults to false, so a fresh install starts in onboarding.
        get => Settings.Get("onboarded", false);
        set => Settings.Set("onboarded", value);
    }
}
