using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Alletra.Core;
using Alletra.App.UI.Recorder;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Storage;

namespace Alletra.App;

/// <summary>
/// Keeps the app current. Alletra checks the feed a few seconds after launch and again every
/// hour, downloads the update quietly, and then offers to restart on it.
///
/// Installing an update needs the running copy to close, so a small second program does it.
/// <see cref="Launch"/> copies <c>ZalmeRel.exe</c> out of this copy and starts it with this
/// process's id, the package and the install folder.
///
/// Nothing is installed while the recorder is recording.
/// </summary>
internal sealed partial class Updates
{
    public static Updates Shared { get; } = new();

    /// <summary>
    /// The tracker owns the stage and which version is shown or required; this class only feeds it
    /// what the feed and the disk say.
    /// </summary>
    private readonly Alletra.Core.UpdateTracker tracker = new();

    private DispatcherQueue? ui;
    private UiTimer? hourly, cleanup, first;
    private AppcastItem? item;
    private CancellationTokenSource? download;
    /// <summary>
    /// started makes Start run once; launched stops a second updater from being started for the
    /// same run.
    /// </summary>
    private bool started, launched;

    /// <summary>
    /// One client for the life of the app; the 30 second timeout covers the whole feed request,
    /// while the download reads headers first and guards each read with its own 60 second idle
    /// limit.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>What the interface is watching. It fires when a check, a download, or the recorder's warning changes.</summary>
    public event Action? Changed;

    /// <summary>Raises <see cref="Changed"/> from wherever a pane was opened.</summary>
    public void RaiseChanged() => Raise();

    /// <summary>Where things stand, from the tracker.</summary>
    public Alletra.Core.UpdateStage Stage => tracker.Stage;
    public bool Installing { get; private set; }
    public bool Downloading { get; private set; }
    public double DownloadProgress { get; private set; }

    /// <summary>The build the policy is making us install.</summary>
    public string? Required => tracker.Required;

    /// <summary>The version that is ready, or that is being fetched.</summary>
    public string? Version => tracker.Shown;

    /// <summary>True while a check of the feed is under way.</summary>
    public bool Checking { get; private set; }

    /// <summary>The version already on screen while the recorder was open, so the warning is not shown twice.</summary>
    public string? LaterInRecorder { get; set; }

    /// <summary>A short note under the status when something went wrong on the last attempt.</summary>
    public string? Problem { get; private set; }

    /// <summary>Shown beside the check button once the feed has been reached.</summary>
    public DateTime? LastChecked { get; private set; }

    /// <summary>
    /// What the recorder can show: either a version that must be installed now (the policy said
    /// so), or one that is ready and waiting. Null when there is nothing to say.
    /// </summary>
    public (string Version, bool Required)? RecorderUpdate
    {
        get
        {
            // A required build wins over a ready one, and it is shown even if the user already
            // dismissed it in the recorder.
            if (tracker.Required is { } required) return (required, true);
            // A ready version is hidden only while it equals the one already shown in the
            // recorder, so a newer ready version shows again.
            if (tracker.Shown is { } ready && LaterInRecorder != ready) return (ready, false);
            return null;
        }
    }

    /// <summary>True when there is an address to check.</summary>
    public bool Enabled => FeedUrl is not null;
    public bool CanCheck => Enabled && !Checking;

    /// <summary>The update feed, from an environment variable or from update.json beside the app.</summary>
    public Uri? FeedUrl
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable("ALLETRA_UPDATE_FEED");
            if (string.IsNullOrEmpty(raw))
            {
                try
                {
                    // Read on every access, so editing update.json takes effect without a restart.
                    using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update.json")));
                    raw = doc.RootElement.GetProperty("feed").GetString();
                }
                catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
            }
            // Only absolute http or https addresses count; anything else, including a relative
            // path, leaves updates disabled.
            return Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null;
        }
    }

    /// <summary>What the installed copy is. Environment variables let a debug copy pretend to be any build.</summary>
    public static string ShortVersion =>
        Environment.GetEnvironmentVariable("ALLETRA_UPDATE_VERSION")
        is { Length: > 0 } shown ? shown : Version3(typeof(Updates).Assembly.GetName().Version);

    /// <summary>
    /// The assembly's fourth version part is the build number compared with the feed; with no
    /// version it is 0, so any feed build is newer.
    /// </summary>
    public static int Build =>
        int.TryParse(Environment.GetEnvironmentVariable("ALLETRA_UPDATE_BUILD"), out var b)
            ? b
            : typeof(Updates).Assembly.GetName().Version?.Revision ?? 0;

    public static string VersionText => $"{ShortVersion} ({Build})";

    private static string Version3(Version? v) => v is null ? "?" : $"{v.Major}.{v.Minor}.{v.Build}";

    /// <summary>Where finished updates are downloaded. Shortly after launch the ones already installed are removed.</summary>
    public static string Folder =>
        Environment.GetEnvironmentVariable("ALLETRA_UPDATES") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Updates");

    /// <summary>The installed copy's folder, never with a trailing slash so prefix checks work.</summary>
    private static string InstallFolder => Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/');

    /// <summary>Where the last updater wrote what happened, so a failure can be shown on the next launch.</summary>
    private static string ResultFile => Path.Combine(Folder, "result.json");

    // --- The preferences ---------------------------------------------------------------------

    public bool AutomaticChecks
    {
        get => Settings.Get("updates.automaticChecks", true);
        set { Settings.Set("updates.automaticChecks", value); Raise(); }
    }
    public bool AutomaticDownloads
    {
        get => Settings.Get("updates.automaticDownloads", true);
        set { Settings.Set("updates.automaticDownloads", value); Raise(); }
    }

    /// <summary>
    /// Changed always fires on the UI queue, whichever thread raised it; before Start there is no
    /// queue and nothing fires.
    /// </summary>
    private void Raise() => ui?.TryEnqueue(() => Changed?.Invoke());

    // --- Starting and checking ---------------------------------------------------------------

    /// <summary>Reads what the last updater recorded, then starts the hourly check, the first check shortly after launch, and the cleanup.</summary>
    public void Start(DispatcherQueue queue)
    {
        if (started) return;
        started = true;
        ui = queue;
        // The last updater's result is read even when updates are disabled, so a failed install is
        // still reported.
        ReadResult();
        if (!Enabled) return;
        // A package left from an earlier run is looked for before the first check, so the first
        // check can find it already on disk.
        FindDownloadedPackage();

        hourly = UiTimers.CreateWeakTimer(queue);
        hourly.Interval = TimeSpan.FromMinutes(60);
        hourly.Tick += (_, _) =>
        {
            if (AutomaticChecks) _ = CheckAsync(false);
            _ = RefreshPolicyAsync();
        };
        hourly.Start();

        first = UiTimers.CreateWeakTimer(queue);
        // With the feed set by the environment the first check comes after 1 second instead of 4.
        first.Interval = TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("ALLETRA_UPDATE_FEED") is null ? 4 : 1);
        first.IsRepeating = false;
        first.Tick += async (_, _) =>
        {
            await RefreshPolicyAsync();
            // A required build is checked for even when automatic checks are off.
            if (AutomaticChecks || Required != null) await CheckAsync(false);
            // WhatsNew reuses the feed, so it runs after the policy and the check rather than in
            // parallel.
            await WhatsNew.LoadAsync();
        };
        first.Start();

        // The cleanup only removes stale files and must not
        // compete for the disk while projects are loading.
        cleanup = UiTimers.CreateWeakTimer(queue);
        cleanup.Interval = TimeSpan.FromSeconds(90);
        cleanup.IsRepeating = false;
        // The cleanup touches only the disk, so it runs off the UI thread.
        cleanup.Tick += (_, _) => Task.Run(Cleanup);
        cleanup.Start();
    }

    /// <summary>
    /// Called when the app comes to the front. Within an hour of the last such check it does
    /// nothing, so going in and out of the window is always free.
    /// </summary>
    private DateTime lastForwardCheck = DateTime.MinValue;
    public void CameForward()
    {
        // Checking guards against a second fetch while one is still running; the one-hour window
        // is measured from the last time the app came forward, not from the last check.
        if (!Enabled || Checking || DateTime.UtcNow - lastForwardCheck < TimeSpan.FromHours(1)) return;
        lastForwardCheck = DateTime.UtcNow;
        if (AutomaticChecks) _ = CheckAsync(false);
        _ = RefreshPolicyAsync();
    }

    public async Task<IReadOnlyList<AppcastItem>?> FetchFeedAsync()
    {
        var feed = FeedUrl;
        if (feed is null) return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, feed);
            request.Headers.UserAgent.ParseAdd("Alletra/" + ShortVersion);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return Appcast.Parse(await response.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { return null; }
    }

    /// <summary>Reads the policy the update endpoint publishes beside the feed; a failed read keeps what was known.</summary>
    private async Task RefreshPolicyAsync()
    {
        if (FeedUrl is not { } feed) return;
        try
        {
            if (UpdatePolicy.Parse(await http.GetStringAsync(new Uri(feed, "policy.json"))) is not { } policy) return;
            tracker.SetRequired(policy.RequiredFor(Build));
            Raise();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { }
    }

    public async Task CheckAsync(bool userAsked)
    {
        // Checking is set before the first await, so a second call from the UI thread returns here
        // instead of fetching twice.
        if (!Enabled || Checking) return;
        Checking = true;
        Raise();
        try
        {
            var entries = await FetchFeedAsync();
            if (entries is null)
            {
                // A failed fetch leaves LastChecked and the tracker as they were.
                Problem = "Couldn't reach the update server just now.";
                return;
            }
            Problem = null;
            LastChecked = DateTime.Now;

            var newest = Appcast.Newest(entries, Build);
            if (newest is not null)
            {
                item = newest;
                tracker.Found(newest.Version);
                // The package on disk is verified off the UI thread before it is called ready; a
                // file that fails is downloaded again.
                var present = File.Exists(PackagePath(newest)) && await Task.Run(() => Appcast.Verify(PackagePath(newest), newest));
                if (present) tracker.Downloaded(newest.Version);
                else if ((AutomaticDownloads || Required != null) && !Downloading) _ = DownloadAsync();
            }
            else tracker.NotFound();
        }
        finally
        {
            Checking = false;
            Raise();
        }
    }

    /// <summary>Where the finished package waits for the next launch.</summary>
    private string PackagePath(AppcastItem it) => Path.Combine(Folder, $"Alletra-{it.Build}.zip");

    /// <summary>
    /// A package downloaded in an earlier run is not in memory. It is checked again by hash and
    /// signature, so a stale file can never be installed by mistake.
    /// </summary>
    private void FindDownloadedPackage() => Task.Run(() =>
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var readyFile = Path.Combine(Folder, "ready.json");
            if (!File.Exists(readyFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(readyFile));
            var root = doc.RootElement;
            var candidate = new AppcastItem(
                root.GetProperty("version").GetString() ?? "",
                root.GetProperty("build").GetInt32(),
                [],   // the notes are not needed to install, only to show what changed
                Url: null,
                root.GetProperty("length").GetInt64(),
                root.GetProperty("sha256").GetString()!);
            // A package for the running build or older was already installed, so it is ignored.
            if (candidate.Build <= Build || !File.Exists(PackagePath(candidate)) || !Appcast.Verify(PackagePath(candidate), candidate)) return;
            ui?.TryEnqueue(() =>
            {
                // A newer item found by a check in the meantime is kept.
                item ??= candidate;
                tracker.Downloaded(candidate.Version);
                Changed?.Invoke();
            });
        }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { }
    });

    // --- Downloading -------------------------------------------------------------------------

    public async Task DownloadAsync()
    {
        var release = item;
        // Only one download runs at a time, and only for an item that names a URL; a package found
        // on disk has none.
        if (release?.Url is not { } url || Downloading) return;
        // A relative URL is resolved against the feed's address.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) uri = new Uri(FeedUrl!, url);

        Downloading = true;
        DownloadProgress = 0;
        Problem = null;
        Raise();
        var cts = download = new CancellationTokenSource();
        var path = PackagePath(release);
        var part = path + ".part";
        try
        {
            Directory.CreateDirectory(Folder);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("Alletra/" + ShortVersion);
            // Headers only, so the body is streamed rather than buffered whole in memory.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
            // The Content-Length header is preferred; the feed's length is used when the server
            // sends none, and 0 turns progress off.
            var total = response.Content.Headers.ContentLength ?? release.Length;

            await using (var input = await response.Content.ReadAsStreamAsync(cts.Token))
            await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buffer = new byte[256 * 1024];
                long done = 0;
                var lastRaise = Environment.TickCount64;
                while (true)
                {
                    // A fresh linked source per read, so the 60 seconds count from the last read,
                    // not from the start of the download.
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    idle.CancelAfter(TimeSpan.FromSeconds(60));
                    int read;
                    try { read = await input.ReadAsync(buffer, idle.Token); }
                    catch (OperationCanceledException) when (!cts.IsCancellationRequested)
                    {
                        // The download stalled rather than being stopped: treat it like any
                        // other network failure and try again later.
                        throw new TimeoutException("The download stopped. Alletra will try again later.");
                    }
                    if (read == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    done += read;
                    // Progress is raised at most about every 120 ms so the UI queue is not
                    // flooded; it is clamped at 1 when the size was understated.
                    if (total > 0 && Environment.TickCount64 - lastRaise > 120)
                    {
                        lastRaise = Environment.TickCount64;
                        DownloadProgress = Math.Min(1, done / (double)total);
                        Raise();
                    }
                }
            }

            // The file is written under .part and verified before the rename, so a package with
            // the final name has always passed the check.
            if (!await Task.Run(() => Appcast.Verify(part, release)))
            {
                try { File.Delete(part); } catch (IOException) { }
                throw new InvalidDataException("The downloaded update didn't pass its safety check, so it was thrown away.");
            }
            File.Move(part, path, overwrite: true);
            // ready.json is written after the move, so on the next launch it never points at a
            // missing package.
            File.WriteAllText(Path.Combine(Folder, "ready.json"), JsonSerializer.Serialize(
                new { version = release.Version, build = release.Build, length = release.Length, sha256 = release.Sha256 }));

            tracker.Downloaded(release.Version);
            DownloadProgress = 1;
            Notify(release.Version);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // A cancelled download is not a failure: no problem is shown and the tracker is left
            // as it was.
            try { File.Delete(part); } catch (IOException) { }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TimeoutException or InvalidDataException or UnauthorizedAccessException or OperationCanceledException)
        {
            try { File.Delete(part); } catch (IOException) { }
            tracker.Failed(release.Version);
            Problem = e is InvalidDataException or TimeoutException
                ? e.Message
                : "Couldn't download the update. Alletra will try again later.";
            // A failed download ends a pending install request.
            Installing = false;
            CrashLog.Write("downloading the update", e);
        }
        finally
        {
            Downloading = false;
            if (download == cts) download = null;
            Raise();
        }
        // An Install that was waiting for this download continues once it is ready.
        if (Installing && Stage == Alletra.Core.UpdateStage.Ready) Install();
    }

    private void Notify(string version)
    {
        // Each version is announced once, and not during a recording.
        if (Settings.Get<string>("updates.notified", "") == version || RecorderController.Shared.IsRecording) return;
        Settings.Set("updates.notified", version);
        TrayIcon.Balloon("Alletra " + version + " is ready", "Restart Alletra to update. It takes a few seconds, and your projects stay as they are.");
    }

    /// <summary>True while something is still writing an export.</summary>
    private static bool Exporting => UI.Editor.ExportJob.Current?.IsRunning == true
        || UI.Library.BatchExport.Shared.Running;

    private UiTimer? afterExport;

    /// <summary>Installs the ready update. It restarts at once when nothing is exporting,
    /// and otherwise as soon as the last export finishes.</summary>
    public void Install()
    {
        // Nothing is installed during a recording, and only one updater is ever started.
        if (RecorderController.Shared.IsRecording || launched) return;
        // An export is the expensive one. It is left to finish, and the wait is shown.
        if (Stage == Alletra.Core.UpdateStage.Ready && item is not null && Exporting && ui is not null)
        {
            Installing = true;
            Problem = "Alletra will restart to update as soon as the export finishes.";
            Raise();
            // Repeated calls while waiting share one timer.
            if (afterExport is null)
            {
                afterExport = UiTimers.CreateWeakTimer(ui);
                afterExport.Interval = TimeSpan.FromSeconds(1);
                afterExport.IsRepeating = true;
                afterExport.Tick += (_, _) =>
                {
                    // Waits for both exports and recordings before trying again.
                    if (Exporting || RecorderController.Shared.IsRecording) return;
                    afterExport.Stop();
                    afterExport = null;
                    Problem = null;
                    Install();
                };
                afterExport.Start();
            }
            return;
        }

        // Ready: hand over to the updater and quit.
        if (Stage == Alletra.Core.UpdateStage.Ready && item is not null)
        {
            Installing = true;
            Raise();
            // When the updater cannot start, the app stays open and Problem says why.
            if (!Launch(true))
            {
                Installing = false;
                Raise();
                return;
            }
            Shell.Quit();
            return;
        }
        // Nothing downloaded yet and nothing required: there is nothing to install.
        if (Installing || !Enabled) return;
        if (Stage == Alletra.Core.UpdateStage.None && Required is null) return;        // no package and not required
        Installing = true;
        Problem = null;
        Raise();
        // With no item yet, a check runs first; if it finds nothing, the install request is
        // dropped on the UI queue.
        if (item is null) _ = CheckAsync(false).ContinueWith(_ =>
            ui?.TryEnqueue(() => { if (Installing && item is null) { Installing = false; Raise(); } }));
        else if (!Downloading) _ = DownloadAsync();
    }

    /// <summary>Called when the app quits: a ready update is installed without starting the app again.</summary>
    public void BeforeQuit()
    {
        // The updater starts without --relaunch, so the app does not come back after quitting.
        if (Stage == Alletra.Core.UpdateStage.Ready && item is not null && !launched && Enabled) Launch(false);
    }

    // --- Installing --------------------------------------------------------------------------

    /// <summary>Copies the updater out of this copy, starts it, and merely reports a failure.</summary>
    private bool Launch(bool relaunch)
    {
        try
        {
            if (item is null) return false;
            var shipped = Path.Combine(AppContext.BaseDirectory, "tools", "updater", "ZalmeRel.exe");
            if (!File.Exists(shipped)) throw new FileNotFoundException("The updater isn't installed with this copy of Alletra.");
            // The updater writes into the install folder and beside it, so both must accept a
            // write; otherwise the user is sent to install by hand.
            if (!CanWrite(InstallFolder) || !CanWrite(Path.GetDirectoryName(InstallFolder)!))
            {
                Problem = "Alletra can't update itself where it is installed. Download the new version from alletra.example and run it.";
                return false;
            }

            // The updater is copied out first so it never has to replace itself while it is running.
            var runnerFolder = Path.Combine(Folder, "runner");
            Directory.CreateDirectory(runnerFolder);
            var runner = Path.Combine(runnerFolder, "ZalmeRel.exe");
            // ZalmeRel.exe starts the ZalmeRel.dll beside it, so its whole folder goes along.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(shipped)!))
                File.Copy(file, Path.Combine(runnerFolder, Path.GetFileName(file)), overwrite: true);
            var log = Path.Combine(Folder, "updater.log");

            var info = new ProcessStartInfo(runner)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = runnerFolder
            };
            foreach (var arg in new[]
            {
                "--install", InstallFolder,
                "--package", PackagePath(item),
                "--pid", Environment.ProcessId.ToString(),
                "--version", item.Version,
                "--result", ResultFile,
                "--log", log
            }) info.ArgumentList.Add(arg);
            // --relaunch asks the updater to start the app again when it is done.
            if (relaunch) info.ArgumentList.Add("--relaunch");

            Process.Start(info);
            // Set only after the process starts, so a failed start can be retried.
            launched = true;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            CrashLog.Write("starting the updater", e);
            // ??= keeps a more specific problem already set.
            Problem ??= "Couldn't start the update: " + e.Message;
            return false;
        }
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            var test = Path.Combine(folder, $".alletra-write-{Guid.NewGuid():N}");
            File.WriteAllText(test, "");
            File.Delete(test);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Reads what the previous updater recorded and forgets it either way.</summary>
    private void ReadResult()
    {
        try
        {
            if (!File.Exists(ResultFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(ResultFile));
            // The file is deleted before it is read further, so a result is reported at most once
            // even if parsing fails.
            File.Delete(ResultFile);
            if (doc.RootElement.TryGetProperty("ok", out var ok) && !ok.GetBoolean())
            {
                Problem = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : "The last update couldn't be installed.";
            }
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException) { }

        // Low priority lets the window finish appearing before the toast.
        if (Problem is { } message) ui?.TryEnqueue(DispatcherQueuePriority.Low, () =>
            Toast?.Invoke("The update couldn't be installed. " + message));
    }

    /// <summary>Raised with an error that needs to be seen, not swallowed.</summary>
    public event Action<string>? Toast;

    private void Cleanup()
    {
        try
        {
            // Old copies left over from earlier updates.
            foreach (var leftover in new[] { InstallFolder + ".old", InstallFolder + ".new" })
                if (Directory.Exists(leftover)) Directory.Delete(leftover, recursive: true);

            if (!Directory.Exists(Folder)) return;
            foreach (var zip in Directory.EnumerateFiles(Folder, "Alletra-*.zip"))
            {
                // Packages for the running build or older are already installed; names that don't
                // parse as a build are left alone.
                if (BuildOf(zip) is { } built && built <= Build) File.Delete(zip);
            }

            // With nothing ready in this run, ready.json is stale and is removed.
            if (Stage == Alletra.Core.UpdateStage.None && File.Exists(Path.Combine(Folder, "ready.json")))
                File.Delete(Path.Combine(Folder, "ready.json"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The build number written into a package's name, when it is ours.</summary>
    private static int? BuildOf(string zip) =>
        int.TryParse(Path.GetFileNameWithoutExtension(zip).Replace("Alletra-", ""), out var b) ? b : null;

    /// <summary>Opens the release notes on the website.</summary>
    public void ShowReleaseNotes(string? version = null)
    {
        var site = (Environment.GetEnvironmentVariable("ALLETRA_CLOUD_WEB")
            is { Length: > 0 } override_ ? override_.TrimEnd('/') : "https://alletra.example") + "/changelog" + (version is { Length: > 0 } v ? "#v" + v : "");
        try { Process.Start(new ProcessStartInfo(site) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
