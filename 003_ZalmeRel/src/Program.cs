using System.Diagnostics;
using System.Text.Json;
using Alletra.Core;

namespace ZalmeRel;

/// <summary>
/// Installs a downloaded Alletra build. Runs as its own process so the update can
/// replace the very files Alletra itself is running from.
/// </summary>
/// <remarks>
/// Arguments: <c>--pid</c> (the Alletra to wait for), <c>--install</c> (the folder to update),
/// <c>--package</c> (the downloaded zip), <c>--version</c>, <c>--result</c> (where to report),
/// <c>--log</c> (where to log) and <c>--relaunch</c> (start Alletra again afterwards).
/// Exit code 0 means the install worked.
/// </remarks>
static class Program
{
    static int Main(string[] args)
    {
        // Trailing separators are trimmed so the ".new" and ".old" siblings are built next to the
        // folder rather than inside it.
        string install = Arg("--install", args).TrimEnd('\\', '/');
        if (install.Length > 0) install = Path.GetFullPath(install);
        string package = Arg("--package", args);
        string version = Arg("--version", args);
        string outcome = Arg("--result", args);
        string log = Arg("--log", args);
        bool relaunch = args.Contains("--relaunch");
        // A missing or unparsable pid leaves 0, which skips the wait for the running process.
        _ = int.TryParse(Arg("--pid", args), out int pid);

        // Exit code 1 covers a missing package, a failed start of the new build and any exception;
        // 3 means the running copy never quit.
        if (install.Length == 0 || !File.Exists(package))
        {
            Fail("The update package is missing.");
            return 1;
        }

        string next = install + ".new";
        bool swapped = false;
        string old = install + ".old";

        try
        {
            Log($"updating {install} to {version} from {package}");

            // Alletra has to be closed before its folder can change under it. Give it a
            // little while instead of killing it.
            if (pid > 0)
            {
                try
                {
                    using var running = Process.GetProcessById(pid);
                    // On timeout nothing on disk has been touched yet, so returning here leaves
                    // the install as it was.
                    if (!running.WaitForExit(TimeSpan.FromSeconds(90)))
                    {
                        Fail("Alletra didn't quit, so the update was not installed.");
                        return 3;
                    }
                }
                catch (ArgumentException) { /* already gone */ }
            }

            // The last process to exit sometimes hasn't released its files yet.
            Thread.Sleep(600);

            InstallSwap.Extract(package, next);
            InstallSwap.Apply(install, next, old,
                path => File.Exists(Path.Combine(path, "Alletra.exe")));
            swapped = true;

            Log("swapped");

            if (relaunch)
            {
                var start = new ProcessStartInfo(Path.Combine(install, "Alletra.exe"))
                {
                    WorkingDirectory = install,
                    UseShellExecute = false
                };
                using var started = Process.Start(start);
                // A zero exit code inside 8 seconds, or a build still running at 8 seconds, counts
                // as success; only a non-zero exit within that window triggers the rollback.
                if (started is not null && started.WaitForExit(TimeSpan.FromSeconds(8)) && started.ExitCode != 0)
                {
                    Log($"the new build exited with {started.ExitCode}; going back");
                    InstallSwap.Restore(install, old);
                    Fail("The new version couldn't start, so the previous one was put back.");

                    // Bring the old one back up so the user is never left with nothing.
                    Process.Start(new ProcessStartInfo(Path.Combine(install, "Alletra.exe"))
                    {
                        WorkingDirectory = install,
                        UseShellExecute = false
                    });
                    return 1;
                }
            }

            Finish(true, $"Updated to Alletra {version}.");
            return 0;
        }
        catch (Exception ex)
        {
            Log("error: " + ex);
            // Once the swap has completed, the old folder is left as it is; before that point,
            // Restore is attempted so a half-applied swap doesn't leave the install folder broken.
            if (!swapped)
            {
                try { InstallSwap.Restore(install, old); }
                catch (Exception restore) { Log("restore failed: " + restore.Message); }
            }
            // The extracted folder is removed on every failure; an IOException here is ignored so
            // the result file is still written.
            try { if (Directory.Exists(next)) Directory.Delete(next, true); }
            catch (IOException) { }

            Fail(ex.Message);

            // Relaunches only when the swap never completed and an executable is still present, so
            // a failed update still leaves a running copy when one was asked for.
            if (relaunch && !swapped && File.Exists(Path.Combine(install, "Alletra.exe")))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(install, "Alletra.exe"))
                    {
                        WorkingDirectory = install,
                        UseShellExecute = false
                    });
                }
                catch (Exception) { }
            }

            return 1;
        }

        static string Arg(string name, string[] all)
        {
            int i = Array.IndexOf(all, name);
            // A flag given as the last argument, with no value after it, reads as empty, just like
            // an absent one.
            return i >= 0 && i + 1 < all.Length ? all[i + 1] : "";
        }

        void Log(string line)
        {
            // Logging is optional and never throws, so it can't hide the original error.
            if (log.Length == 0) return;
            try { File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {line}\r\n"); }
            catch (IOException) { }
        }

        void Fail(string message) => Finish(false, message);

        void Finish(bool ok, string message)
        {
            Log((ok ? "ok: " : "failed: ") + message);
            if (outcome.Length == 0) return;

            try
            {
                // Creates the result file's folder first, because File.Create fails when the
                // folder doesn't exist.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outcome))!);
                using var stream = File.Create(outcome);
                using var doc = new Utf8JsonWriter(stream);
                doc.WriteStartObject();
                doc.WriteBoolean("ok", ok);
                doc.WriteString("version", version);
                doc.WriteString("message", message);
                doc.WriteString("at", DateTimeOffset.UtcNow);
                doc.WriteEndObject();
            }
            catch (Exception ex)
            {
                Log("couldn't write the result: " + ex.Message);
            }
        }
    }
}
