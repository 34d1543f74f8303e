/*
 * Turns a film's shot list into screen design requests, writes the prompts a model designs each
 * screen from and a critic scores it by, parses both replies, and stores the accepted designs.
 * Requests and ConceptNeeds produce DesignNeed items. For each round, Brief builds the design
 * prompt, carrying the previous attempt and its issues after the first round, and Parse turns the
 * reply into a BespokeScreen. CriticTask, ParseCritique and Score rank the attempts. Save writes
 * each design as JSON plus one designs.js of define() calls, and Load reads the JSON back. KitCss,
 * IconNames and BrandIn pull kit and brand data out of files under the same folder.
 */
namespace Alletra.Core.Film;

using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// Bespoke screens for the launch film, designed by a model and fitted into the motion language.
/// The model supplies the content layer; this class owns the structure it needs: the define()
/// serializer, the designs store, the short list the fit stage reads, and the rubric the critic
/// scores by. No I/O except file reads/writes.
/// </summary>
public static class ShowcaseDesignerCore
{
    /// <summary>
    /// Brief shows this as the round total in its revision and retry headers.
    /// </summary>
    public const int MaxRounds = 3;
    public const int Parallel = 3;
    /// <summary>Designs stamped with an older version are designed again.</summary>
    public const int Version = 1;

    public const string CriticSystem =
        "You are a demanding design director for product launch films (Linear, Apple, Stripe). Score honestly; 3 is rare.";

    /// <summary>
    /// ParseCritique scores exactly these ten keys, and CriticTask's reply template spells out the
    /// same names in the same order, so a new dimension must be added in both places.
    /// </summary>
    public static readonly string[] RubricKeys =
        ["one_idea", "focal", "brand", "believable", "reduction", "craft", "legible", "distinct", "animatable", "consistency"];

    /// <summary>
    /// Parse replaces any material outside this list with "window".
    /// </summary>
    static readonly string[] Materials = ["window", "card", "glass", "flat", "none"];

    /// <summary>
    /// Save and Load share these options; with Never, null members such as Height and Focal are
    /// written out as explicit nulls rather than dropped.
    /// </summary>
    public static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    /// <summary>
    /// Matches one DESIGN line per text line (Multiline anchors ^ to each line), tolerating leading
    /// list or quote markers, bold asterisks, backticks and em dash, en dash or hyphen separators.
    /// For example, "- **DESIGN:** `inbox` — Triage in one tap — product — inbox-shot" yields group
    /// 1 "inbox", group 2 "Triage in one tap", group 3 "product" and group 4 "inbox-shot".
    /// </summary>
    static readonly Regex DesignLine = new(
        @"^[\s>*_-]*DESIGN:\**\s*`?([A-Za-z0-9][A-Za-z0-9_-]*)`?\s*[—–-]+\s*(.+?)\s*[—–-]+\s*\**(product|concept)\**\s*[—–-]+\s*`?([^\s`*]+)`?",
        RegexOptions.Multiline);

    public static string Slug(string s)
    {
        // Every character that is not a letter or digit becomes '-'. Splitting on '-' with empty
        // entries removed then collapses the runs and drops leading and trailing dashes, so "Smart
        // Inbox!" becomes "smart-inbox". The result is cut at 40 characters, and an input with no
        // letters or digits gives "".
        var t = new string(s.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        var parts = t.Split('-', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("-", parts).Length <= 40 ? string.Join("-", parts) : string.Join("-", parts)[..40];
    }

    /// <summary>Cache key: changes whenever the product's reference art, the brand, or the brief do.</summary>
    public static string Hash(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)).AsSpan(0, 10)).ToLowerInvariant();

    /// <summary>
    /// Fields are joined with \x01 so text from one field cannot run into the next. Each reference
    /// contributes only its file name and the size reported by sizeOf, so a replaced screenshot
    /// changes the key only when its name or size changes.
    /// </summary>
    public static string CacheKey(DesignNeed need, string brandJs, Func<string, long> sizeOf) =>
        Hash(string.Join("\x01", brandJs, need.Idea, need.Kind.ToString().ToLowerInvariant(),
            need.Model, string.Join(",", need.References.Select(r => $"{Path.GetFileName(r)}:{sizeOf(r)}"))));

    /// <summary>
    /// Finds the first fence opening with "```" plus lang and returns the text after that tag, up
    /// to the next line that starts with ```, trimmed. With no closing fence it returns the rest of
    /// the reply, and with no opening fence it returns null. Only the reply half of the tuple is
    /// read.
    /// </summary>
    static string? Block(string lang, ref (string reply, JsonObject? meta) _)
    {
        var i = _.reply.IndexOf("```" + lang, StringComparison.Ordinal);
        if (i < 0)
        {
            return null;
        }

        var rest = _.reply[(i + 3 + lang.Length)..];
        var end = rest.IndexOf("\n```", StringComparison.Ordinal);
        return (end < 0 ? rest : rest[..end]).Trim();
    }

    /// <summary>
    /// Reads a numeric meta value and truncates it toward zero, so 1500.7 becomes 1500. It is null
    /// when meta is unset, the key is missing or the value is not a number.
    /// </summary>
    static int? IntOf(string k, ref (string reply, JsonObject? meta) m) =>
        m.meta?[k] is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d : null;

    /// <summary>The model's three-block reply. Null when the file can't be trusted.</summary>
    public static BespokeScreen? Parse(string reply, DesignNeed need)
    {
        (string reply, JsonObject? meta) r = (reply, null);
        // Both an html and a json block are required, and the html must be non-empty. The css
        // block is optional.
        var h = Block("html", ref r);
        var metaSrc = Block("json", ref r);
        if (metaSrc == null || string.IsNullOrEmpty(h))
        {
            return null;
        }

        // Tolerate trailing words after the object.
        var first = metaSrc.IndexOf('{');
        var last = metaSrc.LastIndexOf('}');
        if (first < 0 || last <= first)
        {
            return null;
        }

        JsonObject? meta;
        // Only the span from the first '{' to the last '}' is parsed. Malformed JSON or a
        // non-object result rejects the whole reply.
        try { meta = JsonNode.Parse(metaSrc[first..(last + 1)]) as JsonObject; }
        catch (JsonException) { return null; }
        if (meta == null)
        {
            return null;
        }

        r.meta = meta;
        var slots = meta["slots"] as JsonObject;
        // A missing or non-string material defaults to "window".
        var materialRaw = meta["material"] is JsonValue mv && mv.TryGetValue<string>(out var m) ? m : "window";
        var material = Materials.Contains(materialRaw) ? materialRaw : "window";
        // Width defaults to 1500 and is clamped to 600..2000, so 2400 becomes 2000 and 400 becomes
        // 600. Height is clamped to 300..1400 only when given and otherwise stays null. Non-string
        // and empty node entries are dropped, and slots that are not an object become "{}".
        return new BespokeScreen
        {
            Id = need.Id, Idea = need.Idea, Kind = need.Kind.ToString().ToLowerInvariant(),
            Concept = need.Kind == BespokeKind.Concept,
            Html = h, Css = Block("css", ref r) ?? "",
            Width = Math.Max(600, Math.Min(2000, IntOf("width", ref r) ?? 1500)),
            Height = IntOf("height", ref r) is int hh ? Math.Max(300, Math.Min(1400, hh)) : null,
            Material = material,
            Focal = meta["focal"] is JsonValue f && f.TryGetValue<string>(out var fc) ? fc : null,
            Nodes = meta["nodes"] is JsonArray na
                ? na.Select(x => (x as JsonValue)?.TryGetValue<string>(out var t) == true ? t : "")
                    .Where(t => t.Length > 0).ToList()
                : [],
            Slots = slots?.ToJsonString() ?? "{}",
            Version = ShowcaseDesignerCore.Version,
        };
    }

    /// <summary>
    /// A JSON string literal is also a valid JS string literal. Relaxed escaping leaves characters
    /// such as non-ASCII letters and &lt; or &amp; unescaped, so the output stays readable.
    /// </summary>
    static string Str(string v) => JsonSerializer.Serialize(v,
        new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>A design as its define() call.</summary>
    public static string DefineJs(BespokeScreen s) =>
        $"M.showcase.define({Str(s.Id)}, {{ idea: {Str(s.Idea)}, concept: {(s.Concept ? "true" : "false")}, width: {s.Width}, height: {s.Height?.ToString() ?? "null"}, " +
        $"material: {Str(s.Material)}, focal: {(s.Focal != null ? Str(s.Focal) : "null")}, nodes: " +
        $"{new JsonArray([.. s.Nodes.Select(n => (JsonNode?)n)]).ToJsonString()}, " +
        $"slots: {s.Slots},\n  html: {Str(s.Html)},\n  css: {Str(s.Css)} }});\n";

    /// <summary>
    /// DefineJs ends every call with a newline, so joining with "\n" leaves a blank line between
    /// calls. Slots are inserted as raw JSON text, which is a valid JS object literal.
    /// </summary>
    public static string DesignsJs(IEnumerable<BespokeScreen> screens) =>
        "// Bespoke screens designed for this film (switch showcase.designer). Build with M.showcase(s, \"custom\", { design: id }).\n" +
        string.Join("\n", screens.Select(DefineJs));

    /// <summary>What the fit stage reads: the design's nodes and slots (the contract it may use).</summary>
    public static string ListText(IEnumerable<BespokeScreen> screens) =>
        string.Join("\n", screens.Select(s => {
            // Slot names come from re-parsing the stored Slots. Malformed JSON leaves the list
            // empty instead of failing the whole list.
            var slotNames = new List<string>();
            try
            {
                if (JsonNode.Parse(s.Slots) is JsonObject o)
                {
                    slotNames = [.. o.Select(p => p.Key)];
                }
            }
            catch (JsonException) { }
            // Shows at most 24 nodes per design. The slot list always includes "all" and "hl",
            // deduplicated and sorted ordinally, so slots {"title":…,"all":…} read "all, hl,
            // title".
            return $"- {s.Id}{(s.Concept ? " (CONCEPT)" : "")}: “{s.Idea}” · focal {s.Focal ?? "-"} · nodes " +
                $"{string.Join(", ", s.Nodes.Take(24))} · slots {string.Join(", ", slotNames.Concat(["all", "hl"])
                .Distinct().OrderBy(x => x, StringComparer.Ordinal))}";
        }));

    public static string Brief(DesignNeed need, DesignContext c, string brandSummary, int round,
        (BespokeScreen html, List<string> issues)? previous)
    {
        // Blank features are dropped before counting, so a list of only blanks omits the features
        // line entirely.
        var features = c.Features.Where(f => f.Trim().Length > 0).ToList();
        var b = new StringBuilder();
        // The product name falls back to the company name. " by" plus the company is left out when
        // the company is empty or equals the product, and the URL is added in parentheses only
        // when set.
        b.Append($"PRODUCT: {(c.Product.Length == 0 ? c.Company : c.Product)}" +
                 $"{(c.Company.Length == 0 || c.Company == c.Product ? "" : " by " + c.Company)}" +
                 $"{(c.Url.Length == 0 ? "" : " (" + c.Url + ")")}\n");
        if (features.Count > 0)
        {
            b.Append("What it does (the ONLY features you may show): " + string.Join(" | ", features) + "\n");
        }

        if (c.Notes.Length > 0)
        {
            b.Append("Notes: " + c.Notes + "\n");
        }

        b.Append($"BRAND (M.brand — already applied to every kit token): {brandSummary}\n\n");
        b.Append($"THE SCREEN TO DESIGN: id \"{need.Id}\" — " +
                 $"{(need.Kind == BespokeKind.Concept ? "CONCEPT visual (not the product's UI; mark nothing as a feature the brief doesn't mention)" : "PRODUCT screen")}\n");
        b.Append($"The claim it proves: “{need.Idea}”");
        if (need.Model.Length > 0)
        {
            b.Append($"\nWhat the screen shows / its real regions:\n{need.Model}");
        }

        // Size is a nullable pair, and the positional pattern matches only when a value is
        // present.
        if (need.Size is var (w, h))
        {
            b.Append($"\nNatural size: about {w}×{h} px.");
        }

        if (need.References.Count > 0)
        {
            b.Append("\nRebuild from the REFERENCE screenshot's real labels, names, numbers and icons — simplified to the claim.");
        }

        // Three cases. A previous design with HTML gives a revision round that carries its width,
        // height, material, focal, slots, html and css plus the notes. A previous entry with empty
        // HTML gives a failed-attempt retry with the issues joined by spaces. No previous entry
        // gives the first-round instruction.
        if (previous is var (prev, prevIssues))
        {
            if (prev.Html.Length > 0)
            {
                b.Append($"\n\nROUND {round} of {MaxRounds}: revise your previous design (rendered above). Apply every note below " +
                         "precisely and change\nNOTHING else — what isn't named in a note already works (a revision must never " +
                         "score lower). Keep the node ids stable.\nReturn the COMPLETE design again in the same three blocks.\n" +
                         $"NOTES (design director + automatic checks):\n- {string.Join("\n- ", prevIssues)}\n\n" +
                         $"YOUR PREVIOUS DESIGN:\n```json\n{{\"width\":{prev.Width},\"height\":{prev.Height?.ToString() ?? "null"}," +
                         $"\"material\":\"{prev.Material}\",\"focal\":\"{prev.Focal ?? ""}\",\"slots\":{prev.Slots}}}\n```\n" +
                         $"```html\n{prev.Html}\n```\n```css\n{prev.Css}\n```");
            }
            else
            {
                b.Append($"\n\nROUND {round} of {MaxRounds} — your last attempt failed: {string.Join(" ", prevIssues)} Design it again.");
            }
        }
        else
        {
            b.Append("\n\nDesign it now: first decide the one focal element and the 2–5 regions, then write the three blocks.");
        }

        return b.ToString();
    }

    public static string CriticTask(DesignNeed need, string rubric, IReadOnlyList<string> issues)
    {
        // The automatic-checks section appears only when there is at least one issue.
        var automatic = issues.Count == 0 ? "" : "Automatic checks found:\n- " + string.Join("\n- ", issues) + "\n";
        return $"A bespoke {(need.Kind == BespokeKind.Concept ? "concept visual" : "product screen")} designed for a launch film. Its claim: “{need.Idea}”.\n" +
            $"{rubric}\n{automatic}" +
            "Then give up to 8 targeted fixes, highest impact first — each names the element and the exact change (sizes in px, which\ntoken, " +
            "what to remove or simplify, how to restructure), the way a design director marks up a comp. Never \"remove the\ngraphic\": " +
            "make it better. Judge honestly; 3 means you could not tell it from the gold.\n" +
            "Reply with JSON only: {\"scores\":{\"one_idea\":0,\"focal\":0,\"brand\":0,\"believable\":0,\"reduction\":0,\"craft\":0,\"legible\":0,\n" +
            "\"distinct\":0,\"animatable\":0,\"consistency\":0},\"fixes\":[\"…\"],\"verdict\":\"one sentence\"}";
    }

    /// <summary>The critic's verdict. Missing dimensions read as a failed review, not a pass.</summary>
    public static Critique ParseCritique(string reply)
    {
        // Returned for any unusable reply: empty scores, mean 0 and gate false, so a silent critic
        // can never pass a design.
        var fallback = new Critique(new Dictionary<string, int>(), 0, false,
            ["(The critic didn't answer — re-check the design against the gold yourself.)"], "");
        // The JSON is sliced from the first '{' to the last '}' of the json code block, which
        // tolerates text around the object.
        var s = ClaudeContent.CodeBlock(reply, "json");
        var from = s.IndexOf('{');
        var to = s.LastIndexOf('}');
        if (from < 0 || to <= from)
        {
            return fallback;
        }

        JsonObject? raw;
        try { raw = JsonNode.Parse(s[from..(to + 1)]) as JsonObject; } catch (JsonException) { return fallback; }
        if (raw?["scores"] is not JsonObject scoresRaw)
        {
            return fallback;
        }

        // Each rubric score is truncated and clamped to 0..3. A missing or non-numeric score
        // counts as 0, which lowers the mean and fails the gate.
        var scores = RubricKeys.ToDictionary(k => k,
            k => (scoresRaw[k] as JsonValue)?.TryGetValue<double>(out var d) == true
                ? Math.Clamp((int)d, 0, 3) : 0);
        var values = RubricKeys.Select(k => scores[k]).ToList();
        // The mean is always taken over all ten rubric keys, whatever the reply contained.
        var mean = (double)values.Sum() / values.Count;
        // Keeps at most 8 non-empty string fixes and ignores non-string entries.
        var fixes = raw["fixes"] is JsonArray fa
            ? fa.Select(x => (x as JsonValue)?.TryGetValue<string>(out var t) == true ? t : "")
                .Where(t => t.Length > 0).Take(8).ToList()
            : [];
        // The gate needs every score to be at least 2 and the mean to be at least 2.5. Eight 3s
        // and two 2s give a mean of 2.8 and pass. Nine 3s and one 1 also give 2.8 but fail.
        return new Critique(scores, mean, values.All(v => v >= 2) && mean >= 2.5, fixes,
            raw["verdict"] is JsonValue vv && vv.TryGetValue<string>(out var vs) ? vs : "");
    }

    /// <summary>A design the critic passed (gate) outranks one that only has a higher mean;
    /// automatic issues weigh against both.</summary>
    public static double Score(Critique c, int automaticIssues, bool gate) => c.Mean - 0.12 * automaticIssues + (gate ? 1 : 0);

    /// <summary>The motion kit's CSS, stripped of comments and blank lines.</summary>
    public static string KitCss(string folder)
    {
        // A missing or unreadable kit file yields "" rather than an exception.
        string raw;
        try { raw = File.ReadAllText(Path.Combine(folder, "motion", "showcase", "kit.css")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
        var noComments = Regex.Replace(raw, @"/\*[\s\S]*?\*/", "");
        return string.Join("\n", noComments.Split('\n').Where(l => l.Trim().Length > 0));
    }

    /// <summary>The kit's icon names (motion/showcase/kit.js).</summary>
    public static string IconNames(string folder)
    {
        string js;
        try { js = File.ReadAllText(Path.Combine(folder, "motion", "showcase", "kit.js")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
        // The value 11 is the length of "const I = {". The block ends at the first "\n  };" after
        // it, so the closing brace must sit on its own line with two-space indentation.
        var start = js.IndexOf("const I = {", StringComparison.Ordinal);
        if (start < 0)
        {
            return "";
        }

        var end = js.IndexOf("\n  };", start + 11, StringComparison.Ordinal);
        if (end < 0)
        {
            return "";
        }

        var block = js[(start + 11)..end];
        // Only keys at the start of a line whose value is a single-quoted string are listed,
        // joined by ", ".
        return string.Join(", ", Regex.Matches(block, @"^\s+(\w+):\s*'", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value));
    }

    /// <summary>The brand kit's M.brand object, parsed out of brandkit.js.</summary>
    public static JsonObject? BrandIn(string folder)
    {
        string ex;
        try { ex = File.ReadAllText(Path.Combine(folder, "brandkit.js")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // The slice runs from the first '{' to the last '}' before the first "};\n". When no such
        // terminator exists, it runs to the last '}' in the file. The text must be strict JSON,
        // because unquoted keys or single quotes make the parse fail and return null.
        var first = ex.IndexOf('{');
        if (first < 0)
        {
            return null;
        }

        var safeEnd = ex.IndexOf("};\n", first, StringComparison.Ordinal);
        var searchTo = safeEnd >= 0 ? safeEnd + 1 : ex.Length;
        var lastBrace = ex.LastIndexOf('}', searchTo - 1);
        if (lastBrace < first)
        {
            return null;
        }

        try { return JsonNode.Parse(ex[first..(lastBrace + 1)]) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The screens are materialized once, so the same sequence feeds both the per-design files and
    /// designs.js. Each design overwrites designs/&lt;Id&gt;.json, and designs.js is rewritten with
    /// only the screens passed in, while JSON files for other ids stay in the folder.
    /// </summary>
    public static void Save(IEnumerable<BespokeScreen> screens, string folder)
    {
        List<BespokeScreen> all = [.. screens];
        var dir = Path.Combine(folder, "designs");
        Directory.CreateDirectory(dir);
        foreach (var s in all)
        {
            File.WriteAllText(Path.Combine(dir, s.Id + ".json"), JsonSerializer.Serialize(s, Json));
        }

        File.WriteAllText(Path.Combine(folder, "designs.js"), DesignsJs(all));
    }

    /// <summary>Stored designs, in file-name order.</summary>
    public static List<BespokeScreen> Load(string folder)
    {
        // Sorting file names ordinally gives a stable order. Unreadable or malformed files are
        // skipped without an error.
        var dir = Path.Combine(folder, "designs");
        if (!Directory.Exists(dir))
        {
            return [];
        }

        var kept = new List<BespokeScreen>();
        foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
        {
            try
            {
                if (JsonSerializer.Deserialize<BespokeScreen>(File.ReadAllText(file), Json) is { } s)
                {
                    kept.Add(s);
                }
            }
            catch (Exception e) when (e is IOException or JsonException) { }
        }

        return kept;
    }

    /// <summary>Showcase screens this film must design, in shot-list order.</summary>
    public static List<DesignNeed> Requests(
        string shotList, IReadOnlyList<string> assets, IReadOnlyDictionary<string, string> regionNotes)
    {
        // Produces one need per matched line, in text order. Duplicate ids are not merged, and
        // Save would write them to the same file.
        List<DesignNeed> needs = [];
        foreach (Match m in DesignLine.Matches(shotList))
        {
            // An id that slugs to an empty string is skipped.
            var id = Slug(m.Groups[1].Value);
            var asset = m.Groups[4].Value.ToLowerInvariant();
            if (id.Length == 0)
            {
                continue;
            }

            // The asset name is compared with each file name without its extension, lowercased and
            // with spaces turned into hyphens, so "Inbox View.png" matches "inbox-view". Only the
            // first match becomes the reference.
            var shot = assets.FirstOrDefault(a => Path.GetFileNameWithoutExtension(a).ToLowerInvariant().Replace(' ', '-') == asset);
            // Region notes are looked up by the lowercased asset name and feed the need's Model
            // text.
            var regions = regionNotes.GetValueOrDefault(asset, "");
            needs.Add(new()
            {
                Id = id, Idea = m.Groups[2].Value,
                Kind = m.Groups[3].Value.ToLowerInvariant() == "concept" ? BespokeKind.Concept : BespokeKind.Product,
                References = shot != null ? [shot] : [],
                Model = regions.Length == 0 ? "" : "Its real screen's regions: " + regions,
            });
        }

        return needs;
    }

    public static List<DesignNeed> ConceptNeeds(FilmBrief b)
    {
        List<DesignNeed> needs = [];
        // Concept needs are made only when the brief has no assets, screenshots or captures, using
        // at most the first two non-blank features.
        if (b.Assets.Count == 0 && b.Screenshots.Count == 0 && b.Captured.Count == 0)
        {
            foreach (var (f, i) in b.Features.Where(f => f.Trim().Length > 0).Take(2).Select((f, k) => (f, k)))
            {
                var slug = Slug(f);
                needs.Add(new()
                {
                    Id = $"concept-{i + 1}-{(slug.Length > 24 ? slug[..24] : slug)}", Idea = f,
                    Kind = BespokeKind.Concept,
                    Model = $"A concept visual that makes this feature of {b.Product} obvious in 1.5 s (no screenshots of the product exist).",
                });
            }
        }

        return needs;
    }

    /// <summary>
    /// Scores is keyed by RubricKeys when parsed and is empty in the fallback. Gate is the critic's
    /// pass, which Score rewards with a full extra point.
    /// </summary>
    public sealed record Critique(Dictionary<string, int> Scores, double Mean, bool Gate, List<string> Fixes, string Verdict);
}
