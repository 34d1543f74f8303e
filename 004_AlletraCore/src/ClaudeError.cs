using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>One loop turn: the reply's content, or the failure's status and message with no content.</summary>
public sealed record ClaudeCall(int Status, List<JsonObject> Content, string StopReason, string? Error);

public static class ClaudeError
{
    /// <summary>Why a turn gave nothing to go on, in words for the person.</summary>
    public static string Reason(ClaudeCall call) =>
        call.Error ?? (call.Content.Count == 0 ? "Claude sent back an empty reply." : "Claude's reply couldn't be used.");
}
