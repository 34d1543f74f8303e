/*
 * Turns the studio's free-text status messages into a film phase, an optional fraction through
 * that phase, and an optional detail label. Order fixes the sequence of phases, and Rank reads a
 * phase's position from it; Title and DefaultSeconds give each phase its display label and a
 * fallback duration in seconds. Classify lowercases the message and tests phrases in a fixed
 * order, so the first match wins. It uses Numbers to pull out counts such as "3 of 12" and turn
 * them into fractions.
 */
namespace Alletra.Core;

/// <summary>One stage of making the film — the same one the Studio screen names.</summary>
public enum FilmPhase { Brand, Music, Product, Design, Story, Animate, Polish, Render, Mix }

/// <summary>Turns the Studio's plain headline into a phase. The headlines
/// already carry the detail ("understanding shot 3 of 12"), so classifying them
/// is what keeps the page and the studio from ever disagreeing about where we are.</summary>
public static class FilmPhases
{
    /// <summary>
    /// Phase comparisons elsewhere depend on this array order, not on the enum's numeric values.
    /// </summary>
    public static readonly FilmPhase[] Order = {
        FilmPhase.Brand, FilmPhase.Music, FilmPhase.Product, FilmPhase.Design,
        FilmPhase.Story, FilmPhase.Animate, FilmPhase.Polish, FilmPhase.Render, FilmPhase.Mix };

    /// <summary>
    /// Each declared phase appears once in Order, so its rank runs from 0 for Brand to 8 for Mix.
    /// </summary>
    public static int Rank(this FilmPhase p) => Array.IndexOf(Order, p);

    /// <summary>Said where the app says where we are — never a stage's working label.</summary>
    public static string Title(this FilmPhase p) => p switch
    {
        FilmPhase.Brand => "Reading your brand",
        FilmPhase.Music => "Finding the beat",
        FilmPhase.Product => "Rebuilding your product",
        FilmPhase.Design => "Designing the shots",
        FilmPhase.Story => "Planning the film",
        FilmPhase.Animate => "Animating",
        FilmPhase.Polish => "Reviewing the cut",
        FilmPhase.Render => "Rendering",
        _ => "Mixing sound",
    };

    /// <summary>Used until this product has been made once. Conservative on
    /// purpose: finishing early feels like a win, finishing late feels like
    /// being lied to. The planning agent's pace is its own, longer default.</summary>
    public static double DefaultSeconds(this FilmPhase p, bool filmAgent) => p switch
    {
        FilmPhase.Brand => 6,
        FilmPhase.Music => 8,
        FilmPhase.Product => 45,
        FilmPhase.Design => 1800,
        FilmPhase.Story => 70,
        FilmPhase.Animate => filmAgent ? 900 : 80,
        FilmPhase.Polish => 70,
        FilmPhase.Render => 120,
        _ => 12,
    };

    /// <summary>
    /// Returns null when no phrase matches. A null Within means the message gives no fraction for
    /// the phase.
    /// </summary>
    public static (FilmPhase Phase, double? Within, string? Detail)? Classify(string message)
    {
        var m = message.ToLowerInvariant();
        // Only a message that opens with "reading" counts here, so "reading" later in a sentence
        // does not force Brand.
        if (m.StartsWith("reading")) return (FilmPhase.Brand, null, null);
        if (m.Contains("private details")) return (FilmPhase.Brand, null, null);
        if (m.Contains("listening to the")) return (FilmPhase.Music, null, null);
        if (m.Contains("the voiceover")) return (FilmPhase.Music, null, "voiceover");
        if (m.Contains("rebuilding your product ui") || m.Contains("finding the ui in screenshot"))
        {
            var n = Numbers(message);
            // The fraction counts screens already finished: "screenshot 3 of 12" gives (3 - 1) /
            // 12 ≈ 0.17. Checking n[1] > 0 avoids dividing by zero.
            if (n.Count >= 2 && n[1] > 0) return (FilmPhase.Product, (n[0] - 1) / (double)n[1], $"{n[0]} of {n[1]}");
            return n.Count > 0 ? (FilmPhase.Product, null, $"screen {n[0]}") : (FilmPhase.Product, null, null);
        }
        if (m.Contains("mapping your product")) return (FilmPhase.Product, 0.9, null);
        if (m.Contains("designing shot") || m.Contains("refining shot") || m.Contains("looking at shot"))
        {
            var n = Numbers(message);
            if (n.Count >= 2 && n[1] > 0)
            {
                // Each kind of shot message covers its own band of the Design phase: designing
                // starts at 0.30 and spans 0.35, looking starts at 0.35 and spans 0.35, and
                // refining starts at 0.65 and spans 0.30. For example, "refining shot 4 of 10"
                // gives 0.65 + 0.3 × 3 / 10 = 0.74.
                var a = m.Contains("designing") ? 0.3 : m.Contains("looking") ? 0.35 : 0.65;
                var b = m.Contains("refining") ? 0.3 : 0.35;
                return (FilmPhase.Design, a + b * (n[0] - 1) / n[1], $"shot {n[0]} of {n[1]}");
            }
            return (FilmPhase.Design, null, null);
        }
        if (m.Contains("understanding your product")) return (FilmPhase.Design, 0.03, null);
        if (m.Contains("motion language")) return (FilmPhase.Design, 0.08, null);
        if (m.Contains("planning the shots")) return (FilmPhase.Design, 0.12, null);
        if (m.Contains("ui kit")) return (FilmPhase.Design, 0.18, null);
        if (m.Contains("refining the shots")) return (FilmPhase.Design, 0.7, null);
        if (m.Contains("reviewing the boards") || m.Contains("designing the shots")) return (FilmPhase.Design, 0.95, null);
        // This comes after the shot checks, so "looking at shot 2 of 5" has already been matched
        // with a fraction.
        if (m.StartsWith("looking at")) return (FilmPhase.Design, null, null);

        if (m.StartsWith("animating") || m.Contains("timing the shots") || m.Contains("checking the cut") || m.StartsWith("watching") || m.Contains("checking every cut"))
            return (FilmPhase.Animate, null, null);
        if (m.Contains("directing") || m.Contains("shot list") || m.Contains("writing the script") || m.Contains("claude directed"))
            return (FilmPhase.Story, null, null);
        // These phrases are checked only after the Story phrases, so a message that also says
        // "directing" is counted as Story.
        if (m.Contains("checking the animation") || m.Contains("fixing a problem") || m.Contains("choreographing")) return (FilmPhase.Animate, null, null);
        if (m.Contains("reviewing the cut") || m.Contains("polishing")) return (FilmPhase.Polish, null, null);
        // The first integer is read as a percent only when a '%' is present: "Rendering 62%" gives
        // 0.62 and the detail "62%".
        if (m.StartsWith("rendering")) { var n = Numbers(message); return n.Count > 0 && m.Contains('%') ? (FilmPhase.Render, n[0] / 100.0, $"{n[0]}%") : (FilmPhase.Render, null, null); }
        if (m.Contains("mixing sound")) return (FilmPhase.Mix, null, null);
        return null;
    }

    /// <summary>
    /// Collects each maximal run of ASCII digits as an int. A run too long for an int fails
    /// TryParse and is dropped.
    /// </summary>
    static List<int> Numbers(string message)
    {
        var list = new List<int>();
        var cur = "";
        foreach (var c in message)
            if (char.IsAsciiDigit(c)) cur += c;
            else { if (cur.Length > 0 && int.TryParse(cur, out var v)) list.Add(v); cur = ""; }
        // The loop only stores a run when it reaches a non-digit, so a number at the very end is
        // added here.
        if (cur.Length > 0 && int.TryParse(cur, out var last)) list.Add(last);
        return list;
    }
}
