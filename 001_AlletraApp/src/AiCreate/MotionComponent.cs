namespace Alletra.App.AiCreate;

using Core;

/// <summary>A generated motion clip's folder, name, length and prompt, with an optional backdrop.</summary>
internal sealed record MotionComponent(string Folder, string Name, double Duration, string Prompt)
{
    /// <summary>
    /// The backdrop fields are init-only and stay null unless they are set.
    /// </summary>
    public string? Backdrop { get; init; }
    public Rect? BackdropRect { get; init; }
    public string? BackdropAccent { get; init; }
}
