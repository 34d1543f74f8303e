namespace Alletra.App.AiCreate;

using Core;

/// <summary>What a motion component generation is asked to produce.</summary>
internal sealed record MotionRequest(
    string Prompt,
    AiComponentKind Kind,
    byte[]? Reference,
    bool IsSketch,
    BrandKit Brand,
    double Duration,
    string ProjectFolder);
