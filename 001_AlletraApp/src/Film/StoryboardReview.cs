using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Film;

/// <summary>Reviews the desk's storyboard against the gold storyboards; each verdict is kept as storyboard-review-N.md.</summary>
internal static class StoryboardReview
{
    /// <summary>The verdict, or null when there is no plan or the review couldn't be had.</summary>
    public static async Task<StoryboardVerdict?> Review(string dir, int round, CancellationToken cancel)
    {
        string Read(string name) { try { return File.ReadAllText(Path.Combine(dir, name)); } catch (IOException) { return ""; } }
        var plan = Read("plan.json");
        if (plan.Length == 0) return null;
        // The gold storyboards sit with the gold boards in the motion runtime beside the desk.
        var goldDir = Path.Combine(dir, "..", "motion", "showcase", "gold");
        var gold = Directory.Exists(goldDir)
            ? string.Join("\n\n", Directory.EnumerateFiles(goldDir).Where(f => f.EndsWith(".md") || f.EndsWith(".json"))
                .OrderBy(f => f, StringComparer.Ordinal).Select(f => $"## {Path.GetFileNameWithoutExtension(f)}\n{File.ReadAllText(f)}"))
            : "";
        string reply;
        try
        {
            reply = await FilmServices.Claude.SendAsync(StoryboardVerdict.System,
                [ClaudeContent.Text(StoryboardVerdict.Ask(gold.Length == 0 ? "(none on this desk)" : gold, Read("brief.md"), Read("direction.md"), plan))],
                maxTokens: 4000, purpose: "storyboardReview", cancel: cancel);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) when (e is ClaudeFailure or FallbackFailure or HttpRequestException) { return null; }
        var verdict = StoryboardVerdict.Parse(reply);
        if (verdict != null)
            try { File.WriteAllText(Path.Combine(dir, $"storyboard-review-{round}.md"), verdict.Markdown(round)); } catch (IOException) { }
        return verdict;
    }
}
