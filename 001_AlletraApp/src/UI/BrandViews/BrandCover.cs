/*
 * Draws a brand as a bitmap with Win2D and shows it in an Image that fills this Grid. Size changes
 * and Update both go through Redraw, which builds a content string from the encoded brand plus the
 * display options, returns early when size and content match the last draw, and otherwise uses a
 * static cache shared by every cover. On a cache miss, Render draws off-screen at twice the size
 * inside a rounded clip and calls Draw, which paints the background and accent glow and then
 * branches on the look. Mark, Swatches and LogoIsWordmark all load brand assets through Bitmap,
 * which blocks for up to two seconds per load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using static Alletra.App.Editor.Brands;
using Alletra.App.Render;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Windows.UI;
using FontWeight = Windows.UI.Text.FontWeight;

namespace Alletra.App.UI.BrandViews;

/// <summary>
/// A brand drawn as an image, rendered once and cached by content and size.
///
/// What it is drawn at:
///   * Thumb — the brand's mark on its background.
///   * Card — mark and name, with the colour swatches below.
///   * Hero — mark, name, tagline, swatches and a sample of the heading type.
/// </summary>
internal sealed class BrandCover : Grid
{
    public enum Look { Thumb, Card, Hero }

    /// <summary>
    /// Static, so every cover shares it; keys combine a hash of the content string with the pixel
    /// size, and once more than 200 entries exist the whole map is cleared rather than trimmed.
    /// </summary>
    private static readonly Dictionary<string, WriteableBitmap> cache = [];

    private readonly Image image = new() { Stretch = Stretch.Fill };
    private BrandProfile brand;
    private readonly Look look;
    private readonly bool specimen;
    private readonly bool footer;
    /// <summary>
    /// Null means every swatch is drawn; a number caps how many Swatches shows.
    /// </summary>
    private int? shownColors;
    /// <summary>
    /// The last size and content string passed through Redraw; it starts as (0, 0, null), so the
    /// first real size always draws.
    /// </summary>
    private (int width, int height, string key) drawn;

    public BrandCover(BrandProfile brand, Look look = Look.Card, bool specimen = false,
        bool footer = true, int? shownColors = null)
    {
        this.brand = brand;
        this.look = look;
        this.specimen = specimen;
        this.footer = footer;
        this.shownColors = shownColors;
        // Corner radius in DIPs (Hero 18, Card 14, Thumb 8), used by Render for both the clip and
        // the outline.
        Radius = look == Look.Hero ? 18 : look == Look.Card ? 14 : 8;
        Children.Add(image);
        // Sizes are rounded to whole DIPs, so layout passes that differ only by a fraction do not
        // trigger a redraw.
        SizeChanged += (_, e) => Redraw((int)Math.Round(e.NewSize.Width), (int)Math.Round(e.NewSize.Height));
    }

    private double Radius { get; }

    /// <summary>Shows another brand, redrawn at once.</summary>
    public void Update(BrandProfile next, int? colors = null)
    {
        brand = next;
        shownColors = colors;
        // Force skips the size-and-content check; before the first layout ActualWidth is 0, so the
        // size guard in Redraw returns without drawing.
        Redraw((int)ActualWidth, (int)ActualHeight, force: true);
    }

    private void Redraw(int w, int h, bool force = false)
    {
        // Below 8 DIPs in either direction nothing is drawn, which also covers the zero size
        // before layout.
        if (w < 8 || h < 8)
            return;
        // Everything Draw depends on goes into this string; a null colour cap interpolates as
        // empty, giving for example "…|Card|False|True|".
        var content = BrandStore.Encode(brand) + $"|{look}|{specimen}|{footer}|{shownColors}";
        if (!force && drawn == (w, h, content))
            return;
        drawn = (w, h, content);
        // The size is part of the key, so the same brand at 120x80 and 240x160 is cached as two
        // separate bitmaps.
        var key = $"{content.GetHashCode()}|{w}x{h}";
        if (!cache.TryGetValue(key, out var bitmap))
        {
            bitmap = Render(w, h);
            // On a failed render the current image stays; drawn is already set, so the same size
            // and content return early on later calls unless forced.
            if (bitmap == null)
                return;
            if (cache.Count > 200)
                cache.Clear();
            cache[key] = bitmap;
        }
        image.Source = bitmap;
    }

    /// <summary>
    /// Alpha runs from 0 to 1 and is scaled to a byte, so 0.85 gives round(216.75) = 217.
    /// </summary>
    private static Color Hex(string hex, double alpha = 1)
    {
        var rgba = Rgba.Parse(hex);
        return Color.FromArgb((byte)Math.Round(255 * alpha), rgba.R8, rgba.G8, rgba.B8);
    }

    private WriteableBitmap Render(int w, int h)
    {
        try
        {
            // Pixel size is twice the DIP size at 96 DPI, so a 160x90 control gives a 320x180
            // bitmap, which the Fill stretch scales back down to the control.
            using var target = new CanvasRenderTarget(Interop.Graphics.Shared.Canvas, w * 2f, h * 2f, 96);
            using (var ds = target.CreateDrawingSession())
            {
                // The 2x transform lets Draw work in DIP coordinates while the extra pixels add
                // sharpness.
                ds.Transform = Matrix3x2.CreateScale(2f);
                using var shape = CanvasGeometry.CreateRoundedRectangle(ds, new Windows.Foundation.Rect(0, 0, w, h), (float)Radius, (float)Radius);
                // Everything Draw paints goes into a layer clipped to the rounded rectangle, which
                // cuts off the corners.
                using (ds.CreateLayer(1f, shape))
                    Draw(ds, w, h);
                // Drawn after the layer closes, so the faint white outline sits on top of the
                // content and is not clipped by it.
                ds.DrawGeometry(shape, Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF), 1f);
            }
            // The raw pixel bytes are written straight into a WriteableBitmap created at the
            // target's pixel size, so the two buffers have the same dimensions.
            var pixels = target.GetPixelBytes();
            var bitmap = new WriteableBitmap((int)target.SizeInPixels.Width, (int)target.SizeInPixels.Height);
            using (var stream = bitmap.PixelBuffer.AsStream())
                stream.Write(pixels, 0, pixels.Length);
            // Invalidate makes the Image pick up the newly written pixels.
            bitmap.Invalidate();
            return bitmap;
        }
        catch (Exception ex)
        {
            // The failure is logged and null is returned; Redraw treats null as "keep what is
            // shown and cache nothing".
            CrashLog.Write("drawing a brand cover", ex);
            return null;
        }
    }

    /// <summary>
    /// A brand-specific font comes first; otherwise the overlay lookup uses the heading font, or
    /// the body font when no heading font is set.
    /// </summary>
    private string HeadingFamily(BrandKit kit) =>
        BrandFonts.Family(kit, heading: true) ?? OverlayFonts.Family(kit.HeadingFont ?? kit.Font);

    private string BodyFamily(BrandKit kit) =>
        BrandFonts.Family(kit, heading: false) ?? OverlayFonts.Family(kit.Font);

    /// <summary>
    /// Display weight is bucketed: 400 gives Normal, 600 SemiBold, 700 Bold, and 800 or more Black.
    /// </summary>
    private FontWeight WeightOfDisplay() => brand.Display.Weight switch
    {
        < 450 => FontWeights.Normal,
        < 650 => FontWeights.SemiBold,
        < 800 => FontWeights.Bold,
        _ => FontWeights.Black,
    };

    private void Draw(CanvasDrawingSession ds, int W, int H)
    {
        var colors = brand.Colors;
        var kit = brand.Kit();
        var width = (double)W;
        var height = (double)H;

        // Every look starts with the background fill and the accent glow; the switch below only
        // adds content on top.
        ds.Clear(Hex(colors.Background));
        var accent = Rgba.Parse(colors.Accent);
        // The glow starts at alpha 56 (0.22) on light palettes and 140 (0.55) on dark ones, and
        // fades to fully transparent accent.
        using (var glow = new CanvasRadialGradientBrush(ds, Color.FromArgb((byte)(255 * (colors.IsLight ? 0.22 : 0.55)), accent.R8, accent.G8, accent.B8), Color.FromArgb(0, accent.R8, accent.G8, accent.B8)))
        {
            // The centre sits below the bottom edge; at 400x200 it is at (200, 216) with radius
            // 300, so the glow rises from the bottom.
            glow.Center = new Vector2((float)(width * 0.5), (float)(height * 1.08));
            glow.RadiusX = (float)(Math.Max(width, height) * 0.75);
            glow.RadiusY = (float)(Math.Max(width, height) * 0.75);
            ds.FillRectangle(0, 0, (float)width, (float)height, glow);
        }

        switch (look)
        {
            case Look.Thumb:
                {
                    // The brand's mark asset first, then its logo, a letter last.
                    if (Bitmap(ds, brand.Mark) is { } thumbLogo)
                    {
                        // The asset is drawn in a centred square 62% of the height, with corners
                        // rounded at 14% of the height.
                        var inset = height * 0.62;
                        var rect = new Windows.Foundation.Rect((width - inset) / 2, (height - inset) / 2, inset, inset);
                        using var thumbShape = CanvasGeometry.CreateRoundedRectangle(ds, rect, (float)(height * 0.14), (float)(height * 0.14));
                        using (ds.CreateLayer(1, thumbShape))
                            ds.DrawImage(thumbLogo, rect);
                    }
                    else
                        Mark(ds, kit, width / 2, height / 2, height * 0.42, width * 0.72);
                    return;
                }
            // The when clause applies to both looks, so any Card or Hero with specimen set lands
            // here; this case comes before the plain Hero and Card labels so that specimen takes
            // precedence.
            case Look.Card or Look.Hero when specimen:
                {
                    // The type-specimen card: the brand's heading type
                    // instead of its mark and name.
                    using var format = Format(HeadingFamily(kit), height * 0.42, WeightOfDisplay());
                    using var layout = new CanvasTextLayout(ds, "Aa", format, (float)width, (float)height);
                    // Tracking is a fraction of the font size: 0.02 at a height of 100 adds 0.02 ×
                    // 42 = 0.84 DIP between the two letters.
                    layout.SetCharacterSpacing(0, 2, 0, (float)(brand.Display.Tracking * height * 0.42), 0);
                    var textW = layout.LayoutBounds.Width;
                    var x = (width - textW) / 2;
                    // The text is centred and then lifted by 4% of the height to leave room for
                    // the swatch row below.
                    var y = (height - layout.LayoutBounds.Height) / 2 - height * 0.04;
                    ds.DrawTextLayout(layout, (float)x, (float)y, Hex(colors.Text));
                    // An accent dot sits just after the text, 86% of the way down its layout box,
                    // roughly at the baseline.
                    ds.FillCircle((float)(x + textW + height * 0.05), (float)(y + layout.LayoutBounds.Height * 0.86), (float)(height * 0.05), Hex(colors.Accent));
                    // The swatches run along the bottom with an 8% margin and a size of 12% of the
                    // height.
                    Swatches(ds, height * 0.08, height - height * 0.08 - height * 0.12, height * 0.12);
                    return;
                }
            case Look.Hero:
            case Look.Card:
                {
                    var hero = look == Look.Hero;
                    const double topMargin = 0.05;
                    var taglineBody = height * 0.045;
                    // A tagline line is reserved only on Hero with a non-empty tagline; its box is
                    // 1.5 times the tagline font size.
                    var taglineH = hero && brand.Tagline.Length > 0 ? taglineBody * 1.5 : 0;

                    // A wordmark logo is often nearly as wide as the card. One
                    // wide enough to stand on its own goes first and alone;
                    // stacking it above the brand's name just wastes the line.
                    var nameSize = height * (hero ? 0.1 : 0.12);
                    using var nameFormat = Format(HeadingFamily(kit), nameSize, FontWeights.Bold);
                    // The name is limited to 86% of the width and does not wrap, so a long name
                    // runs past the box instead of breaking onto a second line.
                    using var name = new CanvasTextLayout(ds, brand.Name, nameFormat, (float)(width * 0.86), (float)nameSize * 2);
                    name.WordWrapping = CanvasWordWrapping.NoWrap;
                    name.SetCharacterSpacing(0, brand.Name.Length, 0, (float)(brand.Display.Tracking * height * 0.1), 0);

                    // This loads the logo a second time just to check its proportions; when it is
                    // wide, the name is left out of the layout.
                    var logo = LogoIsWordmark(ds);
                    var markSize = height * (hero ? 0.2 : 0.24);
                    var gap = height * topMargin;
                    // Example, Card at height 300 with a 40-DIP name and no tagline: mark 72 + gap
                    // 15 + 40 = 127, so top = (276 − 127) / 2 = 74.5.
                    var lockupH = markSize + (logo ? 0 : gap + name.LayoutBounds.Height) + (taglineH > 0 ? gap + taglineH : 0);
                    // The lockup is centred in the top 92% of the height, leaving the bottom strip
                    // for the footer.
                    var top = (height * 0.92 - lockupH) / 2;

                    Mark(ds, kit, width / 2, top + markSize / 2, markSize, width * 0.86);
                    var cursor = top + markSize + gap;
                    if (!logo)
                    {
                        ds.DrawTextLayout(name, (float)((width - name.LayoutBounds.Width) / 2), (float)cursor, Hex(colors.Text));
                        cursor += name.LayoutBounds.Height + gap;
                    }

                    if (taglineH > 0)
                    {
                        using var format = Format(BodyFamily(kit), taglineBody, FontWeights.Normal);
                        format.HorizontalAlignment = CanvasHorizontalAlignment.Center;
                        format.WordWrapping = CanvasWordWrapping.Wrap;
                        using var line = new CanvasTextLayout(ds, brand.Tagline, format, (float)(width * 0.7), (float)taglineH);
                        // The tagline box is 70% wide and starts at 15%, so with centred alignment
                        // it lands in the middle of the card.
                        ds.DrawTextLayout(line, (float)(width * 0.15), (float)cursor, Hex(colors.Muted));
                    }

                    if (footer)
                    {
                        // Swatches are 7% of the height on Hero and 10% on Card, inset 6% from the
                        // left and bottom.
                        var swatch = height * (hero ? 0.07 : 0.1);
                        Swatches(ds, height * 0.06, height - height * 0.06 - swatch, swatch);
                        if (hero)
                        {
                            using var type = Format(HeadingFamily(kit), height * 0.09, FontWeights.Bold);
                            using var aa = new CanvasTextLayout(ds, "Aa", type, (float)width, (float)height);
                            // The heading sample is placed in the bottom-right corner with the
                            // same 6% inset as the swatches, at 85% opacity.
                            ds.DrawTextLayout(aa, (float)(width - height * 0.06 - aa.LayoutBounds.Width), (float)(height - height * 0.06 - aa.LayoutBounds.Height), Hex(colors.Text, 0.85));
                        }
                    }
                    return;
                }
        }
    }

    /// <summary>
    /// Every format starts out non-wrapping and aligned to the top left; callers change individual
    /// fields afterwards when they need to.
    /// </summary>
    private CanvasTextFormat Format(string family, double size, FontWeight weight) => new()
    {
        FontFamily = family,
        FontSize = (float)size,
        FontWeight = weight,
        WordWrapping = CanvasWordWrapping.NoWrap,
        HorizontalAlignment = CanvasHorizontalAlignment.Left,
        VerticalAlignment = CanvasVerticalAlignment.Top,
    };

    /// <summary>The brand's asset, or null when it is missing or not loaded within two seconds.</summary>
    private CanvasBitmap Bitmap(CanvasDrawingSession ds, string file)
    {
        // A null path means the brand has no such asset, and callers then use their fallback.
        var path = Store.PathOf(brand, file);
        if (path == null)
            return null;
        try
        {
            // The load runs on the thread pool so the blocking wait does not need the calling
            // thread to finish it; after a timeout the load keeps running and its result is never
            // used.
            var task = Task.Run(() => CanvasBitmap.LoadAsync(ds, path).AsTask());
            return task.Wait(2000) ? task.Result : null;
        }
        catch (Exception)
        {
            // Any load error also returns null, so a bad file is treated the same as a missing
            // one.
            return null;
        }
    }

    private bool LogoIsWordmark(CanvasDrawingSession ds)
    {
        using var logo = Bitmap(ds, brand.Logo);
        // A width-to-height ratio above 2.2 counts as a wordmark: 600x200 (3.0) qualifies, 400x200
        // (2.0) does not; a zero height is excluded.
        return logo != null && logo.SizeInPixels.Height > 0 && (double)logo.SizeInPixels.Width / logo.SizeInPixels.Height > 2.2;
    }

    /// <summary>
    /// The brand's own logo when it has one, so the cover carries the real
    /// wordmark or symbol; otherwise its monogram in the accent colour.
    /// </summary>
    private void Mark(CanvasDrawingSession ds, BrandKit kit, double cx, double cy, double height, double maxWidth)
    {
        if (Bitmap(ds, brand.Logo) is { } logo)
        {
            using (logo)
            {
                var aspect = (double)logo.SizeInPixels.Width / Math.Max(1, logo.SizeInPixels.Height);
                // Width is kept to at most four times the height and to maxWidth: with height 72,
                // maxWidth 258 and aspect 5, h = 258 / 5 = 51.6 and w = 258.
                var h = Math.Min(height, Math.Min(height * 4, maxWidth) / aspect);
                var w = h * aspect;
                ds.DrawImage(logo, new Windows.Foundation.Rect(cx - w / 2, cy - h / 2, w, h), logo.Bounds,
                    1, CanvasImageInterpolation.HighQualityCubic);
            }
            return;
        }

        // With no monogram, a middle dot is drawn instead, so the mark area is never empty.
        var letter = brand.Monogram is { Length: > 0 } ? brand.Monogram : "·";
        using var format = Format(HeadingFamily(kit), height * 0.62, FontWeights.Black);
        // The 1000-DIP layout width keeps a single glyph from wrapping; the glyph is 62% of the
        // mark height and centred on (cx, cy).
        using var layout = new CanvasTextLayout(ds, letter, format, 1000, (float)height * 2);
        ds.DrawTextLayout(layout, (float)(cx - layout.LayoutBounds.Width / 2), (float)(cy - layout.LayoutBounds.Height / 2), Hex(brand.Colors.Accent));
    }

    /// <summary>The brand's colours as a row of overlapping swatches, at most the chosen number of them.</summary>
    private void Swatches(CanvasDrawingSession ds, double x, double y, double size)
    {
        var colors = brand.Colors;
        // The order is fixed (background, surface, text, accent, then the optional second accent
        // and any extras), so a cap keeps the first ones.
        var all = new List<string> { colors.Background, colors.Surface, colors.Text, colors.Accent };
        if (colors.Accent2 is { } second)
            all.Add(second);
        all.AddRange(colors.Extras.Select(e => e.Hex));
        // A cap larger than the list shows every colour; a cap of 0 or below draws none.
        var count = Math.Min(all.Count, shownColors ?? all.Count);
        for (int i = 0; i < count; i++)
        {
            // Each circle is shifted by 72% of its size, so neighbouring swatches overlap by 28%.
            var cx = x + size / 2 + i * size * 0.72;
            ds.FillCircle((float)cx, (float)(y + size / 2), (float)(size / 2), Hex(all[i]));
            // The ring is inset half a DIP so the 1-DIP stroke stays inside the filled circle.
            ds.DrawCircle((float)cx, (float)(y + size / 2), (float)(size / 2 - 0.5), Color.FromArgb(0x40, 255, 255, 255), 1);
        }
    }
}
