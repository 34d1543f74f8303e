/*
 * Builds the library view's shared pieces: a project name with its search hits tinted in the
 * accent colour, an animated placeholder for empty lists, and a floating bar of bulk actions for
 * the current selection. Each builder is static and returns a fresh element; callers pass
 * callbacks, which run only when the user acts.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Alletra.App.Theme;
using System.Numerics;

namespace Alletra.App.UI.Library;

using UI = Alletra.App.Theme.UI;

internal static class LibraryUI
{
    /// <summary>
    /// Matching is ordinal and case-insensitive, and hits from different tokens may overlap, since
    /// they are merged into one per-character mask.
    /// </summary>
    public static TextBlock HighlightedName(string name, string query)
    {
        var text = UI.Text("", 13, UI.Semibold);

        // Collect match ranges for each token, then walk the string once.
        var tokens = query.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // A query of only spaces (or empty) gives no tokens, so the plain name is shown
        // unhighlighted.
        if (tokens.Length == 0)
        {
            text.Text = name;
            return text;
        }

        var highlight = new bool[name.Length];
        foreach (var token in tokens)
        {
            int from = 0, hit;
            while ((hit = name.IndexOf(token, from, System.StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                for (int i = hit; i < hit + token.Length; i++) highlight[i] = true;
                // Resuming after the hit means one token's matches never overlap each other.
                from = hit + token.Length;
            }
        }

        // Each pass emits one maximal run of characters sharing a highlight state; for "Band Demo"
        // and query "ba de" the runs are "Ba", "nd ", "De", "mo". An empty name yields a block
        // with no inlines.
        int start = 0;
        while (start < name.Length)
        {
            int end = start;
            while (end < name.Length && highlight[end] == highlight[start]) end++;

            var run = new Run { Text = name.Substring(start, end - start) };
            if (highlight[start])
            {
                run.Foreground = Tokens.AccentText;
            }
            text.Inlines.Add(run);
            start = end;
        }
        return text;
    }

    /// <summary>
    /// The optional button is added only when both its label and its callback are given.
    /// </summary>
    public static FrameworkElement EmptyState(string symbol, string title, string message,
                                              string? action = null, System.Action? onAction = null)
    {
        var badge = new Border
        {
            Width = 64, Height = 64,
            CornerRadius = new CornerRadius(32),
            Background = Tokens.PrimaryAt(0.06),
            Child = UI.Icon(symbol, 26, Tokens.SecondaryText),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var heading = UI.Text(title, 14, UI.Semibold); heading.HorizontalAlignment = HorizontalAlignment.Center;
        var body = UI.Wrap(UI.Text(message, 12, foreground: Tokens.SecondaryText));
        body.TextAlignment = TextAlignment.Center; body.MaxWidth = 250;
        body.HorizontalAlignment = HorizontalAlignment.Center;

        var stack = UI.VStack(8, badge, heading, body);
        if (action != null && onAction != null)
        {
            var row = UI.SecondaryButton(action, onAction);
            row.HorizontalAlignment = HorizontalAlignment.Center;
            row.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(row);
        }

        stack.Padding = new Thickness(0, 72, 0, 40);
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        // Motion.Enter runs once the stack is in the tree, starting it from an 8-unit vertical
        // offset.
        stack.Loaded += (_, __) => Motion.Enter(stack, new Vector3(0, 8, 0), response: 0.5, damping: 0.9, delay: 0);
        return stack;
    }

    public static Border SelectionBar(int count, bool all, System.Action clear,
                                      System.Action selectAll, System.Action export, System.Action trash)
    {
        // Leading dismiss affordance; the tooltip names the Esc shortcut.
        var closer = new Border
        {
            Width = 28, Height = 28,
            CornerRadius = new CornerRadius(14),
            Background = Tokens.PrimaryAt(0.08),
            Child = UI.Icon("xmark", 10, Tokens.Primary),
        };
        ToolTipService.SetToolTip(closer, "Clear selection (Esc)");
        // Marking the tap handled keeps it from also reaching the elements beneath the bar.
        closer.Tapped += (_, e) => { e.Handled = true; clear(); };
        Motion.Pressable(closer, 0.96);

        var label = UI.Wrap(UI.Text($"{count} selected", 13, UI.Semibold));
        // When everything is already selected, the label reads "All Selected" in secondary text,
        // but it still invokes selectAll.
        var selectBtn = UI.Button(UI.Text(all ? "All Selected" : "Select All", 12, UI.Medium,
                                          all ? Tokens.SecondaryText : Tokens.Primary),
                                  selectAll, Tokens.Clear, Tokens.PrimaryAt(0.08),
                                  15, 30, new Thickness(12, 0, 12, 0));
        var exportBtn = UI.Button(UI.HStack(6, UI.Icon("square.and.arrow.up", 12, Tokens.White),
                                            UI.Text("Export", 12, UI.Semibold, Tokens.White)),
                                  export, Tokens.AccentBrush,
                                  new SolidColorBrush(UI.Blend(Tokens.Accent, Microsoft.UI.Colors.White, 0.10)),
                                  15, 30, new Thickness(14, 0, 14, 0), 0.97);
        var red = new SolidColorBrush(Tokens.RecordRed);
        var trashIcon = UI.Icon("trash", 12, Tokens.Primary);
        var trashText = UI.Text("Delete", 12, UI.Medium);
        var trashBtn = UI.Button(UI.HStack(6, trashIcon, trashText), trash, Tokens.Clear,
                                 Tokens.Fixed(Tokens.RecordRed, 0.10), 15, 30,
                                 new Thickness(12, 0, 12, 0), tooltip: "Move to Recycle Bin");
        // On hover, the delete icon and label turn red, and leaving restores both to the primary
        // colour.
        trashBtn.PointerEntered += (_, __) => { trashIcon.Foreground = red; trashText.Foreground = red; };
        trashBtn.PointerExited += (_, __) => { trashIcon.Foreground = Tokens.Primary; trashText.Foreground = Tokens.Primary; };

        var row = UI.HStack(10, closer, label, UI.Divider(vertical: true, length: 18), selectBtn, exportBtn, trashBtn);
        // Each child is centred vertically, so items of different heights line up.
        foreach (FrameworkElement child in row.Children)
            child.VerticalAlignment = VerticalAlignment.Center;

        // The Z translation of 32 gives the ThemeShadow its depth, so the bar floats above the
        // list; it is pinned bottom-centre, 22 units above the edge.
        return new Border
        {
            CornerRadius = new CornerRadius(22),
            Background = Tokens.Panel,
            BorderBrush = Tokens.PrimaryAt(0.10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 7, 8, 7),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 22),
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 32),
        };
    }

    /// <summary>
    /// Zero or negative lengths read "Empty" rather than a zero time.
    /// </summary>
    public static string Duration(double seconds) => seconds <= 0 ? "Empty" : UI.Time(seconds);

    public static FontWeight Weight(bool on) => on ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
}
