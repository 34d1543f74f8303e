namespace Alletra.Core;

/// <summary>Multipart uploads under way, by file, so a relaunch can resume them.</summary>
public interface IPendingUploads
{
    PendingUpload? Get(string path);
    void Set(string path, PendingUpload? entry);
}
