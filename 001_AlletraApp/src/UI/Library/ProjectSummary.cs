/*
 * Holds one project folder's listing data, with the thumbnail expected as thumbnail.jpg inside
 * that folder.
 */
using System;
using System.IO;

namespace Alletra.App.UI.Library;

internal sealed record ProjectSummary(string Folder, string Name, DateTime CreatedAt,
                                      double Duration, bool IsFilm, bool HasVideo,
                                      Guid? CloudProjectId = null)
{
    public string ThumbnailPath => Path.Combine(Folder, "thumbnail.jpg");
    /// <summary>
    /// Checks the disk on every read, so the result follows files added or removed later.
    /// </summary>
    public bool HasThumbnail => File.Exists(ThumbnailPath);
}
