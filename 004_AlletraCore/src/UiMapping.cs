/*
 * Builds a vision-model prompt from OCR lines, parses the model's JSON reply into loose Raw
 * entries, and turns those into UiRegion records with pixel boxes and sampled colours. The calls
 * run Prompt, then ParseRaw on the reply, then Build with the same OCR line list, because the
 * indices in the reply point into that list. ParseRaw returns null when no JSON object can be
 * found or parsed. Build skips entries that have neither a usable line index nor a four-number
 * box, or that are under 6 px after clipping to the image.
 */
using System.Text.Json;

namespace Alletra.Core;

/// <summary>Turns OCR's word lines into the spatial map the planner aims at: named interactive regions with their on-screen boxes and
/// their own colours. The prompt asks a vision model for a map of the interface, and its structured reply becomes the targets.</summary>
public static class UiMapping
{
    // One region as the model's JSON reply describes it.
    public sealed class Raw { public string? Id { get; set; } public System.Collections.Generic.List<int>? Lines { get; set; } public double[]? Box { get; set; } public string Name { get; set; } = ""; public string Role { get; set; } = ""; }

    public static string Prompt(int width, int height, System.Collections.Generic.IReadOnlyList<OcrLine> lines)
    {
        // Only the first 400 lines are listed, each text is cut to 60 characters, and box values
        // are truncated to ints; the bracketed index is the line's position in 'lines', which
        // Build later looks up.
        var lineList = string.Join("\n", lines.Take(400).Select((l, i) => $"[{i}] \"{(l.Text.Length > 60 ? l.Text[..60] : l.Text)}\" {(int)l.Box.MinX},{(int)l.Box.MinY},{(int)l.Box.Width},{(int)l.Box.Height}"));
        // The requested reply shape is the one ParseRaw reads: a "regions" array whose items carry
        // id, name, role, lines and box.
        return $"This screenshot ({width}×{height} px) is a real product UI that a launch film will push into, click and type in.\n" +
               $"Text lines found by OCR (index, text, x,y,w,h in pixels):\n{lineList}\n\n" +
               "Map the UI into 15–45 named regions a motion designer would use:\n" +
               "- every important interactive element on its own: buttons, inputs/search fields, tabs, toggles, menu items, chips/badges,\n" +
               "  nav items, a specific card\n" +
               "- EVERY visible row of each list/table as its own \"row\" region (ids like \"inbox-row-1\", \"inbox-row-2\"… top to bottom), so\n" +
               "  rows can resolve one by one; a table's status/state column as a \"column\" region; each tag/label chip as \"chip\";\n" +
               "  app/integration icons as \"icon\" \n" +
               "- the meaningful containers: panels, sidebar, toolbar, a list as a whole, a chart, a modal, the main canvas/preview\n" +
               "For each: \"id\" (short kebab-case, e.g. \"export-button\", \"search-field\", \"timeline\", \"caption-styles\"), \"name\" (human),\n" +
               "\"role\" (button | field | tab | toggle | menu-item | option | chip | badge | icon | nav-item | row | column | card | list | panel |\n" +
               "sidebar | toolbar | header | chart | canvas | modal), and EITHER \"lines\": [OCR indices of the text inside it] (preferred for anything\n" +
               "that has text) and optionally \"box\", OR \"box\": [x, y, w, h] in pixels for elements without text (icons, charts, canvas).\n" +
               "For a field/input: \"lines\" = ONLY the placeholder or value text inside the field — never its label above or beside it —\n" +
               "and give its \"box\" (the field's own border/background).\n" +
               "Boxes must hug the element's visible edges (its background/border), not the whole screen.\n" +
               "Reply with JSON only: {\"regions\":[{\"id\":\"…\",\"name\":\"…\",\"role\":\"…\",\"lines\":[3,4],\"box\":[x,y,w,h]}]}";
    }

    public static System.Collections.Generic.List<Raw>? ParseRaw(string reply)
    {
        // The reply is cut from the first '{' to the last '}', so prose or code fences around the
        // JSON are ignored: 'Here: {"regions":[]} ok' parses as {"regions":[]}.
        var first = reply.IndexOf('{'); var last = reply.LastIndexOf('}');
        if (first < 0 || last <= first) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(reply[first..(last + 1)]);
            // A missing or non-array "regions" gives null, while an empty array gives an empty
            // list.
            if (!doc.RootElement.TryGetProperty("regions", out var regions) || regions.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            var output = new System.Collections.Generic.List<Raw>();
            foreach (var region in regions.EnumerateArray())
            {
                if (region.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                // Id stays null when absent so Build can fall back to Name; Name and Role become
                // "" when missing or not strings.
                var entry = new Raw
                {
                    Id = region.TryGetProperty("id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.String ? id.GetString() : null,
                    Name = region.TryGetProperty("name", out var name) && name.ValueKind == System.Text.Json.JsonValueKind.String ? name.GetString()! : "",
                    Role = region.TryGetProperty("role", out var role) && role.ValueKind == System.Text.Json.JsonValueKind.String ? role.GetString()! : ""
                };
                // Non-numeric and non-integer line indices are dropped here. Out-of-range ones are left in place
                // and filtered later in Build.
                if (region.TryGetProperty("lines", out var ls) && ls.ValueKind == System.Text.Json.JsonValueKind.Array)
                    entry.Lines = ls.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.Number && x.TryGetInt32(out _)).Select(x => x.GetInt32()).ToList();
                // A box is kept only when it has exactly four numbers; anything else leaves Box
                // null, which Build treats as no box.
                if (region.TryGetProperty("box", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Array && b.GetArrayLength() == 4 && b.EnumerateArray().All(x => x.ValueKind == System.Text.Json.JsonValueKind.Number))
                    entry.Box = b.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                output.Add(entry);
            }
            return output;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Lower-case kebab-case id: letters and digits kept, every other run of characters becomes one dash.</summary>
    public static string Slug(string s) =>
        string.Join("-", new string(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Split('-', System.StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Regions with these roles are passed to pixels.Snap; other roles keep their rectangle, padded
    /// only when it came from words alone.
    /// </summary>
    static readonly string[] Snapped = { "button", "field", "tab", "badge", "toggle", "chip", "nav-item", "row", "menu-item", "option" };

    /// <summary>
    /// Each channel is written as two uppercase hex digits, e.g. (255, 8, 0) gives "#FF0800".
    /// </summary>
    static string Hex((int R, int G, int B) c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    public static System.Collections.Generic.List<UiRegion> Build(System.Collections.Generic.IReadOnlyList<Raw> raw, System.Collections.Generic.IReadOnlyList<OcrLine> lines, Pixels pixels)
    {
        // Slugs already used in this call, so every returned Id is distinct.
        var seen = new System.Collections.Generic.HashSet<string>();
        var output = new System.Collections.Generic.List<UiRegion>();
        var canvas = new Rect(0, 0, pixels.Width, pixels.Height);
        foreach (var entry in raw)
        {
            // The words the vision model aimed it at.
            var aimed = (entry.Lines ?? new System.Collections.Generic.List<int>()).Where(i => i >= 0 && i < lines.Count).Select(i => lines[i].Box).ToList();
            Rect rect;
            if (aimed.Count > 0)
            {
                // The region starts as the union of all its aimed word boxes.
                rect = aimed.Skip(1).Aggregate(aimed[0], ScreenParts.Union);
                // A vision box that covers the core of the words is kept, so an element may be wider than its words.
                if (entry.Box is double[] vision && vision.Length == 4)
                {
                    var v = new Rect(vision[0], vision[1], vision[2], vision[3]);
                    // The model's box replaces the word union only if it contains, on all four
                    // sides, the union inset by 10% of its width and height.
                    var inset = rect.Inset(rect.Width * 0.1, rect.Height * 0.1);
                    if (v.X <= inset.X && v.Y <= inset.Y && v.MaxX >= inset.MaxX && v.MaxY >= inset.MaxY) rect = v;
                }
            }
            else
            {
                // Reached when no line index is in range; without a four-number box the entry is
                // skipped.
                if (entry.Box is not { Length: 4 } b) continue;
                rect = new Rect(b[0], b[1], b[2], b[3]);
            }

            // The snapping scale: the tallest word line, or the box's own height capped at 30.
            var cap = aimed.Count > 0 ? aimed.Max(p => p.Height) : Math.Min(rect.Height, 30);
            // Snap gets the cap as its scale and a flag that is true only for row and field.
            if (Snapped.Contains(entry.Role)) rect = pixels.Snap(rect, cap, entry.Role is "row" or "field");
            else if (aimed.Count > 0 && entry.Box == null) rect = rect.Inset(-cap * 0.6, -cap * 0.5); // words only: pad around them

            // Every rect is clipped to the image before the size check.
            rect = rect.Intersect(canvas);
            // Regions under 6 px in either dimension are dropped before a slug is reserved, so
            // they never claim an id.
            if (rect.Width < 6 || rect.Height < 6) continue;
            var roleName = string.IsNullOrEmpty(entry.Id) ? entry.Name : entry.Id!;
            // A repeated slug gets "-2" appended until it is free, so three entries named "search"
            // become "search", "search-2" and "search-2-2".
            var slug = Slug(roleName);
            while (seen.Contains(slug)) slug += "-2"; seen.Add(slug);

            // Grown by 2 px so words sitting on the edge after snapping still count as inside.
            var padded = rect.Inset(-2, -2);
            // The words inside the region, bottom first: a field takes the lowest, anything else the topmost.
            var inside = aimed.Where(p => p.X >= padded.X && p.Y >= padded.Y && p.MaxX <= padded.MaxX && p.MaxY <= padded.MaxY)
                .OrderByDescending(p => p.MaxY).ToList();
            // No words inside leaves text null, which makes Text null and moves background
            // sampling to the left edge.
            Rect? text = inside.Count == 0 ? null : entry.Role == "field" ? inside[0] : inside[^1];

            // The background is sampled just left of the text, or near the left edge when there is none.
            var sampleP = text.HasValue
                ? (Math.Max(rect.MinX + 2, text.Value.MinX - 5), text.Value.MidY)
                : (rect.MinX + Math.Min(6, rect.Width * 0.1), rect.MidY);
            // With text at MinX 120 in a rect at MinX 100, the sample x is max(102, 115) = 115;
            // with text at 104 it is max(102, 99) = 102, which stays inside the region. Without
            // text, a 200 px wide rect samples at MinX + 6, and a 40 px one at MinX + 4.
            var bg = pixels.ColorAt(sampleP.Item1, sampleP.Item2);

            // Boxes are rounded to whole pixels. Fg is measured against the chosen text, or else
            // the first aimed word, and is null when there are no words or when Contrasting
            // returns null.
            output.Add(new UiRegion
            {
                Id = slug,
                Name = entry.Name,
                Role = entry.Role,
                Box = new[] { System.Math.Round(rect.MinX), System.Math.Round(rect.MinY), System.Math.Round(rect.Width), System.Math.Round(rect.Height) },
                Bg = Hex(bg),
                Fg = (text.HasValue ? pixels.Contrasting(text.Value, bg) : aimed.Count > 0 ? pixels.Contrasting(aimed[0], bg) : null) is { } t ? Hex(t) : null,
                Text = text.HasValue
                    ? new[] { System.Math.Round(text.Value.MinX), System.Math.Round(text.Value.MinY), System.Math.Round(text.Value.Width), System.Math.Round(text.Value.Height) }
                    : null
            });
        }
        // Regions come out in the order of the raw entries, with skipped entries left out.
        return output;
    }
}
