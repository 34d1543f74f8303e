namespace Alletra.Core;

/// <summary>
/// Gives an edge auto-scroll speed that ramps linearly to MaxStep within Edge of either side; for
/// example, x = 28 gives -11.
/// </summary>
public static class TimelineScroll
{
	public const double Edge = 56, MaxStep = 22;

	public static double Nudge(double x, double width)
	{
		if (width <= Edge * 2) return 0;
		if (x < Edge) return -(Edge - x) / Edge * MaxStep;
		if (x > width - Edge) return (x - (width - Edge)) / Edge * MaxStep;
		return 0;
	}
}
