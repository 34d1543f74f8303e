namespace Alletra.Core;

public sealed record CursorOptions(
    SpringParams Spring,
    bool RemoveShakes = false,
    bool OptimizeTypes = true,
    double StopBeforeEnd = 0,
    bool Loop = false);
