using System.Runtime.InteropServices;

namespace Alletra.App.Recording;

/// <summary>Hides the Desktop's icons while recording; a setting remembers it, so a crash is undone at the next start.</summary>
internal static class DesktopIcons
{
    const string HiddenKey = "desktopIconsHidden";
    const int SW_HIDE = 0, SW_SHOWNA = 8;
    static bool hidden;

    public static void Hide()
    {
        if (hidden || IconView() is not { } view || !Interop.Native.IsWindowVisible(view)) return;
        // Marked before hiding, so a crash right after still finds the mark.
        Settings.Set(HiddenKey, true);
        ShowWindow(view, SW_HIDE);
        hidden = true;
    }

    /// <summary>Shows the icons again if this run hid them; safe to call any number of times.</summary>
    public static void Restore()
    {
        if (!hidden) return;
        hidden = false;
        Show();
    }

    /// <summary>Shows the icons a previous run hid and never restored.</summary>
    public static void RestoreAfterCrash()
    {
        if (Settings.Get(HiddenKey, false)) Show();
    }

    static void Show()
    {
        if (IconView() is { } view) ShowWindow(view, SW_SHOWNA);
        Settings.Set(HiddenKey, false);
    }

    /// <summary>The list view that draws the icons: under Progman, or under a WorkerW once a
    /// slideshow or animated wallpaper has run.</summary>
    static nint? IconView()
    {
        var defView = FindWindowEx(FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
        for (nint worker = 0; defView == 0 && (worker = FindWindowEx(0, worker, "WorkerW", null)) != 0;)
            defView = FindWindowEx(worker, 0, "SHELLDLL_DefView", null);
        var list = defView == 0 ? 0 : FindWindowEx(defView, 0, "SysListView32", null);
        return list == 0 ? null : list;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindow(string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hwnd, int cmd);
}
