/*
 * Describes one suggested spot in the video, with its kind mapped to a symbol name and its actions
 * kept as raw JSON text. ActionList parses that text on every read. It returns only the object
 * entries of a top-level array, and returns null when Actions is null, is not valid JSON, or is
 * not an array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// One place in the video worth trying.
/// </summary>
public sealed class Idea
{
    public string Id { get; set; } = "";
    public double At { get; set; }
    public double? End { get; set; }
    public IdeaKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Why { get; set; } = "";
    public string? Actions { get; set; }
    public string? Request { get; set; }

    /// <summary>
    /// Any kind not listed here falls back to "sparkles".
    /// </summary>
    public string Symbol => Kind switch
    {
        IdeaKind.Zoom => "plus.magnifyingglass",
        IdeaKind.Highlight => "rectangle.dashed",
        IdeaKind.Stat => "number",
        IdeaKind.Steps => "list.number",
        IdeaKind.Link => "link",
        IdeaKind.Keys => "command",
        IdeaKind.Punch => "burst",
        IdeaKind.Retake => "scissors",
        IdeaKind.Speed => "forward",
        IdeaKind.Title => "textformat.size",
        _ => "sparkles",
    };

    public List<JsonObject>? ActionList
    {
        get
        {
            if (Actions is null) return null;
            try { return JsonNode.Parse(Actions) is JsonArray a ? a.OfType<JsonObject>().ToList() : null; }
            catch (JsonException) { return null; }
        }
    }
}
