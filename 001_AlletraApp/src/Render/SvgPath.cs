/*
 * Turns SVG path text into a Win2D geometry in two passes. Tokenize splits the text into
 * single-letter commands and number strings. Build then walks that list with one shared index,
 * reading numbers through its local Next helper and issuing the matching figure, line, Bézier and
 * arc calls on a CanvasPathBuilder. Build tracks the current point so H and V can reuse the other
 * coordinate. It also tracks whether a figure is open, so every BeginFigure gets an EndFigure
 * before the path is created.
 */
using System.Numerics;
using System.Text;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;

namespace Alletra.App.Render;

/// <summary>
/// SVG path parser → Win2D <see cref="CanvasGeometry"/>.
/// Supports the absolute commands M L H V C A Z.
/// A leading "F0" sets the even/odd fill mode that Material 2 compound paths
/// need for their holes; otherwise winding fill.
/// </summary>
internal static class SvgPath
{
    public static CanvasGeometry Build(ICanvasResourceCreator creator, string data)
    {
        // The F0 prefix is stripped before tokenizing, because Tokenize would otherwise read F as
        // a command letter; for example "F0 M0 0" becomes "M0 0" with alternate fill.
        var useEvenOdd = data.StartsWith("F0", StringComparison.Ordinal);
        if (useEvenOdd)
            data = data[2..].TrimStart();

        using var builder = new CanvasPathBuilder(creator);
        builder.SetFilledRegionDetermination(useEvenOdd
            ? CanvasFilledRegionDetermination.Alternate
            : CanvasFilledRegionDetermination.Winding);

        var tokens = Tokenize(data);
        var i = 0;

        // Numbers are parsed with the invariant culture so a decimal point reads correctly in any
        // locale; each call consumes one token and advances the shared index, so the order of Next
        // calls in each case must follow the SVG argument order.
        float Next() => float.Parse(tokens[i++], System.Globalization.CultureInfo.InvariantCulture);

        var figureOpen = false;
        var current = Vector2.Zero;
        // Starting at M means numbers that appear before any command letter are read as a move.
        var cmd = 'M';

        while (i < tokens.Count)
        {
            // Command tokens are single letters; anything else is a number belonging
            // to the previous command (implicit repeat).
            if (tokens[i].Length == 1 && char.IsLetter(tokens[i][0]))
                cmd = tokens[i++][0];

            switch (cmd)
            {
                case 'M':
                    // A new M while a figure is still open ends the earlier figure as open, since
                    // the builder needs each BeginFigure paired with an EndFigure.
                    if (figureOpen)
                        builder.EndFigure(CanvasFigureLoop.Open);
                    current = new Vector2(Next(), Next());
                    builder.BeginFigure(current);
                    figureOpen = true;
                    cmd = 'L'; // subsequent implicit pairs are lines
                    break;
                case 'L':
                    current = new Vector2(Next(), Next());
                    builder.AddLine(current);
                    break;
                case 'H':
                    current = new Vector2(Next(), current.Y);
                    builder.AddLine(current);
                    break;
                case 'V':
                    current = new Vector2(current.X, Next());
                    builder.AddLine(current);
                    break;
                case 'C':
                    var c1 = new Vector2(Next(), Next());
                    var c2 = new Vector2(Next(), Next());
                    current = new Vector2(Next(), Next());
                    builder.AddCubicBezier(c1, c2, current);
                    break;
                case 'A':
                    var rx = Next();
                    var ry = Next();
                    var rot = Next();
                    // Flags arrive as numbers: any nonzero value counts as set, and a sweep flag
                    // of 1 maps to clockwise.
                    var largeArc = Next() != 0;
                    var sweep = Next() != 0;
                    current = new Vector2(Next(), Next());
                    // SVG gives the rotation in degrees while AddArc takes radians, so 90 becomes
                    // about 1.5708.
                    builder.AddArc(current, rx, ry,
                        (float)(rot * Math.PI / 180),
                        sweep ? CanvasSweepDirection.Clockwise : CanvasSweepDirection.CounterClockwise,
                        largeArc ? CanvasArcSize.Large : CanvasArcSize.Small);
                    break;
                case 'Z':
                    builder.EndFigure(CanvasFigureLoop.Closed);
                    figureOpen = false;
                    break;
                default:
                    // Lowercase relative commands and other unknown letters land here; each loop
                    // pass drops one number until the next command letter, which the top of the
                    // loop then picks up.
                    if (i < tokens.Count && !(tokens[i].Length == 1 && char.IsLetter(tokens[i][0])))
                        i++; // skip tokens of an unsupported command
                    break;
            }
        }

        // A path that ends without Z still needs its figure ended before CreatePath.
        if (figureOpen)
            builder.EndFigure(CanvasFigureLoop.Open);

        return CanvasGeometry.CreatePath(builder);
    }

    /// <summary>Splits SVG path data into command letters and number strings.</summary>
    private static List<string> Tokenize(string data)
    {
        var tokens = new List<string>();
        var number = new StringBuilder();

        void Flush()
        {
            if (number.Length > 0)
            {
                tokens.Add(number.ToString());
                number.Clear();
            }
        }

        foreach (var ch in data)
        {
            // An e or E after digits is an exponent rather than a command, so "1e5" stays one
            // token.
            if (char.IsLetter(ch) && !(ch is 'e' or 'E' && number.Length > 0))
            {
                Flush();
                tokens.Add(ch.ToString());
            }
            else if (ch is ' ' or ',')
            {
                Flush();
            }
            else if (ch == '-' && number.Length > 0 && number[^1] is not ('e' or 'E'))
            {
                // A minus sign also separates numbers: "12-3" = 12, -3.
                Flush();
                number.Append(ch);
            }
            else
            {
                number.Append(ch);
            }
        }

        // The last number has no separator after it, so it is flushed here.
        Flush();
        return tokens;
    }
}
