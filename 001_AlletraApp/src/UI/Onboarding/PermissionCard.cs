/*
 * Builds one row of the permissions page: a 40-pixel icon tile, a title with an optional
 * "Required" tag, a wrapped description, and a right-hand slot whose content follows the
 * permission state. The constructor lays these out in a three-column grid: auto-sized tile,
 * star-sized text, auto-sized action. It also keeps the rim and tile-fill brushes, so later
 * changes recolour them in place. Set is the only place the state changes; it updates the tile,
 * tag, rim and action together, and plays a short pulse when a known state turns into Granted.
 */
namespace Alletra.App.UI.Onboarding;

using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using Microsoft.UI.Xaml.Input; using Microsoft.UI.Xaml.Automation; using Windows.UI.Text; using System.Threading.Tasks;
using Theme; using Core;

/// <summary>One capability on the permissions page: a monochrome tile, its name, what it is for, and the control that opens its panel.</summary>
sealed class PermissionCard : ChildGrid
{
    readonly string symbol;
    readonly bool required;
    readonly Action grant, openSettings;
    /// <summary>
    /// The 40×40 size matters to the CenterPoint set in the constructor, which must stay at half of
    /// it.
    /// </summary>
    readonly Border tile = new() { Width = 40, Height = 40, CornerRadius = new CornerRadius(11) };
    readonly Border requiredTag;
    readonly TextBlock detailText;
    readonly ContentControl action = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, IsTabStop = false };
    /// <summary>
    /// Rim and fill are kept as brush instances so Set and the tint animation can change their
    /// Color without replacing the brush.
    /// </summary>
    readonly Microsoft.UI.Xaml.Media.SolidColorBrush rim = new(Mono.Line.Color);
    readonly Microsoft.UI.Xaml.Media.SolidColorBrush tileFill = new(Mono.TileColor);
    /// <summary>
    /// Null until the first Set, so that first call never matches the early-return check and always
    /// builds the visuals.
    /// </summary>
    PermissionState? state;
    public PermissionState? State => state;

    /// <summary>
    /// grant is wired to the action shown while the state is NotDetermined; openSettings is used
    /// for every other state that is not Granted.
    /// </summary>
    public PermissionCard(string symbol, string title, string detail, bool required, Action grant, Action openSettings)
    {
        this.symbol = symbol;
        this.required = required;
        this.grant = grant;
        this.openSettings = openSettings;
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(14, 12, 14, 12);
        Background = Mono.Surface;
        BorderBrush = rim;
        BorderThickness = new Thickness(1);
        tile.Background = tileFill;
        tile.Child = UI.Icon(symbol, 17, Tokens.WhiteAt(0.85));
        ((VectorIcon)tile.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((VectorIcon)tile.Child).VerticalAlignment = VerticalAlignment.Center;
        // Centre of the 40×40 tile, so the 0.7-to-1 scale pulse in Set grows from the middle
        // instead of the top-left corner.
        tile.CenterPoint = new System.Numerics.Vector3(20, 20, 0);

        requiredTag = new Border { Background = Mono.Tile, CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 2, 6, 2),
            Child = Kit.T("Required", 10, UI.Semibold, Tokens.WhiteAt(0.75)) };
        var head = UI.HStack(6, Kit.T(title, 14, UI.Semibold), requiredTag);
        foreach (var e in head.Children.OfType<FrameworkElement>()) e.VerticalAlignment = VerticalAlignment.Center;
        detailText = Kit.T(detail, 12, null, Mono.Secondary);
        detailText.TextWrapping = TextWrapping.Wrap;
        var body = UI.VStack(2, head, detailText);
        body.VerticalAlignment = VerticalAlignment.Center;
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(tile);
        Grid.SetColumn(body, 1); grid.Children.Add(body);
        Grid.SetColumn(action, 2); grid.Children.Add(action);
        Child = grid;
        AutomationProperties.SetName(this, title);
    }

    /// <summary>
    /// Returns early when the state is unchanged, so repeated refreshes do not rebuild the action
    /// or restart its fade. first suppresses the pulse.
    /// </summary>
    public void Set(PermissionState next, bool first)
    {
        var previous = state;
        if (previous == next) return;
        state = next;
        var allowed = next == PermissionState.Granted;
        tileFill.Color = allowed ? Microsoft.UI.Colors.White : Mono.TileColor;
        tile.Child = UI.Icon(allowed ? "checkmark" : symbol, allowed ? 16 : 17,
                             allowed ? Tokens.Black : Tokens.WhiteAt(0.85));
        ((VectorIcon)tile.Child).FontWeight = UI.Semibold;
        ((VectorIcon)tile.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((VectorIcon)tile.Child).VerticalAlignment = VerticalAlignment.Center;
        // The tag shows only for a required card that is not yet granted; optional cards never
        // show it.
        requiredTag.Visibility = required && !allowed ? Visibility.Visible : Visibility.Collapsed;
        rim.Color = allowed ? Tokens.WithAlpha(Microsoft.UI.Colors.White, 0.18) : Mono.Line.Color;
        action.Content = ActionFor(next);
        // The pulse needs a later call, a granted state and an earlier known state. For example,
        // NotDetermined followed by Granted on a refresh pulses, but a first Set(Granted) does
        // not.
        if (!first && allowed && previous is not null)
        {
            tile.Scale = new System.Numerics.Vector3(0.7f, 0.7f, 1);
            Motion.Spring(tile, "Scale", System.Numerics.Vector3.One, response: 0.45, damping: 0.45);
            BorderThickness = new Thickness(1.5);
            Motion.Tint(rim, Tokens.WithAlpha(Microsoft.UI.Colors.White, 0.7), 0.25);
            // After 500 ms the rim fades back to the 0.18-alpha white and the 1-pixel border that
            // line up with the settled granted look set above.
            Kit.After(DispatcherQueue, 500, () => { Motion.Tint(rim, Tokens.WithAlpha(Microsoft.UI.Colors.White, 0.18), 0.9); BorderThickness = new Thickness(1); });
        }
    }

    /// <summary>
    /// Granted gets a plain label, NotDetermined gets an Allow button calling grant, and every
    /// other state gets Open Settings.
    /// </summary>
    FrameworkElement ActionFor(PermissionState s)
    {
        FrameworkElement view = s switch
        {
            PermissionState.Granted => Kit.T("Allowed", 12.5, UI.Semibold, Tokens.WhiteAt(0.7)),
            PermissionState.NotDetermined => Kit.CardButton("Allow", prominent: true, grant),
            _ => Kit.CardButton("Open Settings", prominent: true, openSettings),
        };
        // Each new action starts transparent and fades in over 0.2, so a state change never swaps
        // it abruptly.
        view.Opacity = 0; Motion.Fade(view, 1, 0.2);
        return view;
    }

    /// <summary>
    /// Null whenever the slot holds something other than a HandBorder, such as the Allowed text.
    /// </summary>
    public HandBorder? Button => action.Content as HandBorder;
}
