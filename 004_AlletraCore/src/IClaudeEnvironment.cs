namespace Alletra.Core;

/// <summary>The settings and account facts that decide how Claude is reached.</summary>
public interface IClaudeEnvironment
{
    bool OwnKeysAllowed { get; }
    ClaudeRoute Preferred { get; }
    bool SubscriptionEnabled { get; }
    bool ForTeam { get; }
    string? WorkspaceId { get; }
}
