namespace Alletra.Core;

/// <summary>
/// Glitch is first and so the default value, which Title and Symbol also use as their fallback.
/// </summary>
public enum CutTransition
{
    Glitch,
    Dip,
    Flash,
    Blur,
    Zoom,
    Whip
}

/// <summary>
/// A pending "put a transition at this cut" request: which cut, which way, and which style.
/// </summary>
public sealed record CutPlan(CutTransition Kind, double Amount, bool Before, double Time) { }
