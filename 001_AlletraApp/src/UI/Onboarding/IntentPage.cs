/*
 * Builds an onboarding page that shows one card per MakeIntent value, each in an equal-width
 * column in enum declaration order. Clicking a card calls Choose, which re-highlights every card
 * and reports the choice through the pick callback.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Alletra.Core;
using Windows.UI;

namespace Alletra.App.UI.Onboarding;

/// What the person came to make: one card per choice, side by side.
internal sealed class IntentPage : Grid
{
    /// <summary>
    /// Invoked on every Choose, even when the same choice is picked again.
    /// </summary>
    private readonly Action<MakeIntent> pick;
    private MakeIntent? selected;
    private readonly List<IntentCard> cards = [];

    public IntentPage(MakeIntent? intent, Action<MakeIntent> pick, Action next)
    {
        this.pick = pick;
        // Starts from the passed intent; when it is null, no card begins highlighted.
        selected = intent;

        var title = Kit.T("What will you make first?", 30, Alletra.App.Theme.UI.Bold);
        var hint = Kit.T("Alletra does all three. This just decides where we start.", 14, null, Mono.Secondary);
        hint.Margin = new(0, 8, 0, 0);

        var scenes = new Grid { ColumnSpacing = 14, Margin = new(0, 28, 0, 0) };
        // The enum's declaration order sets the column order, and Choose depends on the cards list
        // following this same order.
        var order = Enum.GetValues<MakeIntent>();
        for (int i = 0; i < order.Length; i++)
        {
            var choice = order[i];
            scenes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A card starts highlighted only when its value equals the initial intent.
            var card = new IntentCard(choice, selected == choice, false, false, false, () => Choose(choice));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(card, Alletra.Core.MakeIntents.Title(choice) + ". " + Alletra.Core.MakeIntents.Detail(choice));
            cards.Add(card);
            Grid.SetColumn(card, i);
            scenes.Children.Add(Kit.Rise(card, 2 + i));
        }

        var foot = Kit.T("Pick one to continue  ·  or press 1, 2 or 3", 11, null, Mono.Tertiary);
        foot.Margin = new(0, 14, 0, 0);
        foot.HorizontalAlignment = HorizontalAlignment.Center;

        foreach (var line in new[] { title, hint }) line.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = Alletra.App.Theme.UI.VStack(0, Kit.Rise(title, 0), Kit.Rise(hint, 1), scenes, Kit.Rise(foot, 5));
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.Margin = new(36, 0, 36, 10);
        Children.Add(stack);
    }

    public void Choose(MakeIntent choice)
    {
        selected = choice;
        // Card i is compared with the i-th enum value, the same order used to build the cards, so
        // only the card for the chosen value is highlighted.
        for (int i = 0; i < cards.Count; i++) cards[i].Set(Enum.GetValues<MakeIntent>()[i] == choice, false);
        pick(choice);
    }

    public IReadOnlyList<IntentCard> Cards => cards;
}
