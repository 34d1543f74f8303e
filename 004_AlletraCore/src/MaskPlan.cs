namespace Alletra.Core;

/// <summary>One mask's drawing, at this frame.</summary>
/// <param name="Progress">How far along its rise or fall the mask is, from 0 to 1.</param>
/// <param name="Alpha">How present the mask is, from 0 gone to 1 there.</param>
public sealed record MaskPlan(MaskKind Kind, Rect Rect, bool Pinned, double Opacity, string Color,
    double Progress,
    double Alpha);
