using System.Runtime.InteropServices.WindowsRuntime;
using static Alletra.App.Editor.Brands;
using Alletra.App.UI.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using static Alletra.App.Theme.UI;
namespace Alletra.App.UI.BrandViews;

/// <summary>Editorial controls for the brand editor. Filled field wells, a chip editor,
/// listed line fields, colour wells with their hex, specimens drawn by the text renderer,
/// and dashed file panels.</summary>
internal static class BrandEditors
{
    public static TextBlock FieldLabel(string text) => Text(text, 11, Semibold, Tokens.SecondaryText);

    /// <summary>A field well, rounded, filled, full-width.</summary>
    public static FrameworkElement Field(Binder b, Func<string?> get, Action<string?> set, string placeholder)
        => LibraryParts.InputField(b, get, set, placeholder);
    public static FrameworkElement Labeled(string label, FrameworkElement control)
        => VStack(5, FieldLabel(label), control);

    static readonly Color Red = Color.FromArgb(255, 255, 69, 58);
    static readonly Color Green = Color.FromArgb(255, 52, 199, 89);

    /// <summary>
    /// A chip editor. The draft box is a filled well: while it has focus the well
    /// goes raised with a 1.25pt accent ring.
    /// </summary>
    public static FrameworkElement ChipEditor(List<string> items, string placeholder, Action changed, Color? tint = null)
    {
        var color = tint ?? Tokens.Accent;
        var panel = new WrapPanel(6, 6);
        var draft = LibraryParts.PlainTextBox(placeholder);
        draft.HorizontalAlignment = HorizontalAlignment.Stretch;
        var field = new Border
        {
            CornerRadius = new CornerRadius(8), MinHeight = 32,
            Padding = new Thickness(10, 7.5, 10, 7.5),
            BorderThickness = new Thickness(1.25), Child = draft,
        };
        bool focused = false, hover = false;
        void Well()
        {
            // Focus wins over hover, so moving the pointer out while typing keeps the raised look
            // and accent ring.
            field.Background = focused ? Tokens.Raised : hover ? Tokens.PrimaryAt(0.08) : Tokens.Field;
            field.BorderBrush = focused ? Tokens.AccentAt(0.9) : Tokens.Clear;
        }
        draft.GotFocus += (_, _) => { focused = true; Well(); };
        draft.LostFocus += (_, _) => { focused = false; Well(); };
        field.PointerEntered += (_, _) => { hover = true; Well(); };
        field.PointerExited += (_, _) => { hover = false; Well(); };
        Well();
        ToolTipService.SetToolTip(field, "Type one, then press Enter to add it");
        var stack = VStack(8, panel, field);
        void Render()
        {
            panel.Children.Clear();
            // The list is copied before looping so a remove handler that runs during a rebuild
            // never changes the collection being enumerated.
            foreach (var item in items.ToList())
            {
                var label = Text(item, 11.5, Medium);
                var remove = new Border
                {
                    Background = Tokens.Clear, Padding = new Thickness(2),
                    Child = Icon("xmark", 7.5, Tokens.SecondaryText),
                };
                Motion.Pressable(remove, 0.96);
                // Removal is by value, which is unambiguous because the Enter handler never adds a
                // duplicate.
                remove.Tapped += (_, _) => { items.Remove(item); changed(); Render(); };
                panel.Children.Add(new Border
                {
                    Height = 26, CornerRadius = new CornerRadius(13),
                    Padding = new Thickness(10, 0, 6, 0),
                    Background = new SolidColorBrush(Color.FromArgb(31, color.R, color.G, color.B)),
                    Child = HStack(5, label, remove),
                });
            }
            // With no chips the panel is collapsed so the stack's 8pt spacing leaves no gap above
            // the draft box.
            panel.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        draft.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // Enter is marked handled so it does not reach an enclosing default button or dialog.
            e.Handled = true;
            var value = draft.Text.Trim();
            draft.Text = "";
            // The box is cleared before the checks, so an empty or duplicate entry is discarded
            // without being added.
            if (value.Length == 0 || items.Contains(value)) return;
            items.Add(value); changed(); Render();
            // Focus is restored after the rebuild so several chips can be typed in a row.
            draft.Focus(FocusState.Programmatic);
        };
        Render();
        return stack;
    }

    /// <summary>List fields are a stack of single-line field wells, each with a remove ✕,
    /// plus a quiet "add" button. An empty list shows the add button alone.</summary>
    public static FrameworkElement ListEditor(Binder b, List<string> items, string placeholder, Action changed)
    {
        var stack = VStack(6);
        void Render()
        {
            stack.Children.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                int index = i;
                // Each row captures its own index, and both the getter and setter check it against
                // the current count, because a binder refresh can still call a row after the list
                // has shrunk.
                var line = LibraryParts.InputField(b, () => index < items.Count ? items[index] : "",
                    v => { if (index < items.Count) { items[index] = v; changed(); } }, placeholder);
                // A plain Border, not a button.
                var remove = new Border { Width = 24, Height = 24, Background = Tokens.Clear, Child = Icon("xmark", 9, Tokens.SecondaryText), VerticalAlignment = VerticalAlignment.Center };
                Motion.Pressable(remove, 0.96);
                // The whole stack is rebuilt after a removal so every later row gets its new
                // index; patching rows in place would leave them bound to the old positions.
                remove.Tapped += (_, _) => { if (index < items.Count) items.RemoveAt(index); changed(); Render(); };
                var grid = new Grid { ColumnSpacing = 6 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(line);
                Grid.SetColumn(remove, 1);
                grid.Children.Add(remove);
                stack.Children.Add(grid);
            }
            // Adding a blank line does not call changed; the list is only reported once the new
            // line's field is edited.
            var add = SecondaryButton(items.Count == 0 ? "Add one" : "Add another", () => { items.Add(""); Render(); }, "plus");
            add.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(add);
        }
        Render();
        return stack;
    }

    /// <summary>A colour fill + a real <see cref="ColorWell"/> + its hex. The fill carries a
    /// themed hairline stroke of its own so a dark colour stays visible on a dark canvas.</summary>
    public static FrameworkElement RoleSwatch(Binder b, string title, Func<string?> get, Action<string?> set, Action? remove = null)
    {
        var fill = new Border
        {
            Height = 56, CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1), BorderBrush = Tokens.PrimaryAt(0.12),
        };
        // A small round remove mark in the top-right corner, shown only on hover.
        var x = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Tokens.BlackAt(0.5),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6),
            Child = Icon("xmark", 8, Tokens.White), Visibility = Visibility.Collapsed,
        };
        Motion.Pressable(x, 0.96);
        // The tap is marked handled so removing the swatch does not also reach the card beneath
        // it.
        if (remove != null) x.Tapped += (_, e) => { e.Handled = true; remove(); };
        var well = new ColorWell(b, get, g =>
        {
            set(g); fill.Background = new SolidColorBrush(Tokens.Parse(g));
        });
        // Theme the foreground explicitly - a raw TextBlock inherits Button's default near-black on the light card.
        var hex = Text("", 11, null, Tokens.SecondaryText);
        hex.FontFamily = Tokens.Mono;
        // The fill and hex are refreshed from get on every binder pass, so edits made elsewhere
        // show here as well as picks from the well.
        b.Add(() => { fill.Background = new SolidColorBrush(Tokens.Parse(get())); hex.Text = get()?.ToUpperInvariant() ?? ""; });
        var panel = VStack(8,
            new Grid { Children = { fill, x } },
            Text(title, 11.5, Semibold),
            HStack(6, well, hex));
        // A transparent background makes the whole card a hit target, so the hover that
        // reveals the ✕ never flickers.
        panel.Background = Tokens.Clear;
        // The hover that reveals the ✕ is wired only when a remove action exists, so a swatch that
        // cannot be removed never shows it.
        if (remove != null) Motion.Hover(panel, () => x.Visibility = Visibility.Visible, () => x.Visibility = Visibility.Collapsed);
        return panel;
    }

    /// <summary>A dashed file panel: a 12-radius dashed stroke around a centred icon, title and
    /// optional detail. The hover effect is the stroke brightening only, never a background;
    /// the transparent Clear background keeps the whole panel a press target.</summary>
    public static FrameworkElement DashedButton(string symbol, string title, string? detail, double minHeight, Action tap)
    {
        var content = VStack(6,
            Icon(symbol, 16, Tokens.SecondaryText),
            Text(title, 11.5, Semibold, Tokens.SecondaryText));
        if (detail != null) content.Children.Add(Text(detail, 10.5, null, Tokens.SecondaryText));
        foreach (var child in content.Children.OfType<FrameworkElement>())
            child.HorizontalAlignment = HorizontalAlignment.Center;
        var dash = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            RadiusX = 12, RadiusY = 12, StrokeThickness = 1,
            Stroke = Tokens.PrimaryAt(0.14), StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false,
        };
        var panel = new Grid
        {
            MinHeight = minHeight, Background = Tokens.Clear,
            Children =
            {
                dash,
                new Border { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Child = content },
            },
        };
        Motion.Hover(panel, () => dash.Stroke = Tokens.AccentAt(0.6), () => dash.Stroke = Tokens.PrimaryAt(0.14));
        Motion.Pressable(panel, 0.96);
        panel.Tapped += (_, _) => tap();
        return panel;
    }

    /// <summary>The standard open panel for the library. One item for a section's single file,
    /// many when <paramref name="multiple"/> is set.</summary>
    public static async Task<IReadOnlyList<string>> Pick(FrameworkElement anchor, bool multiple, params string[] extensions)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
        foreach (var e in extensions) picker.FileTypeFilter.Add(e);
        var root = anchor.XamlRoot;
        // A desktop WinUI picker must be tied to a window handle before it is shown; with no
        // XamlRoot it is shown without one.
        if (root != null) WinRT.Interop.InitializeWithWindow.Initialize(picker, Editor.InspectorWindow.Handle(root));
        if (multiple) return (await picker.PickMultipleFilesAsync()).Select(f => f.Path).ToList();
        var file = await picker.PickSingleFileAsync();
        // A cancelled single pick returns an empty list rather than null, matching the
        // multiple-file path.
        return file == null ? Array.Empty<string>() : new[] { file.Path };
    }

    /// <summary>An ImageSource for a stored file, decoded at a thumbnail width so a
    /// loaded library stays cheap.</summary>
    public static ImageSource? ImageOf(BrandProfile brand, string? file, int decodeWidth)
    {
        var path = Store.PathOf(brand, file);
        if (path == null) return null;
        try
        {
            // SVG files need SvgImageSource; any other file is decoded as a bitmap at the given
            // width, and the height follows from the aspect ratio.
            return path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                ? new SvgImageSource(new Uri(path))
                : new BitmapImage(new Uri(path)) { DecodePixelWidth = decodeWidth };
        }
        catch { return null; }
    }

    /// <summary>Every allowed file a drop carries.</summary>
    public static async Task<List<string>> Dropped(Windows.ApplicationModel.DataTransfer.DataPackageView view, params string[] extensions)
    {
        var paths = new List<string>();
        if (!view.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return paths;
        foreach (var item in await view.GetStorageItemsAsync())
            if (item is Windows.Storage.StorageFile file && extensions.Contains(Path.GetExtension(file.Path), StringComparer.OrdinalIgnoreCase)) paths.Add(file.Path);
        return paths;
    }

    /// <summary>A rendered specimen: the text drawn by Win2D into a render target at 2x pixel
    /// density and shown at its natural size, so tracking, weight and small sizes look like the
    /// output instead of the app's own system font.</summary>
    public static Image Specimen(string text, string family, double size, Windows.UI.Text.FontWeight weight, double tracking, Color color, double maxWidth)
    {
        var image = new Image { Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Left };
        try
        {
            var device = Interop.Graphics.Shared.Canvas;
            using var format = new Microsoft.Graphics.Canvas.Text.CanvasTextFormat
            {
                FontFamily = family, FontSize = (float)size, FontWeight = weight,
                WordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap,
            };
            using var layout = new Microsoft.Graphics.Canvas.Text.CanvasTextLayout(
                device, text, format, (float)maxWidth, (float)(size * 4));
            // Letter tracking as trailing spacing on every character.
            if (tracking != 0 && text.Length > 0)
                layout.SetCharacterSpacing(0, text.Length, 0, (float)(tracking * size), 0);
            // The layout is sized to its bounds plus 2 pixels of slack so antialiased edges are
            // not clipped; a layout whose right edge sits at 140.3 gives a 143-wide image and a
            // 286-pixel-wide target.
            int width = (int)Math.Ceiling(layout.LayoutBounds.Right) + 2;
            int height = (int)Math.Ceiling(layout.LayoutBounds.Bottom) + 2;
            // The target is twice the layout size at 96 DPI, and the drawing session scales by 2,
            // so the glyphs fill it at double density; the Image is then given the 1x size so it
            // shows them downsampled and sharp.
            using var text2x = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, width * 2.0f, height * 2.0f, 96);
            using (var session = text2x.CreateDrawingSession())
            {
                session.Transform = System.Numerics.Matrix3x2.CreateScale(2);
                session.DrawTextLayout(layout, 0, 0, color);
            }
            // Win2D returns BGRA bytes in the same row order and size as the WriteableBitmap's
            // pixel buffer, so they are copied straight across with no conversion.
            var bgra = text2x.GetPixelBytes();
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap((int)text2x.SizeInPixels.Width, (int)text2x.SizeInPixels.Height);
            using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(bgra, 0, bgra.Length);
            // Without Invalidate the bitmap keeps showing its previous, empty contents.
            bitmap.Invalidate();
            image.Source = bitmap;
            image.Width = width; image.Height = height;
            image.Stretch = Stretch.Uniform;
        }
        catch { }
        return image;
    }
}
