/*
 * Runs recorder test verbs against RecorderController.Shared and the app settings and returns a
 * reply string for each. The window to record is found by title and held in the static stage
 * field, so "window" must come before "begin". "closestage" closes that window and clears the
 * field. The mic, system and diskfree verbs swap in fake inputs before a take. "last" loads the
 * newest project bundle and summarises its files, media and input data.
 */
using System.IO;
using System.Runtime.InteropServices;
using Alletra.App.Recording;
using Alletra.App.UI.Recorder;
using Alletra.Core;

namespace Alletra.App;

// The QA sidecar's view of a recording: drives the RecorderController against
// a stage window and reports on the newest project bundle.
internal static class TakeTest
{
    /// <summary>
    /// Win32 lookup by class and title. A null class matches any class.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string cls, string title);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint w, nint l);

    /// <summary>
    /// Zero means no stage is known. The value persists across calls until found again or closed.
    /// </summary>
    private static nint stage;      // the window-capture stage being recorded

    // Replies are strings the runner greps.
    public static string Run(string arg)
    {
        // Empty entries are removed, so an empty or blank arg leaves c empty and cmd becomes "".
        var c = arg.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var cmd = c.Length > 0 ? c[0] : "";
        var rest = c.Length > 1 ? c[1] : "";
        var rec = RecorderController.Shared;

        switch (cmd)
        {
            case "begin":
            {
                // Begin refuses to start until a prior "window" has found the stage.
                if (stage == IntPtr.Zero) return "take begin FAILED: no stage window";
                // Without a fake microphone/system file, that input is off.
                if (DeviceFakes.MicrophoneFile == null) Settings.RecordMicrophone = false;
                if (DeviceFakes.SystemFile == null) Settings.RecordSystemAudio = false;
                // No camera in tests.
                Settings.Camera = null;
                // The target is the stage window, on the display that holds it, with its bounds
                // read at this moment.
                rec.TestBegin(new CaptureTarget(SourceKind.Window, Sources.DisplayOf(stage),
                    new WindowInfo(stage, "Alletra QA stage", "Alletra", Interop.Native.WindowBounds(stage))));
                return "take begin";
            }
            case "window":                      // which window to capture next
            {
                // Optional title; the window class is not matched.
                string? cls = null, title = "Alletra QA stage";
                // Any text after the verb replaces the default stage title.
                if (rest.Length > 0) title = rest;
                stage = FindWindow(cls, title);
                return stage != IntPtr.Zero ? "take window found" : "take window FAILED: no stage window (start tests/regression/stage.ps1)";
            }
            case "pause":
                rec.TogglePause();
                // The reply carries the recorder state after the toggle.
                return "take pause → " + rec.TestState;
            case "finish":
                rec.Finish();
                return "take finish";
            case "delete":
                rec.Delete();
                return "take delete";
            case "restart":
                rec.Restart();
                return "take restart";
            case "state":
                // Also flags a recording that runs without its widget on screen.
                return (rec.TestRecordingWithoutWidget ? "FAILED: recording without its controller on screen · " : "")
                    + "take state: " + rec.TestState;
            case "flag":
                rec.AddFlag();
                return "take flag";
            case "countdown":
                // A non-integer value throws here.
                Settings.Countdown = int.Parse(rest);
                return "take countdown " + Settings.Countdown;
            case "mic":
                // "none" clears the fake file and turns microphone recording off. Any other text
                // is taken as the fake file and turns it on.
                DeviceFakes.MicrophoneFile = rest == "none" ? null : rest;
                Settings.RecordMicrophone = rest != "none";
                return "take mic " + (DeviceFakes.MicrophoneFile ?? "off");
            case "system":
                DeviceFakes.SystemFile = rest == "none" ? null : rest;
                Settings.RecordSystemAudio = rest != "none";
                return "take system " + (DeviceFakes.SystemFile ?? "off");
            case "diskfree":                    // "off" or bytes — the low-disk path
                // "1048576" makes the recorder see 1 MiB free. "off" restores the real free-space
                // reading.
                DiskSpace.Fake = rest == "off" ? null : long.Parse(rest);
                return "take diskfree " + (DiskSpace.Fake?.ToString() ?? "real");
            case "closestage":
                // Close the stage like the user would (close-button → WM_CLOSE).
                PostMessage(stage, 0x0010 /* WM_CLOSE */, nint.Zero, nint.Zero);
                stage = nint.Zero;
                return "take stage closed";
            case "last":                        // properties of the newest project bundle
                return Last();
            default:
                return "take: unknown " + cmd;
        }
    }

    private static string Last()
    {
        var dir = RecordingSession.ProjectsFolder;
        // Picks the *.alletra folder created most recently. A missing projects folder or no
        // bundles gives "no project".
        var folder = Directory.Exists(dir)
            ? new DirectoryInfo(dir).GetDirectories("*.alletra")
                .OrderByDescending(d => d.CreationTimeUtc)
                .FirstOrDefault()
            : null;
        if (folder == null) return "take last: no project";
        try
        {
            // A load failure falls to the outer catch and is reported as "take last FAILED" with
            // the exception type.
            var b = ProjectBundle.Load(folder.FullName);
            var media = Path.Combine(folder.FullName, "recording.mp4");
            var list = string.Join(",", folder.GetFiles().Select(f => f.Name));
            var av = "";
            if (File.Exists(media))
                try
                {
                    // The recorded video's size and length.
                    using (var video = new Alletra.App.Render.VideoReader(media))
                    {
                        av = $" · {video.Width}x{video.Height} {video.Duration:0.00}s";
                        // The recorded audio's length and peak level.
                        var audio = Alletra.App.Render.AudioReader.Open(media, 0);
                        try
                        {
                            if (audio != null)
                            {
                                // Each read fills up to 96 000 floats. The loop scans r × 2
                                // values, treating the returned count as pairs of samples.
                                var buf = new float[96000];
                                float peak = 0;
                                long n = 0;
                                int r;
                                while ((r = audio.Read(buf)) > 0)
                                {
                                    n += r;
                                    for (var i = 0; i < r * 2; i++)
                                        peak = Math.Max(peak, Math.Abs(buf[i]));
                                }
                                av += $" · audio {audio.Duration:0.00}s peak {peak:0.00}";
                            }
                        }
                        finally { audio?.Dispose(); }
                    }
                }
                catch (Exception mediaError) { av = " · media FAILED " + mediaError.Message; }
            // Video size is whole kilobytes by integer division, or 0 when recording.mp4 is
            // absent. Null flag, channel and caption lists count as empty.
            return $"take last: {folder.Name} · files {list} · video {(File.Exists(media) ? new FileInfo(media).Length / 1024 : 0)} KB{av} · "
                + $"flags {b.Input.Flags?.Count ?? 0} · clicks {b.Input.Clicks.Count} · channels {string.Join("+", b.Input.AudioChannels ?? new List<string>())} · "
                + $"captions {b.Document.Captions?.Count ?? 0} · zooms {b.Document.Zooms.Count}";
        }
        catch (Exception exc) { return "take last FAILED: " + exc.GetType().Name + ": " + exc.Message; }
    }
}
