namespace Alletra.Core;

/// <summary>The progress of a review generation.</summary>
public abstract record ReviewProgress {
    /// <summary>The server generating the replay video.</summary>
    public sealed record Rendering(double Progress) : ReviewProgress;

    /// <summary>Client sending generated replay video back to the server.</summary>
    public sealed record Uploading(double Progress) : ReviewProgress;

    /// <summary>The generation succeeded; the replay URL is ready.</summary>
    public sealed record Done(Uri Url) : ReviewProgress;

    /// <summary>The generation failed.</summary>
    public sealed record Failed(string Message) : ReviewProgress;
}
