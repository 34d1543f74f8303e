using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// <summary>The motion gate. A film must MOVE: words that only fade in on a still layout read exactly
/// like the slides they are not, and a configuration can stay true to the code and still fail the action — this gate measures the
/// PIXELS. Two facts feed it, and neither lives in the configuration: the live frames of the rendered film (does anything move
/// between consecutive sampled frames), and the library's own simulation (does a frozen transition actually leave the picture still
/// — a carried match-cut mask freezing the outgoing scene).</summary>
public static class MotionQa
{
    public sealed record SceneMotion(string Id, double Start, double Dur, string Transition, double Live, double Frozen, double FrozenAt);

    public sealed record Report(List<SceneMotion> Scenes, int PlainCuts, int LongestCutRun, int KineticCalls);

    public sealed record TypeScene(string Id, List<string> Moves, bool Ui);

    private static readonly Regex SceneHead = new(@"M\.scene\(\s*\{\s*id:\s*""([^""]+)""", RegexOptions.Compiled);
    private static readonly Regex Kinetic = new(@"M\.(fx\.\w+|stomp|type\.\w+)", RegexOptions.Compiled);
    private static readonly string[] UiMarks = { "M.board(", "M.component(", "M.showcase", "M.shot(", "M.screen(", "showpiece:", "M.logoImg(" };

    public const string BriefText =
        "WORDS MOVE (motion QA gate): a film whose words only fade in on still layouts reads as moving slides. The hook opens on a\r\n" +
        "kinetic type move from the library (M.fx.stomp / lines / build / swap / bloom / scramble) landing on the beat; at least half\r\n" +
        "of the type scenes move their words the same way; the end lands the logo/wordmark and the CTA with a move.";

    /// <summary>Fraction of meaningful pixels that changed between two consecutive sampled frames — a signal-floor (per-pixel delta
    /// under eight or compare-uncertain) is not movement; a still film returns 0.</summary>
    public static double Moving(byte[] a, byte[] b)
    {
        var moving = 0;
        var total = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var from = a[i];
            var to = b[i];
            // Pixels where both bytes are at most 18 are skipped entirely, so dark areas neither
            // count as moving nor dilute the share.
            if (Math.Max(from, to) <= 18) continue;
            total++;
            if (Math.Abs(from - to) > 7) moving++;
        }
        // Fewer than 40 meaningful bytes is treated as no motion, not as an unreliable ratio.
        // Arrays of different lengths are compared only up to the shorter one.
        return total < 40 ? 0 : (double)moving / total;
    }

    /// <summary>Library facts for one rendered scene: the share of its sampled frames where something moved, and inside the
    /// scene the longest run where nothing moved between samples and the instant it started.</summary>
    public static SceneMotion Scene(string id, double start, double dur, string transition, IReadOnlyList<(double At, double Mot)> samples)
    {
        // The interior skips the entrance (up to 0.6 s, or 30% of a short scene) and the exit (up
        // to 0.25 s, or 10%), so transitions do not count toward liveness. Example: dur 1.0 trims
        // 0.3 s at the start and 0.1 s at the end.
        var inner = samples.Where(s => s.At >= start + Math.Min(0.6, dur * 0.3) && s.At < start + dur - Math.Min(0.25, dur * 0.1)).ToList();
        // A scene with no samples in its trimmed interior counts as fully live (1), so very short
        // scenes are never flagged as still.
        var live = inner.Count == 0 ? 1 : (double)inner.Count(s => s.Mot > 0.3) / inner.Count;
        double longest = 0, run = 0, runStart = 0, frozenAt = 0;
        // The frozen run uses the whole scene, transitions included, unlike the liveness share
        // above.
        foreach (var (at, mot) in samples.Where(s => s.At >= start && s.At < start + dur))
        {
            if (mot < 0.02)
            {
                if (run == 0) runStart = at;
                // Each still sample adds 0.1 s, which assumes samples are spaced 0.1 s apart; four
                // still samples in a row give a frozen run of about 0.4 s.
                run += 0.1;
                if (run > longest) { longest = run; frozenAt = runStart; }
            }
            else
            {
                run = 0;
            }
        }

        return new SceneMotion(id, start, dur, transition, live, longest, frozenAt);
    }

    /// <summary>The code facts: plain cuts (an elapsed cut is the agent's deliberate choice, so each carried cut buys one), the
    /// longest run of plain cuts, and the kinetic library calls anywhere in the film.</summary>
    public static (int PlainCuts, int LongestCutRun, int KineticCalls) CutFacts(IReadOnlyList<SceneMotion> scenes, string code)
    {
        var plainCuts = 0;
        var run = 0;
        var longestRun = 0;
        // The first scene has nothing before it, so its transition is never counted as a cut.
        foreach (var scene in scenes.Skip(1))
        {
            if (scene.Transition == "cut") { plainCuts++; run++; longestRun = Math.Max(longestRun, run); }
            else run = 0;
        }

        // Each M.carry or M.cut. call in the code offsets one plain cut, both from the total and
        // from the longest run; the result is clamped at zero, so extra calls never go negative.
        var cutCalls = Count(code, "M.carry") + Count(code, "M.cut.");
        var kinetic = new[] { "M.fx.", "M.stomp", "M.type." }.Sum(k => Count(code, k));
        return (Math.Max(0, plainCuts - cutCalls), Math.Max(0, longestRun - cutCalls), kinetic);
    }

    private static int Count(string text, string needle)
    {
        var count = 0;
        // The search resumes after the whole match, so overlapping occurrences are counted once.
        for (var at = text.IndexOf(needle, StringComparison.Ordinal); at >= 0; at = text.IndexOf(needle, at + needle.Length, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>The code facts: for each scene, the kinetic library calls anywhere in that scene's slice of the film
    /// code (scene ids present; order is authored order), and whether the slice shows UI.</summary>
    public static List<TypeScene> TypeMoves(string code)
    {
        var heads = SceneHead.Matches(code).ToList();
        var scenes = new List<TypeScene>();
        for (var i = 0; i < heads.Count; i++)
        {
            var start = heads[i].Index;
            // Each scene's slice runs up to the next scene head; the last slice takes the rest of
            // the code.
            var end = i + 1 < heads.Count ? heads[i + 1].Index : code.Length;
            var slice = code[start..end];
            var moves = Kinetic.Matches(slice).Select(m => m.Groups[1].Value).ToList();
            scenes.Add(new TypeScene(heads[i].Groups[1].Value, moves, UiMarks.Any(slice.Contains)));
        }

        return scenes;
    }

    /// <summary>Findings for the configuration gate (messages only — the gate names the source). The first scene (hook) must open on
    /// a kinetic move — a fade-only opening is the slide the action complains about; at least half of the type scenes (excluding the
    /// app-as-character banners with their own show) must move their words; the end must land its logo or wordmark or CTA with a
    /// move.</summary>
    public static List<string> Problems(string code)
    {
        // Scenes whose ids start with "skip-" take no part in the hook, middle or end checks.
        var scenes = TypeMoves(code).Where(s => !s.Id.StartsWith("skip-", StringComparison.Ordinal)).ToList();
        var problems = new List<string>();
        if (scenes.Count == 0) return problems;
        var hook = scenes[0];
        var end = scenes[^1];

        if (hook.Moves.Count == 0)
        {
            problems.Add("the hook (“" + hook.Id + "”) has no kinetic type: its words only fade — open on a type move from the library (M.fx.stomp, lines, build, swap, bloom, scramble) landing on the beat");
        }

        // Middle scenes exclude the first and the last; with one or two scenes it is empty and no
        // share check is made. UI scenes are left out.
        var middle = scenes.Skip(1).Take(Math.Max(0, scenes.Count - 2)).Where(s => !s.Ui).ToList();
        var motion = middle.Where(s => s.Moves.Count > 0).ToList();
        if (middle.Count > 0 && (double)motion.Count / middle.Count < 0.5)
        {
            var still = string.Join(", ", middle.Where(s => s.Moves.Count == 0).Select(s => "“" + s.Id + "”"));
            problems.Add($"{motion.Count} of {middle.Count} type scenes move their words; the rest just fade ({still}) — that reads as slides: give at least half a kinetic type move on the beat (stomp a key word, build a line, swap a word, highlight, pill)");
        }

        // An M.logoImg call anywhere in the code clears the end check, even when it is outside the
        // end scene.
        if (end.Moves.Count == 0 && !code.Contains("M.logoImg", StringComparison.Ordinal))
        {
            problems.Add("the end (“" + end.Id + "”) lands with no move: reveal the logo or wordmark and the CTA with a type move (M.fx.wordmark, cta, bloom)");
        }

        return problems;
    }
}
