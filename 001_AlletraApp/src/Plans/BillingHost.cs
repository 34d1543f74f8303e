using Alletra.App.Accounts;
using Alletra.App.Claude;
using Alletra.App.UI.PlanViews;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using System.Diagnostics;
using System.Net.Http;

namespace Alletra.App.Plans;

/// <summary>
/// Connects the plans layer to the shell: where the shared biller's preferences
/// and HTTP client come from, how a confirmation reaches the user, and when a plan
/// changed elsewhere is noticed. Everything here is wiring; what a plan is lives
/// in Core where it can be tested without a window.
/// </summary>
internal static class BillingHost
{
    /// <summary>True while real UI tests are running.</summary>
    internal static bool DeveloperHooks => UiTest.Active;

    /// <summary>Every address opened since tests began, whether or not a browser would have.</summary>
    public static readonly List<Uri> TestOpened = [];

    static bool installed;
    static DispatcherQueue ui = null!;
    static UiTimer timer = null!;
    static Guid? lastUser;
    static Guid? lastTeam;

    public static void Install(DispatcherQueue dispatcher)
    {
        // Install runs its body once per process; a second call returns before any handler is
        // added, so events are never subscribed twice.
        if (installed) return;
        installed = true;
        ui = dispatcher;

        // The factory is set before Billing.Shared is first read below, so the shared biller is
        // built from this wiring.
        Billing.Factory = () =>
        {
            AiServices.Ensure();
            return new Billing(
                cloud: Cloud.Shared,
                http: AiServices.Http,
                prefs: new SettingsPreferences(),
                openUrl: Open,
                post: a =>
                {
                    // Work already on the UI thread runs at once; anything else is queued to the
                    // dispatcher.
                    if (dispatcher.HasThreadAccess) a();
                    else dispatcher.TryEnqueue(() => a());
                },
                // Core's local-cloud allowances (the ALLETRA_PLAN paywall preview, a key from the
                // environment, trusting the cloud's unsigned plan) hold only under UI tests.
                isLocal: () => CloudConfig.IsLocal && DeveloperHooks);
        };

        var billing = Billing.Shared;

        billing.ConfirmChange = question =>
        {
            // Continuations run asynchronously, so code awaiting the answer does not resume inside
            // the dialog's own call stack.
            var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            async void ask()
            {
                // A dialog that throws counts as a refusal, so the awaiting task always completes.
                try { answer.TrySetResult(await PlanKit.ConfirmChangeAsync(question)); }
                catch { answer.TrySetResult(false); }
            }
            if (dispatcher.HasThreadAccess) ask();
            else if (!dispatcher.TryEnqueue(ask)) answer.TrySetResult(false);
            return answer.Task;
        };
        AlletraAi.Refused += (status, voice) => billing.Refused(status, voice);

        var cloud = Cloud.Shared;
        cloud.Changed += OnCloudChanged;
        cloud.SignInChanged += signedIn =>
        {
            if (!signedIn) return;
            // Reasons that only asked the user to sign in are cleared once sign-in succeeds; other
            // reasons stay.
            if (billing.Upgrade is UpgradeReason.SignInToRecord or UpgradeReason.SignIn)
                billing.Upgrade = null;
            Refresh();
        };
        DeepLinks.BillingReturned += url => ReturnedAsync(url);
        DeepLinks.UpgradeRequested += () => dispatcher.TryEnqueue(() => billing.Upgrade = new UpgradeReason.Plans());

        timer = UiTimers.CreateWeakTimer(dispatcher);
        timer.Interval = TimeSpan.FromMinutes(5);
        timer.IsRepeating = true;
        // Every five minutes, plans are re-read only while signed in.
        timer.Tick += (_, _) => { if (cloud.IsSignedIn) Refresh(); };
        timer.Start();

        UpgradeWindow.Install(dispatcher);
    }

    // ---- Sessions -------------------------------------------------------------

    static void OnCloudChanged()
    {
        var cloud = Cloud.Shared;
        var user = cloud.UserId;
        var team = cloud.TeamId;
        // Changed can fire with the same user and team; only a real change of either goes on.
        if (user == lastUser && team == lastTeam) return;
        // The first report, from a cloud that is not yet ready, is the state restored at startup.
        var first = lastUser is null && lastTeam is null && !cloud.IsReady;
        lastUser = user;
        lastTeam = team;

        if (!user.HasValue)
        {
            // Sign-out is passed to billing only once the cloud is ready, not while startup is
            // still restoring.
            if (cloud.IsReady) Billing.Shared.SignedOut();
            return;
        }
        // "Ready" on its own (credentials exist) is restored at startup; the plans
        // are re-read once, not on every start. A change of who or which team is.
        if (!first) Refresh();
    }

    static async Task ReturnedAsync(Uri url)
    {
        try
        {
            await Billing.Shared.ReturnedFromCheckoutAsync(url, pause: null, 15);
        }
        catch (Exception e) { CrashLog.Write("returning from checkout", e); }
    }

    /// <summary>
    /// The task is dropped on purpose; RefreshAsync logs its own failures, so none go unobserved.
    /// </summary>
    public static void Refresh() => _ = RefreshAsync();
    static async Task RefreshAsync()
    {
        try { await Billing.Shared.RefreshAsync(); }
        catch (Exception e) { CrashLog.Write("billing refresh", e); }
    }

    static void Open(Uri url)
    {
        // Under UI tests no browser opens; the address is recorded, locked because callers may be
        // on any thread.
        if (UiTest.Active) { lock (TestOpened) TestOpened.Add(url); return; }
        // Only web addresses are handed to the shell; any other scheme is ignored.
        if (url.Scheme is not ("https" or "http")) return;
        try { Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }); }
        catch (Exception e) { CrashLog.Write("opening a billing page", e, url.Host); }
    }
}
