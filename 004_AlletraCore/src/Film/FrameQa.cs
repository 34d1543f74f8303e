using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core.Film;

/// <summary>
/// The self-critique the co-studio hands back: the contact sheet as DOM truth, computed by the browser —
/// findings (overlaps, crops, half-states, pops…), the per-scene composition audit and the worst-frames eval.
/// Host-neutral: this parses the JSON and turns it into the prose the model reads after a render.
/// </summary>
public sealed class FrameQaReport
{
    [JsonPropertyName("samples")]
    public int Samples { get; set; }

    [JsonPropertyName("probes")]
    public int Probes { get; set; }

    /// <summary>[t, level, …] per sampled frame — read per scene for empty stretches.</summary>
    [JsonPropertyName("pixels")]
    public List<double[]> Pixels { get; set; }

    [JsonPropertyName("findings")]
    public List<FrameQaFinding> Findings { get; set; } = [];

    [JsonPropertyName("scenes")]
    public List<FrameQaScene> Scenes { get; set; } = [];

    [JsonPropertyName("worst")]
    public List<FrameQaWorst> Worst { get; set; } = [];
}

/// <summary>One finding: overlaps, crops, pops, half-states, off-canvas, outside the safe zone, imbalance.</summary>
public sealed class FrameQaFinding
{
    [JsonPropertyName("n")]
    public int N { get; set; }

    [JsonPropertyName("weight")]
    public double Weight { get; set; }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("what")]
    public string What { get; set; } = "";

    [JsonPropertyName("msg")]
    public string Msg { get; set; } = "";

    /// <summary>[from, to] seconds.</summary>
    [JsonPropertyName("ranges")]
    public List<double[]> Ranges { get; set; } = [];
}

/// <summary>One scene's composition audit: empty stretches, small subjects, long holds.</summary>
public sealed class FrameQaScene
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("start")]
    public double Start { get; set; }

    [JsonPropertyName("dur")]
    public double Dur { get; set; }

    /// <summary>widest visual presence the scene reaches, as a share of the frame width</summary>
    [JsonPropertyName("maxSubject")]
    public double MaxSubject { get; set; }

    [JsonPropertyName("meanSubject")]
    public double MeanSubject { get; set; }

    [JsonPropertyName("typeOnly")]
    public double TypeOnly { get; set; }

    [JsonPropertyName("readable")]
    public double Readable { get; set; }

    [JsonPropertyName("small")]
    public double Small { get; set; }

    [JsonPropertyName("smallAt")]
    public double SmallAt { get; set; }

    [JsonPropertyName("empty")]
    public double Empty { get; set; }

    [JsonPropertyName("emptyAt")]
    public double EmptyAt { get; set; }

    [JsonPropertyName("hold")]
    public double Hold { get; set; }

    [JsonPropertyName("holdAt")]
    public double HoldAt { get; set; }

    [JsonPropertyName("showpiece")]
    public bool Showpiece { get; set; }

    [JsonPropertyName("last")]
    public bool? Last { get; set; }
}

/// <summary>One scored moment with the boxes that caused it.</summary>
public sealed class FrameQaWorst
{
    [JsonPropertyName("t")]
    public double T { get; set; }

    [JsonPropertyName("score")]
    public double Score { get; set; }

    [JsonPropertyName("motion")]
    public int Motion { get; set; }

    [JsonPropertyName("boxes")]
    public List<List<JsonElement>> Boxes { get; set; } = [];

    /// <summary>
    /// A missing, non-numeric or out-of-range box value reads as 0, and a non-string as "", so a
    /// malformed box never throws.
    /// </summary>
    public static double Num(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) ? d : 0;

    public static string Str(JsonElement e) => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
}

/// <summary>Parses the browser's JSON answer and phrases it for the model.</summary>
public static class FrameQa
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Malformed JSON gives null, and so does the literal JSON `null`; callers must check for null
    /// either way.
    /// </summary>
    public static FrameQaReport Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<FrameQaReport>(json, Json);
        }
        catch (JsonException)
        {
            return null; // the qa must never be the thing that breaks a render
        }
    }

    private static readonly Dictionary<string, string> Fixes = new()
    {
        ["collide"] = "re-time or re-place them so every element keeps ≥ 24 px of air at EVERY frame, mid-move included (an intended overlay: data-overlay)",
        ["crop"] = "keep it inside the frame through the whole move (a deliberate full bleed: data-bleed, and make it read as one)",
        ["pop"] = "ease it (≥ 3 frames of fade/scale/travel) or cut it on a beat",
        ["stop"] = "ease the end of the move (out-expo / out-cubic, or a small overshoot and settle) — linear moves don't stop dead",
        ["half"] = "fix the half-state: the box, the transform stack, the overflow, or the blur only while moving",
        ["balance"] = "re-compose: centre the weight or balance it with the claim / UI on the other side",
    };

    /// <summary>How far to the next sample: one frame at 30 fps while things move fast (over 250 px/s), a tenth of a second otherwise.</summary>
    public static double NextSample(double t, double motionPxPerSecond) => t + (motionPxPerSecond > 250 ? 1.0 / 30 : 0.1);

    private static string F(double v, string f = "0.00") => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the first three ranges are listed. A range shorter than 0.04 prints as one instant:
    /// [1.2, 1.5] gives "1.20–1.50s", while [1.2, 1.22] gives "1.20s".
    /// </summary>
    private static string Span(List<double[]> ranges) => string.Join(", ", ranges.Take(3).Select(r =>
        r.Length >= 2 && r[1] - r[0] > 0.04 ? F(r[0]) + "–" + F(r[1]) + "s" : F(r.Length > 0 ? r[0] : 0) + "s"));

    /// <summary>The notes to act on: overlaps / crops / pops / stops / half-states, then the widest imbalances.</summary>
    public static List<string> Problems(FrameQaReport rep)
    {
        var notes = new List<string>();
        // At most ten non-balance findings, in report order, so the most pressing ones should come
        // first in the JSON.
        foreach (var f in rep.Findings.Where(f => f.Kind != "balance").Take(10))
        {
            var thing = f.What.Length == 0
                ? f.Kind == "stop" ? "the frame" : "an element"
                : f.What;
            // An unknown kind still produces a note, with the generic "fix it" as its remedy.
            notes.Add($"{thing} {f.Msg} at {Span(f.Ranges)} — {(Fixes.TryGetValue(f.Kind, out var fx) ? fx : "fix it")}");
        }

        // balance findings stretch from gentle drift to missing-the-frame: only the latter is worth acting on
        foreach (var f in rep.Findings.Where(f => f.Kind == "balance"))
        {
            // The widest extent among a finding's ranges, from its first to its last element; no
            // ranges gives 0, which is skipped.
            var frac = f.Ranges.Select(r => (r.Length > 0 ? r[r.Length - 1] : 0) - (r.Length > 0 ? r[0] : 0)).DefaultIfEmpty(0).Max();
            if (frac < 0.6)
            {
                continue;
            }

            notes.Add($"{f.Msg} at {Span(f.Ranges)} — {Fixes["balance"]}");
            // This cap applies to the whole list, so balance notes only fill what the first loop
            // left, up to 12 in total.
            if (notes.Count >= 12)
            {
                break;
            }
        }

        return notes;
    }

    /// <summary>Per-scene composition audit (reads rep.scenes): big empty stretches, small subjects, holds without a beat, scenes that show / say nothing.</summary>
    public static List<string> SceneProblems(FrameQaReport rep)
    {
        var notes = new List<string>();
        foreach (var s in rep.Scenes)
        {
            // The strict limit (0.02) needs only a 0.5 s run; the looser one (0.055) needs 0.75 s.
            // For example, two samples below 0.02 inside a long stretch below 0.055 give cap 0.5,
            // and the note then names the strict run's length and time.
            var (cap, capAt) = Run(rep, s, 0.02);

            // two thresholds on the same read: a longer run below the looser one, or a shorter run below the stricter one
            var (empty, emptyAt) = Run(rep, s, 0.055);
            if (cap >= 0.5 && empty < 0.75)
            {
                (empty, emptyAt) = (cap, capAt); // only the stricter run is long enough: it names the stretch
            }

            if (empty >= 0.75 || cap >= 0.5)
            {
                if (s.Empty < 1) // a scene's own empty stretch of ≥ 1 s is reported below
                {
                    notes.Add($"scene “{s.Id}”: a near-empty frame for {F(empty, "0.0")} s (around {F(emptyAt, "0.0")}s: almost nothing on screen — a lone word or mark on a blank stage, or a blank surface filling the frame) — every frame shows something worth looking at: a big claim, the product, a concept visual");
                }
            }

            // The "small" threshold is the larger of 1.5 s or 45% of the scene. For a 10 s scene
            // that means at least 4.5 s small.
            if (s.Small >= Math.Max(1.5, 0.45 * s.Dur))
            {
                notes.Add($"scene “{s.Id}”: the main subject is only ~{F(s.MeanSubject * 100, "0")}% of the frame width for {F(s.Small, "0.0")} s (around {F(s.SmallAt, "0.0")}s) — a small card floating in an empty frame. Bring the subject to ≥ 45–60% of the frame width (push in, scale it up, fill the frame with the proof) — or make it a deliberate type beat");
            }

            if (s.Empty >= 1)
            {
                notes.Add($"scene “{s.Id}”: a near-empty frame for {F(s.Empty, "0.0")} s (around {F(s.EmptyAt, "0.0")}s) — every frame shows something worth looking at: a big claim, the product, a concept visual");
            }

            // The last scene may hold up to 6 s, other scenes up to 5 s; a null Last counts as not
            // last.
            if (s.Hold > (s.Last == true ? 6 : 5))
            {
                notes.Add($"scene “{s.Id}” holds {F(s.Hold, "0.0")} s without a new visual beat (from {F(s.HoldAt, "0.0")}s) — something new every ≤ 5 s: a reveal, a state change, a camera move, a claim");
            }

            // Both conditions must hold: little readable text and no subject reaching 30% of the
            // width.
            if (s.Readable < 0.6 && s.MaxSubject < 0.3)
            {
                notes.Add($"scene “{s.Id}” shows or says nothing (no readable claim, no product or concept bigger than {F(s.MaxSubject * 100, "0")}% of the frame) — every scene proves a feature, makes a claim or shows a concept");
            }
        }

        return notes;
    }

    /// <summary>The longest run of sampled frames inside the scene whose level stays below the limit (seconds, a quarter second per sample) and the time where that run reached its length.</summary>
    private static (double Len, double At) Run(FrameQaReport rep, FrameQaScene scene, double limit)
    {
        double cur = 0, best = 0, bestAt = 0;
        // A missing pixels list reports no run, returning (0, 0).
        foreach (var px in rep.Pixels ?? new List<double[]>())
        {
            if (px.Length >= 2)
            {
                // Samples within 0.05 s of either scene edge are ignored without resetting the
                // run, so a run can continue across them.
                if (px[0] < scene.Start + 0.05 || px[0] >= scene.Start + scene.Dur - 0.05)
                {
                    continue; // only frames well inside the scene count
                }

                if (px[1] < limit)
                {
                    // Each qualifying sample adds 0.25 s regardless of the real sampling interval.
                    // Three consecutive samples give 0.75, and At is the third sample's time.
                    cur += 0.25;
                    if (cur > best)
                    {
                        best = cur;
                        bestAt = px[0];
                    }
                }
                else
                {
                    cur = 0;
                }
            }
        }

        return (best, bestAt);
    }

    /// <summary>Share of the 6x6 blocks of a 192x108 grey frame whose luma varies by more than 0.035 (standard deviation) — how much of the frame carries detail.</summary>
    public static double Detail(byte[] gray192x108)
    {
        int flat = 0;
        for (int by = 0; by < 18; by++)
        {
            for (int bx = 0; bx < 32; bx++)
            {
                double s = 0, sq = 0;
                for (int dy = 0; dy < 6; dy++)
                {
                    for (int dx = 0; dx < 6; dx++)
                    {
                        // The pixel index is the row (block row × 6 + dy) times the width 192,
                        // plus the column (block column × 6 + dx).
                        var v = gray192x108[(by * 6 + dy) * 192 + bx * 6 + dx] / 255.0;
                        s += v;
                        sq += v * v;
                    }
                }

                double mean = s / 36;
                // Population variance computed as E[v²] − mean²; Max(0) absorbs a rounding result
                // that is slightly negative on uniform blocks.
                if (Math.Sqrt(Math.Max(0, sq / 36 - mean * mean)) > 0.035)
                {
                    flat++;
                }
            }
        }

        return flat / 576.0;
    }
}
