using Alletra.Core;

namespace Alletra.App.AiCreate;

/// <summary>
/// MakeAsync returns no result; directions arrive only through the each callback, paired with an
/// index, while progress receives status text as the work runs.
/// </summary>
internal interface IAiMotionMaker
{
    /// <summary>Builds motion directions for the whole brief. <paramref name="each"/> fires as each direction finishes.</summary>
    Task MakeAsync(MotionRequest request, Action<string> progress, Action<int, MotionComponent> each, CancellationToken cancel);

    /// <summary>Writes one scene again with a change instruction.</summary>
    Task<MotionComponent> RefineAsync(MotionComponent component, string instruction, AiComponentKind kind, BrandKit brand, Action<string>? progress, CancellationToken cancel);

    /// <summary>Same, but starting from a track clip.</summary>
    Task<MotionComponent> RefineFromClipAsync(string projectFolder, OverlayClip clip, string instruction, AiComponentKind kind, BrandKit brand, Action<string>? progress, CancellationToken cancel);

    /// <summary>Display name for a brief's direction.</summary>
    string DirectionName(string prompt, int index);
}
