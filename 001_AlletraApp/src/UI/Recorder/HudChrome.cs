using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Alletra.App.Theme;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using static Alletra.App.Interop.Native;
using Windows.UI.Text;

namespace Alletra.App.UI.Recorder;

static class HudChrome
{
    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    /// <summary>True on Windows 11, which rounds every window.</summary>
    public static readonly bool IsWindows11 = Environment.OSVersion.Version.Build >= 22000;

    /// <summary>The corner radius of a HUD window. Zero on Windows 10, whose
    /// windows have square corners.</summary>
    public static double WindowRadius => IsWindows11 ? 8 : 0;

    public static Brush White(double a) => Tokens.WhiteAt(a);

    /// <summary>The glass plate behind a HUD's content.</summary>
    public static Border Glass(UIElement content)
    {
        var radius = WindowRadius;
        var border = new Border
        {
            CornerRadius = new CornerRadius(Math.Max(0, radius - 0.5)),
            Background = Legacy ? Vertical(Tokens.WithAlpha(Colors.White, .07), Tokens.WithAlpha(Colors.Black, .22))
            : Vertical(Tokens.WithAlpha(Colors.White, .06), Tokens.WithAlpha(Colors.White, 0)),
            BorderBrush = Legacy ? Vertical(Tokens.WithAlpha(Colors.White, .32), Tokens.WithAlpha(Colors.White, .08))
                : Vertical(Tokens.WithAlpha(Colors.White, .22), Tokens.WithAlpha(Colors.White, .07)),
            BorderThickness = new Thickness(1),
            Child = content
        };
        if (Legacy)
        {
            // The drawn plate is the whole material: match its corners to the window's.
            border.CornerRadius = new CornerRadius(radius);
            // Dark theme keeps child controls' own brushes legible on the dark glass whatever the
            // app theme.
            border.RequestedTheme = ElementTheme.Dark;
            return border;
        }

        // A translucent dark plate, never a solid opaque block, around the glass plate.
        return new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(214, 18, 19, 23)),
            BorderBrush = new SolidColorBrush(Tokens.WithAlpha(Colors.Black, .28)),
            BorderThickness = new Thickness(0.5),
            RequestedTheme = ElementTheme.Dark,
            Child = border
        };
    }

    public static bool Legacy { get; set; }

    public static LinearGradientBrush Vertical(Color top, Color bottom) => new()
    {
        StartPoint = new Point(.5, 0),
        EndPoint = new Point(.5, 1),
        GradientStops = { new GradientStop { Color = top, Offset = 0 }, new GradientStop { Color = bottom, Offset = 1 } }
    };

    /// <summary>A HUD button: the content sits on a translucent white fill that brightens on hover,
    /// on press and while selected, and the button shrinks slightly while pressed.</summary>
    public static Border Button(UIElement content, Action onTap, double width = double.NaN,
        double height = double.NaN, string? tooltip = null, Func<bool>? selected = null, double rest = 0,
        double radius = 9)
    {
        bool pressed = false, hover = false;
        var fill = new SolidColorBrush(Tokens.WithAlpha(Colors.White, rest));
        var b = new Border { Width = width, Height = height, CornerRadius = new CornerRadius(radius), Child = content, Background = fill };
        void Paint(bool animate)
        {
            // Selected or pressed always shows the strongest fill (.16); hover lifts the rest fill
            // by .05 but never below .08, so a rest of 0 hovers at .08 and a rest of .1 hovers at
            // .15.
            var alpha = (selected?.Invoke() ?? false) || pressed ? .16 : hover ? Math.Max(.08, rest + .05) : rest;
            var color = Tokens.WithAlpha(Colors.White, alpha);
            if (animate) Motion.Tint(fill, color); else fill.Color = color;
        }
        if (tooltip != null) { ToolTipService.SetToolTip(b, tooltip); AutomationProperties.SetName(b, tooltip); }
        b.PointerEntered += (_, _) => { hover = true; Paint(true); };
        // Leaving while pressed cancels the press: the button springs back to full size and the
        // tap never lands on it.
        b.PointerExited += (_, _) => { hover = false; if (pressed) Motion.Scale(b, 1, .3, .7); pressed = false; Paint(true); };
        // Press and release repaint at once rather than tinting, so the feedback tracks the finger
        // without lag; handling the event keeps a drag handle underneath from starting a move.
        b.PointerPressed += (_, e) => { pressed = true; Paint(false); Motion.Scale(b, .96, .15, .9); e.Handled = true; };
        b.PointerReleased += (_, e) => { pressed = false; Paint(false); Motion.Scale(b, 1, .3, .62); e.Handled = true; };
        b.PointerCaptureLost += (_, _) => Motion.Scale(b, 1, .3, .7);
        // Tapped is the click; the accessibility invoke covers screen readers.
        b.Tapped += (_, e) => { e.Handled = true; if (b.IsHitTestVisible) onTap(); };
        Theme.UI.Accessible(b, tooltip, () => { if (b.IsHitTestVisible) onTap(); });
        // The repaint closure rides on Tag so Repaint can refresh the fill after the selected
        // predicate's answer changes; anything else stored in Tag stops Repaint from working.
        b.Tag = new Action(() => Paint(false));
        Paint(false);
        return b;
    }

    /// <summary>Recolour a HUD button to its current resting, pressed or selected fill.</summary>
    public static void Repaint(Border hudButton)
    {
        if (hudButton.Tag is Action repaint) repaint();
    }

    /// <summary>Enable or disable a HUD element, dimming it while disabled.</summary>
    public static void SetEnabled(UIElement e, bool enabled)
    {
        e.IsHitTestVisible = enabled;
        e.Opacity = enabled ? 1 : .35;
    }

    /// <summary>1px vertical rule between toolbar zones.</summary>
    public static Border Separator(double height = 40) => new()
    {
        Width = 1,
        Height = height,
        Background = White(.1),
        Margin = new Thickness(10, 0, 10, 0),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>A HUD label in the theme's typography on a soft-white tint.</summary>
    public static TextBlock Text(string s, double size, FontWeight? weight = null, double alpha = 1)
        => Theme.UI.Text(s, size, weight, White(alpha));

    /// <summary>A theme glyph on the chrome's standard soft-white tint.</summary>
    public static VectorIcon Icon(string sf, double size, double alpha = .92)
        => Theme.UI.Icon(sf, size, White(alpha));

    /// <summary>A vector glyph on the chrome's standard soft-white tint, returned as the live
    /// <see cref="VectorIcon"/> so it can be recoloured later.</summary>
    public static VectorIcon Vector(string sf, double size, double alpha = .92)
        => new(sf, size, White(alpha));

    /// <summary>Move a window by dragging a handle element, in raw screen pixels.</summary>
    public static void DragMoves(Window window, UIElement handle, Action? moved = null)
    {
        POINT start = default;
        PointInt32 origin = default;
        bool pressed = false, dragging = false;
        // Registered with handledEventsToo, so a drag still starts on a handle whose children mark
        // pointer events handled.
        handle.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
        {
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            // Cursor and window positions are both read in raw screen pixels, so the drag stays
            // exact across monitors with different scales.
            GetCursorPos(out start);
            origin = window.AppWindow.Position; pressed = true; dragging = false;
        }), true);
        handle.AddHandler(UIElement.PointerMovedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
        {
            if (!pressed) return;
            // The button may have been released outside the window, where no release event
            // arrives; drop the drag state instead of moving on.
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) { pressed = dragging = false; return; }
            GetCursorPos(out var now);
            var dx = now.X - start.X; var dy = now.Y - start.Y;
            if (!dragging)
            {
                // Movement under 4 pixels on both axes is still a click, so a slightly shaky tap
                // on a button inside the handle never nudges the window.
                if (Math.Abs(dx) < 4 && Math.Abs(dy) < 4) return;
                // Capture is taken only once dragging starts, so plain clicks keep reaching the
                // handle's children.
                dragging = true; handle.CapturePointer(e.Pointer);
            }
            // Each move is measured from where the press began rather than added step by step, so
            // no rounding error builds up over a long drag.
            window.AppWindow.Move(new PointInt32(origin.X + dx, origin.Y + dy));
            moved?.Invoke();
            e.Handled = true;
        }), true);
        handle.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
        {
            if (dragging) { handle.ReleasePointerCapture(e.Pointer); e.Handled = true; }
            pressed = dragging = false;
        }), true);
        handle.AddHandler(UIElement.PointerCaptureLostEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => pressed = dragging = false), true);
    }

    /// <summary>True for a tool window (extended style WS_EX_TOOLWINDOW).</summary>
    public static bool IsHud(IntPtr hwnd) => (GetWindowLongPtr(hwnd, -20) & 0x80) != 0;

    /// <summary>Put the window above every non-topmost window and show it without activating it.</summary>
    public static void Raise(Window w) => SetWindowPos(
        Windowing.Handle(w), HWND_TOPMOST, 0, 0, 0, 0,
        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);

    /// <summary>Position the window at raw-pixel coordinates.</summary>
    public static void Place(Window w, int x, int y, int width, int height)
        => w.AppWindow.MoveAndResize(new RectInt32(x, y, width, height));

    public static void PlaceBottomCenter(Window w, RECT work, double margin)
    {
        var s = Windowing.Scale(w);
        var size = w.AppWindow.Size;
        // The work area is already in raw pixels, but the margin is in view units and is scaled
        // here; at 150% scale a margin of 16 leaves 24 pixels above the taskbar.
        w.AppWindow.Move(new PointInt32(work.Left + (work.Width - size.Width) / 2,
            work.Bottom - size.Height - (int)(margin * s)));
    }

    /// <summary>Show a window cloaked, then reveal it once it composes, so it never flashes
    /// a white first frame.</summary>
    public static void Show(Window w, bool activate, Action? entrance = null, double fade = 0)
    {
        // Cloaking before showing hides the window from the compositor until Reveal uncloaks it,
        // so the first uncomposed white frame is never seen.
        Cloak(Windowing.Handle(w), true);
        // Under UI tests the window is moved off screen and never activated, so test runs do not
        // take focus.
        if (UiTest.Active) w.AppWindow.Move(new PointInt32(UiTest.Offscreen.X, UiTest.Offscreen.Y));
        if (activate && !UiTest.Active) w.Activate(); else w.AppWindow.Show(false);
        Reveal(w, entrance, fade);
    }

    /// <summary>Cloak a window and keep it shown, so it can later be revealed instead of being
    /// created anew.</summary>
    public static void Park(Window w)
    {
        Cloak(Windowing.Handle(w), true);
        if (!w.AppWindow.IsVisible) w.AppWindow.Show(false);
    }

    /// <summary>Fade a window out over <paramref name="seconds"/>, then run <paramref name="done"/>.</summary>
    public static void FadeOut(Window w, double seconds, Action done)
    {
        var hwnd = Windowing.Handle(w);
        var clock = Stopwatch.StartNew();
        var timer = UiTimers.CreateWeakTimer(w.DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(8);
        timer.Tick += (t, _) =>
        {
            // A zero duration makes the ratio infinite, which Math.Min caps at 1, so the fade ends
            // on its first tick.
            var p = Math.Min(1, clock.Elapsed.TotalSeconds / seconds);
            // Opacity falls as 1 - p², slowly at first and quickly at the end; halfway through it
            // is still 255 * 0.75, rounded to 191.
            SetWindowAlpha(hwnd, (byte)Math.Round(255 * (1 - p * p)));
            if (p >= 1) { t.Stop(); done(); }
        };
        timer.Start();
    }

    static void FadeIn(Window w, IntPtr hwnd, double seconds)
    {
        var clock = Stopwatch.StartNew();
        var timer = UiTimers.CreateWeakTimer(w.DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(8);
        timer.Tick += (t, _) =>
        {
            var p = Math.Min(1, clock.Elapsed.TotalSeconds / seconds);
            // A cubic ease-out: halfway through, the alpha is already 255 * 0.875, rounded to 223.
            var eased = 1 - Math.Pow(1 - p, 3);
            SetWindowAlpha(hwnd, (byte)Math.Round(255 * eased));
            // Once fully opaque the layered alpha is cleared so the window draws normally again.
            if (p >= 1) { t.Stop(); ClearWindowAlpha(hwnd); }
        };
        timer.Start();
    }

    /// <summary>Uncloak a window on the first frame it composes after its content has loaded,
    /// and in any case within a second, so it is never stuck invisible. Runs
    /// <paramref name="start"/> as it appears and, when <paramref name="fade"/> is positive,
    /// fades it in over that many seconds.</summary>
    public static void Reveal(Window w, Action? start = null, double fade = 0)
    {
        var hwnd = Windowing.Handle(w);
        var done = false;
        var trace = Environment.GetEnvironmentVariable("ALLETRA_TRACE") == "1";
        var clock = Stopwatch.StartNew();
        void Unveil()
        {
            // Both the frame handler and the one-second timer call this; the flag makes sure the
            // entrance and fade run once.
            if (done) return;
            done = true;
            if (trace) CrashLog.Write("reveal", null, $"{w.Title}: revealed {clock.ElapsedMilliseconds} ms after Show");
            try
            {
                // With a fade, alpha goes to zero before uncloaking so the window cannot flash
                // fully opaque for a frame.
                if (fade > 0) SetWindowAlpha(hwnd, 0);
                // An entrance that throws must never leave the window cloaked.
                try { start?.Invoke(); } catch (Exception ex) { CrashLog.Write("reveal entrance", ex, w.Title); }
                Cloak(hwnd, false);
                if (fade > 0) FadeIn(w, hwnd, fade);
            }
            catch (Exception ex)
            {
                CrashLog.Write("reveal", ex, w.Title);
                // Last resort: a failing reveal still removes the alpha and cloak, so the window
                // never stays invisible.
                try { ClearWindowAlpha(hwnd); Cloak(hwnd, false); } catch { }
            }
        }
        // Reveal after a second regardless, in case no frame is ever composed.
        var dq = w.DispatcherQueue;
        // The timer is weak, created on the window's dispatcher, and does not repeat; if the
        // window goes away it does not keep it alive.
        var giveUp = UiTimers.CreateWeakTimer(dq);
        giveUp.Interval = TimeSpan.FromSeconds(1);
        giveUp.IsRepeating = false;
        giveUp.Tick += (_, _) => Unveil();
        giveUp.Start();
        // Already-loaded content has composed before, so the reveal is only queued behind the
        // current work instead of waiting for a frame.
        if (w.Content is FrameworkElement fe && fe.IsLoaded)
            // Enqueued, never inline.
            dq.TryEnqueue(Unveil);
        else if (w.Content is FrameworkElement root)
        {
            // Wait for the content to load before waiting for a composed frame.
            RoutedEventHandler? h = null;
            h = (_, _) =>
            {
                // Unsubscribing at once keeps a later reload from running Compose again.
                root.Loaded -= h;
                if (trace) CrashLog.Write("reveal", null, $"{w.Title}: loaded at {clock.ElapsedMilliseconds} ms");
                Compose();
            };
            root.Loaded += h;
        }
        else Compose();

        // Reveal on the next composed frame.
        void Compose()
        {
            EventHandler<RenderedEventArgs>? handler = null;
            handler = (_, _) =>
            {
                // Rendered fires every frame; the handler removes itself so only the first frame
                // reveals the window.
                CompositionTarget.Rendered -= handler;
                if (trace) CrashLog.Write("reveal", null, $"{w.Title}: rendered at {clock.ElapsedMilliseconds} ms");
                Unveil();
            };
            CompositionTarget.Rendered += handler;
        }
    }
}

/// A dark desktop acrylic backdrop for HUD windows, always drawn in its active state.
sealed class HudAcrylicBackdrop : SystemBackdrop
{
    DesktopAcrylicController? controller;
    /// <summary>
    /// Input is held active so the acrylic never falls back to its inactive look when the window
    /// loses focus.
    /// </summary>
    readonly SystemBackdropConfiguration configuration = new()
    {
        IsInputActive = true, Theme = SystemBackdropTheme.Dark
    };

    protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop target, XamlRoot root)
    {
        base.OnTargetConnected(target, root);
        // A new controller is made per connection and disposed on disconnect, so each target gets
        // its own.
        controller = new DesktopAcrylicController();
        controller.SetSystemBackdropConfiguration(configuration);
        controller.AddSystemBackdropTarget(target);
    }

    /// <summary>
    /// Left empty on purpose: the fixed dark, active configuration above must not be replaced by
    /// the system default.
    /// </summary>
    protected override void OnDefaultSystemBackdropConfigurationChanged(
        ICompositionSupportsSystemBackdrop target, XamlRoot root) { }

    protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop target)
    {
        base.OnTargetDisconnected(target);
        controller?.RemoveSystemBackdropTarget(target);
        controller?.Dispose();
        controller = null;
    }
}
