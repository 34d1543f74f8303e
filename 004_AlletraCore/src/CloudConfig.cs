namespace Alletra.Core;

/// What to connect to, and with. A hosted default on purpose: the feature
/// exists so people can share with others.
///
/// ── Resolution of each part ─────────────────────────────────
///
/// Each endpoint to its own host:
///
///   store   the database and sign-in, behind row-level security.
///   media   the account's files.
///   ai      the account's AI requests.
///   billing licences and seats.
///   web     the site's own pages.
///
/// Each value is read, in order, from an environment variable (tests, scripts)
/// and then a preference (letting a user point the program elsewhere without a
/// build). A missing or broken value falls back to the hosted default, never an
/// error.
public static class CloudConfig
{
    // ── hosted defaults ─────
    public const string HostedUrl = "https://your-project-ref.supabase.co";              // store
    public const string HostedKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";
    public const string HostedWeb = "https://alletra.example";
    public const string HostedMedia = "https://media.alletra.example";                     // media
    public const string HostedAi = "https://ai.alletra.example/ai";                        // ai
    public const string HostedBilling = "https://billing.alletra.example";                 // billing
    public const string CallbackText = "alletra://auth-callback";

    public static Uri Url => Endpoint("ALLETRA_CLOUD_URL", "cloudURL", HostedUrl);
    public static string Key => Value("ALLETRA_CLOUD_KEY", "cloudKey") ?? HostedKey;
    public static Uri MediaUrl => Endpoint("ALLETRA_MEDIA_URL", "mediaURL", HostedMedia);
    public static Uri AiUrl => Endpoint("ALLETRA_AI_URL", "aiURL", HostedAi);
    public static Uri BillingUrl => Endpoint("ALLETRA_BILLING_URL", "billingURL", HostedBilling);
    public static Uri WebUrl => Endpoint("ALLETRA_CLOUD_WEB", "cloudWebURL", HostedWeb);

    /// An environment variable can name a scratch session key, kept apart from a
    /// real sign-in.
    public static string StorageKey
    {
        get
        {
            var k = Environment("ALLETRA_CLOUD_SESSION");
            // An empty variable counts as unset and falls back to the normal key.
            return string.IsNullOrEmpty(k) ? "alletra-cloud" : k!;
        }
    }

    /// A scratch session key is held in memory only, unless the persist variable
    /// is set as well.
    public static bool SessionInMemory
    {
        get
        {
            var scratch = !string.IsNullOrEmpty(Environment("ALLETRA_CLOUD_SESSION"));
            // The persist variable alone does nothing; it only matters alongside a scratch key.
            return scratch && string.IsNullOrEmpty(Environment("ALLETRA_CLOUD_SESSION_PERSIST"));
        }
    }

    public static bool IsLocal => Url.Host is "127.0.0.1" or "localhost";
    /// <summary>
    /// Compares whole URIs, so a custom URL equal to the default counts as hosted.
    /// </summary>
    public static bool IsHosted => Url == new Uri(HostedUrl);

    // ── Resolution proper ──────────────────────────────────────────────

    static Uri Endpoint(string env, string key, string hosted)
    {
        var text = Value(env, key);
        return text is not null && Uri.TryCreate(text, UriKind.Absolute, out var u)
               && (u.Scheme == "http" || u.Scheme == "https") && u.Host.Length > 0
            ? u : new Uri(hosted);
    }

    static string? Value(string env, string key)
    {
        var e = Environment(env);
        // An empty environment variable counts as unset, so the preference is still consulted.
        if (e is { Length: > 0 }) return e;
        var p = Preferences(key);
        if (p is { Length: > 0 }) return p;
        return null;
    }

    /// The page a share link opens in a browser.
    public static Uri ReviewUrl(string token) => new(WebUrl.ToString().TrimEnd('/') + "/s/" + token);

    // These are the seams: the app ships the values, the tests use the seams.
    // Swapping them must touch neither the app nor what gets hosted.
    public static Func<string, string?> Environment { get; set; } =
        static name => System.Environment.GetEnvironmentVariable(name);
    /// <summary>
    /// By default there are no preferences, so only environment variables can override the hosted
    /// values.
    /// </summary>
    public static Func<string, string?> Preferences { get; set; } = static _ => null;

    // The custom URL scheme the app is handed back on when a sign-in finishes in the browser.
    public static readonly Uri CallbackUrl = new("alletra://auth-callback");
}
