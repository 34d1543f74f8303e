namespace Alletra.Core;

/// <summary>Renders a design over a frame of the person's video, for the AI designer's review.</summary>
public interface IDesignPreviewer
{
    Task<byte[]> PreviewJpegAsync(OverlayTemplate template, BrandKit brand, CancellationToken cancel);
}
