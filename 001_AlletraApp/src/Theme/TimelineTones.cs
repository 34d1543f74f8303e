using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Alletra.App.Theme;

/// <summary>Clip tone families (top and bottom of a gradient) and accent colors for the timeline.</summary>
internal static class TimelineTones
{
    public static readonly (Color Top, Color Bottom) Video = (Tokens.Hex(0x5CB8FF), Tokens.Hex(0x2973FF));
    public static readonly (Color Top, Color Bottom) Zoom = (Tokens.Hex(0x5D78FB), Tokens.Hex(0x4252F2));
    public static readonly (Color Top, Color Bottom) Layout = (Tokens.Hex(0x38DBC2), Tokens.Hex(0x0A94A3));
    public static readonly (Color Top, Color Bottom) Mask = (Tokens.Hex(0xFF739E), Tokens.Hex(0xDB387A));
    public static readonly (Color Top, Color Bottom) Scene = (Tokens.Hex(0x986EF9), Tokens.Hex(0x6B3FE8));
    public static readonly (Color Top, Color Bottom) Text = (Tokens.Hex(0xE24164), Tokens.Hex(0xD3204F));
    public static readonly (Color Top, Color Bottom) Media = (Tokens.Hex(0x33D6B3), Tokens.Hex(0x0D9EC7));
    public static readonly (Color Top, Color Bottom) Effect = (Tokens.Hex(0x52DBFF), Tokens.Hex(0x1A99F2));
    public static readonly (Color Top, Color Bottom) Graphic = (Tokens.Hex(0xFFC74D), Tokens.Hex(0xF59429));

    public static readonly Color Blade = Tokens.Hex(0xFF616B);
    public static readonly Color Waveform = Tokens.Hex(0x8CD1FF);
    public static readonly Color CutBubble = Tokens.Hex(0xFAB84D);
    public static readonly Color Marker = Tokens.Hex(0xFFD659);

    /// <summary>
    /// Ink for a label on a tone. The backdrop is the tone's midpoint; where
    /// white meets AA on it, keep white; otherwise deepen the tone's bottom
    /// toward black until it meets AA against the backdrop.
    /// </summary>
    public static SolidColorBrush LabelInk((Color Top, Color Bottom) tone)
    {
        // The backdrop is an even mix of top and bottom, which is the gradient's midpoint color.
        var backdrop = Tokens.Over(tone.Top, tone.Bottom, 0.5);
        // The white check uses 4.5. The deepening loop below aims for 4.6 to leave rounding
        // margin.
        if (Tokens.Contrast(Colors.White, backdrop) >= 4.5) return Tokens.White;

        var ink = tone.Bottom;
        for (int i = 0; i < 40 && Tokens.Contrast(ink, backdrop) < 4.6; i++)
            ink = Tokens.Over(Colors.Black, ink, 0.08);
        // The brush is a fixed, cached one because tone inks do not depend on light or dark mode.
        return Tokens.Fixed(ink);
    }

    /// <summary>
    /// Every call creates a new gradient brush, and none of them are cached.
    /// </summary>
    public static LinearGradientBrush Gradient((Color Top, Color Bottom) tone, double opacity = 1) => new()
    {
        StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1),
        GradientStops =
        {
            new GradientStop { Color = Tokens.WithAlpha(tone.Top, opacity), Offset = 0 },
            new GradientStop { Color = Tokens.WithAlpha(tone.Bottom, opacity), Offset = 1 }
        }
    };
}
