/*
 * Shows the current brand as a tappable row: a cover thumbnail or a palette placeholder, a title,
 * a subtitle and an "Add" or "Change" label, and a tap opens the Brand inspector tab. Make returns
 * one long-lived host Border, and each Rebuild swaps in a freshly built row as its child. A
 * callback registered with the binder rebuilds only when the brand id or that profile's Updated
 * timestamp has changed.
 */
using Alletra.App.Theme;
using Alletra.App.Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.BrandViews;

/// <summary>
/// The persistent brand strip that shows the loaded brand.
/// Clicking it opens the brand tab.
/// </summary>
internal static class BrandLine
{
    public static UIElement Make(EditorModel model, Binder b)
    {
        var host = new Border();
        // Holds the last "id|ticks" string that the binder callback acted on. Every computed key
        // contains "|", so the first callback never matches this empty start value and always
        // rebuilds once.
        string key = "";

        // Builds a whole new row and assigns it to host.Child, so the previous row and its Tapped
        // handler are dropped together instead of being patched in place.
        void Rebuild()
        {
            var profile = Brands.Get(model.Brand.BrandId);
            FrameworkElement cover;
            // When no profile is found for the id, the row shows a placeholder tile, the "No brand
            // yet" wording and the "Add" action in place of the brand cover.
            if (profile is null)
            {
                cover = new Border
                {
                    Width = 40, Height = 28, CornerRadius = new(8),
                    Background = Tokens.AccentAt(0.14),
                    Child = Icon("swatchpalette", 13, Tokens.AccentBrush),
                };
            }
            else
            {
                cover = new BrandCover(profile, BrandCover.Look.Thumb, false) { Width = 40, Height = 28 };
            }

            var info = VStack(1,
                Text(profile is null ? "No brand yet" : $"In {profile.Name}", 12, Semibold),
                Wrap(Text(
                    profile is null ? "Everything you add can follow your brand" : "Everything you add follows it",
                    10.5, null, Tokens.SecondaryText)));
            info.VerticalAlignment = VerticalAlignment.Center;
            var action = Text(profile is null ? "Add" : "Change", 11.5, Medium, Tokens.AccentText);
            action.VerticalAlignment = VerticalAlignment.Center;

            // The middle column is star-sized, so the text takes the leftover width and wraps,
            // while the cover and the action keep their natural sizes.
            var strip = new Grid { ColumnSpacing = 10 };
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            strip.Children.Add(cover);
            Grid.SetColumn(info, 1);
            strip.Children.Add(info);
            Grid.SetColumn(action, 2);
            strip.Children.Add(action);

            var row = new Border
            {
                Padding = new(8),
                CornerRadius = new(12),
                Background = Tokens.PrimaryAt(0.035),
                Child = strip,
            };
            Motion.Pressable(row, 0.96);
            row.Tapped += (_, _) => model.ShowTab(InspectorTab.Brand);
            host.Child = row;
        }

        Rebuild();
        b.Add(() =>
        {
            // The key joins the id and the profile's Updated ticks, for example "b7|638…".
            // Re-saving the same brand changes the ticks and triggers a rebuild. A missing profile
            // leaves the ticks part empty, giving "b7|".
            string next = $"{model.Brand.BrandId}|{Brands.Get(model.Brand.BrandId)?.Updated.Ticks}";
            if (next == key) return;
            key = next;
            Rebuild();
        });
        return host;
    }
}
