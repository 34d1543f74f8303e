using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>A brand kit, look or brand pack saved for a team; <see cref="Kind"/> says which.</summary>
public sealed class TeamAsset
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("team_id")] public Guid TeamId { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("value")] public JsonElement Data { get; set; }
    [JsonPropertyName("created_by")] public Guid? CreatedBy { get; set; }
}
