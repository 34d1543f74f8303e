using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Film;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.UI.Launch;

/// <summary>
/// Verification hooks for the launch agent. Each hook swaps one slow or remote step for a
/// fake that walks the same path in beats instead of minutes.
/// </summary>
internal static class LaunchTestKit
{
    /// <summary>
    /// Claude, stood in. <see cref="Calls"/> counts requests that reached it, so a test can
    /// prove how many answers were asked for without ever touching the network.
    ///   junk — no request yields a script.
    ///   fail — the connection is down: every answer throws.
    ///   slow — waits four seconds before answering, so a test can stop mid-pass.
    ///   any other mode answers each purpose with a complete canned reply.
    /// </summary>
    private sealed class FakeClaude : IClaude
    {
        private readonly string mode;
        public int Calls;
        public FakeClaude(string mode) { this.mode = mode; }

        public async Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default)
        {
            // The count goes up before any mode check, so slow, failing and junk calls are all
            // counted. Interlocked keeps the count exact when passes ask for answers at the same
            // time.
            Interlocked.Increment(ref Calls);
            // A cancelled token ends this wait with an OperationCanceledException, so a test that
            // stops mid-pass gets neither an answer nor the fail message.
            if (mode == "slow") await Task.Delay(TimeSpan.FromSeconds(4), cancel);
            if (mode == "fail") throw new FilmFailure("Claude isn't reachable right now. Check your connection in Integrations.");

            string text;
            if (mode == "junk") text = "I'm sorry, I can't do that.";
            else text = request.Purpose switch
            {
                // The AIDA script, fenced the way Claude answers it.
                "launchScript" => """
                ```json
                {"product":"Acme Desk","launch":"Support that runs itself.","audience":"support teams, founders","cta":"Start free","url":"acme.test",
                 "aida":{"hook":"Too many tickets.\nToo little time.","introduce":"Meet Acme Desk.","oneLiner":"The inbox that answers for you.",
                   "features":[{"title":"Auto replies","description":"Drafts every answer from your own docs.","onScreen":"1. Drafts itself\n2. In your voice"},
                               {"title":"One inbox","description":"Email, chat and Slack in one place."}],
                   "interrupt":"And there's more…","closing":"No more backlog.\nJust Acme Desk.","cta":"Start free","url":"acme.test"}}
                ```
                """,
                // Scene DIRECTING: Claude picks the template per scene and fills its slots.
                "sceneDirector" => """
                {"scenes":[{"template":"kineticStatement","lines":["Support that runs [itself]"]},{"template":"heroWord","lines":["[Acme Desk]"],"subtitle":"The inbox that answers"},
                 {"template":"featureGrid","lines":["Everything in [one place]"],"items":["envelope.fill","bolt.fill","lock.fill","globe","gearshape.fill","calendar","doc.text.fill","person.2.fill"]},
                 {"template":"wordSlot","lines":["Built for"],"alternates":["support","founders","everyone"]},{"template":"logoReveal","lines":["Acme Desk"],"subtitle":"Answers for you"},
                 {"template":"ctaEndCard","lines":["Try it [today]"],"cta":"Start free","url":"acme.test"}]}
                """,
                // Named regions of a screen, in pixels.
                "uiMapper" => """{"regions":[{"id":"Reply card","name":"Reply card","role":"card","box":[1060,120,480,400]},{"id":"inbox","name":"Inbox rows","role":"list","box":[360,80,640,780]},{"id":"nav","name":"Sidebar","role":"sidebar","box":[0,0,320,1000]}]}""",
                // The parts of a screenshot, as fractions of the frame.
                "screenshotAnalyzer" => """{"parts":[{"name":"Inbox list","role":"list","box":[0.05,0.12,0.3,0.7]},{"name":"Reply card","role":"card","box":[0.4,0.2,0.5,0.4]}]}""",
                _ => "",
            };
            // Every mode that gets this far answers with one text block and end_turn. A purpose
            // not listed above gets an empty text, not a failure.
            return new ClaudeReply { Content = new List<JsonObject> { new() { ["type"] = "text", ["text"] = text } }, StopReason = "end_turn" };
        }

        // A fake has to honour the whole IClaude: the stream is the one completed answer,
        // so fail throws from inside the enumerator just as the plain call does.
        public async IAsyncEnumerable<ClaudeStreamItem> StreamAsync(
            ClaudeRequest request,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancel = default)
        {
            // The stream is a single ClaudeDone wrapping CompleteAsync. A streamed request
            // therefore counts once, waits the same way and throws the same failure.
            yield return new ClaudeDone(await CompleteAsync(request, cancel));
        }
    }

    /// <summary>Hook the launch agent's Claude calls. Reset with <see cref="UseRealClaude"/>.</summary>
    public static string UseFakeClaude(string mode)
    {
        var fake = new FakeClaude(mode);
        LaunchStudio.ClaudeOverride = fake;
        // The screenshot analyzer answers through the same fake.
        ScreenshotAnalyzer.Claude = fake;
        return mode;
    }

    /// <summary>Undo <see cref="UseFakeClaude"/>, so no Claude double survives into the next test.</summary>
    public static void UseRealClaude()
    {
        LaunchStudio.ClaudeOverride = null;
        ScreenshotAnalyzer.Claude = null;
    }

    /// <summary>
    /// The director, faked: the HUD steps change a beat of <paramref name="seconds"/> apart, the
    /// review gets one scene sheet, then a film lands on disk. <paramref name="fail"/> stops it
    /// after the first shot with the director's out-of-credits failure.
    /// </summary>
    public static void UseFakeDirector(double seconds, bool fail = false)
    {
        async Task<MotionDirector.Film> hud(FilmBrief brief, string folder,
            Func<string, Task<string>>? review, Action<string, string, double>? preview,
            Action<string>? progress, CancellationToken cancel)
        {
            // The message is shown before the wait, so the HUD changes at the start of each beat.
            // Cancelling during the wait throws and ends the film.
            async Task beat(string message) { progress?.Invoke(message); await Task.Delay(TimeSpan.FromSeconds(seconds), cancel); }

            // The folder is created before any beat, so it exists even when the run fails or is
            // cancelled.
            Directory.CreateDirectory(folder);
            await beat($"Reading {brief.Url}…");
            await beat("Listening to the music…");
            await beat("Directing the film…");
            // One scene sheet, in the table shape the review reads.
            if (review != null) await review("| # | Start (s) | Beats | On-screen text | Text animation | Motion idea | Asset |\n|---|---|---|---|---|---|---|\n| 1 | 0.00 | 8 | Too many tickets. | `M.fx.stomp` | Frame punches on each hit; caret tick | type only |\n| 2 | 3.20 | 6 | Meet **Acme Desk**. | `M.fx.reveal` | Brand gradient floods in on the drop | aurora |\n");
            await beat("Animating shot 1 of 2…");
            // This throws after the first shot's beat has already been reported. The folder is
            // left with no film.mp4 or film.js.
            if (fail) throw new FilmFailure("The director stopped: Claude ran out of credits. Add more in Integrations, or connect your own Claude.");
            await beat("Animating shot 2 of 2…");
            await beat("Checking the cut…");
            // Five beats, at 0, 25, 50, 75 and 100 percent.
            for (var p = 0; p <= 100; p += 25) await beat($"Rendering {p}%");
            await beat("Mixing sound…");
            var video = Path.Combine(folder, "film.mp4");
            // A three-second movie.
            await Task.Run(() => CanvasVideo.Write(video, 3, cancel), cancel);
            File.WriteAllText(Path.Combine(folder, "film.js"), "// a film made by the harness's pretend director\n");
            return new MotionDirector.Film(folder, video);
        }
        // Both settings stay in place until UseNoDirector clears them.
        MotionDirector.UsesFilmAgentTest = true;
        MotionDirector.Fake = hud;
    }

    /// <summary>
    /// Revising, sped up the same way — the tasks the tests watch go from pending to done in
    /// beats instead of minutes. <paramref name="fail"/> makes Claude stop halfway.
    /// </summary>
    public static void UseFakeRevise(double seconds, bool fail = false)
    {
        async Task revise(string project, string request, (double Start, double End)? range,
            double? moment, List<MotionDirector.ScreenUpdate>? screens, Action<string>? progress,
            CancellationToken cancel)
        {
            async Task beat(string message) { progress?.Invoke(message); await Task.Delay(TimeSpan.FromSeconds(seconds), cancel); }

            // A null screens list counts as no screens, because the comparison of a null count is
            // false.
            await beat(screens?.Count > 0 ? "Reading your new screens…" : "Looking at this part…");
            await beat("Making your change…");
            if (fail) throw new FilmFailure("The director couldn't fit that change into the film.");
            await beat("Checking it plays perfectly…");
            // Three beats, at 0, 50 and 100 percent.
            for (var p = 0; p <= 100; p += 50) await beat($"Rendering {p}%");
            await beat("Mixing sound…");
            // A real revision writes a version folder; this one keeps a copy of the current
            // take and the request there.
            var n = MotionDirector.VersionCount(project) + 1;
            var folder = MotionDirector.VersionFolder(project, n);
            Directory.CreateDirectory(folder);
            // The mp4 is preferred over the mov. If neither exists, First throws
            // InvalidOperationException before anything is copied.
            var current = new[] { "recording.mp4", "recording.mov" }
                .Select(f => Path.Combine(project, f)).First(File.Exists);
            // The current take is copied into the version folder before it is overwritten below.
            // That copy is what undo brings back.
            File.Copy(current, Path.Combine(folder, Path.GetFileName(current)), overwrite: true);
            File.WriteAllText(Path.Combine(folder, "request.txt"), request);
            // The new version's own movie, a second longer for each version.
            await Task.Run(() => CanvasVideo.Write(current, 4 + n, cancel), cancel);
        }
        MotionDirector.ReviseFake = revise;
        // Each take is its own folder, so undo restores the newest folder's movie and drops it.
        MotionDirector.UndoFake = project =>
        {
            var n = MotionDirector.VersionCount(project);
            // With no versions, undo does nothing.
            if (n <= 0) return;
            var version = MotionDirector.VersionFolder(project, n);
            // Same preference as revise: the mp4 first, then the mov. If neither is in the folder,
            // First throws.
            var previous = new[] { "recording.mp4", "recording.mov" }
                .Select(f => Path.Combine(version, f)).First(File.Exists);

            File.Copy(previous, Path.Combine(project, Path.GetFileName(previous)), overwrite: true);
            // The folder is deleted only after the copy succeeds, so a failed restore leaves the
            // version in place.
            Directory.Delete(version, recursive: true);
        };
    }

    /// <summary>
    /// The master render, faked: progress moves in ten steps over <paramref name="seconds"/>,
    /// then a short movie replaces the current recording. <paramref name="fail"/> stops it as a
    /// full disk would.
    /// </summary>
    public static void UseFakeMaster(double seconds, bool fail = false)
    {
        async Task renderFake(string project, Action<double> progress, CancellationToken cancel)
        {
            // There are ten waits of seconds / 10 each. Progress reports 0.1 through 1.0, for
            // example every 0.2 s when seconds is 2.
            for (var i = 1; i <= 10; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(seconds / 10), cancel);
                progress(i / 10.0);
            }
            // Progress has already reached 1.0 when the failure is thrown, so the test sees a full
            // bar and then the error.
            if (fail) throw new FilmFailure("There isn't enough disk space for the 4K frames.");

            // Throws InvalidOperationException when the project has neither recording file.
            var current = new[] { "recording.mp4", "recording.mov" }.Select(f => Path.Combine(project, f)).First(File.Exists);
            // The current recording is overwritten in place with a six-second movie.
            await Task.Run(() => CanvasVideo.Write(current, 6, cancel), cancel);
        }
        MotionDirector.RenderMasterFake = renderFake;
    }

    /// <summary>Back to no fake director, reviser, undo or master render.</summary>
    public static void UseNoDirector()
    {
        // A test that owns the director leaves no fake the next one inherits.
        MotionDirector.RenderMasterFake = null;
        // Clearing these hooks stops one test's scripted revise or undo from running in the next
        // test.
        MotionDirector.ReviseFake = null;
        MotionDirector.UndoFake = null;
        MotionDirector.Fake = null;
        // This is cleared together with Fake, since UseFakeDirector always sets the two together.
        MotionDirector.UsesFilmAgentTest = false;
    }
}
