namespace Alletra.Core.Film;

/// <summary>A marquee text found on the track.</summary>
public sealed record TextHit(string Text);
