/*
 * Builds the Free-plan branding card: an app icon, a title, a detail line describing what exported
 * videos will include, a link that records an upgrade reason for the branding feature, and a
 * switch for the opening intro. The switch reads and writes the "branding.opening" setting, and
 * each change rewrites the detail line from Effective, so the switch and the text describe the
 * same stored value. Needed tells callers whether to show the card, which is only when the current
 * plan is Free.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Alletra.App.UI.Share;
using Alletra.App.Theme;
using Alletra.App.UI.PlanViews;
using Alletra.Core;
using Windows.UI.Text;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>The "Made with Alletra" card and the "Export without branding on any paid plan" link, only on Free.</summary>
internal static class BrandingRow
{
    /// <summary>
    /// Evaluated on every read, so it reflects the plan at the moment of the check rather than when
    /// the card was built.
    /// </summary>
    public static bool Needed => Billing.Current == Core.Plan.Free;

    /// <summary>The card with the intro switch and the upgrade link.</summary>
    public static FrameworkElement Build(Binder binder)
    {
        var icon = new Image
        {
            Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Center,
            Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "Alletra-256.png"))) { DecodePixelWidth = 96 },
        };
        // Starts empty and is filled by RefreshDetail at build time and after each toggle.
        var detail = UI.Text("", 11, foreground: Tokens.SecondaryText);
        var title = UI.Text("Made with Alletra", 12.5, UI.Semibold);
        detail.TextWrapping = TextWrapping.Wrap;
        var link = PlanKit.Link("Export without branding on any paid plan",
            () => Billing.Shared.Upgrade = new Core.UpgradeReason.ForFeature(Core.Feature.Branding), 11);
        link.HorizontalAlignment = HorizontalAlignment.Left;
        var copy = UI.VStack(2, title, detail, link);
        copy.VerticalAlignment = VerticalAlignment.Center;

        void RefreshDetail() => detail.Text = Effective();
        var appearance = SettingsChrome.Switch(() => Settings.Get("branding.opening", true),
            on => { Settings.Set("branding.opening", on); RefreshDetail(); });
        AutomationProperties.SetName(appearance, "Alletra opening");
        ToolTipService.SetToolTip(appearance, "The one-second logo reveal before your video");
        // The switch carries the value now; this label just names what it controls.
        var opening = UI.HStack(8, UI.Text("Alletra intro", 12), appearance);
        opening.VerticalAlignment = VerticalAlignment.Center;
        // Fills the detail line once up front; otherwise it would stay empty until the first
        // toggle.
        RefreshDetail();

        // Columns: icon at its natural width, the text taking all remaining space, and the intro
        // switch at its natural width.
        var card = new Grid { ColumnSpacing = 12, Padding = new Thickness(12), CornerRadius = new CornerRadius(10), Background = Tokens.PrimaryAt(0.05) };
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.Children.Add(icon);
        Grid.SetColumn(copy, 1);
        card.Children.Add(copy);
        Grid.SetColumn(opening, 2);
        card.Children.Add(opening);
        return card;
    }

    /// <summary>The detail line for the current intro setting.</summary>
    internal static string Effective()
    {
        // Defaults to true like the switch, so an unset setting shows both an enabled switch and
        // the intro wording.
        return Settings.Get("branding.opening", true)
            ? "Starts with a one-second Alletra intro, shows a small badge, ends on the Alletra card."
            : "Shows a small badge and ends on the Alletra card.";
    }
}
