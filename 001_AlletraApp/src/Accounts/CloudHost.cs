using System;
using System.Net.Http;
using System.Threading.Tasks;
using Alletra.Core;
using Microsoft.UI.Dispatching;
namespace Alletra.App.Accounts;
/// <summary>Wires the Alletra Cloud core into the Windows app, once at start-up and on demand.
///
/// The client is only built when the shared cloud is first needed.</summary>
static class CloudHost
{
    static bool installed;
    static DispatcherQueue? dispatcher;

    public static void Install(DispatcherQueue ui)
    {
        // Install runs once. Later calls keep the first dispatcher and factory.
        if (installed) return;
        installed = true;
        dispatcher = ui;

        // Every cloud preference is read from settings under the "cloud." prefix, e.g. "url"
        // becomes "cloud.url".
        CloudConfig.Preferences = key => Settings.Get<string>("cloud." + key);

        Cloud.Factory = () =>
        {
            // The pooled connection lifetime recycles connections every 5 minutes so DNS changes
            // are picked up. The connect timeout stops a dead network from stalling for long.
            var http = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(10),
            });
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Alletra-Windows/" + Updates.ShortVersion);

            // Some builds keep the session in memory only; the rest keep it encrypted for this Windows account.
            ISessionStore store = CloudConfig.SessionInMemory
                ? new MemorySessionStore()
                : new DpapiSessionStore(CloudConfig.StorageKey);
            var client = new CloudClient(http, () => CloudConfig.Url, () => CloudConfig.Key, store);

            return new Cloud(client,
                action =>
                {
                    // Core callbacks run inline on the UI thread, otherwise queued to it, so
                    // handlers may touch UI.
                    if (ui.HasThreadAccess) action();
                    else ui.TryEnqueue(() => action());
                },
                key => Settings.Get<string>("cloud." + key), (key, value) => Settings.Set("cloud." + key, value));
        };
    }

    /// <summary>Restores whatever session was here yesterday and then stays quiet about it: a person who never
    /// signs in sees nothing, and one with a live session wakes up already signed in.</summary>
    public static void Start() => _ = StartAsync();

    static async Task StartAsync()
    {
        // Start failures are logged only; the app carries on signed out.
        try { await Cloud.Shared.StartAsync(); }
        catch (Exception error) { CrashLog.Write("cloud start", error); }

        // Coming back online is the other moment a saved session can be finished.
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, e) => { if (e.IsAvailable) Retry(); };
    }

    /// <summary>Retries the parts of a restored session which didn't complete. Cheap when there is nothing to do
    /// and safe to call often: signed in or without a saved session it does nothing. Called when the network
    /// comes back - a moment a session which lost a silent race can be finished.</summary>
    public static void Retry()
    {
        // This exits early unless a saved session exists but isn't signed in yet, which keeps
        // frequent network events cheap.
        if (!Cloud.HasShared || Cloud.Shared.IsSignedIn || !Cloud.Shared.HasSavedSession || dispatcher is null) return;
        // Network events arrive on a background thread, so the retry is marshalled to the UI
        // dispatcher.
        dispatcher.TryEnqueue(async () =>
        {
            try
            {
                await Cloud.Shared.RetryProfileAsync();
                // A restored session's subscription check is the same silent race as its profile.
                if (Cloud.Shared.IsSignedIn) await Billing.Shared.RefreshAsync();
            }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        });
    }
}
