using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core.Film;

/// <summary>
/// The studio's style record: one JSON entry per rendered film — the brand, the film's own <c>"language"</c>
/// object, and the effects its plan's shots use — so the next direction pass starts from the brand's
/// previous film and varies from the recent ones instead of reaching for the same drawer every time.
/// </summary>
public static class StyleHistory
{
    public static List<JsonObject> Parse(string json)
    {
        // A top-level value that is not an array, or array items that are not objects, are dropped
        // rather than thrown on.
        try { return (JsonNode.Parse(json) as JsonArray)?.OfType<JsonObject>().ToList() ?? []; }
        catch (JsonException) { return []; }
    }

    private static string Line(JsonObject e)
    {
        var l = e["language"] as JsonObject;
        var name = (l?["signature"] as JsonObject)?["name"]?.ToString() ?? "-";
        var tran = (l?["transitions"] as JsonObject)?["family"]?.ToString() ?? "-";
        var effects = (e["effects"] as JsonArray)?.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).Take(12)
            ?? [];
        return $"- {e["brand"]?.ToString() ?? "?"} ({e["date"]?.ToString() ?? ""}): character “{l?["character"]?.ToString() ?? ""}” · transitions {tran} · type {l?["type"]?.ToString() ?? "-"} · signature {name} · effects used: {string.Join(", ", effects)}";
    }

    /// <summary>The prompt section both models get: the brand's previous film, if any, and the last five films overall.</summary>
    public static string Summary(IReadOnlyList<JsonObject> all, string brand)
    {
        var lines = new List<string>();
        // The last matching entry is the newest, because Recorded appends. Brand matching ignores
        // case, and a missing brand never matches.
        if (all.LastOrDefault(e => string.Equals(e["brand"]?.ToString(), brand, StringComparison.OrdinalIgnoreCase)) is { } last)
            lines.Add("PREVIOUS FILM FOR THIS BRAND (do not repeat its language unless the brief asks):\n" + Line(last));
        // The brand's previous film may also appear again in this list.
        var recent = all.TakeLast(5).ToList();
        if (recent.Count > 0)
            lines.Add("LAST FILMS OVERALL (vary from them):\n" + string.Join("\n", recent.Select(Line)));
        return string.Join("\n", lines);
    }

    /// <summary>Records the directed language and the plan's effects; keeps the last 60 entries.</summary>
    public static List<JsonObject> Recorded(List<JsonObject> all, string brand, string directionJson, DesignPlan plan, DateTime now)
    {
        JsonNode? parsed = null;
        // Only the span from the first '{' to the last '}' is parsed, so text around the JSON is
        // ignored. If nothing parses, the entry is saved with an empty language object rather than
        // being skipped.
        int a = directionJson.IndexOf('{'), b = directionJson.LastIndexOf('}');
        if (a >= 0 && b > a) { try { parsed = JsonNode.Parse(directionJson[a..(b + 1)]); } catch (JsonException) { } }
        var entry = new JsonObject
        {
            ["brand"] = brand,
            ["date"] = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["language"] = parsed as JsonObject ?? new JsonObject(),
            ["effects"] = new JsonArray(plan.Shots.Select(s => s.Effect).Where(e => e is not null).Select(e => (JsonNode)JsonValue.Create(e)).ToArray()),
        };
        // Builds a new list, so the caller's list is left as it was.
        var updated = new List<JsonObject>(all) { entry };
        // Trims the oldest entries, so 61 entries become the newest 60.
        if (updated.Count > 60) updated.RemoveRange(0, updated.Count - 60);
        return updated;
    }
}
