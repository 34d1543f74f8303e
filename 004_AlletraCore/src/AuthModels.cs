/*
 * Holds a signed-in user's session and converts it to and from JSON. Parse reads a token response
 * object into an AuthSession, FromJson wraps it for raw text, and ToJson writes a shape that Parse
 * reads back. That JSON text is what MemorySessionStore keeps between Save and Load, next to one
 * separate verifier string.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// In-memory session/verifier store.
public sealed class MemorySessionStore : ISessionStore
{
    string? session;
    string? verifier;
    public string? Load() => session;
    public void Save(string json) => session = json;
    /// <summary>
    /// Clear drops only the session; a saved verifier stays until SaveVerifier overwrites it.
    /// </summary>
    public void Clear() => session = null;
    public string? LoadVerifier() => verifier;
    public void SaveVerifier(string v) => verifier = v;
}

public sealed class AuthUser
{
    public Guid Id { get; set; }
    public string? Email { get; set; }
    public string? FullName { get; set; }
    public string? AvatarUrl { get; set; }
}

public sealed class AuthSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// Unix seconds. 0 = unknown (treated as expired so we refresh).
    public long ExpiresAt { get; set; }
    public AuthUser User { get; set; } = new();

    /// <summary>
    /// The session counts as expired once now plus the skew reaches ExpiresAt, so ExpiresAt 0 is
    /// always expired, and a skew of 60 reports a token that expires in under a minute as already
    /// expired.
    /// </summary>
    public bool IsExpired(int skewSeconds = 0) =>
        DateTimeOffset.UtcNow.ToUnixTimeSeconds() + skewSeconds >= ExpiresAt;

    /// <summary>
    /// User fields are written directly under "user" with no user_metadata, and Parse's fallbacks
    /// to the user's own full_name and avatar_url find them there when the text is read back.
    /// </summary>
    public string ToJson() => new JsonObject
    {
        ["access_token"] = AccessToken,
        ["refresh_token"] = RefreshToken,
        ["expires_at"] = ExpiresAt,
        ["user"] = new JsonObject
        {
            ["id"] = User.Id.ToString(),
            ["email"] = User.Email,
            ["full_name"] = User.FullName,
            ["avatar_url"] = User.AvatarUrl,
        },
    }.ToJsonString();

    /// Standard GoTrue token response shape (access_token, refresh_token, expires_at, user...).
    public static AuthSession? FromJson(string json)
    {
        try { return Parse(JsonNode.Parse(json) as JsonObject); } catch (System.Text.Json.JsonException) { return null; }
    }

    public static AuthSession? Parse(JsonObject? o)
    {
        var at = o?["access_token"]?.GetValue<string>();
        if (string.IsNullOrEmpty(at)) return null;
        // An explicit expires_at wins; otherwise expiry is now plus expires_in, or now plus 3600
        // if that is missing, e.g. now 1000000 with expires_in 600 gives 1000600.
        long exp = o!["expires_at"] is JsonValue ev && ev.TryGetValue<long>(out var e) ? e
            : DateTimeOffset.UtcNow.ToUnixTimeSeconds()
              + (o["expires_in"] is JsonValue iv && iv.TryGetValue<long>(out var i) ? i : 3600);
        var u = o!["user"] as JsonObject;
        var uid = u?["id"]?.GetValue<string>();
        // A response with no user id, or an id that does not parse as a Guid, yields no session at
        // all.
        if (uid is null || !Guid.TryParse(uid, out var gid)) return null;

        // Profile from user_metadata (full_name, avatar_url, picture). Only accept https URLs.
        var meta = u!["user_metadata"] as JsonObject;
        return new AuthSession
        {
            AccessToken = at!,
            RefreshToken = o["refresh_token"]?.GetValue<string>() ?? "",
            ExpiresAt = exp,
            User = new AuthUser
            {
                Id = gid,
                Email = u["email"]?.GetValue<string>(),
                FullName = meta?["full_name"]?.GetValue<string>() ?? u["full_name"]?.GetValue<string>(),
                AvatarUrl = new JsonNode?[] { meta?["avatar_url"], meta?["picture"], u["avatar_url"] }
                    .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                    .FirstOrDefault(s => s?.StartsWith("https://", StringComparison.Ordinal) == true),
            },
        };
    }
}
