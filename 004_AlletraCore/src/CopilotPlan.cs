using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>Claude's plan for one copilot action: what it understood, what it did, the focus region,
/// the edits, and — when it's genuinely unsure — one question instead of an edit.</summary>
public sealed class CopilotPlan
{
    /// <summary>Interpreted intent, e.g. "zoom toward the terminal panel under the cursor".</summary>
    public string Understanding { get; set; } = "";
    /// <summary>What was done, in the past tense, for the thread.</summary>
    public string Summary { get; set; } = "";
    /// <summary>Region of the recording acted on, for the highlight pulse. null = nothing to show.</summary>
    public Rect? Focus { get; set; }
    /// <summary>Edits to apply (Copilot/CopilotActions arrays), in apply order.</summary>
    public List<JsonObject> Actions { get; set; } = [];
    /// <summary>Set when Claude can't tell what was pointed at / meant. Rendered as an agent message
    /// with quick-choice replies; no actions are applied while this is set.</summary>
    public string? Question { get; set; }
}
