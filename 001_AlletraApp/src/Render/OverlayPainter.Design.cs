/*
 * Paints one layer of a design overlay. DrawDesignLayer sends effects, full-frame backdrops,
 * progress bars and spotlights to their own painters. It wraps text, shapes and stickers in a
 * paint delegate, which DrawAnimated then runs under the layer's enter, exit and loop transforms.
 * ShapePath turns a shape kind into geometry inside a rectangle; PaintShape uses that geometry for
 * fill and stroke, and PaintGlass uses it as a clip. A glass shape blurs glassSource, which
 * DrawOverlay sets only while that one layer draws, and falls back to behind when it is not set.
 */
using System.Numerics;
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.Render;

internal sealed partial class OverlayPainter
{
    // Set while a glass shape draws: the frame plus the layers beneath it.
    ICanvasImage? glassSource;

    /// <summary>
    /// Routes one planned layer to its painter. Backdrop and spotlight animate over the whole frame
    /// rectangle with the identity loop, so the layer's loop scale, rotation and bob never move
    /// them. Progress uses the layer rectangle and its loop. Effects bypass DrawAnimated entirely
    /// and fade themselves from the layer's enter and exit progress.
    /// </summary>
    void DrawDesignLayer(CanvasDrawingSession ds, Alletra.Core.OverlayPlan op, Alletra.Core.Design design, Alletra.Core.LayerPlan lp, Alletra.Core.BrandKit brand, Alletra.Core.FramePlan plan)
    {
        var layer = lp.Layer;
        var rect = ToRect(lp.Rect);
        var unit = op.Unit;

        switch (layer.Kind)
        {
            case Alletra.Core.LayerKind.Effect:
                DrawEffect(ds, layer, op, lp, brand, plan);
                return;
            case Alletra.Core.LayerKind.Backdrop:
                DrawAnimated(ds, new Rect(0, 0, plan.Width, plan.Height), lp.Enter, lp.Exit, Alletra.Core.LoopTransform.Identity, d => PaintBackdrop(d, layer, brand, plan));
                return;
            case Alletra.Core.LayerKind.Progress:
                DrawAnimated(ds, rect, lp.Enter, lp.Exit, lp.Loop, d => PaintProgress(d, layer, rect, brand, op, plan));
                return;
            case Alletra.Core.LayerKind.Shape when layer.Shape == Alletra.Core.ShapeKind.Spotlight:
                DrawAnimated(ds, new Rect(0, 0, plan.Width, plan.Height), lp.Enter, lp.Exit, Alletra.Core.LoopTransform.Identity, d => PaintSpotlight(d, layer, rect, brand, unit, plan));
                return;
        }

        // Only text, shapes and stickers reach this size check; a box under 2 px on either side
        // draws nothing. The kinds handled above draw even when their rectangle is degenerate.
        if (rect.Width < 2 || rect.Height < 2) return;

        // Any other kind maps to a painter that draws nothing, though it still goes through
        // DrawAnimated.
        Action<CanvasDrawingSession> paint = layer.Kind switch
        {
            Alletra.Core.LayerKind.Text => d => PaintText(d, layer, rect, unit, brand, lp.VisibleCharacters),
            Alletra.Core.LayerKind.Shape => d => PaintShape(d, layer, rect, unit, brand),
            Alletra.Core.LayerKind.Sticker => d => PaintSticker(d, layer, rect, brand),
            _ => _ => { },
        };
        // Glass needs a frame behind the overlay; without one, a glass shape is drawn as a plain
        // shape. The blurred backdrop is painted first so the shape's own fill and stroke land on
        // top of it.
        if (layer.Glass && layer.Kind == Alletra.Core.LayerKind.Shape && behind is not null)
        {
            // The original delegate is copied into a separate local. If the new lambda called
            // paint, it would call itself, because paint is reassigned on the next line.
            var shape = paint;
            paint = d =>
            {
                PaintGlass(d, layer, rect, unit);
                shape(d);
            };
        }
        DrawAnimated(ds, rect, lp.Enter, lp.Exit, lp.Loop, paint);
    }

    /// <summary>
    /// Builds the outline of a shape inside r; the caller owns and disposes the returned geometry.
    /// X and Y map normalized coordinates with y measured upward from the bottom: X(0.5) is the
    /// horizontal centre, Y(0) is r.Bottom and Y(1) is r.Y. Simple shapes return a ready-made
    /// geometry; the rest are traced with a path builder below.
    /// </summary>
    static CanvasGeometry ShapePath(ICanvasResourceCreator creator, Alletra.Core.ShapeKind shape, Rect r, double unit, double corner)
    {
        float X(double x) => (float)(r.X + x * r.Width);
        float Y(double y) => (float)(r.Bottom - y * r.Height);

        switch (shape)
        {
            case Alletra.Core.ShapeKind.Rect:
            case Alletra.Core.ShapeKind.Spotlight:
                return CanvasGeometry.CreateRectangle(creator, r);
            case Alletra.Core.ShapeKind.RoundedRect:
            case Alletra.Core.ShapeKind.Box:
                // corner * unit is raised to a floor and then capped at half the shorter side.
                // RoundedRect's floor is 12% of the shorter side; Box has no floor. Example: for a
                // 200x100 rect with corner 0.01 and unit 1080, the raw radius is 10.8. RoundedRect
                // lifts that to 12 and keeps it under the cap of 50; Box keeps 10.8.
                var rounding = Math.Min(Math.Max(corner * unit, shape == Alletra.Core.ShapeKind.RoundedRect ? Math.Min(r.Width, r.Height) * 0.12 : 0), Math.Min(r.Width, r.Height) / 2);
                return CanvasGeometry.CreateRoundedRectangle(creator, r, (float)rounding, (float)rounding);
            case Alletra.Core.ShapeKind.Capsule:
                // A corner radius of half the shorter side turns both short ends into full
                // semicircles.
                var half = (float)(Math.Min(r.Width, r.Height) / 2);
                return CanvasGeometry.CreateRoundedRectangle(creator, r, half, half);
            case Alletra.Core.ShapeKind.Circle:
                // Circle takes the shorter side as its diameter and stays round in a non-square
                // box. Ring, below, spans the full width and height, so it becomes an ellipse.
                var diameter = Math.Min(r.Width, r.Height);
                return CanvasGeometry.CreateEllipse(creator, (float)(r.X + r.Width / 2), (float)(r.Y + r.Height / 2), (float)(diameter / 2), (float)(diameter / 2));
            case Alletra.Core.ShapeKind.Ring:
                return CanvasGeometry.CreateEllipse(creator, (float)(r.X + r.Width / 2), (float)(r.Y + r.Height / 2), (float)(r.Width / 2), (float)(r.Height / 2));
        }

        using var path = new CanvasPathBuilder(creator);
        // Line, Underline and CurvedArrow clear this flag and stay open. PaintShape strokes these
        // shapes without filling them.
        var closed = true;
        switch (shape)
        {
            case Alletra.Core.ShapeKind.Line:
                path.BeginFigure(X(0), Y(0.5));
                path.AddLine(X(1), Y(0.5));
                closed = false;
                break;
            case Alletra.Core.ShapeKind.Underline:
                path.BeginFigure(X(0), Y(0.6));
                path.AddCubicBezier(new Vector2(X(0.35), Y(0)), new Vector2(X(0.7), Y(1)), new Vector2(X(1), Y(0.7)));
                closed = false;
                break;
            case Alletra.Core.ShapeKind.Highlighter:
                // Forms a quadrilateral whose first and third corners are pulled inward by 12% of
                // the height on both axes, which slants the two ends.
                var slant = r.Height * 0.12;
                path.BeginFigure((float)(r.X + slant), (float)(r.Bottom - slant));
                path.AddLine(X(1), Y(0));
                path.AddLine((float)(r.Right - slant), (float)(r.Y + slant));
                path.AddLine(X(0), Y(1));
                break;
            case Alletra.Core.ShapeKind.Arrow:
                // The shaft is 32% of the height. The head length is 35% of the width, capped at
                // 1.1 times the height. Example: for a 300x60 rect the shaft is 19.2 tall and the
                // head min(105, 66) = 66 long. The seven points trace the shaft's lower edge, the
                // head and then the shaft's upper edge.
                var shaft = r.Height * 0.32;
                var head = Math.Min(r.Width * 0.35, r.Height * 1.1);
                var mid = Y(0.5);
                path.BeginFigure(X(0), mid + (float)(shaft / 2));
                path.AddLine((float)(r.Right - head), mid + (float)(shaft / 2));
                path.AddLine((float)(r.Right - head), Y(0));
                path.AddLine(X(1), mid);
                path.AddLine((float)(r.Right - head), Y(1));
                path.AddLine((float)(r.Right - head), mid - (float)(shaft / 2));
                path.AddLine(X(0), mid - (float)(shaft / 2));
                break;
            case Alletra.Core.ShapeKind.CurvedArrow:
                path.BeginFigure(X(0), Y(0.1));
                path.AddCubicBezier(new Vector2(X(0.1), Y(1)), new Vector2(X(0.5), Y(1)), new Vector2(X(1), Y(0.9)));
                closed = false;
                break;
            case Alletra.Core.ShapeKind.Star:
                // Ten points alternate between the outer radius and an inner radius of 48% of it,
                // stepping 36 degrees at a time. The first point is at angle pi/2, so it sits at
                // the top (cy - outer). Subtracting the sine makes the angles turn
                // counterclockwise on screen.
                var cx = r.X + r.Width / 2;
                var cy = r.Y + r.Height / 2;
                var outer = Math.Min(r.Width, r.Height) / 2;
                var inner = outer * 0.48;
                for (var i = 0; i < 10; i++)
                {
                    var angle = i * Math.PI / 5 + Math.PI / 2;
                    var reach = i % 2 == 0 ? outer : inner;
                    var point = new Vector2((float)(cx + Math.Cos(angle) * reach), (float)(cy - Math.Sin(angle) * reach));
                    if (i == 0) path.BeginFigure(point); else path.AddLine(point);
                }
                break;
            case Alletra.Core.ShapeKind.Triangle:
                // The apex is at the top centre and the base runs along the bottom edge.
                path.BeginFigure(X(0.5), Y(1));
                path.AddLine(X(1), Y(0));
                path.AddLine(X(0), Y(0));
                break;
            default:
                {
                    // Speech bubble: rounded body with a tail under its left side.
                    var body = new Rect(r.X, r.Y, r.Width, r.Height * 0.82);
                    // The body is the top 82% of the box, with corners rounded to 22% of its
                    // shorter side; the tail uses the remaining 18%.
                    var bodyCorner = (float)(Math.Min(body.Width, body.Height) * 0.22);
                    using var bodyGeometry = CanvasGeometry.CreateRoundedRectangle(creator, body, bodyCorner, bodyCorner);
                    using var tail = new CanvasPathBuilder(creator);
                    // The tail starts 1 px inside the body's bottom edge, so the two pieces
                    // overlap and the union leaves no seam.
                    tail.BeginFigure((float)(r.X + r.Width * 0.2), (float)(body.Bottom - 1));
                    tail.AddLine((float)(r.X + r.Width * 0.14), (float)r.Bottom);
                    tail.AddLine((float)(r.X + r.Width * 0.34), (float)(body.Bottom - 1));
                    tail.EndFigure(CanvasFigureLoop.Closed);
                    using var tailGeometry = CanvasGeometry.CreatePath(tail);
                    return bodyGeometry.CombineWith(tailGeometry, Matrix3x2.Identity, CanvasGeometryCombine.Union);
                }
        }
        // Every figure built above is closed, except the open strokes that cleared the flag.
        path.EndFigure(closed ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
        return CanvasGeometry.CreatePath(path);
    }

    /// <summary>
    /// Draws a shape with optional fill, stroke, gradient and drop shadow. The stroke width is at
    /// least 1 px. When there is a stroke, the drawing rect is inset by half the stroke plus 1 px
    /// so the line stays inside the layer box. Example: StrokeWidth 0.004 at unit 1080 gives a 4.32
    /// px line and an inset of 3.16 px. Width and height never drop below 1.
    /// </summary>
    void PaintShape(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Rect rect, double unit, Alletra.Core.BrandKit brand)
    {
        var lineWidth = (float)Math.Max(1, layer.StrokeWidth * unit);
        var inset = layer.Stroke is not null ? lineWidth / 2 + 1 : 0f;
        var r = new Rect(rect.X + inset, rect.Y + inset, Math.Max(1, rect.Width - 2f * inset), Math.Max(1, rect.Height - 2f * inset));

        void Draw(CanvasDrawingSession d)
        {
            // The geometry is created from whichever session is passed in, so the same Draw works
            // both for the shadow's command list and for the frame directly.
            using var geometry = ShapePath(d, layer.Shape, r, unit, layer.Corner);
            var outlineOnly = layer.Shape is Alletra.Core.ShapeKind.Ring or Alletra.Core.ShapeKind.Box or Alletra.Core.ShapeKind.Line
                or Alletra.Core.ShapeKind.CurvedArrow or Alletra.Core.ShapeKind.Underline;
            // Outline-only shapes get no fill, except a Box that has no stroke and would
            // otherwise draw nothing.
            if (brand.Resolve(layer.Fill).HasValue && (!outlineOnly || layer.Shape == Alletra.Core.ShapeKind.Box && layer.Stroke is null))
            {
                // With a second colour, the gradient runs diagonally across the uninset layer rect
                // rather than the inset one. If Fill only resolves through Col, an unresolved spec
                // becomes white.
                if (brand.Resolve(layer.Fill2).HasValue)
                {
                    using var gradient = new CanvasLinearGradientBrush(d, Col(brand, layer.Fill), Col(brand, layer.Fill2))
                    {
                        StartPoint = new Vector2((float)rect.X, (float)rect.Y),
                        EndPoint = new Vector2((float)rect.Right, (float)rect.Bottom),
                    };
                    d.FillGeometry(geometry, gradient);
                }
                else d.FillGeometry(geometry, Col(brand, layer.Fill));
            }
            // With no stroke colour, drawing ends after the fill. A Box with a stroke skips the
            // fill check above, so it shows only its outline.
            if (!brand.Resolve(layer.Stroke).HasValue) return;
            var style = new CanvasStrokeStyle { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round };
            d.DrawGeometry(geometry, Col(brand, layer.Stroke), lineWidth, style);
            // CurvedArrow gets an open chevron where its curve ends, at r.Right, 10% down from the
            // top. The chevron is 3.2 times the stroke width in size and appears only when the
            // shape is stroked.
            if (layer.Shape == Alletra.Core.ShapeKind.CurvedArrow)
            {
                var tip = new Vector2((float)r.Right, (float)(r.Y + r.Height * 0.1));
                var head = lineWidth * 3.2f;
                using var path = new CanvasPathBuilder(d);
                path.BeginFigure(tip.X - head, tip.Y - head * 0.2f);
                path.AddLine(tip);
                path.AddLine(tip.X - head * 0.35f, tip.Y + head);
                path.EndFigure(CanvasFigureLoop.Open);
                using var arrowHead = CanvasGeometry.CreatePath(path);
                d.DrawGeometry(arrowHead, Col(brand, layer.Stroke), lineWidth, style);
            }
        }

        // The shape is recorded into a command list using the current transform. It is then
        // replayed with the identity transform, so the transform is not applied a second time, and
        // the shadow offset is in frame pixels. Shadow alpha is 114.75 times the clamped Shadow
        // value, so at most 45% black. Example: at unit 1080 the blur is 10.8 and the drop is 6.48
        // px.
        if (layer.Shadow > 0)
        {
            var saved = ds.Transform;
            using var list = new CanvasCommandList(ds);
            using (var s = list.CreateDrawingSession())
            {
                s.Transform = saved;
                Draw(s);
            }
            ds.Transform = Matrix3x2.Identity;
            using var shadow = new ShadowEffect { Source = list, BlurAmount = (float)(0.01 * unit), ShadowColor = Color.FromArgb((byte)Math.Round(114.75 * Math.Clamp(layer.Shadow, 0, 1)), 0, 0, 0) };
            ds.DrawImage(shadow, 0, (float)(0.006 * unit));
            ds.DrawImage(list);
            ds.Transform = saved;
            return;
        }
        Draw(ds);
    }

    /// <summary>
    /// Fills the shape's outline with a blurred, more saturated copy of glassSource, or of behind
    /// when glassSource is not set. Blur strength is layer.Blur times the shorter side of behind in
    /// pixels; for example, 0.02 on a 1080-tall frame gives 21.6. The hard border stops the blur
    /// from fading to transparent at the frame edges.
    /// </summary>
    void PaintGlass(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Rect rect, double unit)
    {
        var shortSide = Math.Min(behind!.SizeInPixels.Width, behind.SizeInPixels.Height);
        var source = glassSource ?? behind;
        using var outline = ShapePath(ds, layer.Shape, rect, unit, layer.Corner);
        using var blur = new GaussianBlurEffect { Source = source, BlurAmount = (float)(layer.Blur * shortSide), BorderMode = EffectBorderMode.Hard };
        using var vivid = new SaturationEffect { Source = blur, Saturation = 1.4f };
        using (ds.CreateLayer(1f, outline))
            ds.DrawImage(vivid);
    }

    /// <summary>
    /// Darkens the whole frame except an ellipse inscribed in rect. The scrim is the frame
    /// rectangle minus that ellipse, filled with Fill or, failing that, black at alpha 166. It is
    /// then blurred by 1.2% of unit with a soft border so the edge of the hole feathers.
    /// </summary>
    void PaintSpotlight(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Rect rect, Alletra.Core.BrandKit brand, double unit, Alletra.Core.FramePlan plan)
    {
        using var frame = CanvasGeometry.CreateRectangle(ds, new Rect(0, 0, plan.Width, plan.Height));
        using var hole = CanvasGeometry.CreateEllipse(ds, (float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2), (float)(rect.Width / 2), (float)(rect.Height / 2));
        using var scrim = frame.CombineWith(hole, Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
        var color = brand.Resolve(layer.Fill).HasValue ? Col(brand, layer.Fill) : Color.FromArgb(166, 0, 0, 0);
        using var list = new CanvasCommandList(ds);
        using (var s = list.CreateDrawingSession())
            s.FillGeometry(scrim, color);
        using var soft = new GaussianBlurEffect { Source = list, BlurAmount = (float)(0.012 * unit), BorderMode = EffectBorderMode.Soft };
        ds.DrawImage(soft);
    }

    /// <summary>
    /// When Fill is the literal "project", the image comes from the backdrop callback at frame
    /// size. Otherwise a resolvable Fill2 gives a corner-to-corner gradient, and the fallback is a
    /// solid Fill, or black if Fill does not resolve.
    /// </summary>
    void PaintBackdrop(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Alletra.Core.BrandKit brand, Alletra.Core.FramePlan plan)
    {
        var full = new Rect(0, 0, plan.Width, plan.Height);
        if (layer.Fill == "project")
        {
            ds.DrawImage(backdrop((int)plan.Width, (int)plan.Height));
            return;
        }
        if (brand.Resolve(layer.Fill2).HasValue)
        {
            using var gradient = new CanvasLinearGradientBrush(ds, Col(brand, layer.Fill), Col(brand, layer.Fill2))
            {
                StartPoint = new Vector2(0, 0),
                EndPoint = new Vector2((float)plan.Width, (float)plan.Height),
            };
            ds.FillRectangle(full, gradient);
        }
        else ds.FillRectangle(full, brand.Resolve(layer.Fill).HasValue ? Col(brand, layer.Fill) : Microsoft.UI.Colors.Black);
    }

    void PaintProgress(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Rect rect, Alletra.Core.BrandKit brand, Alletra.Core.OverlayPlan op, Alletra.Core.FramePlan plan)
    {
        // The track uses Fill2, or white at alpha 51 if Fill2 does not resolve.
        ds.FillRectangle(rect, brand.Resolve(layer.Fill2).HasValue ? Col(brand, layer.Fill2) : Color.FromArgb(51, 255, 255, 255));
        // The bar's length is the share of output time elapsed, clamped to 0..1. The 0.01 s floor
        // on duration prevents a division by zero. Example: 12 s into a 30 s output gives 0.4 of
        // the width.
        var progress = Math.Clamp(plan.OutputTime / Math.Max(plan.OutputDuration, 0.01), 0, 1);
        ds.FillRectangle(new Rect(rect.X, rect.Y, rect.Width * progress, rect.Height), brand.Resolve(layer.Fill).HasValue ? Col(brand, layer.Fill) : Microsoft.UI.Colors.White);
    }

    /// <summary>
    /// Draws a sticker inside a square centred in rect whose side is the shorter side of rect. An
    /// all-ASCII symbol is treated as a vector icon name; anything else is drawn as colour emoji
    /// text. An empty symbol, or an icon name VectorIcon does not know, draws nothing.
    /// </summary>
    void PaintSticker(CanvasDrawingSession ds, Alletra.Core.DesignLayer layer, Rect rect, Alletra.Core.BrandKit brand)
    {
        var size = Math.Min(rect.Width, rect.Height);
        var box = new Rect(rect.X + (rect.Width - size) / 2, rect.Y + (rect.Height - size) / 2, size, size);
        if (layer.Symbol.Length == 0) return;

        if (layer.Symbol.All(c => c < 128))
        {
            var drawing = VectorIcon.DrawingOf(layer.Symbol);
            if (drawing is null) return;
            // Icons are laid out on a 24-unit grid. They are scaled to 82% of the box and offset
            // 9% on each side, which centres them. Example: a 100 px box gives a scale of about
            // 3.42 and an offset of 9 px.
            var scale = (float)(size * 0.82 / 24);
            var saved = ds.Transform;
            ds.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation((float)(box.X + size * 0.09), (float)(box.Y + size * 0.09)) * saved;
            // With no Fill, the brand colour named "text" is used. The 1.7 stroke width is in icon
            // units and is scaled by the transform like everything else.
            var color = Col(brand, layer.Fill ?? "text");
            var style = new CanvasStrokeStyle { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round };
            foreach (var (data, filled) in drawing)
            {
                using var path = SvgPath.Build(ds, data);
                if (filled) ds.FillGeometry(path, color);
                else ds.DrawGeometry(path, color, 1.7f, style);
            }
            ds.Transform = saved;
            return;
        }

        using var format = new CanvasTextFormat
        {
            FontFamily = "Segoe UI Emoji",
            FontSize = (float)(size * 0.72),
            HorizontalAlignment = CanvasHorizontalAlignment.Center,
            VerticalAlignment = CanvasVerticalAlignment.Center,
        };
        // The glyph is 72% of the box and centred in a size-by-size layout. EnableColorFont lets
        // colour glyphs keep their own colours; the white brush affects only monochrome glyphs.
        using var text = new CanvasTextLayout(ds, layer.Symbol, format, (float)size, (float)size) { Options = CanvasDrawTextOptions.EnableColorFont };
        ds.DrawTextLayout(text, (float)box.X, (float)box.Y, Microsoft.UI.Colors.White);
    }
}
