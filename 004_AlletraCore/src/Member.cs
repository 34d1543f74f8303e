/*
 * Holds one team membership read from JSON: the user, their role, when they joined, and the
 * related profile under the "profiles" key.
 */
using System.Text.Json.Serialization;

namespace Alletra.Core;

public sealed class Member
{
    [JsonPropertyName("user_id")] public Guid UserId { get; set; }
    [JsonPropertyName("role")] public TeamRole Role { get; set; }
    [JsonPropertyName("joined_at")] public DateTimeOffset JoinedAt { get; set; }
    [JsonPropertyName("profiles")] public Profile? Profile { get; set; }

    /// <summary>
    /// Not serialized; it mirrors UserId.
    /// </summary>
    [JsonIgnore] public Guid Id => UserId;
}
