/*
 * Renders word-by-word animated captions with Win2D and composites them onto a frame. Draw builds
 * a cache key from the caption's words, active index, scale, style, highlight and font family, and
 * reuses a cached render target when it finds one. Otherwise Render lays the visible words out on
 * one line, colors each word by style, paints the backing shape and text effects into a
 * transparent target, and Draw then scales and places it. Preview runs the same Render path once
 * with a throwaway painter and copies the pixels into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Alletra.App.Interop;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.UI;
using Windows.UI.Text;

namespace Alletra.App.Render;

/// <summary>
/// The animated caption renderer: the active word is styled per preset.
/// Renderings are cached per active word, so steady playback costs one image draw.
/// </summary>
internal sealed class CaptionPainter : IDisposable
{
    /// <summary>
    /// Every cached target is created on this device, so a painter must not outlive it.
    /// </summary>
    private readonly CanvasDevice device;
    /// <summary>
    /// Keyed by the string built in Draw, so a repeated key reuses the same rendered plaque; the
    /// painter owns these targets and disposes them.
    /// </summary>
    private readonly Dictionary<string, CanvasRenderTarget> cache = new();

    public CaptionPainter(CanvasDevice device) => this.device = device;

    public void Dispose()
    {
        // Disposes each cached target before clearing, because the dictionary is the only owner of
        // these GPU resources.
        foreach (var image in cache.Values) image.Dispose();
        cache.Clear();
    }

    private static Color Hex(string spec, double alpha = 1)
    {
        var c = Theme.Tokens.Parse(spec);
        // Alpha scales to a byte, so 1 gives 255 and 0.5 gives 127.5, which Math.Round's default
        // to-even rounding makes 128; the colour channels come from the parsed token.
        return Color.FromArgb((byte)Math.Round(255 * alpha), c.R, c.G, c.B);
    }

    public void Draw(CanvasDrawingSession ds, CaptionPlan caption, int W, int H,
                     ICanvasImage? behind, BrandKit? brand = null)
    {
        // Scales against a 1080-pixel-high frame, so H = 720 with Size 1.5 gives unit 1.0.
        double unit = H / 1080.0 * caption.Size;
        // Brand kit: captions fall back to the kit's heading family.
        string? family = brand is null ? null
            : BrandFonts.Family(brand, true)
              ?? UI.Editor.OverlayFonts.Family(brand.HeadingFont ?? brand.Font);
        // Render key quantised so steady-state playback stays cached.
        string key = string.Join(' ', caption.Words) + "|" + caption.Active + "|"
                   + Math.Round(unit * 100) + "|" + caption.Style + "|" + caption.Highlight
                   + "|" + family;
        // Rounding unit*100 means units 1.004 and 1.0 share key 100 and reuse one image.
        if (!cache.TryGetValue(key, out var image))
        {
            // Once more than 80 plaques are held, every entry is disposed and the cache starts
            // over, not just the oldest.
            if (cache.Count > 80) { foreach (var old in cache.Values) old.Dispose(); cache.Clear(); }
            image = Render(caption, unit, family);
            // Render returns null when no words are visible, and then nothing is drawn or cached.
            if (image is null) return;
            cache[key] = image;
        }

        var size = image.SizeInPixels;
        float margin = (float)(40 * Math.Min(W, H) / 1080.0);
        // Only shrinks, never enlarges: at 1920x1080 the margin is 40, so a 2000-pixel plaque gets
        // fit = 1840/2000 = 0.92.
        float fit = (float)Math.Min(1, (W - 2 * margin) / Math.Max(1d, size.Width));
        var dest = new Windows.Foundation.Size(size.Width * fit, size.Height * fit);
        float x = (float)(W / 2.0 - dest.Width / 2);
        float bottom = (float)(56.0 * H / 1080);
        // Bottom and Center are measured from the scaled height; any other position puts the
        // plaque the same 56-per-1080 distance below the top edge.
        float y = caption.Position switch
        {
            CaptionPosition.Bottom => H - bottom - (float)dest.Height,
            CaptionPosition.Center => (H - (float)dest.Height) / 2,
            _ => bottom,
        };
        // The blur is not cached: each frame blurs the current `behind` image and clips it to a
        // pill over the plaque, then the plaque's translucent fill draws on top.
        if (caption.Style == CaptionStyle.Floating && behind is not null)
        {
            var plaque = new Windows.Foundation.Rect(x, y, dest.Width, dest.Height);
            using var shape = CanvasGeometry.CreateRoundedRectangle(ds, plaque, (float)(plaque.Height / 2), (float)(plaque.Height / 2));
            using (var blur = new GaussianBlurEffect
            {
                Source = behind,
                BlurAmount = (float)(18 * H / 1080.0),
                BorderMode = EffectBorderMode.Hard,
            })
            using (ds.CreateLayer(1, shape))
                ds.DrawImage(blur);
        }
        // Near-1 fits draw unscaled at the integer-sized target to avoid resampling.
        if (fit >= 0.999f) { ds.DrawImage(image, x, y); return; }
        ds.DrawImage(image, new Windows.Foundation.Rect(x, y, dest.Width, dest.Height),
                     new Windows.Foundation.Rect(0, 0, size.Width, size.Height), 1f,
                     CanvasImageInterpolation.HighQualityCubic);
    }

    /// <summary>Settled BGRA preview of a caption plaque.</summary>
    public static WriteableBitmap? Preview(IReadOnlyList<string> words, int active,
        CaptionStyle style, string highlight, string? brandFamily = null)
    {
        // A temporary painter on the shared device; its cache stays empty because Render's result
        // is owned by the `using` below and disposed after the copy.
        using var painter = new CaptionPainter(Interop.Graphics.Shared.Canvas);
        using var rt = painter.Render(new CaptionPlan(words, active, 0, style,
            CaptionPosition.Bottom, 1, highlight, false), 1.0, brandFamily);
        if (rt is null) return null;
        var pixels = rt.GetPixelBytes();
        var bitmap = new WriteableBitmap((int)rt.SizeInPixels.Width, (int)rt.SizeInPixels.Height);
        // The target's BGRA bytes are copied straight into the bitmap's pixel buffer, and
        // Invalidate makes the new pixels show.
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, pixels.Length);
        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>Map an overlay preset to its font family.</summary>
    private static string FontFamilyOf(FontChoice choice) =>
        UI.Editor.OverlayFonts.Family(choice);

    private CanvasRenderTarget? Render(CaptionPlan c, double unit, string? brandFamily = null)
    {
        // Horizontal padding for the pill-shaped styles and vertical padding for the rest, both
        // later multiplied by unit.
        const int hPad = 28, vPad = 16;
        // Karaoke reveals words up to the active one, so Active = 2 shows three words; a negative
        // Active leaves none and returns null.
        var visible = c.Style == CaptionStyle.Karaoke ? c.Words.Take(c.Active + 1).ToList() : c.Words.ToList();
        if (visible.Count == 0) return null;
        bool upper = c.Style == CaptionStyle.BoldOutline;
        // At unit 1, Keynote uses 34.32, BoldOutline 59.4 and other styles 44.
        double fontSize = 44 * unit * (c.Style switch
        {
            CaptionStyle.Keynote => 0.78, CaptionStyle.BoldOutline => 1.35, _ => 1,
        });
        var highlight = Hex(c.Highlight);
        var family = brandFamily
                     ?? FontFamilyOf(c.Style == CaptionStyle.BoldOutline ? FontChoice.Display : FontChoice.Sans);
        var weight = c.Style switch
        {
            CaptionStyle.Keynote => Microsoft.UI.Text.FontWeights.Medium,
            CaptionStyle.BoldOutline => Microsoft.UI.Text.FontWeights.Black,
            CaptionStyle.Retro => Microsoft.UI.Text.FontWeights.SemiBold,
            _ => Microsoft.UI.Text.FontWeights.Bold,
        };
        // NoWrap with a 100000-wide box keeps the caption on one line; the box height is three
        // times the font size.
        CanvasTextLayout MakeLayout(string content, double fz)
        {
            var format = new CanvasTextFormat { FontFamily = family, FontSize = (float)fz, FontWeight = weight,
                WordWrapping = CanvasWordWrapping.NoWrap, HorizontalAlignment = CanvasHorizontalAlignment.Left,
                VerticalAlignment = CanvasVerticalAlignment.Top };
            return new CanvasTextLayout(device, content, format, 100000f, (float)(fz * 3));
        }
        string joined = string.Join(' ', visible.Select(s => upper ? s.ToUpperInvariant() : s));
        var ranges = new List<(int Start, int Length)>();
        { int p = 0; foreach (var w in visible.Select(s => upper ? s.ToUpperInvariant() : s)) { ranges.Add((p, w.Length)); p += w.Length + 1; } }
        using var layout = MakeLayout(joined, fontSize);
        for (int i = 0; i < visible.Count; i++)
        {
            var (start, len) = ranges[i];
            // Pill and Floating fade words already spoken to 0.78 alpha and upcoming ones to 0.45;
            // Classic colors everything up to the active word; Neon tints inactive words with the
            // highlight.
            Color color = c.Style switch
            {
                CaptionStyle.Pill or CaptionStyle.Floating =>
                    i == c.Active ? Color.FromArgb(255, 255, 255, 255)
                                 : Color.FromArgb((byte)(255 * (i < c.Active ? 0.78 : 0.45)), 255, 255, 255),
                CaptionStyle.Classic => i <= c.Active ? highlight : Color.FromArgb(255, 255, 255, 255),
                CaptionStyle.BoldOutline => i == c.Active ? highlight : Color.FromArgb(255, 255, 255, 255),
                CaptionStyle.Keynote => Color.FromArgb((byte)(255 * (i == c.Active ? 1.0 : 0.75)), 255, 255, 255),
                CaptionStyle.Neon => i == c.Active
                    ? Color.FromArgb(255, 255, 255, 255)
                    : Hex(c.Highlight, 0.9),
                _ => Color.FromArgb(255, 255, 255, 255),
            };
            layout.SetColor(start, len, color);
            // Only the active BoldOutline word grows by 12%, and the layout bounds read below
            // include that growth.
            if (c.Style == CaptionStyle.BoldOutline && i == c.Active)
                layout.SetFontSize(start, len, (float)(fontSize * 1.12));
        }
        double textWidth = layout.LayoutBounds.Width, textHeight = layout.LayoutBounds.Height;
        double wrappedWidth = textWidth;
        // Karaoke measures the whole sentence so the plaque width stays the same while words are
        // revealed.
        if (c.Style == CaptionStyle.Karaoke)
        {
            using var single = MakeLayout(string.Join(' ', c.Words), fontSize);
            wrappedWidth = single.LayoutBounds.Width;
        }
        double offset = (c.Style == CaptionStyle.Pill || c.Style == CaptionStyle.Floating) ? hPad * unit : vPad * unit;
        // Height has a floor of 84 units, so short text is centred vertically in a consistent
        // band.
        double rtHeight = Math.Max(84 * unit, textHeight + 36 * unit);
        double rtWidth = Math.Max(textWidth, wrappedWidth) + offset * 2;
        // Karaoke text is left-aligned so earlier words don't shift as new words appear; other
        // styles are centred.
        double textX = c.Style == CaptionStyle.Karaoke ? offset : (rtWidth - textWidth) / 2;
        double textY = (rtHeight - textHeight) / 2;
        // 96 DPI makes device-independent units equal pixels, so layout sizes map one-to-one onto
        // target pixels.
        var rt = new CanvasRenderTarget(device, (float)Math.Ceiling(rtWidth), (float)Math.Ceiling(rtHeight), 96);
        using var ds = rt.CreateDrawingSession();
        ds.Clear(Colors.Transparent);

        switch (c.Style)
        {
            case CaptionStyle.Pill:
                ds.FillRoundedRectangle(new Windows.Foundation.Rect(0, 0, rtWidth, rtHeight),
                    (float)(22 * unit), (float)(22 * unit), Color.FromArgb(198, 15, 15, 15));
                break;
            case CaptionStyle.Floating:
                ds.FillRoundedRectangle(new Windows.Foundation.Rect(0, 0, rtWidth, rtHeight),
                    (float)(rtHeight / 2), (float)(rtHeight / 2), Color.FromArgb(40, 255, 255, 255));
                // Inset by one pixel so the 1.5-unit stroke stays inside the target.
                ds.DrawRoundedRectangle(new Windows.Foundation.Rect(1, 1, rtWidth - 2, rtHeight - 2),
                    (float)(rtHeight / 2 - 1), (float)(rtHeight / 2 - 1),
                    Color.FromArgb(76, 255, 255, 255), (float)(1.5 * unit));
                break;
            // The guard keeps CharRect from indexing past the ranges when the active index is
            // beyond the visible words; CharRect is a local function declared further down.
            case CaptionStyle.HighlightBox when c.Active < ranges.Count:
                var hr = CharRect(c.Active);
                ds.FillRoundedRectangle(new Windows.Foundation.Rect(
                    hr.X - 10 * unit, hr.Y - 6 * unit, hr.Width + 20 * unit, hr.Height + 12 * unit),
                    (float)(10 * unit), (float)(10 * unit), highlight);
                break;
            case CaptionStyle.Underline when c.Active < ranges.Count:
                var ur = CharRect(c.Active);
                ds.FillRoundedRectangle(new Windows.Foundation.Rect(
                    ur.X, ur.Bottom + 1 * unit, ur.Width, 6 * unit), (float)(3 * unit), (float)(3 * unit), highlight);
                break;
        }

        var origin = new Vector2((float)textX, (float)textY);
        // Draws the text white into a command list, tints it, then blurs it, so the glow follows
        // glyph shapes.
        void DrawGlow(Color color, double blur)
        {
            using var sub = new CanvasCommandList(ds);
            using (var subDs = sub.CreateDrawingSession())
                subDs.DrawTextLayout(layout, origin, Colors.White);
            using var tinted = new TintEffect { Source = sub, Color = color };
            using var glow = new GaussianBlurEffect
            {
                Source = tinted,
                BlurAmount = (float)blur,
                BorderMode = EffectBorderMode.Soft,
            };
            ds.DrawImage(glow);
        }
        Windows.Foundation.Rect CharRect(int i)
        {
            var regions = layout.GetCharacterRegions(ranges[i].Start, ranges[i].Length);
            // Only the first region is used; with no regions it falls back to a zero-width rect
            // spanning the text height.
            var bounds = regions.Length == 0 ? new Windows.Foundation.Rect(0, 0, 0, textHeight) : regions[0].LayoutBounds;
            // Regions are relative to the layout, so they are shifted by the text origin.
            return new Windows.Foundation.Rect(textX + bounds.X, textY + bounds.Y, bounds.Width, bounds.Height);
        }

        switch (c.Style)
        {
            case CaptionStyle.BoldOutline:
            case CaptionStyle.Retro:
            {
                // Hard outline traced from the glyph geometry.
                using var geo = CanvasGeometry.CreateText(layout);
                var previous = ds.Transform;
                // The glyph geometry sits at the layout's own origin, so it is translated to the
                // text origin and the previous transform is put back afterwards.
                ds.Transform = Matrix3x2.CreateTranslation(origin) * previous;
                ds.DrawGeometry(geo, Colors.Black,
                    (float)(fontSize * (c.Style == CaptionStyle.BoldOutline ? 0.14 : 0.09)),
                    new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round,
                        StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round });
                ds.Transform = previous;
                // The fill is drawn after the stroke, so it covers the stroke's inner half and
                // only the outer part shows as outline.
                ds.DrawTextLayout(layout, origin, Colors.White);
                break;
            }
            case CaptionStyle.Classic:
            case CaptionStyle.Karaoke:
            case CaptionStyle.HighlightBox:
            case CaptionStyle.Keynote:
            case CaptionStyle.Underline:
            {
                using var sub = new CanvasCommandList(ds);
                using (var subDs = sub.CreateDrawingSession()) subDs.DrawTextLayout(layout, origin, Colors.White);
                using var shadow = new ShadowEffect { Source = sub, BlurAmount = (float)(5 * unit),
                    ShadowColor = Color.FromArgb(191, 0, 0, 0) };
                // The shadow sits 2 units lower and the text is drawn over it unshifted.
                ds.DrawImage(shadow, 0, (float)(2 * unit));
                ds.DrawImage(sub);
                break;
            }
            case CaptionStyle.Neon:
                // A wide glow and then a tight one under the crisp text build the neon halo.
                DrawGlow(highlight, 11 * unit);
                DrawGlow(highlight, 3 * unit);
                ds.DrawTextLayout(layout, origin, Colors.White);
                break;
            default:
                ds.DrawTextLayout(layout, origin, Colors.White);
                break;
        }
        return rt;
    }
}
