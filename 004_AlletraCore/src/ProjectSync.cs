using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Alletra.Core;

/// <summary>
/// Keeps one local bundle in step with a project in a team: which version it's based on, and the
/// logic that pulls a remote version in and pushes local changes out as one.
///
/// The local in-memory project is the working copy while a document is open. It keeps the last
/// version both sides agreed on, and a push compares that agreed base with the current local
/// document — not with the newest head in the database. Otherwise another collaborator's save
/// could hide the change on this machine forever. Binary files are content-addressed, so the
/// common base is always resolvable.
/// </summary>
public sealed class ProjectSync : IDisposable {
    private readonly Cloud cloud;
    private readonly MediaTransfer transfer;
    private readonly ShareService shares;
    private readonly SyncTiming timing;
    private ISyncHost? host;

    /// <summary>
    /// The version all local progress is written on top of.
    /// </summary>
    private JsonNode? @base;
    private CancellationTokenSource? pushDelay;
    private bool pushing;
    private bool pushAgain;
    private bool started;
    private bool stopped;

    /// <summary>
    /// Newer than this client's local copy, noted while a push was still in flight so the pull
    /// waits until that push has finished and the two can be merged.
    /// </summary>
    private int? pendingPull;

    /// <summary>
    /// Backoff while a push keeps failing, so an offline editor doesn't retry in a tight loop.
    /// </summary>
    private double retryDelay;
    private CancellationTokenSource? retry;

    /// <summary>
    /// Internal files that never belong in a shared project. They're small, machine-specific, or
    /// regenerable.
    /// </summary>
    public static readonly HashSet<string> Excluded = new() {
        "project.json", "cloud.json", "cloud-base.json", "thumbnail.jpg",
    };

    /// <summary>
    /// Files anywhere in the bundle that are always a pure derivative and can be regenerated from the
    /// project: render caches, AI scratch, and transfer leftovers.
    /// </summary>
    private static bool IsDerived(string relative) {
        // Paths are compared with '/' separators; BundleFiles converts them before calling this.
        string[] parts = relative.Split('/');
        if (parts[0] is "cleaned" or ".downloading") {
            return true;
        }

        // ai/<clip>/frames/* is regenerated from ai/<clip>/source.
        if (parts.Length > 3 && parts[0] == "ai" && parts[2] == "frames") {
            return true;
        }

        return relative.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
            || relative.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);
    }

    // MARK: - State

    readonly object gate = new object();

    public string BundleFolder { get; }
    public CloudLink Link { get; private set; }
    public SyncState State { get; private set; } = new SyncState.Local();
    public IReadOnlyList<Collaborator> Collaborators { get; private set; } = [];

    public IReadOnlyList<Comment> Comments { get; private set; } = [];
    public IReadOnlyList<ShareLink> Shares { get; private set; } = [];

    /// <summary>How the most recent review link is doing, for the Share window.</summary>
    public ReviewProgress? Review { get; private set; }

    public event Action? Changed;

    /// <summary>Raised when a review link is made, so the one thing to do next can be copied.</summary>
    public event Action<ShareLink>? LinkCreated;

    readonly Dictionary<string, Collaborator> presence = [];

    // MARK: - Platform hooks

    /// <summary>
    /// Takes an assertion that the machine shouldn't sleep while the returned handle is alive, for a
    /// long render or transfer. Optional, which is what tests want.
    /// </summary>
    public Func<string, IDisposable>? KeepAwake { get; set; }

    /// <summary>
    /// True while there's nothing safe to send.
    /// </summary>
    public Func<bool>? WritesBlocked { get; set; }

    // MARK: - Convenience

    public Guid? ProjectId => Link.ProjectId;
    public bool IsShared => Link.ProjectId is not null;

    /// <summary>Who is in the project's team, for ownership on the project list.</summary>
    public Team? Team => cloud.Teams.FirstOrDefault(t => t.Id == Link.TeamId);

    public CloudProject? CloudProject =>
        cloud.Projects.FirstOrDefault(p => p.Id == Link.ProjectId);

    public IEnumerable<Comment> OpenComments =>
        Comments.Where(c => c.ParentId is null && !c.IsResolved);

    /// <summary>
    /// Whether comments can be added at all — on a shared project or via a live review link. Everyone
    /// signed in may comment; what they're allowed to change is decided by the row policies.
    /// </summary>
    public bool CanComment {
        get {
            if (!cloud.IsSignedIn) return false;
            return IsShared || Shares.Any(s => s.IsLive);
        }
    }

    // MARK: - Setup

    public ProjectSync(string bundleFolder, Cloud cloud, MediaTransfer transfer, ShareService shares, SyncTiming? timing = null) {
        BundleFolder = bundleFolder;
        this.cloud = cloud;
        this.transfer = transfer;
        this.shares = shares;
        this.timing = timing ?? new SyncTiming();
        Link = CloudLink.Load(bundleFolder);

        try {
            @base = JsonNode.Parse(File.ReadAllText(Path.Combine(bundleFolder, "cloud-base.json")));
        } catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) {
            // A missing base isn't an error. The next load or pull records one.
        }

        if (IsShared) {
            // A shared bundle starts out as Syncing until ConnectAsync or CatchUpAsync settles the
            // real state.
            State = new SyncState.Syncing();
        }
    }

    public void Attach(ISyncHost host) {
        this.host = host;
    }

    void Raise() {
        Changed?.Invoke();
    }

    void SetState(SyncState state) {
        lock (gate) {
            State = state;
        }

        Raise();
    }

    // MARK: - Startup

    public void Start() {
        lock (gate) {
            if (started) return;
            started = true;
            stopped = false;
        }

        // Observe everything, being part of an organisation or not. A project can still be live, and a
        // syncing editor should notice that even if it isn't in a workspace at the moment.
        cloud.TeamEvents += HandleEvent;
        cloud.Changed += OnCloudChanged;
        cloud.Realtime.Presence += OnPresence;
        cloud.Realtime.ConnectionChanged += OnConnection;
        OnCloudChanged();
    }

    void OnCloudChanged() {
        bool switched;
        lock (gate) {
            string? key = cloud.UserId is { } user
                ? user + "|" + string.Join(",", cloud.Teams.Select(t => t.Id))
                : null;
            // The key combines the user with their team list, so joining or leaving a team also
            // counts as a switch and reconnects.
            switched = key != connectedAs;
            connectedAs = key;
        }

        if (!switched) return;

        // Signing out drops presence. A user with no teams stays as they are until a team appears.
        if (cloud.UserId is null) {
            Disconnect();
        } else if (cloud.Teams.Count > 0) {
            _ = Task.Run(ConnectAsync);
        }
    }

    public void Stop() {
        lock (gate) {
            // The stopped flag is set even when Start never ran, so a retry already queued sees it
            // and does nothing.
            stopped = true;
            if (!started) return;
            started = false;
            connectedAs = null;
        }

        cloud.TeamEvents -= HandleEvent;
        cloud.Changed -= OnCloudChanged;
        cloud.Realtime.Presence -= OnPresence;
        cloud.Realtime.ConnectionChanged -= OnConnection;
        pushDelay?.Cancel();
        retry?.Cancel();
        Disconnect();
    }

    public void Dispose() {
        Stop();
    }

    /// <summary>
    /// Sends local changes now, instead of waiting for the next edit's debounce. Closing a project
    /// calls this — if idle comments or markers were still pending when the document went away, they'd
    /// be sent at a bundle that no longer exists, quietly lost.
    /// </summary>
    public async Task FlushAsync() {
        if (!IsShared) return;
        // A push already in flight is waited out first, so edits it didn't read are sent as well.
        while (pushing) {
            await Task.Delay(timing.PushDelay).ConfigureAwait(false);
        }

        // A push still waiting on its debounce is sent right away.
        if (pushDelay is not null || await HasLocalChangesAsync().ConfigureAwait(false)) {
            await PushAsync().ConfigureAwait(false);
        }
    }

    async Task ConnectAsync() {
        if (!cloud.IsSignedIn) return;

        try {
            if (IsShared) {
                if (!cloud.Teams.Any(t => t.Id == Link.TeamId)) {
                    SetState(new SyncState.Failed("You're not in this project's team"));
                    return;
                }

                JoinPresence();
                await CatchUpAsync().ConfigureAwait(false);
            }

            await RefreshSharesAsync().ConfigureAwait(false);
            await RefreshCommentsAsync().ConfigureAwait(false);
        } catch (Exception error) when (error is not OperationCanceledException) {
            SetState(new SyncState.Failed(CloudMessages.Describe(error)));
        }
    }

    void OnConnection(bool connected) {
        // Catch up on anything missed while offline.
        if (connected && IsShared && cloud.IsSignedIn) {
            _ = Task.Run(async () => {
                // Failures are already reported through the state inside CatchUpAsync. This only
                // keeps the background task from throwing unobserved.
                try { await CatchUpAsync().ConfigureAwait(false); } catch (Exception) { }
            });
        }
    }

    // MARK: - Receiving

    /// <summary>
    /// Reacts to a team broadcast, checking it against this project before acting on it.
    /// </summary>
    public void HandleEvent(TeamEvent e) {
        switch (e) {
            case TeamEvent.Project project when project.Id == Link.ProjectId:
                if (project.Deleted) {
                    SetState(new SyncState.Failed("This project was removed from the team"));
                } else if (project.Version > Link.Version) {
                    _ = Task.Run(() => PullAsync(project.Version));
                }

                break;
            // The && binds tighter than the ||, so a comment matches either by this project's id
            // or by one of the link's share ids.
            case TeamEvent.CommentChanged c when c.ProjectId is { } commentProject && commentProject == Link.ProjectId
                    || c.ShareId is { } s && Link.Shares.Contains(s):
                _ = Task.Run(RefreshCommentsAsync);
                break;
            case TeamEvent.Share s when s.ProjectId is { } shareProject && shareProject == Link.ProjectId:
                _ = Task.Run(RefreshSharesAsync);
                break;
        }
    }

    async Task CatchUpAsync() {
        if (Link.ProjectId is not { } projectId) return;

        try {
            // `head_version` rather than the row's full document.
            HeadRow head = await cloud.Client.GetOneAsync<HeadRow>(
                new Q("projects").Select("head_version").Eq("id", projectId)
            ).ConfigureAwait(false);

            // Only the head version number is read here. The full document is fetched by
            // PullAsync, and only when it is newer.
            if (head.Head > Link.Version) {
                await PullAsync(head.Head).ConfigureAwait(false);
            } else if (!cloud.CanEdit(Link.TeamId)) {
                // The project hasn't moved, but the team may have been downgraded since this machine last
                // looked, so what's shown has to follow the server rather than the link.
                SetState(new SyncState.ViewOnly());
            } else if (await HasLocalChangesAsync().ConfigureAwait(false)) {
                // Something was saved while offline.
                await PushAsync().ConfigureAwait(false);
            } else {
                SetState(new SyncState.Synced());
            }
        } catch (Exception error) when (error is not OperationCanceledException) {
            SetState(new SyncState.Failed(CloudMessages.Describe(error)));
            // A failed catch-up retries through the shared backoff. Only one retry exists at a
            // time, so it replaces any pending push retry.
            RetryLater(() => _ = Task.Run(CatchUpAsync));
        }
    }

    // MARK: - Local changes

    /// <summary>
    /// The document as this machine currently sees it, re-encoded the way the bundle writes it, so
    /// that a file just read from disk and the host's live copy are the same text. Without that the
    /// comparison in <see cref="HasLocalChangesAsync"/> would see differences that aren't there.
    /// </summary>
    async Task<JsonNode?> CurrentJsonAsync() {
        try {
            string raw;
            if (host is not null) {
                raw = await host.DocumentJsonAsync().ConfigureAwait(false);
            } else {
                raw = await File.ReadAllTextAsync(Path.Combine(BundleFolder, "project.json")).ConfigureAwait(false);
            }

            // Decoding into the model and encoding back normalises formatting and defaults. A host
            // copy and a disk copy of the same document then compare equal.
            return JsonNode.Parse(ProjectBundle.EncodeDocument(ProjectBundle.DecodeDocument(raw)));
        } catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// Whether the local document has changed since the version it's based on. Everything the
    /// document holds — comments, markers, rate corrections, suppression — is in the document, so
    /// it's all covered here.
    /// </summary>
    public async Task<bool> HasLocalChangesAsync() {
        JsonNode? local = await CurrentJsonAsync().ConfigureAwait(false);
        if (local is null) return false;

        // A shared project with no recorded base has never been reconciled with the server. Say so.
        return @base is null || !DocMerge.Equal(local, @base);
    }

    /// <summary>
    /// Called shortly after each edit, and again when the user leaves a shared project. No local
    /// change-tracking is needed: a document equal to the agreed base is skipped in
    /// <see cref="PushAsync"/>.
    /// </summary>
    public void LocalChanged() {
        if (!IsShared) return;

        CancellationTokenSource source;
        lock (gate) {
            pushDelay?.Cancel();
            pushDelay = source = new CancellationTokenSource();
        }

        _ = Task.Run(async () => {
            try {
                // Each edit cancels the previous wait, so a burst of edits ends in one push,
                // PushDelay after the last edit.
                await Task.Delay(timing.PushDelay, source.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                return;
            }

            await PushAsync().ConfigureAwait(false);
        });
    }

    /// <summary>
    /// The server keeps the version immutably, so the client sends the three-way merge of its local
    /// document onto the remote head.
    /// </summary>
    public async Task PushAsync() {
        if (Link.ProjectId is not { } projectId || !cloud.IsSignedIn) return;

        lock (gate) {
            if (pushing) {
                // The caller that finds a push in flight only marks it. The finally block of the
                // running push re-arms the debounce once, however many calls were folded into this
                // flag.
                pushAgain = true;
                return;
            }
        }

        if (!cloud.CanEdit(Link.TeamId)) {
            SetState(new SyncState.ViewOnly());
            return;
        }

        if (WritesBlocked?.Invoke() == true) {
            return;
        }

        if (!await HasLocalChangesAsync().ConfigureAwait(false)) {
            if (State is not SyncState.Synced) {
                SetState(new SyncState.Synced());
            }

            return;
        }

        // This second check under the gate is the one that actually claims the push. The first
        // check only skips the slow document read when a push is clearly already running, and
        // another caller may have claimed it in between.
        lock (gate) {
            if (pushing) {
                pushAgain = true;
                return;
            }

            pushing = true;
            // Clearing the debounce handle here means FlushAsync no longer treats a push that has
            // already started as still pending.
            pushDelay = null;
        }

        using IDisposable? awake = KeepAwake?.Invoke("Syncing a project");

        try {
            SetState(new SyncState.Syncing());

            var manifest = await UploadBundleAsync().ConfigureAwait(false);

            int maximumAttempts = 5;
            int attempt = 0;
            while (true) {
                // Re-read the document on each attempt, so edits made while a body was serialised or the
                // transfer was in flight are merged instead of lost.
                JsonNode? local = await CurrentJsonAsync().ConfigureAwait(false);
                if (local is null) {
                    SetState(new SyncState.Failed("Couldn't read the project to save it."));
                    return;
                }

                CommitResult result = await cloud.Client.RpcAsync<CommitResult>(
                    "commit_version",
                    new {
                        p_project_id = projectId,
                        p_base_version = Link.Version,
                        p_doc = local,
                        p_manifest = manifest,
                        p_editor_output_duration = host?.OutputDuration,
                    }
                ).ConfigureAwait(false);

                if (result is { Status: "ok", Version: { } saved }) {
                    Remember(local, saved);
                    SetState(new SyncState.Synced());
                    retryDelay = 0;
                    break;
                }

                if (result is not { Doc: { } theirDoc, Version: { } theirVersion }) {
                    throw new CloudException("Unexpected reply from the server");
                }

                // `manifest` arrives with the doc, so the files that came with that version are here
                // already and nothing has to be requested separately.
                var remoteManifest = result.Manifest ?? new Dictionary<string, ManifestEntry>();

                // Fetch the files their version needs before applying it.
                await DownloadAsync(remoteManifest).ConfigureAwait(false);

                var remote = JsonNode.Parse(theirDoc.GetRawText())!;
                JsonNode? newest = await CurrentJsonAsync().ConfigureAwait(false);
                // The merge runs against the base from before the conflict. Its result is never
                // recorded as the base: Remember is given the remote document, so anything the
                // merge kept from this machine still reads as a local change.
                var merged = DocMerge.Merge(@base, newest ?? local, remote) ?? local;

                // Recording theirs as the base once the merge is applied is what makes the check below
                // compare the merged document with the remote head. If the merge kept nothing of
                // ours, the push ends here.
                await ApplyAsync(merged).ConfigureAwait(false);
                Remember(remote, theirVersion);

                // Local entries overwrite remote ones on the same path, so the next commit carries
                // our file for any path both sides list.
                foreach (var (path, entry) in manifest) {
                    remoteManifest[path] = entry;
                }

                manifest = remoteManifest;

                // If the merge left local changes on top of theirs, go round again rather than waiting
                // for the next edit to come along.
                if (!await HasLocalChangesAsync().ConfigureAwait(false)) {
                    SetState(new SyncState.Synced());
                    return;
                }

                // The limit is 5 commits in total. Past that, the push gives up and leaves a
                // Failed state, and the debounce is re-armed rather than looping on the server.
                if (++attempt >= maximumAttempts) {
                    SetState(new SyncState.Failed("Couldn't save — the project is changing very fast. Retrying soon."));
                    LocalChanged();
                    return;
                }
            }
        } catch (OperationCanceledException) {
            return;
        } catch (Exception error) {
            SetState(new SyncState.Failed(CloudMessages.Describe(error)));
            RetryLater(() => LocalChanged());
        } finally {
            // Run whatever arrived while the save was in flight — another local change, or a pull that
            // landed during it.
            bool again;
            int? pull;
            lock (gate) {
                pushing = false;
                again = pushAgain;
                pushAgain = false;
                pull = pendingPull;
                pendingPull = null;
            }

            // A pending pull wins over a pending local change. PullAsync merges local edits itself
            // and re-arms the push when any remain, so running both would do the same work twice.
            if (pull is { } version && version > Link.Version) {
                _ = Task.Run(() => PullAsync(version));
            } else if (again) {
                LocalChanged();
            }
        }
    }

    void RetryLater(Action body) {
        TimeSpan delay;
        CancellationTokenSource source;
        lock (gate) {
            // The delay doubles on each failure, clamped between the two timing bounds. For
            // example, with bounds of 2 s and 60 s, successive delays are 2, 4, 8, 16, 32, 60, 60
            // s. A success elsewhere resets it to 0, so the next failure starts at the minimum
            // again.
            retryDelay = Math.Min(timing.MaxRetry.TotalSeconds, Math.Max(timing.MinRetry.TotalSeconds, retryDelay * 2));
            delay = TimeSpan.FromSeconds(retryDelay);
            // Only one retry is ever scheduled. A newer failure cancels the older timer rather
            // than stacking retries.
            retry?.Cancel();
            retry = source = new CancellationTokenSource();
        }

        _ = Task.Run(async () => {
            try {
                await Task.Delay(delay, source.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                return;
            }

            // The retry is skipped when something else has already recovered the state, or when
            // syncing was stopped while it waited.
            if (State is SyncState.Failed && !stopped) {
                body();
            }
        });
    }

    // MARK: - Pulling

    async Task PullAsync(int version, bool overwrite = false) {
        if (Link.ProjectId is not { } projectId) return;
        if (version <= Link.Version) return;

        lock (gate) {
            // Wait until the in-flight save's three-way merge is written, then pull.
            if (pushing) {
                // Only the highest version noted during the push is kept. Pulling that one also
                // brings in every version below it.
                pendingPull = Math.Max(pendingPull ?? 0, version);
                return;
            }
        }

        try {
            var row = await cloud.Client.GetOneAsync<VersionData>(
                new Q("project_versions").Select("version, doc, manifest").Eq("project_id", projectId).Eq("version", version)
            ).ConfigureAwait(false);

            await DownloadAsync(row.Manifest).ConfigureAwait(false);

            var remote = JsonNode.Parse(row.Doc.GetRawText())!;
            // Another pull or push may have moved the link past this version while the files were
            // downloading. Applying it now would step the document backwards.
            if (row.Version <= Link.Version) return; // caught up while downloading

            JsonNode? local = await CurrentJsonAsync().ConfigureAwait(false);
            bool changed = await HasLocalChangesAsync().ConfigureAwait(false);

            // Take theirs as-is when there's nothing local, or when overwriting was asked for.
            JsonNode merged = overwrite || !changed
                ? remote
                : DocMerge.Merge(@base, local, remote) ?? remote;

            await ApplyAsync(merged).ConfigureAwait(false);
            Remember(remote, row.Version);

            // If the merge kept local edits on top of theirs, they still have to be pushed. With
            // none left, the state follows the team's current edit rights.
            if (await HasLocalChangesAsync().ConfigureAwait(false)) {
                LocalChanged();
            } else {
                SetState(cloud.CanEdit(Link.TeamId) ? new SyncState.Synced() : new SyncState.ViewOnly());
            }

            retryDelay = 0;
        } catch (Exception error) when (error is not OperationCanceledException) {
            SetState(new SyncState.Failed(CloudMessages.Describe(error)));
            RetryLater(() => _ = Task.Run(() => PullAsync(version, overwrite)));
        }
    }

    // MARK: - Applying

    async Task ApplyAsync(JsonNode json) {
        string text;
        try {
            text = ProjectBundle.EncodeDocument(ProjectBundle.DecodeDocument(json.ToJsonString()));
        } catch (Exception error) when (error is JsonException or InvalidOperationException) {
            // A document that won't settle into the model is not applied, and the caller keeps
            // its old base.
            throw;
        }

        if (host is not null) {
            // Only hand the host a document that differs from what it already has.
            JsonNode? now = await CurrentJsonAsync().ConfigureAwait(false);
            // When the current document can't be read, the merged text is applied anyway rather
            // than skipped.
            if (now is null || !DocMerge.Equal(now, JsonNode.Parse(text)!)) {
                await host.ApplyRemoteAsync(text).ConfigureAwait(false);
            }
        } else {
            // Without a host, the document is written to disk through a temporary file, so a crash
            // leaves either the old document or the new one.
            WriteAtomic(Path.Combine(BundleFolder, "project.json"), text);
        }
    }

    void Remember(JsonNode json, int version) {
        lock (gate) {
            @base = json.DeepClone();
            // Mutating the base and the version together under the gate keeps them describing the
            // same version. A reader never sees a new version number paired with the old base.
            Link.Version = version;
        }

        WriteAtomic(Path.Combine(BundleFolder, "cloud-base.json"), ToSortedJson(json));
        SaveLink();
    }

    // A stable serialisation, so the on-disk base is easy to compare and diff.
    static string ToSortedJson(JsonNode node) {
        return Sorted(node).ToJsonString();
    }

    static JsonNode Sorted(JsonNode node) {
        switch (node) {
            case JsonObject obj:
                // Keys are sorted ordinally at every depth, while arrays keep their order because
                // order is part of their value.
                return new JsonObject(obj
                    .OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => KeyValuePair.Create<string, JsonNode?>(p.Key, p.Value is null ? null : Sorted(p.Value))));
            case JsonArray arr:
                return new JsonArray(arr.Select(x => x is null ? null : Sorted(x)).ToArray());
            default:
                return node.DeepClone();
        }
    }

    void SaveLink() {
        lock (gate) {
            Link.Save(BundleFolder);
        }

        Raise();
    }

    internal static void WriteAtomic(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits next to the target, so the move stays on one volume and replaces
        // the target in a single step.
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }

    // MARK: - Publishing a local project

    /// <summary>Uploads a local project into a team as version 1.</summary>
    public async Task ShareAsync(Team team) {
        if (IsShared) return;
        if (!cloud.CanEdit(team.Id)) {
            throw new CloudException("You can't add projects to " + team.DisplayName + ".");
        }

        SetState(new SyncState.Preparing("Preparing…"));

        using IDisposable? awake = KeepAwake?.Invoke("Sharing a project");

        lock (gate) {
            Link.TeamId = team.Id;
        }

        try {
            var manifest = await UploadBundleAsync().ConfigureAwait(false);
            JsonNode doc = await CurrentJsonAsync().ConfigureAwait(false)
                ?? throw new CloudException("Couldn't read the project");

            var created = await cloud.Client.RpcAsync<CloudProject>(
                "create_project",
                new {
                    p_team_id = team.Id,
                    p_doc = doc,
                    p_manifest = manifest,
                    p_output_duration = host?.OutputDuration ?? 0,
                }
            ).ConfigureAwait(false);

            lock (gate) {
                Link.ProjectId = created.Id;
            }

            // The document sent at creation becomes the agreed base at the version the server
            // assigned.
            Remember(doc, created.HeadVersion);
            SetState(new SyncState.Synced());
            await UploadThumbnailAsync().ConfigureAwait(false);

            await cloud.LoadProjectsAsync().ConfigureAwait(false);
            JoinPresence();
            await RefreshSharesAsync().ConfigureAwait(false);
            await RefreshCommentsAsync().ConfigureAwait(false);
        } catch (Exception error) {
            // If the project row was never created, the team set above is undone and saved, so the
            // bundle goes back to being local. Once a project id exists, the link is kept and the
            // failure is shown instead.
            if (Link.ProjectId is null) {
                lock (gate) {
                    Link.TeamId = null;
                }

                SaveLink();
            }

            SetState(IsShared ? new SyncState.Failed(CloudMessages.Describe(error)) : new SyncState.Local());
            throw;
        }
    }

    /// <summary>
    /// Stops syncing, leaving a clean local bundle. The versions stay on the project for anyone
    /// still on it.
    /// </summary>
    public void StopSyncing() {
        Disconnect();

        lock (gate) {
            Link.ProjectId = null;
            Link.TeamId = null;
            // Version 0 means no version has been seen, so any head that is later linked counts as
            // newer.
            Link.Version = 0;
            @base = null;
        }

        try {
            File.Delete(Path.Combine(BundleFolder, "cloud-base.json"));
        } catch (IOException) { }

        SaveLink();
        SetState(new SyncState.Local());
    }

    public async Task SetStatusAsync(ProjectStatus status) {
        if (Link.ProjectId is not { } projectId) return;

        try {
            await cloud.SetStatusAsync(status, projectId).ConfigureAwait(false);
        } catch (Exception error) when (error is not OperationCanceledException) {
            SetState(new SyncState.Failed(CloudMessages.Describe(error)));
        }
    }

    // MARK: - History

    public async Task<List<VersionInfo>> VersionsAsync() {
        if (Link.ProjectId is not { } projectId) return [];

        return await cloud.Client.GetAsync<VersionInfo>(
            new Q("project_versions").Select("version, author_id, created_at")
                .Eq("project_id", projectId).Order("version", false).Limit(100)
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Restages the chosen version and pulls it back in — any edits made since then come *after* it.
    /// </summary>
    public async Task RestoreAsync(int version) {
        if (Link.ProjectId is not { } projectId) return;

        // Local edits are committed first, so the restore lands on top of them in the history
        // instead of discarding them unrecorded.
        if (await HasLocalChangesAsync().ConfigureAwait(false)) {
            await PushAsync().ConfigureAwait(false);
        }

        var result = await cloud.Client.RpcAsync<RestoreResult>(
            "restore_version", new { p_project_id = projectId, p_version = version }
        ).ConfigureAwait(false);

        if (result.Version is { } saved) {
            // The restored version is pulled with overwrite, so it replaces the local document
            // instead of being merged with it.
            await PullAsync(saved, overwrite: true).ConfigureAwait(false);
        }
    }

    // MARK: - Bundles

    // MARK: Files

    IEnumerable<string> BundleFiles() {
        string root = Path.GetFullPath(BundleFolder);
        if (!Directory.Exists(root)) yield break;

        var found = new List<string>();

        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // Any segment starting with a dot hides the whole path, including the .downloading
            // folder and files under dotted folders.
            bool hidden = relative.Split('/').Any(p => p.StartsWith('.'));
            // Excluded names only match at the bundle root, because the whole relative path is
            // compared.
            if (hidden || Excluded.Contains(relative) || IsDerived(relative)) continue;
            found.Add(relative);
        }

        // Ordinal sorting gives the same file order on every machine and culture.
        found.Sort(StringComparer.Ordinal);
        foreach (string relative in found) yield return relative;
    }

    async Task<Dictionary<string, ManifestEntry>> UploadBundleAsync() {
        if (Link.TeamId is not { } teamId) throw new CloudException("No team");

        var files = BundleFiles().ToList();
        var cache = Link.Hashes; // hashing big footage is slow, so cache by size + mtime
        string root = BundleFolder;

        // Off the calling thread.
        var hashes = await Task.Run(() => {
            var result = new Dictionary<string, CloudLink.FileHash>();
            foreach (string path in files) {
                var info = new FileInfo(Path.Combine(root, path));
                // Times are kept as seconds with millisecond precision. They must be computed the
                // same way as in DownloadAsync, or no cache entry would ever match.
                double modified = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0;
                // A file whose size and modification time both match the cache reuses its stored
                // hash. Any other file is hashed again.
                if (cache.TryGetValue(path, out var hit) && hit.Size == info.Length && hit.Modified == modified) {
                    result[path] = hit;
                } else {
                    result[path] = new CloudLink.FileHash {
                        Size = info.Length,
                        Modified = modified,
                        Sha256 = MediaTransfer.Sha256Of(info.FullName),
                    };
                }
            }
            return result;
        }).ConfigureAwait(false);

        // Save as we go, so a large project that fails half way doesn't have to hash everything again.
        lock (gate) {
            Link.Hashes = hashes;
        }

        SaveLink();

        var manifest = hashes.ToDictionary(p => p.Key, p => new ManifestEntry { Sha256 = p.Value.Sha256, Size = p.Value.Size });

        // 1. Which of the unique hashes the team already has, in small batches.
        var have = new HashSet<string>();
        // Hashes are deduplicated and queried 60 at a time, keeping each IN filter short. For
        // example, 130 distinct hashes become three requests: 60, 60 and 10.
        foreach (string[] chunk in manifest.Values.Select(e => e.Sha256).Distinct().Chunk(60)) {
            var rows = await cloud.Client.GetAsync<ShaRow>(
                new Q("media_objects").Select("sha256").Eq("team_id", teamId).In("sha256", chunk.Cast<object>())
            ).ConfigureAwait(false);
            foreach (var row in rows) have.Add(row.Sha256);
        }

        // 2. Upload the missing ones.
        var missing = new List<(string Path, ManifestEntry Entry)>();
        foreach (var (path, entry) in manifest.OrderBy(p => p.Key, StringComparer.Ordinal)) {
            // Content shared by several paths is uploaded once. It is taken from the first path in
            // ordinal order, so the choice is stable between runs.
            if (!have.Contains(entry.Sha256) && !missing.Any(m => m.Entry.Sha256 == entry.Sha256)) {
                missing.Add((path, entry));
            }
        }

        if (missing.Count == 0) return manifest;

        // The total is floored at 1 so the progress fraction never divides by zero.
        long total = Math.Max(1, missing.Sum(m => m.Entry.Size));
        long done = 0;
        SetState(new SyncState.Uploading(0));

        foreach (var item in missing) {
            long before = done;
            await transfer.UploadAsync(
                Path.Combine(root, item.Path),
                "media",
                teamId.ToString().ToLowerInvariant() + "/" + item.Entry.Sha256,
                "application/octet-stream",
                sent => SetState(new SyncState.Uploading((double)(before + sent) / total))
            ).ConfigureAwait(false);
            done += item.Entry.Size;

            // Record it once it's in, so an interrupted upload still counts next time.
            await cloud.Client.InsertIgnoringDuplicatesAsync(
                "media_objects",
                new { team_id = teamId, sha256 = item.Entry.Sha256, size = item.Entry.Size, uploaded_by = cloud.UserId },
                "team_id,sha256"
            ).ConfigureAwait(false);
        }

        SetState(new SyncState.Syncing());
        return manifest;
    }

    /// <summary>
    /// A manifest path is the remote's to send, so it's checked the same way the export is. A
    /// compromised server could otherwise try to write over the user's other files.
    /// </summary>
    public static string? SafePath(string path) {
        // A path is refused if it is rooted, carries a drive or stream colon, or uses backslashes,
        // because Path.Combine would let any of these escape the bundle folder.
        if (path.Length == 0 || path.StartsWith('/') || path.StartsWith('\\')
            || path.Contains(':') || path.Contains('\\')) {
            return null;
        }

        // An empty segment (as in "a//b" or a trailing slash), "." and ".." are all refused, so
        // every accepted path stays below the bundle root.
        if (path.Split('/').Any(p => p.Length == 0 || p == ".." || p == ".")) {
            return null;
        }

        return path;
    }

    public async Task DownloadAsync(Dictionary<string, ManifestEntry> manifest, Action<double>? progress = null, CancellationToken cancel = default) {
        if (Link.TeamId is not { } teamId) return;

        var missing = new List<(string Path, ManifestEntry Entry)>();
        foreach (var (path, entry) in manifest) {
            // Paths from the server go through the same filters as local ones: unsafe, internal
            // and derived paths are never written into the bundle.
            if (SafePath(path) is null || Excluded.Contains(path) || IsDerived(path)) continue;

            string file = Path.Combine(BundleFolder, path);
            if (!File.Exists(file)) {
                missing.Add((path, entry));
                continue;
            }

            // An exact SHA match is already the requested bytes. Otherwise a file hashed before, or one
            // of a different size, is fetched again.
            if (Link.Hashes.TryGetValue(path, out var hit) && hit.Sha256 == entry.Sha256) {
                continue;
            }

            // A file with no recorded hash is kept only when its size matches the entry. It is not
            // hashed here, to avoid reading large footage.
            if (Link.Hashes.ContainsKey(path) || new FileInfo(file).Length != entry.Size) {
                missing.Add((path, entry));
            }
        }

        if (missing.Count == 0) {
            return;
        }

        // The sum is floored at 1 so the progress fraction never divides by zero. Zero-length
        // files otherwise add nothing.
        long total = Math.Max(1, missing.Sum(m => m.Entry.Size));
        long done = 0;
        if (progress is null) {
            SetState(new SyncState.Preparing("Downloading changes…"));
        }

        foreach (var item in missing) {
            string path = item.Path;
            var entry = item.Entry;
            string file = Path.Combine(BundleFolder, path);
            long before = done;

            await transfer.DownloadAsync(
                "media",
                teamId.ToString().ToLowerInvariant() + "/" + entry.Sha256,
                file,
                fraction => progress?.Invoke((before + fraction * entry.Size) / total),
                cancel
            ).ConfigureAwait(false);

            done += entry.Size;
            // The file's own modification time is recorded, so the next upload's size and mtime
            // check finds a cache hit and does not rehash it.
            double modified = new DateTimeOffset(new FileInfo(file).LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0;
            lock (gate) {
                Link.Hashes[path] = new CloudLink.FileHash { Size = entry.Size, Modified = modified, Sha256 = entry.Sha256 };
            }
        }

        SaveLink();
    }

    // MARK: Thumbnail

    async Task UploadThumbnailAsync() {
        if (Link.TeamId is not { } teamId || Link.ProjectId is not { } projectId) return;

        string thumbnail = Path.Combine(BundleFolder, "thumbnail.jpg");
        if (!File.Exists(thumbnail)) return;

        string path = teamId.ToString().ToLowerInvariant() + "/thumbs/" + projectId.ToString().ToLowerInvariant() + ".jpg";

        try {
            await transfer.UploadAsync(
                await File.ReadAllBytesAsync(thumbnail).ConfigureAwait(false),
                "media",
                path,
                "image/jpeg"
            ).ConfigureAwait(false);

            await cloud.Client.PatchAsync(
                new Q("projects").Eq("id", projectId), new { thumbnail_path = path }
            ).ConfigureAwait(false);
        } catch (Exception error) when (error is not OperationCanceledException) {
            // A missing thumbnail is cosmetic.
        }
    }

    // MARK: - Presence

    Timer? presenceTimer;
    string? presenceTopic;
    string? presenceKey;
    double? trackedTime;
    string? connectedAs;

    sealed record PresenceState(string Name, string Color, double? Time);

    void JoinPresence() {
        if (presenceTopic is not null) return;
        if (Link.ProjectId is not { } projectId || cloud.Profile is not { } profile) return;

        presenceKey = profile.Id.ToString().ToLowerInvariant();
        presenceTopic = "project:" + projectId.ToString().ToLowerInvariant();
        cloud.Realtime.Join(presenceTopic, presenceKey);
        Track();

        presenceTimer = new Timer(_ => {
            try {
                if (host?.PlayheadTime is { } time
                    && Math.Abs(time - (trackedTime ?? -1)) > 0.25) {
                    // Exceptions from the host are swallowed, because an exception on a timer
                    // thread would end the process.
                    Track();
                }
            } catch (Exception) { }
        }, null, timing.PresenceEvery, timing.PresenceEvery);
    }

    void Track() {
        if (presenceTopic is null || cloud.Profile is not { } profile) return;

        trackedTime = host?.PlayheadTime;
        var payload = new JsonObject { ["name"] = profile.Name, ["color"] = profile.Color };
        if (trackedTime is { } time) payload["time"] = time;

        cloud.Realtime.TrackAsync(presenceTopic, payload);
    }

    void OnPresence(string topic, IReadOnlyDictionary<string, JsonElement> joins, IReadOnlyCollection<string> leaves, bool full) {
        if (topic != presenceTopic) return;

        lock (gate) {
            // A full snapshot replaces the list. A diff only adds and removes entries.
            if (full) presence.Clear();

            foreach (var (key, state) in joins) {
                // This client's own entry is never listed among the collaborators.
                if (key == presenceKey) continue;
                if (!Guid.TryParse(key, out Guid userId)) continue;

                string name = state.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                string color = state.TryGetProperty("color", out var c) ? c.GetString() ?? "#2985FF" : "#2985FF";
                double? time = state.TryGetProperty("time", out var t) && t.ValueKind == JsonValueKind.Number
                    ? t.GetDouble() : null;

                presence[key] = new Collaborator(userId, name, color, time);
                // Keyed by session rather than user, so reopening the project in a second window shows
                // both rather than one erasing the other.
            }

            foreach (string key in leaves) {
                // A key that leaves and joins in the same message is kept. Here the join is
                // treated as the newer state.
                if (!joins.ContainsKey(key)) presence.Remove(key);
            }

            Collaborators = presence.Values.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        Raise();
    }

    void Disconnect() {
        presenceTimer?.Dispose();
        presenceTimer = null;

        if (presenceTopic is not null) cloud.Realtime.Leave(presenceTopic);
        presenceTopic = null;

        lock (gate) {
            presence.Clear();
            Collaborators = [];
        }

        Raise();
    }

    // MARK: - Comments

    string ProjectFilter => "project_id.eq." + Link.ProjectId!.Value.ToString().ToLowerInvariant();

    public async Task RefreshCommentsAsync() {
        var filters = new List<string>();
        if (Link.ProjectId is not null) filters.Add(ProjectFilter);
        if (Link.Shares.Count > 0) {
            filters.Add("share_id.in.(" + string.Join(",", Link.Shares.Select(s => s.ToString().ToLowerInvariant())) + ")");
        }

        if (filters.Count == 0 || !cloud.IsSignedIn) {
            lock (gate) {
                Comments = [];
            }

            Raise();
            return;
        }

        try {
            var fetched = await cloud.Client.GetAsync<Comment>(
                new Q("comments").Select("*").Or(filters).Order("created_at", true)
            ).ConfigureAwait(false);

            lock (gate) {
                Comments = fetched;
            }

            Raise();
        } catch (Exception error) when (error is not OperationCanceledException) {
            // Keeps whatever was shown last.
        }
    }

    public async Task AddCommentAsync(string body, double? time, Guid? replyingTo = null) {
        string text = body.Trim();
        if (text.Length == 0) return;

        if (Link.ProjectId is not null && Link.TeamId is not null) {
            await cloud.Client.InsertAsync("comments", new {
                team_id = Link.TeamId!.Value,
                project_id = Link.ProjectId!.Value,
                time_sec = time,
                body = text,
                parent_id = replyingTo,
            }).ConfigureAwait(false);
        } else if (Shares.FirstOrDefault(s => s.IsLive) is { } share) {
            await cloud.Client.RpcAsync("add_share_comment", new {
                p_token = share.Token,
                p_body = text,
                p_time = time,
                p_parent_id = replyingTo,
            }).ConfigureAwait(false);
        } else {
            throw new CloudException("Share the project or make a review link to comment.");
        }

        await RefreshCommentsAsync().ConfigureAwait(false);
    }

    public async Task SetResolvedAsync(Comment comment, bool resolved) {
        await ChangeRowsAsync(
            resolved
                ? "You can't resolve this comment. You may no longer be in this workspace."
                : "You can't reopen this comment. You may no longer be in this workspace.",
            () => cloud.Client.PatchCountingAsync(
                new Q("comments").Eq("id", comment.Id).Select("id"),
                new ResolvePatch {
                    ResolvedAt = resolved ? DateTimeOffset.UtcNow : null,
                    ResolvedBy = resolved ? cloud.UserId : null,
                })
        ).ConfigureAwait(false);

        await RefreshCommentsAsync().ConfigureAwait(false);
    }

    public async Task DeleteCommentAsync(Comment comment) {
        await ChangeRowsAsync(
            "Only the person who wrote this comment, or a workspace admin, can delete it.",
            () => cloud.Client.DeleteCountingAsync(
                new Q("comments").Eq("id", comment.Id).Select("id")
            )
        ).ConfigureAwait(false);

        await RefreshCommentsAsync().ConfigureAwait(false);
    }

    /// <summary>Raised with a message when the server silently applies nothing. For the UI to show.</summary>
    public event Action<string>? Blocked;

    async Task ChangeRowsAsync(string blocked, Func<Task<int>> work) {
        try {
            // Zero rows affected means the row policy filtered the change out without raising an
            // error.
            if (await work().ConfigureAwait(false) == 0) {
                Blocked?.Invoke(blocked);
            }
        } catch (Exception error) when (error is not OperationCanceledException) {
            // RLS rejects in a way PostgREST reports as an error, not as zero rows.
            Blocked?.Invoke(CloudMessages.Describe(error));
        }
    }

    // MARK: - Review links

    public async Task RefreshSharesAsync() {
        var filters = new List<string>();
        if (Link.ProjectId is not null) filters.Add(ProjectFilter);
        if (Link.Shares.Count > 0) {
            filters.Add("id.in.(" + string.Join(",", Link.Shares.Select(s => s.ToString().ToLowerInvariant())) + ")");
        }

        if (filters.Count == 0 || !cloud.IsSignedIn) {
            lock (gate) {
                Shares = [];
            }

            Raise();
            return;
        }

        try {
            var fetched = await cloud.Client.GetAsync<ShareLink>(
                new Q("share_links")
                    .Select("id,token,team_id,project_id,title,video_path,poster_path,duration,allow_comments,allow_download,view_count,created_at,revoked_at,expires_at,visibility,slug,indexable,created_by,video_size")
                    .Or(filters).Order("created_at", false)
            ).ConfigureAwait(false);

            lock (gate) {
                Shares = fetched;
            }

            Raise();
        } catch (Exception error) when (error is not OperationCanceledException) {
            // Keeps whatever was shown last.
        }
    }

    /// <summary>Renders a version and makes a public link to it. Works on a local project too.</summary>
    public async Task CreateLinkAsync(Guid team, LinkOptions options, CancellationToken cancel = default) {
        // No document open (e.g. sitting on the start page), nothing to render.
        if (host is null) return;

        lock (gate) {
            Review = new ReviewProgress.Rendering(0);
        }

        Raise();
        ReviewVideo? video = null;

        try {
            video = await host.RenderForReviewAsync(p => {
                lock (gate) {
                    Review = new ReviewProgress.Rendering(p);
                }

                Raise();
            }, cancel).ConfigureAwait(false);

            var share = await shares.CreateAsync(
                team,
                host.DocumentName,
                Link.TeamId == team ? Link.ProjectId : null,
                new ShareService.Video {
                    File = video.File,
                    Duration = video.Duration,
                    Width = video.Width,
                    Height = video.Height,
                    Poster = video.Poster,
                },
                options,
                (stage, p) => {
                    lock (gate) {
                        Review = stage switch {
                            ShareService.Stage.Making => new ReviewProgress.Rendering(1),
                            _ => new ReviewProgress.Uploading(p),
                        };
                    }

                    Raise();
                },
                cancel
            ).ConfigureAwait(false);

            lock (gate) {
                Link.Shares.Add(share.Id);
            }

            SaveLink();

            lock (gate) {
                Review = new ReviewProgress.Done(share.Url);
            }

            Raise();
            LinkCreated?.Invoke(share);
            await RefreshSharesAsync().ConfigureAwait(false);
            await cloud.LoadLinksAsync().ConfigureAwait(false);
        } catch (OperationCanceledException) {
            lock (gate) {
                Review = null;
            }

            Raise();
        } catch (Exception error) {
            lock (gate) {
                Review = new ReviewProgress.Failed(
                    error is StorageFullException ? error.Message : CloudMessages.Describe(error));
            }

            Raise();
        } finally {
            // The rendered file is a temporary copy and is removed on success, failure or
            // cancellation alike.
            if (video is not null) {
                try {
                    File.Delete(video.File);
                } catch (IOException) { }
            }
        }
    }

    public void DismissReview() {
        lock (gate) {
            Review = null;
        }

        Raise();
    }

    public async Task RevokeAsync(ShareLink share) {
        try {
            await cloud.RevokeLinkAsync(share).ConfigureAwait(false);
        } catch (Exception error) when (error is not OperationCanceledException) {
            Blocked?.Invoke(error is CloudException ? error.Message : CloudMessages.Describe(error));
        }

        await RefreshSharesAsync().ConfigureAwait(false);
    }

    public async Task SetCommentsAllowedAsync(bool allowed, ShareLink share) {
        try {
            await cloud.Client.PatchAsync(
                new Q("share_links").Eq("id", share.Id),
                new { allow_comments = allowed }
            ).ConfigureAwait(false);
        } catch (Exception error) when (error is not OperationCanceledException) {
            // The UI keeps the previous value until this lands.
        }

        await RefreshSharesAsync().ConfigureAwait(false);
    }

    // MARK: - Wire types

    sealed class HeadRow {
        [JsonPropertyName("head_version")]
        public int Head { get; set; }
    }

    sealed class CommitResult {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("version")]
        public int? Version { get; set; }

        [JsonPropertyName("doc")]
        public JsonElement? Doc { get; set; }

        [JsonPropertyName("manifest")]
        public Dictionary<string, ManifestEntry>? Manifest { get; set; }
    }

    sealed class RestoreResult {
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";

        [JsonPropertyName("version")]
        public int? Version { get; set; }
    }

    sealed class ShaRow {
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }

    sealed class ResolvePatch {
        [JsonPropertyName("resolved_at")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public DateTimeOffset? ResolvedAt { get; set; }

        [JsonPropertyName("resolved_by")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public Guid? ResolvedBy { get; set; }
    }
}
