using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// The connection to a Alletra Teams workspace: sign-in, then the database rows.
public sealed class CloudClient : IDisposable
{
    const string SignInFirst = "Sign in to use Alletra Teams.";
    const string AnswerUnclear = "The server's answer wasn't understood.";
    const string ServerTrouble = "Alletra Teams had a problem. Try again in a moment.";

    readonly HttpClient http;
    readonly Func<Uri> baseUrl;
    readonly Func<string> apiKey;
    readonly ISessionStore store;

    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);
    public AuthSession? Session { get; private set; }
    public event Action<AuthEvent, AuthSession?>? AuthChanged;

    public CloudClient(HttpClient http, Func<Uri> baseUrl, Func<string> apiKey, ISessionStore store)
    {
        this.http = http;
        this.baseUrl = baseUrl;
        this.apiKey = apiKey;
        this.store = store;
        // HttpClient's own timeout is switched off so it cannot cut a request short before the
        // per-call Timeout in SendRawAsync, which also tells a deadline apart from the caller's
        // cancellation.
        http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;   // each request carries its own deadline
    }

    /// <summary>
    /// The client owns the HttpClient it was given and disposes it here; the caller must not reuse
    /// it afterwards.
    /// </summary>
    public void Dispose() { refreshLock.Dispose(); http.Dispose(); }

    // ── Session ────────────────────────────────────────────────────────────

    /// At launch: read the saved session; refresh it if it has lapsed.
    public async Task LoadSessionAsync(CancellationToken cancel = default)
    {
        var stored = store.Load();
        Session = stored is null ? null : AuthSession.FromJson(stored);
        // A 30-second margin: a session that lapses within half a minute is refreshed now rather
        // than failing the first request.
        if (Session is { } s && s.IsExpired(30))
        {
            // A failed refresh at launch is swallowed; a 4xx rejection has already cleared the
            // session, so listeners still get InitialSession with whatever is left.
            try { await RefreshAsync(cancel); } catch { }
        }
        AuthChanged?.Invoke(AuthEvent.InitialSession, Session);
    }

    void SetSession(AuthSession? next, AuthEvent kind)
    {
        Session = next;
        // Memory and the store change together, so a restart sees exactly the session listeners
        // were told about.
        if (next is null) store.Clear(); else store.Save(next.ToJson());
        AuthChanged?.Invoke(kind, next);
    }

    readonly SemaphoreSlim refreshLock = new(1, 1);

    /// Sign-in tokens last an hour. The client refreshes before one lapses; and because a
    /// refresh token can be used once, several requests finding the same token expired at
    /// the same instant must not each spend it — the losers would be signed out by a 400.
    /// One refresh, the rest wait and read its result.
    public async Task<string> AccessTokenAsync(CancellationToken cancel = default)
    {
        if (Session is null) throw new CloudException(SignInFirst, 401, null);
        // A 60-second margin: a token with under a minute left is refreshed first, so it cannot
        // lapse while the request is in flight.
        if (Session.IsExpired(60)) await RefreshAsync(cancel);
        // Re-read after the refresh, which may have signed the user out and left Session null.
        return Session?.AccessToken ?? throw new CloudException(SignInFirst, 401, null);
    }

    public async Task RefreshAsync(CancellationToken cancel = default)
    {
        // Captured before waiting, so a refresh finished by another caller while this one queued
        // can be recognised afterwards.
        var started = Session;
        await refreshLock.WaitAsync(cancel);
        try
        {
            // Another request may have refreshed while we waited.
            if (Session is null || (!ReferenceEquals(Session, started) && !Session.IsExpired(60))) return;
            var body = new JsonObject { ["refresh_token"] = Session.RefreshToken };
            using var response = await SendRawAsync(HttpMethod.Post, "auth/v1/token?grant_type=refresh_token",
                body.ToJsonString(), null, null, null, cancel);
            var text = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode)
            {
                var err = ErrorOf(text, (int)response.StatusCode, auth: true);
                // A rejection by the server (any 4xx but too-many-requests) ends the session;
                // any other failure keeps it.
                if ((int)response.StatusCode is >= 400 and < 500 && response.StatusCode != HttpStatusCode.TooManyRequests)
                {
                    SetSession(null, AuthEvent.SignedOut);
                    throw new CloudException("Your session has ended. Sign in again.", 401, err.Code);
                }
                throw err;
            }
            // An empty or non-object body yields null here and becomes AnswerUnclear rather than a
            // null session.
            var parsed = AuthSession.Parse(JsonNode.Parse(text) as JsonObject)
                         ?? throw new CloudException(AnswerUnclear, 0, null);
            SetSession(parsed, AuthEvent.TokenRefreshed);
        }
        finally { refreshLock.Release(); }
    }

    /// Sign in with an email and a password.
    public async Task SignInAsync(string email, string password, CancellationToken cancel = default)
    {
        var body = new JsonObject { ["email"] = email.Trim(), ["password"] = password };
        var json = await PostAuthAsync("auth/v1/token?grant_type=password", body, cancel);
        SetSession(AuthSession.Parse(json) ?? throw new CloudException(AnswerUnclear, 0, null), AuthEvent.SignedIn);
    }

    /// Sign up with an email and a password. True when signing up is open and the
    /// session arrives with the answer; false when an account is waiting to be opened
    /// from an email (email confirmation is on).
    public async Task<bool> SignUpAsync(string name, string email, string password, CancellationToken cancel = default)
    {
        // The verifier completes the PKCE exchange on this machine.
        var verifier = Pkce.NewVerifier(64);
        // Saved before the request; only one verifier is kept, so a later sign-up, reset or
        // provider sign-in replaces this one.
        store.SaveVerifier(verifier);
        // Signup carries the redirect as a query parameter for the confirmation email.
        var qs = $"?redirect_to={Uri.EscapeDataString(CloudConfig.CallbackText)}";
        var body = new JsonObject
        {
            ["email"] = email.Trim(), ["password"] = password,
            ["data"] = new JsonObject { ["full_name"] = name.Trim() },
            ["code_challenge"] = Pkce.Challenge(verifier),
            ["code_challenge_method"] = "s256"
        };
        var json = await PostAuthAsync("auth/v1/signup" + qs, body, cancel);
        var session = AuthSession.Parse(json);
        // No session in the answer means the account waits for email confirmation; nothing is
        // stored yet.
        if (session is not null) { SetSession(session, AuthEvent.SignedIn); return true; }
        return false;
    }

    /// Sends the confirmation email again, for anyone whose first message never arrived.
    public async Task ResendConfirmationAsync(string email, CancellationToken cancel = default)
    {
        var qs = $"?redirect_to={Uri.EscapeDataString(CloudConfig.CallbackText)}";
        var body = new JsonObject { ["type"] = "signup", ["email"] = email.Trim() };
        await PostAuthAsync("auth/v1/resend" + qs, body, cancel);
    }

    /// Email a password-reset link that comes back to the app through the sign-in
    /// callback, with PKCE.
    public async Task SendPasswordResetAsync(string email, CancellationToken cancel = default)
    {
        var verifier = Pkce.NewVerifier(64);
        store.SaveVerifier(verifier);
        var body = new JsonObject
        {
            ["email"] = email.Trim(),
            ["code_challenge"] = Pkce.Challenge(verifier),
            ["code_challenge_method"] = "s256"
        };
        await PostAuthAsync($"auth/v1/recover?redirect_to={Uri.EscapeDataString(CloudConfig.CallbackText)}", body, cancel);
    }

    /// The address a single sign-on page is opened at. PKCE: the verifier stays here,
    /// and the code that comes back through `alletra://` proves this is the same sign-in.
    public Uri OAuthUrl(string provider)
    {
        var verifier = Pkce.NewVerifier(64);
        store.SaveVerifier(verifier);
        var redirect = Uri.EscapeDataString(CloudConfig.CallbackText);
        var url = new Uri(baseUrl(), "auth/v1/authorize")
                  + $"?provider={Uri.EscapeDataString(provider)}&redirect_to={redirect}"
                  + $"&code_challenge={Pkce.Challenge(verifier)}&code_challenge_method=s256";
        return new Uri(url);
    }

    /// Brings the session in from the link a flow ended on. PKCE sends a code — the
    /// exchange completes the session here, where the flow began; an address with
    /// the session in it (an email confirmation) is taken as it stands.
    /// An error a provider wrote into the link raises with that sentence.
    public async Task<AuthSession> SessionFromUrlAsync(Uri url, CancellationToken cancel = default)
    {
        // The words may land in the query or in the fragment; both are read, the fragment last.
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in new[] { url.Query, url.Fragment })
        {
            // Example: "?code=a1&x=y#error=bad" gives code, x and error; a key in both parts keeps
            // the fragment's value because the fragment is read second.
            foreach (var q in part.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var e = q.IndexOf('=');
                // Plus is turned into a space before unescaping, the form encoding; an escaped %2B
                // still comes back as a plus.
                var key = Uri.UnescapeDataString((e < 0 ? q : q[..e]).Replace('+', ' '));
                pairs[key] = e < 0 ? "" : Uri.UnescapeDataString(q[(e + 1)..].Replace('+', ' '));
            }
        }
        // The description is preferred over the short error code for the message shown.
        if (pairs.TryGetValue("error_description", out var error) || pairs.TryGetValue("error", out error))
            throw new CloudException(CloudMessages.FriendlyAuth(error), 400, null);

        AuthSession session;
        if (pairs.TryGetValue("code", out var code))
        {
            // A code is useless without the verifier from the start of the flow, such as a link
            // opened on another machine.
            var verifier = store.LoadVerifier()
                ?? throw new CloudException(CloudMessages.FriendlyAuth("code verifier not found"), 400, null);
            var body = new JsonObject { ["auth_code"] = code, ["code_verifier"] = verifier };
            var json = await PostAuthAsync("auth/v1/token?grant_type=pkce", body, cancel);
            // Cleared only after a successful exchange; a failed one leaves the verifier for a
            // retry of the same link.
            store.SaveVerifier(null);
            session = AuthSession.Parse(json) ?? throw new CloudException(AnswerUnclear, 0, null);
        }
        else if (pairs.TryGetValue("access_token", out var access)
                 && pairs.TryGetValue("refresh_token", out var refresh))
        {
            // The tokens in the link are checked with the server, which also supplies the user,
            // before they are trusted as a session.
            using var response = await SendRawAsync(HttpMethod.Get, "auth/v1/user", null, access, null, null, cancel);
            var text = await response.Content.ReadAsStringAsync(cancel);
            if (!response.IsSuccessStatusCode) throw ErrorOf(text, (int)response.StatusCode, auth: true);
            var user = JsonNode.Parse(text) as JsonObject;
            var constructed = AuthSession.Parse(new JsonObject
            {
                ["access_token"] = access,
                ["refresh_token"] = refresh,
                ["user"] = user?.DeepClone(),
                ["expires_in"] = pairs.TryGetValue("expires_in", out var e) && long.TryParse(e, out var s) ? s : 3600L,
            });
            session = constructed ?? throw new CloudException(AnswerUnclear, 0, null);
        }
        else throw new CloudException("That link doesn't carry a sign-in.", 400, null);

        SetSession(session, AuthEvent.SignedIn);
        return session;
    }

    /// A recovery link's password change, made with the signed-in session.
    public async Task SetPasswordAsync(string password, CancellationToken cancel = default)
    {
        var token = await AccessTokenAsync(cancel);
        var body = new JsonObject { ["password"] = password }.ToJsonString();
        using var response = await SendRawAsync(HttpMethod.Put, "auth/v1/user", body, token, null, null, cancel);
        var text = await response.Content.ReadAsStringAsync(cancel);
        if (!response.IsSuccessStatusCode) throw ErrorOf(text, (int)response.StatusCode, auth: true);
        // The password change does not replace the session, so listeners get the current one.
        AuthChanged?.Invoke(AuthEvent.UserUpdated, Session);
    }

    /// Ends the session here, then tells the server.
    public async Task SignOutAsync(CancellationToken cancel = default)
    {
        var token = Session?.AccessToken;
        // Cleared locally first, so the user is signed out even if the server call below fails or
        // times out.
        SetSession(null, AuthEvent.SignedOut);
        if (token is not null)
            try
            {
                using var response = await SendRawAsync(HttpMethod.Post, "auth/v1/logout", "{}", token, null, null, cancel);
            }
            catch { }   // the local session is already over; a failed logout needs no louder word
    }

    // ── One doorway to the account's face ─────────────────────────────────

    async Task<JsonObject?> PostAuthAsync(string path, JsonObject body, CancellationToken cancel)
    {
        using var response = await SendRawAsync(HttpMethod.Post, path, body.ToJsonString(), null, null, null, cancel);
        var text = await response.Content.ReadAsStringAsync(cancel);
        if (!response.IsSuccessStatusCode) throw ErrorOf(text, (int)response.StatusCode, auth: true);
        // Some auth endpoints answer with an empty body; that becomes null rather than a parse
        // error.
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
    }

    /// REST on the account's rows, with the signed-in user's own access. The table's
    /// availability and the user's permissions are the whole security story — there
    /// is no server this app holds a secret for.
    public async Task<List<T>> GetAsync<T>(Q query, CancellationToken cancel = default) =>
        CloudJson.Read<List<T>>(await RestAsync(HttpMethod.Get, query.ToString(), null, cancel: cancel)) ?? new();

    /// A single row, asked for as one object rather than a one-element list.
    public async Task<T> GetOneAsync<T>(Q query, CancellationToken cancel = default) =>
        CloudJson.Read<T>(await RestAsync(HttpMethod.Get, query.ToString(), null,
            accept: "application/vnd.pgrst.object+json", cancel: cancel)) ?? throw new CloudException(AnswerUnclear, 0, null);

    public Task PatchAsync(Q query, object body, CancellationToken cancel = default) =>
        RestAsync(HttpMethod.Patch, query.ToString(), CloudJson.Write(body), cancel: cancel);

    /// Changes one row and answers with its new state — what the editor holds.
    public async Task<T> PatchOneAsync<T>(Q query, object body, CancellationToken cancel = default) =>
        CloudJson.Read<T>(await RestAsync(HttpMethod.Patch, query.ToString(), CloudJson.Write(body),
            accept: "application/vnd.pgrst.object+json", prefer: "return=representation",
            cancel: cancel)) ?? throw new CloudException(AnswerUnclear, 0, null);

    public Task DeleteAsync(Q query, CancellationToken cancel = default) =>
        RestAsync(HttpMethod.Delete, query.ToString(), cancel: cancel);

    /// The rows a filtered change revised, counted from the answer that
    /// Prefer return=representation asks for.
    public async Task<int> PatchCountingAsync(Q query, object body, CancellationToken cancel = default) =>
        CountRows(await RestAsync(HttpMethod.Patch, query.ToString(), CloudJson.Write(body),
            prefer: "return=representation", cancel: cancel));

    public async Task<int> DeleteCountingAsync(Q query, CancellationToken cancel = default) =>
        CountRows(await RestAsync(HttpMethod.Delete, query.ToString(),
            prefer: "return=representation", cancel: cancel));

    static int CountRows(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        try
        {
            // The object Accept header returns a single object, counted as one row; anything else
            // counts as zero.
            return JsonNode.Parse(text) switch { JsonArray a => a.Count, JsonObject => 1, _ => 0 };
        }
        catch (JsonException) { return 0; }
    }

    public Task InsertAsync(string table, object body, CancellationToken cancel = default) =>
        RestAsync(HttpMethod.Post, table, CloudJson.Write(body), cancel: cancel);

    /// Insert that leaves rows already there alone: duplicates are ignored
    /// server-side (ON CONFLICT DO NOTHING).
    public Task InsertIgnoringDuplicatesAsync(string table, object body, string onConflict, CancellationToken cancel = default) =>
        RestAsync(HttpMethod.Post, table + "?on_conflict=" + Uri.EscapeDataString(onConflict),
                  CloudJson.Write(body), prefer: "resolution=ignore-duplicates", cancel: cancel);

    /// Insert-or-update on the given conflict columns.
    public Task UpsertAsync(string table, object body, string onConflict, CancellationToken cancel = default) =>
        RestAsync(HttpMethod.Post, table + "?on_conflict=" + Uri.EscapeDataString(onConflict),
                  CloudJson.Write(body), prefer: "resolution=merge-duplicates", cancel: cancel);

    /// Calls a function the database keeps and reads its answer into the type
    /// the caller expects.
    public async Task<T> RpcAsync<T>(string function, object? args = null, CancellationToken cancel = default)
    {
        var text = await RestAsync(HttpMethod.Post, "rpc/" + function, CloudJson.Write(args ?? new Rpc.Empty()),
            cancel: cancel);
        // Only a one-element array is unwrapped, and only when T is not a collection; string is
        // IEnumerable too, so a string T is never unwrapped.
        if (text.TrimStart().StartsWith('[') && !typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T))
            && JsonNode.Parse(text) is JsonArray arr && arr.Count == 1)
            text = arr[0]!.ToJsonString();   // an RPC is a function, not a row-returning query: unwrap the set
        return CloudJson.Read<T>(text) ?? throw new CloudException(AnswerUnclear, 0, null);
    }

    /// Calls a database function whose answer is not needed.
    public Task RpcAsync(string function, object? args = null, CancellationToken cancel = default)
        => RestAsync(HttpMethod.Post, "rpc/" + function, CloudJson.Write(args ?? new Rpc.Empty()), cancel: cancel);

    async Task<string> RestAsync(HttpMethod method, string path, string? body = null,
                                 string? accept = null, string? prefer = null, CancellationToken cancel = default)
    {
        for (var attempt = 0; ; attempt++)
        {
            // Signed out, requests still go with the API key as bearer, so only anonymously
            // readable rows answer.
            var token = Session is null ? null : await AccessTokenAsync(cancel);
            using var response = await SendRawAsync(method, "rest/v1/" + path, body, token, accept, prefer, cancel);
            var text = await response.Content.ReadAsStringAsync(cancel);
            if (response.IsSuccessStatusCode) return text;

            // One retry only: a 401 on the first attempt refreshes and loops; a second 401 is
            // thrown.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && Session is not null)
            {
                // A CloudException from the refresh, such as the session ending, surfaces; other
                // failures fall through to report the original 401.
                try { await RefreshAsync(cancel); continue; } catch (CloudException) { throw; } catch { }
            }
            throw ErrorOf(text, (int)response.StatusCode, auth: false);
        }
    }

    async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, string? body, string? bearer,
                                                 string? accept, string? prefer, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The deadline covers reading the whole body too, since the content is read before
        // SendAsync returns.
        timeout.CancelAfter(Timeout);
        using var request = new HttpRequestMessage(method, new Uri(baseUrl(), path));
        request.Headers.Add("apikey", apiKey());
        // With no user token the API key doubles as the bearer.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? apiKey());
        if (accept is not null) request.Headers.Accept.ParseAdd(accept);
        if (prefer is not null) request.Headers.Add("Prefer", prefer);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new TimeoutException("The server didn't answer in time.");
        }
    }

    static CloudException ErrorOf(string text, int status, bool auth)
    {
        string? message = null, code = null;
        try
        {
            if (JsonNode.Parse(text) is JsonObject o)
            {
                message = o["msg"]?.ToString() ?? o["message"]?.ToString()
                          ?? o["error_description"]?.ToString() ?? o["error"]?.ToString();
                code = o["error_code"]?.ToString() ?? o["code"]?.ToString();
            }
        }
        catch (JsonException) { }
        // A 5xx always shows the generic sentence, whatever text the server sent.
        if (status >= 500) message = ServerTrouble;   // never leak a stack trace's worth of text to the user
        message ??= status switch
        {
            >= 500 => ServerTrouble,
            401 or 403 => "You don't have access to that.",
            404 => "Alletra Teams couldn't find that.",
            429 => "Too many tries. Wait a minute, then try again.",
            _ => $"Something went wrong ({status})."
        };
        // Auth messages go through one more rewording; REST errors are shown as the server or the
        // fallback phrased them.
        if (auth) message = CloudMessages.FriendlyAuth(message);
        return new CloudException(message, status, code);
    }
}
