/*
 * Exercises the cloud client, realtime channel, project sync and sharing, billing entitlements,
 * the update feed and the crash store, all without a real server. Most tests hand a CloudClient a
 * Fake HTTP handler built from a lambda that picks a canned JSON reply for each request, then
 * inspect fake.Seen for the recorded requests and bodies. xUnit builds a new instance for each
 * test, so every test gets its own temporary directory, which Dispose deletes. The realtime test
 * instead listens on loopback and answers with a real WebSocket. The billing tests share Offline,
 * whose handler throws on every request.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Alletra.Core.Tests;

/// <summary>Cloud client, sync and share, billing, updates and crash reports, without a server.</summary>
public class CloudTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder here, so files one test writes can't be seen by another.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("alletra-cloud").FullName;

    /// <summary>
    /// Deletes recursively, removing files tests leave behind: the zip, the crash folder and the
    /// saved cloud link.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Wraps text as UTF-8 application/json content. Status defaults to 200; tests pass 401, 500 or
    /// 201 to drive failure and insert paths.
    /// </summary>
    static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// One user id shared by the session JSON, the profile rows and the entitlement payload, so all
    /// of them describe the same user.
    /// </summary>
    static readonly Guid Me = Guid.Parse("11111111-2222-3333-4444-555555555555");

    /// <summary>
    /// The $$$ raw string keeps single braces as literal JSON and interpolates with triple braces.
    /// The access value is echoed into both tokens, so a later Authorization header shows which
    /// session was used, e.g. "old" or "new".
    /// </summary>
    static string SessionJson(string access) =>
        $$$"""{"access_token":"{{{access}}}","refresh_token":"r-{{{access}}}","expires_in":3600,"user":{"id":"{{{Me}}}","email":"a@b.co"}}""";

    /// <summary>
    /// Base URI and anon key are fixed. The store defaults to a fresh MemorySessionStore, so a test
    /// that doesn't pass one starts signed out.
    /// </summary>
    static CloudClient Client(Fake fake, ISessionStore? store = null) =>
        new(new HttpClient(fake), () => new Uri("http://cloud.test/"), () => "anon", store ?? new MemorySessionStore());

    // ───── job 6: cloud client ─────

    [Fact]
    public async Task Signs_in_then_reads_rows_with_the_session_token()
    {
        // Any /auth/ path gets a session; every other path gets a one-row team list.
        var fake = new Fake((r, _) => r.RequestUri!.AbsolutePath.StartsWith("/auth/")
            ? Json(SessionJson("tok"))
            : Json("""[{"id":"11111111-2222-3333-4444-555555555555","name":"Acme","personal":false}]"""));
        var store = new MemorySessionStore();
        using var client = Client(fake, store);

        // The email is given with surrounding spaces; the body assertion below expects it trimmed.
        await client.SignInAsync(" a@b.co ", "pw");
        // The expected query drops the spaces inside the select list and renders Eq as
        // "personal=eq.true".
        var teams = await client.GetAsync<Team>(new Q("teams").Select("id, name").Eq("personal", true));

        // Seen keeps requests in order: index 0 is the sign-in, index 1 the table read.
        Assert.Equal("grant_type=password", fake.Seen[0].Request.RequestUri!.Query.TrimStart('?'));
        Assert.Contains("\"email\":\"a@b.co\"", fake.Seen[0].Body);
        var read = fake.Seen[1].Request;
        Assert.Equal("/rest/v1/teams?select=id,name&personal=eq.true", read.RequestUri!.PathAndQuery);
        Assert.Equal("Bearer tok", read.Headers.Authorization!.ToString());
        Assert.Equal("anon", read.Headers.GetValues("apikey").Single());
        Assert.Equal("Acme", Assert.Single(teams).DisplayName);
        // Sign-in must persist the session: the store's JSON parses back to the same access token.
        Assert.Equal("tok", AuthSession.FromJson(store.Load()!)!.AccessToken);
    }

    [Fact]
    public async Task A_rejected_token_is_refreshed_once_and_the_request_retried()
    {
        int reads = 0;
        // Token calls whose query contains "refresh" get the "new" session; others get "old". The
        // first table read answers 401 and later reads answer an empty list.
        var fake = new Fake((r, _) => r.RequestUri!.AbsolutePath == "/auth/v1/token"
            ? Json(SessionJson(r.RequestUri.Query.Contains("refresh") ? "new" : "old"))
            : ++reads == 1 ? Json("{}", HttpStatusCode.Unauthorized) : Json("[]"));
        using var client = Client(fake);
        await client.SignInAsync("a@b.co", "pw");

        await client.GetAsync<Team>(new Q("teams"));

        // Two reads means the 401 led to exactly one refresh and one retry, and the header shows
        // the refreshed token.
        Assert.Equal(2, reads);
        Assert.Equal("Bearer new", fake.Seen[^1].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task A_server_fault_never_shows_the_servers_own_text()
    {
        // The 500 body imitates internal server detail that must not reach the user.
        using var client = Client(new Fake((_, _) => Json("""{"message":"stack trace at db.c:12"}""", HttpStatusCode.InternalServerError)));

        var e = await Assert.ThrowsAsync<CloudException>(() => client.RpcAsync<Team>("create_team", new { name = "x" }));

        // The status code survives on the exception even though the message is kept free of the
        // body text.
        Assert.Equal(500, e.Status);
        Assert.DoesNotContain("stack", e.Message);
    }

    [Fact]
    public async Task An_rpc_answer_of_one_row_is_unwrapped_and_no_arguments_send_an_empty_object()
    {
        // The server answers with an array holding a single row, while RpcAsync<Invite> is asked
        // for one object.
        var fake = new Fake((_, _) => Json("""[{"code":"ABCD2345","role":"viewer","expires_at":"2030-01-01T00:00:00Z"}]"""));
        using var client = Client(fake);

        var invite = await client.RpcAsync<Invite>("create_invite");

        Assert.Equal(("ABCD2345", TeamRole.Viewer), (invite.Code, invite.Role));
        // A call without arguments still sends a JSON body, an empty object.
        Assert.Equal("{}", fake.Seen[0].Body);
    }

    [Fact]
    public void Deep_links_are_found_in_a_command_line_and_classified()
    {
        // The link sits in quotes after other arguments, and its code is percent-encoded; the
        // expected join code is decoded and upper-cased.
        var link = DeepLink.Find("Alletra.exe --flag \"alletra://join/ab%2Dcd\"")!;

        Assert.Equal(DeepLink.Kind.Join, DeepLink.Classify(link));
        Assert.Equal("AB-CD", DeepLink.JoinCode(link));
        Assert.Equal(DeepLink.Kind.Unknown, DeepLink.Classify(new Uri("alletra://elsewhere")));
        // A command line with no app link gives null rather than an Unknown link.
        Assert.Null(DeepLink.Find("Alletra.exe --selftest"));
    }

    [Fact]
    public void Pkce_challenge_is_unpadded_base64url_and_invite_codes_drop_their_marks()
    {
        // SHA-256 of "verifier-0" in base64 is EqA+Truq2E3T7ZHntu/RcI4c0mwlJC+se84e1IKK+ZU=
        Assert.Equal("EqA-Truq2E3T7ZHntu_RcI4c0mwlJC-se84e1IKK-ZU", Pkce.Challenge("verifier-0"));
        // The verifier comes back at the requested length.
        Assert.Equal(64, Pkce.NewVerifier(64).Length);
        // Dashes and spaces are removed and letters upper-cased: "abcd-23 45" becomes "ABCD2345".
        Assert.Equal("ABCD2345", Cloud.PlainInviteCode("abcd-23 45"));
        Assert.False(Cloud.InviteCodeLooksComplete("ab-cd"));
    }

    [Fact]
    public async Task Realtime_skips_an_unreadable_frame_and_hands_on_a_broadcast_without_the_prefix()
    {
        // Binding port 0 lets the OS pick a free port; the listener is stopped so HttpListener can
        // take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        using var realtime = new RealtimeClient(() => new Uri($"http://127.0.0.1:{port}/"), () => "anon", () => Task.FromResult("token"));
        // Only the first broadcast completes the task; TrySetResult ignores later ones.
        var got = new TaskCompletionSource<(string, string, string?)>();
        realtime.Broadcast += (topic, name, payload) => got.TrySetResult((topic, name, payload.GetProperty("id").GetString()));

        realtime.Join("team:1");
        // Join starts the connection; the ten-second limit keeps a broken client from hanging the
        // test.
        var context = await http.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // The anon key travels in the query string of the upgrade request.
        Assert.Equal("anon", context.Request.QueryString["apikey"]);
        var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // The first frame is not JSON. The second wraps a broadcast whose topic carries a
        // "realtime:" prefix and whose event name and id sit in a nested payload.
        foreach (var frame in new[] { "not json", """{"topic":"realtime:team:1","event":"broadcast","payload":{"type":"broadcast","event":"projects","payload":{"id":"p1"}},"ref":null}""" })
            await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default);

        // Getting the inner event and id shows that the unreadable frame did not end the receive
        // loop.
        Assert.Equal(("team:1", "projects", "p1"), await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void A_role_the_app_does_not_know_reads_as_viewer()
    {
        // An unknown role string is read as Viewer, which can neither edit nor manage.
        var invite = CloudJson.Read<Invite>("""{"code":"A","role":"guest"}""")!;
        Assert.Equal(TeamRole.Viewer, invite.Role);
        Assert.False(invite.Role.CanEdit() || invite.Role.CanManage());
        // "Admin" round-trips as "admin", so role names are matched regardless of case.
        Assert.Equal("admin", CloudJson.Read<Invite>("""{"role":"Admin"}""")!.Role.Raw());
    }

    // App job 30 (AccountPage): a new name is sent for your own row; Sign Out forgets the stored session.
    [Fact]
    public async Task Renaming_sends_the_name_and_signing_out_forgets_the_session()
    {
        var fake = new Fake((r, _) => r.RequestUri!.AbsolutePath switch
        {
            "/auth/v1/token" => Json(SessionJson("tok")),
            "/rest/v1/profiles" => Json($$"""{"id":"{{Me}}","name":"Ann"}"""),
            _ => Json("[]"),
        });
        var store = new MemorySessionStore();
        // The test waits for the SignInChanged event rather than assuming it has fired by the time
        // SignInAsync returns.
        var cloud = new Cloud(Client(fake, store));
        var signedIn = new TaskCompletionSource();
        cloud.SignInChanged += now => { if (now) signedIn.TrySetResult(); };
        await cloud.SignInAsync("a@b.co", "pw");
        await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));

        await cloud.UpdateProfileAsync("Bea");
        // The rename is the only PATCH among the requests.
        var rename = Assert.Single(fake.Seen, s => s.Request.Method == HttpMethod.Patch);
        // The update is filtered to the caller's own row by id.
        Assert.Equal($"/rest/v1/profiles?id=eq.{Me}&select=*", rename.Request.RequestUri!.PathAndQuery);
        Assert.Equal("""{"name":"Bea"}""", rename.Body);

        await cloud.SignOutAsync();
        // Signing out must clear the persisted session as well as the in-memory state.
        Assert.Null(store.Load());
        Assert.False(cloud.IsSignedIn);
    }

    // App job 29 (CloudHost.Retry): a team list that fails to load right after sign-in is read again on retry.
    [Fact]
    public async Task A_team_list_that_fails_after_sign_in_is_read_again_on_retry()
    {
        // Reads may come from other threads, so the counter uses Interlocked and the loop reads it
        // with Volatile.Read.
        int teamReads = 0;
        var fake = new Fake((r, _) => r.RequestUri!.AbsolutePath switch
        {
            "/rest/v1/profiles" => Json($$"""{"id":"{{Me}}","name":"Ann"}"""),
            "/rest/v1/team_members" => Interlocked.Increment(ref teamReads) == 1 ? Json("{}", HttpStatusCode.InternalServerError) : Json("[]"),
            _ => Json("[]"),
        });
        var store = new MemorySessionStore();
        // A session saved beforehand lets StartAsync come up signed in without a token request.
        store.Save(SessionJson("tok"));
        var cloud = new Cloud(Client(fake, store));
        await cloud.StartAsync();

        // Polls at most 100 times, with a short delay each time, so a missing retry fails the test
        // instead of hanging it.
        for (var i = 0; i < 100 && Volatile.Read(ref teamReads) < 2; i++) { await cloud.RetryProfileAsync(); await Task.Delay(10); }

        // Exactly two reads: the failed one after start and the one retry that succeeded.
        Assert.Equal(2, teamReads);
        Assert.True(cloud.IsSignedIn);
    }

    // App job 33 (LinksPage, StoragePage): turning a link off and restoring a trashed project send their
    // asks, and the lists read back the server's rows.
    [Fact]
    public async Task Revoking_a_link_and_restoring_a_project_reread_the_lists()
    {
        Guid team = Guid.NewGuid(), link = Guid.NewGuid(), project = Guid.NewGuid();
        // Any share_links query returns one link row; a query filtering on deleted_at not null
        // returns one trashed project; all else is empty.
        var fake = new Fake((r, _) => r.RequestUri!.PathAndQuery switch
        {
            var q when q.StartsWith("/rest/v1/share_links") => Json($$"""[{"id":"{{link}}","token":"t1"}]"""),
            var q when q.Contains("deleted_at=not.is.null") => Json($$"""[{"id":"{{project}}","name":"Intro"}]"""),
            _ => Json("[]"),
        });
        // Setting TeamId directly is enough for these calls; no sign-in happens.
        var cloud = new Cloud(Client(fake)) { TeamId = team };

        await cloud.RevokeLinkAsync(new ShareLink { Id = link });
        await cloud.RestoreProjectAsync(project);

        // Revoking is done by a PATCH that stamps revoked_at. The time value itself is not
        // checked.
        var revoke = Assert.Single(fake.Seen, s => s.Request.Method == HttpMethod.Patch);
        Assert.Equal($"/rest/v1/share_links?id=eq.{link}&select=id", revoke.Request.RequestUri!.PathAndQuery);
        Assert.Contains("\"revoked_at\":", revoke.Body);
        var restore = Assert.Single(fake.Seen, s => s.Request.RequestUri!.AbsolutePath == "/rest/v1/rpc/restore_project");
        Assert.Equal($$"""{"project_id":"{{project}}"}""", restore.Body);
        // Both lists hold the server's rows after the actions, which means each action was
        // followed by a re-read.
        Assert.Equal(link, Assert.Single(cloud.Links).Id);
        Assert.Equal("Intro", Assert.Single(cloud.Trash).Name);
    }

    // ───── job 7: sync, share links, link text ─────

    [Fact]
    public void Link_words_and_addresses_follow_the_links_kind()
    {
        // Leading spaces are trimmed, letters lower-cased, and the space and "!" each become a
        // dash; a slug ending in a dash is invalid.
        Assert.Equal("my-clip-", LinkText.Slug("  My Clip!"));
        Assert.False(LinkText.SlugIsValid("my-clip-"));
        var now = DateTimeOffset.UtcNow;
        // Three days ahead reads "in 3 days"; thirty hours back reads "yesterday".
        Assert.Equal("in 3 days", LinkText.Relative(now.AddDays(3), now));
        Assert.Equal("yesterday", LinkText.Relative(now.AddHours(-30), now));
        Assert.Equal(now.AddDays(7), LinkExpiry.Week.Date(now));

        // "PUBLIC" is matched regardless of case and gives a /v/slug address. An unknown
        // visibility falls back to Review and a /s/token address.
        var published = CloudJson.Read<ShareLink>("""{"token":"t1","visibility":"PUBLIC","slug":"launch"}""")!;
        var unknown = CloudJson.Read<ShareLink>("""{"token":"t1","visibility":"secret-new-kind"}""")!;
        Assert.EndsWith("/v/launch", published.Url.ToString());
        Assert.Equal(LinkKind.Review, unknown.Kind);
        Assert.EndsWith("/s/t1", unknown.Url.ToString());
        // The link is both revoked and expired, and the expected text shows revocation wins.
        Assert.Equal("Turned off", new ShareLink { RevokedAt = now, ExpiresAt = now.AddDays(-1) }.Life(now));
    }

    [Fact]
    public void A_servers_manifest_path_never_leaves_the_bundle()
    {
        // A plain relative path with forward slashes is kept. The rejected list covers a parent
        // step, a rooted path, an empty segment, a drive prefix, a backslash, a dot segment and
        // the empty string.
        Assert.Equal("media/clip.mp4", ProjectSync.SafePath("media/clip.mp4"));
        foreach (var bad in new[] { "../x", "/etc/x", "a//b", "C:x", "a\\b", "a/./b", "" })
            Assert.Null(ProjectSync.SafePath(bad));
    }

    [Fact]
    public void A_downloaded_project_gets_a_free_safe_folder_name()
    {
        // Taking "Intro.alletra" forces the next download to pick another name.
        Directory.CreateDirectory(Path.Combine(dir, "Intro.alletra"));

        // Spaces and dots are trimmed from the title, the taken name gets " 2", and a title of
        // dots alone falls back to "Team Project".
        Assert.Equal(Path.Combine(dir, "Intro 2.alletra"), TeamProjects.UniqueFolder(dir, " .Intro. "));
        Assert.Equal(Path.Combine(dir, "Team Project.alletra"), TeamProjects.UniqueFolder(dir, "..."));
    }

    [Fact]
    public async Task A_comment_at_a_moment_is_stored_in_the_column_the_comments_are_read_from()
    {
        // Saving a CloudLink in the folder marks it as a linked project, so ProjectSync has a
        // project and team to post against.
        new CloudLink { ProjectId = Guid.NewGuid(), TeamId = Guid.NewGuid() }.Save(dir);
        // Every request answers 201 with an empty body, enough for the insert to count as done.
        var fake = new Fake((_, _) => Json("", HttpStatusCode.Created));
        var http = new HttpClient(fake);
        var cloud = new Cloud(Client(fake));
        var transfer = new MediaTransfer(http, () => new Uri("http://media.test/"), _ => Task.FromResult(""), new PreferencePendingUploads(new Prefs()));
        var sync = new ProjectSync(dir, cloud, transfer, new ShareService(cloud, transfer));

        await sync.AddCommentAsync("Tighten this cut", 12.5);

        // The comment insert is the only request with a body; reading that body back as a Comment
        // gives the same time, so the column written matches the one read.
        Assert.Equal(12.5, CloudJson.Read<Comment>(Assert.Single(fake.Seen, s => s.Body is not null).Body!)!.TimeSec);
    }

    [Fact]
    public async Task A_download_that_goes_quiet_partway_resumes_instead_of_waiting_forever()
    {
        // A ranged request gets 206 with the last seven bytes and a Content-Range of bytes 4 to 10
        // of 11.
        var fake = new Fake((r, _) =>
        {
            if (r.Headers.Range is not null)
                return new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent("o world"u8.ToArray()) { Headers = { ContentRange = new(4, 10, 11) } } };
            // Four bytes of eleven arrive, then the connection says nothing more.
            var quiet = new System.IO.Pipelines.Pipe();
            // The pipe's writer is never completed, so after four bytes the stream blocks instead
            // of ending.
            quiet.Writer.WriteAsync("hell"u8.ToArray()).AsTask().Wait();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(quiet.Reader.AsStream()) { Headers = { ContentLength = 11 } } };
        });
        // A 300 ms request timeout makes the stall show quickly, and a zero network pause resumes
        // at once.
        var transfer = new MediaTransfer(new HttpClient(fake), () => new Uri("http://media.test/"), _ => Task.FromResult(""), new PreferencePendingUploads(new Prefs()))
            { RequestTimeout = TimeSpan.FromMilliseconds(300), NetworkPause = TimeSpan.Zero };
        var file = Path.Combine(dir, "clip.mp4");

        await transfer.DownloadAsync("media", "clip.mp4", file).WaitAsync(TimeSpan.FromSeconds(10));

        // The file joins the four bytes from the stalled read with the seven from the ranged one.
        Assert.Equal("hello world", File.ReadAllText(file));
    }

    // ───── job 11: billing and entitlements ─────

    static readonly Ed25519PrivateKeyParameters TestKey = new(new SecureRandom());

    /// <summary>
    /// Signs the UTF-8 payload with Ed25519 and stores the signature in base64 beside the payload.
    /// </summary>
    static SignedEntitlement Sign(string payload, Ed25519PrivateKeyParameters key)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        var bytes = Encoding.UTF8.GetBytes(payload);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return new SignedEntitlement { Payload = payload, Signature = Convert.ToBase64String(signer.GenerateSignature()) };
    }

    /// <summary>
    /// A Pro grant for the test user with an expiry far ahead, so only the signature decides
    /// whether it counts.
    /// </summary>
    static string ProPayload => $$"""{"user":"{{Me}}","plan":"pro","until":"2999-01-01T00:00:00Z"}""";

    /// <summary>
    /// Every HTTP call throws, the environment lookup returns null and the app is not local, so
    /// billing sees no server and no overrides.
    /// </summary>
    static async Task<(Cloud, Billing, Prefs)> Offline(Prefs? prefs = null)
    {
        var none = new Fake((_, _) => throw new HttpRequestException("no server"));
        var cloud = new Cloud(Client(none));
        await cloud.StartAsync();
        prefs ??= new Prefs();
        var billing = new Billing(cloud, new HttpClient(none), prefs, environment: _ => null, isLocal: () => false);
        return (cloud, billing, prefs);
    }

    [Fact]
    public async Task With_no_billing_server_the_app_is_on_the_free_plan()
    {
        var (_, billing, _) = await Offline();

        // The refresh fails without throwing out of the test, and the plan stays Free.
        await billing.RefreshAsync();

        Assert.Equal(Plan.Free, billing.Plan);
        // Upgrade holds the reason from the last refused check: ForFeature after the 4K check,
        // SignIn after the launch-film check.
        Assert.False(billing.Allows(Feature.Export4K));
        Assert.Equal(new UpgradeReason.ForFeature(Feature.Export4K), billing.Upgrade);
        Assert.False(billing.AllowsExport(2160));
        Assert.False(billing.Allows(Feature.LaunchFilm));
        Assert.IsType<UpgradeReason.SignIn>(billing.Upgrade);
        await Assert.ThrowsAsync<BillingFailure>(() => billing.CheckoutAsync(Plan.Pro, yearly: false));
    }

    [Fact]
    public async Task An_entitlement_not_signed_by_the_pinned_key_grants_nothing()
    {
        // The entitlement is signed with a random key rather than the pinned one.
        var forged = Sign(ProPayload, TestKey);
        var testKey = TestKey.GeneratePublicKey().GetEncoded();

        // Verification passes only when the matching key is supplied; with the default pinned key,
        // a changed payload or an empty signature it gives null.
        Assert.Equal(Plan.Pro, Entitlements.Verify(forged.Payload, forged.Signature, testKey)!.Plan);
        Assert.Null(Entitlements.Verify(forged.Payload, forged.Signature));
        Assert.Null(Entitlements.Verify(forged.Payload.Replace("pro", "team"), forged.Signature, testKey));
        Assert.Null(Entitlements.Verify(ProPayload, ""));
        // Even with the right key, an entitlement for a different user id is rejected.
        Assert.Null(Entitlements.Current(forged.ToJson(), Guid.NewGuid(), DateTimeOffset.UtcNow, testKey));

        var prefs = new Prefs();
        // A forged grant in stored prefs must leave both the instance plan and the static
        // Billing.Current at Free.
        prefs.Set("billingEntitlement", forged.ToJson());
        var (_, billing, _) = await Offline(prefs);
        Assert.Equal(Plan.Free, billing.Plan);
        Assert.Equal(Plan.Free, Billing.Current);
    }

    [Fact]
    public void Plans_rank_cheapest_first_and_a_bad_catalog_is_ignored()
    {
        Assert.Equal(Plan.Pro, FeatureInfo.Unlocks(Feature.Export4K));
        Assert.Equal(Plan.Creator, FeatureInfo.Unlocks(Feature.Export2K));
        Assert.Equal(Feature.StorageSpace, FeatureInfo.FromRaw("storage"));
        Assert.Null(FeatureInfo.FromRaw("nothing"));

        // The catalog is static, so the test loads defaults, applies a partial update, and resets
        // afterwards for later tests; the test expects Pro's built-in credit figure to remain.
        PlanCatalog.Load(null);
        PlanCatalog.Update("""{"pro":{"credits":1}}""");
        Assert.Equal(150, PlanCatalog.Numbers(Plan.Pro).Credits);
        PlanCatalog.Reset();
    }

    [Fact]
    public async Task A_signed_out_visitor_records_three_films_then_is_asked_to_sign_in()
    {
        var (cloud, billing, prefs) = await Offline();
        // With this setup one take is allowed; after Recorded the next check is refused and the
        // upgrade reason asks the visitor to sign in to record.
        var quota = new RecordingQuota(prefs, () => 2);

        Assert.True(quota.MayRecord(cloud, billing));
        quota.Recorded();

        Assert.False(quota.MayRecord(cloud, billing));
        Assert.IsType<UpgradeReason.SignInToRecord>(billing.Upgrade);
    }

    // ───── job 12: updates ─────

    const string Feed = """
        <rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>
        <item><sparkle:version>10</sparkle:version><sparkle:shortVersionString>1.0</sparkle:shortVersionString>
          <enclosure url="https://u/10.zip" length="1"/></item>
        <item><title>beta</title><sparkle:version>beta</sparkle:version></item>
        <item><description><![CDATA[<h3>New</h3><li data-try="library">LIB-1: shared library</li><h3>Fixed</h3><li>a crash on export</li>]]></description>
          <enclosure url="https://u/12.zip" length="5" sparkle:version="12" sparkle:shortVersionString="1.2" sha256="HASH"/></item>
        </channel></rss>
        """;

    [Fact]
    public void The_appcast_offers_the_newest_build_and_a_download_must_match_its_hash()
    {
        var file = Path.Combine(dir, "a.zip");
        File.WriteAllText(file, "hello");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hello")));
        // The placeholder is replaced with the real hex SHA-256 of the file contents, so Verify
        // can succeed against that item.
        var items = Appcast.Parse(Feed.Replace("HASH", hash));

        // The item whose version is not numeric is dropped, and builds come back newest first; the
        // newest takes its version from enclosure attributes.
        Assert.Equal(new[] { 12, 10 }, items.Select(i => i.Build));
        var newest = Appcast.Newest(items, 10)!;
        // The note's identifier is split off, its text capitalised and its data-try value kept as
        // the target.
        Assert.Equal(new ReleaseNote(ReleaseNoteKind.New, "LIB-1", "Shared library", null, "library"), newest.Notes[0]);
        Assert.Equal(1, WhatsNewContent.Between(items, 10, 12)!.Count(ReleaseNoteKind.Fixed));
        // A client already on build 12 is offered nothing.
        Assert.Null(Appcast.Newest(items, 12));
        // Malformed XML gives an empty list rather than an exception.
        Assert.Empty(Appcast.Parse("<rss><item>"));

        // The five-byte file matches both the hash and the length. A zeroed hash, a wrong length,
        // or the older item with no hash each fail.
        Assert.True(Appcast.Verify(file, newest));
        Assert.False(Appcast.Verify(file, newest with { Sha256 = new string('0', 64) }));
        Assert.False(Appcast.Verify(file, newest with { Length = 6 }));
        Assert.False(Appcast.Verify(file, items[1]));
    }

    [Fact]
    public void A_note_with_two_try_tokens_still_reads()
    {
        // The note carries two try tokens; the expected note keeps only the first as its target.
        var (html, _) = ReleaseFeed.NotesToHtml("## New\n- Shared library [try: library] [try: teams]", "https://m.test", _ => null);

        var note = Assert.Single(ReleaseNotes.Parse(html));
        Assert.Equal(("Shared library", "library"), (note.Text, note.Target));
    }

    [Fact]
    public void The_policy_forces_old_builds_and_a_late_answer_keeps_a_finished_download()
    {
        // A build below minimumBuild must update to the latest version; build 11 is not forced,
        // and a non-numeric minimum makes the whole policy null.
        var policy = UpdatePolicy.Parse("""{"minimumBuild":11,"latestVersion":"1.2"}""")!;
        Assert.Equal("1.2", policy.RequiredFor(10));
        Assert.Null(policy.RequiredFor(11));
        Assert.Null(UpdatePolicy.Parse("""{"minimumBuild":"x"}"""));

        // Once a download is ready, later Found and NotFound answers keep it Ready; only Failed
        // drops it back to Available.
        var tracker = new UpdateTracker();
        tracker.Downloaded("1.2");
        tracker.Found("1.2");
        tracker.NotFound();
        Assert.Equal(UpdateStage.Ready, tracker.Stage);
        tracker.Failed("1.2");
        Assert.Equal(UpdateStage.Available, tracker.Stage);
    }

    // ───── job 13: crash reports ─────

    [Fact]
    public void Crash_reports_are_kept_newest_first_rotated_and_marked_reviewed()
    {
        // keep: 2 means saving a third report rotates out the oldest.
        var store = new CrashStore(Path.Combine(dir, "crashes"), keep: 2);
        var t = DateTimeOffset.Now;
        foreach (var i in new[] { 1, 2, 3 })
            store.Save(new CrashReport { Id = $"r{i}", Time = t.AddSeconds(i) });
        // A malformed report file in the same folder must be skipped, not break listing.
        File.WriteAllText(Path.Combine(store.Directory, "crash-00000000-000000000-bad.json"), "{not json");

        Assert.Equal(new[] { "r3", "r2" }, store.All().Select(r => r.Id));
        store.MarkReviewed("r3");
        Assert.Equal("r2", Assert.Single(store.Pending()).Id);
        // Deleting r2 leaves r3, which is still listed even though it was marked reviewed.
        store.Delete("r2");
        Assert.Equal("r3", Assert.Single(store.All()).Id);
    }

    [Fact]
    public void A_crash_report_keeps_the_inner_failure_and_no_secrets()
    {
        // The message mixes a bearer token, an email address and a home path, all of which the
        // report must not keep verbatim.
        var inner = new InvalidOperationException("Bearer abcdefghijklmnop failed for ada@example.com at /home/ada/x");
        // The failure is wrapped in an AggregateException; the report is expected to describe the
        // inner exception's type.
        var report = CrashReport.FromException("export", new AggregateException(inner), "", "1.2", "linux", "x64", []);

        Assert.Equal(typeof(InvalidOperationException).FullName, report.Type);
        Assert.DoesNotContain("abcdefghijklmnop", report.Message);
        Assert.DoesNotContain("ada@example.com", report.Message);
        // The token is replaced by a placeholder in the message, and emails are masked in the
        // report's full text.
        Assert.Contains("Bearer <token>", report.Message);
        Assert.Contains("<email>", report.Text());
    }
}
