using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.Theme;
using Alletra.App.UI.BrandViews;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT;
using WinRT.Interop;
using Windows.Foundation;
using Point = Windows.Foundation.Point;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.UI;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The inspector's Style tab: background, padding, corners, picture frame
/// and shadow.
/// </summary>
internal static class InspectorStyle
{
    /// <summary>The wallpaper category the inspector is browsing.</summary>
    private static string category = "Gradients";

    /// <summary>Default style values, read for the frame opacity slider's default.</summary>
    private static readonly StyleConfig d = new StyleConfig();

    /// <summary>Hex swatches for the background colour: a few neutrals and accents.</summary>
    private static readonly string[] ColorSwatches =
    {
        "#111111", "#FFFFFF", "#4E3CC9", "#0A84FF", "#30D158",
        "#FF9F0A", "#FF375F", "#BF5AF2", "#64D2FF", "#2C2C2E"
    };

    /// <summary>
    /// Side of the square thumbnail in pixels; WriteableBitmap and the render both use it, so the
    /// cached byte arrays are sized to it: 96 × 96 × 4 bytes = 36,864 bytes per piece.
    /// </summary>
    private const int ThumbSize = 96;

    /// <summary>Decoded pixels per rendered wallpaper, keyed by art id: a
    /// swatch's render is painted out once per session, not once per visit.</summary>
    private static readonly Dictionary<string, byte[]> thumbs = new();

    /// <summary>Let a test set the wallpaper category grid without showing the inspector.</summary>
    public static void TestCategory(string name) => category = name;

    /// <summary>The Style tab: what is behind the recording, then the frame around it.</summary>
    public static UIElement Build(EditorModel model, Binder b)
    {
        BackgroundKind[] kinds = { BackgroundKind.Wallpaper, BackgroundKind.Gradient, BackgroundKind.Solid, BackgroundKind.Image, BackgroundKind.Brand };
        var picker = Left(UI.ChipPicker(b, kinds, k => k switch
            {
                BackgroundKind.Wallpaper => "Wallpaper", BackgroundKind.Gradient => "Gradient", BackgroundKind.Solid => "Color",
                BackgroundKind.Image => "Image", _ => "Brand",
            },
            () => model.Style.Background, k => model.EditStyle(s => s.Background = k)));
        // Only the chooser below the picker follows the kind; the sliders stay put.
        var chooser = InspectorParts.Region(b, () => model.Style.Background, inner => model.Style.Background switch
        {
            BackgroundKind.Wallpaper => WallpaperGrid(model, inner),
            BackgroundKind.Solid => ColorGrid(model, inner),
            BackgroundKind.Image => ImagePicker(model, inner),
            BackgroundKind.Brand => BrandBackground(model),
            _ => GradientGrid(model, inner),
        });
        var blur = InspectorParts.Region(b, () => model.Style.Background, inner =>
            model.Style.Background is BackgroundKind.Wallpaper or BackgroundKind.Image
                ? UI.SliderRow(inner, "Blur", () => model.Style.BackgroundBlur, v => model.EditStyle(s => s.BackgroundBlur = v), 0, 1, d.BackgroundBlur)
                : null);

        var frame = UI.VStack(12,
            UI.SliderRow(b, "Padding", () => model.Style.PaddingRatio, v => model.EditStyle(s => s.PaddingRatio = v), 0, 0.3, d.PaddingRatio),
            UI.SliderRow(b, "Rounded corners", () => model.Style.CornerRadius, v => model.EditStyle(s => s.CornerRadius = v), 0, 48, d.CornerRadius, v => $"{v:0}"),
            UI.SliderRow(b, "Shadow", () => model.Style.Shadow, v => model.EditStyle(s => s.Shadow = v), 0, 1, d.Shadow),
            UI.ToggleRow(b, "Light from above", () => model.Style.ShadowDirectional, v => model.EditStyle(s => s.ShadowDirectional = v),
                "The shadow falls below the frame instead of all around it."),
            UI.SliderRow(b, "Inset", () => model.Style.Inset, v => model.EditStyle(s => s.Inset = v), 0, 0.2, d.Inset),
            InspectorParts.Region(b, () => model.Style.Inset > 0, inner => model.Style.Inset > 0
                ? UI.VStack(12,
                    UI.Row(UI.Text("Inset color", 13), new ColorWell(inner, () => model.Style.InsetColor, hex => model.EditStyle(s => s.InsetColor = hex))),
                    UI.SliderRow(inner, "Inset opacity", () => model.Style.InsetOpacity, v => model.EditStyle(s => s.InsetOpacity = v), 0, 1, d.InsetOpacity))
                : null));

        return UI.VStack(0,
            UI.Section("Background", UI.VStack(12, picker, chooser, blur)),
            UI.Section("Frame", frame));
    }

    /// <summary>
    /// Pins an element to the left of its row instead of stretching it.
    /// </summary>
    private static FrameworkElement Left(FrameworkElement e)
    {
        // Mutates the element passed in and returns the same instance, so it can wrap an element
        // inline inside a stack call.
        e.HorizontalAlignment = HorizontalAlignment.Left;
        return e;
    }

    /// <summary>
    /// Shown instead of the grid when background is Brand: the brand's
    /// cover, a one-line explanation, and where to change it.
    /// </summary>
    private static UIElement BrandBackground(EditorModel model)
    {
        // With no brand profile found there is nothing to show, so the panel offers a jump to the
        // Brand tab instead.
        var profile = Brands.Get(model.Brand.BrandId);
        if (profile == null)
            return UI.WideButton("Pick a brand for this video", () => model.ShowTab(InspectorTab.Brand), "swatchpalette");

        var cover = new BrandCover(profile, BrandCover.Look.Thumb) { Width = 56, Height = 36 };
        return UI.HStack(10, cover,
            UI.VStack(2, UI.Text($"{profile.Name}'s ground and light", 12, UI.Semibold),
                UI.Wrap(UI.Text("Follows the brand: change its colours and this changes too.", 10.5, null, Tokens.SecondaryText))));
    }

    /// <summary>Thumb of a system (Windows) wallpaper; picking one makes it the file behind "wallpaper" mode.</summary>
    private static Border SystemSwatch(EditorModel model, Binder b, string file)
    {
        // DecodePixelWidth 192 decodes the large system image at about twice the tile width rather
        // than at full resolution.
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            Source = new BitmapImage { DecodePixelWidth = 192, UriSource = new Uri(file) }
        };
        // Selection compares paths ignoring case, since Windows paths are case-insensitive and the
        // same file may be spelled differently.
        var cell = UI.Swatch(b, Tokens.Field,
            () => model.Style.Background == BackgroundKind.Wallpaper
                  && string.Equals(model.Style.Wallpaper, file, StringComparison.OrdinalIgnoreCase),
            () => model.EditStyle(s => { s.Wallpaper = file; s.Background = BackgroundKind.Wallpaper; }),
            Path.GetFileNameWithoutExtension(file));
        cell.Child = image;
        return cell;
    }
    /// <summary>
    /// The wallpaper gallery: a category bar, a 4-across grid of the drawn pieces
    /// or, under Windows, the system's own wallpapers, and a Surprise button
    /// that lands somewhere in the catalog. Picking one writes its file into the
    /// style (Style.Wallpaper) and switches Style.Background to Wallpaper mode.
    /// </summary>
    private static UIElement WallpaperGrid(EditorModel model, Binder b)
    {
        var panel = UI.VStack(12);
        string[] categories = { "Gradients", "Aurora", "Ripple", "Windows" };

        // The swatches depend on the bar above them, so only they are re-read
        // when the category changes, not the whole Style tab.
        FrameworkElement grid = InspectorParts.Region(b, () => category, inner =>
        {
            // The Windows category lists files found on the PC rather than drawn art, so it has
            // its own empty state when none are found.
            if (category == "Windows")
            {
                var system = SystemWallpapers.Find();
                if (system.Count == 0) return UI.Wrap(UI.Text("No Windows wallpapers were found on this PC.",
                    11.5, null, Tokens.SecondaryText));
                return UI.Columns(4, 8, system.Select(file => SystemSwatch(model, inner, file)));
            }
            // A category name with no matching art gives an empty grid, not an error.
            var works = WallpaperArt.All.Where(a => a.Category == category).ToList();
            return UI.Columns(4, 8, works.Select(art => WallpaperSwatch(model, inner, art)));
        });

        // IndexOf returns -1 for a category not in the bar (for example one set through
        // TestCategory), and Math.Max clamps that to the first tab.
        panel.Children.Add(UI.TextTabs(categories,
            () => Math.Max(0, Array.IndexOf(categories, category)),
            i => category = categories[i], b));
        panel.Children.Add(grid);
        panel.Children.Add(UI.WideButton("Surprise me", () =>
        {
            // Picks across the whole catalog, then moves the bar to that piece's category so the
            // chosen swatch is visible after Refresh.
            var art = WallpaperArt.All[Random.Shared.Next(WallpaperArt.All.Count)];
            category = art.Category;
            Apply(model, art);
            b.Refresh();
        }, "dice"));
        return panel;
    }

    /// <summary>Whether the current wallpaper style file came from this piece.</summary>
    private static bool IsCurrent(EditorModel model, WallpaperArt art)
    {
        var current = model.Style.Wallpaper;
        if (model.Style.Background != BackgroundKind.Wallpaper
            || string.IsNullOrEmpty(current)) return false;
        // Only the file name is matched: a piece counts as current when the name begins with its
        // id followed by "-v". With id "dune" a file "dune-v3.png" matches.
        return current.Replace('\\', '/').Split('/').Last().StartsWith(art.Id + "-v", StringComparison.Ordinal);
    }

    /// <summary>One wallpaper swatch: a tile that shows the piece's thumbnail
    /// and applies the piece when picked.</summary>
    private static Border WallpaperSwatch(EditorModel model, Binder b, WallpaperArt art)
    {
        var image = new Image { Stretch = Stretch.UniformToFill };
        var cell = UI.Swatch(b, Tokens.Field,
            () => IsCurrent(model, art),
            () => Apply(model, art),
            art.Name);
        cell.Child = image;
        LoadThumb(art, image);
        return cell;
    }

    /// <summary>Renders a piece's thumbnail once (off the UI thread) and paints it into the tile.</summary>
    private static void LoadThumb(WallpaperArt art, Image target)
    {
        // Captured on the UI thread before Task.Run, because the background task has no dispatcher
        // of its own to paint with.
        var ui = DispatcherQueue.GetForCurrentThread();
        // Cache hits paint synchronously; only misses render off-thread.
        if (thumbs.TryGetValue(art.Id, out var cached)) { Paint(cached); return; }

        // Two tiles for the same piece created before either render finishes will each render it;
        // the later write to the cache simply replaces the earlier one.
        _ = Task.Run(() =>
        {
            try
            {
                using var rt = art.Render(ThumbSize, ThumbSize);
                var px = rt.GetPixelBytes();
                // The cache is written on the UI thread, so the dictionary is only ever touched
                // from that thread.
                ui.TryEnqueue(() => { thumbs[art.Id] = px; Paint(px); });
            }
            catch (Exception) { }
        });

        void Paint(byte[] px)
        {
            var bmp = new WriteableBitmap(ThumbSize, ThumbSize);
            // Copies the raw bytes straight into the bitmap buffer, so the render's pixel layout
            // must match WriteableBitmap's 96×96 BGRA buffer.
            using (var stream = bmp.PixelBuffer.AsStream())
                stream.Write(px, 0, px.Length);
            // Invalidate makes the bitmap show the newly written pixels.
            bmp.Invalidate();
            target.Source = bmp;
        }
    }

    /// <summary>
    /// Makes sure the piece's file exists, off the UI thread, then selects
    /// that file as the wallpaper back on the UI thread.
    /// </summary>
    private static void Apply(EditorModel model, WallpaperArt art)
    {
        var ui = DispatcherQueue.GetForCurrentThread();
        // EnsureFile may write to disk, so it runs off the UI thread; the style edit goes back
        // through the dispatcher because EditStyle drives UI bindings.
        _ = Task.Run(() =>
        {
            var file = art.EnsureFile();
            if (file == null) return; // no file: the swatch does nothing
            ui.TryEnqueue(() => model.EditStyle(s =>
            {
                s.Wallpaper = file;
                s.Background = BackgroundKind.Wallpaper;
            }));
        });
    }

    /// <summary>The preset gradients; clicking one sets BackgroundIndex.</summary>
    private static UIElement GradientGrid(EditorModel model, Binder b)
    {
        var tiles = BackgroundPreset.All.Select((p, i) =>
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
                {
                    new GradientStop { Color = Compositor.ToColor(p.From), Offset = 0 },
                    new GradientStop { Color = Compositor.ToColor(p.To), Offset = 1 },
                }
            };
            // Selection is by index into BackgroundPreset.All, so reordering that list changes
            // which gradient stored styles point at.
            return UI.Swatch(b, brush, () => model.Style.BackgroundIndex == i,
                () => model.EditStyle(s => s.BackgroundIndex = i), p.Name);
        });
        return UI.Columns(5, 8, tiles);
    }

    /// <summary>Solid-colour swatches plus a custom colour well; picking one sets Style.BackgroundColor.</summary>
    private static UIElement ColorGrid(EditorModel model, Binder b)
    {
        // Swatch selection compares hex strings ignoring case, so "#ffffff" from the colour well
        // still highlights the white swatch.
        var tiles = ColorSwatches.Select(hex =>
            UI.Swatch(b, new SolidColorBrush(Tokens.Parse(hex)),
                () => string.Equals(model.Style.BackgroundColor, hex, StringComparison.OrdinalIgnoreCase),
                () => model.EditStyle(s => s.BackgroundColor = hex)));
        var custom = UI.Row(UI.Text("Custom color", 13), new ColorWell(b,
            () => model.Style.BackgroundColor,
            hex => model.EditStyle(s => s.BackgroundColor = hex)));
        return UI.VStack(10, UI.Columns(5, 8, tiles), custom);
    }

    /// <summary>Picking an image copies it into the bundle's folder, keeps only its file name in the style and switches Background to Image.</summary>
    private static UIElement ImagePicker(EditorModel model, Binder b)
    {
        FrameworkElement preview = InspectorParts.Region(b, () => model.Style.BackgroundImage, _ =>
        {
            var name = model.Style.BackgroundImage;
            // Nothing is previewed when no image is set or the file has left the bundle folder.
            if (name == null) return null;
            var path = Path.Combine(model.Bundle.Folder, name);
            if (!File.Exists(path)) return null;
            var card = new Border { Height = 120, CornerRadius = new CornerRadius(10) };
            card.Background = new ImageBrush
            {
                Stretch = Stretch.UniformToFill,
                ImageSource = new BitmapImage(new Uri(path)) { DecodePixelHeight = 240 }
            };
            return card;
        });

        // The handler needs the button itself, to find the window that owns it.
        Border button = null;
        // The returned Task is discarded; IOException is handled inside ChooseImage itself.
        button = UI.WideButton("Choose image…", () => ChooseImage(model, button), "photo");
        return UI.VStack(10, preview, button);
    }

    private static async Task ChooseImage(EditorModel model, FrameworkElement anchor)
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.Thumbnail
        };
        foreach (var ext in new[] { ".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp" })
            picker.FileTypeFilter.Add(ext);

        // A desktop picker needs the HWND of the window that owns it.
        var root = anchor.XamlRoot;
        // Without a XamlRoot the picker is shown without an owner window.
        if (root != null)
            InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(root));
        var file = await picker.PickSingleFileAsync();
        if (file == null) return;

        // A time-stamped name to the second means a pick within the same second overwrites the
        // earlier copy, as overwrite is true.
        var name = $"background-{DateTime.Now:yyyyMMddHHmmss}{Path.GetExtension(file.Path).ToLowerInvariant()}";
        try
        {
            // The copy runs off the UI thread; only the bare file name is stored, so the style
            // stays valid if the bundle folder moves.
            await Task.Run(() => File.Copy(file.Path, Path.Combine(model.Bundle.Folder, name), overwrite: true));
            model.EditStyle(s =>
            {
                s.BackgroundImage = name;
                s.Background = BackgroundKind.Image;
            });
        }
        catch (IOException e) { model.ShowToast("Couldn't use that image: " + e.Message); }
    }
}
