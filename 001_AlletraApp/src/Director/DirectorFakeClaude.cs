using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Alletra.Core;

namespace Alletra.App.Director;

/// <summary>
/// The editable preview harness's AI. It answers by the request's purpose (plan, verify, ideas), so
/// the harness can drive the real editor with no account and no network. Scenarios choose what the
/// editor is asked to do:
///   plan — an understanding plus a few editable actions (the default);
///   box / cut — an understanding with a concrete outline or cut to check;
///   question — the one case with no plan, only a question to ask back;
///   refine — writes a zoom that comes out too tight, then corrects it when told, so one file walks
///            the whole propose → verify → refine path;
///   slow — the plan arrives after a few seconds;
///   fail — the "add credits" path.
/// </summary>
internal sealed class DirectorFakeClaude : IClaude
{
    /// <summary>Set when the harness runs; null otherwise, so the real client runs.</summary>
    public static IClaude? Override { get; set; }

    /// <summary>
    /// Read on every call, so the harness can switch scenario between requests without building a
    /// new client.
    /// </summary>
    public string Scenario { get; set; }
    /// <summary>
    /// Every purpose asked for, in arrival order; the refine scenario counts verify calls here, so
    /// a shared instance carries that count across runs.
    /// </summary>
    public readonly List<string> Calls = new();

    public DirectorFakeClaude(string scenario) => Scenario = scenario;

    public async Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
    {
        cancel.ThrowIfCancellationRequested();
        // Locked because concurrent calls would otherwise race on the list; the refine count below
        // reads it after this add, so the first verify call sees a count of 1.
        lock (Calls) Calls.Add(request.Purpose);
        string text;
        switch (request.Purpose)
        {
            case "copilotVerify":
                // In refine, the first verify call is the pass that catches the bad zoom; every later one approves.
                text = Scenario == "refine" && Calls.Count(c => c == "copilotVerify") == 1
                    ? """{"ok":false,"issue":"The zoom is a little too tight."}"""
                    : """{"ok":true}""";
                break;
            case "mazoIdeas":
                text = """[{"at":2.0,"end":6.0,"title":"A hook in the first three seconds","why":"You open with your name — start on the payoff instead.","request":"Cut a punchy hook at the start"}]""";
                break;
            case "copilotPlan":
                // Cancelling during the delay throws out of here, so no plan text is produced.
                if (Scenario == "slow") await Task.Delay(4000, cancel); // the harness's takeover checks need the reply to be still coming
                if (Scenario == "fail") throw new ClaudeFailure("Claude is out of credits right now. Add credits in Integrations, or connect your own Claude.", ClaudeErrorKind.Http, 0, null, null);
                text = Plan(request);
                break;
            // Purposes the harness doesn't script get an empty text block rather than an error.
            default:
                text = "";
                break;
        }

        return new ClaudeReply
        {
            Content = new List<JsonObject>(1) { new() { ["type"] = "text", ["text"] = text } },
            StopReason = "end_turn",
        };
    }

    /// <summary>
    /// What Claude would have written, built from what the prompt actually contains: the time the note
    /// is at, and whether this pass is the retake. The plan is as concrete as a real one has to be — a
    /// range, a region, a strength, a point in time — because the whole point is to put numbers in
    /// front of the person and let them change them.
    /// </summary>
    string Plan(ClaudeRequest request)
    {
        const string F = "0.00";
        // Takes the last content block of the first message as the prompt; this throws if the
        // message has no text block.
        var prompt = request.Messages[0]["content"]!.AsArray().Last()!["text"]!.GetValue<string>();
        // A missing or unparsable time falls back to 1 second. Invariant culture keeps "12.5"
        // readable where the decimal separator is a comma.
        var at = double.TryParse(Regex.Match(prompt, @"THE NOTE IS AT ([\d.]+)s").Groups[1].Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 1.0;
        // Two decimals, always with a dot, so the numbers drop straight into JSON; 3.14159 becomes
        // "3.14".
        string N(double v) => v.ToString(F, CultureInfo.InvariantCulture);
        var retake = prompt.Contains("FIX: Your last edit was applied");

        return Scenario switch
        {
            // A plan that is checkable: the rectangle and the time are right there.
            // The understanding must still be a real sentence.
            "box" => Json(
                understanding: $"At {N(at)}s you point at the centre of the screen; a box drawn around it.",
                summary: "Drew a box around the highlighted area",
                actions: $$"""{"type":"outline","start":{{N(Math.Max(0, at - 0.15))}},"end":{{N(at + 2.5)}},"rect":[0.3,0.3,0.4,0.3]}"""),

            "cut" => Json(
                understanding: $"The stretch after {N(at)}s is dead air; it is cut out.",
                summary: "Cut a second of dead air",
                actions: $$"""{"type":"cut","start":{{N(at)}},"end":{{N(at + 1)}}}"""),

            // Claude can't find the moment at all and asks, which the editor must never present as a
            // plan to apply.
            "question" => Json(
                understanding: "It is not clear which part should pop.",
                summary: "",
                actions: "",
                question: "Pop the opening, or the sign-off?"),

            // The second pass corrects the first, so the path a person closes the loop on — propose,
            // verify, refine, show it — is one file.
            _ => Json(
                understanding: $"At {N(at)}s you want a closer look at what happens on screen; a push-in framed on it.",
                summary: retake ? "Zoomed a little wider on the screen" : "Zoomed in 2× on the screen",
                actions:
                    $$"""{"type":"zoom","start":{{N(Math.Max(0, at - 0.2))}},"end":{{N(at + 2.5)}},"scale":{{(retake ? "1.7" : "2.2")}},"focus":[0.5,0.5]},{"type":"sound","at":{{N(Math.Max(0, at - 0.1))}},"id":"pop","volume":0.5}""")
        };
    }

    /// <summary>
    /// Values are pasted in without escaping, so a quote or backslash in any argument would break
    /// the JSON. An empty actions string gives an empty array, and a null question is written as
    /// JSON null rather than a quoted string.
    /// </summary>
    internal static string Json(string understanding, string summary, string actions, string? question = null) =>
        "```json\n{\"understanding\":\"" + understanding + "\",\"summary\":\"" + summary +
        "\",\"focus\":[0.35,0.3,0.3,0.2],\"actions\":[" + actions + "],\"question\":" +
        (question is null ? "null" : "\"" + question + "\"") + "}\n```";

    public async IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request,
        [EnumeratorCancellation] CancellationToken cancel = default)
    {
        // Yields one done item with the whole reply and no partial chunks, so streaming callers
        // see the same text that CompleteAsync returns.
        var done = await CompleteAsync(request, cancel);
        yield return new ClaudeDone(done);
    }
}
