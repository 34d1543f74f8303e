/*
 * Builds two keyboard-driven overlay sheets for the editor: a searchable command palette and a
 * read-only shortcuts reference. The palette keeps three pieces of state that its local functions
 * share: the filtered commands, the row visuals built from them (same order), and the index of the
 * highlighted row. Each text change runs a rebuild that refilters, recreates the rows and resets
 * the highlight. Arrow keys and pointer hover move that index, and Enter or a tap runs the chosen
 * command. The shortcuts sheet lays a fixed table of key and action pairs into a two-column grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Alletra.App.Theme;
using static Alletra.App.Theme.Tokens;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Editor;

/// <summary>
/// Shortcut may be null, in which case the row gets no third-column text; Run is invoked only after
/// the palette sheet has been closed.
/// </summary>
internal sealed record PaletteCommand(string Title, string Symbol, string? Shortcut, Action Run);

internal static class CommandPalette
{
    public static void Show(OverlayHost host, IReadOnlyList<PaletteCommand> commands)
    {
        var search = new TextBox
        {
            PlaceholderText = "Type a command…", FontSize = 16, FontFamily = Font,
            BorderThickness = new Thickness(0), Background = Clear, Padding = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var list = new StackPanel { Spacing = 1, Padding = new Thickness(6, 4, 6, 8) };

        var head = new Grid { Padding = new Thickness(16), ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(Icon("magnifyingglass", 15, SecondaryText));
        Grid.SetColumn(search, 1);
        head.Children.Add(search);
        var scroller = new ScrollViewer { Content = list, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var root = VStack(0, head, Divider(), scroller);

        // Declared before the handlers so they can close the sheet; it stays null until Present
        // returns, hence the null-conditional calls.
        Sheet? sheet = null;
        var shown = new List<PaletteCommand>();
        // Kept index-aligned with shown, so highlighted picks both the visuals and the command
        // that Enter runs.
        var rows = new List<(Border Row, VectorIcon Icon, TextBlock Title, TextBlock? Shortcut)>();
        var highlighted = 0;

        void Highlight()
        {
            // Recolours every row on each call rather than only the old and new ones, so no stale
            // highlight survives a rebuild or a jump.
            for (int r = 0; r < rows.Count; r++)
            {
                var on = r == highlighted;
                var (row, icon, title, shortcut) = rows[r];
                row.Background = on ? AccentAt(0.85) : Clear;
                icon.Foreground = on ? White : SecondaryText;
                title.Foreground = on ? White : Primary;
                if (shortcut != null) shortcut.Foreground = on ? WhiteAt(0.85) : SecondaryText;
            }
            // Guards the empty list, where highlighted is 0 but there is no row to scroll to.
            if (highlighted < rows.Count)
                rows[highlighted].Row.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true });
        }

        void Choose(PaletteCommand c)
        {
            // Closing first means the command runs with the palette already gone, for example when
            // it opens another sheet.
            sheet?.Close();
            c.Run();
        }

        void Rebuild()
        {
            // Every space-separated word must appear somewhere in the title, in any order and
            // ignoring case, so "mark add" matches a title "Add marker". Empty or blank text gives
            // no words, and All on none is true, so every command shows.
            var words = search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            shown.Clear();
            shown.AddRange(commands.Where(c => words.All(w => c.Title.Contains(w, StringComparison.OrdinalIgnoreCase))));
            // Any edit of the search text moves the highlight back to the first match.
            list.Children.Clear(); rows.Clear(); highlighted = 0;
            for (int i = 0; i < shown.Count; i++)
            {
                var c = shown[i];
                var icon = Icon(c.Symbol, 13, SecondaryText);
                var title = Text(c.Title, 13);
                var shortcut = c.Shortcut == null ? null : Text(c.Shortcut, 11, Medium, SecondaryText);
                var body = new Grid { ColumnSpacing = 8 };
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                body.Children.Add(icon);
                Grid.SetColumn(title, 1);
                body.Children.Add(title);
                if (shortcut != null) { Grid.SetColumn(shortcut, 2); body.Children.Add(shortcut); }
                var row = new Border
                {
                    Padding = new Thickness(12, 9, 12, 9), CornerRadius = new CornerRadius(8),
                    Child = body, Background = Clear,
                };
                // The for variable is one variable shared by all iterations, so the hover lambda
                // needs this per-iteration copy; c is already declared inside the loop.
                int captured = i;
                row.PointerEntered += (_, _) => { highlighted = captured; Highlight(); };
                row.Tapped += (_, _) => Choose(c);
                rows.Add((row, icon, title, shortcut));
                list.Children.Add(row);
            }
            // The placeholder is not added to rows or shown, so Enter and the arrow keys see an
            // empty list.
            if (shown.Count == 0)
            {
                var none = Text("No matching commands", 13, null, SecondaryText);
                none.Margin = new Thickness(12, 9, 12, 9);
                list.Children.Add(none);
            }
            Highlight();
        }

        search.TextChanged += (_, _) => Rebuild();
        search.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case VirtualKey.Down:
                    // With no rows the index stays at 0, so Highlight colours nothing and Enter's
                    // check treats the index as out of range.
                    highlighted = Math.Max(0, Math.Min(rows.Count - 1, highlighted + 1)); Highlight(); e.Handled = true; break;
                // Clamps at the top; Down clamps at the last row, e.g. with 3 rows an index of 2
                // stays 2.
                case VirtualKey.Up:
                    highlighted = Math.Max(0, highlighted - 1); Highlight(); e.Handled = true; break;
                case VirtualKey.Enter:
                    // Handled is set even when nothing runs, so Enter never reaches other handlers
                    // while the palette has focus.
                    if (highlighted < shown.Count) Choose(shown[highlighted]); e.Handled = true; break;
                case VirtualKey.Escape:
                    sheet?.Close(); e.Handled = true; break;
            }
        };
        // Builds the initial full list before presenting, so the sheet opens already populated.
        Rebuild();
        sheet = host.Present(root, width: 520, top: 110, scrim: 0);
        // Focus after the sheet is in the tree.
        search.Loaded += (_, _) => search.Focus(FocusState.Programmatic);
    }
}

internal static class ShortcutsSheet
{
    /// <summary>
    /// Display order follows this array; two key labels come from HotKeys rather than literals.
    /// </summary>
    private static readonly (string Keys, string Action)[] Rows =
    {
        ("Space", "Play / pause (Shift: play the marked range)"), ("← →", "Step one frame (Shift: one second)"),
        ("Home / End", "Go to start / end"), ("J  K  L", "Shuttle back / stop / forward"),
        ("C", "Split at playhead"), ("B / A", "Blade / select tool"), ("Z", "Add zoom"),
        ("M / H", "Blur sensitive data / highlight an area"), ("Shift+F", "Freeze frame (2 s)"), ("Q / W", "Trim clip start / end to playhead"),
        ("I / O", "Mark in / out (Delete removes the range, Esc clears it)"),
        ("Shift+M", "Add marker"), ("Delete", "Delete selection"),
        ("1 2 3 4", "Show or hide the Zoom, Camera, Keys and Mask lanes"), ("Up / Down", "Previous / next edit point (or section, after a click on the rail)"), ("Shift+Z", "Fit timeline"),
        ("Ctrl+Z", "Undo"), ("Ctrl+Shift+Z", "Redo"), ("Ctrl+K", "Command menu"), ("Ctrl+G", "Go to time"), ("Ctrl+E", "Export"),
        ("Ctrl+3 … 9", "Brand, style, cursor, camera, motion, captions, audio"),
        ("Ctrl+Tab", "Next section (Shift: previous)"),
        ("Ctrl+Alt+I", "Show or hide the panel"),
        ("F", "Play full screen"),
        (HotKeys.RecordLabel, "New recording (anywhere)"),
        ("Ctrl+O", "Open a project"), (HotKeys.ProjectsLabel, "Open your projects (anywhere)"), ("F1", "Alletra Help"),
    };

    public static void Show(OverlayHost host)
    {
        var grid = new Grid { ColumnSpacing = 18, RowSpacing = 9 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < Rows.Length; i++)
        {
            // One auto-height row per entry, so a wrapped action text grows its own row.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var keys = new TextBlock { Text = Rows[i].Keys, FontFamily = Mono, FontSize = 12, FontWeight = Semibold, Foreground = Primary };
            var keyPill = new Border
            {
                Background = PrimaryAt(0.1), CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 3, 7, 3),
                Child = keys, HorizontalAlignment = HorizontalAlignment.Left,
            };
            var action = Text(Rows[i].Action, 13, null, SecondaryText); action.TextWrapping = TextWrapping.Wrap;
            action.VerticalAlignment = VerticalAlignment.Center;
            // Row i of the grid matches the RowDefinition just added for entry i.
            Grid.SetRow(keyPill, i); Grid.SetRow(action, i); Grid.SetColumn(action, 1);
            grid.Children.Add(keyPill); grid.Children.Add(action);
        }
        // Declared before the button so its click lambda can close the sheet once Present has
        // assigned it.
        Sheet? sheet = null;
        var done = AccentButton("Done", () => sheet?.Close(), 28);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        var root = VStack(18, Text("Keyboard Shortcuts", 18, Bold),
            new ScrollViewer { Content = grid, MaxHeight = 520 }, done);
        root.Padding = new Thickness(24);
        sheet = host.Present(root, width: 600, top: null, scrim: 0);
    }
}
