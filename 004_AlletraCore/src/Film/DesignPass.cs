using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// <summary>The plan (prompt.js SYSTEM_PLAN). Keys are the model's — hence explicit names.</summary>
public sealed class DesignStatePlan
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("shows")] public string? Shows { get; set; }
}

public sealed class DesignTextPlan
{
    [JsonPropertyName("copy")] public string? Copy { get; set; }
    [JsonPropertyName("place")] public string? Place { get; set; }
}

public sealed class DesignShot
{
    [JsonPropertyName("n")] public int? N { get; set; }
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("beat")] public string? Beat { get; set; }
    [JsonPropertyName("claim")] public string? Claim { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("screens")] public List<string>? Screens { get; set; }
    [JsonPropertyName("region")] public string? Region { get; set; }
    [JsonPropertyName("focal")] public string? Focal { get; set; }
    [JsonPropertyName("density")] public int? Density { get; set; }
    [JsonPropertyName("motion")] public string? Motion { get; set; }
    [JsonPropertyName("effect")] public string? Effect { get; set; }
    [JsonPropertyName("effectWhy")] public string? EffectWhy { get; set; }
    [JsonPropertyName("states")] public List<DesignStatePlan> States { get; set; } = [];
    [JsonPropertyName("text")] public DesignTextPlan? Text { get; set; }
    [JsonPropertyName("why")] public string? Why { get; set; }
    [JsonPropertyName("framing")] public string? Framing { get; set; }
}

/// <summary>Order in the plan IS film order — never reorder or filter.</summary>
public sealed class DesignPlan
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("shots")] public List<DesignShot> Shots { get; set; } = [];
    [JsonPropertyName("typeOnly")] public List<Dictionary<string, string>>? TypeOnly { get; set; }
}

/// <summary>One designing board pass.</summary>
public sealed class DesignBoard
{
    public DesignShot Shot { get; set; } = new();
    /// <summary>The model's whole-document JS (IIFE).</summary>
    public string Js { get; set; } = "";
    public string Css { get; set; } = "";
    public List<BoardCapture> Captures { get; set; } = [];
    /// <summary>Rubric scores (RUBRIC keys) from the critique.</summary>
    public Dictionary<string, int> Scores { get; set; } = [];
    public List<string> Issues { get; set; } = [];
    public string Verdict { get; set; } = "";
    public string Key { get; set; } = "";
    public double Mean { get; set; }
    public bool Gate { get; set; }
    public int Rounds { get; set; }
    public double Seconds { get; set; }
}

public sealed class BoardCapture
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("stage")] public string Stage { get; set; } = "";
    [JsonPropertyName("stageStyle")] public string StageStyle { get; set; } = "";
    [JsonPropertyName("world")] public string World { get; set; } = "";
    [JsonPropertyName("worldStyle")] public string WorldStyle { get; set; } = "";
    [JsonPropertyName("camera")] public string Camera { get; set; } = "";
    [JsonPropertyName("over")] public string Over { get; set; } = "";
}

public sealed class DesignOutcome
{
    public DesignPlan Plan { get; set; } = new();
    public string Direction { get; set; } = "";
    /// <summary>The typed direction object.</summary>
    public string DirectionJson { get; set; } = "";
    public string SystemCss { get; set; } = "";
    public string SystemJs { get; set; } = "";
    public string SystemNotes { get; set; } = "";
    public List<DesignBoard> Boards { get; set; } = [];
    /// <summary>shot id → [(state, path)] of captured stills, for reports / reopen.</summary>
    public Dictionary<string, List<(string State, string Path)>> Stills { get; set; } = [];
    public double Seconds { get; set; }
    public string Understanding { get; set; } = "";
}

/// <summary>
/// Pure rules of the Design Pass — kept byte-identical to prompt.js and film.js, which remain its specification.
/// </summary>
public static class DesignPassRules
{
    /// <summary>Options for our own writes: exact names, nulls left out, indented.</summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true };

    private static readonly Regex NodeId = new(@"data-node=""([^""]+)""", RegexOptions.Compiled);

    private static readonly Regex EditBlock = new(@"<<<<<<< SEARCH[ \t]*([^\n]*)\n([\s\S]*?)\n=======\n([\s\S]*?)\n?>>>>>>> REPLACE", RegexOptions.Compiled);

    public static readonly string[] RubricKeys = ["one_idea", "focal", "real", "system", "reduction", "craft", "legible", "composition", "motion", "gold"];

    /// <summary>Parses a model plan; null if it isn't a usable plan (polite decline, malformed). film.js parsePlan.</summary>
    public static DesignPlan? ParsePlan(string json)
    {
        try { return JsonSerializer.Deserialize<DesignPlan>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { return null; }
    }

    /// <summary>byte-identical to film.js planJSON: JSON.stringify(plan, null, 2).</summary>
    public static string PlanJson(DesignPlan plan) => JsonSerializer.Serialize(plan, Json);

    /// <summary>byte-identical to film.js shotJSON: every key it had, sorted, present once.</summary>
    public static string ShotJson(DesignShot shot) => SortedPretty(JsonSerializer.SerializeToNode(shot, Json)!.AsObject());

    private static string SortedPretty(JsonNode node) => JsonSerializer.Serialize(Sort(node),
        new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    private static JsonNode? Sort(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, Sort(p.Value?.DeepClone())))),
        JsonArray a => new JsonArray(a.Select(x => Sort(x?.DeepClone())).ToArray()),
        _ => node?.DeepClone(),
    };

    /// <summary>The hash naming a board's autosave bundle (stages/&lt;hash&gt;.json) — first 20 of the content hash.</summary>
    public static string Hash(string s)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant()[..20];

    /// <summary>JSON string literal (used wherever the builder quotes a model string into JS).</summary>
    public static string Str(string? value) => JsonSerializer.Serialize(value ?? "", new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>the boards module: the type→motion bridge + one M.board.define per board. film.js boardsFile.</summary>
    public static string BoardsJs(DesignOutcome result)
    {
        var sb = new System.Text.StringBuilder("// Designed boards for this film (the Design Pass, switch showcase.designPass). Animate with M.board(s, id, { at, times, dur }).\n");
        sb.Append($"M.board.css({Str(result.SystemCss)});\n");
        foreach (var b in result.Boards.Where(b => b.Captures.Count > 0))
        {
            var states = string.Join(",\n    ", b.Captures.Select(c => $"{Str(c.Name)}: {{ stage: {Str(c.Stage)}, stageStyle: {Str(c.StageStyle)}, world: {Str(c.World)}, worldStyle: {Str(c.WorldStyle)}, camera: {Str(c.Camera)}, over: {Str(c.Over)} }}"));
            sb.Append($"M.board.define({Str(b.Shot.Id)}, {{ claim: {Str(b.Shot.Claim ?? "")}, motion: {Str(b.Shot.Motion ?? "")}, focal: {Str(b.Shot.Focal ?? "")},\r\n  kind: {Str(b.Shot.Kind ?? "product")}, text: {{ copy: {Str(b.Shot.Text?.Copy ?? "")}, place: {Str(b.Shot.Text?.Place ?? "none")} }},\r\n  order: [{string.Join(", ", b.Captures.Select(c => Str(c.Name)))}], css: {Str(b.Css)},\r\n  states: {{\r\n    {states}\r\n  }} }});\r\n".Replace("\r\n", "\n"));
        }
        return sb.ToString();
    }

    /// <summary>what the picker fans into the shared block — film.js listText.</summary>
    public static string ListText(DesignOutcome result)
    {
        var boards = string.Join("\n", result.Boards.Select(b =>
        {
            var shot = b.Shot;
            var nodes = string.Join(", ", b.Captures.SelectMany(c => NodeId.Matches(c.World).Select(m => m.Groups[1].Value)).Distinct().OrderBy(x => x, StringComparer.Ordinal).Take(40));
            return $"- \"{shot.Id}\" — {shot.Title ?? ""} · beat: “{shot.Beat ?? ""}” · claim: {shot.Claim ?? ""}\n" +
                   $"    states: {string.Join(" → ", shot.States.Select(x => x.Name + " = " + x.Shows))}\n" +
                   $"    motion: {shot.Motion ?? ""} · effect: {shot.Effect ?? "-"} ({shot.EffectWhy ?? ""}) · focal: {shot.Focal ?? "-"}\n" +
                   $"    type (name the feature): “{shot.Text?.Copy ?? ""}” {shot.Text?.Place ?? "none"}\n" +
                   $"    nodes: {nodes}";
        }));
        var typeOnly = result.Plan.TypeOnly is { Count: > 0 } beats
            ? "\nTYPE-ONLY BEATS (no board): " + string.Join(" · ", beats.Select(o => $"“{o.GetValueOrDefault("beat") ?? ""}” ({o.GetValueOrDefault("note") ?? ""})"))
            : "";
        return "MOTION LANGUAGE FOR THIS FILM:\n" + result.Direction + "\n\nBOARDS (in film order):\n" + boards + typeOnly;
    }

    /// <summary>The same picker text from a SAVED book folder, for reopening a book the model isn't designing now (film.js savedDesignList).</summary>
    public static string? SavedList(string folder)
    {
        var boards = Path.Combine(folder, "boards");
        try
        {
            if (!File.Exists(Path.Combine(boards, "boards.js"))) return null;
            var plan = ParsePlan(File.ReadAllText(Path.Combine(boards, "plan.json")));
            if (plan is null) return null;
            return (File.Exists(Path.Combine(boards, "direction.md")) ? "MOTION LANGUAGE FOR THIS FILM:\n" + File.ReadAllText(Path.Combine(boards, "direction.md")) + "\n\nBOARDS:\n" : "") +
                   string.Join("\n", plan.Shots.Select(s => $"- \"{s.Id}\" — {s.Title ?? ""} · states {string.Join(" → ", s.States.Select(x => x.Name))} · motion: {s.Motion ?? ""} · effect: {s.Effect ?? "-"} · type: “{s.Text?.Copy ?? ""}” {s.Text?.Place ?? "none"}"));
        }
        catch (IOException) { return null; }
    }

    /// <summary>Applies Aider-format edits: ONLY exact unique matches; never fabricated, files untouched otherwise. film.js applyEdits.</summary>
    public static (Dictionary<string, string> Files, int Applied, List<string> Failed) ApplyEdits(string reply, Dictionary<string, string> files)
    {
        var output = new Dictionary<string, string>(files);
        int applied = 0;
        var failed = new List<string>();
        foreach (Match m in EditBlock.Matches(reply))
        {
            var name = m.Groups[1].Value.Trim();
            var find = m.Groups[2].Value;
            var rep = m.Groups[3].Value;
            var key = output.Keys.FirstOrDefault(k => name.Length > 0 && name.Contains(k, StringComparison.Ordinal))
                      ?? output.Keys.FirstOrDefault(k => Occurrences(output[k], find) == 1);
            if (key is null || find.Length == 0 || Occurrences(output[key], find) != 1) { failed.Add(find.Length > 80 ? find[..80] : find); continue; }
            output[key] = output[key].Replace(find, rep, StringComparison.Ordinal);
            applied++;
        }
        return (output, applied, failed);
    }

    private static int Occurrences(string text, string part)
    {
        if (part.Length == 0) return 0;
        int n = 0, i = 0;
        while ((i = text.IndexOf(part, i, StringComparison.Ordinal)) >= 0) { n++; i += part.Length; }
        return n;
    }

    /// <summary>First fenced block of lang in a reply, trailing fence trimmed. film.js block.</summary>
    public static string? Block(string reply, string lang)
    {
        int start = -1, tag = 0;
        foreach (var candidate in new[] { "```" + lang + "\n", "```" + lang + " ", "```" + lang + "\r\n" })
        {
            int i = reply.IndexOf(candidate, StringComparison.OrdinalIgnoreCase);
            if (i >= 0) { start = i; tag = candidate.Length; break; }
        }
        if (start < 0) return null;
        var rest = reply[(start + tag)..];
        var end = rest.IndexOf("\n```", StringComparison.Ordinal);
        var text = (end < 0 ? rest : rest[..end]).Trim();
        return text.Length > 0 ? text : null;
    }

    /// <summary>channel 1 (the picker): the brief as plain text — builds screen note lines from a chosen subset, not every file.</summary>
    public static string BriefText(FilmBrief b, IReadOnlyList<string> screens)
    {
        var screenLines = string.Join("; ", screens.Select(s => Path.GetFileName(s) + (b.AssetNotes.TryGetValue(s, out var n) ? " — “" + n + "”" : "")));
        return $"PRODUCT: {b.Product}{(b.Company.Length == 0 || b.Company == b.Product ? "" : " by " + b.Company)}{(b.Url.Length == 0 ? "" : " (" + b.Url + ")")}\r\n" +
               $"WHAT'S LAUNCHING: {b.Launch}\r\n" +
               $"FEATURES: {string.Join(" | ", b.Features.Where(f => f.Length > 0))}\r\n" +
               $"AUDIENCE: {b.Audience}\r\n" +
               $"CTA: {b.Cta}\r\n" +
               $"BRAND ACCENT: {b.Accent} · {(b.Light ? "light" : "dark")} film\r\n" +
               $"FILM LENGTH: {(int)b.Length} s\r\n" +
               $"SCREENSHOTS: {screenLines}\r\n" +
               $"LOGO: {(b.Logo is null ? "no logo file — set the product name in the display font; never draw a mark" : "the real logo file is provided (use only it; it overrides any logo description below)")}\r\n" +
               $"NOTES: {b.Notes}\r\n" +
               "\r\n" +
               "SCRIPT:\r\n" +
               $"{b.Script}";
    }

    /// <summary>every screenshot path the brief knows, as a flat list (assets + screenshots), deduplicated by file name — the single rule both the Design pass and the Make pass use to fill a draft.</summary>
    public static List<string> Screenshots(FilmBrief b)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return b.Assets.Concat(b.Screenshots).Where(p => File.Exists(p) && seen.Add(Path.GetFileName(p))).ToList();
    }

    /// <summary>byte-identical to film.js focalLift: focal gray 192x108 RGBA, focal rect + its context relevance get lift checked. Null when the lift exists.</summary>
    public static string? FocalLift(byte[] rgba192x108, (double X, double Y, double W, double H) focal, (double X, double Y, double W, double H)? context)
    {
        const double sx = 192.0 / 1920;
        const double sy = 108.0 / 1080;
        var f = ClampRect(focal);
        if (f.Right - f.Left <= 40 || f.Bottom - f.Top <= 40) return null;
        var ctx = ClampRect(context ?? (focal.X - focal.W * .5, focal.Y - focal.H * .5, focal.W * 2, focal.H * 2));
        var fSamp = new List<double>();
        var cSamp = new List<double>();
        for (int y = 0; y < 108; y++)
        {
            for (int x = 0; x < 192; x++)
            {
                var px = (x + .5) / sx;
                var py = (y + .5) / sy;
                var i = (y * 192 + x) * 4;
                var lum = (0.2126 * rgba192x108[i] + 0.7152 * rgba192x108[i + 1] + 0.0722 * rgba192x108[i + 2]) / 255.0;
                if (px >= f.Left && px < f.Right && py >= f.Top && py < f.Bottom) fSamp.Add(lum);
                else if (px >= ctx.Left && px < ctx.Right && py >= ctx.Top && py < ctx.Bottom) cSamp.Add(lum);
            }
        }
        if (fSamp.Count <= 20 || cSamp.Count <= 20) return null;
        var (fLum, fStd) = Avg(fSamp);
        var (cLum, cStd) = Avg(cSamp);
        var liftReads = Math.Abs(fLum - cLum) >= 0.05 || fStd >= cStd * 1.30;
        return liftReads ? null : $"the focal element doesn't stand out from its context (luminance {fLum:0.00} vs {cLum:0.00}, contrast {fStd:0.00} vs {cStd:0.00}) — lift it: dim the context (neutral, opacity ≈ .45–.6), give the focal full contrast, the accent ring/fill and its light, or a level above (scale, shadow)";
    }

    internal static (double Left, double Top, double Right, double Bottom) ClampRect((double X, double Y, double W, double H) r)
        => (Math.Max(0, r.X), Math.Max(0, r.Y), Math.Min(1920, r.X + r.W), Math.Min(1080, r.Y + r.H));

    internal static (double Mean, double Std) Avg(List<double> a)
    {
        var m = a.Average();
        return (m, Math.Sqrt(a.Sum(v => (v - m) * (v - m)) / a.Count));
    }
}
