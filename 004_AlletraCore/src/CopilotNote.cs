/*
 * Holds timed copilot notes and their reply threads, with every date written as seconds since
 * 2001-01-01 UTC by SwiftDateConverter and read from either that number or an ISO-8601 string.
 * Copy gives a note with its own attachment, reply and generated-id lists, so editing the copy
 * leaves the original's lists alone. The preset is stored as raw JSON text and parsed only when
 * PresetActions is read. Encode and Decode carry whole lists through the shared AlletraJson
 * options, and Decode gives null instead of throwing on malformed JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>Mirrors <c>Date()</c> / <c>JSONEncoder(.deferredToDate)</c>: reference-date seconds,
/// ISO-8601 as a fallback on read.</summary>
public sealed class SwiftDateConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Epoch for numeric dates: 0 reads as 2001-01-01T00:00Z and 86400 as 2001-01-02T00:00Z.
    /// </summary>
    static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Any non-numeric token is parsed as an invariant-culture date taken as UTC; an unparseable
    /// string becomes the current UTC time instead of failing the whole read.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        r.TokenType == JsonTokenType.Number ? Reference.AddSeconds(r.GetDouble())
            : DateTime.TryParse(r.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d) ? d : DateTime.UtcNow;
    /// <summary>
    /// Converts to UTC before subtracting, so 2001-01-01T00:01:00Z writes 60.
    /// </summary>
    public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions o) =>
        w.WriteNumberValue((v.ToUniversalTime() - Reference).TotalSeconds);
}

public sealed class NoteReply
{
    public bool FromPerson { get; set; }
    public string Text { get; set; } = "";
    [JsonConverter(typeof(SwiftDateConverter))]
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public NoteReply() { }
    public NoteReply(bool fromPerson, string text) { FromPerson = fromPerson; Text = text; }
}

/// <summary>A timed copilot comment: one event at the playhead.</summary>
public sealed class CopilotNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Time { get; set; }
    public double? End { get; set; }
    public NoteStatus Status { get; set; }
    public string Text { get; set; } = "";
    public List<string> Attachments { get; set; } = new();
    public List<NoteReply> Thread { get; set; } = new();
    public string? Summary { get; set; }
    public string? Understanding { get; set; }
    public Rect? Focus { get; set; }
    [JsonConverter(typeof(SwiftDateConverter))]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Serialized under the exact key "commentID" rather than the policy's name.
    /// </summary>
    [JsonPropertyName("commentID")] public Guid? CommentId { get; set; }
    public List<Guid>? Generated { get; set; }
    public string? Preset { get; set; }
    public bool? Stopped { get; set; }
    public CopilotNote() { }
    public CopilotNote(double time, string text) { Time = time; Text = text; }

    public CopilotNote Copy()
    {
        // The clone keeps the same Id, and its list fields still point at the original's lists
        // until they are replaced below.
        var c = (CopilotNote)MemberwiseClone();
        c.Attachments = new List<string>(Attachments);
        // Replies are rebuilt one by one, so the copy's thread shares no NoteReply objects with
        // the original.
        c.Thread = Thread.Select(r => new NoteReply(r.FromPerson, r.Text) { Date = r.Date }).ToList();
        c.Generated = Generated == null ? null : new List<Guid>(Generated);
        return c;
    }

    // The preset stays the raw JSON string it was given; `PresetActions` is the one shared reader.

    /// <summary>The preset actions as objects, or null when absent or not a JSON array of them.</summary>
    [JsonIgnore] public List<System.Text.Json.Nodes.JsonObject>? PresetActions
    {
        get
        {
            if (Preset == null) return null;
            try
            {
                // Non-object array items are dropped, so [{"a":1}, 2] yields one object; a
                // non-array root gives null.
                return System.Text.Json.Nodes.JsonNode.Parse(Preset) is System.Text.Json.Nodes.JsonArray a
                    ? a.OfType<System.Text.Json.Nodes.JsonObject>().ToList() : null;
            }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>The notes as the tool returns them, in the shared JSON options.</summary>
    public static string Encode(IEnumerable<CopilotNote> notes) => JsonSerializer.Serialize(notes.ToList(), AlletraJson.Options);

    public static List<CopilotNote>? Decode(string json)
    {
        try { return JsonSerializer.Deserialize<List<CopilotNote>>(json, AlletraJson.Options); }
        catch (JsonException) { return null; }
    }
}
