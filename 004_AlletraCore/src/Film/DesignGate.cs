using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// <summary>
/// The studio's finish rules, kept by the studio rather than the agent: <c>render.sh</c> appends one JSON line to
/// <c>renders/log.jsonl</c> for every render (the states that build wrote, whether the Read tool has that file open
/// yet, and the automatic check results), and the design phase continues while any PLANNED shot has not been rendered
/// three times, the last examined, with (almost) nothing failing. The three renders are one draft plus two fix rounds —
/// the studio's rule — so a board cannot be finished on a single look.
/// </summary>
public static class DesignGate
{
    /// <summary>Hard cap on fix rounds per board, whatever the check says.</summary>
    public const int MaxRounds = 6;

    /// <summary>Times a board must be rendered and examined before the studio will accept it (<c>ALLETRA_BOARD_ROUNDS</c>, default 3): the draft plus two fix rounds.</summary>
    public static int MinRounds => int.TryParse(Environment.GetEnvironmentVariable("ALLETRA_BOARD_ROUNDS"), out var r) ? r : 3;

    /// <summary>Fraction of the budgeted time the designer must spend actually designing (<c>ALLETRA_DESIGN_MIN_SHARE</c>, default 0.5).</summary>
    public static double MinBudgetShare =>
        double.TryParse(Environment.GetEnvironmentVariable("ALLETRA_DESIGN_MIN_SHARE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0.5;

    /// <summary>The per-phase tool budget (<c>ALLETRA_DESIGN_TURNS</c>), else grown with the number of boards: 50 + 30/board, capped at 240.</summary>
    public static int MaxTurns(int shots) =>
        int.TryParse(Environment.GetEnvironmentVariable("ALLETRA_DESIGN_TURNS"), out var t) ? t : shots > 0 ? Math.Min(240, 50 + 30 * shots) : 240;

    /// <summary>The phase minute budget (<c>ALLETRA_DESIGN_MINUTES</c>), else 12 + 6/board capped at 55, plus time for the storyboard review.</summary>
    public static double Minutes(int shots, bool storyboardReview) =>
        (double.TryParse(Environment.GetEnvironmentVariable("ALLETRA_DESIGN_MINUTES"), NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
            ? m : shots > 0 ? Math.Min(55, 12 + 6 * shots) : 55) + (storyboardReview ? 6 : 0);

    /// <summary>One line of <c>renders/log.jsonl</c>: written by render.sh, updated in place by the runtime.</summary>
    public sealed class RenderEvent
    {
        [JsonPropertyName("time")]    public double Time { get; set; }
        [JsonPropertyName("id")]      public string Id { get; set; } = "";
        [JsonPropertyName("hash")]    public string Hash { get; set; } = "";
        [JsonPropertyName("errors")]  public List<string> Errors { get; set; } = [];
        /// <summary>Set true once the Read file tool opened one of this render's state PNGs.</summary>
        [JsonPropertyName("viewed")]  public bool? Viewed { get; set; }
    }

    /// <summary>The log's lines parsed, oldest first; lines that don't parse are skipped.</summary>
    public static List<RenderEvent> ParseLog(string text)
    {
        var all = new List<RenderEvent>();
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Deserialize returns null for a line that is literally "null"; the pattern drops that
            // along with bad lines.
            try { if (JsonSerializer.Deserialize<RenderEvent>(raw) is { } e) all.Add(e); }
            catch (JsonException) { }
        }
        return all;
    }

    /// <summary>
    /// Null Viewed is left out, so a render that was never marked keeps its line without a "viewed"
    /// key.
    /// </summary>
    public static string LogLine(RenderEvent e) => JsonSerializer.Serialize(e, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });

    /// <summary>Rounds of a board: one per distinct render that was looked at (marked viewed, or viewed before the next render). Returns the count and the latest render.</summary>
    public static (int Rounds, RenderEvent? Last) Rounds(string id, IReadOnlyList<RenderEvent> log, IReadOnlyList<double> views)
    {
        // Ties in Time keep log order because OrderBy is a stable sort.
        var events = log.Where(e => e.Id == id).OrderBy(e => e.Time).ToList();
        var seen = new HashSet<string>();
        for (var k = 0; k < events.Count; k++)
        {
            // A view counts for the render before the next one, so the last render's window never
            // closes.
            var next = k + 1 < events.Count ? events[k + 1].Time : double.PositiveInfinity;
            // The half-second slack lets a view stamped just before the render's logged time still
            // count. Rounds are keyed by hash, so re-rendering unchanged output adds no round: two
            // viewed renders with the same hash give 1, not 2.
            if (events[k].Viewed == true || views.Any(v => v >= events[k].Time - 0.5 && v < next)) seen.Add(events[k].Hash);
        }
        return (seen.Count, events.LastOrDefault());
    }

    /// <summary>
    /// Truncates toward zero, so 4.9 minutes shows as "4" and a negative remainder such as -0.5
    /// shows as "0".
    /// </summary>
    private static string Inv(double v) => ((int)v).ToString(CultureInfo.InvariantCulture);

    /// <summary>The pending-work note to feed back into the session while the design phase has time left, or null when the boards are done.</summary>
    public static string? Pending(string dir, Desk desk, DateTime start, double seconds, int turns, int maxTurns)
    {
        var elapsed = (DateTime.UtcNow - start).TotalSeconds;
        // Stops nudging once fewer than 240 seconds remain, fewer than 12 tool calls remain, or 8
        // follow-ups have been sent, so the session can wrap up; null here means "finished" even
        // with boards still open.
        if (seconds - elapsed <= 240 || turns >= maxTurns - 12 || desk.FollowUps >= 8) return null;
        DesignPlan? plan = null;
        try { plan = DesignPassRules.ParsePlan(File.ReadAllText(Path.Combine(dir, "plan.json"))); }
        catch (IOException) { }
        // An empty shot list counts as a missing plan, because the per-board loop below would
        // otherwise find no issues and let the phase end.
        if (plan is null || plan.Shots.Count == 0) return "plan.json is missing or unreadable — write it (the schema is in your instructions), then design every board.";
        var log = new List<RenderEvent>();
        // A missing log leaves an empty list, so every designed board reads as 0 rounds rather
        // than failing the whole note.
        try { log = ParseLog(File.ReadAllText(Path.Combine(dir, "renders", "log.jsonl"))); } catch (IOException) { }
        var issues = new List<string>();
        var need = MinRounds;
        // Boards kept from an earlier resume are skipped, so only the respecified boards are held
        // to the round rule.
        foreach (var s in plan.Shots.Where(s => !desk.Keep.Contains(s.Id)))
        {
            if (!File.Exists(Path.Combine(dir, "shot-" + s.Id + ".js")))
            {
                issues.Add($"- {s.Id}: not designed yet — write shot-{s.Id}.js, render it, Read every state.");
                continue;
            }
            // Boards with no recorded view times pass an empty list, so only the log's own viewed
            // flag can count a round for them.
            var (rounds, last) = Rounds(s.Id, log, desk.Views.GetValueOrDefault(s.Id) ?? []);
            var errors = last?.Errors ?? [];
            // Below the minimum rounds, a board is open whether it passes or not; at or above it,
            // it stays open only while its last render fails and it has fewer than MaxRounds
            // rounds. With the defaults, a failing board is released after its 6th looked-at
            // version.
            if (rounds < need) issues.Add($"- {s.Id}: {rounds} looked-at version{(rounds == 1 ? "" : "s")} (needs {need}: the draft + 2 render → look → fix rounds). "
                + (errors.Count == 0 ? "Look hard at it against the gold boards and the real screen, and improve it."
                    : "Its last render fails: " + string.Join(" · ", errors.Take(4))));
            else if (errors.Count > 0 && rounds < MaxRounds) issues.Add("- " + s.Id + ": its last render still fails the checks: " + string.Join(" · ", errors.Take(4)));
        }
        // A film's own visual ideas must reach the screen: the script's problem/time/scale/speed/comparison
        // lines are exactly where a real UI falls flat — the plan should carry a concept visual (plan.json "kind": "concept")
        // with boards the agent art-directed from scratch.
        if (!plan.Shots.Any(s => (s.Kind ?? "") == "concept"))
        {
            string beat = "";
            try { beat = File.ReadAllText(Path.Combine(dir, "brief.md")); } catch (IOException) { }
            // Reads only the text after the last "SCRIPT:" up to the next "# " heading; with no
            // "SCRIPT:" marker the whole brief is scanned. A missing brief gives no candidates, so
            // no concept note.
            var candidates = (beat.Split("SCRIPT:", StringSplitOptions.None).Last()).Split("\n# ", StringSplitOptions.None)[0]
                .Split('\n', StringSplitOptions.None).Select(l => l.Trim()).Where(l => l.Length > 0 && ConceptWords.IsMatch(l)).ToList();
            if (candidates.Count > 0) issues.Add("- No concept visual in plan.json, but the script has lines a picture outside the UI would land harder (problem, time, scale, speed, comparison): "
                + string.Join(", ", candidates.Take(4).Select(c => "“" + (c.Length > 80 ? c[..80] : c) + "”"))
                + ". Add 1–2 \"kind\": \"concept\" shots — a designed, non-UI visual in the brand's style that performs the idea (e.g. a week filling with blocks for 'takes days'), with states the film can animate — and design their boards.");
        }
        // The finish rules above only cover render quality. Plenty of time left with every board
        // passing? Go and look at the gold boards in inputs/gold/, and name what you matched and how.
        if (issues.Count == 0 && desk.Keep.Count == 0 && elapsed < seconds * MinBudgetShare)
        {
            string review = ""; try { review = File.ReadAllText(Path.Combine(dir, "gold-review.md")); } catch (IOException) { }
            var thin = plan.Shots.Select(s => s.Id).Where(id =>
            {
                var at = review.IndexOf("## " + id, StringComparison.Ordinal);
                if (at < 0) return true;
                // A section runs from after "## id" up to the next '#', so a '#' inside the text
                // ends it early. IndexOf also matches a longer id with the same prefix, e.g. "##
                // s1" inside "## s10".
                var body = new string(review[(at + 3 + id.Length)..].TakeWhile(c => c != '#').ToArray());
                // Sections shorter than 120 characters after trimming count as thin, the same as a
                // missing section.
                return body.Trim().Length < 120;
            }).ToList();
            // Fewer than 3 gold boards opened also keeps the note open, even with every section
            // written.
            if (thin.Count > 0 || desk.GoldViews.Count < 3)
                issues.Add("- There is time left (" + Inv((seconds * MinBudgetShare - elapsed) / 60) + " min before you may stop early). Either keep raising the boards toward the gold (bigger, more legible proof; stronger focal light; the product's own stage), or, if they truly match it, Read the gold boards in inputs/gold/ side by side with yours and write gold-review.md: one \"## <shot id>\" section per board (≥ 2 sentences: what matches the gold — scale, legibility, focal, light, composition — and what you changed to get there)."
                    + (thin.Count == 0 ? "" : " Missing or too short: " + string.Join(", ", thin) + ".")
                );
        }
        if (issues.Count == 0) return null;
        // Counted only when a note is actually returned, which feeds the cap of 8 in the first
        // check.
        desk.FollowUps++;
        var left = Inv((seconds - elapsed) / 60);
        var budget = maxTurns - turns;
        return $"NOT FINISHED — the studio's gate is enforced in code: every board needs at least {need} rendered-and-looked-at versions (draft + 2 fix rounds), and boards that fail the automatic checks keep going while time remains. Still open:\n"
            + string.Join("\n", issues)
            + $"\nFor each: fix the file (Edit), ./render.sh <id>, then Read EVERY state PNG it wrote — a render you didn't look at doesn't count, and re-rendering without a change doesn't count. You have about {left} minutes and {budget} tool calls left. Reply DONE when these are done.";
    }

    /// <summary>Words that mark a script line as a candidate for a concept visual.</summary>
    private static readonly Regex ConceptWords = new(
        "\\b(never|always|every|hours?|days?|weeks?|months?|minutes?|seconds?|slow|faster|fast|manual|chaos|messy|backlog|waiting|too many|instead|no more|anymore|\\d+\\s?(%|x)|before|after|one|many|all)\\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The board desk's memory across sessions: follow-up and storyboard counts, per-shot view times, and the gold boards already looked at.</summary>
    public sealed class Desk
    {
        public int Total, FollowUps, StoryboardRounds;
        public bool StoryboardDone;
        public List<string> Shots = [];
        public Dictionary<string, List<double>> Views = [];
        public string LastPending = "";
        public HashSet<string> GoldViews = [];
        /// <summary>Boards finished in an earlier resume (a respec): their files and renders stay, and the design work runs only over the others.</summary>
        public HashSet<string> Keep = [];
    }

    /// <summary>Turns an executive director's verdict into the message the design session reads next.</summary>
    public static string StoryboardFollowUp(StoryboardVerdict v, int round)
    {
        var scores = string.Join(", ", v.Scores.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => $"{s.Key} {s.Value}/10"));
        var notes = string.Join("\n", v.Notes.Select((n, i) => $"{i + 1}. {n}"));
        if (v.Approved)
            return "STORYBOARD SIGNED OFF by the executive creative director (" + scores + ")."
                + (notes.Length == 0 ? "" : " Fold in these polish notes:\n" + notes + "\n")
                + "\nNow design every board in plan.json (the process in your instructions), then reply DONE.";
        // The review is capped at 2 rounds. From round 2 the session is told to design straight
        // away instead of re-planning again.
        return $"STORYBOARD REVIEW {round} of {2} — NOT signed off ({scores}). The executive creative director compared it with the studio's gold films (motion/showcase/gold/storyboards.md) and asks for these changes, most important first:\n{notes}\n"
            + (round >= 2
                ? "Apply them to plan.json (and direction.md/json if the language must change), then go straight on and design every board; reply DONE when finished."
                : "Re-plan: apply them to plan.json (and direction.md/json if the language must change). Don't design boards yet — reply PLANNED.");
    }
}
