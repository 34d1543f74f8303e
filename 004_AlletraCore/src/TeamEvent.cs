namespace Alletra.Core;

/// <summary>
/// A change coming down the team's realtime channel.
/// </summary>
public abstract record TeamEvent
{
    /// <summary>
    /// The project moved.
    /// </summary>
    public sealed record Project(Guid Id, int Version, Guid? UpdatedBy, bool Deleted) : TeamEvent;

    /// <summary>A comment was left or cleared.</summary>
    public sealed record CommentChanged(Guid? ProjectId, Guid? ShareId) : TeamEvent;

    /// <summary>The read-only link was turned on or off.</summary>
    public sealed record Share(Guid? ProjectId) : TeamEvent;

    /// <summary>Someone joined or left, or changed a role.</summary>
    public sealed record Members(Guid TeamId) : TeamEvent;

    /// <summary>An asset landed or went.</summary>
    public sealed record Assets(Guid TeamId) : TeamEvent;

    /// <summary>The shared library changed.</summary>
    public sealed record LibraryChanged(Guid TeamId) : TeamEvent;

    /// <summary>Custom strings changed.</summary>
    public sealed record Keys(Guid TeamId) : TeamEvent;
}
