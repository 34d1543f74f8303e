namespace Alletra.Core;

using System.Text.Json;

/// <summary>Your signed-in workspace, as the app uses it.</summary>
/// <remarks>
/// Everything that comes back from the site is held here, and Changed is raised on the thread
/// it belongs on; the screens re-read it.
///
/// One rule: never cache an empty answer. A failed load leaves the last one standing, and the
/// next reason to ask tries again.
/// </remarks>
public sealed class Cloud
{
    static Cloud? shared;

    public static Cloud Shared =>
           shared ??= Factory?.Invoke()
                ?? throw new InvalidOperationException("Cloud.Factory was not set.");

    /// <summary>Installed by the UI: builds the shared instance.</summary>
    public static Func<Cloud>? Factory { get; set; }

    public static bool HasShared => shared is not null;

    readonly CloudClient client;
    readonly RealtimeClient realtime;
    readonly Action<Action> post;
    readonly Func<string, string?> readPref;
    readonly Action<string, string?> writePref;
    Guid? teamId;

    public const string InvalidInviteMessage = "That invite code isn't valid any more. Check it, or ask your teammate for a new one.";

    public const string RevokeRefused = "Only the person who made this link, or a workspace admin, can turn it off.";

    public Profile? Profile { get; private set; }

    public bool IsReady { get; private set; }

    public WorkspaceUsage? Usage { get; private set; }

    /// <summary>The selected team. Changing it remembers the choice and loads its contents.</summary>
    public Guid? TeamId
    {
        get => teamId;
        set
        {
            // Setting the same team again does nothing: no pref write, no event, no reload.
            if (teamId == value) return;
            teamId = value;
            writePref("cloudTeam", value?.ToString());
            Raise();
            // The load is not awaited. Its failures are swallowed inside each load, so the setter
            // never throws for them.
            _ = LoadTeamContentsAsync();
        }
    }

    public Cloud(CloudClient client, Action<Action>? post = null, Func<string, string?>? readPref = null, Action<string, string?>? writePref = null)
    {
        this.client = client;
        this.post = post ?? (a => a());
        this.readPref = readPref ?? (_ => null);
        this.writePref = writePref ?? ((_, _) => { });
        realtime = new RealtimeClient(() => CloudConfig.Url, () => CloudConfig.Key, async () =>
        {
            try { return await client.AccessTokenAsync(); }
            catch (Exception) { return null; }
        });
        realtime.Broadcast += OnBroadcast;
        client.AuthChanged += (e, s) => OnAuthAsync(e, s);
    }

    /// <summary>Call once at app start. Reads any saved session before the first window is up,
    /// so a signed-in person never sees a signed-out app for a second.</summary>
    public async Task StartAsync()
    {
        await client.LoadSessionAsync();
        post(() => { IsReady = true; Raise(); });
    }

    public event Action? Changed;
    /// <summary>Somebody on a team changed something. The event carries no content: it asks
    /// for a re-read and nothing else.</summary>
    public event Action<TeamEvent>? TeamEvents;
    /// <summary>Raised with true once a profile has loaded after signing in, and with false
    /// when somebody who was signed in signs out.</summary>
    public event Action<bool>? SignInChanged;
    void Raise() => post(() => Changed?.Invoke());

    /// <summary>The signed-in person's id, once their profile has loaded.</summary>
    public Guid? UserId => Profile?.Id;

    public bool IsSignedIn => Profile is not null;

    public Team? Team => Teams.FirstOrDefault(t => t.Id == teamId);

    public Team? PersonalTeam => Teams.FirstOrDefault(t => t.Personal);

    /// <summary>Your role in the selected team.</summary>
    public TeamRole? Role => teamId is { } id && Roles.TryGetValue(id, out var role) ? role : null;

    public bool CanEdit(Guid? team)
        => team is { } id && Roles.TryGetValue(id, out var role) && TeamRoleInfo.CanEdit(role);

    public CloudClient Client => client;

    public RealtimeClient Realtime => realtime;

    public IReadOnlyList<Team> Teams { get; private set; } = Array.Empty<Team>();

    public IReadOnlyDictionary<Guid, TeamRole> Roles { get; private set; } = new Dictionary<Guid, TeamRole>();

    public IReadOnlyList<Member> Members { get; private set; } = Array.Empty<Member>();

    public IReadOnlyList<CloudProject> Projects { get; private set; } = Array.Empty<CloudProject>();

    public IReadOnlyList<TeamAsset> BrandKits { get; private set; } = Array.Empty<TeamAsset>();

    public IReadOnlyList<TeamAsset> Looks { get; private set; } = Array.Empty<TeamAsset>();

    public IReadOnlyList<TeamAsset> BrandPacks { get; private set; } = Array.Empty<TeamAsset>();

    public IReadOnlyList<WorkspaceKey> WorkspaceKeys { get; private set; } = Array.Empty<WorkspaceKey>();

    public IReadOnlyList<LibraryItem> Library { get; private set; } = Array.Empty<LibraryItem>();

    public IReadOnlyList<ShareLink> Links { get; private set; } = Array.Empty<ShareLink>();

    public IReadOnlyList<TrashedProject> Trash { get; private set; } = Array.Empty<TrashedProject>();

    async Task OnAuthAsync(AuthEvent kind, AuthSession? session)
    {
        switch (kind)
        {
            case AuthEvent.InitialSession:
                // An expired saved session is not signed in. The app is marked ready either way,
                // so the first window is not held back.
                if (session is not null && !session.IsExpired())
                    await SignedInAsync(session.User.Id);
                IsReady = true;
                Raise();
                break;
            case AuthEvent.SignedIn:
            case AuthEvent.UserUpdated:
                // A repeat SignedIn or UserUpdated for the person already loaded does not re-read
                // their profile.
                if (session is not null && Profile?.Id != session.User.Id)
                    await SignedInAsync(session.User.Id);
                break;
            case AuthEvent.TokenRefreshed:
                // The realtime socket gets each refreshed token so its channels keep their access.
                if (session is not null)
                    await realtime.UpdateTokenAsync(session.AccessToken);
                break;
            case AuthEvent.SignedOut:
                SignedOut();
                break;
        }
    }

    // ───── auth ─────

    public Task SignInAsync(string email, string password) => client.SignInAsync(email.Trim(), password);

    public Task<bool> SignUpAsync(string name, string email, string password) => client.SignUpAsync(name, email.Trim(), password);

    public Task ResendConfirmationAsync(string email) => client.ResendConfirmationAsync(email.Trim());

    public async Task SendPasswordResetAsync(string email)
    {
        email = email.Trim();
        await client.SendPasswordResetAsync(email);
        writePref("pendingPasswordReset", new System.Text.Json.Nodes.JsonObject
        {
            ["email"] = email.ToLowerInvariant(),
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }.ToJsonString());
    }

    /// <summary>Exchange a sign-in link for a session, and tell whether it answers a password
    /// reset this app asked for.</summary>
    /// <remarks>
    /// A password reset from more than an hour ago, or one this app never asked for, is read as
    /// an ordinary sign-in link. Only a person who just pressed Forgot password may be asked to
    /// choose a password.
    /// </remarks>
    public async Task<bool> HandleAuthLinkAsync(Uri url)
    {
        AuthSession session = await client.SessionFromUrlAsync(url);
        // No pending reset means an ordinary sign-in link.
        string? pending = readPref("pendingPasswordReset");
        // The pending reset is cleared before it is checked, so one reset request can answer at
        // most one link, whether or not it matched.
        writePref("pendingPasswordReset", null);
        if (pending is null) return false;
        try
        {
            var obj = System.Text.Json.Nodes.JsonNode.Parse(pending) as System.Text.Json.Nodes.JsonObject;
            string? email = (string?)obj?["email"];
            // A missing or non-numeric time reads as 0, which is always more than an hour old, so
            // the link is treated as an ordinary sign-in.
            long at = (long?)obj?["at"] ?? 0;
            // A pending reset counts only when it is under an hour old and its email matches the
            // session's, compared without case. For example, a reset saved at 1000 counts at 4599
            // but not at 4600.
            return email is not null
                && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at < 3600
                && string.Equals(session.User.Email, email, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>Set a password, for someone who just followed a reset link.</summary>
    public Task SetPasswordAsync(string password) => client.SetPasswordAsync(password);

    /// <summary>Where Google sign in goes.</summary>
    public Uri GoogleSignInUrl() => client.OAuthUrl("google");

    public async Task SignOutAsync()
    {
        await client.SignOutAsync();
        SignedOut();
    }

    /// <summary>A token you can attach to a request that must be made as the person.</summary>
    public Task<string> AccessTokenAsync(CancellationToken cancel = default) => client.AccessTokenAsync(cancel);

    /// <summary>The id of the account whose session the client holds, whether or not its
    /// profile has loaded yet.</summary>
    public Guid? SessionUserId => client.Session?.User.Id;

    /// <summary>Whether a session is held, even while its profile is still loading.</summary>
    public bool HasSavedSession => client.Session is not null;

    int retrying;

    /// <summary>If the session is saved but the load that follows it failed, try that load
    /// again. At most one attempt runs at a time, and nothing is read when somebody is
    /// already signed in.</summary>
    public async Task RetryProfileAsync()
    {
        // The flag is swapped to 1 and the old value is checked, so a second caller arriving while
        // a retry runs returns at once instead of loading twice.
        if (Profile is not null || !IsReady || SessionUserId is not { } id || Interlocked.Exchange(ref retrying, 1) == 1) return;
        try { await SignedInAsync(id); }
        finally { Interlocked.Exchange(ref retrying, 0); }
    }

    async Task SignedInAsync(Guid id)
    {
        // Any failure leaves Profile as it was. RetryProfileAsync can try again later while the
        // session is still held.
        Profile? previous = Profile;
        try
        {
            Profile = await client.GetOneAsync<Profile>(new Q("profiles").Select().Eq("id", id));
            // The provider's photo is taken before the first Raise, so the first signed-in paint
            // already shows it.
            await AdoptProviderPhotoAsync();
            await LoadTeamsAsync();
            Raise();
            post(() => SignInChanged?.Invoke(true));
        }
        catch (Exception) { Profile = previous; Raise(); }
    }

    void SignedOut()
    {
        // Only someone whose profile had loaded gets SignInChanged(false), matching the true
        // raised after a profile loads. A session that never loaded a profile stays quiet.
        var hadTeams = Profile is not null;
        // Every channel is left, team ones included, before the lists go empty.
        foreach (string topic in realtime.Topics) realtime.Leave(topic);
        Profile = null;
        Teams = Array.Empty<Team>();
        Roles = new Dictionary<Guid, TeamRole>();
        Members = Array.Empty<Member>();
        Projects = Array.Empty<CloudProject>();
        BrandKits = Array.Empty<TeamAsset>();
        Looks = Array.Empty<TeamAsset>();
        BrandPacks = Array.Empty<TeamAsset>();
        WorkspaceKeys = Array.Empty<WorkspaceKey>();
        Library = Array.Empty<LibraryItem>();
        Links = Array.Empty<ShareLink>();
        Trash = Array.Empty<TrashedProject>();
        Usage = null;
        // The backing field is written directly so the setter's content load does not run. The
        // pref is cleared by hand for the same reason.
        teamId = null;
        writePref("cloudTeam", null);
        Raise();
        if (hadTeams) post(() => SignInChanged?.Invoke(false));
    }

    // ───── you ─────

    /// <summary>Rename yourself.</summary>
    public async Task UpdateProfileAsync(string name)
    {
        if (UserId is not { } id) return;
        Profile = await client.PatchOneAsync<Profile>(new Q("profiles").Eq("id", id).Select(), new { name });
        Raise();
    }

    async Task AdoptProviderPhotoAsync()
    {
        var profile = Profile;
        // A provider photo is adopted only when there is no photo yet and the person has not
        // removed one on this machine.
        if (profile is not { AvatarUrl: null } || readPref($"removedPhoto.{profile.Id}") == "1") return;
        AuthUser? user = client.Session?.User;
        // The session must belong to the same person as the loaded profile, so one account's
        // picture is never written onto another.
        if (user is null || user.Id != profile.Id) return;
        string? url = user.AvatarUrl;
        // Only an https address is taken from the provider.
        if (url is null || !url.StartsWith("https://", StringComparison.Ordinal)) return;
        try { await SetPhotoUrlAsync(url); }
        catch (Exception e) when (e is CloudException or HttpRequestException or TimeoutException or System.Text.Json.JsonException) { }
    }

    /// <summary>Set your own avatar from a JPEG the UI already cropped.</summary>
    public async Task UploadPhotoAsync(HttpClient http, byte[] jpeg, CancellationToken cancel = default)
    {
        if (UserId is not { } userId) return;
        if (jpeg.Length == 0) throw new CloudException("That file isn't an image Alletra can read.");
        // The limit is 2,097,152 bytes, which is 2 × 1024 × 1024.
        if (jpeg.Length > AvatarLimit) throw new CloudException("That photo is too big (2 MB at most).", 413);
        using var request = new HttpRequestMessage(HttpMethod.Put, AvatarEndpoint) { Content = new ByteArrayContent(jpeg) };
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await AccessTokenAsync(cancel));
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source adds a 60-second limit on top of the caller's token.
        limit.CancelAfter(TimeSpan.FromSeconds(60));
        HttpResponseMessage response;
        try { response = await http.SendAsync(request, limit.Token); }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new CloudException("Uploading your photo took too long. Try again.");
        }
        using (response)
        {
            string text = await response.Content.ReadAsStringAsync(cancel);
            System.Text.Json.Nodes.JsonObject? body = null;
            try { body = System.Text.Json.Nodes.JsonNode.Parse(text) as System.Text.Json.Nodes.JsonObject; } catch (System.Text.Json.JsonException) { }
            // A success status with no non-empty "url" string is still a failure. The server's
            // "error" text is preferred over the status code.
            if (!response.IsSuccessStatusCode || body?["url"]?.GetValue<string>() is not { Length: > 0 } url)
                throw new CloudException(body?["error"]?.GetValue<string>() ?? $"Couldn't upload your photo ({(int)response.StatusCode}).", (int)response.StatusCode);
            // A fresh upload clears an earlier removal.
            writePref($"removedPhoto.{userId}", null);
            await SetPhotoUrlAsync(url);
        }
    }

    /// <summary>Clear your avatar back to the initial.</summary>
    /// <remarks>
    /// A picture kept on our media host is deleted there first; a failure to delete it does not
    /// stop the removal. The removal is remembered locally so the sign-in provider's picture is
    /// not taken up again.
    /// </remarks>
    public async Task RemovePhotoAsync(HttpClient http, CancellationToken cancel = default)
    {
        if (UserId is not { } userId) return;
        string? current = Profile?.AvatarUrl;
        // Only a picture whose address starts with the media host is deleted there. A provider's
        // picture is simply unset.
        if (current?.StartsWith(CloudConfig.MediaUrl.ToString().TrimEnd('/'), StringComparison.OrdinalIgnoreCase) == true)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Delete, AvatarEndpoint);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await AccessTokenAsync(cancel));
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                limit.CancelAfter(TimeSpan.FromSeconds(20));
                using HttpResponseMessage _ = await http.SendAsync(request, limit.Token);
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { }
        }
        // The removal is remembered per account before the column is cleared, so the next sign-in
        // does not adopt the provider photo.
        writePref($"removedPhoto.{userId}", "1");
        await SetPhotoUrlAsync(null);
    }

    static Uri AvatarEndpoint => new(CloudConfig.MediaUrl.ToString().TrimEnd('/') + "/avatars/me.jpg");

    async Task SetPhotoUrlAsync(string? url)
    {
        if (UserId is not { } userId) return;
        Profile = await client.PatchOneAsync<Profile>(new Q("profiles").Eq("id", userId).Select(), new AvatarChange { AvatarUrl = url });
        // Your own row in a member list you loaded before you changed it.
        foreach (Member member in Members.Where(m => m.UserId == userId)) member.Profile = Profile;
        Raise();
    }

    /// <summary>The largest photo accepted.</summary>
    const int AvatarLimit = 2 * 1024 * 1024;

    /// <summary>The one column a photo change writes, sent even when it is null.</summary>
    private sealed class AvatarChange
    {
        [System.Text.Json.Serialization.JsonPropertyName("avatar_url")]
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
        public string? AvatarUrl { get; set; }
    }

    // ───── teams ─────

    /// <summary>Re-reads the teams you sit on, and chooses the one to show when yours is gone.</summary>
    /// <remarks>
    /// The team kept is the one already selected, else the one remembered, else the first
    /// shared team, else the first team of all. Realtime channels follow the list.
    /// </remarks>
    public async Task LoadTeamsAsync()
    {
        if (UserId is not { } me) return;
        List<TeamRow> rows = await client.GetAsync<TeamRow>(new Q("team_members").Select("role, teams(id, name, personal)").Eq("user_id", me));
        // Personal teams sort first, then by name ignoring case, so the first non-personal team
        // below is the first shared team by name.
        Teams = rows.Select(r => r.Teams)
            .OrderBy(t => t.Personal ? 0 : 1)
            .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // A team seen on more than one row keeps the role from its first row, so ToDictionary
        // never meets a duplicate key.
        Roles = rows.GroupBy(r => r.Teams.Id).ToDictionary(g => g.Key, g => g.First().Role);
        var remembered = Guid.TryParse(readPref("cloudTeam"), out var id) ? (Guid?)id : null;
        // Order of preference: the current selection, then the remembered one, each kept only if
        // it is still in the list. Then the first shared team, then the first team of all, then
        // null when there are no teams.
        Guid? chosen = new[] { teamId, remembered }.FirstOrDefault(id => id is not null && Teams.Any(t => t.Id == id))
            ?? (Teams.FirstOrDefault(t => !t.Personal)?.Id ?? Teams.FirstOrDefault()?.Id);
        // Setting TeamId raises and starts the content load itself. When the choice is unchanged,
        // the setter would return early, so both are done here instead.
        if (teamId != chosen)
            TeamId = chosen;
        else
        {
            Raise();
            await LoadTeamContentsAsync();
        }
        // Every team in the list gets a channel. Team channels no longer in the list are left, so
        // broadcasts stop for a team you were removed from.
        foreach (Team team in Teams) realtime.Join($"team:{team.Id.ToString().ToLowerInvariant()}");
        // The list is copied with ToList because Leave may change Topics while it is being walked.
        foreach (string topic in realtime.Topics.Where(t => t.StartsWith("team:", StringComparison.Ordinal)).ToList())
            if (!Teams.Any(t => $"team:{t.Id.ToString().ToLowerInvariant()}" == topic)) realtime.Leave(topic);
    }

    /// <summary>Creates a workspace and selects it.</summary>
    public async Task<Team> CreateTeamAsync(string name)
    {
        var team = await client.RpcAsync<Team>("create_team", new { name });
        await LoadTeamsAsync();
        TeamId = team.Id;
        return team;
    }

    public async Task RenameTeamAsync(Guid team, string name)
    {
        await client.PatchAsync(new Q("teams").Eq("id", team), new { name });
        await LoadTeamsAsync();
    }

    /// <summary>Deletes the workspace and everything in it.</summary>
    public async Task DeleteTeamAsync(Guid team)
    {
        await client.DeleteAsync(new Q("teams").Eq("id", team));
        if (teamId == team) TeamId = null;
        await LoadTeamsAsync();
    }

    // ───── invites ─────

    /// <summary>Makes an invite.</summary>
    public Task<Invite> CreateInviteAsync(Guid team, TeamRole role)
        => client.RpcAsync<Invite>("create_invite", new { team_id = team, invited_role = TeamRoleInfo.Raw(role) });

    /// <summary>
    /// The capability alone, upper-cased, every separator dropped.
    /// </summary>
    /// <remarks>
    /// Only ASCII letters and digits survive, so a code typed with hyphens or spaces reads the
    /// same as the plain one.
    /// </remarks>
    public static string PlainInviteCode(string code)
        => new(code.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>Whether what a person has typed is worth sending at all. Strictness is the
    /// server's job; this only stops one request per keystroke.</summary>
    public static bool InviteCodeLooksComplete(string code) => PlainInviteCode(code).Length >= 8;

    /// <summary>Redeem a code printed with its hyphens; the marks are stripped here before
    /// it is sent.</summary>
    public async Task<Team> AcceptInviteAsync(string code)
    {
        Team team;
        try { team = await client.RpcAsync<Team>("accept_invite", new { code = PlainInviteCode(code) }); }
        catch (CloudException e) when (e.Status == 400 && e.Code is null)
        {
            throw new CloudException(InvalidInviteMessage, 400);
        }
        catch (CloudException e) when (e.Message == "The server's answer wasn't understood.")
        {
            throw new CloudException(InvalidInviteMessage, 400);
        }
        // Teams are reloaded before selecting the new one. If the team were selected first,
        // LoadTeamsAsync would not yet know it and could pick another.
        await LoadTeamsAsync();
        TeamId = team.Id;
        return team;
    }

    // ───── people ─────

    public async Task SetRoleAsync(TeamRole role, Guid user, Guid team)
    {
        int changed = await client.PatchCountingAsync(
            new Q("team_members").Eq("team_id", team).Eq("user_id", user).Select("user_id"),
            new { role = TeamRoleInfo.Raw(role) });
        // The members are reloaded even when nothing changed, so the list shows what the server
        // holds.
        await LoadMembersAsync();
        // The server quietly refuses an owner changing an owner's role, and answers with
        // an empty list rather than an error. Nothing changed, so say so, the same way
        // Remove does.
        if (changed == 0) throw new CloudException("Only an owner can change an owner's role.", 403);
    }

    /// <summary>Remove a member. Yourself included, which is how you leave.</summary>
    public async Task RemoveAsync(Guid user, Guid team)
    {
        // The server quietly refuses to remove an owner, so an empty answer has to become
        // a message here: nothing changed, and the list is already up to date.
        int removed = await client.DeleteCountingAsync(new Q("team_members").Eq("team_id", team).Eq("user_id", user).Select("user_id"));
        // Removing yourself changes which teams you are in, so the whole team list is re-read and
        // another team gets selected.
        if (user == UserId) await LoadTeamsAsync(); else await LoadMembersAsync();
        if (removed == 0) throw new CloudException("You can't remove this person. Only an owner can remove an owner.", 403);
    }

    /// <summary>Who someone is, resolved against the members already loaded and you
    /// yourself.</summary>
    public string NameOf(Guid? user)
    {
        if (user is not { } id) return "Someone";
        if (id == UserId) return "You";
        return Members.FirstOrDefault(m => m.UserId == id)?.Profile?.Name ?? "A teammate";
    }

    // ───── the selected team ─────

    /// <summary>Re-reads everything about the selected team except which teams exist and
    /// whether you may be in them: members, projects, assets, keys, library and links.</summary>
    public async Task LoadTeamContentsAsync()
    {
        // Without a selected team, every list for the team is emptied. With one, the failed loads
        // keep their last answers.
        if (teamId is null)
        {
            Members = Array.Empty<Member>();
            Projects = Array.Empty<CloudProject>();
            BrandKits = Array.Empty<TeamAsset>();
            Looks = Array.Empty<TeamAsset>();
            BrandPacks = Array.Empty<TeamAsset>();
            WorkspaceKeys = Array.Empty<WorkspaceKey>();
            Library = Array.Empty<LibraryItem>();
            Links = Array.Empty<ShareLink>();
            Trash = Array.Empty<TrashedProject>();
            Usage = null;
            Raise();
            return;
        }
        // The loads run together. Each is wrapped by Soft, so one failure cannot stop the others.
        // Trash and usage are not part of this set.
        await Task.WhenAll(LoadMembersAsync(), LoadProjectsAsync(), LoadAssetsAsync(), LoadWorkspaceKeysAsync(), LoadLibraryAsync(), LoadLinksAsync());
    }

    /// <summary>Runs one load; a failure of the site or the network leaves the last answer
    /// standing and cannot keep another load from finishing.</summary>
    async Task Soft(Func<Task> work)
    {
        // Only site, network, timeout, cancel and JSON failures are swallowed. Anything else still
        // reaches the caller.
        try { await work(); }
        catch (Exception e) when (e is CloudException or HttpRequestException or TimeoutException or TaskCanceledException or System.Text.Json.JsonException) { }
    }

    public Task LoadMembersAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var members = await client.GetAsync<Member>(new Q("team_members").Select("user_id, role, joined_at, profiles(id, name, email, avatar_url, color)").Eq("team_id", team).Order("joined_at"));
        Members = members;
        Raise();
    });

    public Task LoadProjectsAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var projects = await client.GetAsync<CloudProject>(new Q("projects").Select().Eq("team_id", team).IsNull("deleted_at").Order("updated_at", ascending: false));
        Projects = projects;
        Raise();
    });

    /// <summary>Brand kits, looks and brand packs are one table, as the site stores them;
    /// three lists, because they are three asks of the person.</summary>
    public Task LoadAssetsAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var assets = await client.GetAsync<TeamAsset>(new Q("team_assets").Select().Eq("team_id", team).Order("name"));
        BrandKits = assets.Where(a => a.Kind == "brand").ToList();
        Looks = assets.Where(a => a.Kind == "preset").ToList();
        BrandPacks = assets.Where(a => a.Kind == "brandpack").ToList();
        Raise();
        AssetsLoaded?.Invoke();
    });

    /// <summary>Fired after the three asset lists have been replaced.</summary>
    public event Action? AssetsLoaded;

    /// <summary>Save a brand kit, a look or a brand pack under its name, replacing one of the
    /// same kind and name. The kinds: <c>brand</c> is a kit, <c>preset</c> is a look, and
    /// <c>brandpack</c> is a pack.</summary>
    public async Task SaveAssetAsync(string kind, string name, JsonElement value)
    {
        // Both a team and a signed-in person are required, because the row records who saved it.
        if (teamId is not { } team
            || UserId is not { } userId) throw new CloudException("Choose a team first.");
        await client.UpsertAsync("team_assets", new { team_id = team, kind, name, value, updated_by = userId },
            "team_id,kind,name");
        await LoadAssetsAsync();
    }

    public async Task DeleteAssetAsync(TeamAsset asset)
    {
        await client.DeleteAsync(new Q("team_assets").Eq("id", asset.Id));
        await LoadAssetsAsync();
    }

    public async Task SetStatusAsync(ProjectStatus status, Guid project)
    {
        await client.PatchAsync(new Q("projects").Eq("id", project), new { status = ProjectStatusInfo.Raw(status) });
        await LoadProjectsAsync();
    }

    /// <summary>Move a project to the trash. <see cref="RestoreProjectAsync"/> brings it back,
    /// and <see cref="PurgeProjectAsync"/> deletes it for good.</summary>
    public async Task TrashProjectAsync(Guid project)
    {
        await client.RpcAsync("trash_project", new { project_id = project });
        await LoadProjectsAsync();
        await LoadTrashAsync();
    }

    public async Task RestoreProjectAsync(Guid project)
    {
        await client.RpcAsync("restore_project", new { project_id = project });
        await LoadProjectsAsync();
        await LoadTrashAsync();
    }

    /// <summary>Delete a trashed project for good.</summary>
    public async Task PurgeProjectAsync(Guid project)
    {
        await client.RpcAsync("purge_project", new { project_id = project });
        await LoadTrashAsync();
        // Links are reloaded because purging a project can take its share links with it.
        await LoadLinksAsync();
    }

    /// <summary>The selected team's deleted projects, most recently deleted first.</summary>
    public Task LoadTrashAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var trash = await client.GetAsync<TrashedProject>(new Q("projects")
            .Select("id, name, deleted_at, deleted_by, thumbnail_path")
            .Eq("team_id", team).NotNull("deleted_at").Order("deleted_at", ascending: false));
        Trash = trash;
        Raise();
    });

    /// <summary>What this workspace has used, computed by the server from its own rows.</summary>
    public Task LoadUsageAsync() => Soft(async () =>
    {
        // With no team selected, usage is cleared without raising Changed.
        if (teamId is not { } team) { Usage = null; return; }
        var usage = await client.RpcAsync<WorkspaceUsage>("workspace_usage", new { team_id = team });
        Usage = usage;
        Raise();
    });

    public Task LoadWorkspaceKeysAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var keys = await client.GetAsync<WorkspaceKey>(new Q("workspace_keys").Select("provider, last4, updated_at, added_by").Eq("team_id", team));
        WorkspaceKeys = keys;
        Raise();
    });

    public WorkspaceKey? WorkspaceKeyFor(string provider)
        => WorkspaceKeys.FirstOrDefault(k => k.Provider == provider);

    /// <summary>Store an AI key for the whole selected team.</summary>
    public async Task SetWorkspaceKeyAsync(string key, string provider)
    {
        if (teamId is not { } team) throw new CloudException("Choose a workspace first.");
        await client.RpcAsync("set_workspace_key", new { team_id = team, provider, key });
        await LoadWorkspaceKeysAsync();
    }

    public async Task RemoveWorkspaceKeyAsync(string provider)
    {
        if (teamId is not { } team) return;
        await client.RpcAsync("remove_workspace_key", new { team_id = team, provider });
        await LoadWorkspaceKeysAsync();
    }

    public Task LoadLinksAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var links = await client.GetAsync<ShareLink>(new Q("share_links").Select("id,token,team_id,project_id,title,video_path,poster_path,duration,allow_comments,allow_download,view_count,created_at,revoked_at,expires_at,visibility,slug,indexable,created_by,video_size").Eq("team_id", team).Order("created_at", ascending: false).Limit(200));
        Links = links;
        Raise();
    });

    /// <summary>Turn a link off.</summary>
    public async Task RevokeLinkAsync(ShareLink link)
    {
        int changed = await client.PatchCountingAsync(
            new Q("share_links").Eq("id", link.Id).Select("id"),
            new { revoked_at = DateTimeOffset.UtcNow });
        await LoadLinksAsync();
        // The site answers with an empty list when its own rule refuses. Saying the link was
        // turned off when it was not would leave the person sharing a link they believe is dead.
        if (changed == 0) throw new CloudException(RevokeRefused, 403);
    }

    /// <summary>Whether you may change this link: you made it, or you manage its
    /// workspace.</summary>
    public bool CanChange(ShareLink link)
        => link.CreatedBy is { } by && by == UserId
            || Roles.TryGetValue(link.TeamId, out var role) && role.CanManage();

    /// <summary>The whole workspace library, all projects.</summary>
    public Task LoadLibraryAsync() => Soft(async () =>
    {
        if (teamId is not { } team) return;
        var media = await client.GetAsync<LibraryItem>(new Q("team_media")
            .Select().Eq("team_id", team).Order("created_at", ascending: false));
        Library = media;
        Raise();
    });

    // ───── realtime ─────

    /// <summary>A Guid read from a string property of a broadcast payload, if there is one.</summary>
    static Guid? Id(System.Text.Json.JsonElement o, string name)
        => o.ValueKind == System.Text.Json.JsonValueKind.Object
            && o.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            && Guid.TryParse(v.GetString(), out var id) ? id : null;

    /// <summary>A broadcast only tells what changed in which team; the matching list of the
    /// selected team is read again.</summary>
    void OnBroadcast(string topic, string name, System.Text.Json.JsonElement p)
    {
        if (!topic.StartsWith("team:", StringComparison.Ordinal)
            || !Guid.TryParse(topic["team:".Length..], out var team)) return;
        // The handling is posted to the app's thread, because event handlers and the loads touch
        // state the screens read.
        post(() =>
        {
            switch (name)
            {
                case "projects":
                    var projectId = Id(p, "id");
                    // A project notice with no readable id is dropped without raising an event.
                    if (projectId is not { } advanced) break;
                    // A missing or non-integer head_version reads as 0.
                    var version = p.TryGetProperty("head_version", out var v) && v.TryGetInt32(out int n) ? n : 0;
                    bool deleted = p.TryGetProperty("op", out var op) && op.GetString() == "delete";
                    TeamEvents?.Invoke(new TeamEvent.Project(advanced, version, Id(p, "updated_by"), deleted));
                    // Events go out for every team, but only the selected team's list is re-read.
                    if (team == teamId) _ = LoadProjectsAsync();
                    break;
                case "comments":
                    TeamEvents?.Invoke(new TeamEvent.CommentChanged(Id(p, "project_id"), Id(p, "share_id")));
                    break;
                case "share_links":
                    TeamEvents?.Invoke(new TeamEvent.Share(Id(p, "project_id")));
                    if (team == teamId) _ = LoadLinksAsync();
                    break;
                case "team_members":
                    TeamEvents?.Invoke(new TeamEvent.Members(team));
                    // A change to your own membership re-reads the team list, since you may have
                    // joined or left. Other people's changes only reload members, and only for the
                    // selected team.
                    if (Id(p, "user_id") == UserId) _ = LoadTeamsAsync();
                    else if (team == teamId) _ = LoadMembersAsync();
                    break;
                case "team_assets":
                    TeamEvents?.Invoke(new TeamEvent.Assets(team));
                    if (team == teamId) _ = LoadAssetsAsync();
                    break;
                case "team_media":
                    TeamEvents?.Invoke(new TeamEvent.LibraryChanged(team));
                    if (team == teamId) _ = LoadLibraryAsync();
                    break;
                case "workspace_keys":
                    TeamEvents?.Invoke(new TeamEvent.Keys(team));
                    if (team == teamId) _ = LoadWorkspaceKeysAsync();
                    break;
            }
        });
    }

    private sealed class TeamRow
    {
        [System.Text.Json.Serialization.JsonPropertyName("role")]
        public TeamRole Role { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("teams")]
        public Team Teams { get; set; } = new();
    }
}
