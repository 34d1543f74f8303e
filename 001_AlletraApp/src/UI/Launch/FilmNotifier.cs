using Alletra.App.Theme;

namespace Alletra.App.UI.Launch;

// Lets the user walk away from the launch window while the film renders. When the film lands, a tray note says it is
// ready, and the waiting project is kept here so it can be opened later, even if the window was closed by then.
internal static class FilmNotifier
{
    private static string? waiting;

    public static void Ready(string project, string name)
    {
        // Stored before the test check, so OpenWaiting still has a project under UI tests.
        waiting = project;
        if (UiTest.Active) return;
        TrayIcon.Balloon("Your launch video is ready", name + " — open Alletra to watch and edit.");
    }

    public static void Failed(string message)
    {
        if (!UiTest.Active) TrayIcon.Balloon("Couldn't finish your launch video", message);
    }

    // Opens the waiting project once, if there is one.
    public static void OpenWaiting()
    {
        var project = waiting;
        if (project is null) return;
        // Cleared before opening, so the project opens at most once even if opening leads back
        // here.
        waiting = null;
        Shell.OpenProject(project);
    }
}
