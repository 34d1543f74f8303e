/*
 * Holds workspace usage figures read from JSON. It has byte totals for media, library and share
 * links, plus counts of projects, trashed items, links and library entries.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>Breakdown of what a workspace is using.</summary>
public sealed class WorkspaceUsage
{
    [JsonPropertyName("media_bytes")] public long MediaBytes { get; set; }
    /// <summary>
    /// Reported on its own and not added into TotalBytes.
    /// </summary>
    [JsonPropertyName("library_bytes")] public long LibraryBytes { get; set; }
    [JsonPropertyName("link_bytes")] public long LinkBytes { get; set; }
    [JsonPropertyName("projects")] public int Projects { get; set; }
    [JsonPropertyName("trashed")] public int Trashed { get; set; }
    [JsonPropertyName("links")] public int Links { get; set; }
    [JsonPropertyName("library")] public int Library { get; set; }

    /// <summary>Media and share link bytes together.</summary>
    [JsonIgnore] public long TotalBytes => MediaBytes + LinkBytes;
}
