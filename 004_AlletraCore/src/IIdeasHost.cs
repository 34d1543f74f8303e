namespace Alletra.Core;

/// <summary>The editor as the Director's ideas see it.</summary>
public interface IIdeasHost
{
    ProjectDocument Document { get; }
    TimeMap Map { get; }
    double Duration { get; }
    InputLog Input { get; }
    string ProjectFolder { get; }
    IClaude Claude { get; }
    bool CanDream { get; }
    Task<IReadOnlyList<ScreenText>> ReadScreenTextAsync(double sourceTime, CancellationToken cancel);
}
