using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Alletra.Core;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Library;
using Alletra.App.UI.Recorder;
using Windows.UI;

namespace Alletra.App;

/// <summary>
/// The app's front door. Opening the library, the editor or the recorder, the global hot keys,
/// a second launch and quitting all go through here, so the windows never have to know about
/// each other.
/// </summary>
/// <remarks>
/// The library is the app's home: it only steps aside when another window stands in for it.
/// When no editor is left and the library had stepped aside, the library comes back.
/// </remarks>
internal static class Shell
{
    /// <summary>The library isn't on screen because another window is standing in for it.</summary>
    public static bool LibrarySteppedAside;

    /// <summary>
    /// Brings the library back only if it had stepped aside and no editor is still open; with the
    /// library already showing, or an editor left, nothing happens.
    /// </summary>
    public static void LibraryComesBackIfAlone()
    {
        if (!LibrarySteppedAside || EditorWindow.OpenCount > 0) return;
        ShowLibrary();
    }

    public static void ShowLibrary()
    {
        // Cleared first, so a later call to LibraryComesBackIfAlone does nothing until something
        // steps the library aside again.
        LibrarySteppedAside = false;
        Core.Breadcrumbs.Add("opened the library");
        LibraryWindow.ShowShared();
        Updates.Shared.CameForward();
        Accounts.CloudHost.Retry();
    }

    public static void OpenProject(string folder, Windows.Foundation.Rect? fromCard = null, string thumbnail = null)
    {
        Core.Breadcrumbs.Add("opened a project in the editor");
        EditorWindow.Open(folder, fromCard, thumbnail);
    }

    /// <summary>
    /// Lets the person choose any folder and opens it as a project. A folder without a
    /// project.json isn't a project, and the person is told so instead.
    /// </summary>
    public static async System.Threading.Tasks.Task OpenProjectFileAsync(Microsoft.UI.Xaml.Window owner)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
            CommitButtonText = "Open",
        };
        // The picker refuses to show with an empty filter list, even when picking folders.
        picker.FileTypeFilter.Add("*");
        // A desktop app's picker has no window of its own, so it must be tied to the owner's
        // handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, Theme.Windowing.Handle(owner));

        var folder = await picker.PickSingleFolderAsync();
        // Null means the person cancelled the picker.
        if (folder is null) return;

        if (!System.IO.File.Exists(System.IO.Path.Combine(folder.Path, "project.json")))
        {
            // With no XamlRoot there is nowhere to put the dialog, so the person isn't told, and
            // nothing opens.
            var xaml = owner.Content?.XamlRoot;
            if (xaml is not null)
                await new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = $"“{folder.Name}” isn't a Alletra project",
                    Content = "Alletra opens .alletra project folders (your projects are in Videos\\Alletra). "
                            + "To edit a video, use Open the editor › Bring a video in the library.",
                    CloseButtonText = "OK",
                    XamlRoot = xaml,
                    RequestedTheme = Theme.Tokens.ElementTheme,
                }.ShowAsync();
            return;
        }

        OpenProject(folder.Path);
    }

    public static void StartRecorder()
    {
        Core.Breadcrumbs.Add("opened the recorder");
        RecorderController.Shared.ShowToolbar();
    }

    public static void RecordingFinished(string folder)
    {
        Core.Breadcrumbs.Add("recording finished");
        RecorderController.Shared.ShowReady(folder);
    }

    /// <summary>A global key the person chose.</summary>
    public static void HotKey(int id)
    {
        // Ids are the ones the keys were registered with; an unknown id is ignored.
        switch (id)
        {
            case 1: RecorderController.Shared.Toggle(); break;
            case 2: ShowLibrary(); break;
            case 3: RecorderController.Shared.AddFlag(); break;
        }
    }

    /// <summary>
    /// A second instance started. One app is enough, so this one shows itself: a deep link
    /// is handled, onboarding is brought forward while it is open, otherwise the library.
    /// </summary>
    public static void Activated(Microsoft.Windows.AppLifecycle.AppActivationArguments args)
    {
        string raw = null;
        if (args.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs le)
            raw = le.Arguments;

        // A deep link arriving while we're already running is handled rather than
        // opening the library.
        if (Accounts.DeepLinks.Find(raw) is { } link)
        {
            BringForward();
            Accounts.DeepLinks.HandleAsync(link);
            return;
        }
        // Under test a second launch changes nothing on screen.
        if (UiTest.Active) return;

        // While onboarding is open, it is what gets shown.
        if (Alletra.App.UI.Onboarding.OnboardingWindow.IsOpen)
        {
            Alletra.App.UI.Onboarding.OnboardingWindow.Bring();
            return;
        }
        ShowLibrary();
    }

    /// <summary>
    /// Puts Alletra's frontmost visible top-level window in the foreground. It only ever shows
    /// a window Alletra already owns.
    /// </summary>
    public static void BringForward()
    {
        if (UiTest.Active) return;
        // Tooltips and menus are windows too, so only this process's own windows that are
        // neither tool windows nor non-activating ones count, and none that are cloaked.
        const long ToolWindow = 0x80L, NoActivate = 0x08000000L;
        // GWL_EXSTYLE, the index of the extended window style.
        const int ExtendedStyle = -20;
        uint pid = (uint)Environment.ProcessId;
        var found = IntPtr.Zero;
        Interop.Native.EnumWindows((hwnd, _) =>
        {
            // Hidden or minimised windows are skipped; SetForegroundWindow would not restore a
            // minimised one.
            if (!Interop.Native.IsWindowVisible(hwnd) || Interop.Native.IsIconic(hwnd)) return true;
            Interop.Native.GetWindowThreadProcessId(hwnd, out uint owner);
            if (owner != pid) return true;
            long exStyle = Interop.Native.GetWindowLongPtr(hwnd, ExtendedStyle);
            if ((exStyle & (ToolWindow | NoActivate)) != 0) return true;
            if (IsCloaked(hwnd)) return true;
            found = hwnd;
            // Returning false ends the enumeration, so the first match in z-order, the frontmost,
            // wins.
            return false;
        }, IntPtr.Zero);
        if (found != IntPtr.Zero) Interop.Native.SetForegroundWindow(found);
    }

    // A window can be visible by every other measure and still be cloaked by the system,
    // so DWM is asked. A call that fails counts as not cloaked.
    private static unsafe bool IsCloaked(IntPtr hwnd)
    {
        // DWMWA_CLOAKED; the value is 4 bytes, a nonzero one meaning the window is cloaked for
        // some reason.
        const int Cloaked = 14;
        int cloaked = 0;
        return Interop.Native.DwmGetWindowAttribute(hwnd,
                Cloaked, &cloaked, 4) == 0 && cloaked != 0;
    }

    public static bool IsQuitting { get; private set; }

    public static async void Quit()
    {
        // A second Quit while the first awaits the recorder is dropped.
        if (IsQuitting) return;

        var recorder = RecorderController.Shared;

        // The person is asked before anything is shut down.
        bool exporting = ExportJob.Current is { IsRunning: true } || BatchExport.Shared.Running;
        // Each question can cancel the quit, and nothing is shut down until all are answered, so a
        // No leaves the app exactly as it was.
        if (exporting && !Confirm("An export is in progress",
                "Quitting stops it, and the video it was writing is not kept.\n\nQuit anyway?"))
            return;
        if (FilmProgressTracker.AnyRunning
            && !Confirm("A Launch Film is being made",
                "Quitting stops it before it's finished.\n\nQuit anyway?"))
            return;
        if (recorder.IsRecording
            && !Confirm("A recording is in progress",
                "Alletra will save the recording, then quit.\n\nSave and quit?"))
            return;

        // Set before the await so that anything running while the recording finishes can see the
        // app is leaving.
        IsQuitting = true;
        // IsFinishing is included so a recording already being saved is waited for even though no
        // question was asked about it.
        if (recorder.IsRecording || recorder.IsFinishing)
            await recorder.FinishAndWaitAsync();

        // Released before the windows close, so a launch that arrives during shutdown starts a new
        // instance rather than handing itself to this one.
        App.ReleaseInstanceKey();

        EditorWindow.SaveAll();
        Breadcrumbs.Add("quit");
        CrashLog.EndSession();
        Updates.Shared.BeforeQuit();
        HotKeys.Stop();
        TrayIcon.Remove();
        // The desktop icons come back if recording hid them.
        Alletra.App.Recording.DesktopIcons.Restore();
        // Runs last: everything above needs the app still alive.
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    static bool Confirm(string title, string message)
    {
        if (UiTest.Active) return true;    // the suite sees no dialogs, and a stray modal would just hang it
        const uint Topmost = 0x40000, SetForeground = 0x10000, SecondButtonDefault = 0x100, Warning = 0x30, YesNo = 0x4;
        // Owner is zero so the box appears even with no window open; No is the default button, so
        // Enter doesn't quit.
        return MessageBoxW(IntPtr.Zero, message, title, YesNo | Warning | SecondButtonDefault | SetForeground | Topmost) == 6;  // 6 = Yes
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
