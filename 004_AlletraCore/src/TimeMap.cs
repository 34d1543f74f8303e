namespace Alletra.Core;

/// <summary>
/// Shared time math: connects the changed film's timeline to the original
/// recording's timeline.
/// 
/// A change cuts some parts of the recording (the viewer doesn't need to
/// sit through another spinner) and keeps some people's clicking in time.
/// The source file never changes — these are instructions for which parts
/// play, and how. So undoing a change is simply switching back.
/// </summary>
public sealed class TimeMap
{
    /// <summary>
    /// Fixed id for the single slice Full builds, so the untouched recording can be told apart from
    /// slices a change made.
    /// </summary>
    public static readonly Guid WholeRecording = new("00000000-0000-0000-0000-00000000F011");

    public readonly record struct Segment(Slice Slice, double OutStart)
    {
        public double OutEnd => OutStart + Slice.OutputDuration;
    }

    public IReadOnlyList<Segment> Segments { get; }
    public double Duration => Segments.Count > 0 ? Segments[^1].OutEnd : 0;

    /// <summary>
    /// Each segment starts where the previous one's output ends; for slices of 4s and 6s output,
    /// OutStart is 0 and 4 and Duration is 10.
    /// </summary>
    public TimeMap(IEnumerable<Slice> slices)
    {
        var at = 0d;
        var list = new List<Segment>();
        foreach (var s in slices)
        {
            list.Add(new Segment(s, at));
            at += s.OutputDuration;
        }
        Segments = list;
    }

    /// <summary>The whole recording, untouched — how a film always opens.</summary>
    public static List<Slice> Full(double duration) => new()
    {
        new Slice { Id = WholeRecording, Start = 0, End = duration }
    };

    /// <summary>The segment playing at a moment of the film; past the end, the last one.</summary>
    public Segment? SegmentAtOutput(double t)
    {
        // Linear scan in film order; a moment exactly on a boundary belongs to the later segment
        // since OutEnd is exclusive.
        foreach (var s in Segments)
            if (t < s.OutEnd) return s;
        return Segments.Count > 0 ? Segments[^1] : null;
    }

    /// <summary>A film moment back to the recording, honouring each segment's speed.</summary>
    public double ToSource(double t)
    {
        // With no segments the film and the recording share one timeline, so the moment passes
        // through unchanged.
        if (SegmentAtOutput(t) is not { } s) return t;
        // Clamping keeps moments before zero or past the end inside the segment; at speed 2, 3s
        // into a slice starting at 10 maps to 16.
        var inside = Math.Min(Math.Max(0, t - s.OutStart), s.Slice.OutputDuration);
        return s.Slice.Start + inside * s.Slice.Speed;
    }

    /// <summary>
    /// A recording moment in the film. A segment that plays normally wins over a
    /// stay-still showing the same moment; the first match is used.
    /// </summary>
    public double? ToOutput(double s)
    {
        // First pass skips stay-stills so a moving segment wins; the second pass falls back to
        // them.
        foreach (var seg in Segments)
            if (!seg.Slice.IsHold && s >= seg.Slice.Start && s <= seg.Slice.End)
                return seg.OutStart + (s - seg.Slice.Start) / seg.Slice.Speed;
        foreach (var seg in Segments)
            if (s >= seg.Slice.Start && s <= seg.Slice.End)
                return seg.OutStart + (s - seg.Slice.Start) / seg.Slice.Speed;
        return null;
    }

    /// <summary>Where this write-up belongs inside the finished film.</summary>
    public (double Start, double End)? OutputRange(double start, double end)
    {
        double? a = null, b = null;
        // Stay-stills only count when the film consists of nothing else.
        var includeHolds = Segments.All(s => s.Slice.IsHold);
        foreach (var seg in Segments)
        {
            // Skipping stay-stills keeps a held frame from stretching the range; they are kept
            // only when nothing else exists.
            if (seg.Slice.IsHold && !includeHolds) continue;
            var o1 = Math.Max(start, seg.Slice.Start);
            var o2 = Math.Min(end, seg.Slice.End);
            // No overlap with this slice, or only touching at an edge.
            if (o2 <= o1) continue;
            var x = seg.OutStart + (o1 - seg.Slice.Start) / seg.Slice.Speed;
            var y = seg.OutStart + (o2 - seg.Slice.Start) / seg.Slice.Speed;
            // Widest span across every overlapping segment; a cut in the middle still yields one
            // range.
            a = Math.Min(a ?? x, x);
            b = Math.Max(b ?? y, y);
        }
        // Null when the write-up overlaps nothing that plays.
        return a is { } aa && b is { } bb ? (aa, bb) : null;
    }

    /// <summary>
    /// The part of the recording behind a stretch of the film; the end is taken
    /// just inside the stretch so it doesn't spill into the next segment.
    /// </summary>
    public (double Start, double End) SourceRange(double outStart, double outEnd)
        => (ToSource(outStart), ToSource(Math.Max(outStart, outEnd - 0.0001)));
}
