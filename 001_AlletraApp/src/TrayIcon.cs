/*
 * Puts the app's icon in the Windows notification area and turns clicks on it into app actions.
 * Start spins up a dedicated STA thread that registers a hidden message-only window, adds the icon
 * and pumps messages until Remove posts WM_QUIT; the icon is then deleted and the window destroyed
 * on that same thread. A left click queues the library onto the UI thread. A right click builds a
 * popup menu on the tray thread from a State snapshot read on the UI thread, and the chosen
 * command is queued back to the UI thread. Balloon and the test hooks reach the window only once
 * it exists.
 */
using System.Runtime.InteropServices;
using Alletra.App.UI.Library;
using Alletra.App.UI.Recorder;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using LayoutKind = System.Runtime.InteropServices.LayoutKind;

namespace Alletra.App;

/// <summary>
/// The status-bar item, for when the window is closed - recording and opening the
/// library are always one click away. Win32 rather than WinUI: there is no
/// notification-icon API in the framework. The message window lives on a
/// background thread and marshals the menu clicks with actions onto the UI
/// thread; the menu contents are read on the UI thread when the menu opens.
/// </summary>
static class TrayIcon
{
    /// <summary>
    /// WM_TRAY is the callback message the shell sends for mouse events on the icon; it is 0x0401,
    /// and Show below takes 0x0402 so the two never collide.
    /// </summary>
    const uint WM_USER = 0x0400, WM_TRAY = WM_USER + 1;
    const uint WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
    const uint WM_RBUTTONUP = 0x0205, WM_CONTEXTMENU = 0x007B, WM_NULL = 0, WM_QUIT = 0x0012;
    const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    const uint NIIF_INFO = 0x1;
    const uint MF_STRING = 0, MF_SEPARATOR = 0x800, MF_POPUP = 0x10, MF_GRAYED = 0x1, MF_CHECKED = 0x8;
    const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100, TPM_BOTTOMALIGN = 0x0020;
    const int CmdUpdate = 3, CmdNotes = 4, CmdRecord = 1, CmdProjects = 2;
    // The recording section - shown only while one is running, so a recording
    // can be ended, paused or thrown away without the window.
    const int CmdFinish = 10, CmdPause = 11, CmdRestart = 12, CmdDelete = 13, CmdQuit = 99;
    /// <summary>
    /// Recent projects take ids from 100 upward (100 to 107 for the eight shown), which stay clear
    /// of the fixed commands.
    /// </summary>
    const int CmdRecent = 100;

    /// <summary>
    /// These fields are written on the tray thread in Run and Add, and read by the public methods
    /// from other threads; window stays 0 until CreateWindowEx returns.
    /// </summary>
    static DispatcherQueue ui;
    static Thread thread;
    static IntPtr window;
    static NOTIFYICONDATA icon;
    static uint taskbarCreated;
    /// <summary>
    /// Holds the window procedure delegate for the thread's lifetime; without this reference the
    /// garbage collector could free it while the native window still calls through it.
    /// </summary>
    static WndProc proc;
    static readonly IntPtr HWND_MESSAGE = new(-3);

    public static void Start(DispatcherQueue queue)
    {
        // A second Start is a no-op, so only one tray thread and icon ever exist.
        if (thread != null) return;
        ui = queue;
        thread = new Thread(Run) { IsBackground = true, Name = "Alletra tray" };
        // The apartment must be set before Start; afterwards the call throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Remove()
    {
        // Ends the message loop in Run, which then deletes the icon; before the window exists this
        // does nothing.
        if (window != 0) PostMessage(window, WM_QUIT, 0, 0);
    }

    static void Run()
    {
        // Assigning the static field first keeps the delegate alive, since the WNDCLASS copy alone
        // would not.
        proc = Handle;
        var wc = new WNDCLASS { lpfnWndProc = proc, hInstance = GetModuleHandle(null), lpszClassName = "AlletraTrayWindow" };
        RegisterClass(ref wc);
        // HWND_MESSAGE as parent makes a message-only window: it has no UI and exists just to
        // receive the icon's callbacks and the posted messages.
        window = CreateWindowEx(0, "AlletraTrayWindow", "Alletra", 0, 0, 0, 0, 0, HWND_MESSAGE, 0, wc.hInstance, 0);
        taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        Add();
        // The loop ends when GetMessage returns 0 on WM_QUIT or -1 on an error, so cleanup below
        // runs in both cases.
        while (GetMessage(out var msg, 0, 0, 0) > 0 && msg.message != WM_QUIT)
        {
            TranslateMessage(ref msg);
            DispatchMessage(ref msg);
        }
        Shell_NotifyIcon(NIM_DELETE, ref icon);
        DestroyWindow(window);
    }

    static void Add()
    {
        // LoadImage type 1 is IMAGE_ICON and flag 0x10 is LR_LOADFROMFILE, so the .ico is read
        // from disk beside the executable.
        var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "Alletra.ico");
        icon = new NOTIFYICONDATA
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = window,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAY,
            // The small one.
            hIcon = LoadImage(0, ico, 1, 16, 16, 0x10),
            szTip = "Alletra",
            szInfo = "",
            szInfoTitle = ""
        };
        // Added records whether the shell accepted the icon; Balloon stays silent while it is
        // false.
        Added = Shell_NotifyIcon(NIM_ADD, ref icon);
    }

    /// <summary>
    /// A balloon - the system's own notification shown from the tray icon, so a
    /// background event reaches the user without the app window having to be open.
    /// </summary>
    public static void Balloon(string title, string message)
    {
        // Balloons are suppressed under UI tests so system notifications do not interfere with a
        // run.
        if (window == 0 || !Added
            || Environment.GetEnvironmentVariable("ALLETRA_UITEST") != null) return;
        // NOTIFYICONDATA is a struct, so n is a copy; with uFlags set to NIF_INFO alone, only the
        // balloon fields are applied and the stored icon, tip and callback stay unchanged.
        var n = icon;
        n.uFlags = NIF_INFO;
        // The fixed buffers hold 64 and 256 UTF-16 chars including the terminator, so a 300-char
        // message is cut to its first 255.
        n.szInfoTitle = title.Length > 63 ? title[..63] : title;
        n.szInfo = message.Length > 255 ? message[..255] : message;
        n.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIcon(NIM_MODIFY, ref n);
    }

    /// <summary>
    /// Lets the UI tests open the tray menu by posting the window's own
    /// show-menu message, without clicking the icon.
    /// </summary>
    public static void TestOpenMenu()
    {
        if (window != 0) PostMessage(window, Show, 0, 0);
    }

    public static void TestCloseMenu()
    {
        // SendMessage blocks the caller until the tray thread has handled WM_CANCELMODE.
        if (window != 0) SendMessage(window, WM_CANCELMODE, 0, 0);
    }

    public static bool Added { get; private set; }

    static IntPtr Handle(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
    {
        // The check on taskbarCreated != 0 matters: if registration failed it is 0, which equals
        // WM_NULL, and the WM_NULL posted after every menu would otherwise re-add the icon.
        if (message == taskbarCreated && taskbarCreated != 0)
        {
            // Explorer restarted - the icon died with it.
            Add();
            return 0;
        }
        if (message == Show)
        {
            ShowMenu(hwnd);
            return 0;
        }
        if (message == WM_TRAY)
        {
            // The low word of lParam carries the mouse message that hit the icon, e.g. 0x0202 for
            // a left button release.
            var evt = (uint)(lParam.ToInt64() & 0xFFFF);
            if (evt is WM_LBUTTONUP or WM_LBUTTONDBLCLK)
                ui?.TryEnqueue(Shell.ShowLibrary);
            else if (evt is WM_RBUTTONUP or WM_CONTEXTMENU)
                ShowMenu(hwnd);
            return 0;
        }
        return DefWindowProc(hwnd, message, wParam, lParam);
    }

    // The menu is read on the UI thread - the project list lives in LibraryStore
    // and the recorder's state is the controller's to read - then built here.
    sealed record State(bool Recording, bool Paused, List<(string Path, string Name)> Recent,
                        string Update = null, bool UpdateReady = false);

    /// <summary>
    /// Posted by TestOpenMenu; handled the same way as a right click.
    /// </summary>
    const uint Show = 0x0402; // WM_USER + 2

    static void ShowMenu(nint hwnd)
    {
        State state = null;
        using var ready = new ManualResetEventSlim();
        // The enqueued lambda fills state; the tray thread waits on the event because State is
        // needed before the menu can be built.
        ui?.TryEnqueue(() =>
        {
            try
            {
                var recent = LibraryStore.Load().OrderByDescending(p => p.CreatedAt).Take(8)
                    .Select(p => (p.Folder, p.Name)).ToList();
                state = new State(RecorderController.Shared.IsRecording,
                                  RecorderController.Shared.IsPaused, recent,
                                  Updates.Shared.Version,
                                  Updates.Shared.Stage == UpdateStage.Ready || Updates.Shared.Required != null);
            }
            finally
            {
                // Set in finally so a failing store or controller read still releases the wait
                // instead of costing the full timeout.
                ready.Set();
            }
        });
        // After one second without an answer, or if the queue refused the lambda, state is still
        // null and a default is used.
        ready.Wait(1000);
        // The fallback shows the idle menu with an empty Recent Projects list.
        state ??= new State(false, false, new List<(string, string)>());

        var menu = CreatePopupMenu();
        // Update entries are hidden during a recording, so a restart cannot interrupt it.
        if (!state.Recording && state.Update is { } ver)
        {
            AppendMenu(menu, 0, CmdUpdate,
                state.UpdateReady ? $"Restart to Update to Alletra {ver}"
                                  : $"Update to Alletra {ver}…");
            AppendMenu(menu, 0, CmdNotes, $"What's New in {ver}");
            AppendMenu(menu, MF_SEPARATOR, 0, null);
        }
        if (state.Recording)
        {
            AppendMenu(menu, 0, CmdFinish, "Finish Recording");
            AppendMenu(menu, 0, CmdPause, state.Paused ? "Resume Recording" : "Pause Recording");
            AppendMenu(menu, 0, CmdRestart, "Restart Recording");
            AppendMenu(menu, 0, CmdDelete, "Delete Recording");
        }
        else
        {
            // Text after the tab is drawn right-aligned as the shortcut hint.
            AppendMenu(menu, 0, CmdRecord, "New Recording\t" + HotKeys.RecordLabel);
            AppendMenu(menu, 0, CmdProjects, "Open Projects\t" + HotKeys.ProjectsLabel);
            var recent = CreatePopupMenu();
            if (state.Recent.Count == 0) AppendMenu(recent, MF_GRAYED, 0, "No projects yet");
            for (int i = 0; i < state.Recent.Count; i++)
                AppendMenu(recent, 0, (nuint)(CmdRecent + i), state.Recent[i].Name.Replace("&", "&&"));
            // With MF_POPUP the id argument carries the submenu handle; DestroyMenu on the parent
            // later frees this submenu too.
            AppendMenu(menu, MF_POPUP, (nuint)recent.ToInt64(), "Recent Projects");
        }
        AppendMenu(menu, MF_SEPARATOR, 0, null);
        AppendMenu(menu, 0, CmdQuit, "Quit Alletra");

        GetCursorPos(out var pt);
        // The window must be foreground for the menu to close when the user clicks elsewhere; the
        // WM_NULL posted afterwards lets it dismiss correctly the next time.
        SetForegroundWindow(hwnd);
        // TPM_RETURNCMD makes the call return the chosen id, or 0 if dismissed, instead of sending
        // WM_COMMAND; the call blocks this thread until the menu closes.
        var chosen = TrackPopupMenu(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD | TPM_BOTTOMALIGN, pt.X, pt.Y, 0, hwnd, 0);
        PostMessage(hwnd, WM_NULL, 0, 0);
        DestroyMenu(menu);
        if (chosen == 0) return;
        // A UI test that takes a tray item ends its script there.
        if (UiTest.Active) UiTest.MenuChoice = chosen.ToString();
        // Commands run on the UI thread because they touch the shell, the recorder and updates.
        ui?.TryEnqueue(() =>
        {
            var r = RecorderController.Shared;
            switch (chosen)
            {
                case CmdUpdate:
                    Updates.Shared.Install();
                    break;
                case CmdNotes:
                    Updates.Shared.ShowReleaseNotes(Updates.Shared.Version);
                    break;
                case CmdRecord:
                    Shell.StartRecorder();
                    break;
                case CmdProjects:
                    Shell.ShowLibrary();
                    break;
                case CmdFinish:
                    r.Finish();
                    break;
                case CmdPause:
                    r.TogglePause();
                    break;
                case CmdRestart:
                    r.Restart();
                    break;
                case CmdDelete:
                    r.Delete();
                    break;
                case CmdQuit:
                    Shell.Quit();
                    break;
                default:
                    // Recent ids map back through the same state snapshot the menu was built from,
                    // so id 102 opens state.Recent[2] even if the library has changed since; the
                    // bounds check rejects anything outside that list.
                    if (chosen >= CmdRecent && chosen - CmdRecent < state.Recent.Count)
                        Shell.OpenProject(state.Recent[chosen - CmdRecent].Path);
                    break;
            }
        });
    }

    // Win32.

    delegate IntPtr WndProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Marshalled as Unicode so lpszClassName matches the wide CreateWindowEx call; the delegate
    /// field is passed to native code as a function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WNDCLASS
    {
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        public string lpszMenuName, lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }
    struct POINT { public int X, Y; }

    /// <summary>
    /// cbSize is filled from Marshal.SizeOf of this layout, which tells the shell which version of
    /// the structure it is receiving; the field order and buffer sizes must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NOTIFYICONDATA
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        /// <summary>
        /// A union in the native struct: balloon timeout or interface version, left at 0 here.
        /// </summary>
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    const uint WM_CANCELMODE = 0x001F;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClass")] static extern ushort RegisterClass(ref WNDCLASS wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowEx(uint exStyle, string cls, string title, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
    [DllImport("user32.dll")] static extern IntPtr DefWindowProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] static extern IntPtr DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "DestroyWindow")] static extern bool DestroyWindow(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int w, int h, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string message);
    [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool AppendMenu(IntPtr menu, uint flags, nuint id, string text);
    [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")] static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr hwnd, IntPtr rect);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
}
