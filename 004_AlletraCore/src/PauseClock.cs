namespace Alletra.Core;

/// <summary>
/// A playback clock that can be held.
/// </summary>
public sealed class PauseClock
{
	readonly object gate = new();
	double pausedTotal;
	double? pausedAt;

	public bool IsPaused { get { lock (gate) return pausedAt is not null; } }
	public void Pause(double now) { lock (gate) pausedAt ??= now; }
	/// <summary>
	/// Resuming when the clock is not paused changes nothing. Calling Pause again keeps the first
	/// pause time.
	/// </summary>
	public void Resume(double now) { lock (gate) { if (pausedAt is { } p) pausedTotal += now - p; pausedAt = null; } }
	public double? Map(double now) { lock (gate) return pausedAt is null ? now - pausedTotal : null; }
	/// <summary>
	/// While paused, the time stays at the moment of the pause.
	/// </summary>
	public double MapClamped(double now) { lock (gate) return (pausedAt ?? now) - pausedTotal; }
}
