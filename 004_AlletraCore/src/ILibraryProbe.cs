namespace Alletra.Core;

/// <summary>Reads duration, size and a poster out of a media file added to the library.</summary>
public interface ILibraryProbe
{
    Task<ProbedFile> ProbeAsync(string path, string kind, CancellationToken cancel);
}
