/*
 * Test steps for a UI test driver: each helper takes arguments already split into strings, runs
 * one piece of the app's real work (cloud calls, clip and scene edits, exports, speech,
 * transcription, motion rendering, update and what's-new checks, voiceovers), and reports the
 * outcome through the say callback as one text line. The waiting helpers poll shared static state
 * such as LaunchCreatorWindow.Model, ExportJob.Current, Updates.Shared and EditorWindow.Last on a
 * short delay until a condition holds or a deadline passes. They then report either way. The
 * cloud, model and voice steps catch exceptions and turn them into report lines instead of
 * throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Alletra.App.Editor;
using Alletra.App.Film;
using Alletra.App.Render.Motion;
using Alletra.App.UI.BrandViews;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Launch;
using Alletra.Core;
using Alletra.App.Transcription;

namespace Alletra.App;

internal static partial class UiTest
{
    // --- cloudcall ---------------------------------------------------------------------------

    private static async Task CloudCall(Cloud c, string[] sp, string[] a, Action<string> say)
    {
        // Every argument is read inside its lambda, so a bad role name, a bad member index, a
        // non-numeric index or a null TeamId throws only when call() runs. The try below therefore
        // reports those errors as well.
        Func<Task>? call = sp[0] switch
        {
            "rename" => () => c.RenameTeamAsync(c.TeamId!.Value, a[0]),
            "setrole" => () => c.SetRoleAsync(Enum.Parse<TeamRole>(a[0], true), c.Members[int.Parse(a[1])].UserId, c.TeamId!.Value),
            "reset" => () => c.SendPasswordResetAsync(a[0]),
            "resend" => () => c.ResendConfirmationAsync(a[0]),
            "setpassword" => () => c.SetPasswordAsync(a[0]),
            "refresh" => () => c.Client.RefreshAsync(default),
            _ => null,
        };
        // An unknown sub-command gives a null delegate and a report line, and nothing is thrown.
        if (call == null) { say($"cloudcall: unknown {sp[0]}"); return; }
        // Success and failure each produce exactly one line, and CloudMessages.Describe turns the
        // exception into its text.
        try { await call(); say("cloudcall " + sp[0] + ": ok"); }
        catch (Exception ex) { say("cloudcall " + sp[0] + ": " + CloudMessages.Describe(ex)); }
    }

    /// <summary>
    /// Only the clip named "overlay" is handled, and any other name does nothing. g[0] chooses the
    /// entry ("in") or exit (anything else) transition, and g[2] is a SceneTransition name in any
    /// case. g[1] is not read here.
    /// </summary>
    private static void SetClip(string clip, string[] g)
    {
        if (clip == "overlay")
        {
            var kind = Enum.Parse<SceneTransition>(g[2], true);
            UpdateClip(clip, (OverlayClip o) =>
            {
                if (g[0] == "in") o.TransitionIn = kind; else o.TransitionOut = kind;
            });
        }
    }

    /// <summary>Sets a clip's opacity or volume keyframes from "time:value" pairs.</summary>
    private static void SetKeys(string clip, string[] g)
    {
        // g[0] names the property, and each later entry is a "time:value" pair. For example,
        // "opacity", "0:1", "2.5:0" gives two keyframes, at 0 and at 2.5 seconds. A pair without a
        // colon throws on x[1].
        var inv = CultureInfo.InvariantCulture;
        var keys = g.Skip(1)
            .Select(k => k.Split(':'))
            .Select(x => new Keyframe(double.Parse(x[0], inv), double.Parse(x[1], inv)))
            .ToList();
        // Any g[0] other than "opacity" sets the audio clip's volume keys.
        if (g[0] == "opacity") UpdateClip(clip, (OverlayClip o) => o.OpacityKeys = keys);
        else UpdateClip(clip, (AudioClip s) => s.VolumeKeys = keys);
    }

    // --- exporttest --------------------------------------------------------------------------

    /// <summary>Runs the production exporter headlessly on the given settings document.</summary>
    private static Task ExportTest(Render.Exporter exporter, string[] g) =>
        exporter.ExportAsync(g[0], CancellationToken.None);

    /// <summary>Runs the production exporter on the whole argument as its settings document.</summary>
    private static Task Export(Render.Exporter exporter, string arg) =>
        exporter.ExportAsync(arg, CancellationToken.None);

    /// <summary>Grabs a frame of the given source at the given second.</summary>
    private static Task<(byte[], int, int)> FrameTest(string[] g) =>
        UI.Editor.FrameGrab.SourceFrameAsync(g[0], double.Parse(g[1], CultureInfo.InvariantCulture), 960);

    // --- speech ------------------------------------------------------------------------------

    /// <summary>Speaks a phrase with the voice we synthesise, to judge by ear.</summary>
    private static async Task<byte[]> Voice(string[] g)
    {
        // Uses the synthesizer's default voice, speaks g[1], and does not read g[0].
        using var synth = new Windows.Media.SpeechSynthesis.SpeechSynthesizer();
        using var stream = await synth.SynthesizeTextToStreamAsync(g[1]);
        // The buffer is sized from the stream's Size, and LoadAsync pulls that many bytes into the
        // reader before ReadBytes fills the array.
        var bytes = new byte[stream.Size];
        using var input = new Windows.Storage.Streams.DataReader(stream);
        await input.LoadAsync((uint)stream.Size);
        input.ReadBytes(bytes);
        return bytes;
    }

    // --- launchcreator -----------------------------------------------------------------------

    /// <summary>Waits until the launch creator reaches the named state, or the time runs out.</summary>
    private static async Task WaitStage(double limit, string until, Action<string> say)
    {
        // limit is in seconds, and the check below runs about every 200 ms, so a limit of 10
        // allows roughly 50 checks.
        var end = DateTime.UtcNow.AddSeconds(limit);
        while (DateTime.UtcNow < end)
        {
            var model = LaunchCreatorWindow.Model;
            // "story" means the draft reached Filling or Done, and "fetched" means fetching
            // stopped with a site loaded. Any other name means idle: no progress, no drafting, no
            // working and no fetching.
            if (model != null && (until switch
            {
                "script" => model.ScriptReview != null,
                "error" => model.Error != null,
                "story" => model.Phase is LaunchCreatorModel.DraftPhase.Filling
                         or LaunchCreatorModel.DraftPhase.Done,
                "fetched" => !model.Fetching && model.Site != null,
                _ => model.Progress == null && !model.Drafting && !model.Working && !model.Fetching,
            })) break;
            await Task.Delay(200);
        }
        // Reported after both success and timeout, and the state line shows which happened.
        say("creator wait ended: " + LaunchCreatorWindow.StateLine());
    }

    // --- modeldownload -----------------------------------------------------------------------

    /// <summary>Downloads models, to see that an interrupted fetch picks up rather than restarting.</summary>
    private static async Task ModelDownload(string idArg, Action<string> say)
    {
        // First throws when no catalog entry has this id, and the lookup sits outside the try, so
        // that exception leaves the method.
        var model = Transcription.SpeechModel.Catalog.First(m => m.Id == idArg);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await SpeechModels.DownloadAsync(model);
            say($"model download ok after {watch.Elapsed.TotalSeconds:0.0}s installed={model.IsInstalled}");
        }
        catch (Exception ex)
        {
            // part-left reports whether a ".part" file still sits beside the model path after the
            // failure.
            say($"model download failed after {watch.Elapsed.TotalSeconds:0.0}s: {ex.GetType().Name}: {ex.Message} | installed={model.IsInstalled} part-left={File.Exists(model.FilePath + ".part")}");
        }
    }

    // --- modeltranscribe ---------------------------------------------------------------------

    /// <summary>Transcribes a file locally, downloading the model first if that is needed.</summary>
    private static async Task ModelTranscribe(string[] g, Action<string> say)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // g[0] is the audio file and g[1] the model id, and the lookup is inside the try, so
            // an unknown id becomes a report line.
            var model = Transcription.SpeechModel.Catalog.First(m => m.Id == g[1]);
            await SpeechModels.DownloadAsync(model);
            say($"model ready after {watch.Elapsed.TotalSeconds:0.0}s");
            // The language is fixed to "en" and progress updates are discarded.
            var words = await LocalTranscriber.TranscribeAsync(g[0], model, "en", _ => { }, CancellationToken.None);
            // The count covers every word, but only the first 40 are printed.
            say($"transcript after {watch.Elapsed.TotalSeconds:0.0}s: {words.Count} words → {string.Join(" ", words.Take(40).Select(w => w.Text))}");
        }
        catch (Exception ex) { say($"ModelTranscribe failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>Plays captioning in as it is recorded would from a real mic: audio fed in 0.2s blocks,
    /// and the tail finished at the end.</summary>
    private static async Task LiveTranscribe(string[] g, Action<string> say)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var model = Transcription.SpeechModel.Catalog.First(m => m.Id == g[1]);
            await SpeechModels.DownloadAsync(model);
            say($"model ready after {watch.Elapsed.TotalSeconds:0.0}s");
            using var engine = new LocalTranscriber.LiveEngine(model, "en");
            using var live = new LiveTranscript(engine.Words, ThreadPriority.BelowNormal);
            using var reader = Render.AudioReader.Open(g[0], 0);
            // 2 × 9600 floats is 9600 stereo frames, which is 0.2 s at 48 kHz.
            var block = new float[2 * 9600]; // 0.2s stereo
            double t = 0;
            int n;
            // Read returns frames rather than floats, so n * 2 samples are passed on. A full block
            // gives n = 9600, appends 19200 samples and advances t by 0.2; the last block may be
            // shorter.
            while ((n = reader.Read(block)) > 0)
            {
                // t is the start time of this block, measured in audio seconds.
                live.Append(block.AsSpan(0, n * 2), t);
                t += n / 48_000.0;
            }
            say($"fed {t:0.0}s of audio after {watch.Elapsed.TotalSeconds:0.0}s");
            // FinishAsync completes the tail left after the last block, and the using declarations
            // then dispose reader, live and engine in that reverse order.
            var words = await live.FinishAsync(0);
            say($"live after {watch.Elapsed.TotalSeconds:0.0}s: {words.Count} words → {string.Join(" ", words.Take(40).Select(w => w.Text))}");
        }
        catch (Exception ex) { say($"LiveTranscribe failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    // --- style -------------------------------------------------------------------------------

    /// <summary>Sets the caption look to the given values.</summary>
    private static void Style(string[] g) =>
        StyleEdit(s =>
        {
            // g[0] is required; position and size are set only when enough arguments are given.
            s.CaptionStyle = g[0];
            if (g.Length > 1) s.CaptionPosition = g[1];
            // Parsed with the invariant culture, so "1.5" reads the same on every machine.
            if (g.Length > 2) s.CaptionSize = double.Parse(g[2], CultureInfo.InvariantCulture);
        });

    /// <summary>Waits for a running export to finish, then reports whether its file exists.</summary>
    private static async Task AwaitExports(string[] a, Action<string> say)
    {
        // Postfix ++ allows at most 240 checks of 250 ms, about 60 s. The loop ends sooner once
        // there is no current job or it stops running.
        var until = 0;
        while (until++ < 240 && UI.Editor.ExportJob.Current is { IsRunning: true })
        {
            await Task.Delay(250);
        }

        // Reported whether or not the job finished: a[0] is a label and a[1] the expected output
        // path.
        say($"exportat {a[0]}: file exists={File.Exists(a[1])}");
    }

    // --- brandteam ---------------------------------------------------------------------------

    /// <summary>Shares or unshares a brand kit with the team, and reports where it ends up.</summary>
    private static void BrandTeam(BrandDetail detail, string[] args, Action<string> say)
    {
        // A missing args[1] gives null, and that or any unknown value does nothing.
        switch (args.ElementAtOrDefault(1))
        {
            case "share":
                // The task is not awaited, so the method returns at once. The continuation runs on
                // the caller's synchronization context even if the task faulted, and then reads
                // TeamState.
                _ = detail.ShareAsync().ContinueWith(
                    t => say("brandteam share done: " + detail.TeamState),
                    TaskScheduler.FromCurrentSynchronizationContext());
                break;
            case "unshare":
                _ = detail.TestUnshare().ContinueWith(
                    t => say("brandteam unshare done: " + detail.TeamState),
                    TaskScheduler.FromCurrentSynchronizationContext());
                break;
        }
    }

    // --- motionpreview -----------------------------------------------------------------------

    /// <summary>Renders chosen frames of a motion page to PNG files, timing the run.</summary>
    private static async Task RenderMotion(string folder, string[] g, Action<string> say)
    {
        var inv = CultureInfo.InvariantCulture;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Frames are rendered at 1920×1080.
        using var renderer = await MotionRenderer.OpenAsync(folder, 1920, 1080, default);
        say($"opened in {watch.Elapsed.TotalSeconds:0.0}s, duration {await renderer.DurationAsync(default)}");
        // g[2] is a comma list of seconds, and g[3] is the output folder. The raw text goes into
        // the name, so g[0] "intro" with "0,1.5" writes intro-0.png and intro-1.5.png.
        foreach (var t in g[2].Split(','))
        {
            var png = await renderer.FramePngAsync(double.Parse(t, inv), default);
            File.WriteAllBytes(Path.Combine(g[3], $"{g[0]}-{t}.png"), png);
        }
        // The elapsed time includes opening the renderer, because the watch started before it.
        say($"{g[2].Split(',').Length} frames in {watch.Elapsed.TotalSeconds:0.0}s");
    }

    // --- motionclip --------------------------------------------------------------------------

    /// <summary>Stamps one page into a folder of its own and renders its clip there: the real work an
    /// export does, without swapping the project's page.</summary>
    private static async Task MotionClip(MotionScreen info, string[] g, Action<string> say)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // g[1] must parse to a JSON object, or the cast throws.
        var manifest = (JsonObject)JsonNode.Parse(g[1])!;
        // Without an open editor window, a new BrandKit stands in for the project's brand. g[3] is
        // the folder the page is stamped into.
        MotionPage.Prepare(g[0], manifest, info.Duration, EditorWindow.Last?.Model.Brand ?? new BrandKit(), g[3], info.Name);
        // g[2] sets the number of render workers.
        await MotionClips.RenderAsync(g[3], info.Duration, null, default, int.Parse(g[2]));
        var clip = MotionClips.Describe(g[3]);
        // Item2 is the frame count. Math.Max keeps the divisor at least 1, so a null description
        // prints no count and divides by 1. For example, 3000 ms over 60 frames prints 50 ms a
        // frame.
        say($"{g[0]}: {clip?.Item2} frames with {g[2]} worker(s) in {watch.Elapsed.TotalSeconds:0.0}s ({watch.Elapsed.TotalMilliseconds / Math.Max(1, clip?.Item2 ?? 1):0} ms a frame)");
    }

    /// <summary>Runs the clean-voice pass over the project, for judging the output by ear.</summary>
    private static async Task Clean(EditorModel m, Action<string> say)
    {
        // This step only waits: up to three minutes, for the model's NoiseStatus to become null.
        var until = DateTime.UtcNow.AddMinutes(3);
        // The first 500 ms delay comes before any check of the status.
        await Task.Delay(500);
        while (DateTime.UtcNow < until && m.NoiseStatus.HasValue) await Task.Delay(250);
        // Item2 is shown with two decimals, and a null status reads "idle".
        var status = m.NoiseStatus is { } s ? $"{s.Item1} {s.Item2:0.00}" : "idle";
        say("noise status " + status + " clean=" + (m.CleanVoicePath ?? "none"));
    }

    // --- filmchange --------------------------------------------------------------------------

    private static async Task WaitFilmChange(DateTime until, Action<string> say)
    {
        // The loop ends at the deadline, when no test change session exists, or when its stage
        // leaves Working.
        while (DateTime.UtcNow < until
               && EditorWindow.Last.TestChange is { } running
               && running.Current == FilmChangeSession.Stage.Working)
        {
            await Task.Delay(200);
        }

        // The line does not say which of those conditions ended the wait.
        say("filmchange wait ended");
    }

    // --- launchscene -------------------------------------------------------------------------

    /// <summary>Swaps one thing in the selected launch scene, exactly as its editor would.</summary>
    private static void SetScene(EditorModel m, string[] g)
    {
        // Requires a selected overlay, whose scene is edited by id through EditScene.
        m.EditScene(m.SelectedOverlay!.Id, sc =>
        {
            switch (g[0])
            {
                // Replaces only the first line, so the scene needs at least one.
                case "lines0": sc.Lines[0] = g[1]; break;
                case "subtitle": sc.Subtitle = g[1]; break;
                case "look": sc.Look = Enum.Parse<LaunchLook>(g[1], true); break;
                case "items0": sc.Items[0] = g[1]; break;
                // The image is copied into the project's media folder with a "test-" prefix,
                // overwriting any earlier copy.
                case "image":
                {
                    var media = Editor.MediaImport.MediaFolder(m.Bundle.Folder);
                    Directory.CreateDirectory(media);
                    var dest = Path.Combine(media, "test-" + Path.GetFileName(g[1]));
                    File.Copy(g[1], dest, overwrite: true);
                    // Stored relative to the bundle folder with forward slashes. For example, if
                    // dest is the bundle folder plus media\test-a.png, the stored path is
                    // "media/test-a.png".
                    sc.Images = [Path.GetRelativePath(m.Bundle.Folder, dest).Replace(Path.DirectorySeparatorChar, '/')];
                    // A fixed three-part layout replaces whatever parts the scene had, so setting
                    // an image always sets these parts too.
                    sc.Parts =
                    [
                        new UIPart("Left", "sidebar", new Rect(0.04, 0.10, 0.22, 0.80)),
                        new UIPart("Main", "panel", new Rect(0.30, 0.12, 0.38, 0.50)),
                        new UIPart("Right", "card", new Rect(0.72, 0.12, 0.24, 0.40)),
                    ];
                    break;
                }
            }
        });
    }

    // --- update ------------------------------------------------------------------------------

    /// <summary>Waits until an update is ready or has failed, then reports the update state.</summary>
    private static async Task WaitUpdate(DateTime limit, Action<string> say)
    {
        // The first check waits 300 ms.
        await Task.Delay(300);
        // Stops when the update is Ready, when any problem is recorded, or at the limit.
        while (DateTime.UtcNow < limit && Updates.Shared.Stage != UpdateStage.Ready && Updates.Shared.Problem == null)
        {
            await Task.Delay(200);
        }

        // Reports the state in every case, so a timeout shows as whatever stage was reached.
        say(UpdateState());
    }

    // --- whatsnew ----------------------------------------------------------------------------

    /// <summary>Reads the release feed and shows what is new since the given build, optionally
    /// narrowed to improvements or fixes.</summary>
    private static async Task WhatsNewTest(int seen, string only, DispatcherQueue queue, Action<string> say)
    {
        // A null feed leads to the "nothing to show" line.
        var feed = await Updates.Shared.FetchFeedAsync();
        // Picks the notes between the build already seen and the running build.
        var content = feed == null ? null : WhatsNewContent.Between(feed, seen, Updates.Build);
        if (content != null && only == "improved")
        {
            // "improved" keeps every note except the New kind.
            content = new WhatsNewContent(content.Versions, content.Notes.Where(n => n.Kind != ReleaseNoteKind.New).ToList());
        }

        if (content != null && only == "fixes")
        {
            // "fixes" keeps only Fixed notes, and any other value of only leaves the content
            // unfiltered.
            content = new WhatsNewContent(content.Versions, content.Notes.Where(n => n.Kind == ReleaseNoteKind.Fixed).ToList());
        }

        say(content == null ? "whatsnew: nothing to show" : $"whatsnew: {content.Versions.Count} version(s), {content.Features.Count} features");
        if (content != null)
        {
            // Presentation goes through the dispatcher queue so it runs on that queue's thread.
            // The result of TryEnqueue is not checked.
            queue.TryEnqueue(() => WhatsNew.Present(content));
        }
    }

    // --- copilot -----------------------------------------------------------------------------

    /// <summary>One copilot note as a line: its time, status, summary and step count.</summary>
    private static string NoteLine(EditorModel m, CopilotNote n) =>
        $"{Copilot.Clock(n.Time)} {n.Status} \"{n.Summary}\" steps={m.Copilot.StepsOf(n.Id).Count}";

    // --- voicetest ---------------------------------------------------------------------------

    /// <summary>Speaks the caption language itself, so its voice can be judged separately.</summary>
    private static async Task SpeakLine(string[] g, Action<string> say)
    {
        try
        {
            // Arguments go in the order g[2], g[1], g[0]; g[3] is the output file whose size is
            // reported.
            await VoiceoverMaker.SpeakLine(g[2], g[1], g[0], g[3], CancellationToken.None);
            // FileInfo.Length throws if the file is missing, and the catch reports that as a
            // failure.
            say($"voiceline {new FileInfo(g[3]).Length} bytes");
        }
        catch (Exception ex) { say("voiceline FAILED: " + ex.Message); }
    }

    /// <summary>Makes a voiceover for a fixed line and reports its file and lines.</summary>
    private static async Task Voiceover(string[] g, Action<string> say, Action<string> log)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // The spoken line and name are fixed. g[1] is parsed as an invariant number, g[2] and
            // g[3] are passed through, and g[0] is not read.
            var (path, lines) = await VoiceoverMaker.Make(
                "Edit at the speed of thought.", "Alletra", double.Parse(g[1], inv), g[2], g[3], log, CancellationToken.None);
            // Integer division gives whole kilobytes, so 150000 bytes shows as 146 KB; start times
            // are printed in the invariant culture.
            say($"voiceover {path} {new FileInfo(path).Length / 1024} KB, {lines.Count} lines: " +
                string.Join(" ", lines.Select(l => l.Start.ToString(CultureInfo.InvariantCulture))));
        }
        catch (Exception ex) { say("voiceover FAILED: " + ex.Message); }
    }

    /// <summary>
    /// Returns g[i] only when it exists and is non-empty, so for ["a", ""] both i = 1 and i = 2
    /// give null.
    /// </summary>
    private static string? Field(string[] g, int i) => g.Length > i && g[i].Length > 0 ? g[i] : null;
}
