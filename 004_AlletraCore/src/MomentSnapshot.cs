using System;
using System.Collections.Generic;
using System.Linq;

namespace Alletra.Core;

/// What one moment of a plan holds: the two frames it renders with, and the screen words that land on it.
public sealed record MomentSnapshot(
    PlanFrames Frames,
    IReadOnlyList<ScreenText> ScreenText)
{
    /// The frame a plan's copy for `time` renders with -- its paired styled frame's, when paired;
    /// otherwise the first styled frame's; none when there are no styled frames.
    public byte[]? BeforeFrame(double time) =>
        Frames.Styled.Count > 0 && Frames.Styled
            .FirstOrDefault(f => Math.Abs(f.Item1 - time) < 0.01) is var match && match.Item2 is not null
            ? match.Item2
            : Frames.Styled.Count > 0 ? Frames.Styled[0].Item2 : null;
}

/// A generation's one holding: where the change landed, the run's end, and why a change wasn't made.
public sealed record GenerateOutcome(
    double? Start,
    double? End,
    string? Failure)
{
    /// A change made.
    public static GenerateOutcome Made(double start, double end) => new(start, end, null);

    /// Why a change wasn't.
    public static GenerateOutcome Failed(string why) => new(null, null, why);
}
