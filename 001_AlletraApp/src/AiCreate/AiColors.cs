/*
 * Holds two fixed, fully opaque colours and builds a brush that fades diagonally from the first to
 * the second, creating a new brush on every call.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Alletra.App.AiCreate;

/// <summary>The Claude gradient the sheet uses to say "Claude is making this".</summary>
internal static class AiColors
{
    public static readonly Color Blue = ColorHelper.FromArgb(255, 47, 123, 255);
    public static readonly Color Violet = ColorHelper.FromArgb(255, 140, 92, 245);

    /// <summary>
    /// The points are in the brush's relative coordinates, so (0,0) to (1,1) runs from top-left to
    /// bottom-right of whatever it paints.
    /// </summary>
    public static LinearGradientBrush Gradient() => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0),
        EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops = { new GradientStop { Color = Blue, Offset = 0 }, new GradientStop { Color = Violet, Offset = 1 } },
    };
}
