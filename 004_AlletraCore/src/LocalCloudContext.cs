namespace Alletra.Core;

/// No-cloud mode: signed out, not on a team, and free to use keys of one's own.
public sealed class LocalCloudContext : ICloudContext
{
    public bool IsSignedIn => false;
    public bool ForTeam => false;
    public string? PersonId => null;
    public string? WorkspaceId => null;
    /// <summary>
    /// With no team or account to restrict them, personal keys are always allowed here, so
    /// ImageGenerator.Plan puts stored keys first.
    /// </summary>
    public bool OwnKeysAllowed => true;
}
