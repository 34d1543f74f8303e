namespace Alletra.Core;

public sealed record TypingSegment(double Start, double End);
