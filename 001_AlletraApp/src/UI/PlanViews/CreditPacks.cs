/*
 * Shows two credit packs as selectable tiles, a buy button for the selected pack, and a link that
 * clears the pending upgrade and opens the integration settings. The pack field is the only state.
 * Each tile click sets it and calls Build again, which redraws the tiles and puts a new Checkout
 * button into checkoutHost. Anyone holding Checkout should read it again after a selection.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.Core;

namespace Alletra.App.UI.PlanViews;

/// <summary>Two packs of AI credits to buy, 100 or 500, with a way to use an
/// own Claude key instead.</summary>
internal sealed class CreditPacks : StackPanel
{
    public CheckoutButton Checkout { get; private set; } = null!;

    public CreditPacks()
    {
        Spacing = 14;
        // Two equal star columns give both tiles half the grid's width.
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Children.Add(tiles);
        Children.Add(checkoutHost);
        Children.Add(PlanKit.Link("Use my own Claude key instead", () =>
        {
            Billing.Shared.Upgrade = null;
            SettingsWindow.Show(SettingsSection.Integrations);
        }, 12));
        Build();
    }

    /// <summary>
    /// Starts at 500, so the second tile is highlighted when the view first opens.
    /// </summary>
    private int pack = 500;
    private readonly Grid tiles = new() { ColumnSpacing = 10, MaxWidth = 420 };
    private readonly Border checkoutHost = new() { MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Stretch };

    private void Build()
    {
        tiles.Children.Clear();
        var a = PlanKit.Tile("100 credits", "$13", "About 6 motion graphics",
            pack == 100, () => { pack = 100; Build(); });
        var b = PlanKit.Tile("500 credits", "$59", "Voiceover, revisions and more",
            pack == 500, () => { pack = 500; Build(); });
        // Only the second tile needs a column set; the first stays in column 0 by default.
        Grid.SetColumn(b, 1);
        tiles.Children.Add(a);
        tiles.Children.Add(b);
        // Reports the checkout as opened once BuyCreditsAsync finishes, whatever that call did.
        Checkout = new CheckoutButton($"Buy {pack} credits",
            async () => { await Billing.Shared.BuyCreditsAsync(pack); return Billing.CheckoutResult.OpenedStripe; });
        checkoutHost.Child = Checkout;
    }
}
