namespace Alletra.Core;

/// <summary>
/// A request to Alletra's own AI service rather than to Claude or OpenAI directly.
/// </summary>
public sealed class AlletraAi(IAccessTokenSource tokens, ICreditGate gate, IClaudeEnvironment environment)
{
    /// <summary>How long getting the sign-in token may take at most.</summary>
    public static readonly TimeSpan TokenLimit = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Builds a request to the service, signed with the user's token and
    /// tagged with the workspace, feature and film it is made for.
    /// </summary>
    public async System.Threading.Tasks.Task<HttpRequestMessage> RequestAsync(string provider, string body, string? voice, bool anthropic, System.Threading.CancellationToken cancel)
    {
        // Stays null for requests that do not go through the credit gate, which skips the second
        // key check below.
        string? approvedWorkspace = null;
        if (anthropic)
        {
            // The credit gate approves first. If the key it was asked for
            // changed while it was checking, the request is dropped.
            var key = gate.CurrentKey;
            await gate.AuthorizeAsync(cancel).ConfigureAwait(false);
            // Cancelling rather than sending keeps a request from spending credits approved for a
            // different key.
            if (key != gate.CurrentKey) throw new System.OperationCanceledException();
            approvedWorkspace = key;
        }

        string token;
        // A null token becomes empty so the length check below treats it like a failed sign-in;
        // cancellation passes through unchanged.
        try { token = await FallbackRunner.DeadlineAsync(TokenLimit, "Signing in to Alletra", c => tokens.AccessTokenAsync(c), cancel).ConfigureAwait(false) ?? ""; }
        catch (Exception e) when (e is not OperationCanceledException) { throw new ClaudeFailure("Sign in to your Alletra account in Settings → Account to use the included AI service, or connect your own provider in Settings → Integrations.", ClaudeErrorKind.Auth, 401, null, e); }
        if (token.Length == 0)
            throw new ClaudeFailure("Sign in to your Alletra account in Settings → Account to use the included AI service, or connect your own provider in Settings → Integrations.", ClaudeErrorKind.Auth, 401);

        var request = new HttpRequestMessage(HttpMethod.Post, ClaudeEndpoints.AiProvider(provider, voice));

        // Two credentials: the apikey header identifies the service, the
        // bearer token identifies the person.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("apikey", ClaudeEndpoints.AiKey);
        // The gate's key changed while the token was being fetched.
        if (approvedWorkspace != null && approvedWorkspace != gate.CurrentKey)
            throw new System.OperationCanceledException();
        // The workspace header is added only when the id is non-empty, and lower-cased.
        var feature = environment.WorkspaceId;
        if (feature is { Length: > 0 })
            request.Headers.TryAddWithoutValidation("x-alletra-workspace", feature.ToLowerInvariant());
        // Set by the caller around a turn, and read here, at send time.
        var usageFeature = AiFeature.Current;
        // Read at send time, so a request built outside a turn carries no feature header.
        if (usageFeature is not null)
            request.Headers.TryAddWithoutValidation("x-alletra-feature", usageFeature);
        // The film a request was made for, if any.
        if (AiFeature.Film is { } film)
            request.Headers.TryAddWithoutValidation("x-alletra-film", film.ToString().ToLowerInvariant());
        request.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>Raised with the status, and whether it was a voice request, when the account refuses a request.</summary>
    public static event Action<int, bool>? Refused;

    /// <summary>
    /// The statuses the account plan panel is shown for: 401 signed out,
    /// 402 out of credits, 403 the workspace's plan.
    /// </summary>
    public static bool ShouldShowPlanPanel(int status) => status is 401 or 402 or 403;

    public static ClaudeFailure Error(int status, bool voice = false)
    {
        // Only account refusals and 507 raise Refused; 429, 404, 503 and other statuses just
        // become errors.
        if (status is 401 or 402 or 403 or 507) Refused?.Invoke(status, voice);

        // The account failure wording and its price move together.
        var (message, kind) = status switch
        {
            401 => ($"Sign in to your Alletra account to use Alletra's AI. New accounts get {PlanCatalog.Numbers(Plan.Free).WelcomeCredits} free credits.", ClaudeErrorKind.Auth),
            402 => ("Your Alletra credits have run out. Buy more, upgrade, or wait for next month's credits.", ClaudeErrorKind.Other),
            403 => ("This needs a paid Alletra plan. Upgrade to use it.", ClaudeErrorKind.Other),
            429 => ("Alletra's AI is busy right now. Try again in a minute or add your own connection in Integrations.", ClaudeErrorKind.Overloaded),
            404 or 503 => ("Alletra's AI service is unavailable. Try again or connect your own provider in Integrations.", ClaudeErrorKind.Server),
            _ => ($"Alletra's AI service couldn't complete this request ({status}). Try again shortly.", status >= 500 ? ClaudeErrorKind.Server : ClaudeErrorKind.Other)
        };
        // 401 is the only status that maps to Auth; statuses not listed are Server at 500 and
        // above, otherwise Other.
        return new ClaudeFailure(message, kind, status);
    }
}
