namespace Alletra.App;

/// <summary>The UI test's "crash" command: writes a report as a real failure does, or shows, reviews or counts the store.</summary>
internal static class CrashTest
{
    public static void Run(string arg, Action<string> say)
    {
        switch (arg.Trim())
        {
            case "fatal":
                // once: false, so a test can write several reports in one run.
                var report = CrashLog.Fatal("crash test", new InvalidOperationException("crash test"), null, once: false);
                say(report is null ? "crash fatal FAILED: nothing saved" : "crash fatal " + report.Id);
                break;
            case "show":
                UI.CrashReportWindow.ShowPending();
                say("crash show");
                break;
            case "review":
                CrashLog.Store.MarkAllReviewed();
                say("crash review");
                break;
            default:
                say($"crash reports {CrashLog.Store.All().Count}, pending {CrashLog.Store.Pending().Count}");
                break;
        }
    }
}
