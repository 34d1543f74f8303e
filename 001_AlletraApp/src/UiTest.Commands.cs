/*
 * Drives the app from a test script, one line per call of Tick. The next line is split into a
 * command word and an argument, and a large switch maps each word onto editor, library,
 * launch-creator, billing, cloud, sign-in, AI, film, recorder and update code, mostly through test
 * hooks, reporting results as text lines through Report. A command may set delay, the pause in
 * milliseconds before the next step, and wait, a task the next step must wait for, so slow work
 * runs off the UI thread while the script stays in order. Every exception thrown while dispatching
 * becomes a FAILED report and the script continues. The run stops when the lines run out or when
 * halted is set, and quit commands exit through ExitCleanly or Shell.Quit.
 */
namespace Alletra.App;

using Diagnostics = System.Diagnostics;
using Text = System.Text;
using CoreCommon = Alletra.Core;
using EditorWindow = Alletra.App.UI.Editor.EditorWindow;
using Alletra.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

static partial class UiTest
{
    sealed partial class Script
    {
        /// <summary>
        /// Handles one script step per call; sender and tick are not used. The step state lives in
        /// the enclosing Script's index, lines and halted fields. Every path except the two early
        /// returns ends by handing a delay to Next.
        /// </summary>
        internal void Tick(UiTimer sender, object tick)
        {
            // When the cursor has passed the last line the script is over: "done" is reported, the
            // app exits through ExitCleanly, and returning before Next means no further step is
            // scheduled from here.
            if (index >= lines.Count)
            {
                Report("done");
                ExitCleanly();
                return;
            }
            // The cursor moves past this line before the command runs, so a command that throws is
            // reported once and skipped, never retried on the next tick.
            var d = lines[index++];
            // Splits at the first space only, into at most two trimmed parts. "wait 500" gives
            // ["wait", "500"] and "say hello there" gives ["say", "hello there"], which keeps the
            // argument's inner spaces for commands that split it further. A blank line leaves one
            // empty part and reaches the default branch.
            var parts = d.Split(' ', 2, StringSplitOptions.TrimEntries);
            // Commands with no argument see an empty string rather than null, so handlers can call
            // Trim, Split or Length on arg without a null check.
            var arg = parts.Length > 1 ? parts[1] : "";
            // Milliseconds passed to Next after the command. It stays 150 unless a case sets its
            // own settle time, such as 2500 after opening a project or 15000 after starting an
            // export job.
            var delay = 150;
            // Set by commands whose work finishes later. When it is non-null the delay is chained
            // after this task instead of starting at once, so the next command waits for the work.
            Task? wait = null;
            // One try around the whole dispatch turns any thrown exception, whether from a bad
            // number, a missing window or the code under test, into a FAILED line, and the script
            // still moves on.
            try
            {
                // Matching is exact and case-sensitive on the first word. Words not listed here
                // fall through to the default branch, which also consults the onboarding commands.
                switch (parts[0])
                {
                    case "open":
                    {
                        // OpenProject is called with only the path. A failure is not thrown but
                        // left in EditorWindow.OpenError, which is read right after the call.
                        Shell.OpenProject(arg, null, null);
                        var error = EditorWindow.OpenError;
                        if (error != null)
                        {
                            Report("FAILED open: " + error);
                            // The error is cleared after reporting so that a later open that
                            // succeeds doesn't report the same failure again.
                            EditorWindow.OpenError = null;
                        }
                        // Projects take the longest of the plain commands to appear, so the next
                        // command waits 2.5 s even when the open failed.
                        delay = 2500;
                        break;
                    }
                    // A non-numeric argument throws inside int.Parse before delay is assigned, so
                    // the step reports FAILED and keeps the default 150 ms.
                    case "wait":
                        // Hold the next command for this many milliseconds.
                        delay = int.Parse(arg);
                        break;
                    case "libstate":
                        // Only tells whether LibraryWindow.Test is set, as True or False; the
                        // window itself is not touched.
                        Report("library window exists: " + (UI.Library.LibraryWindow.Test != null));
                        break;
                    case "onscreen":
                        // OnScreen and OffScreen both take the raw argument. Only OnScreen waits
                        // 1.5 s afterwards; OffScreen uses the default pause.
                        OnScreen(arg);
                        delay = 1500;
                        break;
                    case "offscreen":
                        OffScreen(arg);
                        break;
                    case "drag":
                        // Drag, TrimClip and RealKey get ui and the Report callback so they can
                        // report from their own steps. Each is followed by a fixed settle time
                        // rather than a wait task.
                        Drag(arg, ui, Report);
                        delay = 1500;
                        break;
                    case "trimclip":
                        TrimClip(arg, ui, Report);
                        delay = 2000;
                        break;
                    case "realkey":
                        RealKey(arg, ui, Report);
                        delay = 1500;
                        break;
                    case "rightclickcard":
                        // The argument must parse as an integer card index. Whatever text
                        // RightClickCard returns is reported as is.
                        Report(RightClickCard(int.Parse(arg)));
                        delay = 900;
                        break;
                    case "maskrect":
                        // EditorWindow.Last is used without a null check here, as in most editor
                        // commands below. With no editor open, the member access throws and the
                        // outer catch reports FAILED.
                        Report("mask rect: " + EditorWindow.Last.TestMaskRect());
                        break;
                    case "shotall":
                        // ShotAll and MenuKey return the text to report. The tray commands that
                        // open the native menu pause 900 ms for it.
                        Report(UiTest.ShotAll(arg));
                        break;
                    case "traymenu":
                        UiTest.TrayMenu();
                        delay = 900;
                        break;
                    case "menukey":
                        Report(UiTest.MenuKey(arg));
                        delay = 400;
                        break;
                    case "menuclose":
                        // Close the native tray menu WITHOUT picking an item.
                        TrayIcon.TestCloseMenu();
                        // After the menu closes, the pointer is moved to the position held in
                        // UiTest.savedCursor.
                        UiTest.SetCursorPos(UiTest.savedCursor.X, UiTest.savedCursor.Y);
                        delay = 400;
                        break;
                    case "railfocus":
                        EditorWindow.Last.TestRailFocus();
                        break;
                    case "clickson":
                        EditorWindow.Last.TestClickSoundsOn();
                        break;
                    case "clickprobe":
                        Report(EditorWindow.Last.TestClickProbe());
                        break;
                    case "state":
                        // Unlike most editor queries, state tolerates a missing editor: the ?. and
                        // ?? give a fixed line instead of an exception.
                        Report(EditorWindow.Last?.TestState() ?? "state: no editor open");
                        break;
                    case "markerdialog":
                        EditorWindow.Last.TestRenameMarker();
                        delay = 700;
                        break;
                    case "library":
                        // ShowForTest opens the library window. The 2.5 s pause comes before
                        // libselect, libexport or lib reach its Test hook.
                        UI.Library.LibraryWindow.ShowForTest();
                        delay = 2500;
                        break;
                    case "libselect":
                        // Indices are space-separated integers such as "0 2 5", with empty entries
                        // dropped. The int.Parse projection is lazy, so a bad index throws only
                        // when the sequence is enumerated.
                        UI.Library.LibraryWindow.Test!.TestSelect(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                        delay = 900;
                        break;
                    case "libexport":
                        UI.Library.LibraryWindow.Test!.TestExport();
                        delay = 900;
                        break;
                    case "fakeclaude":
                        // The reported text is built first. For "real" it reports real; any other
                        // trimmed argument goes to UseFakeClaude and its return value is reported.
                        // The switch back with UseRealClaude happens afterwards.
                        Report("claude: " + (arg.Trim() == "real" ? "real" : UI.Launch.LaunchTestKit.UseFakeClaude(arg.Trim())));
                        if (arg.Trim() == "real") UI.Launch.LaunchTestKit.UseRealClaude();
                        break;
                    case "fakedirector":
                    {
                        // "<progress> [fail]" — see LaunchTestKit.UseFakeDirector.
                        var extra = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The progress value is parsed with the invariant culture so "0.5" reads
                        // the same on every locale. The fail flag is true only when a second word
                        // is exactly "fail". An empty argument leaves extra empty, and extra[0]
                        // throws.
                        UI.Launch.LaunchTestKit.UseFakeDirector(double.Parse(extra[0],
                            System.Globalization.CultureInfo.InvariantCulture), extra.Length > 1 && extra[1] == "fail");
                        break;
                    }
                    case "nodirector":
                        UI.Launch.LaunchTestKit.UseNoDirector();
                        break;
                    case "creator":
                        // An empty argument passes null and opens the creator at its default step.
                        // Otherwise the integer is cast straight to CreatorStep, without a check
                        // that the value names a step.
                        UI.Launch.LaunchCreatorWindow.Show(null, arg.Trim().Length > 0
                            ? (UI.Launch.CreatorStep)int.Parse(arg) : null);
                        delay = 1500;
                        break;
                    case "creatorgo":
                        // View! assumes the creator window is open. The step number is cast the
                        // same way as for creator.
                        UI.Launch.LaunchCreatorWindow.View!.Go((UI.Launch.CreatorStep)int.Parse(arg));
                        delay = 900;
                        break;
                    case "creatorset":
                    {
                        // "field=value;field=value". Unknown fields are ignored.
                        var m = UI.Launch.LaunchCreatorWindow.Model;
                        // Pairs are applied left to right. For example,
                        // "product=Acme;length=30;feature1t=Fast" sets Product, parses 30 into
                        // Length with the invariant culture and writes the title of Features[1].
                        // Empty pieces from a trailing ';' are dropped.
                        foreach (var pair in arg.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Split at the first '=' only, so a value may itself contain '='. A
                            // piece with no '=' gets an empty value.
                            var kv = pair.Split('=', 2);
                            var v = kv.Length > 1 ? kv[1] : "";
                            // Brief is read again for each pair. Most fields write into it, while
                            // accent and features write into the model itself.
                            var b = m.Brief;
                            var field = kv[0].Trim();
                            switch (field)
                            {
                                case "product":   b.Product = v; break;
                                case "launch":    b.Launch = v; break;
                                case "audience":  b.Audience = v; break;
                                case "cta":       b.Cta = v; break;
                                case "website":   b.Website = v; break;
                                // The word "wide" is stored as a null Format; any other text is
                                // kept as given.
                                case "format":    b.Format = v == "wide" ? null : v; break;
                                // After the new film type is stored, FixMusicForFilmType runs on
                                // the model, so a music pair placed after type is applied after
                                // that call.
                                case "type":      b.FilmType = v; m.FixMusicForFilmType(); break;
                                case "length":    b.Length = double.Parse(v, System.Globalization.CultureInfo.InvariantCulture); break;
                                case "music":     b.Music = v; break;
                                case "voiceover": b.Voiceover = v; break;
                                // Look names parse case-insensitively. An unknown look, like any
                                // bad number, throws out of the loop, which leaves earlier pairs
                                // applied and Touch not called.
                                case "look":      b.Look = Enum.Parse<Alletra.Core.LaunchLook>(v, true); break;
                                case "accent":    m.Accent = v; break;
                                case "features":  m.FeatureCount = int.Parse(v); break;
                                case "hook":      b.Aida.Hook = v; break;
                                case "oneliner":  b.Aida.OneLiner = v; break;
                                case "closing":   b.Aida.Closing = v; break;
                                // shot appends, so several shot pairs add several screenshots, and
                                // screenshots already in the brief stay.
                                case "shot":      b.Screenshots.Add(v); break;
                                case "script":    b.ScriptOverride = v; break;
                            }
                            // Field names of exactly nine characters that start with "feature"
                            // address one feature. Zero-based position 7 is a single-digit index
                            // and position 8 picks the part: "feature2t" sets Features[2].Title,
                            // and "feature2d" (any letter but 't') sets its Description. A
                            // non-digit at position 7 gives an index outside 0 to 9.
                            if (field.StartsWith("feature") && field.Length == 9)
                            {
                                var i = field[7] - '0';
                                if (field[8] == 't') b.Aida.Features[i].Title = v;
                                else b.Aida.Features[i].Description = v;
                            }
                        }
                        // Touch runs once, after every pair has been applied, rather than once per
                        // field.
                        m.Touch();
                        delay = 700;
                        break;
                    }
                    case "creatorshot":
                        // Capture is given a window handle and the argument and returns the text
                        // to report. pillshot and the other *shot commands use it the same way for
                        // their own windows.
                        Report(Capture(UI.Launch.LaunchCreatorWindow.Handle, arg));
                        break;
                    case "pillshot":
                        Report(Capture(UI.Launch.MiniPill.TestHandle, arg));
                        break;
                    case "creatorfetch":
                        // The creator model commands below call the model directly and only pause
                        // for a fixed time. None of them holds the script until the work they
                        // start finishes; creatorwait does that.
                        UI.Launch.LaunchCreatorWindow.Model.Fetch();
                        delay = 400;
                        break;
                    case "creatordraft":
                        UI.Launch.LaunchCreatorWindow.Model.DraftFromWebsite();
                        delay = 300;
                        break;
                    case "creatorstopdraft":
                        UI.Launch.LaunchCreatorWindow.Model.StopDrafting();
                        delay = 300;
                        break;
                    case "creatorcreate":
                        UI.Launch.LaunchCreatorWindow.Model.Create();
                        delay = 400;
                        break;
                    case "creatorgenerate":
                        UI.Launch.LaunchCreatorWindow.Model.Generate();
                        delay = 400;
                        break;
                    case "creatorapprove":
                        // An empty argument approves the script text held in ScriptReview, or an
                        // empty string when that is null. Any other argument is approved as the
                        // script itself.
                        UI.Launch.LaunchCreatorWindow.Model.ApproveScript(
                            arg.Trim().Length > 0 ? arg : UI.Launch.LaunchCreatorWindow.Model.ScriptReview ?? "");
                        delay = 400;
                        break;
                    case "creatorstop":
                        UI.Launch.LaunchCreatorWindow.Model.Stop();
                        delay = 400;
                        break;
                    case "creatorkeep":
                        UI.Launch.LaunchCreatorWindow.Model.KeepWorking();
                        delay = 600;
                        break;
                    case "creatorreopen":
                        UI.Launch.LaunchCreatorWindow.Model.Reopen();
                        delay = 600;
                        break;
                    case "creatorclose":
                        UI.Launch.LaunchCreatorWindow.Close();
                        delay = 400;
                        break;
                    case "creatorwait":
                    {
                        // "<seconds> [condition]": waits until the condition ("idle" by
                        // default) holds, at most that long.
                        var w = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The first word is a limit in seconds, parsed with the invariant culture
                        // so "2.5" works. The second word names the condition and defaults to
                        // "idle".
                        var limit = double.Parse(w[0], System.Globalization.CultureInfo.InvariantCulture);
                        var until = w.Length > 1 ? w[1] : "idle";
                        // CreatorWaitAsync runs on the thread pool so the UI thread stays free to
                        // update the model it checks. Its task holds the script.
                        wait = Task.Run(() => CreatorWaitAsync(until, limit));
                        break;
                    }
                    // ElementShot.SaveAsync renders the page's element tree to the trimmed path.
                    // The continuation reports "rendered" and the result, or the base exception's
                    // message, so a failed render becomes a report line and still releases the
                    // script.
                    case "creatorrender":
                        // Pixel-test a creator page.
                        wait = UI.Launch.ElementShot
                            .SaveAsync(UI.Launch.LaunchCreatorWindow.View!, arg.Trim())
                            .ContinueWith(t => Report(t.Exception == null ? "rendered " + t.Result
                                : "render FAILED: " + (t.Exception.GetBaseException().Message ?? "?")));
                        break;
                    case "fakerevise":
                    {
                        // "<progress> [fail]"
                        var extra = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Same argument form as fakedirector: progress parsed with the invariant
                        // culture, and fail only for an exact second word "fail".
                        UI.Launch.LaunchTestKit.UseFakeRevise(double.Parse(extra[0],
                            System.Globalization.CultureInfo.InvariantCulture), extra.Length > 1 && extra[1] == "fail");
                        break;
                    }
                    // "12.5-20" becomes the pair (12.5, 20). The argument is split on '-' once per
                    // bound, and only the first two pieces are read. A blank argument passes null.
                    case "filmchange":
                        // "<start>-<end>" is the requested change range; omitting it
                        // leaves the prediction untouched.
                        EditorWindow.Last.BeginFilmChange(
                            string.IsNullOrWhiteSpace(arg)
                                ? null
                                : (double.Parse(arg.Split('-')[0], System.Globalization.CultureInfo.InvariantCulture),
                                   double.Parse(arg.Split('-')[1], System.Globalization.CultureInfo.InvariantCulture)));
                        delay = 1200;
                        break;
                    case "filmchangeset":
                        // TestChange! assumes a change session exists. Without one, setting
                        // Request throws and is reported as FAILED.
                        EditorWindow.Last.TestChange!.Request = arg;
                        break;
                    case "filmchangestart":
                        // Start, Stop and Undo go straight to the session. The fixed pauses give
                        // the sheet time to update before the next command.
                        EditorWindow.Last.TestChange!.Start();
                        delay = 500;
                        break;
                    case "filmchangestop":
                        EditorWindow.Last.TestChange!.Stop();
                        delay = 300;
                        break;
                    case "filmchangeshot":
                        wait = UI.Launch.ElementShot
                            .SaveAsync(EditorWindow.Last.TestChangeSheet!, arg.Trim())
                            .ContinueWith(t => Report(t.Exception == null ? "rendered " + t.Result
                                : "render FAILED: " + (t.Exception.GetBaseException().Message ?? "?")));
                        break;
                    case "filmchangestate":
                    {
                        var session = EditorWindow.Last.TestChange;
                        // With no session the line is "no change". Otherwise it gives the
                        // session's current item, step and render fraction, the version count
                        // MotionDirector holds for the session's project, and the failure or "-".
                        Report(session == null ? "no change" :
                            $"change {session.Current} step {session.Step} render {session.RenderFraction} " +
                            $"versions {Film.MotionDirector.VersionCount(session.Project)} failure {session.Failure ?? "-"}");
                        break;
                    }
                    case "filmchangewait":
                    {
                        // Until the revision reaches a stage, within the given seconds.
                        var until = DateTime.UtcNow.AddSeconds(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        wait = Task.Run(() => FilmChangeWaitAsync(until));
                        break;
                    }
                    case "filmchangeundo":
                    {
                        // When the change sheet is showing, undo goes through the sheet's own
                        // TestUndo. Otherwise it calls the session's Undo directly.
                        if (EditorWindow.Last.TestChangeSheet is UI.Launch.FilmChangeSheet f) f.TestUndo();
                        else EditorWindow.Last.TestChange!.Undo();
                        delay = 600;
                        break;
                    }
                    case "opendoc":
                        // Reads the editor's in-memory document, not project.json. It reports
                        // "none" when there is no launch brief or the brief has no product.
                        Report("launch brief in project: " + (EditorWindow.Last.Model.Document.Launch?.Product ?? "none"));
                        break;
                    case "fakemaster":
                    {
                        // "<progress> [fail]" — see LaunchTestKit.UseFakeMaster.
                        var extra = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        UI.Launch.LaunchTestKit.UseFakeMaster(double.Parse(extra[0],
                            System.Globalization.CultureInfo.InvariantCulture), extra.Length > 1 && extra[1] == "fail");
                        break;
                    }
                    case "exportsheet":
                        EditorWindow.Last.TestOpenExport();
                        delay = 900;
                        break;
                    case "exportheight":
                        // Only writes the export.height setting as an integer; no export runs. A
                        // non-integer argument throws before the setting changes.
                        Settings.Set("export.height", int.Parse(arg));
                        delay = 500;
                        break;
                    // The overlay host's element tree is rendered, and the continuation turns a
                    // fault into a report line, as in creatorrender.
                    case "sheetshot":
                        // Pixel-test the open sheet from its own element tree.
                        wait = UI.Launch.ElementShot.SaveAsync(EditorWindow.Last.TestOverlays!, arg.Trim())
                            .ContinueWith(t => Report(t.Exception == null ? "rendered " + t.Result
                                : "render FAILED: " + (t.Exception.GetBaseException().Message ?? "?")));
                        break;
                    case "master":
                        EditorWindow.Last.Model.RenderMaster();
                        delay = 400;
                        break;
                    case "masterstate":
                    {
                        // What the sheet's button and status line are bound to.
                        var m = EditorWindow.Last.Model;
                        // MasterProgress prints with two decimals, or "-" when it is null.
                        Report($"master can {m.CanRenderMaster} progress {m.MasterProgress?.ToString("0.00") ?? "-"} source height {m.SourceVideoHeight}");
                        break;
                    }
                    case "analyzeshot":
                        // AnalyzeAsync gets the trimmed path and a default token that never
                        // cancels. The report lists each result's Name.
                        wait = Film.ScreenshotAnalyzer.AnalyzeAsync(arg.Trim(), default)
                            .ContinueWith(t => Report(t.Exception == null ? "analyzed " + string.Join(", ", t.Result.Select(p => p.Name))
                                : "analyze FAILED: " + (t.Exception.GetBaseException().Message ?? "?")));
                        break;
                    case "modelsshot":
                    {
                        // The '|'-separated fields are passed whole to ModelsShotAsync, which runs
                        // on the thread pool.
                        var g = arg.Split('|');
                        wait = Task.Run(() => ModelsShotAsync(g));
                        break;
                    }
                    case "mapshot":
                        // Regions with an empty Id are left out of the reported list.
                        wait = new Film.FilmUiServices().MapRegions(arg.Trim())
                            .ContinueWith(t => Report(t.Exception == null
                                ? "regions " + string.Join(", ", t.Result.Where(r => r.Id != "").Select(r => r.Id))
                                : "map FAILED: " + (t.Exception.GetBaseException().Message ?? "?")));
                        break;
                    case "creatorprobe":
                        // Both creator queries report text built by the creator code. creatorprobe
                        // gives "no view" when the window's view is null.
                        Report(UI.Launch.LaunchCreatorWindow.View?.Probe() ?? "no view");
                        break;
                    case "creatorstate":
                        Report(UI.Launch.LaunchCreatorWindow.StateLine());
                        break;
                    case "parity":
                        // The test suites below take the argument and Report. Those that return a
                        // task (parity, perf, motion, qa, rec, exportx) hold the script until they
                        // finish, while crash and layout rely on their fixed pause.
                        wait = ParityTest.Run(arg, Report);
                        delay = 300;
                        break;
                    case "crash":
                        CrashTest.Run(arg, Report);
                        delay = 300;
                        break;
                    case "theme":
                        // Dark for any argument except exactly "light". The report reads IsDark
                        // back instead of echoing the request.
                        Theme.Tokens.Apply(arg.Trim() != "light");
                        Report("theme " + (Theme.Tokens.IsDark ? "dark" : "light"));
                        delay = 800;
                        break;
                    // GpuReset.Report is given ui and a COMException built with a fixed HRESULT,
                    // so the handling runs without a real device failure.
                    case "gpulost":
                        // Simulate a GPU-device-removed COM failure.
                        Interop.GpuReset.Report(ui, new System.Runtime.InteropServices.COMException(
                            "device removed (test)", unchecked((int)0x887A0005)));
                        // GpuLost is read 800 ms later, after the reset handling has had time to
                        // run. That report is the wait task, so the script holds until it is made.
                        wait = Task.Delay(800).ContinueWith(_ => Report("gpu " + GpuLost?.ToString()));
                        break;
                    case "perf":
                        wait = PerfTest.Run(arg, Report);
                        delay = 100;
                        break;
                    case "motion":
                        wait = MotionTest.Run(arg, Report);
                        delay = 100;
                        break;
                    case "layout":
                        LayoutTest.Run(arg, Report);
                        delay = 400;
                        break;
                    case "qa":
                        wait = QaTest.Run(arg, Report);
                        delay = 250;
                        break;
                    case "openzoom":
                        // Opens the project folder directly with a 640x400 starting rectangle at
                        // (-3500, 300) and the folder's thumbnail.jpg as the image. Unlike open,
                        // it does not check OpenError.
                        EditorWindow.Open(arg.Trim(), new Windows.Foundation.Rect(-3500, 300, 640, 400),
                            Path.Combine(arg.Trim(), "thumbnail.jpg"));
                        delay = 150;
                        break;
                    case "rec":
                        wait = RecorderTest.Run(arg, Report);
                        delay = 200;
                        break;
                    case "take":
                        // TakeTest.Run finishes before returning and gives the text to report.
                        Report(TakeTest.Run(arg));
                        delay = 300;
                        break;
                    case "exportx":
                        wait = Alletra.App.ExportTest.Run(arg, Report);
                        delay = 200;
                        break;
                    case "palette":
                    {
                        // "list" reports the titles without running them; "all" runs
                        // every command except those that start a recording or go full
                        // screen; anything else runs the named entries, by index or title.
                        var w = EditorWindow.Last;
                        var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // list reports each entry as index=title joined by " | ", e.g. "0=<first
                        // title> | 1=<second title>", without running anything.
                        if (words[0] == "list") Report("palette: " + string.Join(" | ", w.TestCommandTitles.Select((t, i) => $"{i}={t}")));
                        else if (words[0] == "all")
                            for (var i = 0; i < w.TestCommandTitles.Count; i++)
                            {
                                // These are prefix tests, so every title beginning with either
                                // phrase is skipped. Each other entry is run and reported in index
                                // order.
                                if (w.TestCommandTitles[i].StartsWith("New recording") ||
                                    w.TestCommandTitles[i].StartsWith("Play full screen")) continue;
                                Report("palette " + w.TestRunCommand(i));
                            }
                        else foreach (var i in words.Skip(1))
                        {
                            // Every word after the first is run; the first word only selects this
                            // branch. So "palette run 3 <title>" runs entry 3 and then the entry
                            // with that exact title.
                            var titles = w.TestCommandTitles;
                            // A number is used as an index without a range check. A title with no
                            // exact match gives -1 from FindIndex.
                            var n = int.TryParse(i, out var idx) ? idx : titles.ToList().FindIndex(t => t == i);
                            // A missing title becomes a FAILED line for that word while the
                            // remaining words still run.
                            Report(n < 0 ? $"FAILED palette: no entry \"{i}\"" : "palette " + w.TestRunCommand(n));
                        }
                        delay = 600;
                        break;
                    }
                    case "subtitles":
                    {
                        var m = EditorWindow.Last.Model;
                        // SRT text, with 0 as the second argument. The report also gives the word
                        // count and the map's duration to two decimals.
                        var text = m.Subtitles(CoreCommon.SubtitleFormat.Srt, 0);
                        // Newlines become '/' so the subtitles fit the one-line report, and then
                        // only the first 160 characters are kept. Math.Min keeps the slice valid
                        // for shorter text.
                        Report($"subtitles: words {m.Words.Count} map {m.Map.Duration:0.00}s text {text.Length} chars: " +
                            text.Replace('\n', '/')[..Math.Min(160, text.Length)]);
                        break;
                    }
                    case "lib":
                    {
                        // Splits into a subcommand and the rest; Test! assumes the library window
                        // is open. A subcommand not listed below matches nothing and reports
                        // nothing.
                        var args = arg.Split(' ', 2, StringSplitOptions.TrimEntries);
                        var w = UI.Library.LibraryWindow.Test!;
                        switch (args[0])
                        {
                            // search sends the rest of the argument, or an empty string when there
                            // is none.
                            case "search": w.TestSearch(args.Length > 1 ? args[1] : ""); delay = 600; break;
                            case "shown": Report("lib shown: " + w.TestShown()); break;
                            // menu needs an integer after the subcommand; without one, args[1]
                            // throws.
                            case "menu": Report("lib menu: " + w.TestMenu(int.Parse(args[1]))); break;
                            // refresh hands back the window's task, so the next command waits for
                            // it and then 500 ms more.
                            case "refresh": wait = w.TestRefresh(); delay = 500; break;
                            case "load":
                            {
                                // Times LibraryStore.Load called directly on this thread, apart
                                // from the window, and reports the project count and milliseconds.
                                var load = Diagnostics.Stopwatch.StartNew();
                                var list = UI.Library.LibraryStore.Load();
                                Report($"lib load: {list.Count} projects in {load.ElapsedMilliseconds} ms");
                                break;
                            }
                        }
                        break;
                    }
                    case "strays":
                        // The titles list appears only when Strays is positive, with duplicate
                        // titles collapsed by Distinct.
                        Report("strays " + UiTest.Strays + (UiTest.Strays > 0 ? " (" + string.Join(", ", UiTest.StrayTitles.Distinct()) + ")" : ""));
                        break;
                    case "cropsheet":
                        EditorWindow.Last.TestOpenCrop();
                        delay = 900;
                        break;
                    case "shortcutsheet":
                        EditorWindow.Last.TestOpenShortcuts();
                        delay = 900;
                        break;
                    case "toast":
                        EditorWindow.Last.TestToast(arg);
                        delay = 600;
                        break;
                    case "lanescroll":
                        EditorWindow.Last.TestScrollLanes(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        delay = 600;
                        break;
                    case "layoutinfo":
                        Report(EditorWindow.Last.TestLayoutInfo());
                        break;
                    case "demoproject":
                        wait = DesignTest.Run(arg, Report);
                        delay = 200;
                        break;
                    case "place":
                    {
                        // "<width>x<height>": move and resize the editor window.
                        var dim = arg.Split('x');
                        // "1280x720" places the editor window at (-4000, 40) with that size. An
                        // argument without 'x' leaves one part, and dim[1] throws.
                        EditorWindow.Last.TestPlace(new Windows.Graphics.RectInt32(-4000, 40, int.Parse(dim[0]), int.Parse(dim[1])));
                        delay = 700;
                        break;
                    }
                    case "blackvideo":
                    {
                        // "<path>|<seconds>": a short solid video.
                        var x = arg.Split('|');
                        // Writes the file synchronously with the duration parsed by the invariant
                        // culture and a default token. The report names the path.
                        Film.CanvasVideo.Write(x[0], double.Parse(x[1], System.Globalization.CultureInfo.InvariantCulture), default);
                        Report("black video " + x[0]);
                        break;
                    }
                    case "billingstate":
                    {
                        var b = Billing.Shared;
                        // Only reads: the plan, personal and workspace plans, balance, films left,
                        // the loading flag, the pending upgrade, welcome, whether the current plan
                        // uses own keys, and what BillingHost.TestOpened holds.
                        Report($"billing plan={b.Plan} personal={b.Personal?.Plan} workspace={b.Workspace?.Plan} balance={b.Balance} " +
                            $"films={b.FilmsLeft} loading={b.Loading} upgrade={b.Upgrade} welcome={b.Welcome} " +
                            $"ownKeys={PlanInfo.OwnKeys(Billing.Current)} opened=[{string.Join(", ", Plans.BillingHost.TestOpened)}]");
                        break;
                    }
                    case "billingrefresh":
                        wait = Task.Run(() => BillingRefreshAsync());
                        break;
                    case "upgradestate":
                        Report("upgrade " + UI.PlanViews.UpgradeWindow.TestState);
                        break;
                    case "upgradeshot":
                        Report(Capture(UI.PlanViews.UpgradeWindow.TestHandle, arg));
                        break;
                    case "checkoutpress":
                    {
                        // Press the Nth checkout button on the open page, in code.
                        var buttons = new List<UI.PlanViews.CheckoutButton>();
                        var page = UI.PlanViews.UpgradeWindow.TestView;
                        // FindButtons collects the checkout buttons under the page. With no page
                        // open the list stays empty, and any index reports "no button".
                        if (page != null) FindButtons(page, buttons);
                        // A missing or non-numeric argument means button 0.
                        var n = int.TryParse(arg.Trim(), out var i) ? i : 0;
                        // Only the upper bound is tested here, so a negative index reaches
                        // buttons[n] and throws into the outer catch.
                        if (n >= buttons.Count) { Report($"checkoutpress: no button {n} (found {buttons.Count})"); break; }
                        var button = buttons[n];
                        // The continuation reports the button's Description. A faulted run adds
                        // FAILED and the base message; any other outcome, including a cancelled
                        // run, reports "done".
                        wait = button.Run().ContinueWith(t => Report(button.Description
                            + (t.IsFaulted ? " FAILED: " + t.Exception!.GetBaseException().Message : " done")));
                        break;
                    }
                    case "billingcall":
                    {
                        var b = Billing.Shared;
                        var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The billing object and the words are captured now, so BillingCallAsync
                        // works with them on the pool.
                        wait = Task.Run(() => BillingCallAsync(b, a));
                        break;
                    }
                    case "libraryadd":
                        wait = Task.Run(() => LibraryAddAsync(arg));
                        break;
                    case "sharecreate":
                    {
                        var g = arg.Split('|');
                        wait = Task.Run(() => ShareCreateAsync(g));
                        break;
                    }
                    case "linkupdate":
                    {
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        wait = Task.Run(() => LinkUpdateAsync(g));
                        break;
                    }
                    case "cloudload":
                        wait = Task.Run(() => CloudLoadAsync());
                        break;
                    case "upgradeshow":
                    {
                        // "<reason>[:<value>]" — opens the upgrade window over whatever is open.
                        var b = Billing.Shared;
                        // The argument splits at every ':' into a reason and an optional value,
                        // e.g. "export:2160" or "credits:50". Reasons that need a value throw when
                        // it is missing.
                        var a = arg.Trim().Split(':');
                        switch (a[0])
                        {
                            case "plans": b.Upgrade = new UpgradeReason.Plans(); break;
                            case "tries": b.Upgrade = new UpgradeReason.TriesUsed(ParseFeature(a[1])); break;
                            case "films": b.Upgrade = new UpgradeReason.Films(); break;
                            // seats uses the current team id, or Guid.Empty when there is no team.
                            case "seats": b.Upgrade = new UpgradeReason.Seats(Cloud.Shared.TeamId ?? Guid.Empty); break;
                            case "feature": b.Upgrade = new UpgradeReason.ForFeature(Enum.Parse<Feature>(a[1], true)); break;
                            // credits with no value passes null.
                            case "credits": b.Upgrade = new UpgradeReason.Credits(a.Length > 1 ? int.Parse(a[1]) : null); break;
                            case "storage": b.Upgrade = new UpgradeReason.StorageFull(null); break;
                            // welcome sets Welcome instead of Upgrade, so a pending Upgrade is
                            // left as it was.
                            case "welcome": b.Welcome = Enum.Parse<Plan>(a[1], true); break;
                            case "signin": b.Upgrade = new UpgradeReason.SignIn(a.Length > 1 ? Enum.Parse<Feature>(a[1], true) : null); break;
                            case "export": b.Upgrade = new UpgradeReason.Export(int.Parse(a[1])); break;
                            case "signinrecord": b.Upgrade = new UpgradeReason.SignInToRecord(); break;
                            case "recording": b.Upgrade = new UpgradeReason.RecordingLimit(); break;
                            // Any reason not listed, including an empty argument, clears both
                            // Upgrade and Welcome.
                            default:
                                b.Upgrade = null;
                                b.Welcome = null;
                                break;
                        }
                        delay = 1500;
                        break;
                    }
                    case "upgradecompare":
                        // Any argument other than "off" turns the comparison on.
                        UI.PlanViews.UpgradeWindow.TestCompare(arg.Trim() != "off");
                        delay = 1200;
                        break;
                    case "gates":
                    {
                        // What every gate in the app is granted, for the state in force
                        // when the command runs.
                        var b = Billing.Shared;
                        // Every Feature value is checked against the current billing state. Below,
                        // every standard export height is checked, plus a 2160 GIF.
                        var features = Enum.GetValues<Feature>().Select(f => f + "=" + b.Allows(f));
                        var heights = ExportOptions.Heights.Select(h =>
                            h + "=" + b.AllowsExport(new ExportOptions { Height = h }));
                        var gif = b.AllowsExport(new ExportOptions { Height = 2160, Format = ExportOptions.FormatKind.Gif });
                        // Upgrade is reset to null after the Allows and AllowsExport queries and
                        // before the limits are read and reported.
                        b.Upgrade = null;
                        var recordLimit = Billing.RecordingLimit(b);
                        var brandLimit = b.BrandLimit;
                        var heightCap = Billing.ExportHeightLimit;
                        // A null height cap reports "any" and null limits report "none". A null
                        // result from FreeBranding.For reports no branding.
                        Report($"gates plan={b.Plan} current={Billing.Current} exportMax={heightCap?.ToString() ?? "any"} [{string.Join(" ", heights)}] gif2160={gif} " +
                            $"recordLimit={recordLimit?.ToString() ?? "none"} brandLimit={brandLimit?.ToString() ?? "none"} " +
                            $"branding={(CoreCommon.FreeBranding.For(Billing.Current, true) == null ? "none" : "free")} " +
                            $"ownKeys={CoreCommon.PlanCatalog.Numbers(b.Plan).OwnKeys} hasFilm={b.HasFilm(false)} | "
                            + string.Join(" ", features));
                        break;
                    }
                    case "quota":
                    {
                        // What recording is allowed for right now, and the two numbers
                        // behind it.
                        var q = UI.RecordingQuotaHost.Quota;
                        // MayRecord is evaluated with the shared cloud and billing objects, and
                        // Upgrade is read after that call.
                        Report($"quota made={q.Made} left={q.Left} mayRecord={q.MayRecord(Cloud.Shared, Billing.Shared)} " +
                            $"upgrade={Billing.Shared.Upgrade}");
                        break;
                    }
                    case "mock":
                    {
                        // Split at the first '|' only, so the second field may contain '|'.
                        // MockAsync gets both fields on the pool.
                        var g = arg.Split('|', 2);
                        wait = Task.Run(() => MockAsync(g));
                        break;
                    }
                    case "sync":
                        // SyncTest also gets Capture, so it can take window shots itself.
                        wait = SyncTest.Run(arg, Report, Capture);
                        delay = 300;
                        break;
                    case "settings":
                    {
                        // A section name parses case-insensitively. An unknown or empty name opens
                        // Settings without a section.
                        UI.SettingsWindow.Show(Enum.TryParse<UI.SettingsSection>(arg.Trim(), true, out var section) ? section : null);
                        delay = 1500;
                        break;
                    }
                    case "settingsshot":
                        Report(Capture(UI.SettingsWindow.TestHandle, arg));
                        break;
                    case "settingsrender":
                    {
                        // Pixel-test a Settings page from its element tree.
                        var view = UI.SettingsWindow.TestRoot;
                        // The continuation runs on the synchronization context captured on the
                        // thread running Tick, so Report is called there. With no page open, a
                        // pool task reports the failure so that wait still completes.
                        wait = view != null
                            ? UI.Launch.ElementShot.SaveAsync(view, arg.Trim())
                                .ContinueWith(t => Report(t.Exception == null ? "rendered " + t.Result
                                    : "render FAILED: " + (t.Exception.GetBaseException().Message ?? "?")),
                                    TaskScheduler.FromCurrentSynchronizationContext())
                            : Task.Run(() => Report("render FAILED: no settings page open"));
                        break;
                    }
                    case "librender":
                    {
                        // The library window, for one page — see settingsrender.
                        var lv = UI.Library.LibraryWindow.Test?.TestRoot;
                        // Same as settingsrender, for the library window's root. A missing window
                        // or root reports the failure instead.
                        wait = lv != null
                            ? UI.Launch.ElementShot.SaveAsync(lv, arg.Trim())
                                .ContinueWith(t => Report(t.Exception == null ? "rendered " + t.Result
                                    : "render FAILED: " + (t.Exception.GetBaseException().Message ?? "?")),
                                    TaskScheduler.FromCurrentSynchronizationContext())
                            : Task.Run(() => Report("render FAILED: no library window open"));
                        break;
                    }
                    case "settingssection":
                        UI.SettingsWindow.TestSection(arg);
                        delay = 900;
                        break;
                    case "settingssignin":
                        // Any argument other than "off" turns sign-in on; a 4.5 s pause follows.
                        UI.SettingsWindow.TestSignIn(arg.Trim() != "off");
                        delay = 4500;
                        break;
                    case "settingssheet":
                        UI.SettingsWindow.TestSheet(arg.Trim());
                        delay = 700;
                        break;
                    case "photoupload":
                        // When no upload hook is set, Task.CompletedTask is used and the report
                        // reads "photo done". A faulted upload reports its base message.
                        wait = (UI.ProfilePhoto.TestUpload?.Invoke(arg.Trim()) ?? Task.CompletedTask)
                            .ContinueWith(t => Report(t.Exception == null ? "photo done" : "FAILED photo: "
                                + (t.Exception.GetBaseException().Message ?? "?")), TaskScheduler.FromCurrentSynchronizationContext());
                        break;
                    case "photoremove":
                        wait = (UI.ProfilePhoto.TestRemove?.Invoke() ?? Task.CompletedTask)
                            .ContinueWith(t => Report(t.Exception == null ? "photo removed" : "FAILED photo: "
                                + (t.Exception.GetBaseException().Message ?? "?")), TaskScheduler.FromCurrentSynchronizationContext());
                        break;
                    case "renameteam":
                        // The ?. makes this do nothing when the People page has not set its hook;
                        // the pause still applies.
                        UI.PeoplePage.TestRenameTeam?.Invoke(arg.Trim());
                        delay = 1200;
                        break;
                    case "planquestion":
                    {
                        // Which question the last plan activity showed, and with what
                        // answers.
                        var q = UI.PlanViews.PlanKit.LastQuestion;
                        // Reports Title, Confirm and Message of the last question PlanKit
                        // recorded, or "none".
                        Report("plan question: " + (q == null ? "none" : q.Title + " | " + q.Confirm + " | " + q.Message));
                        break;
                    }
                    case "settingsswitcher":
                        UI.SettingsWindow.TestSwitcher();
                        delay = 700;
                        break;
                    case "cloudstate":
                    {
                        var c = Cloud.Shared;
                        // Read on this thread without waiting. User and email print empty when
                        // there is no profile, and the URL comes from CloudConfig.
                        Report($"cloud ready={c.IsReady} signedIn={c.IsSignedIn} user={c.Profile?.Name} email={c.Profile?.Email} " +
                            $"teams=[{string.Join(", ", c.Teams.Select(t => t.DisplayName))}] team={c.Team?.DisplayName} role={c.Role} " +
                            $"members={c.Members.Count} url={CloudConfig.Url}");
                        break;
                    }
                    case "cloudwait":
                    {
                        // Blocks until a cloud condition holds or the argument's time (ms, default 8000) elapses.
                        var w = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The second word is the limit in milliseconds, 8000 when absent.
                        var limit = w.Length > 1 ? int.Parse(w[1]) : 8000;
                        var c = Cloud.Shared;
                        // members:N compares the member count with N, which is parsed again on
                        // each poll. An unknown condition never holds, so the wait runs to its
                        // limit.
                        Func<bool> met = w[0] switch
                        {
                            "signedin" => () => c.IsSignedIn,
                            "signedout" => () => !c.IsSignedIn,
                            "team" => () => c.Team != null,
                            var x when x.StartsWith("members:") => () => c.Members.Count == int.Parse(x[8..]),
                            _ => () => false,
                        };
                        // Poll, never block: a blocked UI thread starves the very
                        // dispatch the condition waits on and the wait times out.
                        wait = Task.Run(async () =>
                        {
                            // The deadline is set when the pool task starts, and the loop checks
                            // every 60 ms. It ends quietly on timeout and reports nothing either
                            // way, so a scenario has to check state afterwards.
                            var end = DateTime.UtcNow.AddMilliseconds(limit);
                            while (DateTime.UtcNow < end && !met()) await Task.Delay(60);
                        });
                        break;
                    }
                    case "cloudcall":
                    {
                        // Drives in-app sign-in/up, team create/invite/accept/role/remove,
                        // refresh, sign out — through the model, outside the WebView.
                        var c = Cloud.Shared;
                        // Split once into the verb and the rest, where the rest is '|'-separated:
                        // "signin <email>|<password>" gives a = [email, password]. A verb alone
                        // gives an empty array.
                        var sp = arg.Split(' ', 2, StringSplitOptions.None);
                        var a = sp.Length > 1 ? sp[1].Split('|') : Array.Empty<string>();
                        // The switch only builds a delegate; the service is not called until the
                        // task below runs. An unknown verb throws here on the dispatching thread,
                        // and the outer catch reports FAILED. setrole takes the member id first
                        // and the role second in the argument.
                        Func<Task> call = sp[0] switch
                        {
                            "signin" => () => c.SignInAsync(a[0], a[1]),
                            "signup" => () => c.SignUpAsync(a[0], a[1], a[2]),
                            "signout" => () => c.SignOutAsync(),
                            "createteam" => () => c.CreateTeamAsync(a[0]),
                            "createinvite" => () => c.CreateInviteAsync(Guid.Parse(a[0]), Enum.Parse<TeamRole>(a[1], true)),
                            "acceptinvite" => () => c.AcceptInviteAsync(a[0]),
                            "setrole" => () => c.SetRoleAsync(Enum.Parse<TeamRole>(a[1], true), Guid.Parse(a[0]), c.TeamId!.Value),
                            "rename" => () => c.RenameTeamAsync(c.TeamId!.Value, a[0]),
                            "refresh" => () => c.Client.RefreshAsync(),
                            "reset" => () => c.SendPasswordResetAsync(a[0]),
                            "setpassword" => () => c.SetPasswordAsync(a[0]),
                            _ => throw new InvalidOperationException("unknown cloudcall " + sp[0])
                        };
                        // Run off the UI thread: a blocked UI thread can't pump the dispatcher.
                        wait = Task.Run(async () =>
                        {
                            // A thrown error is the code under test, not the harness:
                            // report it as a line and let the scenario assert on it.
                            try
                            {
                                await call();
                                // Reported only after the call's task completes without throwing.
                                Report("cloudcall done");
                            }
                            catch (Exception e)
                            {
                                Report("cloudcall THREW: " + (e.Message ?? "?"));
                            }
                        });
                        break;
                    }
                    case "signinwindow":
                    {
                        // Open the sign-in window, from an optional failure notice.
                        var startAt = arg.Trim() switch
                        {
                            "create" => Accounts.SignInView.Start.Create,
                            "newpassword" => Accounts.SignInView.Start.NewPassword,
                            _ => Accounts.SignInView.Start.SignIn
                        };
                        // The argument becomes the failure notice only when it selects the default
                        // sign-in start. "create" and "newpassword" open those pages with no
                        // notice, and any other text opens sign-in with that text passed along.
                        Accounts.SignInWindow.Show(arg.Length > 0 && startAt == Accounts.SignInView.Start.SignIn ? arg : null, startAt);
                        delay = 4500;
                        break;
                    }
                    case "signinfill":
                    {
                        // "email|password|name" — set the visible fields.
                        var a = arg.Split('|');
                        var view = Accounts.SignInWindow.TestView;
                        // ElementAtOrDefault leaves missing fields null, so "a|b" fills the first
                        // two fields and passes null for the third.
                        if (view != null) view.TestFill(a.ElementAtOrDefault(0), a.ElementAtOrDefault(1), a.ElementAtOrDefault(2));
                        else Report("signin no window");
                        delay = 300;
                        break;
                    }
                    case "signinmode":
                    {
                        // welcome / create / back / forgot.
                        var view = Accounts.SignInWindow.TestView;
                        // signinmode, signinstage, signinsubmit and signinforgot all need an open
                        // sign-in window. Otherwise they report "signin no window" and still take
                        // their pause.
                        if (view != null) view.TestMode(arg.Trim());
                        else Report("signin no window");
                        delay = 800;
                        break;
                    }
                    case "signinstage":
                    {
                        var view = Accounts.SignInWindow.TestView;
                        if (view != null) view.TestStage(arg.Trim());
                        else Report("signin no window");
                        delay = 800;
                        break;
                    }
                    case "signingoogle":
                    {
                        // Press Continue with Google; the harness records the address
                        // that would open.
                        var view = Accounts.SignInWindow.TestView;
                        if (view != null) view.TestGoogle();
                        else Report("signin no window");
                        delay = 600;
                        // Read right after TestGoogle in the same step, so it shows what
                        // ExternalLinks recorded synchronously. It is empty text when nothing was
                        // recorded.
                        Report("google would open: " + Accounts.ExternalLinks.LastTest?.ToString());
                        break;
                    }
                    case "helpemail":
                        // Calls the sidebar's EmailSupport with a fixed subject. The report shows
                        // what ExternalLinks recorded.
                        UI.Editor.Sidebar.EmailSupport("Alletra help", null);
                        delay = 300;
                        Report("help would open: " + Accounts.ExternalLinks.LastTest?.ToString());
                        break;
                    case "signinsubmit":
                    {
                        var view = Accounts.SignInWindow.TestView;
                        if (view != null) view.TestSubmit();
                        else Report("signin no window");
                        delay = 1200;
                        break;
                    }
                    case "signinforgot":
                    {
                        var view = Accounts.SignInWindow.TestView;
                        if (view != null) view.TestForgot();
                        else Report("signin no window");
                        delay = 1200;
                        break;
                    }
                    case "signinstate":
                        // Reports the view's own state text, or "no window".
                        Report($"signin {Accounts.SignInWindow.TestView?.TestState() ?? "no window"}");
                        break;
                    // Capture uses the sign-in window's handle.
                    case "signinshot":
                        // The sign-in window's own client area.
                        Report(Capture(Accounts.SignInWindow.TestHandle, arg));
                        break;
                    // A malformed argument throws in the Uri constructor and reports FAILED.
                    // Otherwise HandleAsync's task holds the script.
                    case "deeplink":
                        // Run a link through the same handler launch uses.
                        wait = Accounts.DeepLinks.HandleAsync(new Uri(arg.Trim()));
                        break;
                    // Refresh's return value is reported as is.
                    case "installrefresh":
                        // Refresh the protocol registration from the exe's CURRENT path and
                        // report what it now claims.
                        Report("install registration: " + InstallRegistration.Refresh());
                        break;
                    case "registerprotocol":
                        // Point the protocol at a chosen executable, and report what it
                        // claims afterwards.
                        Accounts.DeepLinks.Register(arg.Trim());
                        // The registered command is read back after Register, so the report
                        // reflects what the registration now holds.
                        Report("protocol command: " + Accounts.DeepLinks.RegisteredCommand());
                        break;
                    case "libshot":
                        Report(Capture(UI.Library.LibraryWindow.Test!.WindowHandle, arg));
                        break;
                    // ReadyWindow.Current is used unchecked by the ready* commands, so with no
                    // ready window they throw into the outer catch.
                    case "readytap":
                        // Press the ready window's circle button (stop and save).
                        UI.Recorder.ReadyWindow.Current.TestTap();
                        delay = 250;
                        break;
                    case "tray":
                        // The tray icon starts on this thread's dispatcher queue. Added is read
                        // straight away, before the 800 ms pause.
                        TrayIcon.Start(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                        delay = 800;
                        Report("tray icon added: " + TrayIcon.Added);
                        break;
                    case "wallpapers":
                    {
                        // Open the Style tab navigated to a category.
                        UI.Editor.InspectorStyle.TestCategory(arg);
                        // Wallpaper mode with no wallpaper picked, so the category page shows
                        // without a picked wallpaper.
                        EditorWindow.Last.Model.EditStyle(s => { s.Background = BackgroundKind.Wallpaper; s.Wallpaper = null; });
                        // The tab switch comes after the style edit, so the Style page opens with
                        // the background already set to wallpaper.
                        EditorWindow.Last.TestTab(Editor.InspectorTab.Style);
                        delay = 1200;
                        break;
                    }
                    case "batch":
                    {
                        // Batch exports go to a fixed subfolder of the temp directory, which is
                        // created if missing.
                        var folder = Path.Combine(Path.GetTempPath(), "alletra-uitest-batch");
                        Directory.CreateDirectory(folder);
                        // One summary for the argument path, named after its file name and dated
                        // now. The remaining fields are fixed.
                        var p = new UI.Library.ProjectSummary(arg, Path.GetFileNameWithoutExtension(arg),
                            DateTime.Now, 5, false, true, null);
                        // The same summary is queued three times at 1080p, which gives the batch
                        // window three entries.
                        UI.Library.BatchExport.Shared.Start([p, p, p], new ExportOptions { Height = 1080 }, folder, null);
                        UI.Library.BatchExportWindow.Show();
                        delay = 1500;
                        break;
                    }
                    case "batchshot":
                        Report(Capture(UI.Library.BatchExportWindow.Current.WindowHandle, arg));
                        break;
                    // Replaces the ready window's film handler with one that reports the file
                    // name. Nothing in this script resets it, so it stays in place for the rest of
                    // the run.
                    case "readylaunch":
                        // Drive the ready window's Film action without the auth flow.
                        UI.Recorder.ReadyWindow.LaunchFilmHandler = p => Report("launch-film " + Path.GetFileName(p));
                        break;
                    case "readystate":
                        Report(UI.Recorder.ReadyWindow.Current.TestState());
                        break;
                    // The argument is handed to the window's key handler as text.
                    case "readykey":
                        // Send a key event into the ready window through its own handler.
                        UI.Recorder.ReadyWindow.Current.TestKey(arg);
                        delay = 500;
                        break;
                    case "ready":
                        UI.Recorder.ReadyWindow.Show(arg);
                        delay = 2500;
                        break;
                    case "readyhover":
                        // Any argument other than "off" turns hover on.
                        UI.Recorder.ReadyWindow.Current.TestHover(arg != "off");
                        delay = 500;
                        break;
                    case "readyshot":
                        Report(Capture(UI.Recorder.ReadyWindow.Current.WindowHandle, arg));
                        break;
                    case "key":
                    {
                        // "NAME [ctrl] [shift] [alt]" through the editor's KeyDown entry.
                        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The key name parses case-insensitively into a VirtualKey, e.g. "key s
                        // ctrl shift". Modifiers are exact lowercase words anywhere in the
                        // argument.
                        var key = Enum.Parse<Windows.System.VirtualKey>(p[0], true);
                        EditorWindow.Last.TestKey(key, p.Contains("ctrl"), p.Contains("shift"), p.Contains("alt"));
                        break;
                    }
                    case "overlaysample":
                        AddSampleOverlays();
                        delay = 600;
                        break;
                    case "layergesture":
                    {
                        // The argument is "<layer index> <gesture> dx dy", with offsets parsed by
                        // the invariant culture.
                        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        EditorWindow.Last.TestLayerGesture(int.Parse(p[0]), p[1],
                            double.Parse(p[2], inv), double.Parse(p[3], inv));
                        delay = 500;
                        break;
                    }
                    case "overlaydrag":
                    {
                        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // The second offset defaults to 0 when absent.
                        EditorWindow.Last.TestOverlayDrag(p[0], double.Parse(p[1], inv),
                            p.Length > 2 ? double.Parse(p[2], inv) : 0);
                        delay = 500;
                        break;
                    }
                    case "addtemplate":
                    {
                        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // An unknown template id throws and reports FAILED.
                        var template = Core.TemplateLibrary.ById(p[0])
                            ?? throw new InvalidOperationException("no template " + p[0]);
                        // An optional second word is the start in seconds; null leaves placement
                        // to AddOverlay.
                        var start = p.Length > 1
                            ? double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) : (double?)null;
                        // The clip comes from the template's Clip(0, 0) and is named after the
                        // template.
                        EditorWindow.Last.Model.AddOverlay(template.Clip(0, 0), start,
                            name: template.Name);
                        delay = 600;
                        break;
                    }
                    case "transition":
                    {
                        // "in|out kind t" (t is progress 0..1). Places the playhead
                        // inside the selected clip's transition window.
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var model = EditorWindow.Last.Model;
                        // The transition kind parses case-insensitively, and t uses the invariant
                        // culture.
                        var kind = Enum.Parse<Core.SceneTransition>(g[1], true);
                        var t = double.Parse(g[2], System.Globalization.CultureInfo.InvariantCulture);
                        // The selected overlay is used unchecked.
                        var clip = model.SelectedOverlay;
                        // "out" sets the clip's out transition; any other first word is
                        // treated as "in".
                        model.Editor.UpdateOverlay(clip.Id, c => { if (g[0] == "out") c.TransitionOut = kind; else c.TransitionIn = kind; });
                        // The transition window is the clip's transition length, capped at half
                        // the clip: a 4 s clip with a 1.5 s transition gives min(1.5, 2) = 1.5 s.
                        var window = Math.Min(clip.TransitionDuration, clip.Duration / 2);
                        // With that 1.5 s window and t = 0.5, "in" seeks to Start + 0.75 s and
                        // "out" seeks to End − 0.75 s. The seek tests for "in" while the update
                        // tested for "out", so any other first word sets the in transition but
                        // seeks into the closing window.
                        model.Seek(g[0] == "in" ? clip.Start + window * t : clip.End - window + window * t);
                        delay = 900;
                        break;
                    }
                    case "addbookend":
                    {
                        // "before|after <template-id>": add a title page beside the film.
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // "before" places the title page ahead of the film, and any other first
                        // word places it after. An unknown template id throws.
                        EditorWindow.Last.Model.AddBookend(g[0] == "before",
                            Core.TemplateLibrary.ById(g[1]) ?? throw new ArgumentException($"no template \"{g[1]}\""));
                        delay = 700;
                        break;
                    }
                    case "importmedia":
                    {
                        // "<file>[|<seconds>]": import one file where asked.
                        var g = arg.Split('|');
                        // The optional seconds field is the start; without it, null leaves
                        // placement to ImportMedia.
                        var start = g.Length > 1 ? double.Parse(g[1], System.Globalization.CultureInfo.InvariantCulture) : (double?)null;
                        // ImportMedia gets a one-file array, and the 2.5 s pause follows the
                        // import call.
                        EditorWindow.Last.Model.ImportMedia([g[0]], start, null);
                        delay = 2500;
                        break;
                    }
                    case "exportbranded":
                    {
                        // "<out>|<opening on|off>": the same Exporter the Export button
                        // runs, against the project the editor holds.
                        var g = arg.Split('|');
                        var model = EditorWindow.Last.Model;
                        // The project is saved first. The document is then encoded and decoded, so
                        // the exporter gets a freshly decoded document rather than the editor's
                        // live one.
                        model.SaveNow();
                        var document = CoreCommon.ProjectBundle.DecodeDocument(
                            CoreCommon.ProjectBundle.EncodeDocument(model.Document));
                        // The bundle keeps the editor's folder and input together with the decoded
                        // document.
                        var bundle = new CoreCommon.ProjectBundle(model.Bundle.Folder, document, model.Bundle.Input);
                        // The opening is on unless the second field is exactly "opening off".
                        // FreeBranding.For can return null, which is reported as "none".
                        var branding = CoreCommon.FreeBranding.For(Billing.Current,
                            g.Length < 2 || g[1] != "opening off");
                        // Fixed 540p at 30 fps with the chosen branding.
                        var exporter = new Render.Exporter(bundle,
                            new CoreCommon.ExportOptions { Height = 540, Fps = 30, Branding = branding }, null);
                        // Export runs on the thread pool while GetResult blocks this thread until
                        // it ends, rethrowing any failure into the outer catch.
                        Task.Run(() => Export(exporter, g[0])).GetAwaiter().GetResult();
                        // The file size is in whole KiB by integer division, so a 1500-byte file
                        // reports 1 KB.
                        Report($"exported {g[0]}: {new FileInfo(g[0]).Length / 1024} KB branding=" +
                            (branding == null ? "none" : branding.Opening ? "opening" : "no opening"));
                        break;
                    }
                    case "export":
                    {
                        // Save the edited project at 540p through the real Exporter.
                        var model = EditorWindow.Last.Model;
                        model.SaveNow();
                        var document = CoreCommon.ProjectBundle.DecodeDocument(
                            CoreCommon.ProjectBundle.EncodeDocument(model.Document));
                        var bundle = new CoreCommon.ProjectBundle(model.Bundle.Folder, document, model.Bundle.Input);
                        // Same as exportbranded, but with no Branding set.
                        var exporter = new Render.Exporter(bundle, new CoreCommon.ExportOptions { Height = 540, Fps = 30 }, null);
                        Task.Run(() => Export(exporter, arg)).GetAwaiter().GetResult();
                        Report($"exported {arg}: {new FileInfo(arg).Length / 1024} KB");
                        break;
                    }
                    case "videoshot":
                    {
                        // The composition's pixels at a time, written to the third field.
                        var g = arg.Split('|');
                        // VideoShotAsync runs on the pool and its result is waited on
                        // synchronously. It returns the pixels together with their width and
                        // height.
                        var (pixels, width, height) = Task.Run(() => VideoShotAsync(g)).GetAwaiter().GetResult();
                        // The bytes are written unchanged to the third field's path.
                        File.WriteAllBytes(g[2], pixels);
                        Report($"saved {g[2]} ({width}x{height})");
                        break;
                    }
                    case "addsound":
                    {
                        // An unknown sound throws and reports FAILED. The 3.5 s pause follows
                        // AddSound.
                        var item = Core.SoundLibrary.Find(arg) ?? throw new InvalidOperationException("no sound " + arg);
                        EditorWindow.Last.Model.AddSound(item);
                        delay = 3500;
                        break;
                    }
                    case "peak":
                    {
                        // Probe the sum-mixed preview between two playhead times.
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // Preview! assumes a preview exists. Both times parse with the invariant
                        // culture, and the peak prints to three decimals.
                        Report($"peak {g[0]}..{g[1]}: {EditorWindow.Last.Model.Preview!.TestPeak(double.Parse(g[0], inv), double.Parse(g[1], inv)):0.000}");
                        break;
                    }
                    case "audiogesture":
                    {
                        // "<index> <gesture> dx dy" through the actual mouse handlers.
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // The argument is "<index> <gesture> dx dy", with offsets parsed by the
                        // invariant culture.
                        EditorWindow.Last.TestAudioGesture(int.Parse(g[0]), g[1],
                            double.Parse(g[2], inv), double.Parse(g[3], inv));
                        delay = 500;
                        break;
                    }
                    case "mediainfo":
                    {
                        // Duration probe through the library.
                        try
                        {
                            // The video reader is opened first, so a file it cannot open fails the
                            // whole probe; the catch below turns that into one mediainfo FAILED
                            // line.
                            using var r = new Render.VideoReader(arg.Trim());
                            var audio = new List<string>();
                            // Up to four audio streams are opened in order. The loop stops at the
                            // first one for which AudioReader.Open returns null.
                            for (var i = 0; i < 4; i++)
                            {
                                // Each reader is disposed at the end of its iteration; only its
                                // duration is kept.
                                using var a = Render.AudioReader.Open(arg.Trim(), i);
                                if (a == null) break;
                                audio.Add($"{a.Duration:0.00}s");
                            }
                            Report($"media {Path.GetFileName(arg.Trim())}: video {r.Width}x{r.Height} {r.Duration:0.00}s · audio [{string.Join(", ", audio)}]");
                        }
                        catch (Exception e) { Report($"mediainfo FAILED: {e.Message}"); }
                        break;
                    }
                    case "audiopeak":
                    {
                        // "<file>|<fromSeconds>|<toSeconds>": decode and report the peak
                        // amplitude of a file's audio in a window, through the library.
                        var g = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // Only audio stream 0 is read, and the using disposes it when the case
                        // ends.
                        using var reader = Render.AudioReader.Open(g[0], 0);
                        // A file with no audio stream reports that and leaves the case.
                        if (reader == null) { Report($"no audio in {g[0]}"); break; }
                        var from = double.Parse(g[1], inv);
                        var till = double.Parse(g[2], inv);
                        // Reading starts at from; the buffer below decides how much is read.
                        reader.Seek(from);
                        // Sized as (till − from) × 48000 × 2 floats: a 1.0 to 1.5 window gives
                        // 24000 frames, or 48000 floats. A negative window gives a negative size
                        // and throws.
                        var frames = new float[(int)((till - from) * 48000) * 2];
                        // Read returns frames, not floats, which is why got * 2 floats are taken
                        // below.
                        var got = reader.Read(frames);
                        // The peak is the largest absolute sample read. DefaultIfEmpty keeps Max
                        // from throwing when nothing was read, so the report shows 0.
                        Report($"audio peak {from}..{till}: {frames.Take(got * 2).Select(Math.Abs).DefaultIfEmpty(0).Max():0.000} ({got} frames)");
                        break;
                    }
                    case "speak":
                    {
                        // "<out>|<text>|<voice>": write what the narration service renders.
                        var g = arg.Split('|');
                        // Ensure is called before Narration is used. The text is spoken with the
                        // fixed "confident" argument and the given voice, and waited on
                        // synchronously.
                        Claude.AiServices.Ensure();
                        var wav = Task.Run(() => Claude.AiServices.Narration!.SpeakAsync(g[1],
                            "confident", g[2]))
                            .GetAwaiter().GetResult();
                        // The returned bytes are written unchanged. The report gives the text's
                        // length and the size in whole KiB.
                        File.WriteAllBytes(g[0], wav);
                        Report($"spoke {g[1].Length} characters into {g[0]} ({wav.Length / 1024} KB)");
                        break;
                    }
                    // The noise-removal model's id is matched first. Any other id must be in the
                    // speech catalog, or First throws and reports FAILED.
                    case "modeldownload":
                    {
                        // Fetch one catalogued model, by id, off the UI thread.
                        var model = arg.Trim() == Render.NoiseRemoval.Model.Id
                            ? Render.NoiseRemoval.Model
                            : Transcription.SpeechModel.Catalog.First(m => m.Id == arg.Trim());
                        // The stopwatch starts at dispatch, so the reported time includes any wait
                        // for a pool thread.
                        var watch = System.Diagnostics.Stopwatch.StartNew();
                        wait = Task.Run(async () =>
                        {
                            await Transcription.SpeechModels.DownloadAsync(model);
                            // The report gives the downloaded file's size on disk.
                            Report($"downloaded {model.Id}: {new FileInfo(model.FilePath).Length} bytes in {watch.Elapsed.TotalSeconds:0.0}s");
                        });
                        break;
                    }
                    case "transcribe":
                    {
                        // "<path>|<model-id>": words with times from a file's audio — through the
                        // library.
                        var g = arg.Split('|');
                        // An unknown model id makes First throw.
                        var model = Transcription.SpeechModel.Catalog.First(m => m.Id == g[1]);
                        var watch = System.Diagnostics.Stopwatch.StartNew();
                        // Uses language "en", a progress callback that ignores its value and no
                        // cancellation; this thread blocks until the words are back.
                        var words = Task.Run(async () => await Transcription.LocalTranscriber.TranscribeAsync(g[0], model, "en", _ => { }, CancellationToken.None)).GetAwaiter().GetResult();
                        // Each word is shown as text@time, with two decimals.
                        Report($"{words.Count} words in {watch.Elapsed.TotalSeconds:0.0}s: " +
                            string.Join(" ", words.Select(w => $"{w.Text}@{w.T:0.00}")));
                        break;
                    }
                    case "livetranscribe":
                    {
                        // "<model-id>|<path>": run the same transcription the live path uses.
                        var g = arg.Split('|');
                        // The argument is model|path, but LiveTranscribe receives [path, model].
                        wait = Task.Run(() => LiveTranscribe([g[1], g[0]], Report));
                        break;
                    }
                    // Each token is text:start:end, giving T = start and D = end − start, so
                    // "hi:1.0:1.4" gives T 1.0 and D 0.4. These two values parse with the current
                    // culture.
                    case "captiontimes":
                    {
                        // "text:start:end ..." — replace the captions with known times.
                        var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).Select(p =>
                            new CoreCommon.CaptionWord { Text = p[0], T = double.Parse(p[1]), D = double.Parse(p[2]) - double.Parse(p[1]) }).ToList();
                        // SetCaptions replaces the captions with this list.
                        EditorWindow.Last.Model.Editor.SetCaptions(words);
                        delay = 800;
                        break;
                    }
                    case "captionwords":
                    {
                        // Each word gets a fixed slot: it starts at index × 0.3 s and lasts 0.25
                        // s, so "a b c" starts at 0, 0.3 and 0.6 s.
                        var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select((t, i) =>
                            new CoreCommon.CaptionWord { Text = t, T = i * 0.3, D = 0.25 }).ToList();
                        EditorWindow.Last.Model.Editor.SetCaptions(words);
                        delay = 800;
                        break;
                    }
                    case "captionstyle":
                    {
                        var key = "#8C5921";  // olive
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        EditorWindow.Last.Model.EditStyle(s =>
                        {
                            // The highlight-box style is set whatever the words are; the colour
                            // changes only with ink or wash.
                            s.CaptionStyle = CoreCommon.CaptionStyle.HighlightBox.RawValue();
                            // "ink" and "wash" both set the highlight colour.
                            if (g.Contains("ink") || g.Contains("wash")) s.CaptionHighlight = key;
                        });
                        delay = 800;
                        break;
                    }
                    // Sets the page first and then opens the tab, so the tab opens on that page.
                    case "captionpage":
                        // "0"/"1": which face of the Captions tab the inspector shows.
                        UI.Editor.InspectorView.CaptionsPage = int.Parse(arg);
                        EditorWindow.Last.TestTab(Editor.InspectorTab.Captions);
                        delay = 800;
                        break;
                    // Any argument other than exactly "precise" turns the precise pass off before
                    // generating.
                    case "generate":
                        // "precise" opts into the slow pass the preference names.
                        EditorWindow.Last.Model.PreciseSpeech = arg == "precise";
                        // Captions are generated for en-US.
                        EditorWindow.Last.Model.GenerateCaptions("en-US");
                        delay = 1500;
                        break;
                    case "addformat":
                        // Aspect names parse case-insensitively for addformat, format and
                        // removeformat.
                        EditorWindow.Last.Model.AddFormat(Enum.Parse<Core.OutputAspect>(arg, true));
                        delay = 1500;
                        break;
                    // "main" passes null as the active format.
                    case "format":
                        // "main" unloads; anything else is an aspect.
                        EditorWindow.Last.Model.SetActiveFormat(
                            arg == "main" ? null : Enum.Parse<Core.OutputAspect>(arg, true));
                        delay = 1500;
                        break;
                    case "removeformat":
                        EditorWindow.Last.Model.RemoveFormat(Enum.Parse<Core.OutputAspect>(arg, true));
                        delay = 1000;
                        break;
                    case "togglefill":
                    {
                        // Same command the palette runs: a version flips its own fill.
                        var model = EditorWindow.Last.Model;
                        // Without an active version nothing flips, but the pause still applies.
                        var version = model.ActiveVersion;
                        if (version != null)
                            model.UpdateFormat(version.Aspect, v => v.Fill = !v.Fill);
                        delay = 1500;
                        break;
                    }
                    case "exportformats":
                    {
                        var model = EditorWindow.Last.Model;
                        // Clears and rebuilds the list: "main" adds a null entry, and any other
                        // token adds an aspect.
                        model.ExportFormats.Clear();
                        foreach (var token in arg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                            model.ExportFormats.Add(token == "main" ? null : Enum.Parse<Core.OutputAspect>(token, true));
                        break;
                    }
                    case "exportjob":
                        // Starts a 540p 30 fps job to the path and then waits a fixed 15 s rather
                        // than waiting on the job.
                        UI.Editor.ExportJob.Start(EditorWindow.Last.Model,
                            new CoreCommon.ExportOptions { Height = 540, Fps = 30 }, arg, UI.Editor.ExportJob.Destination.File);
                        delay = 15000;
                        break;
                    case "exportat":
                    {
                        // "<height> <path>" — goes through the same gate the Export
                        // button checks, and only then waits for the encode.
                        var two = arg.Trim().Split(' ', 2);
                        // Splits once, so the path in two[1] keeps its spaces; a missing path
                        // throws.
                        var job = UI.Editor.ExportJob.Start(EditorWindow.Last.Model,
                            new CoreCommon.ExportOptions { Height = int.Parse(two[0]), Fps = 30 }, two[1], UI.Editor.ExportJob.Destination.File);
                        // A null result from Start is reported as refused, together with the plan
                        // and the pending upgrade.
                        Report($"exportat {two[0]}: {(job == null ? "refused" : "started")} plan="
                            + $"{Billing.Shared.Plan} upgrade={Billing.Shared.Upgrade}");
                        // A refused job gets a short pause. A started one holds the script through
                        // AwaitExports on the pool.
                        if (job == null) delay = 600;
                        else wait = Task.Run(() => AwaitExports(two, Report));
                        break;
                    }
                    case "exportchips":
                        // Each standard height is paired with the label SizeLabel gives it under
                        // the current height limit.
                        Report("chips: " + string.Join(" | ", CoreCommon.ExportOptions.Heights.Select(h =>
                            h + "=" + CoreCommon.ExportOptions.SizeLabel(h, Billing.ExportHeightLimit))));
                        break;
                    case "exportgif":
                        // A 360p GIF at a 30 fps video rate and a 10 fps GIF rate, followed by a
                        // fixed 12 s pause.
                        UI.Editor.ExportJob.Start(EditorWindow.Last.Model,
                            new CoreCommon.ExportOptions { Height = 360, Fps = 30,
                                Format = CoreCommon.ExportOptions.FormatKind.Gif, GifFps = 10 }, arg, UI.Editor.ExportJob.Destination.File);
                        delay = 12000;
                        break;
                    case "jobstate":
                    {
                        // State, per-video count, and the last output path.
                        var job = UI.Editor.ExportJob.Current;
                        // Reports the state, video count, step ("-" when null) and last output
                        // path, or that no job exists.
                        Report(job == null ? "no export job"
                            : $"export {job.State} · {job.Count} video(s) · step {job.Step ?? "-"} · last file {job.OutputPath}");
                        break;
                    }
                    case "brandsample":
                    {
                        // A sample brand; anything but "-" is a font file imported into it.
                        var model = EditorWindow.Last.Model;
                        // A sample brand with a fixed name, site, tagline and colours.
                        var brand = new CoreCommon.BrandProfile
                        {
                            Name = "Test Co",
                            Website = "test.co",
                            Tagline = "Tests everything",
                        };
                        brand.Colors.Background = "#101A2E";
                        brand.Colors.Accent = "#19C59A";
                        brand.Colors.Accent2 = "#9B7BFF";
                        // "-" means no font; any other argument is a font file path.
                        if (arg != "-")
                        {
                            brand.Display.Family = "Test Display";
                            brand.Display.NativeFamily = Path.GetFileNameWithoutExtension(arg);
                            brand.Display.Files = [new CoreCommon.BrandFontFile
                            {
                                // ImportFile's result names the stored file, and a null result
                                // becomes an empty name.
                                File = Editor.Brands.Store.ImportFile(arg, brand, "fonts", null) ?? "",
                                Weight = "700",
                            }];
                            // Replaces the file-name family set above with the family BrandFonts
                            // reads from the file, which may be null.
                            brand.Display.NativeFamily = Render.BrandFonts.FamilyOf(arg);
                            Report("font family: " + brand.Display.NativeFamily);
                        }
                        // The brand is saved before it is applied, with true as the second
                        // argument.
                        Editor.Brands.Save(brand, true);
                        model.ApplyBrand(brand.Kit());
                        // A no-op style edit runs after the brand kit is applied.
                        model.EditStyle(__ => { });
                        delay = 1500;
                        break;
                    }
                    case "fontfamily":
                        // Reports "(unreadable)" when FamilyOf returns null.
                        Report($"{arg}: {Render.BrandFonts.FamilyOf(arg) ?? "(unreadable)"}");
                        break;
                    case "brands":
                        // An empty argument opens the brands window without a selection.
                        UI.BrandViews.BrandsWindow.Show(arg.Length == 0 ? null : arg);
                        delay = 1500;
                        break;
                    case "brandselect":
                        UI.BrandViews.BrandsWindow.TestSelect(arg.Length == 0 ? null : arg);
                        delay = 1500;
                        break;
                    case "brandscroll":
                        UI.BrandViews.BrandsWindow.TestScroll(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        delay = 700;
                        break;
                    case "brandteam":
                    {
                        // "state" / "menu" / "share" / "unshare" / "install" / "edit": the
                        // detail page's team-library controls.
                        var g = arg.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
                        // TestDetail is null when no brand page is open, and each subcommand
                        // handles that case.
                        var detail = UI.BrandViews.BrandsWindow.TestDetail;
                        // At most four parts; no argument means state.
                        switch (g.Length > 0 ? g[0] : "state")
                        {
                            case "state":
                            {
                                var cloud = Cloud.Shared;
                                // Builds one line from the control's team state, the local brand
                                // names, the cloud pack count and whether the team host is
                                // available.
                                var meta = new[] { "brandteam: ", detail != null ? $"control=[{detail.TeamState}]" : "no brand open",
                                    " · library: ", string.Join(", ", Editor.Brands.All.Select(b => b.Name)),
                                    " · packs: ", cloud.BrandPacks.Count.ToString(),
                                    " · available=" + Accounts.BrandTeamHost.Available };
                                Report(string.Concat(meta));
                                break;
                            }
                            case "menu": Report("brandteam menu: " + (detail?.TestMenuTitles() ?? "no brand open")); break;
                            // Without a detail page, share and unshare use a completed task and
                            // report nothing. Otherwise the pack count is reported after the task.
                            case "share": wait = detail != null ? detail.ShareAsync().ContinueWith(t => Report(t.Exception == null
                                ? $"brandteam share: packs {Cloud.Shared.BrandPacks.Count}"
                                : "brandteam share FAILED: " + t.Exception.GetBaseException().Message)) : Task.CompletedTask; break;
                            case "unshare": wait = detail != null ? detail.TestUnshare().ContinueWith(t => Report(t.Exception == null
                                ? $"brandteam unshare: packs {Cloud.Shared.BrandPacks.Count}"
                                : "brandteam unshare FAILED: " + t.Exception.GetBaseException().Message)) : Task.CompletedTask; break;
                            // install runs BrandInstallAsync on the pool.
                            case "install": wait = Task.Run(() => BrandInstallAsync()); break;
                            case "edit":
                                // edit passes everything after the first space, so a tagline with
                                // spaces survives. With no page open, only the pause happens.
                                if (detail != null) detail.TestEditTagline(arg[(arg.IndexOf(' ') + 1)..]);
                                delay = 800; break;
                        }
                        break;
                    }
                    case "brandbuild":
                        UI.BrandViews.BrandsWindow.TestBuild(arg);
                        delay = 500;
                        break;
                    case "brandshot":
                        Report(Capture(UI.BrandViews.BrandsWindow.TestHandle, arg));
                        break;
                    case "cuttransition":
                    {
                        // "<slice> <transition> [<seconds>]".
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var editor = EditorWindow.Last.Model.Editor;
                        // The slice is picked by index, and only its Id is passed on.
                        var input = editor.Slices[int.Parse(g[0])].Id;
                        var name = CoreCommon.CutTransitionInfo.Parse(g[1]);
                        // An optional length in seconds; null leaves it to SetTransition.
                        var length = g.Length > 2 ? double.Parse(g[2], System.Globalization.CultureInfo.InvariantCulture) : (double?)null;
                        editor.SetTransition(input, name, length);
                        delay = 700;
                        break;
                    }
                    case "keyline":
                    {
                        // "layer|music <index> none|<value/time>[,<value/time>...]": the
                        // clip's keyframes.
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var model = EditorWindow.Last.Model;
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // Keys are written value/time, but Keyframe is built time first:
                        // "0/0,1/2.5" gives (0, 0) and (2.5, 1). "none" sets null keys.
                        var keys = g[2] == "none" ? null
                            : g[2].Split(',').Select(x => x.Split('/')).Select(p => new CoreCommon.Keyframe(double.Parse(p[1], inv), double.Parse(p[0], inv))).ToList();
                        // "layer" edits an overlay's opacity keys, and any other word edits a
                        // sound's volume keys. Either way the edited clip is then selected.
                        if (g[0] == "layer")
                        {
                            var id = model.Editor.Layers[int.Parse(g[1])].Id;
                            model.Editor.UpdateOverlay(id, c => c.OpacityKeys = keys);
                            model.SelectOverlay(id);
                        }
                        else
                        {
                            var id = model.Editor.Sounds[int.Parse(g[1])].Id;
                            model.Editor.UpdateAudio(id, c => c.VolumeKeys = keys);
                            model.SelectAudio(id);
                        }
                        delay = 900;
                        break;
                    }
                    case "motionframe":
                    {
                        // "<Page>|<json>|<time>|<outdir>": prepare the page's film and
                        // screenshot it.
                        var g = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // The page's files go in a page-<Page> subfolder; only the parent
                        // directory is created here.
                        var folder = Path.Combine(g[3], "page-" + g[0]);
                        Directory.CreateDirectory(g[3]);
                        var screen = CoreCommon.ScreenLibrary.Find(g[0]);
                        // The JSON must be an object, or the cast throws. The duration comes from
                        // the screen library (3 s when the page is unknown), and the brand comes
                        // from the open editor or a new kit.
                        Render.Motion.MotionPage.Prepare(g[0],
                            (System.Text.Json.Nodes.JsonObject)System.Text.Json.Nodes.JsonNode.Parse(g[1])!,
                            screen?.Duration ?? 3, EditorWindow.Last?.Model.Brand ?? new CoreCommon.BrandKit(), folder, null);
                        // TestFilmFrame writes <Page>-film.png in the output directory at the
                        // given time, and its task holds the script.
                        wait = TestFilmFrame(g[0], folder, double.Parse(g[2], inv),
                            Path.Combine(g[3], g[0] + "-film.png"));
                        break;
                    }
                    case "motionrender":
                    {
                        // "<Page>|<json>|<time>|<png>".
                        var g = arg.Split('|');
                        // MotionRenderer's task holds the script until the PNG is written.
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // Screens carry no size of their own, so the frame is 1280x720.
                        wait = Render.Motion.MotionRenderer.RenderAsync(g[0],
                            System.Text.Json.Nodes.JsonNode.Parse(g[1])!.AsObject(), double.Parse(g[2], inv),
                            1280, 720, g[3]);
                        break;
                    }
                    case "addscreen":
                    {
                        // "<Page>|<json>[|<seconds>]" — the code path the Screen panel's
                        // "Add to project" runs.
                        var g = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // The optional third field is the start; null leaves placement to
                        // AddScreen.
                        var start = g.Length > 2 ? double.Parse(g[2], inv) : (double?)null;
                        // AddScreen's task holds the script until the screen is added.
                        wait = EditorWindow.Last.Model.AddScreen(g[0],
                            (System.Text.Json.Nodes.JsonObject)System.Text.Json.Nodes.JsonNode.Parse(g[1])!, start, null);
                        break;
                    }
                    case "screenset":
                    {
                        // "<field>|<json>" — one control's value through RerenderScreen
                        // on the selected shot.
                        var m = EditorWindow.Last.Model;
                        var g = arg.Split('|', 2);
                        // The selected overlay is used unchecked. Its data is fetched, one key is
                        // replaced by the parsed JSON, and the data is passed back.
                        var id = m.SelectedOverlay.Id;
                        var data = m.ScreenData(m.SelectedOverlay);
                        data[g[0]] = System.Text.Json.Nodes.JsonNode.Parse(g[1]);
                        // RerenderScreen's task holds the script.
                        wait = m.RerenderScreen(id, data);
                        break;
                    }
                    case "noise":
                    {
                        // "<on|off> <level>": removal settings through EditStyle.
                        var g = arg.Split(' ');
                        // Split on single spaces with empty entries kept, e.g. "on 0.5". Anything
                        // but "on" turns removal off.
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        var m = EditorWindow.Last.Model;
                        m.EditStyle(s =>
                        {
                            s.RemoveNoise = g[0] == "on";
                            s.NoiseStrength = double.Parse(g[1], inv);
                        });
                        // Clean runs on the pool with the model once the style is set.
                        wait = Task.Run(() => Clean(m, Report));
                        break;
                    }
                    case "addscene":
                    {
                        // "<template>|<look>[|<seconds>]".
                        var g = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        var m = EditorWindow.Last.Model;
                        // Template and look parse case-insensitively. An empty or missing look
                        // means Auto, and the optional third field is the start.
                        m.AddScene(Enum.Parse<CoreCommon.LaunchTemplate>(g[0], true),
                            g.Length > 1 && g[1].Length > 0 ? Enum.Parse<CoreCommon.LaunchLook>(g[1], true) : CoreCommon.LaunchLook.Auto,
                            null, g.Length > 2 ? double.Parse(g[2], inv) : (double?)null);
                        delay = 600;
                        break;
                    }
                    case "sceneset":
                    {
                        // "<field>|<value>" — one control's value through EditScene on
                        // the selected overlay.
                        var m = EditorWindow.Last.Model;
                        var g = arg.Split('|', 2);
                        // SetScene applies the field and value to the selected overlay.
                        SetScene(m, g);
                        delay = 400;
                        break;
                    }
                    case "typing":
                    {
                        // Skip inactivity: list the gaps, or speed up the first one.
                        var model = EditorWindow.Last.Model;
                        var gaps = model.Editor.TypingSegments;
                        // Gap starts and ends print with one decimal.
                        Report("typing " + string.Join(", ", gaps.Select(g => $"{g.Start:0.0}-{g.End:0.0}")));
                        // The first gap is sped up by the parsed value only when there is an
                        // argument and at least one gap.
                        if (arg.Length > 0 && gaps.Count > 0)
                            model.Editor.SpeedUp(gaps[0], double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        delay = 500;
                        break;
                    }
                    case "savelook":
                        // The argument is the preset name.
                        EditorWindow.Last.Model.SavePreset(arg);
                        delay = 300;
                        break;
                    case "applylook":
                    {
                        var m = EditorWindow.Last.Model;
                        // Looks are matched by exact name; an unknown name is reported and the
                        // case ends.
                        var p = Editor.Preset.All().FirstOrDefault(x => x.Name == arg);
                        if (p == null) { Report($"no look {arg}"); break; }
                        m.ApplyPreset(p);
                        delay = 400;
                        break;
                    }
                    case "padding":
                        // PaddingRatio is set from the argument with the invariant culture.
                        EditorWindow.Last.Model.EditStyle(s => s.PaddingRatio = double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        delay = 300;
                        break;
                    case "looks":
                        // Reports the preset names and the current padding ratio in one line.
                        Report("looks " + string.Join(", ", Editor.Preset.All().Select(p => p.Name)) +
                            " | padding " + EditorWindow.Last.Model.Style.PaddingRatio);
                        break;
                    case "tlzoom":
                        EditorWindow.Last.TestTimelineZoom(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        delay = 600;
                        break;
                    case "autoscroll":
                    {
                        // "<fraction> <through>": one auto-scroll pass; reports how far it
                        // moved.
                        var p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // The second word is an integer, and the text TestAutoScroll returns is
                        // reported.
                        Report(EditorWindow.Last.TestAutoScroll(
                            double.Parse(p[0], inv), int.Parse(p[1])));
                        delay = 400;
                        break;
                    }
                    // Starts the updater on this thread's dispatcher queue.
                    case "updatestart":
                        // Start the real updater.
                        Updates.Shared.Start(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                        delay = 300;
                        break;
                    case "updatecheck":
                        // CheckAsync(true)'s task holds the script.
                        wait = Updates.Shared.CheckAsync(true);
                        break;
                    case "updatestate":
                        Report(UpdateState());
                        break;
                    case "updatewait":
                    {
                        // Wait (off the UI thread), up to the argument's seconds.
                        var limit = DateTime.UtcNow.AddSeconds(
                            double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        // The deadline is fixed in UTC at dispatch, and UpdateWaitAsync gets the
                        // absolute time.
                        wait = Task.Run(() => UpdateWaitAsync(limit));
                        break;
                    }
                    // Install runs without setting halted, so Next is still called afterwards.
                    case "updateinstall":
                        // Launch the installer and exit.
                        Updates.Shared.Install();
                        delay = 500;
                        break;
                    case "updatequit":
                        // Shell.Quit runs without setting halted, so Next is still called
                        // afterwards.
                        Shell.Quit();
                        break;
                    case "editquit":
                    {
                        // Like "quit", but first add a text overlay and report how many the
                        // in-memory document holds and how many project.json holds on disk.
                        var last = EditorWindow.Last!;
                        // The overlay is added first and project.json is read straight away, so
                        // comparing the two counts shows whether the edit reached disk before the
                        // quit.
                        last.Model.AddText();
                        var onDisk = CoreCommon.ProjectBundle.DecodeDocument(File.ReadAllText(
                            Path.Combine(last.Model.Bundle.Folder, "project.json"))).Overlays?.Count ?? 0;
                        Report($"editquit editor overlays {last.Model.Document.Overlays?.Count ?? 0} disk overlays {onDisk}");
                        halted = true;  // process exit: nothing after this command runs
                        // halted was set before Quit, so the end of Tick returns without calling
                        // Next.
                        Shell.Quit();
                        break;
                    }
                    case "diskdoc":
                    {
                        // The project.json on disk beside the editor's in-memory copy.
                        var onDisk = CoreCommon.ProjectBundle.DecodeDocument(File.ReadAllText(
                            Path.Combine(EditorWindow.Last.Model.Bundle.Folder, "project.json")));
                        // Compares the overlay counts on disk and in memory, and reports the disk
                        // copy's zoom count.
                        Report($"diskdoc overlays {onDisk.Overlays?.Count ?? 0} zooms {onDisk.Zooms.Count} editor overlays {EditorWindow.Last.Model.Document.Overlays?.Count ?? 0}");
                        // Only 20 ms before the next command.
                        delay = 20;
                        break;
                    }
                    // Stores the recorder update's first item as the one put off until later and
                    // raises Changed. A null update stores null.
                    case "updatelater":
                        // Click "Later" on the recorder-dependency notice.
                        Updates.Shared.LaterInRecorder = Updates.Shared.RecorderUpdate?.Item1;
                        Updates.Shared.RaiseChanged();
                        delay = 300;
                        break;
                    case "clipboardtest":
                    {
                        // Writes through SafeClipboard.SetText exactly the way the app
                        // does — with the first N attempts made to fail.
                        var args = arg.Split(' ', 2);
                        // The busy-try count is set just before the write and reset to 0 after it,
                        // so the forced failures affect only this call.
                        SafeClipboard.TestBusyTries = int.Parse(args[0]);
                        // The text defaults to "x".
                        var ok = SafeClipboard.SetText(args.Length > 1 ? args[1] : "x");
                        Report($"clipboard ok={ok} last={SafeClipboard.TestLastText} busyLeft={SafeClipboard.TestBusyTries}");
                        SafeClipboard.TestBusyTries = 0;
                        break;
                    }
                    case "writefile":
                    {
                        // Leaves a breadcrumb where the harness can see it.
                        var args = arg.Split('|', 2);
                        // Only the first '|' separates the path from the content; with no content,
                        // an empty file is written.
                        File.WriteAllText(args[0], args.Length > 1 ? args[1] : "");
                        break;
                    }
                    // Without the file nothing happens and the script moves on. With it, the
                    // file's trimmed contents are reported and then the app exits.
                    case "quitif":
                    {
                        // Closes the app once a file exists.
                        if (!File.Exists(arg)) break;
                        Report("relaunched: " + File.ReadAllText(arg).Trim());
                        // halted is not set here, so Next still runs after ExitCleanly returns.
                        UiTest.ExitCleanly();
                        break;
                    }
                    case "whatsnew":
                    {
                        var args = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The first word is the number passed as seen, 0 by default. The second,
                        // empty by default, is passed as only.
                        var seen = args.Length > 0 ? int.Parse(args[0]) : 0;
                        var only = args.Length > 1 ? args[1] : "";
                        wait = WhatsNewTest(seen, only, ui, Report);
                        break;
                    }
                    // The argument is the button index.
                    case "whatsnewgo":
                        // Simulates choosing a notice's button.
                        UI.WhatsNewSheet.TestGo(int.Parse(arg));
                        delay = 700;
                        break;
                    case "whatsnewshot":
                        Report(Capture(UI.WhatsNewSheet.TestHandle, arg));
                        break;
                    case "noticeshot":
                        Report(Capture(UI.UpdateNotice.TestHandle, arg));
                        break;
                    // Each tab name is lowercased before it is checked against NewBadges.All.
                    case "badges":
                        // The rail badges the UI shows.
                        Report("badges: " + string.Join(" ", Enum.GetNames<Editor.InspectorTab>().Select(t => t + "=" + NewBadges.All.Contains(t.ToLowerInvariant()))));
                        break;
                    // Shows the recorder toolbar and waits 1.5 s before recordershot can capture
                    // it.
                    case "recorderbar":
                        // The standalone recorder's record bar, for pixel capture.
                        UI.Recorder.RecorderController.Shared.ShowToolbar();
                        delay = 1500;
                        break;
                    case "recordershot":
                        Report(Capture(UI.Recorder.RecorderController.Shared.TestToolbarHandle, arg));
                        break;
                    case "integopen":
                    {
                        // Open the Integrations page for one provider ("on" or "off").
                        var open = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Ensure comes before the page call, and Touch follows it.
                        Claude.AiServices.Ensure();
                        // The provider parses case-insensitively, and a missing second word counts
                        // as on.
                        UI.Integrations.IntegrationsPage.TestOpen(
                            Enum.Parse<IntegrationProvider>(open[0], true),
                            open.Length < 2 || open[1] == "on");
                        Claude.AiServices.Integrations.Touch();
                        delay = 700;
                        break;
                    }
                    // Reset goes through the page and is followed by Touch.
                    case "integreset":
                        // The page's own Reset.
                        Claude.AiServices.Ensure();
                        UI.Integrations.IntegrationsPage.TestReset();
                        Claude.AiServices.Integrations.Touch();
                        delay = 500;
                        break;
                    case "claudekey":
                    {
                        // Store or clear a key through the same service the field's
                        // Save does. "<provider> <key-or-none>".
                        var p = arg.Split(' ', 2, StringSplitOptions.None);
                        Claude.AiServices.Ensure();
                        // p[1] must be present or it throws. The key text goes to SaveKey
                        // unchanged.
                        Claude.AiServices.Integrations.SaveKey(
                            Enum.Parse<IntegrationProvider>(p[0], true), p[1]);
                        delay = 600;
                        break;
                    }
                    case "claudeprefer":
                        Claude.AiServices.Ensure();
                        // A route name that ClaudeRoutes.Parse does not recognise falls back to
                        // Api.
                        Claude.AiServices.Integrations.Preferred = ClaudeRoutes.Parse(arg)
                            ?? ClaudeRoute.Api;
                        delay = 600;
                        break;
                    case "claudesignin":
                        Claude.AiServices.Ensure();
                        Claude.AiServices.Account.SignIn();
                        delay = 600;
                        break;
                    // The argument is the code, and the completion task holds the script.
                    case "claudecode":
                        // The completion path a second instance would call.
                        wait = Claude.AiServices.Account.CompleteSignInAsync(arg);
                        break;
                    case "claudesignout":
                        Claude.AiServices.Ensure();
                        Claude.AiServices.Account.SignOut();
                        delay = 600;
                        break;
                    case "claudestate":
                    {
                        // The route order, which account is signed in (if any), and
                        // whether a key is stored.
                        Claude.AiServices.Ensure();
                        var a = Claude.AiServices.Account;
                        // Route names come from Enum.GetName in router order. The account, sign-in
                        // flag, error and whether a personal key is stored follow.
                        Report($"claude: routes {string.Join(",", Claude.AiServices.Router.Routes().Select(r => Enum.GetName(r)))}" +
                            $" · account {a.Connected ?? "-"} · signingIn {a.SigningIn} · error {a.Error ?? "-"}" +
                            $" · key {Claude.AiServices.Integrations.HasPersonalKey(IntegrationProvider.Claude)}");
                        break;
                    }
                    case "claudesend":
                        wait = Task.Run(() => ClaudeSendAsync(arg));
                        break;
                    case "claudestream":
                        wait = Task.Run(() => ClaudeStreamAsync(arg));
                        break;
                    case "claudeimage":
                        wait = Task.Run(() => ClaudeImageAsync(arg));
                        break;
                    case "claudeprompt":
                    {
                        // "[team] [free] [fallback] [workspace] [<balance>]": show the
                        // credit prompt for those details.
                        var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // The first integer word is the balance; with none, FirstOrDefault gives
                        // null.
                        var balance = words.Select(w => int.TryParse(w, out var n) ? n : (int?)null).FirstOrDefault(n => n.HasValue);
                        // Flags are exact words anywhere in the argument, e.g. "team free 40".
                        UI.CreditPrompt.ShowForTest(new CreditDetails(words.Contains("team"), words.Contains("free"),
                            words.Contains("fallback"), balance, words.Contains("workspace")));
                        delay = 1200;
                        break;
                    }
                    case "claudepromptshot":
                        Report(Capture(UI.CreditPrompt.TestHandle, arg));
                        break;
                    case "claudepromptanswer":
                    {
                        // "connect|credits|<other> [remember]".
                        var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // Anything other than connect or credits passes a null choice.
                        ClaudeCreditChoice? choice = words[0] switch
                        {
                            "connect" => ClaudeCreditChoice.Connect,
                            "credits" => ClaudeCreditChoice.Credits,
                            _ => null,
                        };
                        // remember must be an exact word. The report is what TestChoose returns.
                        Report("answered: " + UI.CreditPrompt.TestChoose(choice, words.Contains("remember")));
                        delay = 500;
                        break;
                    }
                    case "mazictoken":
                    {
                        // "off" signs out; anything else is the access token to use.
                        Claude.AiServices.Ensure();
                        var on = arg.Trim() != "off";
                        // "off" installs NoAccessToken, and any other text installs a FixedToken
                        // with that text.
                        Claude.AiServices.AccessTokens = on ? new FixedToken(arg.Trim()) : (IAccessTokenSource)new NoAccessToken();
                        // IsSignedIn becomes a lambda that returns the flag captured here.
                        Claude.AiServices.IsSignedIn = () => on;
                        Claude.AiServices.Integrations.Touch();
                        delay = 500;
                        break;
                    }
                    case "claudeopened":
                        Report("opened: " + (Claude.ClaudeAccountService.LastOpened?.ToString() ?? "-"));
                        break;
                    case "creditset":
                        Claude.AiServices.Ensure();
                        // The trimmed argument goes through ClaudeCreditChoices.Parse.
                        Claude.AiServices.Integrations.CreditChoice = ClaudeCreditChoices.Parse(arg.Trim());
                        delay = 300;
                        break;
                    case "claudecheck":
                        Claude.AiServices.Ensure();
                        wait = Task.Run(() => ClaudeCheckAsync(arg));
                        break;
                    // The task is discarded, not assigned to wait, so it keeps running past this
                    // step with only 300 ms before the next command.
                    case "claudebg":
                        // An unawaited background task.
                        _ = Task.Run(() => ClaudeBackgroundAsync(arg));
                        delay = 300;
                        break;
                    case "credtest":
                    {
                        // Credential store round-trips: a short value, a big one, an
                        // overlong one that must be refused, and that a failure leaves
                        // the previous value untouched.
                        var cred = new Claude.CredentialStore();
                        // A Guid-based name per run keeps this credential apart from any existing
                        // entry.
                        var target = "harness-" + Guid.NewGuid().ToString("N");
                        // 900 copies of a two-byte UTF-8 character plus multibyte text, so the
                        // byte count is well above the character count.
                        var big = new string('é', 900) + "·日本語·😀";
                        // Any exception in the sequence skips the remaining writes but still
                        // reaches the finally, which deletes the credential and reports the read
                        // that follows.
                        try
                        {
                            Report("cred before: " + (cred.Read(target) ?? "none"));
                            cred.Write(target, "first");
                            Report("cred first: " + cred.Read(target));
                            cred.Write(target, big);
                            Report($"cred big roundtrip: {cred.Read(target) == big} ({Text.Encoding.UTF8.GetByteCount(big)} bytes)");
                            // Only ClaudeFailure counts as refused. Any other exception leaves
                            // through the finally to the outer FAILED report.
                            try { cred.Write(target, new string('x', 40000)); Report("cred too long: accepted"); }
                            catch (ClaudeFailure e) { Report($"cred too long: refused ({e.Message})"); }
                            // Read back after the refused write to show that the big value
                            // survived.
                            Report("cred still intact: " + (cred.Read(target) == big));
                            // Multibyte codepoints laid across piece boundaries.
                            var straddle = string.Concat(Enumerable.Repeat("pieces-é-😀-", 400));
                            // 400 repetitions of a chunk of 12 UTF-16 units and 15 UTF-8 bytes,
                            // for 4800 units and 6000 bytes, with multibyte codepoints repeated
                            // throughout.
                            cred.Write(target, straddle);
                            Report($"cred in pieces: {cred.Read(target) == straddle} ({Text.Encoding.UTF8.GetByteCount(straddle)} bytes)");
                            // A SHRUNK value must not leak its old tail pieces.
                            cred.Write(target, "short again");
                            // target + "#1" is read directly to check whether a second piece
                            // remains after the shorter write.
                            Report($"cred shrunk: {cred.Read(target)} | leftover piece: {cred.Read(target + "#1") ?? "none"}");
                            // Switches back to the big value before the finally deletes it.
                            cred.Write(target, big);
                        }
                        finally { cred.Delete(target); Report("cred after delete: " + (cred.Read(target) ?? "none")); cred.Delete(target); }
                        break;
                    }
                    case "claudecheckstored":
                        Claude.AiServices.Ensure();
                        // ClaudeCheckStoredAsync runs on the pool after Ensure.
                        wait = Task.Run(() => ClaudeCheckStoredAsync());
                        break;
                    case "creditchoice":
                        Claude.AiServices.Ensure();
                        // Reports CreditChoice through ToString.
                        Report("credit choice: " + Claude.AiServices.Integrations.CreditChoice.ToString());
                        break;
                    case "director":
                        // Open the Director page (the rail tool that hosts the AI chat).
                        EditorWindow.Last.TestTab(Editor.InspectorTab.Copilot);
                        delay = 900;
                        break;
                    case "directorfake":
                        // "off" removes the override; any other trimmed text becomes the fake's
                        // argument.
                        Director.DirectorFakeClaude.Override = arg.Trim() == "off" ? null : new Director.DirectorFakeClaude(arg.Trim());
                        break;
                    case "note":
                    {
                        // Post a note directly on the Copilot model: "<seconds>|<text>".
                        var g = arg.Split('|', 2);
                        var m = EditorWindow.Last.Model;
                        // The time parses with the invariant culture. Apart from the text, the
                        // remaining arguments are null.
                        var id = m.Copilot.Add(double.Parse(g[0], System.Globalization.CultureInfo.InvariantCulture), null, g[1], null, null, null);
                        // Add returns null when no note was created; otherwise the note is applied
                        // at once.
                        if (id != null) m.Copilot.Apply(id.Value);
                        delay = 400;
                        break;
                    }
                    // WaitIdleAsync's task holds the script.
                    case "directorwait":
                        // Block until the model has no posts running.
                        wait = EditorWindow.Last.Model.Copilot.WaitIdleAsync();
                        break;
                    case "directorstop":
                        EditorWindow.Last.Model.Copilot.Stop();
                        delay = 600;
                        break;
                    case "notereply":
                    {
                        // Answer a note as the user: "<index>|<text>".
                        var g = arg.Split('|', 2);
                        var m = EditorWindow.Last.Model;
                        // Notes are addressed by list index, and an index out of range throws.
                        m.Copilot.Reply(m.Copilot.Notes[int.Parse(g[0])].Id, g[1]);
                        delay = 400;
                        break;
                    }
                    case "noteundo":
                    {
                        // Discard a note's edits by its index.
                        var m = EditorWindow.Last.Model;
                        m.Copilot.Undo(m.Copilot.Notes[int.Parse(arg)].Id);
                        delay = 500;
                        break;
                    }
                    case "notekeep":
                    {
                        // Close a note (the "Keep" button) by its index.
                        var m = EditorWindow.Last.Model;
                        m.Copilot.Accept(m.Copilot.Notes[int.Parse(arg)].Id);
                        delay = 300;
                        break;
                    }
                    case "pinnote":
                        EditorWindow.Last.Model.PinNote();
                        delay = 600;
                        break;
                    case "copilotstate":
                    {
                        // Readable model state, reported as one line.
                        var model = EditorWindow.Last.Model;
                        // Each note is formatted by NoteLine, followed by the document counts, the
                        // duration to two decimals and whether undo is possible.
                        Report("copilot: " + string.Join(" | ", model.Copilot.Notes.Select(n => NoteLine(model, n))) +
                            $" · zooms {model.Document.Zooms.Count} masks {model.Document.Masks?.Count ?? 0} audio {model.Document.Audio?.Count ?? 0} " +
                            $"slices {model.Document.Slices?.Count ?? 0} · duration {model.Duration:0.00}s · undo {model.Editor.CanUndo}");
                        break;
                    }
                    case "ideas":
                    {
                        // The open ideas, and whether a dream is in flight.
                        var model = EditorWindow.Last.Model;
                        // Refresh runs before Open is read.
                        model.Ideas.Refresh();
                        // Each open idea is shown as title/kind plus its actions' "type" values,
                        // and a null ActionList shows empty brackets. "(dreaming)" is added while
                        // Dreaming is set.
                        Report("ideas: " + string.Join(" | ", model.Ideas.Open.Select(i =>
                            $"{i.Title}/{i.Kind}[{string.Join(",", (i.ActionList ?? []).Select(a => a["type"]))}]")) +
                            (model.Ideas.Dreaming ? " (dreaming)" : ""));
                        delay = 1500;
                        break;
                    }
                    case "ideause":
                    {
                        // "<index into Ideas.Open>".
                        var model = EditorWindow.Last.Model;
                        model.Ideas.Use(model.Ideas.Open[int.Parse(arg)], model.Copilot);
                        delay = 400;
                        break;
                    }
                    case "coachtip":
                    {
                        // The coach's current tip. "fake" forces a pending tip with an action.
                        var model = EditorWindow.Last.Model;
                        // "fake" shows a fixed tip whose fix cuts from 4 to 6 s. Any other
                        // argument asks the coach for a preview instead.
                        if (arg.Trim() == "fake")
                            model.Coach.ShowForTest(new CoreCommon.CoachTip("fake", "This part runs 9 seconds with nothing happening. Want me to cut the wait?", "Cut the wait", CoreCommon.CoachMood.Wink, 4.0,
                                new CoreCommon.CoachFix.Cut(4.0, 6.0), "Cut it"));
                        else
                            model.Coach.Preview();
                        // Reports the current tip's id and text, or "no tip", plus each finding's
                        // id.
                        Report("coach: " + (model.Coach.Current is { } c ? $"{c.Id} — {c.Text}" : "no tip") + " · findings " + string.Join(", ", model.Coach.Findings().Select(f => f.Id)));
                        delay = 900;
                        break;
                    }
                    case "coachaccept":
                    {
                        // The tip's Keep button.
                        var model = EditorWindow.Last.Model;
                        // Nothing happens when there is no current tip.
                        if (model.Coach.Current is { } c) model.Coach.Accept(c);
                        delay = 500;
                        break;
                    }
                    case "coachreview":
                    {
                        // The Review button: score + the ranked tips.
                        var model = EditorWindow.Last.Model;
                        // Review returns a score and the tip list; only the count of tips is
                        // reported.
                        var (score, tips) = model.Coach.Review();
                        Report($"review: score {score}, {tips.Count} tips");
                        break;
                    }
                    case "undo":
                        EditorWindow.Last.Model.Undo();
                        delay = 300;
                        break;
                    // The fake is kept in filmClaude so filmstate can list its calls. An empty
                    // argument gives "ok".
                    case "filmfake":
                        // Replace the run's Claude connection (and its design pass) with
                        // a scripted fake.
                        filmClaude = new Film.Testing.FilmFakeClaude(arg.Length == 0 ? "ok" : arg);
                        Film.FilmServices.Claude = filmClaude;
                        // The brand-lock runtime is installed alongside the fake.
                        Film.BrandLockRuntime.Install();
                        // "boards" picks the fake design pass, anything starting with "design"
                        // (compared ordinally) picks the Windows pass, and anything else sets
                        // none.
                        Film.MotionDirector.DesignPass = arg == "boards"
                            ? new Film.Testing.FilmFakeDesignPass()
                            : arg.StartsWith("design", StringComparison.Ordinal)
                                ? new Film.WindowsDesignPass() : null;
                        break;
                    case "voiceover":
                    {
                        var g = arg.Split('|');
                        // voiceover installs its own fake built from the first field, without
                        // keeping it in filmClaude.
                        Film.FilmServices.Claude = new Film.Testing.FilmFakeClaude(g[0]);
                        Claude.AiServices.Ensure();
                        // A fixed access token is installed before VoiceoverAsync runs on the
                        // pool.
                        Claude.AiServices.AccessTokens = new FixedToken("test-token");
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        wait = Task.Run(() => VoiceoverAsync(g, inv));
                        break;
                    }
                    case "voiceline":
                    {
                        var g = arg.Split('|');
                        Claude.AiServices.Ensure();
                        Claude.AiServices.AccessTokens = new FixedToken("test-token");
                        // VoiceLineAsync runs on the pool with the fields.
                        wait = Task.Run(() => VoiceLineAsync(g));
                        break;
                    }
                    case "locklist":
                    {
                        // The store: every resolved lock.
                        Film.BrandLockRuntime.Install();
                        // Install runs first, then every resolved lock is listed.
                        var all = CoreCommon.Film.BrandLock.All();
                        // The store root is shown first, and keys with a brand print as key@brand.
                        Report("locks (" + CoreCommon.Film.BrandLock.Root + "): " + (all.Count == 0 ? "none"
                            : string.Join(" | ", all.Select(x => x.Key + (string.IsNullOrEmpty(x.Lock.Brand) ? "" : "@" + x.Lock.Brand)))));
                        break;
                    }
                    case "lockshow":
                    {
                        // The lock is looked up by the argument, with an empty second value.
                        var found = CoreCommon.Film.BrandLock.Find(arg, "");
                        // A multi-line report with one line for each part of the lock.
                        Report(found is null ? "no lock for " + arg
                            : "LOOK: " + found.Lock.Look + "\nTYPE: " + found.Lock.TypeSystem + "\nSTAGE: " + found.Lock.Stage +
                              "\nPALETTE: " + found.Lock.Palette + "\nLOGO: " + found.Lock.Logo + "\nEXPECT: " + string.Join("; ", found.Lock.Expect) +
                              "\nRULES: " + string.Join(" / ", found.Lock.Rules));
                        break;
                    }
                    case "lockfrom":
                    {
                        Film.BrandLockRuntime.Install();
                        var g = arg.Split('|');
                        // LockFromAsync is called directly here, not through Task.Run.
                        wait = LockFromAsync(g);
                        break;
                    }
                    case "lockclear":
                    {
                        var found = CoreCommon.Film.BrandLock.Find(arg, "");
                        // Clears the found lock and reports its key.
                        if (found is null) Report("no lock for " + arg); else { CoreCommon.Film.BrandLock.Clear(found); Report("cleared " + found.Key); }
                        break;
                    }
                    case "lockcoverage":
                    {
                        // "<product>|<screenshot>...": the lock's coverage of the brief.
                        Film.BrandLockRuntime.Install();
                        var g = arg.Split('|');
                        // Builds a brief for the product, plus every non-empty screenshot field
                        // after it.
                        var brief = Film.MotionDirector.FilmBrief(g[0]);
                        brief.Screenshots.AddRange(g.Skip(1).Where(f => f.Length > 0));
                        var found = CoreCommon.Film.BrandLock.Find(brief);
                        // When no lock matches the brief, the product is reported and the case
                        // ends.
                        if (found is null) { Report("no lock for " + brief.Product); break; }
                        var cov = Film.BrandLockRuntime.Coverage(brief, found);
                        // Reports the coverage lines, then the design text.
                        Report(string.Join('\n', cov.Report) + "\n" + cov.DesignText);
                        break;
                    }
                    case "goldcheck":
                        Film.BrandLockRuntime.Install();
                        wait = GoldCheckAsync();
                        break;
                    case "energycheck":
                        wait = EnergyCheckAsync();
                        break;
                    case "procstat":
                    {
                        // Process-level counters.
                        var me = System.Diagnostics.Process.GetCurrentProcess();
                        // A full collection and pending finalizers run before the counters are
                        // read, and GetTotalMemory(true) collects again before measuring.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        // Counts every process with that name on the machine, not only ones this
                        // app started.
                        var webviews = System.Diagnostics.Process.GetProcessesByName("msedgewebview2").Length;
                        // Sizes are in whole MiB, by division by 1048576.
                        Report("procstat " + arg + ": handles " + me.HandleCount + ", threads " + me.Threads.Count +
                            ", working set " + me.WorkingSet64 / 1048576 + " MB, managed " + GC.GetTotalMemory(true) / 1048576 +
                            " MB, webview2 processes (all apps) " + webviews);
                        break;
                    }
                    // An empty argument sets TestCap to null; any other argument is parsed with
                    // the invariant culture.
                    case "filmcap":
                        // Override the derived concurrency budget: empty clears it.
                        Film.FilmRenderer.TestCap =
                            arg.Length == 0 ? null : double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "capbench":
                    {
                        var g = arg.Split('|');
                        wait = CapBenchAsync(g);
                        break;
                    }
                    case "capverify":
                    {
                        var g = arg.Split('|');
                        wait = CapVerifyAsync(g);
                        break;
                    }
                    case "filmrenderpar":
                    {
                        var g = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        wait = FilmRenderParAsync(g, inv);
                        break;
                    }
                    case "designonly":
                    {
                        var g = arg.Split('|');
                        wait = DesignOnlyAsync(g);
                        break;
                    }
                    case "filmrendercancel":
                    {
                        var g = arg.Split('|');
                        wait = FilmRenderCancelAsync(g);
                        break;
                    }
                    case "filmcancel":
                        // Cancels the current film run's token if there is one; the report is made
                        // either way.
                        filmCancel?.Cancel();
                        Report("film: cancel requested");
                        break;
                    case "filmmake":
                    {
                        // "<folder>|seconds|quality|bg|voice=<voice>": a Film Studio run
                        // over a fixed brief.
                        var f = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // A fixed brief. Only Length (24 s by default), quality, background mode
                        // and voice come from the argument.
                        var brief = new Alletra.Core.Film.FilmBrief
                        {
                            Company = "Alletra", Product = "Alletra", Launch = "Alletra 2.0 for Windows",
                            Audience = "people who record their screen", Cta = "Download Alletra",
                            Url = "alletra.example", Features = ["Auto zoom that follows your cursor", "Captions in one click", "Edit like a studio"],
                            Accent = "#2F7BFF", Accent2 = "#8B5CF6", Music = "bed-drive",
                            Length = f.Length > 1 ? double.Parse(f[1], inv) : 24, MusicFromStart = true,
                            Script = "Hook. Meet Alletra. Features. Close.",
                        };
                        // The quality field is stored in filmQuality for the run.
                        if (f.Length > 2) filmQuality = f[2];
                        // The voice is read only from the fifth field, after its "voice=" prefix,
                        // e.g. "out|24|q|fg|voice=<name>".
                        if (f.Length > 4 && f[4].StartsWith("voice=", StringComparison.Ordinal))
                        {
                            brief.Voice = f[4][6..];
                            // Installs the voiceover maker and a fixed access token before the
                            // run.
                            Film.VoiceoverMaker.Install();
                            Claude.AiServices.Ensure();
                            Claude.AiServices.AccessTokens = new FixedToken("test-token");
                        }
                        // RunFilm starts at once; the fourth field only decides whether its task
                        // becomes wait.
                        var run = RunFilm(f[0], brief, Report);
                        // "bg" leaves the film running without holding the next command.
                        if (f.Length < 4 || f[3] != "bg") wait = run;
                        break;
                    }
                    case "filmrender":
                    {
                        // "<brief>|<editionId>[|<mode>[|<seconds>]]": re-run one edition alone.
                        var f = arg.Split('|');
                        var inv = System.Globalization.CultureInfo.InvariantCulture;
                        // Mode defaults to "classic", and the optional fourth field is the
                        // seconds.
                        wait = RenderOnly(f[0], f[1], f.Length > 2 ? f[2] : "classic",
                            f.Length > 3 ? double.Parse(f[3], inv) : (double?)null, Report);
                        break;
                    }
                    case "filmrevise":
                    {
                        // "<folder>|<edition>|<start-end>": the range is optional.
                        var g = arg.Split('|');
                        (double, double)? range = null;
                        if (g.Length > 2)
                        {
                            var span = g[2].Split('-');
                            // A range is used only when the third field splits into exactly two
                            // parts, so "3-8" gives (3, 8).
                            if (span.Length == 2)
                                range = (double.Parse(span[0], System.Globalization.CultureInfo.InvariantCulture),
                                    double.Parse(span[1], System.Globalization.CultureInfo.InvariantCulture));
                        }
                        wait = FilmReviseAsync(g, range);
                        break;
                    }
                    case "filmundo":
                        // The argument is the film folder, and the version count is reported after
                        // the undo.
                        Film.MotionDirector.UndoLastChange(arg);
                        Report("undone; versions " + Film.MotionDirector.VersionCount(arg));
                        break;
                    case "filmmaster":
                        wait = FilmMasterAsync(arg);
                        break;
                    case "filmstate":
                    {
                        // "<folder>": film.js's size, the version count and the Claude
                        // calls the run made.
                        var f = arg.Split('|');
                        var folder = f[0];
                        // film.js lives under composition in the folder.
                        var filmPath = Path.Combine(folder, "composition", "film.js");
                        // Reports the size of film.js or "missing", the version count, and the
                        // first item of each call the fake recorded, which is empty when no fake
                        // is installed.
                        Report("film state: film.js " + (File.Exists(filmPath) ? new FileInfo(filmPath).Length + " bytes" : "missing")
                            + ", versions " + Film.MotionDirector.VersionCount(folder)
                            + ", calls " + string.Join(",", filmClaude?.Calls.Select(c => c.Item1) ?? Enumerable.Empty<string>()));
                        break;
                    }
                    case "aifake":
                    {
                        // Image Studio with a fake answer: the smallest animation this app
                        // accepts, prepared the same way a real answer's film.js is.
                        if (arg == "off") { AiCreate.FakeAi.Uninstall(); break; }
                        // Stays null when no editor is open, and the fake is then installed with
                        // no film.
                        string? film = null;
                        if (EditorWindow.Last != null)
                        {
                            // Six hex characters of a fresh Guid give a new temp folder each time.
                            var prep = Path.Combine(Path.GetTempPath(), "alletra-aifake-" + Guid.NewGuid().ToString("N")[..6]);
                            var shell = (System.Text.Json.Nodes.JsonObject)System.Text.Json.Nodes.JsonNode.Parse("{\"style\":\"blur-rise\",\"title\":\"Made with [AI.]\",\"ground\":\"none\",\"color\":\"#FFFFFF\",\"accent\":\"\"}")!;
                            // A three-second titles page with the editor's brand.
                            Render.Motion.MotionPage.Prepare("titles", shell, 3,
                                EditorWindow.Last.Model.Brand, prep, "Fake animation");
                            // The prepared film.js text is what the fake answers with.
                            film = File.ReadAllText(Path.Combine(prep, "film.js"));
                        }
                        AiCreate.FakeAi.Install(film);
                        // A non-empty argument also becomes the fake's Mode.
                        if (arg.Length > 0) AiCreate.FakeAi.Active!.Mode = arg;
                        break;
                    }
                    case "aiopen":
                    {
                        // Open Image Studio against the open editor model: "" make,
                        // "<mode> [<kind>]", or "edit" for the selected clip.
                        var g = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        var model = EditorWindow.Last.Model;
                        // "edit" targets the selected overlay, if any, as motion and graphic.
                        // Otherwise mode and kind parse case-insensitively, defaulting to motion
                        // and graphic.
                        AiCreate.AiCreateWindow.Show(model, g.Length > 0 && g[0] == "edit"
                            ? new AiCreate.AiCreateRequest(model.SelectedOverlay?.Id, Core.AiCreateMode.Motion,
                                Core.AiComponentKind.Graphic)
                            : new AiCreate.AiCreateRequest(null, g.Length > 0 ? Enum.Parse<Core.AiCreateMode>(g[0], true) : Core.AiCreateMode.Motion,
                                g.Length > 1 ? Enum.Parse<Core.AiComponentKind>(g[1], true) : Core.AiComponentKind.Graphic));
                        delay = 1200;
                        break;
                    }
                    case "aitype":
                        // Current! assumes the window is open, as in the other ai* commands.
                        AiCreate.AiCreateWindow.Current!.Type(arg);
                        delay = 400;
                        break;
                    case "aigo":
                        AiCreate.AiCreateWindow.Current!.Press();
                        delay = 600;
                        break;
                    case "aiwait":
                        // BLOCK (off the UI thread) until the window settles.
                        wait = Task.Run(async () =>
                        {
                            // "gentle" waits only for the first option; otherwise until the work ends.
                            var gentle = arg == "gentle";
                            var model = AiCreate.AiCreateWindow.Current!.Model;
                            // Polls every 50 ms for at most 60000 / 50 = 1200 rounds, about a
                            // minute. gentle also stops once an option exists.
                            for (var i = 0;
                                 model.Working && (!gentle || model.Options.Count == 0) && i < 60000 / 50; i++)
                                await Task.Delay(50);
                        });
                        break;
                    case "aichange":
                    {
                        // Type the change request and press its own button.
                        var window = AiCreate.AiCreateWindow.Current!;
                        window.Model.Change = arg;
                        // The change is applied against the editor's model.
                        window.Model.ApplyChange(EditorWindow.Last!.Model);
                        delay = 600;
                        break;
                    }
                    case "aipick":
                        AiCreate.AiCreateWindow.Current!.Pick(int.Parse(arg));
                        delay = 500;
                        break;
                    case "aiuse":
                        AiCreate.AiCreateWindow.Current!.UseSelected();
                        delay = 1500;
                        break;
                    case "aisave":
                        AiCreate.AiCreateWindow.Current!.SaveSelected();
                        delay = 400;
                        break;
                    case "aisketch":
                    {
                        // The Sketch tab: a test drawing, then saved through SaveSelected.
                        var window = AiCreate.AiCreateWindow.Current!;
                        // TestPngAsync draws the test sketch. The continuation returns false when
                        // that failed and true once the save is queued.
                        wait = AiCreate.SketchPad.TestPngAsync().ContinueWith(t =>
                        {
                            // On failure the base message is reported; otherwise the PNG size in
                            // bytes.
                            Report("sketch png: " + (t.Exception?.GetBaseException().Message ?? t.Result.Length + " bytes"));
                            if (t.Exception != null) return false;
                            // Set and saved on the UI thread because this continuation runs off
                            // it.
                            ui.TryEnqueue(() => { window.Model.SetReference(t.Result, sketch: true); window.SaveSelected(); });
                            return true;
                        });
                        break;
                    }
                    case "aikeep":
                        AiCreate.AiCreateWindow.Current!.Keep();
                        delay = 600;
                        break;
                    case "aicancel":
                        AiCreate.AiCreateWindow.Current!.CancelWork();
                        delay = 800;
                        break;
                    case "aishot":
                        Report(Capture(AiCreate.AiCreateWindow.Current!.Handle, arg));
                        break;
                    case "aistate":
                    {
                        // One-line readable state.
                        var w = AiCreate.AiCreateWindow.Current;
                        // Each part reads through ?., so a closed window reports window=False with
                        // empty fields.
                        Report($"ai window={w != null} mode={w?.Model.Mode} kind={w?.Model.Kind} working={w?.Model.Working} "
                            + $"options={w?.Model.Options.Count} selected={w?.Model.Selected} ref={w?.Model.Reference?.Length} "
                            + $"error={w?.Model.Error ?? "-"} mine={AiCreate.AiTemplates.Store.Items.Count} " + $"calls={AiCreate.FakeAi.Active?.Calls.Count}");
                        break;
                    }
                    case "seek":
                        // Seconds, parsed with the invariant culture.
                        EditorWindow.Last.Model.Seek(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture));
                        delay = 400;
                        break;
                    // The page index is set before the tab opens, so the tab shows that page.
                    case "libpage":
                        // Show the Library tab at a given page.
                        UI.Editor.InspectorView.LibraryPage = int.Parse(arg);
                        EditorWindow.Last.TestTab(Editor.InspectorTab.Library);
                        delay = 1500;
                        break;
                    // Only sets the category; nothing opens.
                    case "libcategory":
                        // Pre-select a category in the Library tab.
                        UI.Editor.InspectorLibrary.TestCategory = Enum.Parse<Core.TemplateCategory>(arg, true);
                        break;
                    case "tab":
                        // Tab names parse case-insensitively.
                        EditorWindow.Last.TestTab(Enum.Parse<Editor.InspectorTab>(arg, true));
                        delay = 400;
                        break;
                    case "select":
                        EditorWindow.Last.TestSelect(arg);  // "Type:index", e.g. "Animation:0"
                        delay = 400;
                        break;
                    case "shot":
                        // Captures the editor window.
                        Report(Capture(EditorWindow.Last.WindowHandle, arg));
                        break;
                    default:
                    {
                        // Onboarding & permissions commands live in OnboardingTest.
                        if (UI.Onboarding.OnboardingTest.Handles(parts[0]))
                        {
                            // OnboardingTest takes delay by ref, so it can set its own pause.
                            UI.Onboarding.OnboardingTest.Run(parts[0], arg, Report, Capture, ref delay);
                            break;
                        }
                        switch (parts[0])
                        {
                        // say echoes the argument as a report line.
                        case "say": Report(arg); break;
                        case "quit":
                            // Save first, then exit quietly.
                            Report("done");
                            // halted is not set, so Next is still called after ExitCleanly
                            // returns.
                            UiTest.ExitCleanly();
                            break;
                        // The whole line is echoed, including its argument.
                        default: Report($"unknown command: {d}"); break;
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is reported, together with the full command line, so the
                // failing step can be found in the log; the script continues.
                Report($"FAILED {d}: {e.Message}");
            }
            // editquit sets halted before quitting, so nothing more is scheduled. Otherwise the
            // delay goes to Next, chained after wait when there is one. The continuation runs
            // whether wait completed, faulted or was cancelled, so a failed wait never stops the
            // script, and its fault is not reported here.
            if (halted) return;
            // A wait-able command completes off the UI thread; chain the
            // presentation delay after it so it doesn't block the protocol loop.
            if (wait != null)
                _ = wait.ContinueWith(_ => Next(delay));
            else Next(delay);
        }
    }
}
