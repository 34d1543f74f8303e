/*
 * Produces canned model replies for the design and critique prompts, chosen by a scenario string
 * fixed at construction. Design tracks attempts per design id, so a first-round failure repeats
 * for each new id, while Critic keys off one global call count. Both methods return fenced text (a
 * json block, plus html and css blocks for designs), so callers parse them as they would real
 * replies.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Alletra.Core;

namespace Alletra.App.Film.Testing;

// A stand-in for the model in the harness: the two bespoke prompts, answered
// the way the scriptable stand-in answers everything else. "good" draws the
// generator's example (the generator verifies it like any model), "weak"
// scores 1 everywhere once then good, "broken" returns a recipe the generator
// rejects once then the example, "junk" no JSON once then the example,
// "never" scores 1 forever.
internal sealed class FilmFakeBespoke
{
    private readonly Dictionary<string, int> rounds;
    /// <summary>
    /// Compared by exact string; any value other than the five named ones takes the good path in
    /// both methods.
    /// </summary>
    private string scenario;

    /// <summary>
    /// Incremented on every call, including failing rounds, so callers can count how many attempts
    /// a scenario took.
    /// </summary>
    public int Designs, Critiques;

    // Valid by construction: every role node exists, `value` is driven, the
    // kit's concepts only (the generator re-verifies all of it anyway).
    private const string Html = """
        <div class="sc-col" style="height:100%;gap:0" data-node="root">
          <div class="sc-row sc-between" style="padding:0 32px;height:76px;border-bottom:1px solid var(--sc-border)" data-node="top">
            <span class="sc-t-lg sc-w6" data-node="title">Bracket — rev C</span>
            <div class="sc-row" style="gap:12px"><span class="sc-chip sc-t-sm" data-node="tool-sketch">Sketch</span><span class="sc-chip sc-t-sm" data-node="tool-extrude">Extrude</span></div>
          </div>
          <div class="sc-row" style="flex:1;gap:0">
            <div class="sc-col" style="width:300px;padding:28px;gap:16px;border-right:1px solid var(--sc-border)" data-node="tree">
              <span class="sc-t-md sc-w5" data-node="tree-1">Sketch 1</span><span class="sc-t-md sc-w5" data-node="tree-2">Extrude 1</span><span class="sc-t-md sc-w5" data-node="tree-3">Fillet 2</span>
            </div>
            <div class="sc-col" style="flex:1;padding:36px;gap:24px;align-items:center;justify-content:center" data-node="view">
              <div style="width:360px;height:220px;border-radius:var(--sc-r-md);background:var(--sc-surface-2);border:1px solid var(--sc-border-2)" data-node="part"></div>
              <span class="sc-t-xl sc-w6" data-node="depth">24 mm</span>
            </div>
            <div class="sc-col" style="width:340px;padding:28px;gap:18px;border-left:1px solid var(--sc-border)" data-node="inspect">
              <span class="sc-t-md sc-w5" data-node="label">Depth</span><span class="sc-chip sc-t-lg sc-w6" data-node="value">24</span>
            </div>
          </div>
        </div>
        """;

    /// <summary>
    /// Every step names a node present in Html; the count runs from 24 to 30, starting from the 24
    /// shown in the depth node.
    /// </summary>
    private const string GoodSlots =
        """
        {"all":[{"do":"press","node":"value","at":0.3},{"do":"count","node":"depth","at":0.6,"from":24,"to":30,"dur":0.8},{"do":"hl","node":"part","at":1.2,"dur":1.0}]}
        """;

    /// <summary>
    /// Uses an action and a node, ghost, that Html does not contain.
    /// </summary>
    private const string BrokenSlots =
        """
        {"all":[{"do":"nonsense-step","node":"ghost","at":0.3}]}
        """;

    public FilmFakeBespoke(string scenario)
    {
        rounds = [];
        this.scenario = scenario;
    }

    /// <summary>
    /// Braces are doubled inside the interpolated strings so the JSON keeps literal braces; the
    /// size and node list are fixed, and only focal and slots vary.
    /// </summary>
    private static string Reply(string html, string slots, string focal = "value") =>
        $"```json\n{{\"width\":1500,\"height\":860,\"material\":\"window\"," +
        $"\"focal\":\"{focal}\",\"nodes\":[\"root\",\"top\",\"tree\",\"part\",\"depth\",\"value\"]," +
        $"\"slots\":{slots}}}\n```\n```html\n{html}\n```\n```css\n.hero{{color:var(--sc-text)}}\n```";

    public string Design(string all)
    {
        Designs++;
        // Matches an id written with escaped quotes, as in JSON-encoded text, so id \"hero-2\"
        // gives hero-2; prompts without one all share the key design.
        var id = Regex.Match(all, @"id \\""([a-z0-9-]+)\\""") is { Success: true } m ? m.Groups[1].Value : "design";
        // A new id reads 0 and stores 1, so the first call for hero-2 is round 1 and its retry is
        // round 2.
        var round = rounds[id] = rounds.GetValueOrDefault(id) + 1;
        if (scenario == "junk" && round == 1) return "I made you something lovely but forgot the blocks.";
        if (scenario == "broken" && round == 1) return Reply(Html, BrokenSlots, "ghost");
        return Reply(Html, GoodSlots);
    }

    public string Critic(string all)
    {
        Critiques++;
        // Critiques was already incremented, so only the first critique of the whole run, across
        // all designs, is weak.
        var weak = scenario == "weak" && Critiques == 1;
        if (scenario == "never")
            return Scores(1, ["Make the part bigger.", "Cut the tree to 3 rows."], "Not yet.");
        if (weak)
            return Scores(1,
                ["The focal value chip is lost: make it the only accent element.",
                 "Raise the title to 34 px."],
                "Weak focal.");
        return Scores(3, [], "Reads as the kit's own.");
    }

    private static string Scores(int v, string[] fixes, string verdict)
    {
        // All ten criteria get the same score v.
        var crits = new[] { "one_idea", "focal", "brand", "believable", "reduction",
            "craft", "legible", "distinct", "animatable", "consistency" };
        var obj = new JsonObject
        {
            ["scores"] = new JsonObject(crits.Select(k => KeyValuePair.Create<string, JsonNode?>(k, v))),
            ["fixes"] = new JsonArray(fixes.Select(f => (JsonNode?)f).ToArray()),
            ["verdict"] = verdict,
        };
        // Wrapped in the same json fence as design replies.
        return "```json\n" + obj.ToJsonString() + "\n```";
    }
}
