namespace Alletra.Core;

/// <summary>A position, normalized 0..1 or in pixels as the caller says (as Rect).</summary>
public readonly record struct Point(double X, double Y)
{
    public static readonly Point Zero = new(0, 0);
}
