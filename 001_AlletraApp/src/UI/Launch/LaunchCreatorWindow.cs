using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alletra.Core;
using Alletra.App.Claude;
using Alletra.App.Theme;
using Alletra.App.Film;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;
using Windows.UI.Text;

namespace Alletra.App.UI.Launch;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// Opens through a recording's "Make a video" button, prefilled from that recording.
/// `ALLETRA_CREATOR_DEMO` set to any value plays the demo progress.
/// </summary>
internal static class LaunchCreatorWindow
{
    private static bool closed = true;
    private static Window? window;
    private static LaunchCreatorView? view;
    private static LaunchCreatorModel? model;
    private static UiTimer? sheetWatch;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>True while the window exists (shown or tucked).</summary>
    public static bool IsOpen => !closed;
    public static LaunchCreatorModel? Model => closed ? null : model;
    public static LaunchCreatorView? View => closed ? null : view;
    public static IntPtr Handle => window is not null && !closed ? Alletra.App.Theme.Windowing.Handle(window) : IntPtr.Zero;
    /// <summary>True while the window is shown and in front — not tucked, and the foreground window.
    /// Test mode skips the foreground check and only asks whether the window is tucked.</summary>
    public static bool IsActive => window is not null && !closed && (UiTest.Active ? !tucked : GetForegroundWindow() == Alletra.App.Theme.Windowing.Handle(window));
    /// <summary>Project folder the creator would open — UITest asserts it without spawning the editor.</summary>
    public static string? TestOpened { get; private set; }

    // ---- open / bring to front / close ----

    /// <summary>Opens a producer, or — one at a time — brings a live one forward. A prefill
    /// replaces an open window that has no work in progress.
    /// `step` overrides the start step.</summary>
    public static void Show(LaunchBrief? prefill = null, CreatorStep? step = null)
    {
        if (!closed && window is not null)
        {
            // With a live window, a plain reopen or one whose work has started only brings it
            // forward; a prefill replaces it only while Progress is still null.
            if (prefill is null || model?.Progress is not null) { Bring(); return; }
            // Closing the old window runs its Closed hook, but that hook returns early once window
            // points elsewhere, so new state set below is not wiped.
            try { window.Close(); } catch (System.Exception) { } // seeded before work: replace quietly
        }
        // Services are static and shared, so they are rebound on every open; the override, when
        // set, wins over the app's Claude service.
        FilmServices.Claude = LaunchStudio.ClaudeOverride ?? AiServices.Claude;
        FilmServices.Ui = new FilmUiServices();
        var producer = new LaunchCreatorModel();
        if (prefill is not null)
        {
            producer.Brief = prefill;
            producer.UseScript = true;
            producer.FromRecording = true;
            // At least one feature slot, even when the recording filled none.
            producer.FeatureCount = Math.Max(1, prefill.Aida.FilledFeatures);
            if (prefill.Accent is { } seeded) producer.Accent = seeded;
        }
        model = producer;

        var w = Alletra.App.Theme.Windowing.Create("New Launch Film", 1180, 800, 980, 740, keepTitleBar: true);
        window = w;
        // Set before any hook is wired so IsOpen, Model and View answer for the new window
        // straight away.
        closed = false;
        // Tokens, not literals — the titlebar strip you can drag stays background-coloured.
        var root = new Grid { Background = Tokens.Window };
        var v = new LaunchCreatorView(producer, () => Close(), step ?? StartStep());
        view = v;
        root.Children.Add(v);
        // A 28px transparent strip on top of the view acts as the draggable title bar area; it
        // sits last so it stays over the view.
        var drag = new Border { Height = 28, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        root.Children.Add(drag);
        w.SetTitleBar(drag);
        w.Content = root;

        producer.Dismiss = () => Close();
        producer.Open = bundle =>
        {
            // UITest never spawns the editor; the folder is recorded for the assert instead.
            if (UiTest.Active) { TestOpened = bundle.Folder; return; }
            Shell.OpenProject(bundle.Folder);
            Close();
        };

        w.Hooks().Closed += (_, _) =>
        {
            // Guards against a replaced window's late Closed event clearing the state of its
            // successor.
            if (window != w) return;
            closed = true;
            sheetWatch?.Stop();
            // A tucked window keeps its work running; a plain close (tucked false) stops it.
            if (producer.Progress is not null && !tucked) producer.Stop(); // closing means stop
            MiniPill.Hide();
            window = null; view = null; model = null;
            // Cleared last, after the pill is hidden, so the library check sees no creator left.
            Shell.LibraryComesBackIfAlone();
        };
        // Sheets: chromeless windows confuse the caption buttons, so they render inline instead.
        producer.Changed += () => OnModelChanged(root);
        w.Hooks().Activated += (_, e) =>
        {
            // Any activation other than Deactivated hides the pill and shows notifications that
            // were waiting.
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                MiniPill.Hide();
                FilmNotifier.OpenWaiting();
            }
        };

        var demo = System.Environment.GetEnvironmentVariable("ALLETRA_CREATOR_DEMO");
        if (!string.IsNullOrEmpty(demo)) producer.DemoProgress();

        if (UiTest.Active)
        {
            // Test mode parks the window off-screen and shows it without activating, so it never
            // takes focus from the desktop.
            w.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(-4000, 40, 1180, 800));
            w.AppWindow.Show(false);
        }
        else
        {
            Place(w);
            w.Activate();
        }
        // Fetch only runs for a recording prefill that carries a website; an empty site skips it.
        if (producer.FromRecording && producer.Brief.Website.Length > 0) producer.Fetch();
    }

    /// <summary>`ALLETRA_CREATOR_STEP=N` opens a step directly — for the harness.</summary>
    private static CreatorStep StartStep()
    {
        var raw = System.Environment.GetEnvironmentVariable("ALLETRA_CREATOR_STEP");
        // Unparsable or undefined values fall back to Brand, the first step.
        return int.TryParse(raw, out var step) && Enum.IsDefined(typeof(CreatorStep), step) ? (CreatorStep)step : CreatorStep.Brand;
    }

    private static void Place(Window w)
    {
        var scale = Alletra.App.Theme.Windowing.Scale(w);
        var work = DisplayArea.GetFromWindowId(w.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Caps the 1180×800 design size at 94% of the work area, then centres; e.g. scale 1.5 on a
        // 1920×1040 area gives 1770×977, since 1200 would overflow the height.
        var width = (int)Math.Min(1180 * scale, work.Width * 0.94);
        var height = (int)Math.Min(800 * scale, work.Height * 0.94);
        w.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
    }

    /// <summary>What the creator looks like to the screen assert — which step, the numbers survived,
    /// the producer is reachable. One string.</summary>
    public static string StateLine()
    {
        // Reports the folder even after close, so a test can assert what Open recorded.
        if (model is null) return $"no creator · opened {TestOpened ?? "-"}";
        var b = model.Brief;
        // Newlines in the hook become '/' so the state stays on one line.
        return $"step {view?.Step} · product '{b.Product}' · hook '{b.Aida.Hook.Replace('\n', '/')}' · features {b.Aida.FilledFeatures} · "
            + $"phase {model.Phase} · progress {model.Progress ?? "-"} · tracker {model.Tracker.Phase} {model.Tracker.Overall:0.00} · "
            + $"script review {model.ScriptReview is not null} · error {model.Error ?? "-"} · site {model.Site?.Brand.Name ?? "-"} accent {model.Accent} · shots {b.Screenshots.Count} · "
            + $"preview {model.Preview.HasValue} · opened {TestOpened ?? "-"}";
    }

    // ---- reopen while tucked, and the sheets' single scrim ----

    private static bool tucked;

    /// <summary>Shows a tucked window again and brings it to the front.</summary>
    public static void Bring()
    {
        if (closed || window is null) return;
        // Cleared before showing so a later close stops the work again.
        tucked = false;
        try
        {
            window.AppWindow.Show();
            window.Activate();
            // Activate alone may not raise the window over another app's, so the foreground is
            // also set through the native call.
            Alletra.App.Interop.Native.SetForegroundWindow(Alletra.App.Theme.Windowing.Handle(window));
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
    }

    /// <summary>Hides the window without stopping the work in progress.</summary>
    public static void Tuck()
    {
        if (closed || window is null) return;
        // Set before hiding so a Closed event raised while tucked does not stop the work.
        tucked = true;
        try { window.AppWindow.Hide(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
    }

    public static void Close()
    {
        tucked = false; // close means stop, not stash
        try { window?.Close(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine(ex); }
    }

    private static bool reviewing;
    private static bool erroring;

    /// <summary>One scrim for any pending sheet (error, or the editable script). Chromeless windows
    /// confuse the caption buttons, so these render inline.</summary>
    private static void OnModelChanged(Grid root)
    {
        if (model is null || window is null) return;
        // The flags stop a second dialog opening while one is up, since Changed can fire many
        // times; only one ContentDialog may be open per XamlRoot.
        if (model.ScriptReview is not null && !reviewing)
        {
            reviewing = true;
            _ = ShowReview(root, model);
        }
        // Errors only show once work has stopped (Progress is null), so a failure that arrives
        // mid-run waits for the next Changed.
        if (model.Error is not null && !erroring && model.Progress is null)
        {
            erroring = true;
            _ = ShowError(root, model);
        }
    }

    private static async Task ShowReview(Grid root, LaunchCreatorModel m)
    {
        try
        {
            var editor = new TextBox
            {
                Text = m.ScriptReview ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                FontSize = 13, MinHeight = 380, MaxHeight = 380,
                Background = Tokens.Field,
                BorderThickness = new Thickness(0), Padding = new Thickness(12),
            };
            // Arguments, in order: gap, title, wrapped hint, then the editor.
            var sheet = UI.VStack(12, UI.Text("Your on-screen script", 18, UI.Bold), Kit.Wrap(UI.Text("Written by AI from your facts. Change any line — the film is made from exactly this.",
                12, foreground: Tokens.SecondaryText)), editor);
            sheet.Width = 600;
            var dialog = new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Content = sheet,
                PrimaryButtonText = "Make the film",
                CloseButtonText = "Back",
                DefaultButton = ContentDialogButton.Primary,
                RequestedTheme = Tokens.ElementTheme,
            };
            // Paused across the whole dialog, so the bar does not run ahead of the script review.
            m.Tracker.Pause(); // the buyer is reading; the bar waits with them
            var result = await dialog.ShowAsync();
            m.Tracker.Resume();
            // Read after the dialog closes, so edits made before pressing either button are kept.
            var text = editor.Text;
            if (result == ContentDialogResult.Primary) m.ApproveScript(text);
            else
            {
                // Touch raises Changed so the view redraws with the review gone; the flag is still
                // set here, so it cannot reopen the sheet.
                m.ScriptReview = null; // back is just that — close, and the field sits ready
                m.Touch();
            }
        }
        finally { reviewing = false; }
    }

    /// <summary>Failed work, with what went wrong, in a sheet over a scrim — closing returns to the
    /// current step.</summary>
    private static async Task ShowError(Grid root, LaunchCreatorModel m)
    {
        try
        {
            var body = UI.VStack(10,
                UI.Text("Couldn't make the video", 18, UI.Bold),
                Kit.Wrap(UI.Text(m.Error ?? "", 12.5, foreground: Tokens.SecondaryText)));
            body.Width = 420;
            await new ContentDialog
            {
                XamlRoot = root.XamlRoot,
                Content = body,
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                RequestedTheme = Tokens.ElementTheme,
            }.ShowAsync();
            // Cleared only after OK, so the message stays in the model until it has been seen.
            m.Error = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            m.Error = null; // window tore down (app quit) — the failure scrolled past regardless
        }
        finally { erroring = false; }
    }
}
