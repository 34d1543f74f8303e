namespace Alletra.Core;

/// <summary>
/// A position, in normalized 0..1 map coordinates or in pixels as the caller says (consistent with Rect).
/// </summary>
public readonly record struct Point(double X, double Y)
{
    public static readonly Point Zero = new(0, 0);
}
