using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Web;

namespace Alletra.Core;

/// <summary>Your Alletra account, your plan, and what's left. Reads the cloud, which is
/// the only thing that knows; starting a checkout is the one thing it does by handing
/// the browser a Stripe URL. All mutable state is in memory: alletra-cloud is the ledger.</summary>
public sealed class Billing
{
    /// <summary>Set once by the host to the platform's shared instance. AlletraCore must
    /// not construct it because plan preferences are app data and the app's preference
    /// store loads later.</summary>
    public static Func<Billing>? Factory { get; set; }

    /// <summary>
    /// Created on first use of Shared through Factory. Use replaces it outright, so a test instance
    /// wins over the factory.
    /// </summary>
    private static Billing? shared;

    /// <summary>The billing state for the signed-in human, tracked from sign-in to
    /// sign-out. Throws when no app has injected its store; tests and previews that
    /// do not exercise ledger behaviour should construct Billing directly.</summary>
    public static Billing Shared => shared ??=
        Factory?.Invoke() ?? throw new InvalidOperationException("Billing.Factory was not set.");

    /// <summary>Install a test-owned ledger as Shared. Production apps leave
    /// the factory in place; tests that already own a configured instance call
    /// this once before using Billing.Shared.</summary>
    public static void Use(Billing billing) => shared = billing;

    /// <summary>Thread-safe read cache for non-billing subsystems such as the
    /// voice and render watermark gates. The shared instance publishes every
    /// plan transition through this object.</summary>
    public static Plan Current { get { lock (typeof(Billing)) return published; } }

    /// <summary>
    /// Starts as Free until a Billing instance publishes. A static lock is used so readers on any
    /// thread see whole writes.
    /// </summary>
    static Plan published = Plan.Free;
    private static void Publish(Plan p) { lock (typeof(Billing)) published = p; }

    const string EntitlementKey = "billingEntitlement";

    /// <summary>Your plan in the catalog's words - the same the pricing page, the
    /// Settings outline, and the SDK use, so every navigator follows one spelling.</summary>
    public Plan Plan { get; private set; } = Plan.Free;

    /// <summary>Your own subscription and free allowance, read from your personal space.</summary>
    public BillingStatus Personal { get; private set; }

    /// <summary>The named workspace's credits, tries and subscription, while a
    /// non-personal workspace is current.</summary>
    public BillingStatus Workspace { get; private set; }

    /// <summary>Newest-first credit events of the serving pool. Balance and entries
    /// are served in one read so the breakdown, event log and balance cannot disagree.</summary>
    public CreditActivity Activity { get; private set; }

    /// <summary>A Alletra Team seat pool can cover a human with no paid plan of their own:
    /// the pooled credits serve this person's work. Null when no pool applies (no
    /// membership, or the human's own workspace already wins).</summary>
    public BillingStatus SeatPool { get; private set; }

    /// <summary>True while a signed-in RefreshAsync runs, so the app can wait before it
    /// shows what a command may cost before the plan is known.</summary>
    public bool Loading { get; private set; }

    /// <summary>A command was just refused, by the cloud's rate limit (a 402) or
    /// the plan (a 403). The app shows the upgrade sheet when this is set, and
    /// clears it once shown. Setting it raises Changed so the shell wakes.</summary>
    public UpgradeReason Upgrade
    {
        get => upgrade;
        set { upgrade = value; Raise(); }
    }
    UpgradeReason upgrade;

    /// <summary>One plan's words for everything it opens, when it newly opens.
    /// Raised once, on the transition, by whichever refresh sees it first - the
    /// browser checkout return, or a plan change - so whichever tab the human
    /// lands on can announce it and clear it.</summary>
    public Plan? Welcome
    {
        get => welcome;
        set { welcome = value; Raise(); }
    }
    Plan? welcome;

    /// <summary>Raised on the host's queue whenever billing state changes.</summary>
    public event Action Changed;
    public string CappedRecording { get; set; }
    /// <summary>
    /// Handlers run through post, so background refreshes wake the shell on the host's queue.
    /// </summary>
    void Raise() => post(() => Changed?.Invoke());

    /// <remarks>Remote editor writes and titlebar storage status refresh the
    /// ledger from background tasks; the host supplies the queue that moves
    /// the shell callback to its UI thread.</remarks>
    readonly Action<Action> post;
    readonly System.Net.Http.HttpClient http;
    readonly object gate = new();

    /// <summary>When a refusal last raised the upgrade sheet.</summary>
    DateTimeOffset lastRefusal = DateTimeOffset.MinValue;

    /// <summary>Checkout and portal sessions finish in the browser, so only the request
    /// waits here.</summary>
    public TimeSpan PostTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Every other billing call is a short guarded RPC.</summary>
    public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(15);

    readonly Cloud cloud;
    readonly IPreferenceStore prefs;
    readonly Action<Uri> openUrl;
    readonly Func<DateTimeOffset> now;
    readonly Func<string, string> env;
    /// <summary>$ALLETRA_BILLING_PUBKEY's bytes, read only when no key was injected and the
    /// cloud is local, where a forger would in any case be you.</summary>
    readonly byte[] publicKey;

    readonly Func<Uri> billingUrl;
    readonly Func<bool> isLocal;

    /// <summary>Whether the cloud's unsigned plan may stand in when no verified
    /// entitlement is cached.</summary>
    readonly Func<bool> trustsUnsignedPlan;

    CancellationTokenSource soon;
    (Plan Wanted, Plan From)? pendingCheckout;

    public Billing(Cloud cloud, System.Net.Http.HttpClient http, IPreferenceStore prefs,
        Action<Uri> openUrl = null, Action<Action> post = null, Func<DateTimeOffset> now = null,
        Func<string, string> environment = null, byte[] publicKey = null,
        Func<Uri> billingUrl = null, Func<bool> isLocal = null,
        Func<bool> trustsUnsignedPlan = null)
    {
        this.cloud = cloud;
        this.http = http;
        this.prefs = prefs;
        this.openUrl = openUrl ?? (_ => { });
        this.post = post ?? (a => a());
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.env = environment ?? (name => Environment.GetEnvironmentVariable(name));
        this.publicKey = publicKey;
        this.billingUrl = billingUrl ?? (() => CloudConfig.BillingUrl);
        this.isLocal = isLocal ?? (() => CloudConfig.IsLocal);
        this.trustsUnsignedPlan = trustsUnsignedPlan ?? (() => CloudConfig.IsHosted || this.isLocal());
        // The environment key is consulted only when no key was injected and the cloud is local.
        // If the base64 is malformed, publicKey stays null and nothing verifies.
        if (publicKey is null && this.isLocal() && env("ALLETRA_BILLING_PUBKEY")
                is { Length: > 0 } key)
            try { this.publicKey = Convert.FromBase64String(key); }
            catch (FormatException) { /* a bogus key only fails closed */ }
        // Each call bounds itself with PostTimeout or ReadTimeout, so the client's own
        // timeout is lifted.
        if (http.Timeout != Timeout.InfiniteTimeSpan) http.Timeout = Timeout.InfiniteTimeSpan;
        PlanCatalog.Load(prefs);
        Plan = CachedPlan() ?? Plan.Free;
        Publish(Plan);
        cloud.SignInChanged += signedIn => { if (!signedIn) SignedOut(); };
    }

    /// <summary>True when this person pays, through their own subscription or the
    /// team's.</summary>
    public bool IsPaid => Plan != Plan.Free;

    /// <summary>One serve surface for gates, project previews, cards and
    /// buttons: a paid named workspace the human may act in wins, then the
    /// human's own paid plan, then a seat pool.</summary>
    public BillingStatus Pool =>
        Workspace is { Plan: not Plan.Free } w && cloud.Role is { } role && role != TeamRole.Viewer ? w
        : Personal is { Plan: not Plan.Free } p ? p
        : SeatPool ?? Personal;

    /// <summary>Launch films left, for the count-style chips. A paid pool's allowance
    /// wins; otherwise the personal free tries count.</summary>
    public int? FilmsLeft => Pool is { } pool
        ? pool.Plan is Plan.Free ? Personal?.TriesLeft(Feature.LaunchFilm) : pool.Films?.Available
        : null;

    /// <summary>Where upgrade, storage and billing verbs mean the human's pool:
    /// the workspace when the human may manage it, else the personal account.</summary>
    public BillingStatus Managed =>
        Workspace is { CanManage: true } w ? w : Personal;

    /// <summary>The live describe: the workspace's while one's set, else the
    /// personal one (UI text only; use must always read Pool or Personal).</summary>
    public BillingStatus Status => Workspace ?? Personal;

    /// <summary>Whole credits in the serving pool. Credits are stored in thousandths;
    /// whole numbers at the face.</summary>
    public int? Balance => Pool is { } p ? (int)(p.Credits.Balance / 1000) : null;

    /// <summary>Pulls the signed plan/credit ledger plus pricing catalog. An unready
    /// cloud means auth is unconfigured, not a paid downgrade: preserve the cached
    /// entitlement until the cloud can speak again.</summary>
    public async Task RefreshAsync(CancellationToken cancel = default)
    {
        try
        {
            if (await cloud.Client.RpcAsync<JsonElement>("plan_catalog", null, cancel)
                    .ConfigureAwait(false) is { ValueKind: JsonValueKind.Object } catalog)
                PlanCatalog.Update(catalog.GetRawText());
        }
        // A silent catalog skips one refresh; the cached catalog keeps serving.
        catch (Exception e) when (e is CloudException or HttpRequestException
            or JsonException or TaskCanceledException or InvalidOperationException) { }

        // Loading is raised before any ledger read, so the shell can hold cost previews. The
        // finally block below always lowers it again, even when a read throws.
        if (cloud.IsSignedIn && cloud.UserId is { } me) { Loading = true; Raise(); }
        else
        {
            // When signed out and the cloud is ready, the statuses are cleared and the plan falls
            // back to whatever grant is cached for the session's user. When the cloud is not
            // ready, nothing is touched, so a cached paid plan survives an unconfigured cloud.
            if (cloud.IsReady)
            {
                SetPlan(cloud.Client.Session?.User.Id is { } user
                    ? CachedPlan(user) ?? Plan.Free : Plan.Free);
                Personal = null;
                Workspace = null;
                Activity = null;
                Raise();
            }
            return;
        }

        try
        {
            // The entitlement goes first because it sets Plan. The seat-pool search and the
            // unsigned fallback below both compare against the plan it settles.
            await RefreshEntitlementAsync(me, cancel).ConfigureAwait(false);

            var client = cloud.Client;
            try
            {
                var own = await client.RpcAsync<Guid>("personal_space", null, cancel).ConfigureAwait(false);
                Personal = await Soft(() => client.RpcAsync<BillingStatus>("billing_status", new { p_team = own }, cancel)).ConfigureAwait(false);
            }
            catch (Exception e) when (IsRecoverable(e)) { }
            var team = cloud.Team;
            if (team is { Personal: false })
            {
                Workspace = await Soft(() => client.RpcAsync<BillingStatus>("billing_status", new { p_team = team.Id }, cancel)).ConfigureAwait(false);
            }
            else Workspace = null;

            // Where this human pays through a team that is not their own: each team
            // they hold a non-Viewer role in; the highest paid plan wins.
            SeatPool = null;
            // The seat pool is searched only when both the personal and the current workspace
            // statuses read Free, yet the signed plan is paid. That combination means someone
            // else's team is paying. With no status read at all, Personal is null and the search
            // is skipped.
            if (Personal?.Plan == Plan.Free && (Workspace?.Plan ?? Plan.Free) == Plan.Free && IsPaid)
                foreach (var t in cloud.Teams.Where(t => !t.Personal && t.Id != Workspace?.Team
                    && cloud.Roles.TryGetValue(t.Id, out var role) && role != TeamRole.Viewer))
                    if (await Soft(() => client.RpcAsync<BillingStatus>("billing_status", new { p_team = t.Id }, cancel)).ConfigureAwait(false) is { Plan: not Plan.Free } pooled)
                        SeatPool = SeatPool is null || pooled.Plan > SeatPool.Plan ? pooled : SeatPool;

            if (Pool is { } pool)
                Activity = await Soft(() =>
                    client.RpcAsync<CreditActivity>("credit_activity",
                        new { p_team = pool.Team }, cancel)).ConfigureAwait(false);
            // The personal status's MyPlan is preferred, falling back to the workspace's. The
            // cloud's unsigned answer is consulted only when it differs from the signed plan.
            if ((Personal is { } personal ? personal.MyPlan : Workspace?.MyPlan) is { } audience && audience != Plan)
            {
                // A cached signed entitlement always outranks the unsigned answer. The unsigned
                // plan stands in only when nothing verified is cached and the current cloud is
                // trusted for it.
                var signed = CachedPlan(me);
                if (signed is null && trustsUnsignedPlan())
                {
                    // No verified entitlement is cached: the cloud's own answer stands in.
                    SetPlan(audience);
                }
            }
            CelebrateIfCheckoutLanded();
        }
        finally
        {
            Loading = false;
            Raise();
        }
    }

    static bool IsRecoverable(Exception e) => e is CloudException
        or HttpRequestException or JsonException
        or TaskCanceledException or InvalidOperationException;

    /// <summary>Runs a cloud read, answering null when it fails recoverably.</summary>
    static async Task<T> Soft<T>(Func<Task<T>> call) where T : class
    {
        try { return await call().ConfigureAwait(false); }
        catch (Exception e) when (IsRecoverable(e))
        {
            return null;
        }
    }

    /// <summary>Refreshes billing after a short pause. A change inside the pause
    /// restarts it, so a burst of changes costs one read.</summary>
    public void RefreshSoon(double seconds = 2)
    {
        CancellationTokenSource mine;
        lock (gate)
        {
            // Cancelling the earlier source stops its delay, or its in-flight refresh, so only the
            // newest request reads. The swap happens under the gate so two callers never both keep
            // running.
            soon?.Cancel();
            soon = mine = new();
        }
        _ = Task.Run(async () =>
        {
            // The cancellation token also flows into RefreshAsync, so a newer request can abort a
            // refresh already under way.
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), mine.Token).ConfigureAwait(false); await RefreshAsync(mine.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Called when billing lands the human back from Stripe's Checkout or
    /// Customer-Portal session. Re-pulls until the ledger shows the change or gives up.
    /// The plan bought arrives in a <c>plan</c> query parameter, and the celebration
    /// follows it.</summary>
    public async Task ReturnedFromCheckoutAsync(Uri url, TimeSpan? pause = null, int tries = 15)
    {
        // ParseQueryString: percent-escapes in the plan parameter decode before the enum lookup.
        var wanted = PlanInfo.FromRaw(HttpUtility.ParseQueryString(url.Query)["plan"]);
        // Capture before refreshing: the first refresh after checkout is what publishes the
        // higher plan, so comparing inside the loop would celebrate nothing.
        var from = Plan;
        // These are snapshots taken before the first refresh. Without a plan parameter, a change
        // in any of them is the only sign that the top-up or portal session landed.
        int? credits = Balance, films = FilmsLeft;
        long? room = Workspace?.Storage?.Limit
            ?? Personal?.Storage?.Limit;
        if (wanted is { } target) pendingCheckout = (target, from);
        for (var i = 0; i < tries; i++)
        {
            await RefreshAsync().ConfigureAwait(false);
            if (wanted is { } wanted_plan)
            {
                // Either the signed plan reached or passed the target, or the workspace the
                // checkout was for now shows it. Both end the polling early. Otherwise it runs the
                // full tries, which by default is 15 rounds two seconds apart, about 30 seconds.
                if (Plan >= wanted_plan) break;
                if (Workspace?.Plan == wanted_plan) break;
            }
            else if (Balance != credits || FilmsLeft != films
                || (Workspace?.Storage?.Limit ?? Personal?.Storage?.Limit) != room) break;
            await Task.Delay(pause ?? TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        // The sheet is cleared only when films or credits actually grew. A refresh that shows no
        // gain leaves the refusal standing. A starting value of null counts as 0, so any known
        // positive count after a top-up clears it.
        if (wanted is null && ((FilmsLeft is { } left && left > (films ?? 0))
            || (Balance is { } now && now > (credits ?? 0))))
            Upgrade = null;
    }

    /// <summary>Raise Welcome once when the readback observes the planned target from below it.</summary>
    void CelebrateIfCheckoutLanded()
    {
        if (pendingCheckout is not { } checkout) return;
        // Two ways to land. One is the signed plan rising to at least the target and above where
        // checkout began. The other is the current workspace reporting the target itself, for seat
        // plans bought for a workspace while the personal plan stays lower. Free is excluded from
        // the workspace route, since a Free workspace always "matches" a Free target.
        if ((Plan < checkout.Wanted || Plan <= checkout.From)
            && (Workspace?.Plan != checkout.Wanted || checkout.Wanted == Plan.Free)) return;
        pendingCheckout = null;
        // The field is written directly so that only the Welcome assignment below raises Changed,
        // giving the shell one wake-up for the whole transition.
        upgrade = null;
        Welcome = checkout.Wanted;
    }

    /// <remarks>Publishes every plan change for <see cref="Current"/>.</remarks>
    void SetPlan(Plan p)
    {
        Plan = p;
        Publish(p);
    }

    /// <summary>How much one recording may run, `null` for unlimited. A cached signed
    /// entitlement for the current plan wins, else the catalog's number.</summary>
    public static double? RecordingLimit(Billing billing = null)
    {
        // This reads the published plan, so it works from any thread without holding the instance.
        var plan = Current;
        var facts = billing?.CachedFacts(null);
        // A signed entitlement stamped for another plan is ignored. A stamped RecordingSeconds of
        // null means unlimited, just like the catalog's null.
        if (facts is not null && facts.Plan == plan && facts.HasRecordingSeconds)
            return facts.RecordingSeconds is { } signed ? signed : null;
        var catalogued = PlanCatalog.Numbers(plan).RecordingSeconds;
        return catalogued is { } seconds ? seconds : null;
    }

    /// <summary>Your brand-kit ceiling: the cached signed entitlement's cap when it is
    /// stamped for the current plan, else the plan's own number; `null` when nothing
    /// says.</summary>
    public int? BrandLimit
    {
        get
        {
            var facts = CachedFacts(cloud.UserId);
            // The signed cap counts only when it carries a brand-kit field and is stamped for the
            // current plan; otherwise the plan's catalog number answers.
            return facts is null || facts.Plan != Plan || !facts.HasBrandKits ? PlanInfo.BrandLimit(Plan) : facts.BrandKits;
        }
    }

    /// <summary>The export resolution ceiling (an output line count) of the current
    /// plan; `null` for unlimited.</summary>
    public static int? ExportHeightLimit => PlanInfo.ExportHeight(Current);

    async Task RefreshEntitlementAsync(Guid me, CancellationToken cancel)
    {
        try
        {
            // The frame is cached only when its signature verifies against publicKey and it was
            // issued to this user. A valid frame for another account is ignored.
            if (await FetchEntitlementAsync(cancel).ConfigureAwait(false) is { } frame
                && Entitlements.Verify(frame.Payload, frame.Signature, publicKey) is { } facts
                && facts.User == me)
                prefs.Set(EntitlementKey, frame.ToJson());
        }
        catch (Exception e) when (IsRecoverable(e) || e is BillingFailure or TimeoutException)
        {
            // Keep the last valid snapshot: a transient network failure must not downgrade.
        }
        // SetPlan runs even when the fetch failed or verification did not pass, so Plan always
        // reflects the cache. A missing or expired cache reads as Free.
        SetPlan(CachedPlan(me) ?? Plan.Free);
    }

    /// <summary>Reads the signed entitlement through the same signed-in authorized route as
    /// checkout. Null when the cloud does not answer OK; the caller keeps the cache.</summary>
    async Task<SignedEntitlement> FetchEntitlementAsync(CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint("billing/entitlement"));
        request.Headers.Authorization = new("Bearer", await cloud.AccessTokenAsync(cancel).ConfigureAwait(false));
        using var response = await SendAsync(request, ReadTimeout.TotalSeconds, cancel).ConfigureAwait(false);
        // Any status other than 200 yields null, which leaves the previously cached frame in
        // place.
        return response.StatusCode != System.Net.HttpStatusCode.OK ? null
            : SignedEntitlement.FromJson(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
    }

    EntitlementFacts CachedFacts(Guid? me) => Entitlements.Current(prefs.Get(EntitlementKey), me, now(), publicKey);

    Plan? CachedPlan(Guid? me = null)
    {
        // A paywall preview is for testing with $ALLETRA_CLOUD pointed at a loopback: it
        // stands in for the cached ledger.
        if (isLocal() && PlanInfo.FromRaw(env("ALLETRA_PLAN")) is { } audience) return audience;
        return CachedFacts(me) is { } facts ? facts.Plan : null;
    }

    /// <summary>Paints the given plan and statuses without contacting alletra-cloud.</summary>
    public void Preview(Plan plan, BillingStatus personal, BillingStatus workspace = null,
        CreditActivity activity = null)
    {
        SetPlan(plan);
        Personal = personal;
        Workspace = workspace;
        Activity = activity;
        Raise();
    }

    /// <summary>Wipes the grant with the session.</summary>
    public void SignedOut()
    {
        pendingCheckout = null;
        prefs.Set(EntitlementKey, null);
        SetPlan(Plan.Free);
        Personal = Workspace = null;
        Activity = null;
        SeatPool = null;
        Raise();
    }

    /// <summary>One subscription mutation: the cloud answers once the read model holds
    /// the new grant, but the read can lag briefly; this waits a few short rounds.</summary>
    async Task ChangedToAsync(Plan plan, TimeSpan? pause = null)
    {
        // This allows at most six rounds, about 7.5 seconds of pauses by default. It returns
        // quietly even if the ledger never shows the plan.
        for (int i = 0; i < 6; i++)
        {
            await RefreshAsync().ConfigureAwait(false);
            if (Plan >= plan || Workspace?.Plan == plan || Personal?.Plan == plan) break;
            await Task.Delay(pause ?? TimeSpan.FromSeconds(1.5)).ConfigureAwait(false);
        }
    }

    /// <summary>Opens a Stripe checkout for <paramref name="plan"/>, or changes the
    /// subscription when one is already active for that pool.</summary>
    public async Task<CheckoutResult> CheckoutAsync(Plan plan, bool yearly, Guid? workspace = null,
        int? seats = null)
    {
        // Creator is personal and carries no `workspace`; the other plans look up the
        // status of the workspace they are bought for.
        var status = plan == Plan.Creator || workspace is not { } ws ? Personal
            : new[] { Workspace, Personal, SeatPool }.FirstOrDefault(s => s?.Team == ws);
        // An active paid subscription for this pool cannot take a second checkout, so the request
        // becomes a confirmed plan change instead.
        if (status is { IsSubscribed: true } && status.Plan != Plan.Free)
        {
            // A ChangeAsync veto is the human's answer, not the call failing.
            bool confirmed = await ChangeAsync(plan, yearly, status.Personal ? null : status.Team)
                .ConfigureAwait(false);
            return confirmed ? CheckoutResult.Changed : CheckoutResult.Cancelled;
        }
        var body = new JsonObject { ["plan"] = PlanInfo.Raw(plan), ["interval"] = yearly ? "year" : "month" };
        // Creator never carries a workspace, even when one was passed.
        if (workspace is { } id && plan != Plan.Creator) body["workspace"] = id.ToString().ToLowerInvariant();
        // The cloud clamps the pool to the billable range; sending it lets the Stripe
        // page open already at the right count for the move the human is making.
        if (seats is { } s) body["seats"] = s;
        try
        {
            await OpenStripeAsync("billing/checkout", body).ConfigureAwait(false);
            return CheckoutResult.OpenedStripe;
        }
        catch (BillingFailure f) when (f.Code == "subscribed")
        {
            // Already subscribed (stale ledger): the change is the right verb, and it carries
            // the confirmation with the interval the human meant to buy.
            bool confirmed = await ChangeAsync(plan, yearly,
                plan == Plan.Creator ? null : workspace).ConfigureAwait(false);
            return confirmed ? CheckoutResult.Changed : CheckoutResult.Cancelled;
        }
    }

    /// <summary>What a checkout request ended in.</summary>
    public enum CheckoutResult
    {
        OpenedStripe,
        Changed,
        Cancelled,
    }

    /// <summary>A plan change the human is about to make. <c>Charges</c> says whether
    /// Stripe collects a prorated difference now or credits the next invoice.</summary>
    public sealed record ChangeQuestion(string Title, string Message, string Confirm, bool Charges);

    /// <summary>Shell hook for the veto before a plan change is submitted. Unset means
    /// the change proceeds unquestioned (the SDK and headless apps have no human there
    /// to ask). True proceeds; false is the quiet decline - no cloud call, no refresh,
    /// no success story, and the caller reports <see cref="CheckoutResult.Cancelled"/>.</summary>
    public Func<ChangeQuestion, Task<bool>> ConfirmChange { get; set; }

    /// <summary>The question behind one change: what the plan costs, what a seat or two
    /// will add, and whether this one is an upgrade - the direction Stripe charges the
    /// prorated difference at once, versus the credit the next invoice nets against.</summary>
    public static ChangeQuestion DescribeChange(Plan plan, bool? yearly, BillingStatus status, Plan current)
    {
        bool billedYearly = status?.Interval == "year";
        bool chosenYearly = yearly ?? billedYearly;
        // The tier being left is the subscribed plan when there is one, else the pool's plan, else
        // the caller's current plan when no status is known.
        var tier = status is { } s ? s.SubscribedPlan != Plan.Free ? s.SubscribedPlan : s.Plan : current;
        var interval = chosenYearly ? "yearly" : "monthly";
        var price = chosenYearly ? $"${PlanInfo.Yearly(plan):N0} a year" : $"${PlanInfo.Monthly(plan)} a month";
        string whom = status is { Personal: false } ? " for this workspace" : "";
        // Stripe charges now only for a higher tier, or for the same tier moving from monthly to
        // yearly. Every other case, including a yearly-to-monthly switch, credits the next
        // invoice.
        bool bills = plan > tier || (plan == tier && chosenYearly && !billedYearly);
        return new(
            plan == tier ? "Switch to " + interval + " billing?" : $"Switch to {PlanInfo.Title(plan)} ({interval})?",
            $"Alletra {PlanInfo.Title(plan)}{whom} will be {price}"
                + (PlanInfo.Seats(plan) > 1 ? $" for {PlanInfo.Seats(plan)} seats" : "")
                + (status?.Seats > PlanInfo.Seats(plan) && PlanInfo.Numbers(plan).ExtraSeats ? ", plus your extra seats" : "")
                + ". " + (bills
                    ? "Your card on file is charged the prorated difference now."
                    : "The unused part of your current plan is credited to your next invoice; nothing is charged now."),
            bills ? "Confirm and Pay" : "Confirm", bills);
    }

    /// <summary>True after the change lands and the ledger confirms it;
    /// false when the shell's veto declined before any cloud call ran.</summary>
    public async Task<bool> ChangeAsync(Plan plan, bool? yearly = null, Guid? workspace = null)
    {
        var status = workspace is { } ws
            ? new[] { Workspace, Personal, SeatPool }.FirstOrDefault(s => s?.Team == ws)
            : Personal;
        // The hook is read once, so a shell swapping it mid-call cannot skip the question.
        var confirm = ConfirmChange;
        if (confirm is not null
            && !await confirm(DescribeChange(plan, yearly, status, Plan)).ConfigureAwait(false)) return false;
        var body = new JsonObject { ["plan"] = PlanInfo.Raw(plan) };
        if (yearly is { } y) body["interval"] = y ? "year" : "month";
        if (workspace is { } work) body["workspace"] = work.ToString().ToLowerInvariant();
        // The plan is captured before the post, because ChangedToAsync republishes it. The
        // comparison below then tells an upgrade from a downgrade.
        var before = Plan;
        await PostAsync("billing/change", body).ConfigureAwait(false);
        await ChangedToAsync(plan).ConfigureAwait(false);
        // Welcome is raised only for an upgrade; a downgrade or an interval switch lands silently.
        if (plan > before) { upgrade = null; Welcome = plan; }
        return true;
    }

    /// <summary>Launch-film top-up, for the paid pool when there is one.</summary>
    /// <remarks>No "amount" is sent, ever: prices and film counts are the cloud's,
    /// and a client-supplied figure would be a request to overcharge someone else's
    /// pool.</remarks>
    public Task BuyFilmsAsync(int count = 1)
    {
        var body = new JsonObject { ["count"] = count };
        var pool = Pool;
        // The workspace is sent only for a paid pool. A free pool buys for the personal account.
        if (pool is { Plan: not Plan.Free }) body["workspace"] = pool.Team.ToString().ToLowerInvariant();
        return OpenStripeAsync("billing/film", body);
    }

    /// <summary>Storage add-on (a number of storage units for personal or workspace);
    /// the cloud reconciles the cap.</summary>
    public async Task SetStorageAsync(int units, Guid? workspace)
    {
        var body = new JsonObject { ["units"] = units };
        if (workspace is { } id) body["workspace"] = id.ToString().ToLowerInvariant();
        await PostAsync("billing/storage", body).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>Opens a credit top-up checkout for the serving pool. Pack sizes come
    /// from the live catalog.</summary>
    public Task BuyCreditsAsync(int pack)
    {
        var body = new JsonObject { ["pack"] = pack };
        if (Pool is { } pool) body["workspace"] = pool.Team.ToString().ToLowerInvariant();
        return OpenStripeAsync("billing/topup", body);
    }

    /// <summary>Stripe's Customer Portal on the signed-in client. A seat-plan
    /// member's subscription belongs to one workspace's Stripe Customer, so
    /// Team/Business send that workspace; otherwise the personal portal opens.</summary>
    public Task ManageAsync(Guid? team = null) => OpenStripeAsync("billing/portal",
        team is { } id ? new JsonObject { ["workspace"] = id.ToString().ToLowerInvariant() } : new());

    /// <summary>Sets the team's purchased seat count (the change that costs money,
    /// parallel to <see cref="ChangeAsync"/>).</summary>
    public async Task SetSeatsAsync(int seats, Guid workspace)
    {
        await PostAsync("billing/seats", new JsonObject
        {
            ["workspace"] = workspace.ToString().ToLowerInvariant(),
            ["seats"] = seats,
        }).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    async Task OpenStripeAsync(string path, JsonObject body)
    {
        // A missing url, a relative url, or any scheme other than http or https all end in the
        // same BillingFailure, and nothing is opened.
        var url = (await PostAsync(path, body).ConfigureAwait(false))["url"]?.GetValue<string>();
        // The scheme check keeps the engine from handing the OS opener anything executable.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var target)
            || target.Scheme is not ("https" or "http"))
            throw new BillingFailure("Stripe didn't open. Try again.");
        openUrl(target);
    }

    /// <summary>Billing is AlletraCloud's own route under the billing URL.</summary>
    Uri Endpoint(string path) => new(billingUrl().ToString().TrimEnd('/') + "/" + path);

    async Task<JsonObject> PostAsync(string path, JsonObject body)
    {
        if (!cloud.IsSignedIn) throw new BillingFailure("Sign in to Alletra first.", "sign_in");
        // The token is requested only after the sign-in check. Failing to get one is treated as
        // being signed out.
        var access = cloud.AccessTokenAsync();
        string token;
        try { token = await access.ConfigureAwait(false); }
        catch (Exception e) when (IsRecoverable(e))
        { throw new BillingFailure("Sign in to Alletra first.", "sign_in"); }

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint(path))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new("Bearer", token);

        HttpResponseMessage response;
        // Every transport failure becomes a BillingFailure with a human sentence, so callers only
        // need to catch one type.
        try { response = await SendAsync(request, PostTimeout.TotalSeconds).ConfigureAwait(false); }
        catch (TimeoutException)
        { throw new BillingFailure("Alletra billing took too long to answer. Try again in a moment."); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
        { throw new BillingFailure("Couldn't reach Alletra billing. Check your connection and try again."); }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonObject reply = null;
            try { reply = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { }
            // A non-200 reply uses the cloud's error text and code when the body parsed as a JSON
            // object. CheckoutAsync relies on the "subscribed" code passed through here.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                throw new BillingFailure(reply?["error"]?.GetValue<string>()
                                         ?? "Billing is unavailable right now. Try again in a minute.",
                    reply?["code"]?.GetValue<string>());
            // An empty or non-object 200 body becomes an empty object, so indexing ["url"] yields
            // null instead of throwing.
            return reply ?? new JsonObject();
        }
    }

    async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, double seconds, CancellationToken cancel = default)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        limit.CancelAfter(TimeSpan.FromSeconds(seconds));
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        { throw new TimeoutException("Alletra billing took too long."); }
    }

    /// <summary>Counts one free try after the command has actually run, for a signed-in
    /// human below the plan that opens the feature. The follow-up refresh carries the
    /// counter back, so Allows turns false at the limit.</summary>
    public async Task CountTryAsync(Feature feature)
    {
        // Only real trials are counted: paid-only features (no FreeTries) and plans that
        // already open the feature have nothing to take.
        if (Plan >= FeatureInfo.Unlocks(feature) || FeatureInfo.FreeTries(feature) is not { } ||
            !cloud.IsSignedIn) return;

        // Soft requires a reference type, so the untyped RPC is wrapped to return a string. A
        // failed count is swallowed, and the refresh still runs.
        await Soft(async () =>
        {
            await cloud.Client.RpcAsync("use_trial",
                   new { p_feature = FeatureInfo.Raw(feature) }).ConfigureAwait(false);
            return "counted";
        }).ConfigureAwait(false); // a trial call past the limit is harmless: the refresh
        await RefreshAsync().ConfigureAwait(false); // below catches up with what actually happened.
    }

    /// <summary>Whether <paramref name="feature"/> may run right now. Sets Upgrade and
    /// returns false when it may not: signed out with free tries on offer, tries used up,
    /// or a paid-only feature. Counting happens after a success, in CountTryAsync.</summary>
    public bool Allows(Feature feature)
    {
        // At or above the plan that unlocks it, the feature is open outright and uncounted.
        // Below it, only the free allowance can open it.
        if (Plan >= FeatureInfo.Unlocks(feature)) return true;
        if (FeatureInfo.FreeTries(feature) is { })
        {
            if (!cloud.IsSignedIn) { Upgrade = new UpgradeReason.SignIn(feature); return false; }
            // An unknown status (null) lets the run go; only a known zero refuses.
            if (Personal?.TriesLeft(feature) == 0) { Upgrade = new UpgradeReason.TriesUsed(feature); return false; }
            return true;
        }
        Upgrade = new UpgradeReason.ForFeature(feature);
        return false;
    }

    /// <summary>Takes one try from the cloud and reports whether the run may go on.
    /// An unreachable cloud lets it go; a refusal sets Upgrade.</summary>
    public async Task<bool> UseTryAsync(Feature feature)
    {
        // At or above the plan: nothing to record or take.
        if (Plan >= FeatureInfo.Unlocks(feature)) return true;
        if (!cloud.IsSignedIn) { Upgrade = new UpgradeReason.SignIn(feature); return false; }

        var reply = await Soft(() =>
            cloud.Client.RpcAsync<TryReply>("use_trial", new { p_feature = FeatureInfo.Raw(feature) }))
            .ConfigureAwait(false);
        // Cloud unreachable: let it go - no count happened.
        if (reply is null) return true;
        // The refresh runs before Upgrade is set, so the sheet sees the updated counter.
        await RefreshAsync().ConfigureAwait(false);                   // carries the counter back
        if (!reply.Ok) Upgrade = new UpgradeReason.TriesUsed(feature);
        return reply.Ok;
    }

    /// <summary>Whether the serving pool holds at least <paramref name="credits"/>. Signed
    /// out, or known to be short, sets Upgrade and returns false; an unknown balance passes.</summary>
    public bool HasCredits(int credits, Feature? feature = null)
    {
        if (!cloud.IsSignedIn) { Upgrade = new UpgradeReason.SignIn(feature); return false; }
        // An unknown balance (null) passes. Only a known shortfall refuses.
        if (Balance is { } balance && balance < credits)
        {
            Upgrade = new UpgradeReason.Credits(credits);
            return false;
        }
        return true;
    }

    sealed class TryReply
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("left")] public int? Left { get; set; }
    }

    /// <summary>Whether this mutation may start, and the cloud's proof when it may.</summary>
    public abstract record FilmStart
    {
        /// <summary>The cloud holds a fresh reservation for this recording.</summary>
        public sealed record Started(Guid Film) : FilmStart;
        /// <summary>An owned-key plan: no reservation by design.</summary>
        public sealed record OwnKeys : FilmStart;
        /// <summary>Authority refused; <see cref="Billing.Upgrade"/> names what is missing.</summary>
        public sealed record Refused : FilmStart;
        /// <summary>A signed-out human: <see cref="Billing.Upgrade"/> asks for sign-in.</summary>
        public sealed record SignIn : FilmStart;
        /// <summary>The cloud couldn't be reached - a transient fault, never the plan's fault.</summary>
        public sealed record Failed(string Message) : FilmStart;
    }

    /// <summary>One cloud-held reservation, remembered on the device that started it: a
    /// repeat request for the same key within <see cref="FilmReuseWindow"/>
    /// resumes it instead of starting a second film.</summary>
    public sealed class RunningFilm
    {
        [JsonPropertyName("film")] public Guid Film { get; set; }
        [JsonPropertyName("user")] public Guid User { get; set; }
        [JsonPropertyName("started")] public DateTimeOffset Started { get; set; }
        /// <summary>The mutation being delivered.</summary>
        [JsonPropertyName("key")] public string Key { get; set; } = "";
    }

    sealed class FilmReply
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("film")] public Guid? Film { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; }
    }

    const string RunningFilmsKey = "runningLaunchFilms";
    /// <summary>How long a started reservation may be resumed.</summary>
    public static readonly TimeSpan FilmReuseWindow = TimeSpan.FromHours(11);

    public List<RunningFilm> RunningFilms
    {
        get
        {
            // A missing key or a JSON null both read as an empty list. Each read deserializes a
            // fresh copy, so changes must be written back through the setter.
            try { return prefs.Get(RunningFilmsKey) is { } raw ? JsonSerializer.Deserialize<List<RunningFilm>>(raw) ?? [] : []; }
            catch (JsonException) { return []; } // a scrambled record is no record
        }
        // An empty list removes the key instead of storing "[]".
        private set => prefs.Set(RunningFilmsKey,
            value.Count == 0 ? null : JsonSerializer.Serialize(value));
    }

    /// <summary>A record this device started for this person, is inside the reuse window,
    /// and is for <paramref name="key"/> (or any, when no key is asked).</summary>
    RunningFilm ReusableFilm(string key) => cloud.UserId is { } me
        ? RunningFilms.FirstOrDefault(f =>
            f.User == me && (key is null || f.Key == key) && now() - f.Started < FilmReuseWindow) : null;

    /// <summary>Authorize a launch film. Owned-key plans pass without a round trip;
    /// signed-out humans are asked to sign in; everyone else is charged or refused by
    /// the cloud. While a reservation for <paramref name="resumeKey"/> is fresh on this
    /// device, it resumes that film.</summary>
    public async Task<FilmStart> StartFilmAsync(bool ownKeys, string resumeKey = null)
    {
        if (ownKeys && PlanInfo.OwnKeys(Plan)) return new FilmStart.OwnKeys();
        if (cloud.IsSignedIn && cloud.UserId is { } me)
        {
            // Reservations past the reuse window are settled as not delivered.
            foreach (var aged in RunningFilms.Where(f =>
                f.User == me && now() - f.Started >= FilmReuseWindow).ToList())
                await FinishFilmAsync(aged.Film, false).ConfigureAwait(false);
            // Only a matching key within the window resumes. Without a resumeKey, a new film is
            // always reserved.
            if (resumeKey is not null && ReusableFilm(resumeKey) is { } active)
                return new FilmStart.Started(active.Film);
        }
        else
        {
            // The upgrade page names launch films as the reason to sign in.
            Upgrade = new UpgradeReason.SignIn(Feature.LaunchFilm);
            return new FilmStart.SignIn();
        }
        var team = cloud.TeamId?.ToString().ToLowerInvariant();
        FilmReply reply;
        // An unreachable cloud clears any pending sheet and reports Failed, because no reservation
        // was made.
        try { reply = await cloud.Client.RpcAsync<FilmReply>("start_launch_film",
            new { p_team = team }).ConfigureAwait(false); }
        catch (Exception e) when (IsRecoverable(e) || e is TimeoutException)
        { Upgrade = null; return new FilmStart.Failed("Couldn't reach Alletra to start the film. Nothing was used. Check your connection and try again."); }
        // The refresh runs before the checks below, so Plan and Pool reflect the cloud's answer to
        // this start.
        await RefreshAsync().ConfigureAwait(false);
        if (reply is { Ok: true, Film: { } started })
        {
            // Remember immediately: a repeat request is given this reservation back.
            if (resumeKey is not null)
                RunningFilms = [.. RunningFilms, new RunningFilm
                {
                    Film = started, Key = resumeKey, User = me, Started = now(),
                }];
            return new FilmStart.Started(started);
        }
        if (reply?.Code == "sign_in")
        {
            Upgrade = new UpgradeReason.SignIn(Feature.LaunchFilm);
            return new FilmStart.SignIn();
        }
        // A refusal for a paying person, or for one served by a paid pool, asks for more films. A
        // wholly free person has used their tries.
        Upgrade = Plan != Plan.Free || (Pool?.Plan ?? Plan.Free) != Plan.Free
            ? new UpgradeReason.Films()
            : new UpgradeReason.TriesUsed(Feature.LaunchFilm);
        return new FilmStart.Refused();
    }

    /// <summary>The same eligibility as StartFilmAsync without starting a
    /// reservation or RPC. A fresh reservation on this device counts as eligible.
    /// False answers through Upgrade.</summary>
    public bool HasFilm(bool ownKeys)
    {
        if (ownKeys && PlanInfo.OwnKeys(Plan)) return true;
        if (!cloud.IsSignedIn) { Upgrade = new UpgradeReason.SignIn(Feature.LaunchFilm); return false; }
        // With a null key, any fresh reservation of this person's counts.
        if (ReusableFilm(null) is not null) return true;
        // Only a known zero refuses. An unknown count (null) lets the cloud decide at start.
        if (FilmsLeft is 0) { Upgrade = (Pool?.Plan ?? Plan.Free) != Plan.Free
            ? new UpgradeReason.Films() : new UpgradeReason.TriesUsed(Feature.LaunchFilm); return false; }
        return true;
    }

    /// <summary>Reports the outcome of a reservation to the cloud and forgets it on this
    /// device. Best effort: an unknown reservation is a harmless no-op.</summary>
    public async Task FinishFilmAsync(Guid film, bool ok)
    {
        // The record is dropped locally before the RPC, so a settle that fails is still forgotten
        // on this device. This holds even when the film was never recorded here.
        if (RunningFilms is { Count: > 0 } films && films.RemoveAll(f => f.Film == film) > 0)
            RunningFilms = films;
        await Soft(async () =>
        {
            await cloud.Client.RpcAsync("finish_launch_film", new { p_film = film, p_ok = ok }).ConfigureAwait(false);
            return "done";
        }).ConfigureAwait(false);
        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>True while <paramref name="options"/>'s output stays within what the plan lets this
    /// person produce. A refusal sets <see cref="Upgrade"/>, exactly like <see cref="Allows"/>.
    /// GIF is the one format every plan makes.</summary>
    public bool AllowsExport(ExportOptions options)
        => options.Format == ExportOptions.FormatKind.Gif || AllowsExport(options.OutputHeight);

    /// <summary>True while the plan's cap admits <paramref name="height"/>, else
    /// sets <see cref="Upgrade"/> to the resolution case and returns false.</summary>
    public bool AllowsExport(int height)
    {
        // A plan with no cap (null) admits every height.
        if (PlanInfo.ExportHeight(Plan) is { } cap && height > cap)
        {
            Upgrade = new UpgradeReason.Export(height);
            return false;
        }
        return true;
    }

    /// <summary>Converts known cloud rejection statuses into the upgrade sheet: 402 asks
    /// for credits, 403 names the missing feature, 507 names storage, 401 asks for
    /// sign-in. Every refusal refreshes the ledger soon.</summary>
    public void Refused(int status, bool voice)
    {
        // Half a second is shorter than the default debounce, but a burst of refusals still
        // collapses into one read, because each call cancels the previous pending one.
        RefreshSoon(0.5);
        // One answer per span: a burst of identical refusals shows the sheet once.
        if ((now() - lastRefusal).TotalSeconds <= 20 || Upgrade is not null) return;
        lastRefusal = now();
        switch (status)
        {
            // No amount is known here.
            case 402: Upgrade = new UpgradeReason.Credits(null); break;
            case 403: Upgrade = new UpgradeReason.ForFeature(voice ? Feature.Voice : Feature.DesignLayers); break;
            case 507: Upgrade = new UpgradeReason.StorageFull(null); break;
            case 401: Upgrade = new UpgradeReason.SignIn(null); break;
        }
    }
}
