/*
 * A pill-shaped toolbar control that shows the default brand's swatch and name, or an "Add your
 * brand" prompt when there is none, and opens the brands window on tap or through its
 * accessibility action. Refresh rebuilds the content from the current default brand; it runs once
 * in the constructor and again each time the button loads.
 */
using Alletra.App.UI.BrandViews;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Alletra.App.UI.Library;

/// <summary>The toolbar's brand picker: shows the default brand and opens the brands window.</summary>
internal sealed class BrandsButton : Grid {
    public BrandsButton() {
        Height = 32;
        CornerRadius = new CornerRadius(16);
        Padding = new Thickness(8, 0, 12, 0);
        Background = Tokens.PrimaryAt(0.06);
        Motion.Hover(this, () => Background = Tokens.PrimaryAt(0.10), () => Background = Tokens.PrimaryAt(0.06));
        Motion.Pressable(this);
        ToolTipService.SetToolTip(this, "Brands: every video follows the brand you pick");
        Tapped += (_, _) => BrandsWindow.Show();
        Theme.UI.Accessible(this, "Brands", () => BrandsWindow.Show());
        // Refreshing on every Loaded picks up whatever brand is default when the button enters the
        // visual tree again.
        Loaded += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>
    /// Children is cleared before the new stack is added, so repeated calls replace the content
    /// rather than pile it up.
    /// </summary>
    public void Refresh() {
        var brand = Alletra.App.Editor.Brands.Default;
        if (brand is not null) {
            var swatch = new BrandCover(brand, BrandCover.Look.Thumb) { Width = 30, Height = 20 };
            var name = Theme.UI.Text(brand.Name, 12.5, Theme.UI.Semibold);
            name.VerticalAlignment = VerticalAlignment.Center;
            Children.Clear();
            Children.Add(Theme.UI.HStack(8, swatch, name));
        } else {
            // With no default brand, a sparkles icon takes the swatch's place beside the label.
            var label = Theme.UI.Text("Add your brand", 12.5, Theme.UI.Semibold);
            label.VerticalAlignment = VerticalAlignment.Center;
            Children.Clear();
            Children.Add(Theme.UI.HStack(8, Theme.UI.Icon("sparkles", 12, Tokens.AccentBrush), label));
        }
    }
}
