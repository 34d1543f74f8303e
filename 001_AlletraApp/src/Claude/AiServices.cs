using Alletra.Core;
using Alletra.Core.Film;
using Microsoft.UI.Dispatching;

namespace Alletra.App.Claude;

/// <summary>Builds the shared Claude client, credentials and routing once, at app start.</summary>
internal static class AiServices
{
    static readonly object gate = new();
    static bool built;

    /// <summary>The UI queue; set by App once the window exists so network callbacks can marshal back.</summary>
    public static DispatcherQueue? Ui { get; set; }

    /// <summary>
    /// The shared Claude handle for most surfaces: the test client when one is set, otherwise the router.
    /// </summary>
    public static IClaude Claude
    {
        get
        {
            Ensure();
            // Ensure has set Router by this point, so the null-forgiving operator holds unless
            // construction threw.
            return TestClaude ?? Router!;
        }
    }

    /// <summary>UI automation points a surface at a scripted client without disturbing production storage.</summary>
    public static IClaude? TestClaude { get; set; }

    public static HttpClient? Http { get; private set; }
    public static ISecretStore? Secrets { get; private set; }
    public static IntegrationsModel? Integrations { get; private set; }
    public static ClaudeOAuth? OAuth { get; private set; }
    public static ClaudeCredentials? Credentials { get; private set; }
    /// <summary>The cost boundary: the Settings toggle, sign-in, and the per-use prompt in one place.</summary>
    public static CreditConsent? Consent { get; private set; }
    public static AlletraAi? AlletraService { get; private set; }
    public static ClaudeRouter? Router { get; private set; }
    public static ImageGenerator? Images { get; private set; }
    public static NarrationService? Narration { get; private set; }
    public static ClaudeAccountService? Account { get; private set; }

    /// <summary>Reads Cloud's current access token. Cloud can replace this sign-in seam without changing Director.</summary>
    static IAccessTokenSource tokens = new NoAccessToken();
    /// <summary>
    /// Replaced by CloudBridge.Install after start-up; readers that must see the current source go
    /// through LateTokens instead of caching this value.
    /// </summary>
    public static IAccessTokenSource AccessTokens
    {
        get => tokens;
        set => tokens = value;
    }

    /// <summary>Assigned by Cloud: whether someone is signed in.</summary>
    public static Func<bool> IsSignedIn { get; set; } = () => false;

    /// <summary>Assigned by Cloud: forwards the sign-in request that BYOK surfaces can show.</summary>
    public static Action RequestAlletraSignIn { get; set; }

    /// <summary>Opens Settings at the Integrations section.</summary>
    public static Action OpenIntegrations { get; set; } = () => Ui?.TryEnqueue(static () =>
        Alletra.App.UI.SettingsWindow.Show(Alletra.App.UI.SettingsSection.Integrations));

    /// <summary>
    /// Hands out <see cref="AccessTokens"/> whatever it holds NOW — Cloud is installed after this is
    /// built, so the service can't take the source's value at construction.
    /// </summary>
    static readonly IAccessTokenSource late = new LateTokens();

    sealed class LateTokens : IAccessTokenSource
    {
        /// <summary>
        /// Reads the static field on every call, so a source swapped in after construction is the
        /// one that gets used.
        /// </summary>
        public Task<string?> AccessTokenAsync(CancellationToken cancel) => tokens.AccessTokenAsync(cancel);
    }

    /// <summary>The credit details the consent prompt shows for the running call.</summary>
    static CreditDetails Details()
    {
        // Stays null when Billing has no shared instance yet, and the plan then counts as
        // personal.
        int? balance = null;
        var personal = true;
        try
        {
            var billing = Billing.Shared;
            balance = billing.Balance;
            personal = (billing.Pool?.Plan ?? billing.Plan) is Plan.Free or Plan.Creator;
        }
        catch (InvalidOperationException) { } // no cloud yet

        // Details is only passed to CreditConsent inside Ensure, after Integrations is assigned,
        // so this is non-null whenever the consent prompt calls it.
        var team = Integrations.ForTeam;
        var yours = personal;
        var router = Router;
        // Any route other than the app's own AI means the person has their own Claude connected.
        var own = router is not null && router.Routes().Any(r => r != ClaudeRoute.Alletra);
        return new CreditDetails(team, yours, own, balance, false);
    }

    /// <summary>Builds the client, credentials and routing exactly once, so every surface shares them.</summary>
    public static void Ensure()
    {
        lock (gate)
        {
            // Returns early on every call after the first, so the services are built once and
            // shared.
            if (built) return;
            // Redirects and cookies are off, so the handler keeps no session state and never
            // follows redirects. The five-minute pooled lifetime makes long-lived connections pick
            // up DNS changes.
            Http = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(30),
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            }, disposeHandler: true)
            {
                // Only the connect timeout and the client's idle timer bound a request; a fixed
                // total cap would cut off long streams.
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd($"Alletra/{Updates.ShortVersion} (Windows)");

            Secrets = CredentialStore.Create();
            Integrations = new IntegrationsModel(Secrets, new SettingsPreferences());
            OAuth = new ClaudeOAuth(Http, Secrets);
            Credentials = new ClaudeCredentials(OAuth, Secrets);
            Consent = new CreditConsent(Integrations, Details, Alletra.App.UI.CreditPrompt.PresentAsync, () => OpenIntegrations());
            // Gets the late source, not the current one, because Cloud installs its token source
            // after this runs.
            AlletraService = new AlletraAi(late, Consent, Integrations);
            // Streams can legitimately wait while a model reasons before their first byte, and a large
            // editable answer can be quiet for tens of seconds between SSE chunks. The dedicated client
            // disables HttpClient's total cap, so the idle timer is the slow-stream timeout.
            var timeouts = double.TryParse(Environment.GetEnvironmentVariable("ALLETRA_CLAUDE_IDLE_SECONDS"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds)
                && seconds > 0
                    ? new ClaudeTimeouts { Idle = TimeSpan.FromSeconds(seconds) }
                    : new ClaudeTimeouts();
            Router = new ClaudeRouter(new ClaudeClient(Http, Credentials, AlletraService, timeouts: timeouts), Integrations, Credentials);
            Images = new ImageGenerator(Http, Integrations, AlletraService);
            Narration = new NarrationService(Http, Integrations, AlletraService);
            Account = new ClaudeAccountService(OAuth, Integrations);
            // Set last, so if any constructor above throws, the next call to Ensure tries again
            // from the start.
            built = true;
        }
    }
}

/// <summary>The settings screen's view of the sign-in flow, with connected-account state.</summary>
internal sealed class ClaudeAccountService
{
    readonly ClaudeOAuth oauth;
    readonly IntegrationsModel integrations;

    public bool SigningIn { get; private set; }
    public bool ExchangingCode { get; private set; }
    public Uri? LoginUrl { get; private set; }
    public string? Error { get; private set; }
    public string? Connected { get; private set; }

    public ClaudeAccountService(ClaudeOAuth oauth, IntegrationsModel integrations)
    {
        this.oauth = oauth;
        this.integrations = integrations;
        Connected = oauth.SavedAccount;
    }

    public event Action? Changed;

    void Notify() => Changed?.Invoke();

    /// <summary>
    /// Asks who this account is, and updates the line shown only if it's still THIS account that is
    /// connected. Disconnect while it was working and the answer is stale, and stale names don't get
    /// written on screen. Saying nothing is the right failure: the line just keeps its fallback.
    /// </summary>
    public async Task RefreshIdentityAsync()
    {
        // The account captured before the await; a sign-out or new sign-in while waiting changes
        // Connected, and the result is then dropped.
        var expected = Connected;
        if (expected is null) return;

        var who = await oauth.AccountIdentityAsync().ConfigureAwait(false);
        if (who is not null && Connected == expected && oauth.HasAccount)
        {
            Connected = who;
            Notify();
        }
    }

    /// <summary>Removes the sign-in this device connected.</summary>
    public void SignOut()
    {
        try
        {
            oauth.SignOut();
            Connected = null;
            LoginUrl = null;
            SigningIn = false;
            Error = null;
        }
        catch (Exception)
        {
            Error = "Couldn't remove the saved Claude session. Try again.";
        }
        // Touch and Notify run on both paths, so the screen updates even when removal failed.
        integrations.Touch();
        Notify();
    }

    /// <summary>Starts the browser flow.</summary>
    public void SignIn()
    {
        // Stops a second browser flow from starting while one is pending.
        if (SigningIn) return;
        SigningIn = true;
        Error = null;
        try
        {
            var url = oauth.BeginLogin();
            LoginUrl = url;
            // A browser that won't open doesn't end the flow; the URL stays in LoginUrl so the
            // person can open it by hand.
            if (!Open(url))
                Error = "Couldn't open your browser. Use Open approval page below.";
        }
        catch (Exception e)
        {
            Error = e.Message;
            SigningIn = false;
        }
        Notify();
    }

    /// <summary>The URL the last login opened, kept here so a test can confirm it was asked to.</summary>
    public static Uri? LastOpened { get; private set; }

    /// <summary>Hands the URL to the default browser.</summary>
    public static bool Open(Uri url)
    {
        // Under UI tests the URL is only recorded and no browser is launched.
        if (UiTest.Active) { LastOpened = url; return true; }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString())
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Exchanges the code the person pasted back from Claude's page for a working sign-in.</summary>
    public async Task CompleteSignInAsync(string code)
    {
        // Needs a pending login, and rejects a second exchange while one is running.
        if (!SigningIn || ExchangingCode) return;
        ExchangingCode = true;
        Error = null;
        // Notifying here makes the whole sheet busy until the exchange ends, so a second click
        // can't send the same single-use code again.
        Notify();
        try
        {
            // Sends you straight to the connected-account state.
            var who = await oauth.CompleteLoginAsync(code).ConfigureAwait(false);
            Connected = who;
            // A successful sign-in also makes the subscription the preferred route and turns it
            // on.
            this.integrations.Preferred = ClaudeRoute.Subscription;
            this.integrations.SubscriptionEnabled = true;
            LoginUrl = null;
            SigningIn = false;
            // Showing the exact Claude account is a convenience, not a sign-in result; failure simply
            // keeps the fallback line.
            _ = RefreshIdentityAsync();
        }
        catch (OperationCanceledException) { /* cancelled: leave the state as Cancel left it */ }
        catch (Exception e) { Error = e.Message; }
        finally
        {
            ExchangingCode = false;
            integrations.Touch();
            Notify();
        }
    }

    /// <summary>Drops the login flow.</summary>
    public void CancelSignIn()
    {
        // Refused mid-exchange, because the exchange's result would otherwise overwrite the
        // cancelled state.
        if (ExchangingCode) return;
        oauth.CancelLogin();
        LoginUrl = null;
        SigningIn = false;
        Error = null;
        Notify();
    }
}
