namespace Alletra.Core;

/// <summary>The open editor, as ProjectSync sees it.</summary>
public interface ISyncHost
{
    Task<string> DocumentJsonAsync();
    Task ApplyRemoteAsync(string documentJson);
    double OutputDuration { get; }
    double PlayheadTime { get; }
    string DocumentName { get; }
    /// <summary>
    /// progress reports render progress as a number; cancel stops the render.
    /// </summary>
    Task<ReviewVideo> RenderForReviewAsync(Action<double> progress, CancellationToken cancel);
}
