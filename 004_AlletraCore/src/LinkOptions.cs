/*
 * Holds the choices for creating a share link; comments start allowed, downloads and indexing
 * start off, and the text fields start empty.
 */
namespace Alletra.Core;

/// <summary>Everything the create-link sheet collects.</summary>
public sealed class LinkOptions
{
    public LinkKind Kind { get; set; }
    public string Password { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public string Slug { get; set; } = "";
    public bool Indexable { get; set; }
    public bool AllowComments { get; set; } = true;
    public bool AllowDownload { get; set; }
}
