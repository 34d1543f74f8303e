using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App;

/// <summary>The script's names for the helpers of UiTest.4 and .5, and the small ones it has of its own.</summary>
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
