using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>The copilot's settings tools: raw enum spellings, readable setting values and
/// patch merging over an element.</summary>
public static class CopilotSettings
{
    /// <summary>
    /// The enum is serialized with the shared compact options and the surrounding quotes trimmed,
    /// giving its JSON spelling.
    /// </summary>
    public static string Raw<E>(E value) where E : struct, Enum
        => JsonSerializer.Serialize(value, AlletraJson.Compact).Trim('"');

    /// <summary>One line the model reads: the type's name, then its cases' raw values.</summary>
    public static string List<E>(string name) where E : struct, Enum
        => name + ": " + string.Join("|", Enum.GetValues<E>().Select(Raw));

    public static string Choices<E>() where E : struct, Enum => string.Join("|", Enum.GetValues<E>().Select(Raw));

    public static string Options => string.Join("\n", new[] {
        List<ZoomMode>("ZoomMode"),
        List<MaskKind>("MaskKind"),
        List<LayoutKind>("LayoutKind"),
        List<CameraPosition>("CameraPosition"),
        List<CameraAspect>("CameraAspect"),
        List<CameraLayout>("CameraLayout"),
        List<OverlayAnimation>("OverlayAnimation (enter/exit)"),
        List<SceneTransition>("SceneTransition (transitionIn/Out)"),
        List<FontChoice>("FontChoice"),
        List<FontWeightChoice>("FontWeightChoice"),
        List<TextAlign>("TextAlign"),
        List<ShapeKind>("ShapeKind"),
        List<EffectKind>("EffectKind"),
        List<MediaPlacement>("MediaPlacement"),
        List<AudioKind>("AudioKind"),
        List<CaptionStyle>("CaptionStyle"),
        List<CaptionPosition>("CaptionPosition"),
        List<BackgroundKind>("BackgroundKind"),
        List<ClickEffect>("ClickEffect"),
        List<ClickSound>("ClickSound"),
        List<CursorType>("CursorType"),
        List<CursorAnimation>("CursorAnimation"),
        List<ScreenAnimation>("ScreenAnimation"),
        List<MotionPreset>("MotionPreset"),
    });

    /// <summary>A settings value as readable JSON: the given keys dropped, object keys sorted,
    /// long strings shortened; "{}" when it cannot be encoded.</summary>
    public static string Json<T>(T value, params string[] dropping)
    {
        // Anything that fails to encode, or encodes to JSON null, is shown as "{}".
        try { return Trim(JsonSerializer.SerializeToNode(value, AlletraJson.Compact), dropping.ToHashSet())?.ToJsonString(Readable) ?? "{}"; }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return "{}"; }
    }

    // Readable: slashes/quotes as written.
    static readonly JsonSerializerOptions Readable = new(AlletraJson.Compact)
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // Strings over 140 characters end in an ellipsis; object keys are sorted and the dropped ones left out.
    static JsonNode? Trim(JsonNode? v, HashSet<string> dropping)
    {
        switch (v)
        {
            case JsonValue s when s.TryGetValue<string>(out var text):
                // The cut is by UTF-16 units, so a 200-character string becomes its first 140
                // characters plus "…".
                return JsonValue.Create(text.Length > 140 ? text[..140] + "…" : text);
            case JsonArray a:
                // Dropped keys apply at every depth, including objects inside arrays.
                return new JsonArray(a.Select(x => Trim(x, dropping)).ToArray());
            case JsonObject o:
            {
                var t = new JsonObject();
                // Ordinal sorting keeps the key order stable regardless of culture.
                foreach (var pair in o.Where(p => !dropping.Contains(p.Key)).OrderBy(p => p.Key, StringComparer.Ordinal))
                    t[pair.Key] = Trim(pair.Value, dropping);
                return t;
            }
            // Numbers, booleans and other values are cloned because a node can belong to only one
            // parent.
            default: return v?.DeepClone();
        }
    }

    /// <summary>Merges the patch over the element's JSON, leaving the protected keys (default "id")
    /// alone, and decodes the result. Null when the element cannot be encoded, the merged element
    /// does not decode, or it does not read back every patched value.</summary>
    public static T? Merge<T>(T value, JsonObject patch, params string[] protectedKeys) where T : class
    {
        // With no keys given, "id" is protected, so a patch cannot change an element's identity.
        var guard = (protectedKeys.Length == 0 ? new[] { "id" } : protectedKeys).ToHashSet();
        try
        {
            if (JsonSerializer.SerializeToNode(value, AlletraJson.Compact) is not JsonObject o) return null;
            // Nested objects merge key by key; arrays and plain values in the patch replace what
            // was there.
            var merged = JsonSerializer.Deserialize<T>(Deep(o, patch, guard), AlletraJson.Compact);
            // Re-encoding and comparing against the patch catches values the type silently dropped
            // or changed while decoding.
            if (merged == null || JsonSerializer.SerializeToNode(merged, AlletraJson.Compact) is not JsonNode data
                || !Holds(patch, data, guard)) return null;
            return merged;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException) { return null; }
    }

    static bool Holds(JsonNode? patch, JsonNode? actual, HashSet<string> guard)
    {
        switch (patch)
        {
            // Only the patched keys are checked; keys the patch does not name may hold anything.
            case JsonObject p when actual is JsonObject o:
                foreach (var (k, v) in p)
                    if (!guard.Contains(k) && !Holds(v, o[k], guard)) return false;
                return true;
            // Arrays must match in length and item by item.
            case JsonArray p when actual is JsonArray a && a.Count == p.Count:
                for (var i = 0; i < p.Count; i++) if (!Holds(p[i], a[i], guard)) return false;
                return true;
            // Numbers by value and strings case-insensitively; a null patch value reads back as null.
            case JsonValue p when actual is JsonValue a:
                // Numbers compare within 1e-9, so 0.1 written as 0.1000000000001 still holds.
                if (p.TryGetValue<double>(out var x) && a.TryGetValue<double>(out var y)) return Math.Abs(x - y) < 1e-9;
                if (p.TryGetValue<string>(out var s) && a.TryGetValue<string>(out var s2)) return string.Equals(s, s2, StringComparison.OrdinalIgnoreCase);
                if (p.TryGetValue<bool>(out var b) && a.TryGetValue<bool>(out var b2)) return b == b2;
                return false;
            // A null patch value holds only if the key reads back as null or is absent.
            case null: return actual is null;
            default: return false;
        }
    }

    // Deep merge over parsed trees: nested patches recurse, anything else is copied.
    static JsonObject Deep(JsonObject target, JsonObject patch, HashSet<string> guard)
    {
        // The target is cloned so the caller's tree is left unchanged.
        var h = (JsonObject)target.DeepClone();
        foreach (var (k, v) in patch)
        {
            if (guard.Contains(k)) continue;
            // A nested patch object is merged only if the existing value is also an object;
            // otherwise it replaces that value whole.
            if (v is JsonObject nested && target[k] is JsonObject under) h[k] = Deep(under, nested, guard);
            else h[k] = v?.DeepClone();
        }
        return h;
    }

    // Short ids are the first 8 hex digits of the id, lowercase.
    public static string Short(Guid id) => id.ToString("D")[..8].ToLowerInvariant();

    /// <summary>
    /// An empty key would match every id, so it matches none.
    /// </summary>
    public static bool Matches(Guid id, string key) =>
        key.Length > 0 && id.ToString("D").StartsWith(key, StringComparison.OrdinalIgnoreCase);
}
