using System.Runtime.InteropServices;
using Alletra.App.Interop;
using Microsoft.UI.Dispatching;

namespace Alletra.App;

/// Global hotkeys on a thread of their own, because RegisterHotKey posts to
/// the thread that registered them and WinUI's message loop isn't one we
/// control. Shortcut choices and where the live ones came from live here, so
/// every hotkey caller reads the same truth.
internal static class HotKeys {
    /// <summary>
    /// These ids are passed to RegisterHotKey and come back as WM_HOTKEY's wParam.
    /// </summary>
    public const int Record = 1, Projects = 2, Flag = 3;
    private const uint VK_F8 = 0x77, VK_F9 = 0x78;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
    private const uint VK_RETURN = 0x0D, WM_HOTKEY = 0x0312, WM_QUIT = 0x0012;

    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hwnd, string text, string caption, uint type);

    private sealed record Combo(uint Mods, uint Key, string Label);

    /// <summary>
    /// Each id tries its combos in order, and the first that registers wins.
    /// </summary>
    private static readonly Dictionary<int, Combo[]> choices = new()
    {
        [Record] = new[]
        {
            new Combo(MOD_CONTROL | MOD_ALT, VK_RETURN, "Ctrl+Alt+Enter"),
            new Combo(MOD_CONTROL | MOD_ALT | MOD_SHIFT, 0x52, "Ctrl+Alt+Shift+R"),
            new Combo(MOD_CONTROL | MOD_SHIFT, VK_F9, "Ctrl+Shift+F9"),
        },
        [Projects] = new[]
        {
            new Combo(MOD_CONTROL | MOD_ALT, 0x4F, "Ctrl+Alt+O"),
            new Combo(MOD_CONTROL | MOD_ALT | MOD_SHIFT, 0x4F, "Ctrl+Alt+Shift+O"),
        },
        [Flag] = new[]
        {
            new Combo(MOD_CONTROL | MOD_ALT | MOD_SHIFT, 0x46, "Ctrl+Alt+Shift+F"),
            new Combo(MOD_CONTROL | MOD_SHIFT, VK_F8, "Ctrl+Shift+F8"),
        },
    };

    /// What's actually registered right now. Empty means nothing got hold of
    /// it, which the settings page reports honestly.
    private static readonly Dictionary<int, string> active = new();

    public static string RecordLabel => Label(Record);
    public static string ProjectsLabel => Label(Projects);
    public static string FlagLabel => Label(Flag);

    private static string Label(int id) {
        // Before Start has registered anything, the first choice is reported. A null entry means
        // every combo failed, and it reads as "".
        lock (active) return active.TryGetValue(id, out string l) ? l ?? "" : choices[id][0].Label;
    }

    public static event Action<int> Pressed;

    private static Thread thread;
    private static uint threadId;

    public static void Start(DispatcherQueue ui) {
        // Only one thread is started. A second call does nothing.
        if (thread is not null) return;
        thread = new Thread(() => {
            threadId = Native.GetCurrentThreadId();
            foreach (var (id, combos) in choices) {
                string got = null;
                foreach (var c in combos)
                    if (Native.RegisterHotKey(IntPtr.Zero, id, c.Mods | MOD_NOREPEAT, c.Key)) {
                        got = c.Label;
                        break;
                    }
                // Locked because the UI thread reads active through Label.
                lock (active) active[id] = got;
            }
            ui.TryEnqueue(ReportConflicts);
            // GetMessage returns 0 on WM_QUIT from Stop and -1 on error, and both end the loop.
            while (Native.GetMessage(out var m, IntPtr.Zero, 0, 0) > 0)
                if (m.message == WM_HOTKEY) {
                    int id = (int)m.wParam;
                    // id is copied per message, so each queued call raises the key that was
                    // pressed.
                    ui.TryEnqueue(() => Pressed?.Invoke(id));
                }
            // Registrations belong to this thread, so they're released here before it ends.
            foreach (var id in choices.Keys)
                Native.UnregisterHotKey(IntPtr.Zero, id);
        }) { IsBackground = true, Name = "Alletra hotkeys" };
        thread.Start();
    }

    /// When another app holds the first record shortcut, the user is told which
    /// one works instead, once per change.
    private static void ReportConflicts() {
        const string primary = "Ctrl+Alt+Enter";
        string use = RecordLabel;
        // Clearing the notice lets a future conflict be reported again.
        if (use == primary) {
            Settings.Set("hotkeyNotice", "");
            return;
        }
        // The stored label means this exact fallback was already announced.
        if (Settings.Get("hotkeyNotice", "") == use) return;
        Settings.Set("hotkeyNotice", use);
        string message = use.Length > 0
            ? $"Another app is already using {primary}, so Alletra's record shortcut is {use} instead.\n\nYou can always start a recording from the Record button too."
            : $"Another app is using {primary} and the other record shortcuts Alletra tries, so recording from the keyboard isn't available.\n\nUse the Record button instead, or close the other app and restart Alletra.";
        // The dialog runs off the UI thread because MessageBox blocks until dismissed. 0x40 |
        // 0x10000 is information icon plus foreground.
        Task.Run(() => MessageBox(IntPtr.Zero, message, "Alletra", 0x40u | 0x10000u));
    }

    public static void Stop() {
        // threadId stays 0 until the thread is running, so Stop before then does nothing.
        if (threadId != 0) Native.PostThreadMessage(threadId, WM_QUIT, 0, 0);
    }
}
