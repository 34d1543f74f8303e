using System.Collections.Generic;

namespace Alletra.Core.Film;

/// <summary>
/// One tick of the unified (T, Motion, Track, Texts, Subject) stream: the
/// t-axis clock; the motion-density for this tick; the film's just-revealed
/// scenes (Track); the marquee text hits (Texts); the decoded subject
/// scores (Subject).
/// </summary>
public sealed record TrackFrame(
    double T,
    double Motion,
    IReadOnlyList<TrackScene> Track,
    IReadOnlyList<TextHit> Texts,
    IReadOnlyList<double> Subject);
