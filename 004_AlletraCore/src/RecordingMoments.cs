/*
 * Turns a screen recording's click events and caption words into before/after moments, and builds
 * the text that goes to and comes back from a model about them. Click times, or evenly spaced
 * times when no click qualifies, become frame windows. Candidates are then ranked by how much
 * changed and thinned by signature difference. One labelling reply is split back into one label
 * per moment in the same order, and a copy of a launch brief is filled with the selected image
 * pairs and notes. A second class prompts for simplified screen designs over mapped UI regions,
 * validates the JSON reply, and writes the results out as brief notes and a JavaScript assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>Real moments from a screen recording: before/after frames around clicks + what was said on screen.</summary>
public static class RecordingMoments
{
    /// <summary>
    /// Offsets from a moment's time used by FrameTimes: the before frame sits 0.25 s earlier, the
    /// after frame at most 0.9 s later.
    /// </summary>
    public const double Before = 0.25, After = 0.9; // seconds
    public const int SignatureWidth = 48, SignatureHeight = 27;

    public const string LabelSystem =
        "You describe UI changes precisely and briefly.";

    /// <summary>Click times (not near the ends), at most one per 0.6 s; else evenly spaced fallback moments.</summary>
    public static List<(double t, ClickEvent? click)> Times(IEnumerable<ClickEvent> clicks, double duration)
    {
        // Clicks are walked in time order and compared with the last kept click, not the last one
        // seen. For example, clicks at 1.0, 1.4 and 1.7 keep 1.0, drop 1.4 (0.4 s gap) and keep
        // 1.7 (0.7 s after 1.0).
        var kept = new List<ClickEvent>();
        foreach (var c in clicks.OrderBy(c => c.T))
        {
            // Skips clicks in the first 0.2 s or the last 0.3 s, where there is no room for a
            // before or after frame.
            if (c.T <= 0.2 || c.T >= duration - 0.3) continue;
            if (kept.Count > 0 && c.T - kept[^1].T < 0.6) continue;
            kept.Add(c);
        }
        // When at least one click survives, only clicks are returned, each paired with its event;
        // the fallback runs only when none survive.
        if (kept.Count > 0) return kept.Select(c => (c.T, (ClickEvent?)c)).ToList();
        var moments = new List<(double, ClickEvent?)>();
        // Fallback step is at least 2.5 s, otherwise a fourteenth of the duration, starting at 1 s
        // and stopping 1 s before the end. A 20 s recording gives 8 moments (1, 3.5 … 18.5), a 70
        // s one gives 14 (1, 6 … 66), and a recording of 2 s or less gives none.
        var step = Math.Max(2.5, duration / 14.0);
        for (var t = 1.0; t < duration - 1.0; t += step) moments.Add((t, null));
        return moments;
    }

    /// <summary>(before, after) decode times, or null if the moment has no room inside the recording.</summary>
    public static (double before, double after)? FrameTimes(IReadOnlyList<(double t, ClickEvent? click)> times, int index, double duration)
    {
        // The last moment is bounded by the recording's end; every other moment by the next
        // moment's time.
        var t = times[index].t;
        var next = index + 1 < times.Count ? times[index + 1].t : duration;
        var before = Math.Max(0.0, t - Before);
        // The after time is the earliest of three limits: 0.05 s before the end, 0.9 s after the
        // click, and 0.15 s before the next moment. For t = 5 with the next moment at 5.6, the
        // result is before 4.75 and after 5.45.
        var after = Math.Min(duration - 0.05, Math.Min(t + After, next - 0.15));
        if (after <= before) return null;
        return (before, after);
    }

    /// <summary>Mean absolute difference between two signatures (0–1).</summary>
    public static double Diff(float[] a, float[] b)
    {
        // Mismatched or empty signatures count as fully different, so Choose never treats them as
        // duplicates of each other.
        if (a.Length != b.Length || a.Length == 0) return 1.0;
        double sum = 0;
        for (var i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        return sum / a.Length;
    }

    /// <summary>Greedy pick of the most distinct moments (changes ≤ 0.4 % dropped when click-based).</summary>
    public static List<RecordingMoment> Choose(
        IEnumerable<(RecordingMoment moment, float[] signature)> candidates, bool fromClicks, int limit = 10)
    {
        var chosen = new List<(RecordingMoment moment, float[] signature)>();
        // Candidates are visited from largest to smallest change, so the strongest changes claim
        // the limited slots first. The result is re-sorted by time, so labels and captions follow
        // the recording's order.
        foreach (var c in candidates.OrderByDescending(c => c.moment.Change))
        {
            // The minimum-change cut applies only to click moments; evenly spaced fallback moments
            // are kept even when nothing changed.
            if (fromClicks && c.moment.Change <= 0.004) continue;
            if (chosen.Any(k => Diff(k.signature, c.signature) < 0.01)) continue; // essentially the same moment
            chosen.Add(c);
            if (chosen.Count >= limit) break;
        }
        return chosen.Select(k => k.moment).OrderBy(m => m.Time).ToList();
    }

    /// <summary>What the presenter said around time <paramref name="t"/> (caption words, 3 s before to 4 s after).</summary>
    public static string Said(IEnumerable<CaptionWord> transcript, double t)
        => string.Join(" ", transcript.Where(w => w.T >= t - 3 && w.T <= t + 4).Select(w => w.Text.Trim()).Where(s => s.Length > 0));

    // --- labelling question (one per recording, one answer → one label per moment) ---

    public static string LabelQuestion(string product) =>
        $"These are before/after frames around clicks in a screen recording of {(product.Trim().Length == 0 ? "a product" : product.Trim())}.\r\n" +
        "For each moment, say in ≤ 8 words what the click did, as the user would describe the feature (e.g. \"Turns on Auto zoom\",\r\n" +
        "\"Opens caption styles\", \"Adds a title slide\"). Reply with JSON only: {\"labels\":[\"…\", …]} in order.";

    /// <summary>
    /// The index is zero-based but shown one-based. Click coordinates are truncated to whole
    /// pixels, and the spoken text is cut to 160 characters so one moment cannot crowd the prompt.
    /// </summary>
    public static string BeforeCaption(RecordingMoment m, int index) =>
        $"Moment {index + 1} — BEFORE (click at x={(int)m.ClickX}, y={(int)m.ClickY} px)" +
        (m.Said.Length == 0 ? "" : "; said around it: “" + (m.Said.Length > 160 ? m.Said[..160] : m.Said) + "”") + ":";

    public static string AfterCaption(int index) => $"Moment {index + 1} — AFTER:";

    /// <summary>Labels from the reply, aligned with the moment order; null when unparseable.</summary>
    public static List<string>? ParseLabels(string reply)
    {
        // Only the text from the first '{' to the last '}' is parsed, so prose around the object
        // does not break parsing.
        var json = ClaudeContent.CodeBlock(reply, "json");
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            var obj = JsonNode.Parse(json[start..(end + 1)]) as JsonObject;
            if (obj?["labels"] is not JsonArray arr) return null;
            // Null entries become empty strings so positions stay aligned with the moments. A
            // non-string entry makes GetValue throw InvalidOperationException, which is caught
            // below and returns null.
            return arr.Select(l => l?.GetValue<string>()?.Trim() ?? "").ToList();
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }

    public static void ApplyLabels(IList<RecordingMoment> moments, IReadOnlyList<string> labels)
    {
        // Stops at the shorter of the two lists. An empty label leaves that moment's existing
        // label unchanged.
        for (var i = 0; i < moments.Count && i < labels.Count; i++)
            if (labels[i].Length > 0) moments[i].Label = labels[i];
    }

    // --- brief (mode "product", user's own recording) ---

    /// <summary>Starting point for a product brief built from the recording; <paramref name="based"/> is not mutated.</summary>
    public static LaunchBrief Brief(IEnumerable<RecordingMoment> moments, IReadOnlyList<CaptionWord> transcript, LaunchBrief based)
    {
        // Works on a copy, so the caller's brief is not mutated.
        var b = based.Copy();
        b.FilmType = "product";
        var selected = moments.Where(m => m.Selected).ToList();
        // Images alternate before, after for each selected moment, in the order the moments were
        // given.
        b.Screenshots = selected.SelectMany(m => new[] { m.Before, m.After }).ToList();
        // Labels are keyed by image string, so if two moments share an image, the later label
        // wins.
        var labels = new Dictionary<string, string>();
        for (var i = 0; i < selected.Count; i++)
        {
            var m = selected[i];
            labels[m.Before] = $"Moment {i + 1} BEFORE — {m.Label}. The user clicked at x={(int)m.ClickX}, y={(int)m.ClickY} px in this image.";
            labels[m.After] =  $"Moment {i + 1} AFTER — the real result of that click: {m.Label}.";
        }
        b.ScreenshotLabels = labels;
        // The fixed instruction comes first, then any existing notes; null or empty entries are
        // dropped before joining.
        var notes = string.Join("\n", new[]
        {
            "MADE FROM THE USER'S OWN RECORDING: the product images are real before/after pairs around clicks. Show each moment as a\r\n" +
            "real state change: the BEFORE screen, the cursor clicking exactly at the recorded point (scr.clickAt(x, y, at) with those\r\n" +
            "pixel coordinates), then the screen becomes the AFTER image (scr.become(\"<after asset id>\", at)). Nothing is invented.",
            based.Notes
        }.Where(n => !string.IsNullOrEmpty(n)));
        // The whole transcript is appended, not just the words around each moment, capped at 3000
        // characters.
        if (transcript.Count > 0)
        {
            var said = string.Join(" ", transcript.Select(w => w.Text));
            notes += "\nWhat the user said while recording (use their words where they're strong): “" + (said.Length > 3000 ? said[..3000] : said) + "”";
        }
        b.Notes = notes;
        return b;
    }
}

/// <summary>Designed screenshots: a model proposes simplified-UI "models" for real screenshots, we validate, and the page's JS replaces those screens with live, designed versions.</summary>
public static class ScreenModels
{
    /// <summary>The regions worth asking about (the first 45).</summary>
    public static List<UiRegion> Marked(IReadOnlyList<UiRegion> regions) => regions.Take(45).ToList();

    /// <param name="catalog">One line per archetype: its name — idea · nodes · props.</param>
    /// <param name="designer">Also allow one custom screen per image ("archetype":"custom" + "design").</param>
    public static string Prompt(int width, int height, string product, string? note, IReadOnlyList<UiRegion> marked, string catalog, bool designer)
    {
        // Regions are numbered from 1 to match the boxes drawn on the image. Box values are
        // truncated to integers and formatted culture-independently, so the prompt does not depend
        // on the machine's locale.
        var lines = string.Join("\n", marked.Select((r, i) =>
            $"[{i + 1}] {r.Id} ({r.Role} “{r.Name}”) " +
            $"{string.Join(",", r.Box.Select(b => ((int)b).ToString(System.Globalization.CultureInfo.InvariantCulture)))}"));
        var productName = product.Length == 0 ? "the product" : product;
        // The user's note line appears only when the note is non-null and non-empty.
        var noteLine = note is { Length: > 0 } ? $"The user says it shows: “{note}”. " : "";
        // In designer mode, the prompt also allows one custom screen with a free-text design
        // brief; Parse checks for that brief.
        var designerLine = designer
            ? "\n\n   If NO archetype can show what this screen proves (a 3D/CAD viewport, a DAW, a medical viewer, a game HUD, a map tool…),\n" +
              "   use \"archetype\": \"custom\" for that one (at most one per screenshot) and add \"design\": a short brief of the bespoke screen\n" +
              "   to design — its 2–5 regions, the focal element and the real labels/data it keeps; \"focal\" and \"props\" may be omitted."
            : "";
        return $"This is a real screenshot of {productName}'s UI ({width}×{height} px). {noteLine}\n" +
               $"Numbered boxes mark its mapped regions (number, region id, role “name”, x,y,w,h):\n{(lines.Length == 0 ? "(none mapped)" : lines)}\n\n" +
               "A launch film will show this product with DESIGNED showcase screens: live, simplified screens rebuilt from the product's real\n" +
               "design system, one idea each, the way Linear, Apple and Stripe launch films show UI. The archetypes it can build\n" +
               "(name — idea · nodes · props):\n" + catalog + "\n\n" +
               "1) Propose 1–4 showcase screens this screenshot PROVES — each one idea a first-time viewer gets in 1.5 s. For each give\n" +
               "   \"archetype\" (a name from the list), \"idea\" (the claim, ≤ 10 words), \"region\" (the region id it corresponds to),\n" +
               "   \"density\" (1 = hero, the focal component alone; 2 = context, focal + ghost shell; 3 = product, full but simplified),\n" +
               "   \"focal\" (the node id that carries the idea — from the archetype's nodes when listed) and \"props\": filled from the REAL\n" +
               "   labels, names, numbers, statuses and icons visible here. Idealise (shorter, 4–6 rows at most, consistent names, slightly\n" +
               "   round but believable numbers) but stay true to the product: never invent a feature, never lorem ipsum / Acme / John Doe,\n" +
               "   never a real person's email or private data." + designerLine + "\n" +
               "2) \"style\" — the design system as seen here: \"mode\" (\"dark\"|\"light\"), \"radius\" {\"sm\",\"md\",\"lg\"} in image px (inputs/chips,\n" +
               "   buttons, cards/panels), \"density\" (\"compact\"|\"comfortable\"), \"font\" (\"neo-grotesk\"|\"geometric\"|\"humanist\"|\"grotesque-wide\"|\n" +
               "   \"serif\"|\"mono\"|\"system\"), \"fontGuess\" (the closest typeface name), \"icons\" (\"stroke\"|\"fill\"), \"stroke\" (icon stroke width on a\n" +
               "   24-unit grid), \"shadows\" (\"flat\"|\"soft\"|\"elevated\"), \"voice\" (up to 12 short real UI strings: buttons, tabs, headings, statuses).\n" +
               "Reply with JSON only: {\"screens\":[{\"archetype\":\"…\",\"idea\":\"…\",\"region\":\"…\",\"density\":2,\"focal\":\"…\",\"props\":{…}}],\"style\":{…}}";
    }

    /// <summary>(validated screens, style or null). Screens without an archetype (or a custom one without a design) are dropped, as are unknown regions;
    /// style.radius is halved for images 2200 px wide or more.</summary>
    public static (List<JsonObject> screens, JsonObject? style) Parse(string reply, IReadOnlyCollection<string> regionIds, int imageWidth, bool designer)
    {
        // Uses the same first-brace to last-brace extraction as ParseLabels. Malformed JSON, or a
        // root that is not an object, yields no screens and no style.
        var start = reply.IndexOf('{'); var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) return (new List<JsonObject>(), null);
        JsonObject? obj;
        try { obj = JsonNode.Parse(reply[start..(end + 1)]) as JsonObject; }
        catch (JsonException) { return (new List<JsonObject>(), null); }
        if (obj is null) return (new List<JsonObject>(), null);

        var ids = regionIds.ToHashSet();
        var screens = new List<JsonObject>();
        // At most four screens are read, matching the 1–4 the prompt asks for; non-object entries
        // and entries without a string archetype are skipped.
        foreach (var node in (obj["screens"] as JsonArray ?? new JsonArray()).Take(4))
        {
            if (node is not JsonObject m) continue;
            if (m["archetype"] is not JsonValue at || !at.TryGetValue<string>(out var archetype) || archetype.Length == 0) continue;
            // Any numeric density is truncated and clamped to 1–3, and a missing one becomes 2.
            // For example, 3.7 becomes 3 and 0 becomes 1.
            var density = m["density"] is JsonValue dv && dv.TryGetValue<double>(out var dd) ? (int)dd : 2;
            // Props are deep-cloned because a JsonNode can belong to only one parent, and the
            // parsed tree still owns the original.
            var o = new JsonObject { ["archetype"] = archetype, ["props"] = m["props"]?.DeepClone() as JsonObject ?? new JsonObject(), ["density"] = Math.Max(1, Math.Min(3, density)) };
            foreach (var key in new[] { "idea", "focal" })
                if (m[key] is JsonValue v && v.TryGetValue<string>(out var s)) o[key] = s;
            // A custom screen without a design brief is dropped only in designer mode; outside it,
            // "custom" passes through like any other archetype name.
            if (designer && archetype == "custom")
            {
                if (m["design"] is not JsonValue dz || !dz.TryGetValue<string>(out var brief) || brief.Length == 0) continue;
                o["design"] = brief;
            }
            // An unknown or missing region removes only the region field; the screen itself is
            // still kept.
            if (m["region"] is JsonValue rv && rv.TryGetValue<string>(out var region) && ids.Contains(region)) o["region"] = region;
            screens.Add(o);
        }

        var style = obj["style"] as JsonObject;
        if (style?["radius"] is JsonObject rad)
        {
            // For images 2200 px or wider, each numeric radius is halved and rounded with
            // midpoints away from zero, so 24 becomes 12 and 5 becomes 3. Non-numeric radius
            // values and all other style fields pass through unchanged.
            var scale = imageWidth >= 2200 ? 2.0 : 1.0;
            // The keys are copied to a list first because the loop replaces values in the object
            // it enumerates.
            foreach (var key in rad.Select(kv => kv.Key).ToList())
                if (rad[key] is JsonValue rv && rv.TryGetValue<double>(out var px)) rad[key] = Math.Round(px / scale, MidpointRounding.AwayFromZero);
        }
        return (screens, style);
    }

    /// <summary>One line per modelled asset for the brief's notes (keeps the film's code writing the same screens).</summary>
    public static string Note(string assetId, IReadOnlyList<JsonObject> screens) =>
        $"\n  DESIGNED SCREENS it proves (M.screenModels[\"{assetId}\"][n]): " +
        string.Join("\n    ", screens.Select((m, n) =>
        {
            // Props JSON is cut at 700 characters with an ellipsis. Missing fields print as "?",
            // "2", "-" or empty text, so each line keeps the same shape.
            var props = m["props"]?.ToJsonString() ?? "{}";
            return $"[{n}] {m["archetype"]?.ToString() ?? "?"} density {m["density"]?.ToString() ?? "2"}, focal {m["focal"]?.ToString() ?? "-"}, " +
                   $"region {m["region"]?.ToString() ?? "-"} — {m["idea"]?.ToString() ?? ""}; props {(props.Length > 700 ? props[..700] + "…" : props)}";
        }));

    /// <summary>JSON that defines <c>M.screenModels</c> (asset id → models array) plus a tiny snippet that merges them into <c>M.screens</c> when that is an array.</summary>
    public static string Js(IReadOnlyDictionary<string, List<JsonObject>> models)
    {
        // Asset ids are sorted ordinally so the same models always produce the same script text.
        var all = new JsonObject();
        foreach (var (id, screens) in models.OrderBy(k => k.Key, StringComparer.Ordinal))
            all[id] = new JsonArray(screens.Select(s => s.DeepClone()).ToArray());
        // The relaxed encoder leaves non-ASCII and HTML-sensitive characters unescaped in the
        // emitted script.
        return "M.screenModels = " + all.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + ";\n" +
               "if (Array.isArray(M.screens)) Object.assign(M.screens, M.screenModels);\n";
    }
}
