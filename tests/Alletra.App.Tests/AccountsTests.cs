using Alletra.App;
using Alletra.App.Accounts;
using Alletra.App.Claude;
using Alletra.App.UI;
using Alletra.App.UI.BrandViews;
using Alletra.App.UI.Library;
using Alletra.App.UI.Onboarding;
using Alletra.Core;

namespace Alletra.App.Tests;

/// <summary>Onboarding, library, accounts, sharing, teams, plans, AI providers and alletra:// links:
/// the parts that run without the Windows runtime, through the App's own classes.</summary>
public class AccountsTests
{
    static AccountsTests()
    {
        // Settings and the cloud are process-wide; point them at a scratch file and an offline cloud.
        if (Environment.GetEnvironmentVariable("ALLETRA_SETTINGS") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ALLETRA_SETTINGS", Scratch("settings.json"));
        Cloud.Factory ??= () => new Cloud(new CloudClient(new HttpClient(), () => new Uri("http://127.0.0.1:9"),
            () => "anon", new MemorySessionStore()));
    }

    static string Scratch(string name)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alletra-accounts-" + Guid.NewGuid().ToString("N")));
        return Path.Combine(folder.FullName, name);
    }

    // 1 first-run onboarding: the permission step counts what is allowed, and keys are the app's own switch.
    [Fact]
    public void OnboardingPermissionsCountWhatIsAllowedAndKeysTurnOnInTheApp()
    {
        PermissionProbe.Override(PermissionProbe.Kind.Microphone, PermissionState.Granted);
        PermissionProbe.Override(PermissionProbe.Kind.Camera, PermissionState.Denied);
        Settings.CaptureKeys = false;
        var permissions = new Permissions();
        Assert.True(permissions.RequiredOk);
        Assert.Equal(2, permissions.Allowed);
        permissions.AllowKeys();
        Assert.Equal(PermissionState.Granted, permissions.Keys);
        Assert.Equal(3, permissions.Allowed);
    }

    // 1 first-run onboarding: Welcome's button moves into the steps, and only Try's button begins.
    [Fact]
    public void OnboardingWelcomeMovesOnAndTryBegins()
    {
        Assert.Equal(OnboardingFlow.Advance.Next, OnboardingFlow.PrimaryAction(OnboardingStep.Welcome, null, false, null, false));
        Assert.Equal(OnboardingFlow.Advance.Begin, OnboardingFlow.PrimaryAction(OnboardingStep.Try, MakeIntent.Record, false, null, true));
    }

    // 2 library: "play last export" finds the newest export only while the file is still there.
    [Fact]
    public void LastExportIsRememberedUntilItsFileIsGone()
    {
        var project = Scratch("Take.alletra");
        var export = Scratch("Take.mp4");
        File.WriteAllText(export, "mp4");
        ExportHistory.Record(project, export);
        Assert.Equal(export, ExportHistory.Last(project));
        File.Delete(export);
        Assert.Null(ExportHistory.Last(project));
    }

    // 2 library: a take lists under its own name with its video and a launch film is marked; a folder
    // with no project.json is not a project.
    [Fact]
    public void LibraryListsATakeByItsNameAndSkipsAFolderWithNoProject()
    {
        var folder = Path.GetDirectoryName(Scratch("x"))!;
        var take = Directory.CreateDirectory(Path.Combine(folder, "Demo.alletra")).FullName;
        File.WriteAllText(Path.Combine(take, "project.json"), "{\"name\":\"Launch day\",\"launch\":{}}");
        File.WriteAllText(Path.Combine(take, "recording.mp4"), "");
        var summary = LibraryStore.LoadOne(take);
        Assert.Equal("Launch day", summary?.Name);
        Assert.True(summary!.HasVideo && summary.IsFilm);
        Assert.Null(LibraryStore.LoadOne(Directory.CreateDirectory(Path.Combine(folder, "Empty.alletra")).FullName));
    }

    // 22 batch export: an empty project is estimated as one second, and estimates add up.
    [Fact]
    public void BatchEstimateAddsProjectsAndCountsAnEmptyOneAsOneSecond()
    {
        var options = new ExportOptions();
        ProjectSummary P(double seconds) => new("p", "p", DateTime.Now, seconds, false, true);
        var one = BatchExport.Estimate([P(1)], options);
        Assert.Equal(one, BatchExport.Estimate([P(0)], options));
        var two = BatchExport.Estimate([P(1), P(1)], options);
        Assert.Equal(one.Bytes * 2, two.Bytes, 6);
        Assert.Equal(one.Seconds * 2, two.Seconds, 6);
    }

    // 28 brand kit: an import fills a placeholder name and only well-formed colours.
    [Fact]
    public void BrandImportTakesThePlaceholderNameAndOnlyWellFormedColours()
    {
        var brand = new BrandProfile { Name = "New brand" };
        var text = brand.Colors.Text;
        var found = new BrandImport.Found { Name = "Acme" };
        found.Colors["accent"] = "#12abef";
        found.Colors["text"] = "#fff";
        var taken = BrandImport.Apply(found, brand);
        Assert.Equal(new[] { "name", "1 colours" }, taken);
        Assert.Equal("Acme", brand.Name);
        Assert.Equal("#12ABEF", brand.Colors.Accent);
        Assert.Equal(text, brand.Colors.Text);
    }

    // 29 sign in: a sign-in link that comes back with an error is reported, not swallowed.
    [Fact]
    public async Task SignInLinkWithAnErrorIsReportedToTheSignInView()
    {
        string? failed = null;
        bool? signedIn = null;
        void Fail(string m) => failed = m;
        void Done(bool reset) => signedIn = reset;
        DeepLinks.LinkFailed += Fail;
        DeepLinks.SignedInByLink += Done;
        try { await DeepLinks.HandleAsync(new Uri("alletra://auth-callback#error_description=Email+link+is+invalid+or+has+expired")); }
        finally { DeepLinks.LinkFailed -= Fail; DeepLinks.SignedInByLink -= Done; }
        Assert.False(string.IsNullOrEmpty(failed));
        Assert.Null(signedIn);
    }

    // 30 account: signed out, the account page shows the one signed-out state.
    [Fact]
    public void AccountPageReadsSignedOutWithNoSession()
    {
        Assert.False(Cloud.Shared.IsSignedIn);
        Assert.Equal("out", AccountPage.Key(Cloud.Shared));
    }

    // 31 sharing: an upload in progress is remembered across restarts and forgotten once done.
    [Fact]
    public void PendingShareUploadSurvivesARestartUntilCleared()
    {
        var path = Scratch("recording.mp4");
        new PreferencePendingUploads(new SettingsPreferences()).Set(path, new PendingUpload { UploadId = "u1", Size = 42 });
        var again = new PreferencePendingUploads(new SettingsPreferences());
        Assert.Equal("u1", again.Get(path)?.UploadId);
        again.Set(path, null);
        Assert.Null(new PreferencePendingUploads(new SettingsPreferences()).Get(path));
    }

    // 32 team workspace: alletra://project/{id} asks for that team project by id.
    [Fact]
    public async Task ProjectLinkAsksForTheTeamProjectById()
    {
        var id = Guid.NewGuid();
        Guid? asked = null;
        void Ask(Guid g) => asked = g;
        DeepLinks.ProjectRequested += Ask;
        try { await DeepLinks.HandleAsync(new Uri($"alletra://project/{id}")); }
        finally { DeepLinks.ProjectRequested -= Ask; }
        Assert.Equal(id, asked);
    }

    // 34 plans: with no billing server, a cached entitlement that is not signed unlocks nothing.
    [Fact]
    public void UnsignedCachedEntitlementLeavesTheFreePlan()
    {
        var prefs = new SettingsPreferences();
        prefs.Set("billingEntitlement", "{\"plan\":\"pro\",\"user\":null}");
        var billing = new Billing(Cloud.Shared, new HttpClient(), prefs, isLocal: () => false);
        Assert.Equal(Plan.Free, billing.Plan);
        Assert.False(billing.IsPaid);
    }

    // 35 AI providers: a key and the choice of how AI is paid for persist in the App's stores.
    [Fact]
    public void ProviderKeyAndCreditChoicePersistInTheAppStores()
    {
        Environment.SetEnvironmentVariable("ALLETRA_SECRETS", Scratch("secrets.json"));
        var model = new IntegrationsModel(CredentialStore.Create(), new SettingsPreferences());
        model.SaveKey(IntegrationProvider.Gemini, "  gm-key-1234  ");
        model.CreditChoice = ClaudeCreditChoice.Credits;
        var again = new IntegrationsModel(CredentialStore.Create(), new SettingsPreferences());
        Assert.Equal("gm-key-1234", again.PersonalKey(IntegrationProvider.Gemini));
        Assert.Equal(ClaudeCreditChoice.Credits, again.CreditChoice);
        again.SaveKey(IntegrationProvider.Gemini, " ");
        Assert.False(new IntegrationsModel(CredentialStore.Create(), new SettingsPreferences()).HasPersonalKey(IntegrationProvider.Gemini));
    }

    // 39 alletra:// links: a listener that fails turns into a message for the person, not an escape.
    [Fact]
    public async Task AJoinLinkWhoseListenerFailsIsReportedAsALinkFailure()
    {
        string? failed = null;
        void Throw(string c) => throw new InvalidOperationException("no settings window");
        void Fail(string m) => failed = m;
        DeepLinks.InviteReceived += Throw;
        DeepLinks.LinkFailed += Fail;
        try { await DeepLinks.HandleAsync(new Uri("alletra://join/abcd")); }
        finally { DeepLinks.InviteReceived -= Throw; DeepLinks.LinkFailed -= Fail; }
        Assert.False(string.IsNullOrEmpty(failed));
    }

    // The start: OnLaunched's TeamProjectsHost.Wire takes a project link; signed out, it asks to sign in.
    [Fact]
    public async Task TheStartsWiringHandsAProjectLinkToTheTeamProjectsHost()
    {
        Environment.SetEnvironmentVariable("ALLETRA_SECRETS", Scratch("secrets.json"));
        await Cloud.Shared.StartAsync();
        TeamProjectsHost.Wire();
        await DeepLinks.HandleAsync(new Uri($"alletra://project/{Guid.NewGuid()}"));
        Assert.Equal("Sign in to open this project.", TeamProjectsHost.Error);
    }

    // 39 alletra:// links: a join link hands its code, upper-cased, to whoever takes invitations.
    [Fact]
    public async Task JoinLinkHandsOnTheInviteCode()
    {
        string? code = null;
        void Take(string c) => code = c;
        DeepLinks.InviteReceived += Take;
        try { await DeepLinks.HandleAsync(new Uri("alletra://join/abcd-1234")); }
        finally { DeepLinks.InviteReceived -= Take; }
        Assert.Equal("ABCD-1234", code);
    }
}
