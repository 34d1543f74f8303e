/*
 * Holds the fixed palette for the dark onboarding screens: three opaque greys stepping up from
 * canvas to surface to tile, with a brush for each. It adds white brushes at reduced alpha for
 * lines, input fields and three levels of text. The brushes are static instances, created once and
 * shared by every element that uses them.
 */
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace Alletra.App.UI.Onboarding;

/// <summary>Monochrome fields and text brushes for the onboarding screens.</summary>
internal static class Mono
{
    /// <summary>#050505 / #131313 / #1f1f1f: one layered field, each step opaque.</summary>
    public static readonly Color CanvasColor = Tokens.Hex(0x050505);
    public static readonly Color SurfaceColor = Tokens.Hex(0x131313);
    public static readonly Color TileColor = Tokens.Hex(0x1f1f1f);
    public static readonly SolidColorBrush Canvas = new(CanvasColor);
    public static readonly SolidColorBrush Surface = new(SurfaceColor);
    public static readonly SolidColorBrush Tile = new(TileColor);
    /// <summary>
    /// Line and Field are translucent white, so they read slightly lighter over whichever grey lies
    /// beneath them.
    /// </summary>
    public static readonly SolidColorBrush Line = Tokens.WhiteAt(0.09);
    public static readonly SolidColorBrush Field = Tokens.WhiteAt(0.055);
    public static readonly SolidColorBrush Text = Tokens.WhiteAt(1);
    public static readonly SolidColorBrush Secondary = Tokens.WhiteAt(0.55);
    public static readonly SolidColorBrush Tertiary = Tokens.WhiteAt(0.38);
}
