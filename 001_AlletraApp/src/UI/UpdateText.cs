/*
 * Draws named vector icons at large sizes and chooses the label for the update button. BigIcon
 * parses each path of an icon into a shape on a 24×24 canvas and scales it with a Viewbox. Button
 * and Ready both treat an update as ready only when it is staged and its version matches the one
 * asked about.
 */
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI;

internal static class UpdateText
{
    /// <summary>
    /// An icon at banner/hero size, drawn from the same paths VectorIcon uses.
    /// </summary>
    public static FrameworkElement BigIcon(string symbol, double size, Brush brush)
    {
        // Icons are drawn on a fixed 24-unit canvas, and the Viewbox scales that canvas to the
        // requested size.
        var canvas = new Canvas { Width = 24, Height = 24 };
        var parts = VectorIcon.DrawingOf(symbol);
        if (parts is not null)
            foreach (var (geometry, fill) in parts)
            {
                // Each geometry string is parsed as markup into a Path, so the path data must be
                // valid in a markup attribute.
                var path = (Microsoft.UI.Xaml.Shapes.Path)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                    $"<Path xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' Data='{geometry}'/>");
                path.StrokeThickness = 1.7;
                path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
                path.StrokeLineJoin = PenLineJoin.Round;
                path.Fill = fill ? brush : null;
                // Filled geometries whose data begins with "F0 " get no stroke. Every other
                // geometry, filled or not, is stroked with the brush.
                path.Stroke = fill && geometry.StartsWith("F0 ") ? null : brush;
                canvas.Children.Add(path);
            }
        return new Viewbox { Width = size, Height = size, Child = canvas, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    public static string Button(Updates u, string version)
    {
        var ready = u.Stage == UpdateStage.Ready && u.Version == version;
        // While installing, a matching ready update shows "Restarting…"; otherwise the work is
        // still a download.
        if (u.Installing) return ready ? "Restarting…" : "Downloading…";
        if (ready) return "Restart to Update";
        // A non-null Required switches the idle label from "Install…" to "Update Now".
        return u.Required is null ? "Install…" : "Update Now";
    }

    public static bool Ready(Updates u, string version) => u.Stage == UpdateStage.Ready && u.Version == version;
}
