using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The set of shapes the video will be made in.
///
/// One shape is the main one; each extra shape (vertical, square…) sits beside it as its own pill and keeps
/// its own choice of whether the screen fills the frame and follows the cursor.
/// </summary>
internal sealed class FormatBar : StackPanel
{
    private readonly EditorModel model;
    private string shown = "";

    public FormatBar(EditorModel model)
    {
        this.model = model;
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
        Spacing = 4;
    }

    public void Refresh()
    {
        // The key sums up everything the bar draws from, so a rebuild happens only when one of
        // them changes; without it every refresh would clear and recreate the pills, dropping
        // hover state and any open flyout.
        string key = $"{model.Style.Aspect}|{model.ActiveFormat}|" +
                     string.Join(",", model.Formats.Select(f => $"{f.Aspect}:{f.Fill}")) + "|" +
                     model.Bundle.Input.AreaSize;
        // Returns early when nothing the bar shows has changed since the last build.
        if (key == shown) return;
        shown = key;
        Children.Clear();

        var main = model.Style.Aspect;
        var mainPill = Pill(main, OutputAspectInfo.Short(main),
            model.ActiveFormat is null, () => model.SetActiveFormat(null),
            "Main format — right-click to change");
        // The main format is the only style of the video itself, so it keeps the full set of shapes.
        mainPill.RightTapped += (_, e) => MainMenu().ShowAt(mainPill, e.GetPosition(mainPill));
        // With no other format to switch to, a plain tap opens the same menu.
        mainPill.Tapped += (_, _) =>
        {
            // Once extra formats exist, a tap only selects the main shape and the menu stays on
            // right-click.
            if (model.Formats.Count == 0)
                MainMenu().ShowAt(mainPill, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft });
        };
        Children.Add(mainPill);

        // Each extra format gets a pill in list order; its tap makes it the active one, and
        // selecting the main pill passes null.
        foreach (var version in model.Formats)
        {
            var pill = Pill(version.Aspect, OutputAspectInfo.Short(version.Aspect),
                model.ActiveFormat == version.Aspect, () => model.SetActiveFormat(version.Aspect),
                OutputAspectInfo.Title(version.Aspect) + " · " + OutputAspectInfo.UseCase(version.Aspect));
            // A shape that is not the main one carries its own screen treatment.
            pill.RightTapped += (_, e) => VersionMenu(version).ShowAt(pill, e.GetPosition(pill));
            Children.Add(pill);
        }

        // Auto, the main shape and shapes already added are left out, so the same shape can never
        // be added twice; when nothing is left the plus button is not drawn at all.
        var available = Enum.GetValues<OutputAspect>()
            .Where(a => a != OutputAspect.Source && a != main && model.Formats.All(f => f.Aspect != a))
            .ToList();
        if (available.Count > 0)
        {
            var plus = new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
                Background = Tokens.PrimaryAt(0.07),
                Child = UI.Icon("plus", 10),
            };
            ((VectorIcon)plus.Child).FontWeight = UI.Bold;
            ToolTipService.SetToolTip(plus, "Make another shape of this video — vertical, square…");
            Motion.Hover(plus, () => plus.Background = Tokens.PrimaryAt(0.12), () => plus.Background = Tokens.PrimaryAt(0.07));
            Motion.Pressable(plus, 0.96);
            plus.Tapped += (_, _) =>
            {
                var menu = new MenuFlyout();
                // A disabled first item acts as a heading for the list below it.
                menu.Items.Add(new MenuFlyoutItem { Text = "Add a format", IsEnabled = false });
                // The list is taken when the bar was built; a format added elsewhere changes the
                // key, so the bar and this list are rebuilt together.
                foreach (var aspect in available)
                    menu.Items.Add(TopBar.Item(OutputAspectInfo.Title(aspect) + " — " + OutputAspectInfo.UseCase(aspect),
                        null, () => model.AddFormat(aspect)));
                menu.ShowAt(plus, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft });
            };
            plus.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            Children.Add(plus);
        }

        // How the screen sits in a shape that is not the main one. It is a choice each shape makes for itself
        // — a vertical version can follow the cursor while the square one keeps the whole screen.
        var active = model.ActiveVersion;
        // The fill toggle shows only while an extra format is active, since the main shape has no
        // fill choice here.
        if (active is not null)
        {
            Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 1,
                Height = 16,
                Background = Tokens.Hairline,
                Margin = new Microsoft.UI.Xaml.Thickness(4, 0, 4, 0),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            });
            var fill = active.Fill;
            Microsoft.UI.Xaml.Controls.Border how;
            how = new Microsoft.UI.Xaml.Controls.Border
            {
                Height = 24,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
                Padding = new Microsoft.UI.Xaml.Thickness(9, 0, 9, 0),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                Background = fill ? Tokens.AccentAt(0.25) : Tokens.AccentAt(0.08),
                Child = UI.HStack(6, UI.Icon(fill ? "scope" : "rectangle.inset.filled", 11),
                    UI.Text(fill ? "Follows cursor" : "Whole screen", 11, UI.Medium)),
            };
            ToolTipService.SetToolTip(how,
                fill ? "The screen fills the frame and follows your cursor. Click to show the whole screen instead."
                     : "The whole screen sits on your background. Click to fill the frame and follow the cursor.");
            Motion.Pressable(how, 0.96);
            // Flips the value held in the model rather than the captured one, so repeated taps
            // alternate even before the bar is rebuilt.
            how.Tapped += (_, _) => model.UpdateFormat(active.Aspect, x => x.Fill = !x.Fill);
            Children.Add(how);
        }
    }

    /// <summary>
    /// Builds one selectable pill: a small outline of the shape's proportion beside its short name.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Border Pill(OutputAspect aspect, string label, bool selected, Action choose, string tooltip)
    {
        // The shape of the video itself, drawn as a rectangle of that proportion — the same drawing the
        // format picker uses, so the two always read as the same idea.
        double ar = OutputAspectInfo.Ratio(aspect, new Size(16, 10));
        var shape = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            StrokeThickness = 1.4,
            RadiusX = 2,
            RadiusY = 2,
            Stroke = selected ? Tokens.White : Tokens.PrimaryAt(0.55),
            Width = ar >= 1 ? 13 : Math.Max(5, 13 * ar),
            Height = ar >= 1 ? Math.Max(5, 13 / ar) : 13,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        var text = UI.Text(label, 11.5, UI.Semibold, selected ? Tokens.White : Tokens.PrimaryAt(0.60), true);
        var row = UI.HStack(6,
            new Microsoft.UI.Xaml.Controls.Grid { Width = 14, Height = 14, Children = { shape } },
            text);
        row.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        var body = new Microsoft.UI.Xaml.Controls.Border
        {
            Height = 26,
            Padding = new Microsoft.UI.Xaml.Thickness(10, 0, 10, 0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(13),
            Child = row,
            Background = selected ? Tokens.AccentBrush : Tokens.Clear,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        // A selected pill keeps its accent background, so only unselected pills react to hover.
        if (!selected)
            Motion.Hover(body, () =>
            {
                body.Background = Tokens.PrimaryAt(0.07);
                text.Foreground = Tokens.PrimaryAt(0.85);
            }, () =>
            {
                body.Background = Tokens.Clear;
                text.Foreground = Tokens.PrimaryAt(0.60);
            });
        ToolTipService.SetToolTip(body, tooltip);
        Motion.Pressable(body, 0.96);
        body.Tapped += (_, _) => choose();
        return body;
    }

    /// <summary>
    /// Lists every shape, Auto included, with the current main one checked; picking one edits the
    /// video's style.
    /// </summary>
    private MenuFlyout MainMenu()
    {
        var menu = new MenuFlyout();
        foreach (var aspect in Enum.GetValues<OutputAspect>())
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = OutputAspectInfo.Title(aspect) + " — " + OutputAspectInfo.UseCase(aspect),
                IsChecked = model.Style.Aspect == aspect,
            };
            item.Click += (_, _) => model.EditStyle(s => s.Aspect = aspect);
            menu.Items.Add(item);
        }
        return menu;
    }

    private MenuFlyout VersionMenu(FormatVersion version)
    {
        var menu = new MenuFlyout();
        // A shape that is not the main one carries its own screen treatment — here it can be switched
        // between filling the frame and showing the whole screen, or the shape removed.
        var fill = new ToggleMenuFlyoutItem { Text = "Fill Frame & Follow Cursor", IsChecked = version.Fill };
        // Toggles from the model's current value, not from the value the menu was opened with.
        fill.Click += (_, _) => model.UpdateFormat(version.Aspect, x => x.Fill = !x.Fill);
        menu.Items.Add(fill);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(TopBar.Item("Remove " + OutputAspectInfo.Short(version.Aspect), null,
            () => model.RemoveFormat(version.Aspect)));
        return menu;
    }
}
