/*
 * Sends one multimodal request to the model: each board as PNG bytes under "BOARD n", each real
 * screen and gold board loaded from disk, and finally the rubric task text. Parse turns the JSON
 * reply into integer scores, their mean, a pass flag, fixes and a verdict. A failed call is parsed
 * as an empty reply, so it gives no scores and never passes.
 */
using System.Text.Json.Nodes;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>Scores one shot's boards against the gold boards and real screens on the board rubric (DesignPromptTexts).</summary>
internal static class BoardCritic
{
    /// <summary>Scores, mean, ship gate (every item ≥ 2, mean ≥ 2.6), fixes and verdict; an unreadable reply or a failed call fails.</summary>
    public static async Task<(Dictionary<string, int>, double, bool, List<string>, string)> RunAsync(DesignShot shot,
        List<byte[]> boards, List<string> screens, List<(string Name, string Path)> golds, List<string> issues, CancellationToken cancel)
    {
        var content = new List<JsonObject>();
        // Board labels are 1-based: the first board is "BOARD 1".
        for (int i = 0; i < boards.Count; i++)
        {
            content.Add(ClaudeContent.Text($"BOARD {i + 1}"));
            content.Add(ClaudeContent.Image(boards[i], "image/png"));
        }
        // Screens and gold boards are file paths, loaded through FilmImages.BlockAsync at a size
        // of 1024. Screens are labelled by file name and gold boards by their given name.
        foreach (var s in screens) { content.Add(ClaudeContent.Text("REAL " + Path.GetFileName(s))); content.Add(await FilmImages.BlockAsync(s, 1024)); }
        foreach (var (name, path) in golds) { content.Add(ClaudeContent.Text("GOLD " + name)); content.Add(await FilmImages.BlockAsync(path, 1024)); }
        content.Add(ClaudeContent.Text(DesignPromptTexts.BoardCriticTask(shot.Claim ?? shot.Id, issues)));
        // Only these three failure types become an empty result; cancellation and any other
        // exception propagate to the caller.
        try { return Parse(await FilmServices.Claude.SendAsync(DesignPromptTexts.BoardCriticSystem, content, maxTokens: 4000, purpose: "designBoardCritic", cancel: cancel)); }
        catch (Exception e) when (e is ClaudeFailure or FallbackFailure or HttpRequestException) { return Parse(""); }
    }

    internal static (Dictionary<string, int>, double, bool, List<string>, string) Parse(string reply)
    {
        var scores = new Dictionary<string, int>();
        var fixes = new List<string>();
        string verdict = "";
        if (CopilotBrain.ReadObject(reply) is { } o)
        {
            foreach (var (k, v) in o["scores"] as JsonObject ?? [])
                if (v is JsonValue n && n.TryGetValue<double>(out var d)) scores[k] = (int)d;
            foreach (var f in o["fixes"] as JsonArray ?? [])
                if (f is JsonValue s && s.TryGetValue<string>(out var t)) fixes.Add(t);
            // A missing or non-string verdict becomes "".
            verdict = o["verdict"] is JsonValue vv && vv.TryGetValue<string>(out var vt) ? vt : "";
        }
        // The mean is taken over the truncated integers, and is 0 when there are no scores.
        double mean = scores.Count == 0 ? 0 : scores.Values.Average();
        // Pass needs at least one score, every score ≥ 2, and a mean ≥ 2.6. Scores 3, 2, 3 give a
        // mean of 2.67 and pass; scores 3, 3, 2, 2 give 2.5 and fail even though every item is ≥
        // 2.
        return (scores, mean, scores.Count > 0 && scores.Values.All(s => s >= 2) && mean >= 2.6, fixes, verdict);
    }
}
