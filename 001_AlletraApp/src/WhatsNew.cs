using System.Text.Json;
using Alletra.Core;
using Alletra.App.Interop;
using Alletra.App.UI;
using Alletra.App.UI.BrandViews;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Recorder;
using Microsoft.UI.Dispatching;

namespace Alletra.App;

/// <summary>
/// Shows the changelog once, the first time the app runs after <see cref="Updates.Install"/>
/// moves it to something newer. A debug copy can pretend to be a newer build with
/// <c>ALLETRA_UPDATE_BUILD</c> to test it.
/// </summary>
internal static class WhatsNew
{
    private static WhatsNewContent? pending;
    private static bool presenting;
    private static UiTimer? waiting;

    /// <summary>Fetches the changelog when the version moved, and parks the result for presentation.</summary>
    public static async Task LoadAsync()
    {
        var current = Updates.Build;
        // -1 marks that no build has been recorded yet.
        var stored = Settings.Get("whatsNew.seenBuild", -1);
        // The first run only records the build, so a fresh install never shows a changelog.
        if (stored < 0) { Settings.Set("whatsNew.seenBuild", current); return; }     // a first run has nothing to catch up on
        if (stored >= current) return;

        var entries = await Updates.Shared.FetchFeedAsync();
        // seenBuild is left unchanged, so the next launch tries again.
        if (entries is null) return;   // no feed, or no connection: try again next launch
        var content = WhatsNewContent.Between(entries, stored, current);
        // With nothing worth showing, the build is marked seen and is not fetched again.
        if (content is null) { Settings.Set("whatsNew.seenBuild", current); return; }   // nothing user-visible between the builds
        pending = content;
        PresentWhenCalm();
    }

    /// <summary>Shows the changelog now if the screen is calm; otherwise waits for it to become so.</summary>
    private static void PresentWhenCalm()
    {
        if (PresentIfCalm()) return;
        // Created once and reused; Start is called on the UI thread, so the current thread's queue
        // is the UI queue.
        waiting ??= UiTimers.CreateWeakTimer(DispatcherQueue.GetForCurrentThread());
        waiting.Interval = TimeSpan.FromSeconds(4);
        // Removing first keeps a single handler when this runs again.
        waiting.Tick -= Tick;
        waiting.Tick += Tick;
        waiting.Start();
    }

    private static void Tick(UiTimer timer, object e)
    {
        if (PresentIfCalm()) timer.Stop();
    }

    /// <summary>True when a Alletra window, not one of its own recording HUDs, is in front.</summary>
    private static bool AlletraInFront()
    {
        var hwnd = HudChrome.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return false;
        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        return pid == Environment.ProcessId && !HudChrome.IsHud(hwnd);
    }

    /// <summary>Presents the changelog if the screen is calm. True when nothing is left waiting.</summary>
    public static bool PresentIfCalm()
    {
        var content = pending;
        if (content is null) return true;
        // While a sheet is open a second one never stacks on it; the pending content waits.
        if (presenting) return false;
        var recorder = RecorderController.Shared;
        // Waits while recording, while the recorder toolbar is up, or while another app or a HUD
        // is in front.
        if (recorder.IsRecording || recorder.ToolbarVisible || !AlletraInFront()) return false;
        Present(content);
        return true;
    }

    public static void Present(WhatsNewContent content)
    {
        // Cleared and marked seen before showing, so a second call cannot present it twice.
        pending = null;
        presenting = true;
        Settings.Set("whatsNew.seenBuild", Updates.Build);
        // What the new features point at gets a badge.
        NewBadges.Add(content.Features.Select(n => n.Target).OfType<string>());

        if (content.Features.Count > 0)
            WhatsNewSheet.Show(content, () => presenting = false);
        else
            UpdateNotice.Show(content, () => presenting = false);
    }

    /// <summary>Opens what a feature's "Try it" link names. Anything unrecognized goes to the release notes for this version.</summary>
    public static void TryIt(string target)
    {
        // Inspector tab names open that tab in the last editor, or the library when no editor is
        // open.
        if (Enum.TryParse<Editor.InspectorTab>(target, ignoreCase: true, out var tab))
        {
            if (EditorWindow.Last is { } editor) editor.ShowSection(tab);
            else Shell.ShowLibrary();
            return;
        }
        switch (target.ToLowerInvariant())
        {
            case "record": Shell.StartRecorder(); break;

            case "brands": BrandsWindow.Show(); break;

            case "settings": SettingsWindow.Show(); break;

            // The library is the launch surface; showing it is the destination.
            case "launch": Shell.ShowLibrary(); break;

            default: Updates.Shared.ShowReleaseNotes(Updates.ShortVersion); break;
        }
    }

    /// <summary>Used by the release test to show the changelog on a copy whose build number is already current.</summary>
    public static void TestReset(int seenBuild) => Settings.Set("whatsNew.seenBuild", seenBuild);
}
