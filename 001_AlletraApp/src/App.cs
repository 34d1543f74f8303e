using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Windows.AppLifecycle;

namespace Alletra.App;

/// The application: a single running copy, its services wired on launch, and
/// the first screen shown.
public class App : Application, IXamlMetadataProvider {
    /// <summary>
    /// Lets the running copy bring its own window forward when it takes over this launch; without
    /// it, Windows would keep focus where it was.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("ole32.dll", EntryPoint = "CoWaitForMultipleObjects")]
    private static extern int CoWaitForMultipleObjects(uint flags, uint timeout, uint count, nint[] handles, out uint index);

    private readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider controls = new();

    public IXamlType GetXamlType(Type type) => controls.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => controls.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => controls.GetXmlnsDefinitions();

    /// <summary>
    /// WinUI and the COM wait in HandOff need the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        StartupClock.Mark("Main");
        // ALLETRA_CULTURE overrides the language for this run. All four settings are set so threads
        // started later and this thread both use it.
        var culture = Environment.GetEnvironmentVariable("ALLETRA_CULTURE");
        if (culture is { Length: > 0 }) {
            var info = CultureInfo.GetCultureInfo(culture);
            CultureInfo.DefaultThreadCurrentUICulture = info;
            CultureInfo.DefaultThreadCurrentCulture = info;
            CultureInfo.CurrentUICulture = info;
            CultureInfo.CurrentCulture = info;
        }
        // Must run before any WinRT object is made, including AppInstance in BecomeMain.
        WinRT.ComWrappersSupport.InitializeComWrappers();

        // --selftest [report] [--project path] runs the checks without UI and exits with their
        // result. The report falls back to selftest-report.txt in the working directory when no
        // path follows the flag.
        int selftest = Array.IndexOf(args, "--selftest");
        if (selftest >= 0) {
            string report = selftest + 1 < args.Length
                ? args[selftest + 1]
                : Path.Combine(Environment.CurrentDirectory, "selftest-report.txt");
            int project = Array.IndexOf(args, "--project");
            string existing = project >= 0 && project + 1 < args.Length ? args[project + 1] : null;
            return Task.Run(() => SelfTest.RunAsync(report, existing)).GetAwaiter().GetResult();
        }

        // UI tests run beside the installed copy, so they take a key of their own.
        string key = !UiTest.Active
            ? "alletra-main"
            : Environment.GetEnvironmentVariable("ALLETRA_UITEST_KEY")
              ?? "alletra-uitest" + Environment.GetEnvironmentVariable("ALLETRA_INSTANCE");
        // A second launch that the running copy took exits with 0 here, before any UI starts.
        if (!BecomeMain(key)) return 0;

        Application.Start(_ => {
            // Lets awaits in UI code resume on the dispatcher thread rather than the thread pool.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }

    /// True when this process should carry on as the running copy: it holds the
    /// key, or the copy that holds it didn't take the activation.
    private static bool BecomeMain(string key) {
        try {
            var main = AppInstance.FindOrRegisterForKey(key);
            // Keeps running when this process holds the key, or when the holder didn't take the
            // activation.
            return main.IsCurrent || !HandOff(main, key);
        } catch (Exception) {
            // If the first lookup threw, registering is tried once more, and startup goes on
            // either way, so a broken instance service never stops the app from opening.
            try {
                AppInstance.FindOrRegisterForKey(key);
            } catch (Exception) { }
            return true;
        }
    }

    /// Pass this launch to the running copy. False when it didn't answer, in
    /// which case this one starts instead.
    private static bool HandOff(AppInstance main, string key) {
        var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
        var done = new EventWaitHandle(false, EventResetMode.ManualReset);
        uint pid;
        try {
            pid = main.ProcessId;
        } catch (Exception) {
            return false;
        }
        if (!UiTest.Active) AllowSetForegroundWindow(pid);

        bool answered = false;
        Task.Run(() => {
            try {
                // Runs off this thread so that a hung redirect can't block Main past the wait
                // below.
                main.RedirectActivationToAsync(activation).AsTask().Wait();
                answered = true;
            } catch (Exception) {
            } finally {
                done.Set();
            }
        });
        // A COM-aware wait, so the redirect can complete on this STA thread.
        CoWaitForMultipleObjects(0, 8000, 1, new[] { done.SafeWaitHandle.DangerousGetHandle() }, out _);
        // Both checks are needed. The wait can end on its 8000 ms timeout, and the redirect can
        // finish with a failure.
        if (done.WaitOne(0) && Volatile.Read(ref answered)) return true;

        // Allows up to 6 × 500 ms = 3 s for an unresponsive copy to exit. If it's gone, the key is
        // claimed for this process.
        for (int i = 0; i < 6 && IsRunning(pid); i++)
            Thread.Sleep(500);
        if (!IsRunning(pid))
            AppInstance.FindOrRegisterForKey(key);
        Core.Breadcrumbs.Add("the running copy didn't answer: starting this one");
        return false;
    }

    public static void ReleaseInstanceKey() {
        try {
            AppInstance.GetCurrent().UnregisterKey();
        } catch (Exception) { }
    }

    private static bool IsRunning(uint pid) {
        try {
            using var process = System.Diagnostics.Process.GetProcessById((int)pid);
            return !process.HasExited;
        } catch (Exception) {
            return false;
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args) {
        StartupClock.Mark("OnLaunched");
        CrashLog.Hook(this);
        Recording.DesktopIcons.RestoreAfterCrash();
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var ui = DispatcherQueue.GetForCurrentThread();
        Theme.Tokens.Start(ui);
        StartupClock.Mark("tokens");

        Accounts.CloudHost.Install(ui);
        Accounts.CloudHost.Start();
        Accounts.SignInWindow.WireLinks();
        StartupClock.Mark("cloud host");

        // Later launches handed over by other processes arrive here off the UI thread, so they're
        // queued onto it.
        AppInstance.GetCurrent().Activated += (_, a) => ui.TryEnqueue(() => Shell.Activated(a));

        Claude.AiServices.Ui = ui;
        Claude.CloudBridge.Install();
        Film.VoiceoverMaker.Install();
        Film.BrandLockRuntime.Install();
        UI.ShowcaseSettings.Install();
        Plans.BillingHost.Install(ui);
        Accounts.TeamProjectsHost.Wire();
        Accounts.BrandTeamHost.Wire(ui);
        StartupClock.Mark("hosts wired");

        // IconSheet and UiTest can each take over the run. When they do, hotkeys, tray, updates
        // and the first screen are never started.
        if (IconSheet.Run()) return;
        StartupClock.Mark("before UiTest");
        if (UiTest.Run(ui)) return;

        UI.Recorder.ReadyWindow.LaunchFilmHandler = folder => UI.Recorder.RecordingLaunchWindow.Show(folder);
        HotKeys.Pressed += Shell.HotKey;
        HotKeys.Start(ui);
        TrayIcon.Start(ui);
        Updates.Shared.Toast += message => TrayIcon.Balloon("Alletra update", message);
        Updates.Shared.Start(ui);
        Accounts.DeepLinks.Register(null);
        InstallRegistration.Refresh();

        // ALLETRA_WELCOME forces the welcome flow even after onboarding is done.
        if (!UI.Onboarding.OnboardingState.Done
            || Environment.GetEnvironmentVariable("ALLETRA_WELCOME") is { Length: > 0 }) {
            UI.Onboarding.OnboardingWindow.Show(Core.OnboardingStep.Welcome, true);
        } else if (Settings.LaunchOpensRecorder) {
            // Set before the recorder opens, so the library stays hidden behind it.
            Shell.LibrarySteppedAside = true;
            Shell.StartRecorder();
        } else {
            Shell.ShowLibrary();
        }
        // Once onboarding is done, the intro that Settings › Play Again asked for plays over the first screen.
        if (!UI.Onboarding.OnboardingWindow.IsOpen) UI.Onboarding.AlletraIdent.PlayOnce("launch");

        // A link the app was launched with is handled once the first screen is up.
        var first = Accounts.DeepLinks.Find(string.Join(' ',
            Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
        if (first is not null)
            ui.TryEnqueue(DispatcherQueuePriority.Low, () => Accounts.DeepLinks.HandleAsync(first));

        StartupClock.Mark("library shown");
        // Low priority puts these after the first screen has rendered.
        ui.TryEnqueue(DispatcherQueuePriority.Low, UI.Recorder.RecorderController.Shared.Prewarm);
        ui.TryEnqueue(DispatcherQueuePriority.Low, () => {
            try {
                UI.CrashReportWindow.ShowPending();
            } catch (Exception e) {
                // A failure here is only logged, so a bad pending report can't stop startup.
                CrashLog.Write("crash report window", e, null);
            }
        });
    }
}
