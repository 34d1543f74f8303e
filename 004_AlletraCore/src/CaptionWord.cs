using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>
/// One spoken word with its real timing.
///
/// Deliberately <b>mutable</b>: captions are edited constantly (retimed, retyped, split, deleted),
/// and a mutable class sees in-place changes without the list being replaced.
/// </summary>
public sealed class CaptionWord
{
    /// <summary>Identity of this word; each new instance gets a fresh one.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>JSON fields this type does not model, kept so they survive a round trip.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>The end time: <see cref="T"/> plus <see cref="D"/>.</summary>
    [JsonIgnore]
    public double End => T + D;

    /// <summary>
    /// Empty rather than null, so a word read from JSON without text still gives a string.
    /// </summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// Start time; End adds D to it, so a start of 1.2 and a length of 0.3 end at 1.5.
    /// </summary>
    public double T { get; set; }
    /// <summary>
    /// Length rather than end time, so moving T shifts the whole word and keeps its length.
    /// </summary>
    public double D { get; set; }
}
