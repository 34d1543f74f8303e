namespace Alletra.Core.Film;

/// <summary>A scene of the film just revealed on the track.</summary>
public sealed record TrackScene(string Id);
