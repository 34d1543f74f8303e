namespace Alletra.Core;

/// <summary>The workspace is at its storage limit and the server refused the file.</summary>
public sealed class StorageFullException(Guid? team) :
    Exception("This workspace's cloud storage is full. Add storage or free up space in Settings → Storage & Trash; nothing was deleted.")
{
    /// <summary>
    /// Null when the refused file was not tied to a workspace.
    /// </summary>
    public Guid? Team { get; } = team;
}
