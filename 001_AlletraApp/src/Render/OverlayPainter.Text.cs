/*
 * Provides the animation wrapper used by every overlay painter and draws text layers. DrawAnimated
 * applies alpha, scale, rotation, offset, wipe and blur around a paint delegate. TextLayout builds
 * a layout from a layer's font, size and spacing. PaintText shrinks that layout until it fits the
 * box, then draws it filled, gradient-filled or outlined, hiding characters past the typewriter
 * position and optionally adding a shadow.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace Alletra.App.Render;

internal sealed partial class OverlayPainter
{
    /// <summary>
    /// Built on the first FontFamily call and kept for the life of the process; lookups ignore
    /// case.
    /// </summary>
    static HashSet<string>? installedFonts;

    void DrawAnimated(CanvasDrawingSession ds, Rect rect, Alletra.Core.AnimTransform enter, Alletra.Core.AnimTransform exit, Alletra.Core.LoopTransform loop, Action<CanvasDrawingSession> paint)
    {
        // Enter and exit alphas multiply, so either one reaching zero hides the layer. Below 0.002
        // nothing draws.
        var alpha = enter.Alpha * exit.Alpha;
        if (alpha <= 0.002) return;
        var scale = (float)(enter.Scale * exit.Scale * loop.Scale);
        var center = new System.Numerics.Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        // Scale and loop rotation pivot on the rect centre. The translation sums the enter, exit
        // and loop offsets; the loop contributes only vertically.
        var matrix = System.Numerics.Matrix3x2.CreateScale(scale, center)
            * System.Numerics.Matrix3x2.CreateRotation((float)loop.RotationRadians, center)
            * System.Numerics.Matrix3x2.CreateTranslation((float)(enter.Dx + exit.Dx), (float)(enter.Dy + exit.Dy + loop.Dy));
        var blur = enter.BlurSigma + exit.BlurSigma;
        // The wipe reveals from the left edge: the clip keeps rect.Width times the smaller wipe
        // value, with negatives treated as zero.
        var wipe = Math.Min(enter.Wipe, exit.Wipe);

        var saved = ds.Transform;
        ds.Transform = matrix * saved;
        // The fade and wipe layers are created only when needed. They are disposed before the
        // transform is restored.
        using (var fade = alpha < 0.999 ? ds.CreateLayer((float)alpha) : null)
        using (var unwipe = wipe < 0.999
            ? ds.CreateLayer(1f, new Rect(rect.X, rect.Y, rect.Width * Math.Max(0, wipe), rect.Height))
            : null)
        {
            // Any blur above 0.3 makes the paint record into a command list so the whole layer
            // blurs as one image.
            if (blur > 0.3)
            {
                using var list = new CanvasCommandList(ds);
                using (var s = list.CreateDrawingSession()) paint(s);
                using var effect = new GaussianBlurEffect { Source = list, BlurAmount = (float)blur, BorderMode = EffectBorderMode.Soft };
                ds.DrawImage(effect);
            }
            else paint(ds);
        }
        ds.Transform = saved;
    }

    /// <summary>
    /// An unresolved spec becomes opaque white. alphaScale multiplies the resolved alpha before
    /// clamping to 0..1.
    /// </summary>
    static Color Col(Alletra.Core.BrandKit brand, string spec, double alphaScale = 1)
    {
        var c = brand.Resolve(spec) ?? new Alletra.Core.Rgba(1, 1, 1, 1);
        return Color.FromArgb((byte)Math.Round(255 * Math.Clamp(c.A * alphaScale, 0, 1)), (byte)Math.Round(c.R * 255), (byte)Math.Round(c.G * 255), (byte)Math.Round(c.B * 255));
    }

    /// <summary>
    /// Returns the first family from the choice's list that is installed, or Segoe UI when none is.
    /// </summary>
    static string FontFamily(Alletra.Core.FontChoice choice)
    {
        installedFonts ??= new HashSet<string>(CanvasTextFormat.GetSystemFontFamilies(), StringComparer.OrdinalIgnoreCase);
        foreach (var family in Alletra.Core.FontChoiceInfo.Families(choice))
            if (installedFonts.Contains(family)) return family;
        return "Segoe UI";
    }

    static FontWeight WeightOf(Alletra.Core.FontWeightChoice w) => w switch
    {
        Alletra.Core.FontWeightChoice.Light => Microsoft.UI.Text.FontWeights.Light,
        Alletra.Core.FontWeightChoice.Regular => Microsoft.UI.Text.FontWeights.Normal,
        Alletra.Core.FontWeightChoice.Semibold => Microsoft.UI.Text.FontWeights.SemiBold,
        Alletra.Core.FontWeightChoice.Bold => Microsoft.UI.Text.FontWeights.Bold,
        _ => Microsoft.UI.Text.FontWeights.Black,
    };

    /// <summary>
    /// Size is FontSize * unit * scale. Bold and Black weights count as a heading and prefer the
    /// brand's heading font. Line height is size * 1.2 * LineSpacing * 0.92; at size 50 and spacing
    /// 1 that is 55.2, with the baseline at 80% of it. The layout is four boxes tall so overflow
    /// can be measured instead of cut off.
    /// </summary>
    static CanvasTextLayout TextLayout(ICanvasResourceCreator creator, Alletra.Core.DesignLayer layer, double width, double height, double unit, Alletra.Core.BrandKit brand, double scale)
    {
        var size = layer.FontSize * unit * scale;
        var heading = layer.Weight is Alletra.Core.FontWeightChoice.Bold or Alletra.Core.FontWeightChoice.Black;
        var font = layer.FontFromBrand
            ? (heading ? brand.HeadingFont ?? brand.Font : brand.Font)
            : layer.Font;
        var lineHeight = size * 1.2 * layer.LineSpacing * 0.92;
        var brandFamily = layer.FontFromBrand ? BrandFonts.Family(brand, heading) : null;
        var format = new CanvasTextFormat
        {
            FontFamily = brandFamily ?? FontFamily(font),
            FontSize = (float)size,
            FontWeight = WeightOf(layer.Weight),
            FontStyle = layer.Italic ? FontStyle.Italic : FontStyle.Normal,
            HorizontalAlignment = layer.Align switch
            {
                Alletra.Core.TextAlign.Left => CanvasHorizontalAlignment.Left,
                Alletra.Core.TextAlign.Center => CanvasHorizontalAlignment.Center,
                _ => CanvasHorizontalAlignment.Right,
            },
            VerticalAlignment = CanvasVerticalAlignment.Top,
            WordWrapping = CanvasWordWrapping.Wrap,
            LineSpacing = (float)lineHeight,
            LineSpacingBaseline = (float)(lineHeight * 0.8),
        };
        var text = new CanvasTextLayout(creator, layer.DisplayText, format, (float)width, (float)(height * 4));
        // Tracking adds trailing space to every character in proportion to the font size.
        if (layer.Tracking != 0 && layer.DisplayText.Length > 0)
            text.SetCharacterSpacing(0, layer.DisplayText.Length, 0, (float)(layer.Tracking * size), 0);
        return text;
    }

    void PaintText(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Rect rect, double unit, Alletra.Core.BrandKit brand, int? visible)
    {
        if (layer.DisplayText.Length == 0) return;

        // Shrink the text until it fits the box height (up to eight steps).
        var scale = 1.0;
        var text = TextLayout(ds, layer, rect.Width, rect.Height, unit, brand, scale);
        // The loop shrinks by 12% per try until the text fits with 2% slack, eight tries pass, or
        // the scale falls under 0.45 before a shrink. Example: 1.0, 0.88, 0.774 and so on; after
        // 0.464 one more step gives about 0.41, the smallest reachable.
        for (var tries = 0; tries < 8 && text.LayoutBounds.Height > rect.Height * 1.02 && scale >= 0.45; tries++)
        {
            text.Dispose();
            scale *= 0.88;
            text = TextLayout(ds, layer, rect.Width, rect.Height, unit, brand, scale);
        }

        using (text)
        {
            // Centres the text vertically; text still taller than the box is top-aligned.
            var top = rect.Y + Math.Max(0, (rect.Height - text.LayoutBounds.Height) / 2);
            var origin = new System.Numerics.Vector2((float)rect.X, (float)top);
            var fill = Col(brand, layer.Fill);

            void Draw(CanvasDrawingSession d)
            {
                // With a stroke and no fill, the glyph outlines are stroked. Text geometry is
                // built at the origin, so the translation to origin goes into the transform.
                if (layer.Fill is null && layer.Stroke is not null)
                {
                    using var outline = CanvasGeometry.CreateText(text);
                    d.Transform = System.Numerics.Matrix3x2.CreateTranslation(origin) * d.Transform;
                    d.DrawGeometry(outline, Col(brand, layer.Stroke), (float)Math.Max(1, layer.StrokeWidth * unit));
                }
                else if (brand.Resolve(layer.Fill2).HasValue && brand.Resolve(layer.Fill).HasValue)
                {
                    using var gradient = new CanvasLinearGradientBrush(d, fill, Col(brand, layer.Fill2))
                    {
                        StartPoint = new System.Numerics.Vector2((float)rect.X, (float)rect.Y),
                        EndPoint = new System.Numerics.Vector2((float)rect.Right, (float)rect.Bottom),
                    };
                    d.DrawTextLayout(text, origin, gradient);
                }
                else d.DrawTextLayout(text, origin, fill);
            }

            // For the typewriter effect, characters from shown onward are made transparent, so the
            // layout keeps its final size while letters appear.
            if (visible is { } shown && shown < layer.DisplayText.Length)
                text.SetColor(Math.Max(0, shown), layer.DisplayText.Length - Math.Max(0, shown), Microsoft.UI.Colors.Transparent);

            // Recorded with the current transform and replayed with identity, as PaintShape does.
            // Shadow alpha is up to 153, the blur is 0.8% of unit and the drop is 0.3%.
            if (layer.Shadow > 0)
            {
                var saved = ds.Transform;
                using var list = new CanvasCommandList(ds);
                using (var s = list.CreateDrawingSession())
                {
                    s.Transform = saved;
                    Draw(s);
                }
                ds.Transform = System.Numerics.Matrix3x2.Identity;
                using var shadow = new ShadowEffect { Source = list, BlurAmount = (float)(0.008 * unit), ShadowColor = Color.FromArgb((byte)Math.Round(153 * Math.Clamp(layer.Shadow, 0, 1)), 0, 0, 0) };
                ds.DrawImage(shadow, 0, (float)(0.003 * unit));
                ds.DrawImage(list);
                ds.Transform = saved;
                return;
            }
            Draw(ds);
        }
    }
}
