using System;

namespace Alletra.Core;

/// <summary>
/// Where Claude traffic goes, and with what key.
///
/// Both roots stay overridable through the environment, so the client's
/// behaviour under a dropped connection, a reset socket, or a response with
/// no completion event can be exercised against a server the test owns.
/// </summary>
public static class ClaudeEndpoints
{
    /// <summary>Anthropic's hosted API, used when no override is set — the shipped default.</summary>
    public const string HostedClaude = "https://api.anthropic.com";
    /// <summary>Hosted AI service root; each <c>/{provider}</c> is that provider's remote proxy base URL.</summary>
    public const string HostedAi = "https://ai.hosted-service.example/ai";

    /// <summary>Public key for the hosted AI service. It is not an Anthropic key.</summary>
    public const string HostedKey = "YOUR_HOSTED_SERVICE_PUBLISHABLE_KEY";

    // Overrides from the environment are accepted only over https, or over
    // http to this machine.
    private static Uri? Usable(string? value)
    {
        // A relative or unparsable value falls back to the hosted default rather than failing.
        if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
        // Only these two literal host names count as local; other loopback forms such as ::1 are
        // rejected over http.
        bool local = uri.Host == "localhost" || uri.Host == "127.0.0.1";
        // && binds tighter than ||, so this reads https, or else http to a local host.
        return uri.Scheme == "https" || uri.Scheme == "http" && local ? uri : null;
    }

    public static Uri Claude => Usable(Environment("ALLETRA_CLAUDE_URL")) ?? new Uri(HostedClaude);
    public static Uri Ai => Usable(Environment("ALLETRA_AI_URL")) ?? new Uri(HostedAi);
    /// <summary>
    /// An empty variable counts as unset, so the built-in key applies.
    /// </summary>
    public static string AiKey => Environment("ALLETRA_CLOUD_KEY") is { Length: > 0 } key ? key : HostedKey;

    /// <summary>Read an environment override. Tests replace this with an in-memory
    /// table; the bare environment is ambient, process-wide state.</summary>
    public static Func<string, string?> Environment { get; set; } = System.Environment.GetEnvironmentVariable;

    private static Uri Join(Uri baseUri, string path) =>
        new(baseUri.ToString().TrimEnd('/') + "/" + path.TrimStart('/'));

    /// <summary>
    /// Recomputed on every access, so a changed Environment function takes effect on the next
    /// request.
    /// </summary>
    public static Uri Messages => Join(Claude, "v1/messages");
    public static Uri Models => Join(Claude, "v1/models");
    public static Uri OAuthToken => Join(Claude, "v1/oauth/token");

    /// <summary>Claude Code's account bootstrap: what the signed-in account is
    /// <em>able</em> to do.</summary>
    public static Uri Bootstrap => Join(Claude, "api/claude_cli/bootstrap");

    /// <summary>A hosted AI provider's remote proxy base.</summary>
    public static Uri AiProvider(string provider, string? voice = null) =>
        Join(Ai, provider + (voice == null ? "" : "/" + voice));
}
