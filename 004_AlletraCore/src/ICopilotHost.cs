/*
 * Gives the Copilot the editor's document, time map, input log, camera and playback state, plus
 * the operations it works through: gathering a moment's snapshot, rendering a styled frame,
 * generating items, revising or undoing a film change, and replacing the document.
 */
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>The editor as the Copilot sees it.</summary>
public interface ICopilotHost
{
    ProjectDocument Document { get; }
    TimeMap Map { get; }
    double Duration { get; }
    double SourceDuration { get; }
    InputLog Input { get; }
    bool HasCamera { get; }
    bool IsPlaying { get; }
    string Folder { get; }
    IClaude Claude { get; }
    bool IsFilm { get; }
    bool AllowsFilmRevision { get; }
    void Pause();
    void Seek(double time);
    void ReplaceDocument(ProjectDocument document, bool joinPrevious);
    Task<MomentSnapshot> GatherAsync(CopilotNote note, IReadOnlyList<string> attachmentPaths, CancellationToken cancel);
    Task<byte[]?> StyledFrameAsync(double outputTime, int height, CancellationToken cancel);
    Task<GenerateOutcome> GenerateAsync(JsonObject item, CopilotNote note, IReadOnlyList<string> attachmentPaths,
        Action<string> progress, CancellationToken cancel);
    /// <summary>
    /// A revision takes the request text, a time range as a pair of doubles and a moment, and
    /// reports progress as strings through the callback.
    /// </summary>
    Task ReviseFilmAsync(string request, (double, double) range, double moment, Action<string> progress, CancellationToken cancel);
    void UndoFilmChange();
    Task ReloadVideoAsync();
}
