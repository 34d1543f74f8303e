/*
 * Shows the first-launch onboarding card in one fixed-size, always-dark window, tracked by static
 * fields that every member shares. Show builds a grid holding the view, a transparent drag bar
 * used as the title bar and, on a first Welcome launch, an intro ident. It then sizes, centres and
 * shows the window, and only after that closes any window it replaced. When the view reports a
 * choice, Reveal fades the window (and, for recording, folds it toward the bottom of the screen),
 * then Chose marks onboarding done, hands off to the recorder or library, and closes. The Closed
 * handler clears shared state only if the closing window is still the current one.
 */
using Alletra.App.Interop;
using Alletra.App.Theme;
using Alletra.App.UI.Library;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;


namespace Alletra.App.UI.Onboarding;

internal static class OnboardingWindow
{
    static Window? window;
    static OnboardingView? view;
    private static AlletraIdent? ident;
    /// <summary>
    /// Created only in test runs, by Chose, and kept after onboarding closes; nothing here clears
    /// it.
    /// </summary>
    static Window? keepAlive;
    /// <summary>
    /// Starts true, so IsOpen, View and Handle report no window until Show runs.
    /// </summary>
    static bool closed = true;

    public static bool IsOpen => !closed;

    /// The live first-launch card, if one is open.
    public static OnboardingView? View => closed ? null : view;

    public static IntPtr Handle => window is not null && !closed ? Alletra.App.Theme.Windowing.Handle(window) : IntPtr.Zero;

    public static void Show(OnboardingStep step = OnboardingStep.Welcome, bool withIdent = true)
    {
        // The old window is kept so it can be closed only after the new one is shown; its Closed
        // handler then finds a different current window and returns early, leaving the new state
        // intact.
        var previous = closed ? null : window;
        var w = window = Alletra.App.Theme.Windowing.Create("Welcome to Alletra", OnboardingView.Width0, OnboardingView.Height0, OnboardingView.Width0, OnboardingView.Height0, resizable: false);
        closed = false;
        if (window.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = true;
        window.SystemBackdrop = null;

        var root = new Grid { Background = Mono.Canvas, RequestedTheme = ElementTheme.Dark };
        (view = new OnboardingView(step, chosen => Chose(chosen))
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        }).Reveal = Reveal;
        root.Children.Add(view);
        var dragBar = new Border { Height = 36, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        root.Children.Add(dragBar);
        window.SetTitleBar(dragBar);
        ident = null;
        if (step == OnboardingStep.Welcome && withIdent && AlletraIdent.ShouldPlay("launch"))
            root.Children.Add(ident = new AlletraIdent(() => EndIdent(root)));
        window.Content = root;
        ApplyDark(window);
        // The lambda captures w rather than reading window, so reactivating this instance restyles
        // this instance.
        window.Hooks().Activated += (_, _) => { if (!closed) ApplyDark(w); };
        Tokens.Changed += Reapply;
        window.Hooks().Closed += (_, _) =>
        {
            // Runs for every closing window, including a replaced one, before the identity check.
            CursorHider.Show();
            if (!ReferenceEquals(window, w)) return;
            closed = true;
            Tokens.Changed -= Reapply;
            window = null;
            view = null;
            ident = null;
        };
        Size(window);
        if (UiTest.Active)
        {
            // Never foreground from test automation: park off-screen and
            // show without activating.
            window.AppWindow.MoveAndResize(new(-4000, 40, window.AppWindow.Size.Width, window.AppWindow.Size.Height));
            window.AppWindow.Show(activateWindow: false);
        }
        else window.Activate();

        // Errors from closing the old window are swallowed so they cannot undo the new one.
        if (previous is not null) { try { previous.Close(); } catch (Exception) { } }
    }

    private static void Reapply()
    {
        var w = window;
        if (w is not null && !closed) ApplyDark(w);
    }

    private static void ApplyDark(Window w)
    {
        // First-launch onboarding is dark, always, regardless of the theme.
        try
        {
            if (w.Content is FrameworkElement root) root.RequestedTheme = ElementTheme.Dark;
            Native.SetDarkTitleBar(Windowing.Handle(w), true);
            w.AppWindow.TitleBar.ButtonForegroundColor = Microsoft.UI.Colors.White;
            w.AppWindow.TitleBar.ButtonHoverForegroundColor = Microsoft.UI.Colors.White;
            w.AppWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Scale k turns the design size into pixels; a 600-wide design at scale 1.5 asks for a 900 px
    /// client.
    /// </summary>
    private static void Size(Window w)
    {
        double k = Windowing.Scale(w);
        var target = new Windows.Graphics.SizeInt32((int)Math.Round(OnboardingView.Width0 * k), (int)Math.Round(OnboardingView.Height0 * k));
        w.AppWindow.ResizeClient(target);
        // The outer size must account for whatever non-client extents the
        // shell actually adds; correct once from the realised difference.
        var clientAfter = w.AppWindow.ClientSize;
        if (clientAfter.Width != target.Width || clientAfter.Height != target.Height)
            w.AppWindow.ResizeClient(new(target.Width + (target.Width - clientAfter.Width), target.Height + (target.Height - clientAfter.Height)));
        var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(w.AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
        var size = w.AppWindow.Size;
        // Centres in the work area: a 932 px window in a work area at X 0 and width 1920 lands at
        // X 494.
        w.AppWindow.Move(new(area.WorkArea.X + (area.WorkArea.Width - size.Width) / 2,
                             area.WorkArea.Y + (area.WorkArea.Height - size.Height) / 2));
    }

    // The ident fades out rather than cutting, so the handoff never reads
    // as a jump.
    private static void EndIdent(Grid root)
    {
        AlletraIdent.MarkPlayed("launch");
        // MarkPlayed runs first so the ident is not replayed; clearing ident makes any later call
        // stop here.
        if (ident is not { } intro) return;
        ident = null;
        Theme.Motion.Fade(intro, 0, 0.30);
        // 330 ms outlasts the 0.30 s fade, so the element is removed only after it is invisible,
        // then focus returns to the view.
        Kit.After(root.DispatcherQueue, 330, () =>
        {
            root.Children.Remove(intro);
            view?.Focus(FocusState.Programmatic);
        });
    }

    public static void Bring()
    {
        // Does nothing when no window is open.
        if (window is not null && !closed)
        {
            window.AppWindow.Show();
            window.Activate();
            Native.SetForegroundWindow(Windowing.Handle(window));
        }
    }

    public static void Close()
    {
        if (window is not null && !closed)
        {
            // Marking closed first makes IsOpen, View and Handle report no window at once.
            closed = true;
            try { window.Close(); } catch (Exception) { }
        }
        window = null;
        view = null;
    }

    /// The success beat: when recording is chosen, this window folds toward
    /// the bottom of the work area while it fades; otherwise it only fades.
    /// Then the flow proceeds.
    static void Reveal(MakeIntent chosen)
    {
        // With no live window or view, the choice goes straight to Chose with no animation.
        if (window is not { } w || view is not { } v) { Chose(chosen); return; }
        v.FadeOut();
        IntPtr hwnd = Windowing.Handle(w);
        bool reduce = Kit.ReduceMotion;
        var queue = w.DispatcherQueue;
        var from = new Windows.Graphics.RectInt32(w.AppWindow.Position.X, w.AppWindow.Position.Y,
                                                  w.AppWindow.Size.Width, w.AppWindow.Size.Height);
        var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(w.AppWindow.Id,
            Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
        double k = Windowing.Scale(w);
        // A 420×56 strip centred horizontally, its top 96 units above the work area bottom; at
        // scale 1.5 that is 630×84 px, its top 144 px up.
        var target = new Windows.Graphics.RectInt32(area.X + area.Width / 2 - (int)(210 * k),
                                                    area.Y + area.Height - (int)(96 * k),
                                                    (int)(420 * k), (int)(56 * k));
        bool folds = chosen == MakeIntent.Record && !reduce;
        // Recording with motion waits 160 ms, then runs 500 ms; reduced motion only fades over 200
        // ms; other choices fade over 350 ms.
        int start = folds ? 160 : 0, duration = folds ? 500 : reduce ? 200 : 350;
        Kit.After(queue, start + 1, () =>
        {
            var began = DateTime.UtcNow;
            Kit.Every(queue, 16, () =>
            {
                // Stops ticking once this window is no longer the current one.
                if (!ReferenceEquals(window, w)) return false;
                // Clamping t to 1 makes the last frame reach the end of the curve, where alpha
                // rounds to 0.
                double t = Math.Min(1, (DateTime.UtcNow - began).TotalMilliseconds / duration);
                double e = Bezier(t);
                try
                {
                    if (folds) w.AppWindow.MoveAndResize(new(Lerp(from.X, target.X, e), Lerp(from.Y, target.Y, e),
                                                             Lerp(from.Width, target.Width, e), Lerp(from.Height, target.Height, e)));
                    Native.SetWindowAlpha(hwnd, (byte)Math.Round(255 * (1 - e)));
                }
                catch (Exception) { }
                // The callback reports true until t reaches 1, then hands off to Chose exactly
                // once.
                if (t < 1) return true;
                Chose(chosen);
                return false;
            });
        });
    }

    /// <summary>
    /// From 100 to 300 at t 0.25 gives 150.
    /// </summary>
    static int Lerp(int a, int b, double t) => (int)Math.Round(a + (b - a) * t);

    /// The fold curve: a cubic Bézier whose x control points are 0.55 and
    /// 0.2 and whose y control points are 0 and 1; x is inverted by bisection.
    static double Bezier(double x)
    {
        static double Sample(double p1, double p2, double t)
            => 3 * p1 * (1 - t) * (1 - t) * t + 3 * p2 * (1 - t) * t * t + t * t * t;
        double lo = 0, hi = 1, t = x;
        // Each of the 24 halvings keeps the bracket around the parameter whose x sample equals x;
        // since both x control points lie in 0 to 1, x rises with t and the search settles within
        // 2^-24.
        for (int i = 0; i < 24; i++) { t = (lo + hi) / 2; if (Sample(0.55, 0.2, t) < x) lo = t; else hi = t; }
        // The eased value is the y coordinate at that parameter.
        return Sample(0, 1, t);
    }

    private static void Chose(MakeIntent chosen)
    {
        // Done and LastChoice are written before anything else, so a test run also counts as
        // finished.
        OnboardingState.Done = true;
        LastChoice = chosen;
        if (UiTest.Active)
        {
            // Test runs park a small window off-screen without activating it, and close onboarding
            // instead of starting the recorder or library.
            keepAlive ??= new() { Title = "Alletra test" };
            keepAlive.AppWindow.MoveAndResize(new(-4000, 40, 200, 200));
            keepAlive.AppWindow.Show(activateWindow: false);
            Close();
            return;
        }
        switch (chosen)
        {
            case MakeIntent.Record:
                // The recorder starts here, so the Library steps aside.
                Shell.LibrarySteppedAside = true;
                Shell.StartRecorder();
                break;
            case MakeIntent.Launch:
                LibraryWindow.NoteLaunchFilm();
                break;
            // Any intent other than Record or Launch opens editing.
            default:
                LibraryWindow.BeginEdit();
                break;
        }
        Close();
    }

    // Test harness only.
    public static IntPtr TestHandle => Handle;

    /// Window geometry for test runs: the window, client, scale, root and
    /// view sizes.
    public static string Geometry
    {
        get
        {
            var w = window;
            // With a null view, the view sizes come out blank.
            if (w is null || closed) return "no window";
            return $"window {w.AppWindow.Size.Width}x{w.AppWindow.Size.Height}px client " +
                   $"{w.AppWindow.ClientSize.Width}x{w.AppWindow.ClientSize.Height}px scale " +
                   $"{Windowing.Scale(w):0.00} root {((FrameworkElement)w.Content).ActualWidth:0.#}x" +
                   $"{((FrameworkElement)w.Content).ActualHeight:0.#}dip view {view?.ActualWidth:0.#}x{view?.ActualHeight:0.#}dip";
        }
    }

    /// Where the last ceremony ended, so the test can replay exactly that
    /// destination without repeating the choice.
    public static MakeIntent? LastChoice { get; private set; }
}
