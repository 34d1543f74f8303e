using System.Linq;
using Alletra.App.AiCreate;
using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The Library surface of the inspector: Templates · Elements · Media.
/// Templates are pre-animated designs; Elements are the building blocks you compose your own look from.
/// </summary>
internal static class InspectorLibrary
{
    public static readonly string[] Pages = ["Templates", "Elements", "Media"];

    /// <summary>
    /// A test-only filter override: when set, the Templates gallery opens filtered to that category;
    /// null opens it on "All".
    /// </summary>
    public static TemplateCategory? TestCategory;

    public static UIElement Build(EditorModel model, Binder b, int page) => new Border
    {
        Padding = new Thickness(0, 14, 0, 0),
        Child = page switch
        {
            0 => Templates(model, b),
            1 => Elements(model, b),
            _ => InspectorMedia.Build(model, b),
        },
    };

    // ─── Templates ─────────────────────────────────────────────────

    private static readonly TemplateCategory[] TemplateCategories = Enum.GetValues<TemplateCategory>()
        .Where(c => TemplateCategoryInfo.IsTemplate(c)).ToArray();

    private static UIElement Templates(EditorModel model, Binder b)
    {
        var query = "";
        // Category starts from the test override, so a null override opens the gallery on "All".
        TemplateCategory? category = TestCategory;
        var stack = UI.VStack(14);

        // Results sit in their own region (re-built per keystroke or filter change) so the
        // search field keeps focus and every filter chip stays one live instance.
        var results = InspectorParts.Region(b, () => (query, category, SceneGallery.Look), inner =>
            TemplateResults(model, b, query, category));

        // Describe a look and get a finished, brand-fitting graphic — the Library's lead option.
        stack.Children.Add(AiCreateCard.Build(model, b));
        // Every keystroke stores the query and refreshes the binder, which rebuilds only the
        // results region.
        stack.Children.Add(LibraryParts.SearchField("Search slides, titles, lower thirds…", q => { query = q; b.Refresh(); }, ""));
        stack.Children.Add(BrandLine.Make(model, b));
        var filters = new WrapPanel(6, 6);
        // Choosing a chip only changes the captured filter; the results region sees it on the next
        // refresh through its key.
        filters.Children.Add(LibraryParts.CategoryChip("All", () => category == null, () => category = null, b));
        foreach (var c in TemplateCategories)
        {
            filters.Children.Add(LibraryParts.CategoryChip(TemplateCategoryInfo.Title(c),
                () => category == c, () => category = c, b));
        }
        stack.Children.Add(filters);
        stack.Children.Add(results);
        return stack;
    }

    /// <summary>Search and filter over the built-in catalog, grouped by category with a count per section;
    /// one tap on a tile adds an editable instance.</summary>
    private static UIElement TemplateResults(EditorModel model, Binder b, string query, TemplateCategory? category)
    {
        // Titles get their own gallery below, so they're left out of the template list.
        var found = TemplateLibrary.Search(query)
            .Where(t => TemplateCategoryInfo.IsTemplate(t.Category) && t.Category != TemplateCategory.Title
                && (category == null || t.Category == category)).ToList();
        // Title looks show only with no filter or the Title filter chosen.
        var titles = category is null or TemplateCategory.Title ? TitleStyle.Search(query) : Array.Empty<TitleStyle>();
        // The scene gallery leads only when nothing is searched or filtered.
        var stack = UI.VStack(14);
        // With an active search or filter the scene gallery is left out entirely, even if it would
        // match.
        if (query.Length == 0 && category is null) stack.Children.Add(SceneGallery.Build(model, b));
        // The empty hint appears only when both the template list and the title looks are empty;
        // the scene gallery added above can still sit over it.
        if (found.Count == 0 && titles.Count == 0)
        {
            stack.Children.Add(LibraryParts.EmptyHint("magnifyingglass", $"No templates match “{query}”."));
            return stack;
        }
        // Only categories with something to show get a section (and its header).
        foreach (var c in TemplateCategories)
        {
            // Title has no tile section of its own; its slot in the category order holds the title
            // gallery, so title looks appear at that point in the list.
            if (c == TemplateCategory.Title)
            {
                if (titles.Count > 0) stack.Children.Add(TitleGallery.Build(model, titles));
                continue;
            }
            var items = found.Where(t => t.Category == c).ToList();
            // A category with no matches gets neither a header nor an empty grid.
            if (items.Count == 0) continue;
            var section = UI.VStack(10,
                SectionHeader(TemplateCategoryInfo.Title(c), items.Count.ToString()),
                UI.Columns(2, 10, items.Select<OverlayTemplate, UIElement>(t => new TemplateTile(model, t, 16.0 / 9, true, false, false))));
            section.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(section);
        }
        return stack;
    }

    // A quiet section label with an optional trailing count.
    private static UIElement SectionHeader(string title, string? count = null)
    {
        var head = UI.Text(title, 12.5, UI.Semibold);
        return count == null ? head : UI.Row(head, UI.Text(count, 11, color: Tokens.TertiaryText), 8);
    }


    // ─── Brand ─────────────────────────────────────────────────────

    internal static UIElement BrandEditor(EditorModel model, Binder b)
    {
        var stack = UI.VStack(10,
            Color("Accent", k => k.Accent, (k, v) => k.Accent = v),
            Color("Text", k => k.Text, (k, v) => k.Text = v),
            Color("Background", k => k.Surface, (k, v) => k.Surface = v),
            UI.PropertyRow("Font", LibraryParts.FontMenu(
                () => model.Brand.Font, f => model.EditBrand(k => { k.Font = f; k.BodyFamily = null; }), b), 70),
            // Headings and body can be two different typefaces.
            UI.PropertyRow("Headings", LibraryParts.FontMenu(
                () => model.Brand.HeadingFont ?? model.Brand.Font,
                f => model.EditBrand(k => { k.HeadingFont = f; k.DisplayFamily = null; }), b), 70));
        return new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            Background = Tokens.PrimaryAt(0.04),
            Child = stack,
        };

        Microsoft.UI.Xaml.UIElement Color(string title, Func<BrandKit, string?> get, Action<BrandKit, string?> set)
        {
            // The well reads the current brand on each pass and writes through EditBrand, so each
            // colour change goes through the model instead of touching the kit directly.
            var well = new ColorWell(b, () => get(model.Brand), hex => model.EditBrand(k => set(k, hex)));
            var hex = UI.Text("", 11, color: Tokens.SecondaryText);
            hex.FontFamily = Tokens.Mono;
            // Refresh the readout on every pass so it can't go stale.
            b.Add(() => hex.Text = get(model.Brand) ?? "");
            return UI.PropertyRow(title, UI.HStack(8, well, hex), 70);
        }
    }

    // ─── Elements ──────────────────────────────────────────────────

    private static UIElement Elements(EditorModel model, Binder b)
    {
        var query = "";
        var stack = UI.VStack(16);
        // The results region is keyed on the query alone, so it rebuilds only when the search text
        // changes.
        var results = InspectorParts.Region(b, () => query, _ => ElementResults(model, query));
        // Describe a prop and a static preview drops on the canvas.
        stack.Children.Add(AiEntryCard.Build("Make an element with AI", "A badge, a callout, an arrow… just describe it",
            () => AiCreateWindow.Show(model, new AiCreateRequest(Kind: AiComponentKind.Overlay))));
        stack.Children.Add(LibraryParts.SearchField("Search text, shapes, stickers, effects…", q => { query = q; b.Refresh(); }, ""));
        // The animated text looks sit above the catalog list and show only while nothing is searched.
        stack.Children.Add(InspectorParts.Region(b, () => query.Length == 0, _ =>
            query.Length != 0 ? null : AnimatedTextGallery.Build(model)));
        stack.Children.Add(results);
        return stack;
    }

    private static UIElement ElementResults(EditorModel model, string query)
    {
        var found = TemplateLibrary.Search(query);
        var stack = UI.VStack(16);
        void Section(TemplateCategory c, Func<List<OverlayTemplate>, UIElement> content)
        {
            var items = found.Where(t => t.Category == c).ToList();
            if (items.Count == 0) return;
            stack.Children.Add(UI.VStack(10, SectionHeader(TemplateCategoryInfo.Title(c)), content(items)));
        }
        // The first three text starters show as compact rows; the rest of the lineup follows as tiles.
        Section(TemplateCategory.Text, items =>
        {
            var rows = UI.VStack(6);
            foreach (var t in items.Take(3))
                rows.Children.Add(TextStyleRow(model, t));
            // Starters after the third become tiles; with three or fewer only rows show.
            if (items.Count > 3)
                rows.Children.Add(UI.Columns(2, 8, items.Skip(3).Select<OverlayTemplate, UIElement>(t => new TemplateTile(model, t, 16.0 / 9, true, true, false))));
            return rows;
        });
        Section(TemplateCategory.Extras, items => UI.Columns(2, 8, items.Select<OverlayTemplate, UIElement>(t => new TemplateTile(model, t, 16.0 / 9, true, false, false))));
        Section(TemplateCategory.Shapes, items => UI.Columns(3, 8, items.Select<OverlayTemplate, UIElement>(t => new TemplateTile(model, t, 1, false, true, true))));
        Section(TemplateCategory.Effects, items => UI.Columns(4, 8, items.Select<OverlayTemplate, UIElement>(t => new TemplateTile(model, t, 1, false, true, true))));
        Section(TemplateCategory.Stickers, items => UI.Columns(2, 8, items.Select<OverlayTemplate, UIElement>(t => new TemplateTile(model, t, 16.0 / 9, true, false, false))));
        // The hint shows only when no section added anything, which is decided after all five
        // sections have run.
        if (stack.Children.Count == 0)
            stack.Children.Add(LibraryParts.EmptyHint("magnifyingglass", $"Nothing matches “{query}”."));
        return stack;
    }

    // Text starters are compact rows: a styled demo on the left, a faint "+" on hover;
    // one tap drops an editable instance.
    private static UIElement TextStyleRow(EditorModel model, OverlayTemplate template)
    {
        var layer = template.Design.Layers.FirstOrDefault(l => l.IsText);
        // Only the "text.heading" (22) and "text.subheading" (16) starters get a larger demo;
        // every other id falls back to 12.5.
        var size = template.Id == "text.heading" ? 22.0 : template.Id == "text.subheading" ? 16.0 : 12.5;
        // The demo uses the brand's heading font, or its main font when none is set.
        var brand = model.Brand;
        var family = OverlayFonts.Family(brand.HeadingFont ?? brand.Font);
        var demo = UI.Text(layer?.Text ?? template.Name, size, color: Tokens.White);
        demo.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily(family);
        // A missing text layer or an unmapped weight falls through to Bold, so a starter with no
        // text layer still shows a bold demo of its name.
        demo.FontWeight = layer?.Weight switch
        {
            FontWeightChoice.Light => FontWeights.Light,
            FontWeightChoice.Regular => FontWeights.Normal,
            FontWeightChoice.Semibold => FontWeights.SemiBold,
            FontWeightChoice.Heavy => FontWeights.Black,
            _ => FontWeights.Bold,
        };
        demo.VerticalAlignment = VerticalAlignment.Center;
        var plus = UI.Icon("plus.circle.fill", 16, Tokens.AccentBrush);
        plus.Opacity = 0;
        var row = new Grid
        {
            Height = size + 26,
            Padding = new Thickness(14, 0, 14, 0),
            CornerRadius = new CornerRadius(10),
            Background = Tokens.PrimaryAt(0.05),
        };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(demo);
        Grid.SetColumn(plus, 1);
        row.Children.Add(plus);
        Motion.Hover(row, () => { row.Background = Tokens.PrimaryAt(0.09); Motion.Fade(plus, 1, 0.15); },
                           () => { row.Background = Tokens.PrimaryAt(0.05); Motion.Fade(plus, 0, 0.15); });
        Motion.Pressable(row, 0.96);
        // Tap adds the template at the canvas origin, while a drag lets the drop choose the
        // position.
        row.Tapped += (_, _) => model.AddOverlay(template.Clip(0, 0), name: template.Name);
        // Drag a row onto the canvas to apply it there
        // (the drop resolves the "alletra-template:" payload).
        row.CanDrag = true;
        row.DragStarting += (_, e) =>
        {
            // The payload is the template id behind a fixed prefix; the canvas drop parses this
            // exact text, so the prefix and the id format must stay in step with it.
            e.Data.SetText("alletra-template:" + template.Id);
            // Copy is requested because the library keeps its template; the drag only hands the
            // canvas an id to instantiate.
            e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        };
        return row;
    }
}
