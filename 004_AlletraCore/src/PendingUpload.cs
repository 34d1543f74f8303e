namespace Alletra.Core;

/// <summary>Where a multipart upload had got to when the app went away, so a relaunch can carry on at the part after the last one rather than come back for everything.</summary>
public sealed class PendingUpload
{
    public string UploadId { get; set; } = "";
    /// <summary>How big the file was. A path alone is not enough, because the same path can come to hold something else.</summary>
    public long Size { get; set; }
    /// <summary>When it was modified, for the same reason as Size.</summary>
    public double Modified { get; set; }
    public List<UploadedPart> Parts { get; set; } = new();
}

public sealed class UploadedPart
{
    public int PartNumber { get; set; }
    public string Etag { get; set; } = "";
}

public sealed class MemoryPendingUploads : IPendingUploads
{
    private readonly Dictionary<string, PendingUpload> entries = new();

    public PendingUpload? Get(string path)
    {
        // Copies go in and out so callers cannot change stored entries without Set.
        lock (entries) return entries.TryGetValue(path, out var e) ? Copy(e) : null;
    }

    public void Set(string path, PendingUpload? entry)
    {
        lock (entries)
        {
            // Setting null forgets the path.
            if (entry == null) { entries.Remove(path); return; }
            entries[path] = Copy(entry);
        }
    }

    public int Count { get { lock (entries) return entries.Count; } }

    static PendingUpload Copy(PendingUpload e) => new()
    { UploadId = e.UploadId, Size = e.Size, Modified = e.Modified,
      Parts = e.Parts.Select(p => new UploadedPart { PartNumber = p.PartNumber, Etag = p.Etag }).ToList() };
}
