using System;
using System.Threading;
using System.Threading.Tasks;
using Alletra.Core;
using Microsoft.UI.Dispatching;
namespace Alletra.App.Accounts;
/// <summary>Keeps the signed-in team's shared brands mirrored on this computer: whenever the team's assets load
/// they are installed again, so everything a teammate published later is fetched in too.</summary>
static class BrandTeamHost
{
    static TeamBrands? brands;

    /// <summary>
    /// Guards running and again together, so a finishing pass and a new request can't both miss the
    /// flag.
    /// </summary>
    static readonly object gate = new();
    static Task? running;
    /// <summary>
    /// Set when an install is requested while one runs; any number of such requests collapse into
    /// one extra pass.
    /// </summary>
    static bool again;
    /// <summary>The brands the app edits, and the single place installs pass through.</summary>
    public static TeamBrands Team => brands ?? throw new System.InvalidOperationException("Team brands are not wired.");
    /// <summary>Whether the current workspace is one brands can be shared in. Brands are a team feature.</summary>
    public static bool Available
    {
        get
        {
            if (!TeamBrands.Enabled) return false;
            var cloud = Cloud.Shared;
            return cloud is { IsSignedIn: true } && cloud.Team is { } team && cloud.CanEdit(team.Id);
        }
    }

    /// <summary>Connects the team brands to the editor's library and installs them again whenever the team's
    /// assets have loaded.</summary>
    public static void Wire(DispatcherQueue ui)
    {
        brands = new TeamBrands(Cloud.Shared, Plans.MediaHost.Transfer, new Library(ui));
        Cloud.Shared.AssetsLoaded += () => { _ = InstallAsync(); };
    }

    /// <summary>Brings the local copies into line with the signed-in team. Calls don't stack - they coalesce -
    /// so remote changes arriving while one install runs wait for exactly one more pass rather than racing it.</summary>
    public static Task InstallAsync()
    {
        // Before Wire, or with the feature off, installing is a no-op that is already complete.
        if (brands is null || !TeamBrands.Enabled) return Task.CompletedTask;
        lock (gate)
        {
            // Callers arriving mid-pass get the same task, which finishes only after the extra
            // pass.
            if (running is { IsCompleted: false })
            {
                again = true;
                return running;
            }
            return running = Loop();
        }
    }

    static async Task Loop()
    {
        while (true)
        {
            // A failed pass is logged and does not end the loop. A cancellation does propagate and
            // leaves any pending pass unrun.
            try { await brands!.InstallAsync(); }
            catch (System.Exception error) when (error is not System.OperationCanceledException)
            { CrashLog.Write("installing team brands", error); }
            // The flag is checked and cleared under the lock, so a request that lands after this
            // check starts a fresh Loop in InstallAsync.
            lock (gate) { if (!again) return; again = false; }
        }
    }

    /// <summary>Editing or turning off a team brand is the person who made it, or someone running the team.</summary>
    public static bool MayUpdate(BrandProfile brand)
    {
        var cloud = Cloud.Shared;
        if (cloud.Team is not { } team || !cloud.CanEdit(team.Id)) return false;
        var pack = brands?.PackFor(brand.Id);
        // A brand with no team pack is not team-owned yet, so anyone who can edit the team may
        // update it.
        return pack is null || pack.CreatedBy == cloud.UserId || (cloud.Role is { } role && TeamRoleInfo.CanManage(role));
    }

    /// <summary>Where a team brand lives on this machine, and how to put one back, bridged to the editor which
    /// owns those folders.</summary>
    sealed class Library(DispatcherQueue ui) : IBrandLibrary
    {
        public string Folder(string brandId) => Editor.Brands.Store.Folder(brandId);
        public BrandProfile? Get(string brandId) => Editor.Brands.Store.Load(brandId);
        public void SaveQuietly(BrandProfile brand)
        {
            // Editor.Brands.Save runs on the UI thread. Off it, the save is queued there and this
            // thread blocks until it finishes.
            if (ui.HasThreadAccess) { Editor.Brands.Save(brand, touch: false); return; }
            using var done = new ManualResetEventSlim();
            ui.TryEnqueue(() => { try { Editor.Brands.Save(brand, touch: false); } finally { done.Set(); } });
            // The wait is capped at 10 seconds, so a busy or closed UI thread can't hang an
            // install; the save may then land later or never.
            done.Wait(TimeSpan.FromSeconds(10));
        }
    }
}
