/*
 * Builds the prompt text for an executive-creative-director review of a storyboard and turns the
 * reviewer's reply into a verdict. Ask assembles the request from the gold examples, brief,
 * direction and plan. The model's reply goes to Parse, which yields a StoryboardVerdict or null.
 * Markdown renders a verdict under a numbered review heading.
 */
namespace Alletra.Core.Film;

using System.Text.Json;

/// <summary>The senior-creative-director review of the storyboard — the gate before any board is designed.</summary>
public sealed record StoryboardVerdict(bool Approved, Dictionary<string, int> Scores, List<string> Notes)
{
    public const int MaxRounds = 2;

    /// <summary>
    /// Demands JSON-only replies, though Parse still tolerates text around the object.
    /// </summary>
    public const string System =
        "You are the executive creative director of the world's best motion studio. You are exacting, specific and honest. JSON only.";

    /// <summary>
    /// Storyboard-first instructions: write the planning files, reply PLANNED and stop, with design
    /// waiting for sign-off.
    /// </summary>
    public const string BriefText =
        """
        STORYBOARD FIRST: write understanding.md, direction.md/json and plan.json, then reply PLANNED and stop — an executive
        creative director reviews the storyboard against the studio's gold films before any board is designed. Design boards only
        after the storyboard is signed off. The bar: a story with a turn and a payoff (not a feature list), every claim followed by
        the product DOING it, rhythm on the music (type beats 2–3 beats, proofs 4–9), words that move, one unmistakable wow on the
        drop, concept visuals for abstract lines, camera and carried objects linking shots. Brand restraint shapes the look, never
        lowers the energy.
        """;

    public static StoryboardVerdict? Parse(string reply)
    {
        // Takes everything from the first '{' to the last '}', so prose or code fences around the
        // JSON are ignored.
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start)
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(reply[start..(end + 1)]);
            var root = doc.RootElement;
            var scores = new Dictionary<string, int>();
            if (root.TryGetProperty("scores", out var s) && s.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in s.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetDouble(out var v))
                    {
                        // Scores are truncated toward zero: 8.9 becomes 8 and 7.9 becomes 7, so a
                        // fractional 7.9 fails the bar of 8.
                        scores[p.Name] = (int)v;
                    }
                }
            }

            var notes = new List<string>();
            if (root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in n.EnumerateArray())
                {
                    // Non-string and empty notes are dropped.
                    if (e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } t)
                    {
                        notes.Add(t);
                    }
                }
            }

            // The reply's own "approved" is not enough: it must be literal true, there must be at
            // least one score, and every score must be 8 or more. Example: approved true with
            // story 9 and wow 7 gives false.
            var approved = root.TryGetProperty("approved", out var a)
                           && a.ValueKind == JsonValueKind.True
                           && scores.Count > 0
                           && scores.Values.All(v => v >= 8);
            return new StoryboardVerdict(approved, scores, notes);
        }
        catch (JsonException)
        {
            // Only JSON errors are caught; an unparseable reply yields null so the caller can
            // treat it as no verdict.
            return null;
        }
    }

    /// <summary>
    /// Scores are listed in ordinal key order, for example {wow 9, story 8} becomes "story 8 · wow
    /// 9", followed by the notes numbered from 1.
    /// </summary>
    public string Markdown(int round) =>
        $"# Storyboard review {round}\n\n" +
        $"approved: {(Approved ? "true" : "false")} · {string.Join(" · ", Scores.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => $"{s.Key} {s.Value}"))}\n\n" +
        string.Join("\n", Notes.Select((n, i) => $"{i + 1}. {n}")) + "\n";

    /// <summary>
    /// The $$ raw string makes single braces literal, so the JSON reply template needs no escaping
    /// while {{…}} still interpolates the four inputs.
    /// </summary>
    public static string Ask(string gold, string brief, string direction, string plan) =>
        $$"""
        THE STUDIO'S GOLD STORYBOARDS (the bar — their structure, not their look):
        {{gold}}

        THE BRIEF:
        {{brief}}

        THE DIRECTION (this film's motion language):
        {{direction}}

        THE STORYBOARD UNDER REVIEW (plan.json):
        {{plan}}

        Review this storyboard as the executive creative director who signed off the gold films. Picture the finished film shot by
        shot, on the music. Would a senior motion designer, a senior UI designer and a senior editor put their names on it? Would
        the audience say "wow"? Or would it play as a tasteful moving slideshow (the counter-example)?

        Score 1–10: story (hook, turn, payoff), proof (the product shown DOING each claim), rhythm (pacing on the music, contrast),
        energy (kinetic type, camera, nothing static), wow (one unmistakable set-piece on the drop), clarity (one idea per shot, readable).
        Approve only if EVERY score is 8 or more. If not, give the 3–7 changes that would make it gold — concrete and shot-specific
        ("shot 3 is a quiet code card: make it the turn — stomp 'Spam folder.' then cut to …"), most important first. Never ask for a
        generic effect; ask for the idea.

        Reply with JSON only: {"approved": true|false, "scores": {"story": n, "proof": n, "rhythm": n, "energy": n, "wow": n, "clarity": n},
        "notes": ["…"]}
        """;
}
