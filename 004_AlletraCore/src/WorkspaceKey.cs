using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>An AI key stored for the whole team; only its last four characters come back.</summary>
public sealed class WorkspaceKey
{
    [JsonPropertyName("provider")] public string Provider { get; set; } = "";
    [JsonPropertyName("last4")] public string Last4 { get; set; } = "";
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
    [JsonPropertyName("added_by")] public Guid? AddedBy { get; set; }
}
