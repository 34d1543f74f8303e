namespace Alletra.Core;

/// <summary>Timing constants for the sync engine.</summary>
public sealed class SyncTiming {
    /// <summary>Delay before local edits are pushed.</summary>
    public TimeSpan PushDelay { get; init; } = TimeSpan.FromMilliseconds(1200);
    /// <summary>First retry delay.</summary>
    public TimeSpan MinRetry { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Retry ceiling.</summary>
    public TimeSpan MaxRetry { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>Presence refresh cadence.</summary>
    public TimeSpan PresenceEvery { get; init; } = TimeSpan.FromMilliseconds(1500);
}
