namespace Alletra.Core;

/// <summary>What the AI services need to know of the cloud account.</summary>
public interface ICloudContext
{
    bool ForTeam { get; }
    string? PersonId { get; }
    string? WorkspaceId { get; }
    bool OwnKeysAllowed { get; }
}
