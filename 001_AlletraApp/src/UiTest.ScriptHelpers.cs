using System.Diagnostics;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App;

/// <summary>The script's names for the helpers in UiTest.Probes.cs and UiTest.Steps.cs, and the small ones it has of its own.</summary>
static partial class UiTest
{
    sealed partial class Script
    {
        /// <summary>The argument of the line now running, for the helpers the script calls without one.</summary>
        string Arg => index > 0 && lines[index - 1].Split(' ', 2) is { Length: 2 } p ? p[1].Trim() : "";

        Task BillingRefreshAsync() => BillingRefresh();
        Task CloudLoadAsync() => CloudLoad();
        Task BrandInstallAsync() => InstallBrandTeam();
        Task ClaudeCheckStoredAsync() => StoredKeyCheck();
        Task LinkUpdateAsync(string[] g) => LinkUpdate(g);
        Task MockAsync(string[] g) => Mock(g);
        void LibraryAddAsync(string arg) => LibraryAdd(arg);
        void ClaudeSendAsync(string arg) => ClaudeProbe(arg);
        void ClaudeStreamAsync(string arg) => ClaudeStream(arg);
        void ClaudeImageAsync(string arg) => ImageProbe(arg);
        void ClaudeCheckAsync(string arg) => KeyCheck(arg);
        void ClaudeBackgroundAsync(string arg) => ClaudeBg(arg);
        Task CreatorWaitAsync(string until, double limit) => WaitStage(limit, until, Report);
        Task FilmChangeWaitAsync(DateTime until) => WaitFilmChange(until, Report);
        Task UpdateWaitAsync(DateTime limit) => WaitUpdate(limit, Report);
        Task VoiceoverAsync(string[] g, IFormatProvider _) => Voiceover(g, Report, Log);
        Task VoiceLineAsync(string[] g) => SpeakLine(g, Report);
        Task<(byte[], int, int)> VideoShotAsync(string[] g) => FrameTest(g);

        /// <summary>These helpers report when they finish; the step itself doesn't wait.</summary>
        Task GoldCheckAsync() { Gold(Arg); return Task.CompletedTask; }
        Task EnergyCheckAsync() { Energy(Arg); return Task.CompletedTask; }
        Task FilmMasterAsync(string arg) { RenderMaster(arg); return Task.CompletedTask; }

        /// <summary>"&lt;image&gt;|&lt;sent.jpg&gt;": the screen-model step against a stand-in model that keeps the
        /// marked picture it was sent.</summary>
        async Task ModelsShotAsync(string[] g)
        {
            var fake = new ModelsFakeClaude(g[1]);
            Film.LaunchStudio.ClaudeOverride = fake;
            try
            {
                var regions = new List<UiRegion> { new() { Id = "list", Name = "Inbox", Role = "list", Box = [40, 80, 600, 640] } };
                var (screens, style) = await new Film.FilmUiServices().ScreenModels(g[0], regions, "Alletra", "", null, false);
                Report($"models: {screens.Count} screens [{string.Join(", ", screens.Select(s => s["archetype"]))}] style={style != null} " +
                    $"sent {fake.ImageBytes} bytes, prompt {fake.Prompt.Length} chars");
            }
            finally { Film.LaunchStudio.ClaudeOverride = null; }
        }

        /// <summary>"&lt;call&gt; [args]": one Billing call as the plan pages make it, reported in one line.</summary>
        async Task BillingCallAsync(Billing b, string[] a)
        {
            try
            {
                Func<Task>? call = a[0] switch
                {
                    "allows" => () => { Report("billingcall " + string.Join(" ", a.Skip(1).Select(f => FeatureCheck(b, ParseFeature(f))))); return Task.CompletedTask; },
                    "export" => () => { Report("billingcall " + string.Join(" ", a.Skip(1).Select(h => ExportCheck(b, int.Parse(h))))); return Task.CompletedTask; },
                    "checkout" => async () => Report("billingcall checkout: " + await b.CheckoutAsync(Enum.Parse<Plan>(a[1], true), a.Contains("yearly"), Cloud.Shared.TeamId)),
                    "change" => async () => Report("billingcall change: " + await b.ChangeAsync(Enum.Parse<Plan>(a[1], true), null, Cloud.Shared.TeamId)),
                    "films" => () => b.BuyFilmsAsync(int.Parse(a[1])),
                    "credits" => () => b.BuyCreditsAsync(int.Parse(a[1])),
                    "storage" => () => b.SetStorageAsync(int.Parse(a[1]), Cloud.Shared.TeamId),
                    "seats" => () => b.SetSeatsAsync(int.Parse(a[1]), Cloud.Shared.TeamId!.Value),
                    "manage" => () => b.ManageAsync(Cloud.Shared.TeamId),
                    "try" => () => b.CountTryAsync(ParseFeature(a[1])),
                    _ => null,
                };
                if (call == null) { Report("billingcall: unknown " + a[0]); return; }
                await call();
                Report($"billingcall {a[0]}: ok plan={b.Plan} balance={b.Balance} upgrade={b.Upgrade}");
            }
            catch (Exception e) { Report($"billingcall {a[0]}: {CloudMessages.Describe(e)}"); }
        }

        /// <summary>"&lt;video&gt;|&lt;title&gt;[|&lt;kind&gt;]": a share link for the file, made through the share service.</summary>
        async Task ShareCreateAsync(string[] g)
        {
            try
            {
                var c = Cloud.Shared;
                ShareService.Video video;
                using (var reader = new Render.VideoReader(g[0]))
                    video = new ShareService.Video { File = g[0], Duration = reader.Duration, Width = reader.Width, Height = reader.Height };
                var link = await Plans.MediaHost.Share.CreateAsync(c.TeamId!.Value, g.Length > 1 ? g[1] : Path.GetFileNameWithoutExtension(g[0]), null,
                    video, new LinkOptions { Kind = g.Length > 2 ? Enum.Parse<LinkKind>(g[2], true) : LinkKind.Review });
                Report($"sharecreate: ok {link.Url} live={c.Links.Count(l => l.IsLive)}");
            }
            catch (Exception e) { Report("sharecreate: " + CloudMessages.Describe(e)); }
        }

        /// <summary>"&lt;project&gt;": keeps the finished film's look as its brand's lock.</summary>
        async Task LockFromAsync(string[] g)
        {
            try
            {
                var kept = await BrandLooks.KeepAsync(g[0], CancellationToken.None);
                Report($"locked {kept.Key} ({kept.Lock.Brand}): {kept.Folder}");
            }
            catch (Exception e) { Report("lockfrom FAILED: " + e.Message); }
        }

        /// <summary>One moment of a prepared motion page, written as a PNG.</summary>
        async Task TestFilmFrame(string page, string folder, double t, string png)
        {
            try
            {
                using var renderer = await Render.Motion.MotionRenderer.OpenAsync(folder);
                File.WriteAllBytes(png, await renderer.FramePngAsync(t));
                Report($"{page} at {t}s: saved {png}");
            }
            catch (Exception e) { Report($"{page} FAILED: {e.Message}"); }
        }

        /// <summary>"&lt;project&gt;[|&lt;moments&gt;]": how long the film's page takes to capture, each way.</summary>
        async Task CapBenchAsync(string[] g)
        {
            try
            {
                using var page = await Film.FilmRenderer.OpenAsync(Path.Combine(g[0], "composition"), QualityOf(filmQuality));
                Report("capbench: " + await page.BenchAsync(g.Length > 1 ? int.Parse(g[1]) : 8));
            }
            catch (Exception e) { Report("capbench FAILED: " + e.Message); }
        }

        /// <summary>"&lt;project&gt;[|&lt;moments&gt;]": whether the fast capture and the screenshot show the same frames.</summary>
        async Task CapVerifyAsync(string[] g)
        {
            try
            {
                using var page = await Film.FilmRenderer.OpenAsync(Path.Combine(g[0], "composition"), QualityOf(filmQuality));
                Report("capverify: " + await page.VerifyAsync(g.Length > 1 ? int.Parse(g[1]) : 8));
            }
            catch (Exception e) { Report("capverify FAILED: " + e.Message); }
        }

        /// <summary>"&lt;project&gt;|&lt;pages&gt;[|&lt;seconds&gt;]": the film rendered across that many pages, timed.</summary>
        async Task FilmRenderParAsync(string[] g, IFormatProvider inv)
        {
            var video = Path.Combine(g[0], $"render-{g[1]}-pages.mp4");
            var watch = Stopwatch.StartNew();
            Environment.SetEnvironmentVariable("ALLETRA_RENDER_PAGES", g[1]);
            try
            {
                await Film.FilmRenderer.ExportAsync(Path.Combine(g[0], "composition"), video, QualityOf(filmQuality), null!, null, null,
                    CancellationToken.None, g.Length > 2 ? double.Parse(g[2], inv) : null);
                Report($"filmrenderpar {g[1]} pages: {watch.Elapsed.TotalSeconds:0.0}s, {new FileInfo(video).Length / 1024} KB · {Film.FilmRenderer.LastTiming}");
            }
            catch (Exception e) { Report("filmrenderpar FAILED: " + e.Message); }
            finally { Environment.SetEnvironmentVariable("ALLETRA_RENDER_PAGES", null); }
        }

        /// <summary>"&lt;project&gt;|&lt;after-seconds&gt;": a render cancelled part-way, which must stop and leave no file.</summary>
        async Task FilmRenderCancelAsync(string[] g)
        {
            var video = Path.Combine(g[0], "render-cancelled.mp4");
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(double.Parse(g[1], System.Globalization.CultureInfo.InvariantCulture)));
            var watch = Stopwatch.StartNew();
            try
            {
                await Film.FilmRenderer.ExportAsync(Path.Combine(g[0], "composition"), video, QualityOf(filmQuality), null!, null, null, cancel.Token);
                Report("filmrendercancel: finished before the cancel");
            }
            catch (OperationCanceledException) { Report($"filmrendercancel: stopped after {watch.Elapsed.TotalSeconds:0.0}s, file left={File.Exists(video)}"); }
            catch (Exception e) { Report("filmrendercancel FAILED: " + e.Message); }
        }

        /// <summary>"&lt;project&gt;[|&lt;shots&gt;]": the design pass alone over the film's brief, without animating.</summary>
        async Task DesignOnlyAsync(string[] g)
        {
            var folder = Path.Combine(g[0], "composition");
            var watch = Stopwatch.StartNew();
            try
            {
                var input = new Film.DesignPassInput(Film.MotionDirector.FilmBrief(g[0]), folder, Film.ShowcaseBrand.Read(folder), "",
                    UseCache: false, MaxShots: g.Length > 1 ? int.Parse(g[1]) : 0);
                var pass = await Film.MotionDirector.DesignPass.Run(input, ReportDesign, CancellationToken.None);
                Report($"designonly: {pass.Boards} boards in {watch.Elapsed.TotalSeconds:0}s");
            }
            catch (Exception e) { Report("designonly FAILED: " + e.Message); }
        }

        /// <summary>"project|request[|start-end]": asks for a change to a finished film and reports how it went.</summary>
        async Task FilmReviseAsync(string[] g, (double Start, double End)? range)
        {
            try
            {
                await Film.MotionDirector.Revise(g[0], g[1], range, null, null, ReportRevise);
                Report("filmrevise done");
            }
            catch (Exception e) { Report("filmrevise FAILED: " + e.Message); }
        }
    }

    /// <summary>"&lt;root&gt;|&lt;edition&gt;[|&lt;mode&gt;[|&lt;seconds&gt;]]": renders one composition folder of the root alone,
    /// to &lt;edition&gt;.mp4 beside it.</summary>
    static async Task RenderOnly(string root, string edition, string mode, double? seconds, Action<string> say)
    {
        var video = Path.Combine(root, edition + ".mp4");
        var watch = Stopwatch.StartNew();
        try
        {
            await Film.FilmRenderer.ExportAsync(Path.Combine(root, edition), video, QualityOf(mode), null!, null, null,
                CancellationToken.None, seconds);
            say($"rendered {edition} ({mode}) in {watch.Elapsed.TotalSeconds:0}s: {new FileInfo(video).Length / 1024} KB · {Film.FilmRenderer.LastTiming}");
        }
        catch (Exception e) { say($"render {edition} FAILED: {e.Message}"); }
    }

    /// <summary>"demoproject [name]": the fixture recording as a project with the sample design over it, opened
    /// in the editor, so the design steps that follow have a clip to act on.</summary>
    static class DesignTest
    {
        public static async Task Run(string name, Action<string> say)
        {
            var folder = await Task.Run(() => RecordingFixture.Make(name.Length > 0 ? name : "Demo"));
            Shell.OpenProject(folder);
            if (EditorWindow.OpenError is { } error) { say("FAILED demoproject: " + error); EditorWindow.OpenError = null; return; }
            AddSampleOverlays();
            say("demo project " + folder);
        }
    }

    /// <summary>What the last GPU-loss handling decided, or null when none has run.</summary>
    static string? GpuLost => Interop.GpuReset.LastDecision;

    /// <summary>Every checkout button under <paramref name="root"/>, in tree order.</summary>
    static void FindButtons(DependencyObject root, List<UI.PlanViews.CheckoutButton> found)
    {
        if (root is UI.PlanViews.CheckoutButton button) found.Add(button);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            FindButtons(VisualTreeHelper.GetChild(root, i), found);
    }

    /// <summary>Changes the first overlay of the open project.</summary>
    static void UpdateClip(string clip, Action<OverlayClip> change)
    {
        var model = EditorWindow.Last.Model;
        model.Editor.UpdateOverlay(model.Document.Overlays![0].Id, change);
    }

    /// <summary>Changes the first audio clip of the open project.</summary>
    static void UpdateClip(string clip, Action<AudioClip> change)
    {
        var model = EditorWindow.Last.Model;
        model.Editor.UpdateAudio(model.Document.Audio![0].Id, change);
    }

    static void StyleEdit(Action<StyleConfig> change) => EditorWindow.Last.Model.EditStyle(change);

    /// <summary>The look of the project in the open editor.</summary>
    static class MainWindow
    {
        public static void Style(Action<StyleConfig> change) => EditorWindow.Last.Model.EditStyle(change);

        public static void ReplaceStyle(StyleConfig style) => EditorWindow.Last.Model.Edit(d => d.Style = style);
    }
}
