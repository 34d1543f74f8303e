using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>A workspace: your personal one, or one shared with others.</summary>
public sealed class Team
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("personal")] public bool Personal { get; set; }

    /// <summary>The name a screen shows: a personal workspace reads "Personal".</summary>
    [JsonIgnore] public string DisplayName => Personal ? "Personal" : Name;
}
