using System.Text.Json.Nodes;
using Alletra.App;

namespace Alletra.App.Tests;

/// <summary>The start, general settings, updates and crash reports: the parts that run without the
/// Windows runtime, through the App's own classes.</summary>
public class StartTests
{
    static readonly string crashes = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "alletra-start-" + Guid.NewGuid().ToString("N"))).FullName;

    static StartTests()
    {
        // Settings and the crash store are process-wide; point them at scratch folders before first use.
        if (Environment.GetEnvironmentVariable("ALLETRA_SETTINGS") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ALLETRA_SETTINGS", Path.Combine(crashes, "settings.json"));
        Environment.SetEnvironmentVariable("ALLETRA_CRASHES", crashes);
    }

    static JsonObject SettingsFile() =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("ALLETRA_SETTINGS")!))!;

    // The start and 36 general settings: values are written to the JSON file as they change.
    [Fact]
    public void SettingsAreSavedToTheFileAndReadBack()
    {
        Settings.LaunchOpensRecorder = true;
        Settings.Countdown = 5;
        Assert.True(Settings.LaunchOpensRecorder);
        Assert.Equal(5, Settings.Countdown);
        var file = SettingsFile();
        Assert.Equal("recorder", (string?)file["launchOpens"]);
        Assert.Equal(5, (int?)file["countdown"]);

        Settings.LaunchOpensRecorder = false;
        Assert.Equal("start", (string?)SettingsFile()["launchOpens"]);
        Assert.False(Settings.LaunchOpensRecorder);
    }

    [Fact]
    public void AStoredValueOfTheWrongTypeGivesTheFallback()
    {
        Settings.Set("start.test.kind", "not a number");
        Assert.Equal(7, Settings.Get("start.test.kind", 7));
        Settings.Remove("start.test.kind");
        Assert.False(Settings.Has("start.test.kind"));
        Assert.Null(Settings.Get<string>("start.test.kind"));
    }

    // 37 updates: only an absolute http(s) feed turns updates on.
    [Fact]
    public void UpdatesNeedAnHttpFeed()
    {
        var before = Environment.GetEnvironmentVariable("ALLETRA_UPDATE_FEED");
        try
        {
            Environment.SetEnvironmentVariable("ALLETRA_UPDATE_FEED", "ftp://example.com/appcast.xml");
            Assert.False(Updates.Shared.Enabled);
            Environment.SetEnvironmentVariable("ALLETRA_UPDATE_FEED", "https://example.com/appcast.xml");
            Assert.True(Updates.Shared.Enabled);
            Assert.Equal("Install…", UI.UpdateText.Button(Updates.Shared, "9.9.9"));
        }
        finally { Environment.SetEnvironmentVariable("ALLETRA_UPDATE_FEED", before); }
    }

    // 37 updates: a failed install that ZalmeRel wrote to result.json is reported on the next start, once.
    [Fact]
    public void AFailedInstallFromTheUpdaterIsReportedOnceAtStart()
    {
        Environment.SetEnvironmentVariable("ALLETRA_UPDATES", crashes);
        var result = Path.Combine(crashes, "result.json");
        File.WriteAllText(result, """{"ok":false,"version":"2.0","message":"The update package is missing.","at":"2026-01-01T00:00:00Z"}""");
        Updates.Shared.Start(null!);
        Assert.Equal("The update package is missing.", Updates.Shared.Problem);
        Assert.False(File.Exists(result));
    }

    // 37 What's New: the first run only records the build, so a fresh install shows no changelog.
    [Fact]
    public async Task TheFirstRunRecordsTheBuildAndShowsNothing()
    {
        Settings.Remove("whatsNew.seenBuild");
        await WhatsNew.LoadAsync();
        Assert.Equal(Updates.Build, Settings.Get("whatsNew.seenBuild", -1));
        Assert.True(WhatsNew.PresentIfCalm());
    }

    // 38 crash reports: a failure becomes one pending card; an echo of it is dropped.
    [Fact]
    public void AFailureIsSavedOnceAsAPendingReport()
    {
        var report = CrashLog.Fatal("start test", new InvalidOperationException("boom"), null);
        Assert.NotNull(report);
        Assert.Null(CrashLog.Fatal("start test", new InvalidOperationException("echo"), null));
        var pending = CrashLog.Store.Pending();
        Assert.Contains(pending, r => r.Id == report!.Id && r.Message == "boom");
        CrashLog.Store.MarkReviewed(report!.Id);
        Assert.DoesNotContain(CrashLog.Store.Pending(), r => r.Id == report.Id);
    }

    [Fact]
    public void HandledErrorsGoToTheLogInTheCrashFolder()
    {
        CrashLog.Write("start log", new TimeoutException("slow"));
        var log = File.ReadAllText(Path.Combine(crashes, "crash.log"));
        Assert.Contains("start log", log);
        Assert.Contains("slow", log);
    }
}
