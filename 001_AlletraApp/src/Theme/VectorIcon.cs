/*
 * Draws a named icon on a 24-unit canvas in one of three ways: as a dashed rounded rectangle, as a
 * stack of Path shapes built from a static table that maps each name to path data, or as a glyph
 * from the icon font when the name is not in that table. Setting Symbol clears the previous
 * drawing and builds the new one. Foreground, FontSize and FontWeight then restyle whatever is on
 * screen. The table is built once by Build and its Add* helpers, which assemble path strings from
 * small geometry functions, and Has and DrawingOf read it without creating a control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Alletra.App.Theme;

/// <summary>
/// SF Symbol vector approximation rendered with Path geometry, falling back to
/// the icon font glyph when no drawing is known. Outlines use rounded caps and
/// joins; solid fill only on explicit nodes/glyphs.
/// </summary>
sealed class VectorIcon : Grid
{
    /// <summary>
    /// This key is drawn as a Rectangle with a dash array rather than from the table, so Has must
    /// test it separately and DrawingOf returns null for it.
    /// </summary>
    const string Dashed = "rectangle.dashed";
    /// <summary>
    /// Closed outline made of three arcs, used by several entries in AddShareIcons. Sharing the
    /// constant keeps those variants drawn on exactly the same outline.
    /// </summary>
    const string CloudShape = "M7.4 18.4 A4.2 4.2 0 0 1 6.6 10.1 A5.6 5.6 0 0 1 17.4 9 A4.7 4.7 0 0 1 17 18.4 Z";

    /// <summary>
    /// True for the dashed key and for every table key. A false result means the control would fall
    /// back to the font glyph for that name.
    /// </summary>
    public static bool Has(string symbol) => symbol == Dashed || Parts.ContainsKey(symbol);

    /// <summary>
    /// Returns the table's own array for the symbol, not a copy, so every caller and every icon
    /// using that name sees the same instance. Returns null for the dashed key and for unknown
    /// names.
    /// </summary>
    public static (string Data, bool Fill)[]? DrawingOf(string symbol)
        => Parts.TryGetValue(symbol, out var parts) ? parts : null;

    /// <summary>
    /// Fixed 24×24 design grid that all path coordinates use. Only the Viewbox changes with
    /// FontSize, so path data never has to be rescaled.
    /// </summary>
    readonly Canvas canvas = new() { Width = 24, Height = 24 };
    /// <summary>
    /// Every shape drawn for the current symbol, with its fill flag. Foreground and FontWeight walk
    /// this list to restyle shapes without rebuilding them.
    /// </summary>
    readonly List<(Shape Shape, bool Fill)> shapes = new();
    /// <summary>
    /// Shapes whose data begins with the even-odd fill prefix. Paint drops the stroke on these when
    /// they are filled.
    /// </summary>
    readonly HashSet<Shape> cutOut = new();
    readonly Viewbox box;
    /// <summary>
    /// Holds the font glyph only while the current symbol has no vector drawing. Otherwise it stays
    /// null.
    /// </summary>
    FontIcon? fallback;
    Brush brush;
    string symbol = "";
    double size;
    /// <summary>
    /// Stroke width for the weight-400 bucket. The FontWeight setter replaces it with one of four
    /// values.
    /// </summary>
    double thickness = 1.7;

    public VectorIcon(string symbol, double size, Brush brush)
    {
        // Brush and size are stored before Symbol is assigned at the end of the constructor,
        // because the Symbol setter reads both when it creates a fallback glyph or paints shapes.
        this.brush = brush;
        this.size = size;
        Width = size;
        Height = size;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;
        // A 1.2 scale about the canvas centre maps design coordinate 2 to 12 + (2 − 12) × 1.2 = 0
        // and 22 to 24, so drawings laid out in the 2..22 band fill the whole box.
        canvas.RenderTransformOrigin = new Point(.5, .5);
        canvas.RenderTransform = new ScaleTransform { ScaleX = 1.2, ScaleY = 1.2 };
        // Uniform stretch scales the 24-unit canvas to the requested size. For example, size 16
        // shows each design unit at two thirds of a pixel.
        box = new Viewbox { Child = canvas, Stretch = Stretch.Uniform, Width = size, Height = size };
        Children.Add(box);
        Symbol = symbol;
    }

    public string Symbol
    {
        get => symbol;
        set
        {
            // Assigning the current name again keeps the existing shapes and fallback untouched.
            if (value == symbol) return;
            symbol = value;
            // All previous state is discarded before branching: canvas children, the cut-out set,
            // the shape list and any fallback glyph. Each branch therefore starts from an empty
            // icon.
            canvas.Children.Clear();
            cutOut.Clear();
            shapes.Clear();
            if (fallback != null)
            {
                Children.Remove(fallback);
                fallback = null;
            }
            if (value == Dashed)
            {
                // The rectangle is placed at (2.2, 3.2) and spans to (21.8, 20.8). Dashes and gaps
                // are each 2.2, and these are measured in multiples of the stroke thickness.
                var rect = new Rectangle { Width = 19.6, Height = 17.6, RadiusX = 3.6, RadiusY = 3.6 };
                rect.StrokeDashArray = new DoubleCollection { 2.2, 2.2 };
                Add(rect, fill: false, left: 2.2, top: 3.2);
                return;
            }
            if (!Parts.TryGetValue(value, out var parts))
            {
                // A name that is neither the dashed key nor in the table is shown as a glyph from
                // the icon font, sized to the current size and coloured with the current brush.
                fallback = new FontIcon { Glyph = Icons.Glyph(value), FontFamily = Tokens.Icons, FontSize = size };
                fallback.Foreground = brush;
                Children.Add(fallback);
                return;
            }
            foreach (var (data, fill) in parts)
            {
                // Each data string is parsed through XAML path markup by loading a one-element
                // Path. The string is placed inside a single-quoted attribute, so it must not
                // contain an apostrophe.
                var path = (Path)XamlReader.Load(
                    "<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Data='" + data + "'/>");
                // Under the path markup syntax, the "F0" prefix selects the even-odd fill rule, so
                // inner sub-paths punch holes in the outer shape. The shape must join cutOut
                // before Add runs, because Add calls Paint, which checks this set.
                if (data.StartsWith("F0 ")) cutOut.Add(path);
                Add(path, fill, 0, 0);
            }
        }
    }

    /// <summary>
    /// Applies the shared rounded stroke style and the current thickness, positions the shape on
    /// the canvas, records it for later restyling, and paints it. Table paths always pass (0, 0)
    /// because their coordinates are absolute.
    /// </summary>
    void Add(Shape shape, bool fill, double left, double top)
    {
        shape.StrokeThickness = thickness;
        shape.StrokeStartLineCap = PenLineCap.Round;
        shape.StrokeEndLineCap = PenLineCap.Round;
        shape.StrokeLineJoin = PenLineJoin.Round;
        Canvas.SetLeft(shape, left);
        Canvas.SetTop(shape, top);
        canvas.Children.Add(shape);
        shapes.Add((shape, fill));
        Paint(shape, fill);
    }

    void Paint(Shape shape, bool fill)
    {
        // Filled even-odd shapes get no outline, so holes keep their exact edges. Every other
        // shape keeps the stroke, which means ordinary filled shapes show their fill plus a
        // half-thickness outline around it.
        shape.Stroke = fill && shape is Path { Data: not null } && cutOut.Contains(shape) ? null : brush;
        shape.Fill = fill ? brush : null;
    }

    public Brush Foreground
    {
        get => brush;
        set
        {
            brush = value;
            // Repaints every recorded shape with its own fill flag. The fallback glyph, if
            // present, gets the new brush too.
            foreach (var (shape, fill) in shapes) Paint(shape, fill);
            if (fallback != null) fallback.Foreground = value;
        }
    }

    public double FontSize
    {
        get => size;
        set
        {
            size = value;
            // Only the outer size and the Viewbox change. The canvas stays 24 units wide and is
            // rescaled, so stroke thickness scales along with the icon.
            Width = Height = value;
            box.Width = box.Height = value;
            if (fallback != null) fallback.FontSize = value;
        }
    }

    public FontWeight FontWeight
    {
        // Maps the stored thickness back to a weight bucket. Each getter threshold sits between
        // two setter values, so 2.25 reads as 700, 2.0 as 600 and 1.85 as 500, while a weight set
        // to 800 also reads back as 700.
        get => new() { Weight = thickness >= 2.15 ? (ushort)700 : thickness >= 1.95 ? (ushort)600 : thickness >= 1.8 ? (ushort)500 : (ushort)400 };
        set
        {
            // Weights are bucketed from the top: 700 and up gives 2.25, 600 gives 2.0, 500 gives
            // 1.85, and anything lower gives 1.7. The fallback glyph receives the exact weight
            // that was passed in.
            thickness = value.Weight >= 700 ? 2.25 : value.Weight >= 600 ? 2.0 : value.Weight >= 500 ? 1.85 : 1.7;
            foreach (var (shape, _) in shapes) shape.StrokeThickness = thickness;
            if (fallback != null) fallback.FontWeight = value;
        }
    }

    /// <summary>
    /// Formats with at most three decimals in the invariant culture, so path data always uses '.'
    /// as the decimal point regardless of locale. For example, 12.34567 becomes "12.346" and 5.0
    /// becomes "5".
    /// </summary>
    static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounded rectangle drawn clockwise, starting just right of the top-left corner, with four
    /// quarter arcs using sweep flag 1. For example, RR(3, 4.5, 18, 15, 3) begins "M6 4.5 H18 A3 3
    /// 0 0 1 21 7.5 V16.5".
    /// </summary>
    static string RR(double x, double y, double w, double h, double r)
        => $"M{N(x + r)} {N(y)} H{N(x + w - r)} A{N(r)} {N(r)} 0 0 1 {N(x + w)} {N(y + r)} V{N(y + h - r)} A{N(r)} {N(r)} 0 0 1 {N(x + w - r)} {N(y + h)} " +
           $"H{N(x + r)} A{N(r)} {N(r)} 0 0 1 {N(x)} {N(y + h - r)} V{N(y + r)} A{N(r)} {N(r)} 0 0 1 {N(x + r)} {N(y)} Z";

    /// <summary>
    /// Full circle made from two half arcs, from the left point to the right point and back. Under
    /// SVG-style arc rules, a single arc whose start and end coincide would draw nothing. C(12, 12,
    /// 9) starts at (3, 12) and passes through (21, 12).
    /// </summary>
    static string C(double cx, double cy, double r)
        => $"M{N(cx - r)} {N(cy)} A{N(r)} {N(r)} 0 1 0 {N(cx + r)} {N(cy)} A{N(r)} {N(r)} 0 1 0 {N(cx - r)} {N(cy)} Z";

    /// <summary>
    /// Emits its own move command, so concatenating several results gives separate stroked segments
    /// inside one Path.
    /// </summary>
    static string L(double x1, double y1, double x2, double y2) => $"M{N(x1)} {N(y1)} L{N(x2)} {N(y2)}";

    /// <summary>
    /// Expects an even count of at least two numbers, read as x,y pairs. An odd count or fewer than
    /// two values throws an index exception. The result is closed with Z.
    /// </summary>
    static string Poly(params double[] p)
    {
        var s = new StringBuilder("M" + N(p[0]) + " " + N(p[1]));
        for (int i = 2; i < p.Length; i += 2) s.Append(" L" + N(p[i]) + " " + N(p[i + 1]));
        return s + " Z";
    }

    /// <summary>
    /// Same point walk as Poly but left unclosed, which gives chevrons, checkmarks and arrowheads
    /// open ends with round caps.
    /// </summary>
    static string Open(params double[] p)
    {
        var s = new StringBuilder("M" + N(p[0]) + " " + N(p[1]));
        for (int i = 2; i < p.Length; i += 2) s.Append(" L" + N(p[i]) + " " + N(p[i + 1]));
        return s.ToString();
    }

    /// <summary>
    /// Draws n spokes from radius r1 to r2 at even angles, beginning at start degrees. Because the
    /// y axis points down, angles increase clockwise on screen. For light.max, 8 rays sit 45°
    /// apart, and the first runs from (19.4, 12) to (21.8, 12).
    /// </summary>
    static string Rays(double cx, double cy, double r1, double r2, int n, double start = 0)
    {
        var s = "";
        for (int i = 0; i < n; i++)
        {
            // Converts degrees to radians for Math.Cos and Math.Sin.
            double a = (start + i * 360.0 / n) * Math.PI / 180;
            s += L(cx + r1 * Math.Cos(a), cy + r1 * Math.Sin(a), cx + r2 * Math.Cos(a), cy + r2 * Math.Sin(a));
        }
        return s;
    }

    static string Gear()
    {
        var pts = new List<double>();
        // Appends one polar point around the canvas centre (12, 12) to the shared point list.
        void Pt(double deg, double r) { double a = deg * Math.PI / 180; pts.Add(12 + r * Math.Cos(a)); pts.Add(12 + r * Math.Sin(a)); }
        for (int i = 0; i < 8; i++)
        {
            double c = i * 360.0 / 8;
            // Each of the 8 teeth contributes 6 points: the root at radius 7.3 from c − 22.5° to c
            // − 13°, the flank rising to the tip at radius 9.7 from c − 9° to c + 9°, and back
            // down. Neighbouring teeth repeat the point at their shared 22.5° boundary. For the
            // tooth at 0°, the tip reaches x ≈ 12 + 9.7·cos 9° ≈ 21.58.
            Pt(c - 22.5, 7.3); Pt(c - 13, 7.3); Pt(c - 9, 9.7);
            Pt(c + 9, 9.7); Pt(c + 13, 7.3); Pt(c + 22.5, 7.3);
        }
        return Poly(pts.ToArray());
    }

    static string Snowflake()
    {
        var s = "";
        for (int i = 0; i < 6; i++)
        {
            // Six arms, 60° apart, starting at −90°, which points straight up on screen. Each arm
            // is a line from the centre to radius 9.5.
            double a = (i * 60 - 90) * Math.PI / 180;
            double X(double r) => 12 + r * Math.Cos(a);
            double Y(double r) => 12 + r * Math.Sin(a);
            s += L(12, 12, X(9.5), Y(9.5));
            // The side branches leave the point at radius 6.2 at ±2.6 radians (about 149°) from
            // the arm direction, so they angle back toward the centre and form a V about 2.2 units
            // long on each side.
            double a2 = a + 2.6, a3 = a - 2.6;
            s += $"M{N(X(6.2) + 2.2 * Math.Cos(a2))} {N(Y(6.2) + 2.2 * Math.Sin(a2))} L{N(X(6.2))} {N(Y(6.2))} L{N(X(6.2) + 2.2 * Math.Cos(a3))} {N(Y(6.2) + 2.2 * Math.Sin(a3))}";
        }
        return s;
    }

    /// <summary>
    /// S marks a part as stroke only and F as filled. The flag decides whether Paint sets Fill and
    /// whether an even-odd outline loses its stroke.
    /// </summary>
    static (string, bool) S(string d) => (d, false);
    static (string, bool) F(string d) => (d, true);

    // Pointer arrow, scaled by k and offset by (ox, oy).
    static string Arrow(double ox, double oy, double k) =>
        Poly(ox + 6 * k, oy + 3.5 * k, ox + 6 * k, oy + 18.5 * k, ox + 10.2 * k, oy + 14.6 * k,
             ox + 13 * k, oy + 20.5 * k, ox + 15.6 * k, oy + 19.3 * k, ox + 12.8 * k, oy + 13.5 * k,
             ox + 18.5 * k, oy + 13.2 * k);

    /// <summary>
    /// Keys assigned later replace earlier ones, so the call order below decides which drawing wins
    /// when two helpers define the same name. Direct aliases such as d[a] = d[b] need b to exist
    /// already, or the indexer throws KeyNotFoundException.
    /// </summary>
    static Dictionary<string, (string Data, bool Fill)[]> Build()
    {
        var d = new Dictionary<string, (string, bool)[]>();
        d["menubar.dock.rectangle"] = new[] { S(""), S(""), S("") };
        d["macwindow"] = new[] { S(""), S(""), F(C(5.2, 5.7, .9)), F(C(8.2, 5.7, .9)), F(C(11.2, 5.7, .9)) };
        d["sidebar.left"] = new[] { S(RR(3, 4.5, 18, 15, 3)), S(L(9.5, 4.5, 9.5, 19.5)) };
        d["square.grid.2x2"] = new[] { S(RR(3.5, 3.5, 7, 7, 2)), S(RR(13.5, 3.5, 7, 7, 2)), S(RR(3.5, 13.5, 7, 7, 2)), S(RR(13.5, 13.5, 7, 7, 2)) };
        d["square.split.2x1"] = new[] { S(RR(3.5, 5.5, 17, 13, 2.5)), S(L(12, 5.5, 12, 18.5)) };
        d["square.stack"] = new[] { S(RR(8, 3.5, 12.5, 12.5, 2.5)), S("") };
        d["square.3.layers.3d"] = new[] { S("") };
        d["square.stack.3d.up"] = new[] { S("") };
        d["film"] = new[] { S(RR(3.5, 4.5, 17, 15, 2.5)), S(L(8, 4.5, 8, 19.5)), S(L(16, 4.5, 16, 19.5)), S(L(3.5, 9, 8, 9)), S(L(3.5, 15, 8, 15)), S(L(16, 9, 20.5, 9)), S(L(16, 15, 20.5, 15)) };
        d["photo"] = new[] { S(RR(3.5, 4.5, 17, 15, 2.5)), S(C(9, 10, 1.8)), S(Open(3.5, 17, 9, 12.5, 13, 16, 16, 13.5, 20.5, 17.5)) };
        d["photo.on.rectangle"] = new[] { S(RR(8, 3.5, 12.5, 10.5, 2)), S(RR(3.5, 8.5, 13, 12, 2)), S(Open(3.5, 18.5, 8, 14.5, 11.5, 17, 16.5, 13.5)) };
        d["iphone"] = new[] { S(RR(7, 2.5, 10, 19, 2.6)), S(L(10.5, 18.6, 13.5, 18.6)) };
        d["internaldrive"] = new[] { S(RR(3, 8.5, 18, 8, 2.5)), S(L(6.5, 12.5, 10.5, 12.5)), F(C(17, 12.5, .9)) };
        d["keyboard"] = new[] { S(RR(2.5, 6.5, 19, 11, 2.5)), F(C(6.5, 10.2, .8)), F(C(10, 10.2, .8)), F(C(13.5, 10.2, .8)), F(C(17, 10.2, .8)), S(L(8, 14.6, 16, 14.6)) };
        d["aspectratio"] = new[] { S(RR(2.5, 6.5, 19, 11, 2.5)), S(Open(6.5, 13, 6.5, 10.5, 9, 10.5)), S(Open(17.5, 11, 17.5, 13.5, 15, 13.5)) };
        d["crop"] = new[] { S(Open(7, 2.5, 7, 17, 21.5, 17)), S(Open(2.5, 7, 17, 7, 17, 21.5)) };
        d["arrow.up.left.and.arrow.down.right"] = new[] { S(Open(4, 9.5, 4, 4, 9.5, 4) + L(4, 4, 10, 10)), S(Open(20, 14.5, 20, 20, 14.5, 20) + L(20, 20, 14, 14)) };
        d["arrow.down.right.and.arrow.up.left"] = new[] { S(Open(4.5, 10, 10, 10, 10, 4.5) + L(10, 10, 4, 4)), S(Open(19.5, 14, 14, 14, 14, 19.5) + L(14, 14, 20, 20)) };
        d["mic.fill"] = new[] { F(""), S(""), S(""), S("") };
        d["mic.slash"] = new[] { S(""), S(""), S(""), S(""), S(L(3.6, 3.6, 20.4, 20.4)) };
        d["speaker.wave.2"] = new[] { F(""), S(""), S("") };
        // The alias shares the same array instance, so both names always draw identically.
        d["speaker.wave.2.fill"] = d["speaker.wave.2"];
        d["speaker.slash"] = new[] { F(""), S("") };
        d["video"] = new[] { S(""), S("") };
        d["video.slash"] = new[] { S(""), S(""), S(L(3.2, 3.6, 20.8, 20.4)) };
        d["waveform"] = new[] { S(L(4, 10, 4, 14)), S(L(8, 6, 8, 18)), S(L(12, 3.5, 12, 20.5)), S(L(16, 7.5, 16, 16.5)), S(L(20, 10.5, 20, 13.5)) };
        d["captions.bubble"] = new[] { S(RR(3, 4.5, 18, 13, 3.5)), S(""), S(L(7, 9.8, 11, 9.8)), S(L(13, 9.8, 17, 9.8)), S(L(7, 13, 10, 13)), S(L(12, 13, 17, 13)) };
        d["play.fill"] = new[] { F("") };
        d["pause.fill"] = new[] { F(RR(6, 4.5, 4, 15, 1.2)), F(RR(14, 4.5, 4, 15, 1.2)) };
        d["backward.end.fill"] = new[] { S(L(5.5, 5.5, 5.5, 18.5)), F("") };
        d["forward.end.fill"] = new[] { S(L(18.5, 5.5, 18.5, 18.5)), F("") };
        d["arrow.left.to.line"] = new[] { S(L(4, 5.5, 4, 18.5)), S(L(20, 12, 8.5, 12)), S(Open(12.5, 7.5, 8, 12, 12.5, 16.5)) };
        d["arrow.right.to.line"] = new[] { S(L(20, 5.5, 20, 18.5)), S(L(4, 12, 15.5, 12)), S(Open(11.5, 7.5, 16, 12, 11.5, 16.5)) };
        d["stop.circle"] = new[] { S(C(12, 12, 9)), F(RR(8.6, 8.6, 6.8, 6.8, 1.6)) };
        d["pause.circle"] = new[] { S(C(12, 12, 9)), F(RR(8.7, 8.4, 2.4, 7.2, .8)), F(RR(12.9, 8.4, 2.4, 7.2, .8)) };
        d["play.circle"] = new[] { S(C(12, 12, 9)), F("") };
        d["record.circle"] = new[] { S(C(12, 12, 9)), F(C(12, 12, 4.6)) };
        d["plus"] = new[] { S(L(12, 5, 12, 19)), S(L(5, 12, 19, 12)) };
        d["minus"] = new[] { S(L(5, 12, 19, 12)) };
        d["xmark"] = new[] { S(L(6, 6, 18, 18)), S(L(18, 6, 6, 18)) };
        // The disc and the X outline form one even-odd path. The X therefore shows as a hole in
        // the filled circle, and Paint removes its stroke.
        d["xmark.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M8 6.6 L12 10.6 L16 6.6 L17.4 8 L13.4 12 L17.4 16 L16 17.4 L12 13.4 L8 17.4 L6.6 16 L10.6 12 L6.6 8 Z") };
        d["checkmark"] = new[] { S(Open(5.5, 12.5, 10, 17, 18.5, 7)) };
        d["checkmark.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M6.6 12.4 L8.2 10.8 L10.8 13.4 L15.8 8.4 L17.4 10 L10.8 16.6 Z") };
        d["exclamationmark.circle"] = new[] { S(C(12, 12, 9.2)), S(L(12, 7.2, 12, 13)), F(C(12, 16.4, .9)) };
        d["exclamationmark.triangle.fill"] = new[] { F("") };
        d["questionmark.bubble"] = new[] { S(RR(3, 3.5, 18, 14, 3.5)), S(""), S(""), F(C(12, 14.3, .9)) };
        d["questionmark.circle"] = new[] { S(C(12, 12, 9.2)), S(""), F(C(12, 16.4, .9)) };
        d["info.circle"] = new[] { S(C(12, 12, 9.2)), S(L(12, 11, 12, 16.6)), F(C(12, 7.9, .9)) };
        d["chevron.down"] = new[] { S(Open(6, 9.5, 12, 15.5, 18, 9.5)) };
        d["chevron.up"] = new[] { S(Open(6, 14.5, 12, 8.5, 18, 14.5)) };
        d["chevron.left"] = new[] { S(Open(14.5, 6, 8.5, 12, 14.5, 18)) };
        d["chevron.right"] = new[] { S(Open(9.5, 6, 15.5, 12, 9.5, 18)) };
        d["arrow.uturn.backward"] = new[] { S(""), S(Open(12.2, 4.6, 8.8, 8, 12.2, 11.4)) };
        d["arrow.uturn.forward"] = new[] { S(""), S(Open(11.8, 4.6, 15.2, 8, 11.8, 11.4)) };
        d["arrow.counterclockwise"] = new[] { S(""), S(Open(4.6, 4.4, 4.6, 8.6, 8.8, 8.6)) };
        d["command"] = new[] { S("") };
        d["scissors"] = new[] { S(C(6.4, 17.8, 2.7)), S(C(17.6, 17.8, 2.7)), S(L(8, 15.6, 17.4, 4.4)), S(L(16, 15.6, 6.6, 4.4)) };
        d["trash"] = new[] { S(L(4.5, 7, 19.5, 7)), S(Open(9.5, 7, 9.5, 4.5, 14.5, 4.5, 14.5, 7)), S(""), S(L(10, 11, 10, 17)), S(L(14, 11, 14, 17)) };
        d["doc.on.clipboard"] = new[] { S(RR(5, 5, 14, 16, 2.5)), S(RR(9, 3, 6, 4, 1.5)), S(L(8.5, 12, 15.5, 12)), S(L(8.5, 15.6, 13, 15.6)) };
        d["square.and.arrow.up"] = new[] { S(""), S(L(12, 3.6, 12, 14.4)), S(Open(8.4, 7, 12, 3.4, 15.6, 7)) };
        d["slider.horizontal.3"] = new[]
        {
            S(L(3.5, 7, 6.8, 7)), S(L(11.2, 7, 20.5, 7)), S(C(9, 7, 2.2)),
            S(L(3.5, 12, 13, 12)), S(L(17.4, 12, 20.5, 12)), S(C(15.2, 12, 2.2)),
            S(L(3.5, 17, 5, 17)), S(L(9.4, 17, 20.5, 17)), S(C(7.2, 17, 2.2))
        };
        d["eye"] = new[] { S(""), S(C(12, 12, 3)) };
        d["eye.slash"] = new[] { S(""), S(C(12, 12, 3)), S(L(3.6, 3.6, 20.4, 20.4)) };
        d["lock.shield"] = new[] { S(""), S(RR(9, 11.2, 6, 4.8, 1)), S("") };
        d["clock"] = new[] { S(C(12, 12, 9)), S(Open(12, 7, 12, 12, 15.6, 14.2)) };
        d["folder"] = new[] { S("") };
        d["gearshape"] = new[] { S(Gear()), S(C(12, 12, 3)) };
        d["puzzlepiece.extension"] = new[] { S("") };
        d["cursorarrow"] = new[] { S(Arrow(0, 0, 1)) };
        d["cursorarrow.slash"] = new[] { S(Arrow(0, 0, 1)), S(L(3.4, 3.4, 20.6, 20.6)) };
        d["cursorarrow.rays"] = new[] { S(Arrow(3, 3, .8)), S(L(4.4, 2.6, 4.4, 5)), S(L(2.6, 4.4, 5, 4.4)), S(L(6.6, 6.6, 8.2, 8.2)), S(L(2.4, 7.6, 4.2, 7.6)), S(L(7.6, 2.4, 7.6, 4.2)) };
        d["cursorarrow.click"] = new[] { S(Arrow(4, 4, .78)), S(""), S("") };
        d["cursorarrow.motionlines"] = new[] { S(Arrow(4.5, .5, .82)), S(L(2, 9.5, 6, 9.5)), S(L(2, 13.5, 5, 13.5)), S(L(2, 17.5, 4.5, 17.5)) };
        d["person.crop.square"] = new[] { S(RR(3.5, 3.5, 17, 17, 3)), S(C(12, 10, 3)), S("") };
        d["person.fill"] = new[] { F(C(12, 8, 3.8)), F("") };
        d["person.crop.rectangle.fill"] = new[] { S(RR(3, 4.5, 18, 15, 2.5)), F(C(12, 10.4, 2.6)), F("") };
        d["pip"] = new[] { S(RR(3, 5, 18, 14, 2.8)), F(RR(12, 11.6, 6.6, 4.8, 1.4)) };
        d["pause.rectangle"] = new[] { S(RR(3, 5.5, 18, 13, 2.8)), F(RR(9.2, 9, 2, 6, .7)), F(RR(12.8, 9, 2, 6, .7)) };
        d["rectangle.split.2x1"] = d["square.split.2x1"];
        d["speaker.slash.fill"] = d["speaker.slash"];
        d["hand.point.up.left"] = new[] { S(Arrow(4, 4, .78)), S(""), S("") };
        d["point.topleft.down.to.point.bottomright.curvepath"] = new[] { S(C(5.2, 5.2, 1.9)), S(C(18.8, 18.8, 1.9)), S("") };
        d["paintpalette"] = new[] { S(""), F(C(7.8, 11.6, 1.1)), F(C(10.2, 7.8, 1.1)), F(C(14.6, 7.8, 1.1)), F(C(17.2, 10.8, 1.1)) };
        d["sparkles"] = new[] { F(""), F(""), F("") };
        d["wand.and.stars"] = new[] { S(L(3.6, 20.4, 13.4, 10.6)), F(""), F("") };
        d["plus.magnifyingglass"] = new[] { S(C(10.5, 10.5, 6.6)), S(L(15.4, 15.4, 20.6, 20.6)), S(L(10.5, 7.8, 10.5, 13.2)), S(L(7.8, 10.5, 13.2, 10.5)) };
        d["minus.magnifyingglass"] = new[] { S(C(10.5, 10.5, 6.6)), S(L(15.4, 15.4, 20.6, 20.6)), S(L(7.8, 10.5, 13.2, 10.5)) };
        d["magnifyingglass"] = new[] { S(C(10.5, 10.5, 6.6)), S(L(15.4, 15.4, 20.6, 20.6)) };
        d["light.max"] = new[] { S(C(12, 12, 4.2)), S(Rays(12, 12, 7.4, 9.8, 8)) };
        d["swatchpalette"] = new[] { S(RR(3, 3, 8, 8, 2.2)), S(RR(13, 3, 8, 8, 2.2)), S(RR(3, 13, 8, 8, 2.2)), S(RR(13, 13, 8, 8, 4)) };
        d["scope"] = new[] { S(C(12, 12, 7.6)), S(L(12, 2.6, 12, 7)), S(L(12, 17, 12, 21.4)), S(L(2.6, 12, 7, 12)), S(L(17, 12, 21.4, 12)), F(C(12, 12, 1.2)) };
        d["wind"] = new[] { S(""), S(""), S("") };
        d["hare"] = new[] { S(""), S(""), S("") };
        d["hare.fill"] = new[] { F(""), S(""), S("") };
        d["snowflake"] = new[] { S(Snowflake()) };
        d["scribble"] = new[] { S("") };
        d["diamond.fill"] = new[] { F("") };
        d["bookmark.fill"] = new[] { F("") };
        d["flag.fill"] = new[] { S(L(6, 3.5, 6, 21)), F("") };
        d["flag"] = new[] { S(L(6, 3.5, 6, 21)), S("") };
        d["dice"] = new[] { S(RR(3.5, 3.5, 17, 17, 3.5)), F(C(8.5, 8.5, 1.1)), F(C(15.5, 8.5, 1.1)), F(C(12, 12, 1.1)), F(C(8.5, 15.5, 1.1)), F(C(15.5, 15.5, 1.1)) };
        // Order matters: layer, launch, update, plan, director, share, cloud, then AI. For
        // example, gearshape.fill from AddLayerIcons is later replaced by the alias in
        // AddLaunchIcons, and 4k.tv from AddLaunchIcons is replaced in AddPlanIcons.
        AddLayerIcons(d);
        AddLaunchIcons(d);
        AddUpdateIcons(d);
        AddPlanIcons(d);
        AddDirectorIcons(d);
        AddShareIcons(d);
        AddCloudIcons(d);
        AddAiIcons(d);
        return d;
    }

    static void AddAiIcons(Dictionary<string, (string, bool)[]> d)
    {
        d["wand.and.rays"] = new[]
        {
            S(L(4, 20, 14.2, 9.8)), S(L(12.6, 8.2, 15.8, 11.4)),
            S(L(18, 3, 18, 5.6)), S(L(21.2, 6.2, 18.6, 6.2)), S(L(20.3, 3.7, 18.6, 5.4)),
            S(L(9, 4, 9, 6)), S(L(6, 7, 8, 7))
        };
        // Two T shapes, the second smaller: a crossbar with a stem dropping from its midpoint,
        // 8.25 being halfway along 3.5..13.
        d["textformat.size"] = new[]
        {
            S(L(3.5, 7, 13, 7)), S(L(8.25, 7, 8.25, 19)), S(L(14.5, 12.5, 20.5, 12.5)), S(L(17.5, 12.5, 17.5, 19))
        };
        d["person.text.rectangle"] = new[]
        {
            S(RR(2.5, 5, 19, 14, 2.5)), S(C(8.4, 10.4, 2)), S(""),
            S(L(14, 10, 19, 10)), S(L(14, 13.6, 18, 13.6))
        };
        d["bubble.left.and.text.bubble.right"] = new[]
        {
            S(""), S(""), S(L(5.4, 8, 12.6, 8)), S(L(5.4, 10.4, 10, 10.4))
        };
        d["hand.tap"] = new[] { S(""), S(""), S("") };
        d["scribble.variable"] = new[] { S("") };
        d["pencil.tip"] = new[] { S(""), S(L(14.2, 6.6, 17.4, 9.8)) };
        // Plain rounded rectangle 18 by 12, centred vertically (6..18).
        d["rectangle"] = new[] { S(RR(3, 6, 18, 12, 2.5)) };
    }

    static void AddCloudIcons(Dictionary<string, (string, bool)[]> d)
    {
        d["person"] = new[] { S(C(12, 8, 3.6)), S("") };
        // Replaces the person.crop.circle drawing from AddLayerIcons, because this helper runs
        // after it. The outer ring here is slightly larger, at radius 9.4.
        d["person.crop.circle"] = new[] { S(C(12, 12, 9.4)), S(C(12, 9.6, 2.6)), S("") };
        d["person.crop.circle.fill"] = new[]
        {
            F("F0 " + C(12, 12, 10) + " M12 6.6 A2.9 2.9 0 1 1 12 12.4 A2.9 2.9 0 1 1 12 6.6 Z M6.2 17.8 C7.2 15 9.4 13.8 12 13.8 C14.6 13.8 16.8 15 17.8 17.8 C16.4 19.4 14.4 20.4 12 20.4 C9.6 20.4 7.6 19.4 6.2 17.8 Z")
        };
        d["person.crop.circle.badge.plus"] = new[] { S(C(10.6, 12, 8.4)), S(C(10.6, 9.8, 2.4)), S(""), S(L(19, 3.8, 19, 9.2)), S(L(16.3, 6.5, 21.7, 6.5)) };
        d["person.2.slash"] = new[] { S(C(9, 8.2, 3)), S(""), S(L(4, 4, 20, 20)) };
        d["envelope"] = new[] { S(RR(3, 5.6, 18, 12.8, 2.6)), S(Open(3.6, 7.4, 12, 13.4, 20.4, 7.4)) };
        d["envelope.badge"] = new[] { S(""), S(Open(3.6, 8, 11, 13.2, 17, 9.6)), F(C(19, 6, 2.6)) };
        d["lock"] = new[] { S(RR(5, 10.6, 14, 10, 2.6)), S(""), F(C(12, 15.6, 1.2)) };
        // Replaces the lock.fill defined in AddLayerIcons, since cloud icons are added later. Here
        // the body is filled and only the shackle is stroked.
        d["lock.fill"] = new[] { F(RR(5, 10.6, 14, 10, 2.6)), S("") };
        // The bar and the dot are both holes in the disc under the even-odd rule.
        d["exclamationmark.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M11 6.6 H13 V13 H11 Z M12 14.6 A1.2 1.2 0 1 1 12 17 A1.2 1.2 0 1 1 12 14.6 Z") };
        d["ticket"] = new[] { S(""), S(L(14.4, 7.2, 14.4, 8.4)), S(L(14.4, 11.4, 14.4, 12.6)), S(L(14.4, 15.6, 14.4, 16.8)) };
        d["rectangle.portrait.and.arrow.right"] = new[] { S(""), S(L(9.6, 12, 20, 12)), S(Open(16, 8, 20, 12, 16, 16)) };
        d["chevron.up.chevron.down"] = new[] { S(Open(8, 9.6, 12, 5.8, 16, 9.6)), S(Open(8, 14.4, 12, 18.2, 16, 14.4)) };
        d["doc.on.doc"] = new[] { S(RR(8.6, 8.6, 11.4, 11.8, 2.4)), S("") };
        // Only the lid and handle match trash. The body part is filled here instead of stroked.
        d["trash.fill"] = new[] { S(L(4.5, 7, 19.5, 7)), S(Open(9.5, 7, 9.5, 4.5, 14.5, 4.5, 14.5, 7)), F("") };
    }

    static void AddDirectorIcons(Dictionary<string, (string, bool)[]> d)
    {
        d["arrow.up.left"] = new[] { S(L(17.5, 17.5, 7.2, 7.2)), S(Open(7.2, 15, 7.2, 7.2, 15, 7.2)) };
        d["arrowshape.turn.up.left"] = new[] { S("") };
        d["arrowshape.turn.up.left.fill"] = new[] { F("") };
        d["ellipsis"] = new[] { F(C(5.8, 12, 1.5)), F(C(12, 12, 1.5)), F(C(18.2, 12, 1.5)) };
        d["forward"] = new[] { S(""), S("") };
        // Filled dots at x = 5.6 mark the three list rows, and each line starts at 10.4 to leave
        // room for them.
        d["list.number"] = new[] { S(L(10.4, 6.5, 20, 6.5)), S(L(10.4, 12, 20, 12)), S(L(10.4, 17.5, 20, 17.5)), F(C(5.6, 6.5, 1.15)), F(C(5.6, 12, 1.15)), F(C(5.6, 17.5, 1.15)) };
        d["mappin.and.ellipse"] = new[] { S(""), S(C(12, 10, 2.2)) };
        d["text.badge.plus"] = new[] { S(L(4, 7, 14, 7)), S(L(4, 12, 10, 12)), S(L(4, 17, 11, 17)), S(L(17, 12.5, 17, 19.5)), S(L(13.5, 16, 20.5, 16)) };
        d["paperclip"] = new[] { S("") };
    }

    static void AddLaunchIcons(Dictionary<string, (string, bool)[]> d)
    {
        d["envelope.fill"] = new[] { S(RR(2.8, 5.2, 18.4, 13.6, 2.6)), S("") };
        d["bubble.left.and.bubble.right.fill"] = new[] { F(""), S("") };
        d["number"] = new[] { S(L(9.4, 4, 7.4, 20)), S(L(16.6, 4, 14.6, 20)), S(L(4, 9, 20, 9)), S(L(4, 15, 20, 15)) };
        d["phone.fill"] = new[] { F("") };
        d["bolt.fill"] = new[] { F("") };
        d["cart.fill"] = new[] { S(""), F(C(9.2, 19.4, 1.6)), F(C(16.6, 19.4, 1.6)) };
        d["chart.bar.fill"] = new[] { F(RR(4, 12, 4.2, 8.5, 1.1)), F(RR(9.9, 5.5, 4.2, 15, 1.1)), F(RR(15.8, 9, 4.2, 11.5, 1.1)) };
        d["calendar"] = new[] { S(RR(3, 5, 18, 16, 3)), S(L(3, 10.2, 21, 10.2)), S(L(8, 3, 8, 7)), S(L(16, 3, 16, 7)), F(C(8.2, 14.2, 1.1)), F(C(12, 14.2, 1.1)), F(C(15.8, 14.2, 1.1)) };
        // Alias made only when the source key exists, which relies on AddLayerIcons having run
        // first. If it has not, doc.text.fill is simply absent and falls back to the font glyph.
        if (d.TryGetValue("doc.richtext", out var richText)) d["doc.text.fill"] = richText;
        d["person.2.fill"] = new[] { F(C(9, 8, 3.4)), F(""), F(C(17.2, 9, 2.7)), F("") };
        // The stripe rectangle lies inside the card outline, so the even-odd rule turns it into a
        // hole across the filled card.
        d["creditcard.fill"] = new[] { F("F0 " + RR(2.5, 5, 19, 14, 2.6) + " M2.5 9.2 H21.5 V12.2 H2.5 Z") };
        // Overwrites the separate gearshape.fill entry from AddLayerIcons with the exact array
        // used by gearshape.
        if (d.TryGetValue("gearshape", out var gear)) d["gearshape.fill"] = gear;
        d["4k.tv"] = new[] { S(RR(2.5, 4.5, 19, 12.6, 2.4)), S(L(8, 20.2, 16, 20.2)), S(L(12, 17.1, 12, 20.2)), S(L(7.6, 8, 7.6, 12.2)), S(Open(7.6, 10.4, 10.4, 8, 10.4, 12.2)), S(L(13.2, 8, 13.2, 12.2)), S(Open(16.4, 8, 13.4, 10.2, 16.4, 12.2)) };
        d["timer"] = new[] { S(C(12, 13.4, 7.6)), S(L(12, 3.4, 12, 5.8)), S(L(9, 3.4, 15, 3.4)), S(L(12, 13.4, 14.6, 10.8)), S(L(18, 6, 19.4, 7.4)) };
        d["text.badge.star"] = new[] { S(L(3.4, 6, 14, 6)), S(L(3.4, 11, 10.4, 11)), S(L(3.4, 16, 9, 16)), F("") };
        d["photo.badge.plus"] = new[] { S(""), S(""), S(L(18, 3, 18, 9)), S(L(15, 6, 21, 6)) };
        d["rectangle.on.rectangle"] = new[] { S(RR(8.5, 3.5, 12, 10, 2.2)), S(RR(3.5, 9.5, 12, 10, 2.2)) };
        d["rectangle.on.rectangle.angled"] = new[] { S(RR(8.5, 3.5, 12, 10, 2.2)), S(RR(3.5, 9.5, 12, 10, 2.2)), S(L(6.4, 15.6, 12.6, 15.6)) };
        d["macwindow.on.rectangle"] = new[] { S(RR(8.5, 3.5, 13, 10, 2)), S(RR(2.5, 9.5, 14, 11, 2)), S("") };
        d["textformat.size.larger"] = new[] { S(Open(2.5, 19, 7.8, 5.5, 13.1, 19)), S(L(4.4, 14.4, 11.2, 14.4)), S(L(18, 4.5, 18, 11)), S(L(14.8, 7.7, 21.2, 7.7)) };
        d["rectangle.stack"] = new[] { S(RR(4, 9, 16, 11.5, 2.2)), S(""), S("") };
        d["cursorarrow.click.2"] = new[] { F(""), S(""), S("") };
        d["square.grid.3x2"] = new[] { S(RR(3, 5, 5.2, 6, 1.3)), S(RR(9.4, 5, 5.2, 6, 1.3)), S(RR(15.8, 5, 5.2, 6, 1.3)), S(RR(3, 13, 5.2, 6, 1.3)), S(RR(9.4, 13, 5.2, 6, 1.3)), S(RR(15.8, 13, 5.2, 6, 1.3)) };
        d["rectangle.stack.badge.play"] = new[] { S(RR(3.5, 8, 17, 12.5, 2.2)), S(""), F(Poly(10.4, 11.6, 15.6, 14.2, 10.4, 16.8)) };
        d["seal"] = new[] { S(C(12, 12, 8.8)), S(Open(8.2, 12.4, 10.9, 15, 16, 9.4)) };
        d["flag.checkered"] = new[] { S(L(5, 3.5, 5, 21)), S(""), F(Poly(5, 4.6, 9.8, 4.6, 9.8, 9.2, 5, 9.2)), F(Poly(14.6, 4.6, 19.4, 4.6, 19.4, 9.2, 14.6, 9.2)), F(Poly(9.8, 9.2, 14.6, 9.2, 14.6, 13.8, 9.8, 13.8)) };
        d["square.3.layers.3d.down.right"] = new[] { S(Poly(12, 3, 21, 8, 12, 13, 3, 8)), S(Open(3, 12, 12, 17, 21, 12)), S(Open(3, 16, 12, 21, 21, 16)) };
        // Outer frame first, then nine filled cells on a 4.1-unit pitch. The cell at x = 2 spans
        // 14.4 to 16.8, which leaves 1.2 units before the frame edge at 18 less its radius.
        var grid = new List<(string, bool)> { S(RR(3, 3, 18, 18, 3)) };
        // Rows are the outer loop, so cells are added row by row, left to right.
        for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++) grid.Add(F(RR(6.2 + x * 4.1, 6.2 + y * 4.1, 2.4, 2.4, .6)));
        d["square.grid.3x3.square"] = grid.ToArray();
        d["viewfinder"] = new[] { S(Open(3, 8.5, 3, 5.5, 5.5, 3, 8.5, 3)), S(Open(15.5, 3, 18.5, 3, 21, 5.5, 21, 8.5)), S(Open(21, 15.5, 21, 18.5, 18.5, 21, 15.5, 21)), S(Open(8.5, 21, 5.5, 21, 3, 18.5, 3, 15.5)) };
    }

    static void AddLayerIcons(Dictionary<string, (string, bool)[]> d)
    {
        d["quote.bubble"] = new[] { S(""), F(""), F("") };
        d["checklist"] = new[] { S(Open(3.5, 6.5, 5, 8, 7.5, 5)), S(Open(3.5, 12.5, 5, 14, 7.5, 11)), S(Open(3.5, 18.5, 5, 20, 7.5, 17)), S(""), S(""), S("") };
        d["shuffle"] = new[] { S(""), S(""), S(""), S(Open(18.5, 4.5, 21.2, 7, 18.5, 9.5)), S(Open(18.5, 14.5, 21.2, 17, 18.5, 19.5)) };
        d["ellipsis.circle"] = new[] { S(""), F(""), F(""), F("") };
        d["minus.circle.fill"] = new[] { F("") };
        d["moon.fill"] = new[] { F("") };
        d["sun.max.fill"] = new[] { F(""), S(""), S(""), S(""), S(""), S(""), S(""), S(""), S("") };
        d["drop.fill"] = new[] { F("") };
        d["waveform.path"] = new[] { S("") };
        d["star.fill"] = new[] { F("") };
        d["house.fill"] = new[] { F("") };
        d["globe"] = new[] { S(""), S(""), S(""), S("") };
        d["doc.richtext"] = new[] { S(""), S(""), S(""), S(""), S("") };
        d["square.on.square"] = new[] { S(RR(8.5, 8.5, 12, 12, 2.2)), S("") };
        // Shares the solid square.on.square drawing. The dashed variant is not drawn separately.
        d["square.on.square.dashed"] = d["square.on.square"];
        d["eye.slash.fill"] = d["eye.slash"];
        // Superseded by the lock.fill assignment in AddCloudIcons, which runs later.
        d["lock.fill"] = new[] { F(""), S("") };
        d["lock.open"] = new[] { S(""), S("") };
        d["rhombus.fill"] = new[] { F("") };
        d["arrow.down.to.line"] = new[] { S(L(5, 20, 19, 20)), S(L(12, 4, 12, 15)), S(Open(7.5, 10.5, 12, 15, 16.5, 10.5)) };
        d["arrow.up.to.line"] = new[] { S(L(5, 4, 19, 4)), S(L(12, 20, 12, 9)), S(Open(7.5, 13.5, 12, 9, 16.5, 13.5)) };
        d["plus.square.on.square"] = new[] { S(""), S(RR(3.5, 8.5, 12, 12, 2.5)), S(L(9.5, 11.8, 9.5, 17.2)), S(L(6.8, 14.5, 12.2, 14.5)) };
        d["plus.rectangle.on.rectangle"] = d["plus.square.on.square"];
        d["textformat"] = new[] { S(Open(2.8, 18.5, 7.6, 5.5, 12.4, 18.5)), S(L(4.6, 14, 10.6, 14)), S(C(17.4, 15.4, 2.7)), S(L(20.1, 12.6, 20.1, 18.4)) };
        d["sparkles.tv"] = d["sparkles"];
        d["circle.slash"] = new[] { S(C(12, 12, 8.6)), S(L(6, 18, 18, 6)) };
        d["circle.lefthalf.filled"] = new[] { S(C(12, 12, 8.6)), F("") };
        d["arrow.up"] = new[] { S(L(12, 20, 12, 5)), S(Open(6.5, 10.5, 12, 5, 17.5, 10.5)) };
        d["arrow.down"] = new[] { S(L(12, 4, 12, 19)), S(Open(6.5, 13.5, 12, 19, 17.5, 13.5)) };
        d["rectangle.dashed.badge.record"] = new[] { S(""), S(""), S(""), S(C(16.5, 16.5, 4.2)), F(C(16.5, 16.5, 2.2)) };
        d["puzzlepiece.extension.fill"] = d["puzzlepiece.extension"];
        // Superseded by the person.crop.circle assignment in AddCloudIcons.
        d["person.crop.circle"] = new[] { S(C(12, 12, 9)), S(C(12, 9.6, 3.2)), S("") };
        d["key"] = new[] { S(C(8, 12, 4)), S(L(12, 12, 21, 12)), S(L(18, 12, 18, 15)), S(L(21, 12, 21, 14.5)) };
        d["key.fill"] = new[] { F(C(8, 12, 4.4)), S(L(12, 12, 21, 12)), S(L(18, 12, 18, 15)), S(L(21, 12, 21, 14.5)) };
        d["circle"] = new[] { S(C(12, 12, 9)) };
        d["arrow.left.arrow.right"] = new[] { S(L(4, 8, 20, 8)), S(Open(16.5, 4.5, 20, 8, 16.5, 11.5)), S(L(20, 16, 4, 16)), S(Open(7.5, 12.5, 4, 16, 7.5, 19.5)) };
        d["checkmark.shield"] = new[] { S(""), S(Open(8.4, 12, 11, 14.6, 15.8, 9.4)) };
        d["star"] = new[] { S("") };
        d["arrow.down.circle"] = new[] { S(C(12, 12, 9)), S(L(12, 7.5, 12, 16)), S(Open(8.4, 12.6, 12, 16.2, 15.6, 12.6)) };
        d["mic"] = new[] { S(RR(9, 3, 6, 11, 3)), S(""), S(L(12, 18, 12, 21.4)), S(L(8.6, 21.4, 15.4, 21.4)) };
        // Superseded by the alias to gearshape in AddLaunchIcons, which runs after this helper.
        d["gearshape.fill"] = new[] { S(Gear()), S(C(12, 12, 3)) };
        d["arrow.left"] = new[] { S(L(20, 12, 5, 12)), S(Open(10.5, 6.5, 5, 12, 10.5, 17.5)) };
        d["arrow.right"] = new[] { S(L(4, 12, 19, 12)), S(Open(13.5, 6.5, 19, 12, 13.5, 17.5)) };
        d["sparkle"] = new[] { F("") };
        d["camera.aperture"] = new[] { S(C(12, 12, 8.6)), S(Open(12, 3.4, 17, 11.5)), S(Open(20.6, 12, 12.8, 16.5)), S(Open(12, 20.6, 7, 12.5)), S(Open(3.4, 12, 11.2, 7.5)) };
        d["character.cursor.ibeam"] = new[] { S(L(12, 4.5, 12, 19.5)), S(L(9, 4.5, 15, 4.5)), S(L(9, 19.5, 15, 19.5)), S(Open(3, 9, 6.5, 9, 6.5, 15, 3, 15)), S(Open(21, 9, 17.5, 9, 17.5, 15, 21, 15)) };
        d["figure.jumprope"] = new[] { S(C(12, 5.4, 1.8)), S(Open(12, 7.4, 12, 13.5)), S(Open(7.5, 9.5, 12, 10.5, 16.5, 9.5)), S(Open(12, 13.5, 9, 19.5)), S(Open(12, 13.5, 15, 19.5)), S("") };
        d["rectangle.righthalf.inset.filled.arrow.right"] = new[] { S(RR(3.5, 5.5, 17, 13, 2.5)), F(""), S(L(5.5, 12, 9.5, 12)), S(Open(8, 10, 10, 12, 8, 14)) };
        d["rectangle.bottomhalf.inset.filled"] = new[] { S(RR(3.5, 5.5, 17, 13, 2.5)), F("") };
        d["drop"] = new[] { S("") };
        d["circle.circle"] = new[] { S(C(12, 12, 8.8)), S(C(12, 12, 4.4)) };
        d["line.diagonal"] = new[] { S(L(5, 19, 19, 5)) };
        d["arrow.triangle.2.circlepath"] = new[] { S(""), S(Open(5, 4.6, 5.4, 8.8, 9.6, 8.4)), S(""), S(Open(19, 19.4, 18.6, 15.2, 14.4, 15.6)) };
        d["waveform.path.ecg"] = new[] { S(Open(2.5, 12.5, 7, 12.5, 9.5, 5.5, 13, 19, 15.5, 12.5, 21.5, 12.5)) };
        // Needs light.max, which Build defines before calling this helper.
        d["sun.max"] = d["light.max"];
        d["bolt"] = new[] { S("") };
        d["moon"] = new[] { S("") };
        d["book.pages"] = new[] { S(""), S(L(12, 6.6, 12, 19.4)) };
        d["water.waves"] = new[] { S(""), S(""), S("") };
        d["line.3.horizontal"] = new[] { S(L(4.5, 7, 19.5, 7)), S(L(4.5, 12, 19.5, 12)), S(L(4.5, 17, 19.5, 17)) };
        d["rectangle.fill"] = new[] { F(RR(3, 5.5, 18, 13, 2.8)) };
        d["rectangle.inset.filled"] = new[] { S(RR(3, 5.5, 18, 13, 2.8)), F(RR(6.5, 8.5, 11, 7, 1.4)) };
        d["pip.fill"] = new[] { S(RR(3, 5, 18, 14, 2.8)), F(RR(12, 11.6, 6.6, 4.8, 1.4)) };
        d["rectangle.lefthalf.filled"] = new[] { S(RR(3, 5.5, 18, 13, 2.8)), F("") };
        d["rectangle.righthalf.filled"] = new[] { S(RR(3, 5.5, 18, 13, 2.8)), F("") };
        d["hand.draw"] = new[] { S("") };
        d["bold"] = new[] { S(""), S("") };
        d["italic"] = new[] { S(L(10, 5, 17, 5)), S(L(7, 19, 14, 19)), S(L(14.2, 5, 9.8, 19)) };
        d["link"] = new[] { S(""), S("") };
        d["lightbulb"] = new[] { S(""), S(""), S("") };
        d["video.fill"] = new[] { F(""), F("") };
        // A plus sign built from twelve straight edges, cut out of the disc by the even-odd rule.
        d["plus.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M11 6.6 H13 V11 H17.4 V13 H13 V17.4 H11 V13 H6.6 V11 H11 Z") };
        d["square.and.arrow.down.on.square"] = new[] { S(RR(3.5, 3.5, 17, 17, 3)), S(L(12, 7.5, 12, 15.5)), S(Open(8.5, 12.5, 12, 16, 15.5, 12.5)), S(L(7.5, 19, 16.5, 19)) };
        d["arrow.forward.to.line"] = d["arrow.right.to.line"];
        d["square.stack.3d.down.forward"] = d["square.stack.3d.up"];
        d["music.note"] = new[] { F(C(8, 17.5, 3.1)), S(L(11, 17, 11, 5)), S("") };
        d["music.note.list"] = new[] { S(L(4, 7, 14, 7)), S(L(4, 11.5, 14, 11.5)), S(L(4, 16, 9, 16)), F(C(17, 17, 2.4)), S(L(19.4, 17, 19.4, 8)), S("") };
        d["s.circle"] = new[] { S(C(12, 12, 9)), S("") };
        // The letter outline is a closed sub-path inside the disc, so it shows as a hole under the
        // even-odd rule.
        d["s.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M14.8 9.4 C14.4 8.4 13.4 8 12.2 8 C10.8 8 9.6 8.7 9.6 9.9 C9.6 12.4 14.6 11.4 14.6 14.2 C14.6 15.4 13.4 16.2 12 16.2 C10.6 16.2 9.5 15.6 9.2 14.5 L10.1 14.1 C10.5 14.8 11.2 15.2 12 15.2 C12.8 15.2 13.6 14.8 13.6 14.2 C13.6 12.6 8.6 13.4 8.6 9.9 C8.6 8.4 10.2 7 12.2 7 C13.7 7 15 7.7 15.6 9 Z") };
        d["plus.circle"] = new[] { S(C(12, 12, 9)), S(L(12, 8, 12, 16)), S(L(8, 12, 16, 12)) };
        d["stop.fill"] = new[] { F(RR(6.5, 6.5, 11, 11, 2)) };
        d["bell"] = new[] { S(""), S("") };
        d["checkmark.seal"] = new[] { S(""), S(Open(8.8, 11.8, 11.2, 14.2, 15.4, 9.4)) };
        d["burst"] = new[] { S("") };
        d["camera"] = new[] { S(RR(2.5, 7, 19, 12.5, 2.8)), S(""), S(C(12, 13.2, 3.4)) };
        d["app.badge"] = new[] { S(RR(3, 6, 15, 15, 3.5)), F(C(18.5, 5.5, 3)) };
        d["xmark.octagon"] = new[] { S(""), S(L(9, 9, 15, 15)), S(L(15, 9, 9, 15)) };
        d["bolt.horizontal"] = new[] { S("") };
        d["leaf"] = new[] { S(""), S(L(5, 19, 13, 11)) };
        d["paperplane"] = new[] { S(""), S(L(11.5, 13.5, 20.5, 4)) };
        d["cup.and.saucer"] = new[] { S(""), S(""), S(L(4, 20.5, 17, 20.5)) };
        d["arrow.up.right"] = new[] { S(L(6, 18, 18, 6)), S(Open(9.5, 6, 18, 6, 18, 14.5)) };
        d["circle.fill"] = new[] { F(C(12, 12, 8)) };
        d["text.quote"] = new[] { F(""), F("") };
    }

    static void AddPlanIcons(Dictionary<string, (string, bool)[]> d)
    {
        d["bolt.circle"] = new[] { S(C(12, 12, 9.4)), S("") };
        d["film.stack"] = new[] { S(RR(6.5, 7, 12.5, 11, 2)), S(""), S(L(6.5, 10.5, 19, 10.5)), S(L(10, 7, 10, 18)) };
        d["photo.on.rectangle.angled"] = new[] { S(RR(4, 8, 14, 11, 2)), S(""), S(C(8.6, 11.4, 1)), S("") };
        // Replaces the 4k.tv drawing from AddLaunchIcons, because plan icons are added after
        // launch icons.
        d["4k.tv"] = new[] { S(RR(2.8, 5, 18.4, 12.4, 2.4)), S(L(8.5, 20, 15.5, 20)), S(L(7.2, 9, 7.2, 13.4)), S(Open(10.4, 9, 7.2, 12, 10.6, 12)), S(L(12.4, 9, 12.4, 13.4)), S(Open(16.2, 9, 13, 11.2, 16.4, 13.4)) };
        d["tv"] = new[] { S(RR(2.8, 5, 18.4, 12.4, 2.4)), S(L(8.5, 20, 15.5, 20)) };
        d["key.horizontal"] = new[] { S(C(8, 12, 3.8)), S(L(11.8, 12, 20.6, 12)), S(L(17, 12, 17, 15)), S(L(20.6, 12, 20.6, 14.6)), F(C(7, 11, .9)) };
        d["person.2"] = new[] { S(C(9, 8.6, 3.4)), S(""), S(C(16.6, 9.4, 2.6)), S("") };
        d["externaldrive.badge.icloud"] = new[] { S(RR(3, 12.5, 18, 7, 2.5)), S(L(6.5, 16, 10.5, 16)), F(C(17.3, 16, .9)), S("") };
        d["externaldrive.fill"] = new[] { F(RR(3, 12, 18, 8, 2.5)), F(RR(3.6, 4, 16.8, 6.4, 2.2)), S(L(7, 16, 11, 16)) };
        d["calendar.badge.exclamationmark"] = new[] { S(RR(3.5, 5.5, 17, 15, 2.5)), S(L(3.5, 10, 20.5, 10)), S(L(8, 3.5, 8, 7)), S(L(16, 3.5, 16, 7)), S(L(12, 12.8, 12, 16)), F(C(12, 18.2, .8)) };
        // The arrowhead and U-turn band form one closed sub-path, cut out of the disc.
        d["arrow.uturn.backward.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M10.6 7.6 L6.8 11.2 L10.6 14.8 V12.6 H13.4 A1.8 1.8 0 0 1 13.4 16.2 H10.8 V17.8 H13.6 A3.6 3.6 0 0 0 13.6 10.6 H10.6 Z") };
        d["photo.stack.fill"] = new[] { F(RR(5, 8, 14.4, 11.6, 2.4)), F(RR(7.6, 5, 11.6, 3, 1.2)), S(L(6, 17.4, 9.8, 12.8)), S(L(9.8, 12.8, 12.6, 15.6)), S(L(12.6, 15.6, 14.4, 13.6)) };
        d["text.bubble"] = new[] { S(""), S(L(7.5, 9, 16.5, 9)), S(L(7.5, 12.2, 13, 12.2)) };
        d["chevron.left.forwardslash.chevron.right"] = new[] { S(Open(8, 7.6, 3.6, 12, 8, 16.4)), S(Open(16, 7.6, 20.4, 12, 16, 16.4)), S(L(13.6, 5.6, 10.4, 18.4)) };
        d["checkmark.circle"] = new[] { S(C(12, 12, 9)), S(Open(7.8, 12.2, 10.8, 15.2, 16.4, 9)) };
    }

    static void AddShareIcons(Dictionary<string, (string, bool)[]> d)
    {
        // All cloud variants reuse the same outline and add their own marks on top.
        d["icloud"] = new[] { S(CloudShape) };
        d["checkmark.icloud"] = new[] { S(CloudShape), S(Open(8.9, 13.2, 11.3, 15.6, 15.4, 11.2)) };
        d["exclamationmark.icloud"] = new[] { S(CloudShape), S(L(12, 10.4, 12, 14)), F(C(12, 16.1, .85)) };
        d["text.bubble.fill"] = new[] { F("") };
        d["link.badge.plus"] = new[] { S(""), S(""), S(L(19, 15.5, 19, 21)), S(L(16.3, 18.2, 21.7, 18.2)) };
        d["safari"] = new[] { S(C(12, 12, 9)), S("") };
        // Needs person.2, which AddPlanIcons adds before this helper runs.
        d["person.2.wave.2.fill"] = d["person.2"];
        // Replaces the person.2.fill drawing from AddLaunchIcons, with slightly larger heads.
        d["person.2.fill"] = new[] { F(C(9, 8.6, 3.6)), F(""), F(C(16.8, 9.4, 2.8)), F("") };
        d["icloud.and.arrow.down"] = new[] { S(CloudShape), S(L(12, 10, 12, 17)), S(Open(9.4, 14.6, 12, 17.2, 14.6, 14.6)) };
        // Replaces the ellipsis from AddDirectorIcons, with dots 6 units apart at radius 1.4.
        d["ellipsis"] = new[] { F(C(6, 12, 1.4)), F(C(12, 12, 1.4)), F(C(18, 12, 1.4)) };
        d["sparkles.rectangle.stack"] = new[] { S(RR(3, 5.5, 18, 13, 3)), F("") };
        d["rectangle.3.group"] = new[] { S(RR(3, 4, 8, 16, 2)), S(RR(13, 4, 8, 7, 2)), S(RR(13, 13, 8, 7, 2)) };
        d["rectangle.expand.vertical"] = new[] { S(L(4, 4, 20, 4)), S(L(4, 20, 20, 20)), S(L(12, 8, 12, 16)), S(Open(9, 10.6, 12, 7.6, 15, 10.6)), S(Open(9, 13.4, 12, 16.4, 15, 13.4)) };
        d["rectangle.and.hand.point.up.left"] = new[] { S(RR(3, 4, 14, 11, 2.5)), F("") };
        d["cube.transparent"] = new[] { S(""), S(Open(4, 7.5, 12, 12, 20, 7.5)), S(L(12, 12, 12, 21)) };
        d["arrow.triangle.turn.up.right.diamond"] = new[] { S(""), S(Open(9, 13.2, 9, 9.6, 14.4, 9.6)), S(Open(12.6, 7.6, 14.6, 9.6, 12.6, 11.6)) };
        d["arrow.up.forward.app"] = new[] { S(""), S(L(11, 13, 20, 4)), S(Open(14, 4, 20, 4, 20, 10)) };
        d["arrow.up.right.square"] = new[] { S(RR(3, 3, 18, 18, 4)), S(L(9, 15, 15.5, 8.5)), S(Open(10.5, 8.5, 15.5, 8.5, 15.5, 13.5)) };
        d["clock.arrow.circlepath"] = new[] { S(""), S(Open(3.2, 4.6, 4.6, 7.8, 7.8, 6.6)), S(Open(12, 8, 12, 12, 14.8, 13.6)) };
    }

    static void AddUpdateIcons(Dictionary<string, (string, bool)[]> d)
    {
        // The stem and arrowhead form a single closed sub-path, cut out of the disc.
        d["arrow.down.circle.fill"] = new[] { F("F0 " + C(12, 12, 10) + " M11 6.8 H13 V12.2 L15.7 9.6 L17.1 11 L12 16.2 L6.9 11 L8.3 9.6 L11 12.2 Z") };
        d["arrow.clockwise.circle.fill"] = new[] { S(C(12, 12, 9.4)), S(""), S(Open(17, 6.9, 16.2, 9.9, 13.2, 9.1)) };
        d["checkmark.seal.fill"] = new[] { F("") };
        d["arrow.right.circle"] = new[] { S(C(12, 12, 9)), S(L(7.6, 12, 16, 12)), S(Open(12.6, 8.2, 16.4, 12, 12.6, 15.8)) };
    }

    /// <summary>
    /// Built once, in the static initializer, before the first static member access or instance
    /// creation. It is the single lookup used by Has, DrawingOf and the Symbol setter.
    /// </summary>
    static readonly Dictionary<string, (string Data, bool Fill)[]> Parts = Build();
}
