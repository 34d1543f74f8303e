/*
 * Runs an OAuth authorization-code sign-in with PKCE in which the user copies a code back from the
 * approval page, then keeps the resulting access and refresh tokens as one JSON secret and renews
 * them on demand. BeginLogin creates a verifier and state held as the single pending login, and
 * CompleteLoginAsync parses the pasted text, exchanges it through ExchangeAsync and saves the
 * credentials. AccessTokenAsync and RenewAsync hand out the stored token or join one shared
 * refresh task started by StartRefresh. Shared fields change only under one lock, and a generation
 * counter makes late login, refresh and profile results discard themselves instead of overwriting
 * newer state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Alletra.Core;

/// <summary>First-party Claude Code OAuth. The flow uses PKCE with manual completion, and the
/// resulting credentials are kept in the secret store.</summary>
public sealed class ClaudeOAuth
{
    public const string ClientId = "YOUR_OAUTH_CLIENT_ID";
    public const string RedirectUri = "https://platform.claude.com/oauth/code/callback";
    /// <summary>
    /// The value from ClaudeEndpoints.Environment is used only when it is non-empty, and it is read
    /// again on every access, so each BeginLogin picks up the current setting.
    /// </summary>
    public static string AuthorizeUrl =>
        ClaudeEndpoints.Environment("ALLETRA_CLAUDE_AUTHORIZE_URL") is { Length: > 0 } u ? u
        : "https://claude.ai/oauth/authorize";
    public const string SecretName = "claude-account";
    /// <summary>
    /// A pending login older than this is reported as absent by LoginPending and rejected and
    /// cleared by CompleteLoginAsync.
    /// </summary>
    public static readonly TimeSpan LoginLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Tokens this close to expiry are refreshed before being handed out: with expiry at 12:00:00,
    /// a request at 11:58:30 has 90 s left, which is not more than 120 s, so a refresh starts.
    /// </summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Per-request time limit for token exchanges; running out is reported as a Timeout failure
    /// rather than as the caller's cancellation.
    /// </summary>
    public static readonly TimeSpan RequestLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// ExpiresAt is an absolute time computed from expires_in when the exchange completes; Email is
    /// null when no response carried it.
    /// </summary>
    public sealed record Credentials(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt, string? Email);
    private sealed record Login(string Verifier, string State, DateTimeOffset CreatedAt, Uri Url);

    private readonly HttpClient http;
    private readonly ISecretStore store;
    private readonly Func<DateTimeOffset> now;
    private readonly object gate = new();
    /// <summary>
    /// At most one login is pending; BeginLogin replaces it, and CancelLogin, SignOut and a
    /// completed login clear it.
    /// </summary>
    private Login? pending;
    /// <summary>
    /// The in-flight refresh that every concurrent token request joins; null when no refresh is
    /// running.
    /// </summary>
    private Task<string>? refreshTask;
    private CancellationTokenSource? refreshCancel;
    /// <summary>
    /// Incremented by SignOut and by each completed login; operations capture it first and discard
    /// their result if it has changed by the time they finish.
    /// </summary>
    private int generation;

    public ClaudeOAuth(HttpClient http, ISecretStore store, Func<DateTimeOffset>? now = null)
    {
        this.http = http;
        this.store = store;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Returns null for a missing or empty secret, a non-object document, a missing token, or a
    /// value of the wrong JSON type, which GetValue reports through the caught exceptions. A
    /// missing expiresAt becomes the Unix epoch, so the token counts as expired and is refreshed on
    /// first use.
    /// </summary>
    private Credentials? Load()
    {
        try
        {
            var raw = store.Read(SecretName);
            if (raw is not { Length: > 0 }) return null;
            if (JsonNode.Parse(raw) is not JsonObject o) return null;
            var access = o["accessToken"]?.GetValue<string>();
            var refresh = o["refreshToken"]?.GetValue<string>();
            if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh)) return null;
            return new Credentials(
                access,
                refresh,
                DateTimeOffset.FromUnixTimeMilliseconds(o["expiresAt"]?.GetValue<long>() ?? 0),
                o["email"]?.GetValue<string>());
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Stores the expiry as Unix milliseconds, the same form Load reads back; a null Email is
    /// written as JSON null.
    /// </summary>
    private void Save(Credentials c) => store.Write(SecretName, new JsonObject
    {
        ["accessToken"] = c.AccessToken,
        ["refreshToken"] = c.RefreshToken,
        ["expiresAt"] = c.ExpiresAt.ToUnixTimeMilliseconds(),
        ["email"] = c.Email,
    }.ToJsonString());

    /// <summary>
    /// Falls back to the generic label when credentials exist but no email was ever recorded.
    /// </summary>
    public string? SavedAccount => Load() is { } c ? c.Email ?? "Claude account" : null;

    /// <summary>Whether a Claude account is saved — a vault key read, no network.</summary>
    public bool HasAccount => Load() is not null;

    /// <summary>
    /// Converts to the URL-safe alphabet without padding: 32 random bytes give 44 Base64 characters
    /// ending in one '=', so the result is 43 characters.
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static string Random32() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>Starts one PKCE login. Starting over intentionally revokes the previous manual
    /// code, keeping the visible authorization URL and stored verifier inseparable.</summary>
    public Uri BeginLogin()
    {
        var verifier = Random32();
        var state = Random32();
        // S256 challenge: the SHA-256 of the verifier's bytes, encoded the same URL-safe way; only
        // the verifier itself, sent later, proves it.
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        var parameters = new[]
        {
            ("code", "true"), ("client_id", ClientId), ("response_type", "code"),
            ("redirect_uri", RedirectUri), ("scope", "user:profile user:inference user:sessions:claude_code"),
            ("code_challenge", challenge), ("code_challenge_method", "S256"),
            ("state", state), ("prompt", "login"),
        };
        // Every name and value is percent-escaped, so the spaces in the scope list become %20.
        var url = new Uri(AuthorizeUrl + "?" + string.Join("&",
            parameters.Select(p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2))));
        // Replacing the pending login makes a code from any earlier URL fail, because completion
        // checks the new state and sends the new verifier.
        lock (gate) pending = new Login(verifier, state, now(), url);
        return url;
    }

    /// <summary>Revokes the current PKCE handshake (user cancelled) so a late paste cannot
    /// resurrect it.</summary>
    public void CancelLogin() { lock (gate) pending = null; }

    /// <summary>Whether a manual handshake is in flight (drives the paste row's visibility).</summary>
    public bool LoginPending { get { lock (gate) return pending is not null && now() - pending.CreatedAt < LoginLifetime; } }

    /// <summary>Accepts either Claude's displayed code or a pasted callback URL. Any URL supplied
    /// here is treated as user-supplied text only and never opened, fetched, or used as a redirect.</summary>
    public static string AuthorizationCode(string raw, string expectedState)
    {
        var trimmed = raw.Trim();
        string? code = null;
        string? returnedState = null;
        // Any text containing "://" must be exactly the HTTPS callback on the expected host and
        // path; every other URL is rejected rather than parsed.
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var candidate) || candidate.Scheme != "https" ||
                candidate.Host != "platform.claude.com" || candidate.AbsolutePath != "/oauth/code/callback")
                throw new ClaudeFailure("Paste the code from Claude's approval page.", ClaudeErrorKind.Other);
            var query = HttpUtility.ParseQueryString(candidate.Query);
            // A missing code becomes empty, which the length check below rejects.
            code = query["code"] ?? "";
            returnedState = query["state"];
            // A "%23" inside the code value decodes to '#', so "abc%23xyz" yields code "abc" and
            // state "xyz"; otherwise a URL fragment such as "#xyz" supplies the state.
            if (code.Contains('#'))
            {
                var fragment = code.Split('#', 2);
                code = fragment[0];
                returnedState = fragment[1];
            }
            else if (candidate.Fragment.Length > 1) returnedState = candidate.Fragment[1..];
        }
        else
        {
            // Plain text "abc#xyz" gives code "abc" and state "xyz"; plain "abc" leaves the state
            // null, which skips the state check.
            var split = trimmed.Split('#', 2);
            code = split[0];
            returnedState = split.Length == 2 ? split[1] : null;
        }
        // Rejects an empty code, one with whitespace inside, or one of 4096 characters or more.
        if (code.Length == 0 || code.Any(char.IsWhiteSpace) || code.Length >= 4096)
            throw new ClaudeFailure("Paste the complete authorization code from Claude.", ClaudeErrorKind.Other);
        if (returnedState is { } present && present != expectedState)
            throw new ClaudeFailure("That code belongs to a different sign-in. Use the latest approval page.", ClaudeErrorKind.Other);
        return code;
    }

    /// <summary>Finishes the pending handshake with the pasted code. A sign-out or newer login that
    /// lands while the exchange is in flight discards this result.</summary>
    public async Task<string> CompleteLoginAsync(string rawCode, CancellationToken cancel = default)
    {
        // Expiry is checked and the pending login and generation captured in one lock section, so
        // the later comparison sees exactly what this call started from.
        Login login;
        int version;
        lock (gate)
        {
            var active = pending;
            if (active is null || now() - active.CreatedAt >= LoginLifetime)
            {
                pending = null;
                throw new ClaudeFailure("This sign-in expired. Start Sign in with Claude again.", ClaudeErrorKind.Other);
            }
            login = active;
            version = generation;
        }
        // Parsing runs outside the lock; a bad paste throws here and leaves the pending login in
        // place for another attempt.
        var code = AuthorizationCode(rawCode, login.State);
        var credentials = await ExchangeAsync(new()
        {
            ["grant_type"] = "authorization_code", ["client_id"] = ClientId, ["code"] = code,
            ["state"] = login.State, ["redirect_uri"] = RedirectUri, ["code_verifier"] = login.Verifier,
        }, null, cancel).ConfigureAwait(false);
        // If the caller cancelled while the exchange finished, the new credentials are dropped
        // without saving.
        cancel.ThrowIfCancellationRequested();
        lock (gate)
        {
            // Discards the result if a sign-out or another completed login bumped the generation,
            // or if the pending login was cancelled or replaced since the exchange began.
            if (version != generation || pending?.State != login.State) throw new OperationCanceledException();
            // Bumping the generation and dropping the refresh task keeps a refresh of the older
            // credentials from saving over these, and lets the next token request read the new
            // ones.
            generation++;
            CancelRefresh();
            refreshTask = null;
            Save(credentials);
            pending = null;
        }
        return credentials.Email ?? "Claude account";
    }

    public async Task<string?> AccountIdentityAsync(CancellationToken cancel = default)
    {
        // Returns null when no account is saved; a stored email answers without any network
        // request.
        var saved = Load();
        if (saved is null) return null;
        // The saved email (when this login or a previous refresh carried profile metadata)
        // is returned without any network request.
        if (!string.IsNullOrEmpty(saved.Email)) return saved.Email;
        int identityGeneration;
        lock (gate) identityGeneration = generation;
        try
        {
            // Serialized with refresh/sign-out: a newer login or sign-out cannot inherit this
            // profile response.
            var token = await AccessTokenAsync(cancel).ConfigureAwait(false);
            using var request = new HttpRequestMessage(HttpMethod.Get, ClaudeEndpoints.Bootstrap);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            request.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
            request.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The profile lookup has its own 15-second limit on top of the caller's token.
            limit.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK) return Fallback();
            var root = JsonNode.Parse(await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false)) as JsonObject;
            var email = root?["oauth_account"]?["account_email"]?.GetValue<string>();
            if (string.IsNullOrEmpty(email)) return Fallback();
            lock (gate)
            {
                // The email is saved only if nothing changed and the stored token is still the one
                // used for the lookup; otherwise the answer is stale and null is returned.
                if (generation != identityGeneration || Load() is not { } current || current.AccessToken != token) return null;
                Save(current with { Email = email });
            }
            return email;
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested) { return Fallback(); }

        string? Fallback()
        {
            // The placeholder label is returned only while the same generation's credentials are
            // still stored; after a sign-out or newer login the result is null.
            lock (gate) return generation == identityGeneration && Load() is not null ? "Connected account (email unavailable)" : null;
        }
    }

    public void SignOut()
    {
        // One lock section: login and refresh completions that arrive after the clear find a
        // bumped generation and discard themselves instead of restoring credentials.
        lock (gate)
        {
            generation++;
            pending = null;
            CancelRefresh();
            refreshTask = null;
            // Deleting inside the lock means no refresh or login completion can save between the
            // generation bump and the delete.
            store.Delete(SecretName);
        }
    }

    /// <summary>
    /// Order matters: a running refresh is joined before the store is read. A token with 300 s left
    /// is returned as stored; one with 60 s left starts a refresh.
    /// </summary>
    public Task<string> AccessTokenAsync(CancellationToken cancel)
    {
        lock (gate)
        {
            if (refreshTask is not null) return WaitAsync(refreshTask, cancel);
            var current = Load();
            if (current is null)
                return Task.FromException<string>(new ClaudeFailure(
                    "Sign in with Claude in Alletra's Claude account settings.", ClaudeErrorKind.Auth));
            if (current.ExpiresAt - now() > RefreshMargin) return Task.FromResult(current.AccessToken);
            return WaitAsync(StartRefresh(current), cancel);
        }
    }

    /// <summary>
    /// For a token the server rejected: if the stored token already differs, another refresh
    /// replaced it, so the new one is returned without a request.
    /// </summary>
    public Task<string> RenewAsync(string rejectedToken, CancellationToken cancel)
    {
        lock (gate)
        {
            if (refreshTask is not null) return WaitAsync(refreshTask, cancel);
            var current = Load();
            if (current is null)
                return Task.FromException<string>(new ClaudeFailure(
                    "Your Claude account is signed out. Sign in again.", ClaudeErrorKind.Auth));
            if (current.AccessToken != rejectedToken) return Task.FromResult(current.AccessToken);
            return WaitAsync(StartRefresh(current), cancel);
        }
    }

    /// <summary>
    /// Cancels the running refresh's request; the refresh task detaches itself in its finally
    /// block, so clearing the field here only drops this class's reference.
    /// </summary>
    private void CancelRefresh()
    {
        // The token can complete the instant Dispose begins; the owning task has already detached.
        try { refreshCancel?.Cancel(); } catch (ObjectDisposedException) { } // race-ok: a detached token can be disposed as refresh cancellation runs.
        refreshCancel = null;
    }

    // Rotation is attached before the lock is released — any waiter joins this task.
    // A rejected rotation leaves the stored credentials intact for the next explicit attempt.
    private Task<string> StartRefresh(Credentials previous)
    {
        // Runs inside the caller's lock, so this generation matches the credentials the caller
        // just loaded.
        var version = generation;
        // Coherent lifecycle capture, published before the worker can complete or sign-out.
        var cts = refreshCancel = new CancellationTokenSource();
        // The worker's finally block needs the lock the caller still holds, so it cannot clear
        // refreshTask before the assignment below publishes it.
        var task = Task.Run(async () =>
        {
            try
            {
                var next = await ExchangeAsync(new()
                {
                    ["grant_type"] = "refresh_token", ["client_id"] = ClientId, ["refresh_token"] = previous.RefreshToken,
                }, previous, cts.Token).ConfigureAwait(false);
                lock (gate)
                {
                    // A sign-out or completed login during the request discards the rotated
                    // tokens, and waiters see a cancellation.
                    if (generation != version) throw new OperationCanceledException();
                    Save(next);
                }
                return next.AccessToken;
            }
            finally
            {
                lock (gate)
                {
                    // Clears the shared fields only if they still belong to this refresh; after a
                    // generation bump a newer refresh may already own them.
                    if (generation == version) refreshTask = null;
                    if (ReferenceEquals(refreshCancel, cts)) refreshCancel = null;
                }
                // Disposed outside the lock, after the field no longer points at it.
                cts.Dispose();
            }
        });
        refreshTask = task;
        return task;
    }

    /// <summary>
    /// Lets one caller stop waiting without cancelling the shared refresh that other callers may
    /// still be awaiting.
    /// </summary>
    private static async Task<string> WaitAsync(Task<string> task, CancellationToken cancel)
    {
        // A token that can never cancel needs no registration, so the task is awaited directly.
        if (!cancel.CanBeCanceled) return await task.ConfigureAwait(false);
        var gone = new TaskCompletionSource();
        using var registration = cancel.Register(() => gone.TrySetResult());
        if (await Task.WhenAny(task, gone.Task).ConfigureAwait(false) != task) throw new OperationCanceledException(cancel);
        return await task.ConfigureAwait(false);
    }

    // Only Claude's token service receives the PKCE verifier or refresh token. The code
    // exchange posts a JSON body; rotation posts a form-encoded body.
    private async Task<Credentials> ExchangeAsync(
        Dictionary<string, string> fields, Credentials? previous, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ClaudeEndpoints.OAuthToken);
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        // A null previous marks the code exchange, which sends JSON; a refresh sends a form body
        // instead.
        if (previous is null) request.Content = new StringContent(
            new JsonObject(fields.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))).ToJsonString(),
            Encoding.UTF8, "application/json");
        else
        {
            // Refresh requests carry the OAuth beta header.
            request.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
            // Keys are sorted ordinally, so a refresh body reads client_id, grant_type,
            // refresh_token in that order.
            var form = string.Join("&", fields.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
        }
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(RequestLimit);
        HttpResponseMessage response;
        string body;
        try
        {
            response = await http.SendAsync(request, limit.Token).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Reached only when the request's own time limit fired, not the caller's token.
            throw new ClaudeFailure("Claude sign-in didn't answer. Try again shortly.", ClaudeErrorKind.Timeout);
        }
        catch (HttpRequestException e)
        {
            throw new ClaudeFailure("Couldn't reach Claude to sign in: " + e.Message, ClaudeErrorKind.Network, 0, null, e);
        }
        using (response)
        {
            if ((int)response.StatusCode != 200)
            {
                // Terminal rejections remain fail-closed; upstream/gateway filtering must not read as
                // revoked consent or destroy the refresh token of a still-valid client.
                var status = (int)response.StatusCode;
                // 400, 401 and 403 are reported as Auth failures and other non-200 codes as Server
                // failures; neither reaches a save, so stored credentials stay as they were.
                if (status is 400 or 401 or 403)
                    throw new ClaudeFailure($"Claude rejected the sign-in ({status}). Start Sign in with Claude again.",
                        ClaudeErrorKind.Auth, status);
                throw new ClaudeFailure($"Claude sign-in is unavailable ({status}). Try again shortly.",
                    ClaudeErrorKind.Server, status);
            }
        }
        JsonObject? json;
        // An unparsable body becomes null and ends in the incomplete-sign-in failure below.
        try { json = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { json = null; }
        var access = json?["access_token"]?.GetValue<string>();
        // A refresh response without a new refresh token keeps the previous one.
        var refresh = (string?)json?["refresh_token"] ?? previous?.RefreshToken;
        // Takes a numeric expires_in, so 3600 sets expiry one hour from now; a missing,
        // non-numeric or non-positive value makes the response incomplete.
        var seconds = json?["expires_in"] is JsonValue v && v.TryGetValue<double>(out var n) ? n : 0d;
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh) || seconds <= 0)
            throw new ClaudeFailure("Claude returned an incomplete sign-in. Try signing in again.",
                ClaudeErrorKind.Auth);
        var account = json?["account"] as JsonObject;
        // Email comes from account.email_address, then account.email, then the previous
        // credentials.
        var email = (string?)account?["email_address"] ?? (string?)account?["email"] ?? previous?.Email;
        return new Credentials(access, refresh, now().AddSeconds(seconds), email);
    }
}
