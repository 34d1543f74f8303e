/*
 * Builds a diagnostic window showing every icon name from Theme.Icons in alphabetical order,
 * twelve cells per row, each with the icon at 36, 16 and 12 units and its name beneath. Run does
 * nothing and returns false unless the variable is exactly "1"; otherwise it shows the window and
 * returns true.
 */
using System.Linq;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App;

/// <summary>
/// `ALLETRA_ICONSHEET=1`: every icon in the set on a grid, by name and at three sizes, on the
/// dark theme.
/// </summary>
internal static class IconSheet
{
    public static bool Run()
    {
        if (Environment.GetEnvironmentVariable("ALLETRA_ICONSHEET") != "1")
        {
            return false;
        }

        var window = new Window { Title = "Alletra icons" };
        var root = new Grid { Background = Theme.Tokens.Window, Padding = new Thickness(16), RequestedTheme = ElementTheme.Dark };
        var cols = new StackPanel { Spacing = 14 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        var rows = new List<StackPanel> { row };
        var names = Theme.Icons.Names().OrderBy(n => n).ToList();
        var i = 0;
        foreach (var n in names)
        {
            // A name whose icon fails is logged with that name and skipped, so one bad icon does
            // not stop the sheet; its half-built cell is never added to the row.
            try
            {
                var cell = new StackPanel { Width = 96, Spacing = 4 };
                var tile = new Border
                {
                    Width = 56, Height = 56, Background = Theme.Tokens.PrimaryAt(0.06), CornerRadius = new CornerRadius(8),
                    Child = Theme.UI.Icon(n, 36),
                };
                var lights = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
                lights.Children.Add(Theme.UI.Icon(n, 16));
                lights.Children.Add(Theme.UI.Icon(n, 12));
                var label = Theme.UI.Text(n, 8.5, color: Theme.Tokens.SecondaryText);
                label.TextWrapping = TextWrapping.Wrap;
                label.TextAlignment = TextAlignment.Center;
                cell.Children.Add(tile);
                tile.HorizontalAlignment = HorizontalAlignment.Center;
                cell.Children.Add(lights);
                cell.Children.Add(label);
                row.Children.Add(cell);
            }
            catch (Exception e)
            {
                CrashLog.Write("icon sheet", e, n);
            }

            // i counts every name, failed ones included, so a row can hold fewer than twelve
            // cells. Example: 25 names give rows of 12, 12 and 1; exactly 24 leaves a trailing
            // empty row.
            if (++i % 12 == 0)
            {
                row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
                rows.Add(row);
            }
        }

        foreach (var r in rows)
        {
            cols.Children.Add(r);
        }

        // The ScrollViewer lets rows that do not fit the 1880x1020 window scroll.
        root.Children.Add(new ScrollViewer { Content = cols });
        window.Content = root;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1880, 1020));
        window.Activate();
        return true;
    }
}
