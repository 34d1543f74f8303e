using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// How the database's rows become the app's objects, and back.
/// An enum as a JSON string of its lower-cased name, the database's form —
/// a client must lower-case a value before it writes. Not System.Text.Json's
/// own JsonStringEnumConverter: a single undefined value would fail the whole
/// deserializer rather than falling back. So the reader ignores case and falls
/// back to the default, while the writer keeps exact lowercase.
public sealed class LowerEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Enum.TryParse<T>(reader.GetString(), ignoreCase: true, out var value) ? value : default;

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
}

public static class CloudJson
{
    /// Row-shaped models name their own columns with JsonPropertyName;
    /// names are matched exactly.
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Verbatim, like the document the server wrote: a camelized "mustHaveFPS"
        // would miss the row's "must_have_fps" and change rows the user never touched.
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// A JSON literal null reads as null for reference types; callers turn that into AnswerUnclear
    /// or an empty list.
    /// </summary>
    public static T? Read<T>(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
    public static T? Read<T>(JsonElement element) =>
        System.Text.Json.JsonSerializer.Deserialize<T>(element, Options);
    public static string Write<T>(T value) =>
        System.Text.Json.JsonSerializer.Serialize(value, Options);
}
