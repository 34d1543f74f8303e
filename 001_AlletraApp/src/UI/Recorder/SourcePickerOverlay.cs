using Alletra.App.Interop;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using static Alletra.App.Interop.Native;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>Choosing what to record: a veil over every display outlines what a click takes, or a drag draws an area.</summary>
internal sealed class SourcePickerOverlay
{
    /// <summary>The picker open now or last, for the smoke test.</summary>
    public static SourcePickerOverlay? Last { get; private set; }

    public SourceKind Mode { get; }

    readonly Action<CaptureTarget> picked;
    readonly Action cancelled;
    readonly List<Window> veils = [];
    readonly List<Display> displays;
    List<WindowInfo> windows = [];
    Window? slab;
    TextBlock? slabTitle, slabDetail;
    AreaHighlight? outline;
    CaptureTarget? candidate;
    RECT? outlined;
    POINT? dragFrom;
    bool ended;

    public SourcePickerOverlay(SourceKind kind, Action<CaptureTarget> picked, Action cancelled)
    {
        Mode = kind;
        this.picked = picked;
        this.cancelled = cancelled;
        displays = Sources.Displays();
        Last = this;
    }

    /// <summary>Puts the veils up and starts following the pointer.</summary>
    public void Begin()
    {
        if (Mode == SourceKind.Window) windows = Sources.Windows();
        foreach (var display in displays)
        {
            var veil = Windowing.Hud(100, 100, glass: false, toolWindow: true);
            veil.Title = "Alletra picker";
            var root = new Grid { Background = Tokens.BlackAt(1) };
            root.PointerMoved += (_, _) => Track();
            root.PointerPressed += (_, e) => { Press(); e.Handled = true; };
            root.PointerReleased += (_, e) => { Release(); e.Handled = true; };
            Keys(root);
            veil.Content = root;
            HudChrome.Place(veil, display.Bounds.Left, display.Bounds.Top, display.Bounds.Width, display.Bounds.Height);
            // Nearly clear: it dims the screen a little and still takes every click.
            SetWindowAlpha(Windowing.Handle(veil), 56);
            HudChrome.Show(veil, veils.Count == 0);
            veils.Add(veil);
        }
        Track();
    }

    /// <summary>Takes everything down without picking; the controller's own phase stays its business.</summary>
    public void End()
    {
        if (ended) return;
        ended = true;
        outline?.Dispose();
        outline = null;
        foreach (var veil in veils) veil.Close();
        veils.Clear();
        slab?.Close();
        slab = null;
    }

    /// <summary>The slab as it reads for an area (<paramref name="area"/>) or a window
    /// (<paramref name="window"/>: app and title), for the smoke test's shots.</summary>
    public UIElement? TestRoot(RECT? area, (string App, string Title)? window)
    {
        var display = displays[0];
        if (area is { } a)
        {
            var target = new CaptureTarget(SourceKind.Area, display, null, a);
            Offer(target, target.ScreenRect);
        }
        else if (window is { } w) Offer(new CaptureTarget(SourceKind.Window, display,
            new WindowInfo(0, w.Title, w.App, display.Bounds)), display.Bounds);
        else Offer(new CaptureTarget(SourceKind.Display, display), display.Bounds);
        return slab?.Content;
    }

    /// <summary>Follows the pointer: outlines the display or window under it, or the area being drawn.</summary>
    void Track()
    {
        if (ended || !GetCursorPos(out var p)) return;
        var display = displays.FirstOrDefault(d => Contains(d.Bounds, p)) ?? displays[0];
        switch (Mode)
        {
            case SourceKind.Display:
                Offer(new CaptureTarget(SourceKind.Display, display), display.Bounds);
                break;
            case SourceKind.Window:
                // Top-down z-order, so the first window holding the point is the one seen there.
                if (windows.FirstOrDefault(w => Contains(w.Bounds, p)) is { } window)
                    Offer(new CaptureTarget(SourceKind.Window, Sources.DisplayOf(window.Handle), window), window.Bounds);
                break;
            case SourceKind.Area when dragFrom is { } from:
                var screen = Normalized(from, p);
                var on = displays.FirstOrDefault(d => Contains(d.Bounds, from)) ?? displays[0];
                screen = Clip(screen, on.Bounds);
                Offer(new CaptureTarget(SourceKind.Area, on, null, Relative(screen, on)), screen, slabToo: false);
                break;
        }
    }

    void Press()
    {
        if (Mode != SourceKind.Area)
        {
            Pick();
            return;
        }
        // A new drag replaces the area drawn before.
        if (GetCursorPos(out var p)) dragFrom = p;
        candidate = null;
    }

    void Release()
    {
        if (Mode != SourceKind.Area || dragFrom is null) return;
        Track();
        dragFrom = null;
        // Too small to be meant: a click, not a drag.
        if (candidate?.Area is { Width: >= 16, Height: >= 16 } && outlined is { } r) Offer(candidate, r);
        else candidate = null;
    }

    /// <summary>Esc cancels and Enter records the choice, wherever the focus is in the window.</summary>
    void Keys(UIElement root)
    {
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; if (ended) return; End(); cancelled(); };
        var enter = new KeyboardAccelerator { Key = VirtualKey.Enter };
        enter.Invoked += (_, e) => { e.Handled = true; Pick(); };
        root.KeyboardAccelerators.Add(escape);
        root.KeyboardAccelerators.Add(enter);
    }

    void Pick()
    {
        if (ended || candidate is not { } chosen) return;
        End();
        picked(chosen);
    }

    /// <summary>Makes <paramref name="target"/> the choice: outlines <paramref name="screen"/>
    /// and moves the slab to it.</summary>
    void Offer(CaptureTarget target, RECT screen, bool slabToo = true)
    {
        candidate = target;
        if (!outlined.Equals(screen))
        {
            outlined = screen;
            outline?.Dispose();
            outline = new AreaHighlight(screen);
        }
        if (!slabToo) return;
        var (title, detail) = target.Kind switch
        {
            SourceKind.Window => (target.Window!.App, target.Window.Title),
            SourceKind.Area => ("Area", $"{screen.Width} × {screen.Height}"),
            _ => (target.Display.Name, $"{target.Display.Bounds.Width} × {target.Display.Bounds.Height}"),
        };
        ShowSlab(title, detail, screen, target.Display);
    }

    void ShowSlab(string title, string detail, RECT near, Display display)
    {
        const double Width = 340, Height = 64;
        if (slab is null)
        {
            slabTitle = HudChrome.Text("", 13, UI.Semibold);
            slabDetail = HudChrome.Text("", 11.5, null, 0.6);
            var words = UI.VStack(2, slabTitle, slabDetail);
            words.VerticalAlignment = VerticalAlignment.Center;
            var record = UI.AccentButton("Record", Pick, 32, "record.circle");
            record.VerticalAlignment = VerticalAlignment.Center;
            var row = new Grid { Margin = new Thickness(16, 0, 12, 0), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(words);
            Grid.SetColumn(record, 1);
            row.Children.Add(record);
            var root = new Grid { Background = Tokens.Clear, Children = { row } };
            Keys(root);
            slab = Windowing.Hud(Width, Height, toolWindow: true);
            slab.Title = "Alletra picker";
            slab.Content = HudChrome.Glass(root);
            HudChrome.Show(slab, false);
        }
        slabTitle!.Text = title;
        slabDetail!.Text = detail;
        // Centred on the choice, kept inside its display.
        var w = (int)Math.Ceiling(Width * display.Scale);
        var h = (int)Math.Ceiling(Height * display.Scale);
        var x = Math.Clamp(near.Left + (near.Width - w) / 2, display.Bounds.Left, Math.Max(display.Bounds.Left, display.Bounds.Right - w));
        var y = Math.Clamp(near.Top + (near.Height - h) / 2, display.Bounds.Top, Math.Max(display.Bounds.Top, display.Bounds.Bottom - h));
        HudChrome.Place(slab, x, y, w, h);
        HudChrome.Raise(slab);
    }

    static bool Contains(RECT r, POINT p) => p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom;

    static RECT Normalized(POINT a, POINT b) => new()
    {
        Left = Math.Min(a.X, b.X), Top = Math.Min(a.Y, b.Y), Right = Math.Max(a.X, b.X), Bottom = Math.Max(a.Y, b.Y),
    };

    static RECT Clip(RECT r, RECT to) => new()
    {
        Left = Math.Max(r.Left, to.Left), Top = Math.Max(r.Top, to.Top),
        Right = Math.Min(r.Right, to.Right), Bottom = Math.Min(r.Bottom, to.Bottom),
    };

    /// <summary>An area is kept relative to its display (see <see cref="CaptureTarget.ScreenRect"/>).</summary>
    static RECT Relative(RECT r, Display d) => new()
    {
        Left = r.Left - d.Bounds.Left, Top = r.Top - d.Bounds.Top, Right = r.Right - d.Bounds.Left, Bottom = r.Bottom - d.Bounds.Top,
    };
}
