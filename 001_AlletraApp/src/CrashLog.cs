using Alletra.Core;
using System.Diagnostics;
using Microsoft.UI.Xaml;

namespace Alletra.App;

/// Nothing was telling us when the app fell over. An exception that escaped to
/// the message loop killed the process with no trace.
///
/// This writes to a log file rather than showing a dialog: the most likely
/// thing to fail during a crash is the UI, so the record of it has to live
/// where the UI isn't.
internal static class CrashLog {
    /// Where the crash cards live: the folder given in ALLETRA_CRASHES, a temp
    /// folder under UI tests, otherwise the app's own, so tests cannot touch the
    /// installed app's cards.
    public static string Folder {
        get {
            // ALLETRA_CRASHES takes precedence even under UI tests.
            var given = Environment.GetEnvironmentVariable("ALLETRA_CRASHES");
            return given is { Length: > 0 } ? given
                : UiTest.Active ? Path.Combine(Path.GetTempPath(), "alletra-uitest-crashes")
                : Path.Combine(Root, "Crashes");
        }
    }

    /// The persistence beneath the cards, carrying the limit policy. An unbounded
    /// card store would be the failure mode of diagnostics, so there is one set
    /// place for the number.
    private static CrashStore store;
    /// <summary>
    /// Created on first use, so Folder is read then. Changing ALLETRA_CRASHES later has no effect. 20
    /// is the card limit passed to the store.
    /// </summary>
    public static CrashStore Store => store ??= new CrashStore(Folder, 20);

    /// Where the log is written. Its own folder when one is given in
    /// ALLETRA_CRASHES, so tests cannot touch the installed app's log.
    public static string LogFile {
        get {
            var given = Environment.GetEnvironmentVariable("ALLETRA_CRASHES");
            // Unlike Folder, UI tests without ALLETRA_CRASHES still write to the app's own log.
            return given is { Length: > 0 }
                ? Path.Combine(given, "crash.log")
                : Path.Combine(Root, "crash.log");
        }
    }

    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra");
    private static readonly object gate = new();

    /// Cap the log so a loop can't fill the disk. 1MB is thousands of lines,
    /// enough to see the pattern of a recurring one.
    private const long LogLimit = 1_000_000;

    private static string Version => Updates.VersionText;
    private static string Os => Environment.OSVersion.VersionString;
    private static string Arch => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();

    public static void Hook(Microsoft.UI.Xaml.Application app) {
        // On the UI thread. The message text is almost always the useful part, and
        // without it the file is as undebuggable as a dialog is unusable.
        app.UnhandledException += (_, e) => {
            Write("UI thread", e.Exception, e.Message);
            // Logged first, so a failing card save still leaves a line in the log.
            Fatal("UI thread", e.Exception, e.Message);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => {
            var ex = e.ExceptionObject as Exception;
            Write("AppDomain", ex, null);
            // Only a terminating exception makes a card. When the thrown object isn't an
            // Exception, its text stands in as the message.
            if (e.IsTerminating) Fatal("AppDomain", ex, ex is null ? e.ExceptionObject?.ToString() : null);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Write("Unobserved task", e.Exception, null);

        // Handled exceptions as well as fatal ones. Some areas are designed to
        // catch and continue, which is exactly why a failure there is invisible
        // otherwise: the app keeps going and the cause is gone.
        if (Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1")
            AppDomain.CurrentDomain.FirstChanceException += (_, e) => {
                // These SharpGen errors are skipped because they would flood the trace.
                if (e.Exception is SharpGen.Runtime.SharpGenException d
                    && d.Message.Contains("ATTRIBUTENOTFOUND")) return;
            // Runs for every thrown exception, caught or not, so it's only turned on when
            // ALLETRA_TRACE is exactly "1".
            Write("first chance", e.Exception, Environment.StackTrace);
            };

        BeginSession();
    }

    /// Start noticing if this run dies without reporting: write the marker and its
    /// breadcrumbs now, keep them on the once-a-second re-save, and clear the thread
    /// only when the process is leaving in an orderly way.
    private static void BeginSession() {
        try {
            var pid = Environment.ProcessId;
            CrashSession.Begin(Store, pid, Version, Os, Arch, IsAlletra);
            // An orderly exit clears the session, so the next start reports nothing.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => EndSession();
            // -1 never matches a breadcrumb version, so the first tick always saves.
            long saved = -1;
            heartbeat = new System.Threading.Timer(_ => {
                try {
                    var version = Core.Breadcrumbs.Version;
                    // Re-saves only when the breadcrumbs changed since the last tick, every 1.5 s.
                    if (version == saved) return;
                    saved = version;
                    CrashSession.Update(Store, pid, Version, Os, Arch);
                } catch (Exception) { }
            }, null, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.5));
        } catch (Exception e) { Write("crash session", e, null); }
    }

    /// Ends the session so no later exit is read as a death: the next start finds
    /// nothing and sends nothing.
    public static void EndSession() {
        try {
            heartbeat?.Dispose();
            heartbeat = null;
            CrashSession.End(Store);
        } catch (Exception) { }
    }

    private static System.Threading.Timer heartbeat;

    private static bool IsAlletra(int pid) {
        try {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited
                && process.ProcessName.Equals("Alletra", StringComparison.OrdinalIgnoreCase);
        } catch (Exception e) when (e is ArgumentException
                                     or InvalidOperationException
                                     or System.ComponentModel.Win32Exception) {
            // PID reuse is not evidence of a crash, and an unopenable process is
            // treated the same.
            return false;
        }
    }

    private static int fatalSaved;

    /// Report an unhandled failure as a single compact card in the crash store,
    /// and end the session so the same death isn't reported again on the next start.
    public static CrashReport Fatal(string where, Exception exception, string message, bool once = true) {
        // Two unrelated failures both route through here in quick succession (a
        // native crash and the .NET stack overflow it triggers), which wrote two
        // cards for one event. The first one already carries the breadcrumbs;
        // the echo is noise, so a second card is dropped even when the two had
        // different wording. once=false lets the recorder's watchdog report a
        // second, distinct hang without that cap getting in the way.
        if (once && Interlocked.Exchange(ref fatalSaved, 1) == 1) return null;
        try {
            var report = CrashReport.FromException(where, exception, message, Version, Os, Arch);
            Store.Save(report);
            // Ends the session after the card is saved, so the next start doesn't report the same
            // death as a silent one.
            heartbeat?.Dispose();
            heartbeat = null;
            CrashSession.End(Store);
            return report;
        } catch (Exception) {
            // If reporting itself fails there is nowhere left to put it.
            return null;
        }
    }

    public static void Write(string where, Exception exception, string message = null) {
        try {
            Core.Breadcrumbs.Add("error: " + where);
            lock (gate) {
                var file = LogFile;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                // Once past LogLimit, the log moves to crash.old.log, replacing the previous one.
                // At most about two files' worth of text is kept.
                if (System.IO.File.Exists(file) && new FileInfo(file).Length > LogLimit)
                    System.IO.File.Move(file, System.IO.Path.ChangeExtension(file, ".old.log"), overwrite: true);
                // Scrubbed at the write, so nothing sensitive reaches the file.
                var redacted = CrashScrub.Text(
                    $"{where}: {message}\n{exception}");
                System.IO.File.AppendAllText(file,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {redacted}\n\n");
            }
        } catch (Exception) { /* the log is best-effort; don't let it take the app down */ }
    }
}
