/*
 * Gives the Director's coach the editor's open document, time map, input log and playback state,
 * and the few actions it may take: seeking, showing the Director, toasting and applying JSON
 * actions.
 */
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>The editor as the Director's coach sees it.</summary>
public interface ICoachHost
{
    ProjectDocument Document { get; }
    TimeMap Map { get; }
    double Duration { get; }
    InputLog Input { get; }
    bool IsPlaying { get; }
    bool IsExporting { get; }
    bool CopilotWorking { get; }
    int OpenIdeas { get; }
    double Playhead { get; }
    string ProjectKey { get; }
    void Seek(double time);
    void ShowDirector();
    void Toast(string message);
    void ApplyActions(IReadOnlyList<JsonObject> actions);
}
