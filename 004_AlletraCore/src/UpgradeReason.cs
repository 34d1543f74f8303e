/*
 * Defines the upgrade prompt reasons as an abstract record with nested sealed record cases, each
 * holding only the data its case needs, so two reasons compare equal when their case and values
 * match.
 */
using System;

namespace Alletra.Core;

/// <summary>
/// Why the app is asking the user to upgrade.
/// </summary>
public abstract record UpgradeReason
{
    public sealed record Plans : UpgradeReason;

    public sealed record RecordingLimit : UpgradeReason;

    public sealed record Export(int Height) : UpgradeReason;

    public sealed record TriesUsed(Feature Feature) : UpgradeReason;
    public sealed record Seats(Guid Team) : UpgradeReason;
    /// <summary>
    /// Team is nullable here, while Seats always requires one.
    /// </summary>
    public sealed record StorageFull(Guid? Team) : UpgradeReason;
    public sealed record Credits(int? Needed) : UpgradeReason;
    public sealed record SignIn(Feature? Feature) : UpgradeReason;
    public sealed record SignInToRecord : UpgradeReason;
    public sealed record ForFeature(Feature Feature) : UpgradeReason;
    public sealed record Films : UpgradeReason;
}
