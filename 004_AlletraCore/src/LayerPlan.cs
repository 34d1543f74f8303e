namespace Alletra.Core;

/// <summary>A layer's plan at a moment: its rect, enter, exit and loop transforms, the enter and exit progress, and the number of visible characters.</summary>
public sealed record LayerPlan(
    DesignLayer Layer,
    Rect Rect,
    AnimTransform Enter,
    AnimTransform Exit,
    LoopTransform Loop,
    double EnterProgress,
    double ExitProgress,
    int? VisibleCharacters);
