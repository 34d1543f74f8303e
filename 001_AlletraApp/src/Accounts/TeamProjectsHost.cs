using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Alletra.Core;
using Alletra.App.UI.Library;
using Microsoft.UI.Xaml.Media.Imaging;
namespace Alletra.App.Accounts;
/// <summary>The app connection to <see cref="TeamProjects"/>: one shared instance (so every surface which shows
/// team projects agrees), downloads under the library folder, and opening one by id for deep links and tests.</summary>
static class TeamProjectsHost
{
    static readonly object gate = new();
    static TeamProjects? projects;

    public static TeamProjects Projects
    {
        // Lazily built under the lock, so concurrent first callers share one instance.
        get { lock (gate) return projects ??= new TeamProjects(Cloud.Shared, Plans.MediaHost.Transfer, Plans.MediaHost.Share, () => LibraryStore.Folder); }
    }

    public static string? Error { get; private set; }
    public static event Action? Changed;

    /// <summary>Wired once at start-up: a change made anywhere repaints every surface, and a link opens a project.</summary>
    public static void Wire()
    {
        Projects.Changed += () => Changed?.Invoke();
        DeepLinks.ProjectRequested += id => _ = OpenAsync(id);
    }

    /// <summary>Opens one of the signed-in team's projects, downloading it first if this machine doesn't have it yet.</summary>
    public static async Task OpenAsync(CloudProject project)
    {
        // The previous error is cleared and surfaces are repainted before the attempt, so stale
        // messages disappear immediately.
        Error = null;
        Changed?.Invoke();
        try
        {
            // The library path is what the rest of the app remembers a project by, so a team project is
            // downloaded there once and opened from there.
            var path = Projects.LocalCopy(project.Id);
            if (path is null)
            {
                // A download already in flight means another open is handling it; this call gives
                // up without opening.
                if (Projects.IsDownloading(project.Id)) return;
                path = await Projects.DownloadAsync(project, await ThumbnailBytesAsync(project));
                LibraryStore.NotifyChanged(path);
            }
            Shell.OpenProject(path);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Error = CloudMessages.Describe(error);
            Changed?.Invoke();
        }
    }

    /// <summary>Opens a project by id, waiting briefly for the team's projects to have loaded. This is the entry
    /// point for links and for the automation attributes - both name a project rather than holding one.</summary>
    public static async Task OpenAsync(Guid id)
    {
        var cloud = Cloud.Shared;
        // Team projects load once the session is validated and the workspace known; a link arriving on launch can
        // beat either, so give them a moment rather than failing the open.
        for (var i = 0; i < 80 && cloud.Projects.All(p => p.Id != id) && !(cloud.IsReady && !cloud.IsSignedIn); i++)
        {
            // On every tenth iteration, starting at the sixth, the project list is reloaded while
            // signed in with a team. Other iterations just wait.
            if (cloud.IsSignedIn && cloud.TeamId is not null) { if (i % 10 == 5) await cloud.LoadProjectsAsync(); }
            // 80 rounds of 250 ms cap the wait at about 20 seconds. It ends early once the project
            // appears or the cloud is ready and signed out.
            await Task.Delay(250);
        }
        // If the id shows up, opening proceeds as if the project had been passed in.
        if (cloud.Projects.FirstOrDefault(p => p.Id == id) is { } project) { await OpenAsync(project); return; }
        Error = cloud.IsSignedIn ? "That project isn't in your workspace, or you don't have access to it." : "Sign in to open this project.";
        Changed?.Invoke();
        if (!cloud.IsSignedIn) UI.SettingsWindow.Show(UI.SettingsSection.Account);
    }

    static readonly Dictionary<Guid, BitmapImage> thumbnails = [];
    static readonly HashSet<Guid> fetching = [];

    /// <summary>A project's last render for the cards that show team work before it's open - fetched once, then
    /// served from memory. Null while there's nothing to show.</summary>
    public static async Task<BitmapImage?> ThumbnailAsync(CloudProject project)
    {
        var path = project.ThumbnailPath;
        if (string.IsNullOrEmpty(path)) return null;
        lock (gate)
        {
            if (thumbnails.TryGetValue(project.Id, out var cached)) return cached;
            // Only one fetch per project runs; concurrent callers get null until it finishes.
            if (!fetching.Add(project.Id)) return null;
        }
        try
        {
            var data = await Plans.MediaHost.Transfer.DataAsync("media", path);
            // Decode at card size so a long list isn't holding full-resolution images in memory.
            var image = new BitmapImage { DecodePixelWidth = 320 };
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            stream.Seek(0);
            await image.SetSourceAsync(stream);
            lock (gate)
            {
                // Crossing 400 entries drops the whole cache, so memory stays bounded at the cost
                // of refetching.
                if (thumbnails.Count > 400) thumbnails.Clear(); // stay bounded
                thumbnails[project.Id] = image;
            }
            return image;
        }
        catch (Exception error) when (error is not OperationCanceledException) { return null; }
        finally { lock (gate) fetching.Remove(project.Id); }
    }

    static async Task<byte[]?> ThumbnailBytesAsync(CloudProject project)
    {
        var path = project.ThumbnailPath;
        if (string.IsNullOrEmpty(path)) return null;
        // A failed thumbnail download yields null so the project download still goes ahead without
        // one.
        try { return await Plans.MediaHost.Transfer.DataAsync("media", path); }
        catch (Exception error) when (error is not OperationCanceledException) { return null; }
    }
}
