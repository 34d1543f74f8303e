namespace Alletra.Core;

/// <summary>What the copilot needs from the project to describe a moment of the video.</summary>
/// <param name="Doc">The video being worked on.</param>
/// <param name="Map">Output↔source time map.</param>
/// <param name="Duration">Raw recording length (seconds).</param>
/// <param name="Input">Mouse/keyboard log.</param>
/// <param name="HasCamera">Whether a camera/face track exists for focus targets.</param>
public sealed record MomentContext(
    ProjectDocument Doc, TimeMap Map, double Duration, InputLog Input, bool HasCamera)
{
    /// <summary>Turns the brand kit into text for the prompt.</summary>
    public Func<BrandKit, string>? BrandBrief { get; init; }
}

/// <summary>A piece of text on the recording's screen with the rect it occupies, so "put a box around
/// this" can target what's actually there instead of estimating from pixels.</summary>
public readonly record struct ScreenText(string Text, Rect Box);
