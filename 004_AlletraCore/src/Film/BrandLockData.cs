using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core.Film;

/// <summary>One brand's lock: the identity that must not move between runs, and
/// the rules that hold it.</summary>
public sealed class BrandLockData
{
    /// <summary>
    /// The JSON names are fixed by these attributes, so renaming a property keeps files readable;
    /// changing a name here breaks existing files.
    /// </summary>
    [JsonPropertyName("brand")] public string Brand { get; set; } = "";
    [JsonPropertyName("website")] public string Website { get; set; } = "";
    [JsonPropertyName("aliases")] public List<string> Aliases { get; set; } = new();
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    /// <summary>
    /// Kept as a string, so its format is whatever the writer put there and is not parsed on
    /// reading.
    /// </summary>
    [JsonPropertyName("lockedAt")] public string LockedAt { get; set; } = "";
    [JsonPropertyName("look")] public string Look { get; set; } = "";
    [JsonPropertyName("typeSystem")] public string TypeSystem { get; set; } = "";
    [JsonPropertyName("stage")] public string Stage { get; set; } = "";
    [JsonPropertyName("palette")] public string Palette { get; set; } = "";
    [JsonPropertyName("logo")] public string Logo { get; set; } = "";
    [JsonPropertyName("houseMoves")] public List<string> HouseMoves { get; set; } = new();
    [JsonPropertyName("expect")] public List<string> Expect { get; set; } = new();
    /// <summary>
    /// Each field starts empty rather than null, so a file missing a key still gives lists that can
    /// be enumerated.
    /// </summary>
    [JsonPropertyName("bannedColors")] public List<string> BannedColors { get; set; } = new();
    [JsonPropertyName("rules")] public List<string> Rules { get; set; } = new();
}

/// <summary>A lock together with the folder it lives in and its key.</summary>
public sealed record ResolvedLock(BrandLockData Lock, string Folder, string Key);

/// <summary>An approved board: its states, its claim and motion, why it was
/// chosen, and the stills made for it.</summary>
public sealed class ApprovedBoard
{
    /// <summary>
    /// Written as the short key "n"; the JSON names, not the C# names, are what existing files
    /// hold.
    /// </summary>
    [JsonPropertyName("n")] public int N { get; set; }
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("states")] public List<string> States { get; set; } = new();
    [JsonPropertyName("claim")] public string Claim { get; set; } = "";
    [JsonPropertyName("motion")] public string Motion { get; set; } = "";
    [JsonPropertyName("why")] public string Why { get; set; } = "";
    /// <summary>
    /// A board saved without "kind" reads back as "product".
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "product";
    /// <summary>
    /// Stills map a key to a value, both strings; a duplicate key in the JSON keeps the last one.
    /// </summary>
    [JsonPropertyName("stills")] public Dictionary<string, string> Stills { get; set; } = new();
    [JsonPropertyName("nodes")] public List<string> Nodes { get; set; } = new();
}
