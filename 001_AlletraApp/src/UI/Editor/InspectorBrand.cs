using System;
using System.Collections.Generic;
using System.Linq;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.Core;
using Microsoft.UI.Xaml;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>The video's overall look — sitting where an element and its colours would be.
/// Picking a look here is what later commands follow: a caption or title shown with no
/// style of its own takes it, and the graphics Alletra designs keep to it too.</summary>
static class InspectorBrand
{
    public static UIElement Build(EditorModel model, Binder b)
    {
        var root = UI.VStack(22);
        root.Margin = new Thickness(-4, 16, -4, 0);

        // The region rebuilds only when this key changes: the brand count, each brand's id with
        // its last-updated ticks (so an edit to a saved brand counts), the chosen brand id, and
        // the accent.
        root.Children.Add(InspectorParts.Region(b,
            () => (
                Brands.All.Count,
                string.Join(",", Brands.All.Select(x => x.Id + x.Updated.Ticks)),
                model.Brand.BrandId, model.Brand.Accent),
            inner =>
            {
                var body = UI.VStack(22, Current(model), Shelf(model, inner));
                // The "follows" list appears only when the chosen id resolves to a saved brand,
                // not for an unsaved starter look or for no brand.
                if (Brands.Get(model.Brand.BrandId) is not null) body.Children.Add(Follows());
                return body;
            }));

        root.Children.Add(Adjust(model, b));

        // A brand studied while this panel is up is lifted into the look at once.
        Action changed = () => b.Refresh();
        root.Loaded += (_, _) => Brands.Changed += changed;
        root.Unloaded += (_, _) => Brands.Changed -= changed;
        return root;
    }

    // The caption above a field.
    static global::Microsoft.UI.Xaml.Controls.TextBlock FieldLabel(string text) =>
        UI.Text(text, 11, UI.Semibold, Tokens.SecondaryText);

    /// <summary>What the look is right now — the saved brand's cover, with a way to
    /// open it, or a word that nothing is on and the ways to get a brand.</summary>
    static UIElement Current(EditorModel model)
    {
        var brand = Brands.Get(model.Brand.BrandId);
        if (brand is not null)
        {
            // Choosing the look's frame opens that brand — a trailing pencil on it is
            // a button inside a button, said twice while changing nothing.
            var cover = new BrandCover(brand, BrandCover.Look.Card) { Height = 128 };
            var edit = new global::Microsoft.UI.Xaml.Controls.Border
            {
                Background = Tokens.BlackAt(0.45), CornerRadius = new CornerRadius(11),
                Padding = new Thickness(8, 0, 8, 0), Height = 22,
                HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Right,
                VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Top,
                Margin = new Thickness(8),
                Child = UI.Text("Edit brand", 10.5, UI.Semibold, Tokens.White),
            };
            // Edit is a label drawn over the cover, not a button of its own, so the whole frame is
            // the single tap target.
            var frame = new global::Microsoft.UI.Xaml.Controls.Grid { Children = { cover, edit } };
            global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(frame, $"Open {brand.Name} in Brands");
            Motion.Pressable(frame);
            frame.Tapped += (_, _) => BrandsWindow.Show(brand.Id);
            return UI.VStack(10, frame, UI.VStack(3, UI.Text(brand.Name, 15, UI.Bold),
                UI.Wrap(UI.Text(Summary(brand), 11.5, null, Tokens.SecondaryText))));
        }

        var icon = new global::Microsoft.UI.Xaml.Controls.Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(10),
            Background = Tokens.AccentAt(0.14),
            Child = UI.Icon("paintpalette", 18, Tokens.AccentBrush),
        };
        return new global::Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            Background = Tokens.Field,
            Child = UI.VStack(10,
                IconBeside(icon, UI.VStack(2,
                    UI.Text("No brand on this video", 13.5, UI.Semibold),
                    UI.Wrap(UI.Text("Pick one below, or teach Alletra yours from your website.", 11.5, null, Tokens.SecondaryText)))),
                UI.AccentButton("Add your brand", () => BrandsWindow.Show(), 31, "sparkles")),
        };
    }

    /// <summary>An icon with the text it leads, in two columns — the icon at its own
    /// width, the text wrapping in what is left.</summary>
    static global::Microsoft.UI.Xaml.Controls.Grid IconBeside(FrameworkElement icon, FrameworkElement text)
    {
        var grid = new global::Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        icon.VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Top;
        grid.Children.Add(icon);
        global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>One line naming what a brand brings — the fonts it settled on and how
    /// many colours, so two brands can be told apart without opening either.</summary>
    static string Summary(BrandProfile b)
    {
        // Five base colours are always counted, plus one if a second accent is set, plus any
        // extras: a brand with a second accent and two extras shows 8 colours.
        int colours = 5 + (b.Colors.Accent2 is null ? 0 : 1) + b.Colors.Extras.Count;
        // One family name is shown when display and body fonts match; otherwise both are shown
        // joined with a plus sign.
        string type = b.Display.Family == b.Body.Family ? b.Display.Family : b.Display.Family + " + " + b.Body.Family;
        var bits = new List<string> { type, $"{colours} colours" };
        if (b.Voice.Tone.Length > 0 || b.Must.Count > 0) bits.Add("voice and rules");
        if (b.Logo is not null) bits.Add("logo");
        return string.Join(" · ", bits);
    }

    /// <summary>Yours first, then the looks — the shelf to start from until a brand
    /// exists, and the place every brand lands once it is one.</summary>
    static UIElement Shelf(EditorModel model, Binder b)
    {
        var root = UI.VStack(10);

        if (Brands.All.Count > 0)
        {
            root.Children.Add(FieldLabel("Your brands"));
            var mine = Brands.All.Select(x => Tile(
                x.Name, model.Brand.BrandId == x.Id,
                new BrandCover(x, BrandCover.Look.Thumb), () => Apply(model, x))).ToList();
            // Once any brand exists, the New tile sits after your brands; before that it goes
            // after the starter looks instead, so it always appears exactly once.
            mine.Add(NewTile());
            root.Children.Add(UI.Columns(3, 10, mine));
        }

        root.Children.Add(FieldLabel(Brands.All.Count == 0 ? "Start from a look" : "Looks"));
        var looks = BrandStarters.All.Select(s =>
        {
            // A starter is marked selected only when a saved brand made from it is the current
            // one; applying a starter goes through BrandStarting.Own rather than applying the
            // starter's profile directly.
            var taught = Brands.All.FirstOrDefault(x => x.Starter == s.Id);
            return Tile(s.Name, taught is not null && model.Brand.BrandId == taught.Id,
                new BrandCover(s.Profile, BrandCover.Look.Card, specimen: true), () => Apply(model, BrandStarting.Own(s)), s.Blurb);
        }).ToList();
        if (Brands.All.Count == 0) looks.Add(NewTile());
        root.Children.Add(UI.Columns(3, 10, looks));
        return root;
    }

    /// <summary>A brand to choose. The selection box sits around the cover alone,
    /// with the name below.</summary>
    static FrameworkElement Tile(string title, bool selected, BrandCover cover,
                                 Action choose, string? tooltip = null)
    {
        cover.Height = 54;
        var check = new global::Microsoft.UI.Xaml.Controls.Border
        {
            Visibility = selected ? Visibility.Visible : Visibility.Collapsed,
            HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Right,
            VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Top,
            Margin = new Thickness(4),
            Child = UI.Icon("checkmark.circle.fill", 13, Tokens.AccentBrush),
        };
        var frame = new global::Microsoft.UI.Xaml.Controls.Grid { Children = { cover, check } };
        // The selection outline sits on top of the cover and ignores hit testing, so taps still
        // reach the tile underneath; when the tile is not selected the outline is clear but keeps
        // the layout the same.
        var box = new global::Microsoft.UI.Xaml.Shapes.Rectangle
        {
            RadiusX = 10, RadiusY = 10, StrokeThickness = 2,
            Stroke = selected ? Tokens.AccentBrush : Tokens.Clear,
            IsHitTestVisible = false,
        };
        frame.Children.Add(box);
        var name = UI.Text(title, 10.5, selected ? UI.Semibold : UI.Medium,
                           selected ? Tokens.Primary : Tokens.SecondaryText);
        name.TextTrimming = global::Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
        name.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center;
        var tile = new global::Microsoft.UI.Xaml.Controls.Border
        {
            Background = Tokens.Clear,
            Child = UI.VStack(5, frame, name),
        };
        if (tooltip is not null) global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(tile, tooltip);
        // Only unselected tiles grow on hover, which keeps the chosen tile steady.
        Motion.Hover(tile, () => { if (!selected) Motion.Scale(frame, 1.04); }, () => Motion.Scale(frame, 1));
        Motion.Pressable(tile);
        tile.Tapped += (_, _) => choose();
        return tile;
    }

    /// <summary>Building one from a website, where the work is.</summary>
    static FrameworkElement NewTile()
    {
        var plus = new global::Microsoft.UI.Xaml.Controls.Grid
        {
            Height = 54, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            BorderBrush = Tokens.PrimaryAt(0.16), Background = Tokens.Clear,
            Children = { UI.Icon("plus", 15, Tokens.SecondaryText) },
        };
        var tile = new global::Microsoft.UI.Xaml.Controls.Border
        {
            Background = Tokens.Clear,
            Child = UI.VStack(5, plus, CenterText(UI.Text("New", 10.5, UI.Medium, Tokens.SecondaryText))),
        };
        global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(tile, "Add a brand from your website");
        Motion.Hover(tile, () => plus.BorderBrush = Tokens.AccentAt(0.6), () => plus.BorderBrush = Tokens.PrimaryAt(0.16));
        Motion.Pressable(tile);
        tile.Tapped += (_, _) => BrandsWindow.Show();
        return tile;
    }

    static global::Microsoft.UI.Xaml.Controls.TextBlock CenterText(global::Microsoft.UI.Xaml.Controls.TextBlock t)
    {
        t.HorizontalAlignment = global::Microsoft.UI.Xaml.HorizontalAlignment.Center;
        return t;
    }

    /// <summary>Lifts a brand's kit in — and, where the video still carries factory
    /// styling, moves the background off it, because showing off a look means seeing it.</summary>
    static void Apply(EditorModel model, BrandProfile brand)
    {
        model.ApplyBrand(brand.Kit());
        // The background moves to charcoal only while it still equals a fresh StyleConfig's
        // default; a background the user picked is left alone.
        if (model.Style.Background == new StyleConfig().Background)
            model.EditStyle(s => s.Background = BackgroundKind.Charcoal);
    }

    static UIElement Follows()
    {
        static UIElement Row(string symbol, string title, string detail) =>
            UI.HStack(9, new global::Microsoft.UI.Xaml.Controls.Border
            {
                Width = 16, VerticalAlignment = global::Microsoft.UI.Xaml.VerticalAlignment.Top,
                Child = UI.Icon(symbol, 11, Tokens.AccentBrush),
            }, UI.VStack(1, UI.Text(title, 12, UI.Medium), UI.Text(detail, 10.5, null, Tokens.SecondaryText)));

        return UI.VStack(8, FieldLabel("Follows the brand"),
            new global::Microsoft.UI.Xaml.Controls.Border
            {
                Padding = new Thickness(12), CornerRadius = new CornerRadius(10), Background = Tokens.Field,
                Child = UI.VStack(7,
                    Row("textformat", "Text, titles and motion screens", "Its fonts and colours"),
                    Row("sparkles", "Director's graphics", "Its rules, voice and a fresh look each time"),
                    Row("film", "Launch Films", "Its logo, type, palette and signature")),
            },
            UI.Wrap(UI.Text("Graphics already made keep the look they were made with.", 10.5, null, Tokens.SecondaryText)));
    }

    /// <summary>Detail that belongs to this video, narrowing a look it still follows —
    /// a disclosure row that opens the kit's sliders.</summary>
    static UIElement Adjust(EditorModel model, Binder b)
    {
        // The open state lives only in this closure, so the section starts closed each time the
        // panel is built.
        bool open = false;
        var chevron = UI.Icon("chevron.right", 9, Tokens.Primary);
        var header = new global::Microsoft.UI.Xaml.Controls.Border
        {
            Background = Tokens.Clear,
            Child = UI.HStack(6, chevron, UI.Text("Adjust for this video only", 12, UI.Semibold)),
        };
        // The region's key is the open flag, so the card is built only when opened and dropped
        // again when closed.
        var detail = InspectorParts.Region(b, () => open, inner => open ? AdjustCard(model, inner) : null);
        header.Tapped += (_, _) => { open = !open; chevron.Symbol = open ? "chevron.down" : "chevron.right"; b.Refresh(); };

        return UI.VStack(10, header, detail);
    }

    /// <summary>The kit's own sliders, with a note that the changes stay in this
    /// video — `InspectorLibrary.BrandEditor`.</summary>
    static UIElement AdjustCard(EditorModel model, Binder b)
    {
        var edit = InspectorLibrary.BrandEditor(model, b);
        var book = Brands.Get(model.Brand.BrandId);
        // When no saved brand is chosen there is nothing to name, so the note leaves out the line
        // that the brand itself stays unchanged.
        string note = book is null
            ? "Changes here stay in this video."
            : "Changes here stay in this video. " + book.Name + " itself doesn't change.";
        return new global::Microsoft.UI.Xaml.Controls.Border
        {
            Padding = new Thickness(0),
            Child = UI.VStack(10, edit, UI.Wrap(UI.Text(note, 10.5, null, Tokens.SecondaryText))),
        };
    }
}
