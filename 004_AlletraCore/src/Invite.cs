using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>An invite code for a team, and the role it joins as.</summary>
public sealed class Invite
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("role")] public TeamRole Role { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
}
