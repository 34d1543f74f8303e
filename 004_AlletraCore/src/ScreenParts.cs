/*
 * Turns a screenshot into named UIPart boxes in 0–1 image fractions. There are two routes: Parse
 * reads a vision model's JSON reply to Prompt, and FromTextLines clusters OCR line rectangles as a
 * fallback. Both clamp boxes to Rect.Unit and drop boxes that are too small or cover most of the
 * screen.
 */
using System.Text.Json;

namespace Alletra.Core;

public static class ScreenParts {

    /// <summary>The marshal: we ask an eye, not an artist.</summary>
    public const string Prompt = """
        This is a screenshot of a software product. Identify the 4–8 most visually meaningful UI components that a motion designer would animate separately in a launch video: e.g. sidebar, list, a specific card, chart, input/composer, primary button, modal, header, detail panel. Prefer self-contained rectangles with their own background or border. Boxes must be tight to the component's visible edges and must not cover the whole screenshot.
        Reply with JSON only: {"parts":[{"name":"Inbox list","role":"list","box":[x,y,width,height]}]} where box values are fractions 0–1 of the image width/height, origin top-left. Roles: sidebar, list, card, chart, input, button, panel, header, modal, toolbar.
        """;

    public static Rect Intersect(Rect a, Rect b) => a.Intersect(b);
    public static Rect Union(Rect a, Rect b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.MaxX, b.MaxX) - Math.Min(a.X, b.X), Math.Max(a.MaxY, b.MaxY) - Math.Min(a.Y, b.Y));
    /// <summary>
    /// The comparisons are strict, so boxes whose edges only touch do not count as intersecting.
    /// </summary>
    public static bool Intersects(Rect a, Rect b) => a.X < b.MaxX && b.X < a.MaxX && a.Y < b.MaxY && b.Y < a.MaxY;

    /// <summary>Marshal the eye's JSON into clamped, filtered sections.</summary>
    public static List<UIPart>? Parse(string reply) {
        // The reply is cut from its first '{' to its last '}', so prose around the JSON is
        // ignored.
        var start = reply.IndexOf('{'); var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try {
            using var doc = JsonDocument.Parse(reply[start..(end + 1)]);
            if (!doc.RootElement.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Array) return null;
            var found = new List<UIPart>();
            foreach (var part in parts.EnumerateArray()) {
                if (part.ValueKind != JsonValueKind.Object || !part.TryGetProperty("box", out var b) || b.ValueKind != JsonValueKind.Array || b.GetArrayLength() != 4) continue;
                // Non-numeric entries become NaN, and the next line skips any part that has one.
                double[] values = b.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble() : double.NaN).ToArray();
                if (values.Any(double.IsNaN)) continue;
                var boxed = Rect.Unit.Intersect(new Rect(values[0], values[1], values[2], values[3]));
                // A box 0.95 by 0.95 has area 0.9025, which is at least 0.85, so it is dropped as
                // near-whole-screen.
                if (boxed.Width <= 0.04 || boxed.Height <= 0.03 || boxed.Width * boxed.Height >= 0.85) continue;
                string name = part.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "Component";
                string role = part.TryGetProperty("role", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : "panel";
                found.Add(new UIPart(name, role, boxed));
            }
            // An empty list means valid JSON with no usable parts, while null means the reply was
            // unparseable.
            return found;
        } catch (JsonException) { return null; }
    }

    /// <summary>Fallback sections from OCR lines. Repeated UI is intentional: cards, rows, chips, and chats are useful animation parts.</summary>
    public static List<UIPart> FromTextLines(IEnumerable<Rect> lines) {
        var groups = new List<Rect>();
        foreach (var l in lines.OrderBy(l => l.Y)) {
            // Lines are taken top to bottom, and each joins the first group whose box, widened by
            // 0.03 and 0.035, overlaps it.
            int i = groups.FindIndex(b => Intersects(b.Inset(-0.03, -0.035), l));
            if (i >= 0) groups[i] = Union(groups[i], l); else groups.Add(l);
        }
        bool merged = true;
        while (merged) { merged = false;
            // After each merge the scan restarts, because indices shifted, and it repeats until no
            // pair overlaps.
            for (int i = 0; i < groups.Count && !merged; i++) for (int j = i + 1; j < groups.Count; j++) if (Intersects(groups[i].Inset(-0.02, -0.02), groups[j])) { groups[i] = Union(groups[i], groups[j]); groups.RemoveAt(j); merged = true; break; }
        }
        // The groups are padded and clamped, and only mid-sized ones are kept. The six largest are
        // named by size rank.
        return groups.Select(b => Rect.Unit.Intersect(b.Inset(-0.015, -0.02))).Where(r => r.Width > 0.08 && r.Height > 0.05 && r.Width * r.Height < 0.7).OrderByDescending(r => r.Width * r.Height).Take(6).Select((r, i) => new UIPart($"Section {i + 1}", "panel", r)).ToList();
    }
}
