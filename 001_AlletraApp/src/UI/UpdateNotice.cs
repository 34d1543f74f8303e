/*
 * Shows a small window announcing an update and closes it after a timeout or on user action, then
 * calls done. Show closes any earlier panel, picks a compact header-only layout or a taller one
 * with notes, builds the window's content, starts an auto-dismiss timer and places the window at
 * the bottom-right of a work rectangle. The local Dismiss fades the window out, closes it and runs
 * done. The static panel and closing fields are shared with TestHandle.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Interop;
using Alletra.App.Theme;
using Alletra.App.UI.Recorder;
using Alletra.Core;
using System;
using System.Linq;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// Post-update notice: a small glass panel in the bottom-right corner that
/// summarises the release and dismisses itself after a few seconds.
/// </summary>
internal static class UpdateNotice
{
    /// <summary>
    /// The window from the most recent Show; each new Show replaces it.
    /// </summary>
    private static Window? panel;
    /// <summary>
    /// Set once a dismissal starts and reset by the next Show, so TestHandle stops reporting a
    /// window that is fading out.
    /// </summary>
    private static bool closing;

    /// <summary>
    /// Returns the native handle only while a panel exists and is not closing; otherwise zero.
    /// </summary>
    public static IntPtr TestHandle => panel is { } p && !closing ? Theme.Windowing.Handle(p) : IntPtr.Zero;

    public static void Show(WhatsNewContent content, Action done)
    {
        if (panel is not null) { try { panel.Close(); } catch { } }
        // A fresh panel is about to open, so it is not closing.
        closing = false;
        // True when there are no Fixed, Security or Added notes. For example, 0 fixed, 0 security,
        // 0 added and 2 improved gives pure, so the title reads "Updated to Alletra X · 2 fixes"
        // and the height is 56.
        var pure = content.Count(ReleaseNoteKind.Fixed) + content.Count(ReleaseNoteKind.Security) + content.Count(ReleaseNoteKind.Added) == 0;

        // The height is bounded: header plus at most three notes; the full trail
        // stays behind "Details". Scale factor feeds the single screen placement below.
        double w = 340,
            hPt = pure ? 56 : 172;
        // Kept locally so Dismiss closes this window even if a later Show has already replaced
        // panel.
        var window = panel = Theme.Windowing.Hud(w, hPt, true, false);
        panel.Title = "Alletra update";
        // Per-call guard: Details, the close box and the timer can each call Dismiss, but only the
        // first call starts the fade.
        var dismissed = false;

        // Number of Improved notes, used only in the compact title; a count of 1 gives the
        // singular "fix".
        var secondary = content.Count(ReleaseNoteKind.Improved);
        // One line, trimmed with an ellipsis.
        var title = UI.Text(pure
            ? $"Updated to Alletra {content.Latest} · {secondary} fix{(secondary == 1 ? "" : "es")}"
            : $"Alletra {content.Latest} · Improved",
            12.5, UI.Semibold, Tokens.White);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var glyph = UI.Icon(pure ? "checkmark.seal.fill" : "sparkles", 14, Tokens.AccentBrush);
        var action = new HyperlinkButton { Content = "Details" };
        action.FontSize = 11.5; action.Padding = new Thickness(4, 0, 4, 0);
        action.Click += (_, _) => { Updates.Shared.ShowReleaseNotes(content.Latest); Dismiss(); };
        var close = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 20, Height = 20, Background = Tokens.Clear,
            Child = UI.Icon("xmark", 10, Tokens.WhiteAt(0.6)),
        };
        ToolTipService.SetToolTip(close, "Close");
        close.Tapped += (_, _) => Dismiss();

        // Columns hold glyph, title, Details and close; the title's star column takes the leftover
        // width, which is where the ellipsis trimming applies.
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        glyph.VerticalAlignment = VerticalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(glyph);
        Grid.SetColumn(title, 1); header.Children.Add(title);
        Grid.SetColumn(action, 2); header.Children.Add(action);
        Grid.SetColumn(close, 3); header.Children.Add(close);

        var body = UI.VStack(10, header);
        if (!pure)
        {
            // At most three notes, improvements left out.
            var list = UI.VStack(6);
            // Filtering happens before Take, so the three notes are the first non-improved ones in
            // note order.
            foreach (var n in content.Notes.Where(n => n.Kind != ReleaseNoteKind.Improved).Take(3))
            {
                // MaxLines 2 keeps each note short enough for the fixed 172 height.
                var tb = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 2, FontFamily = Tokens.Font, Foreground = Tokens.WhiteAt(0.62) };
                if (n.Label is not null)
                    tb.Inlines.Add(new Run { Text = n.Label + ". ", FontWeight = UI.Semibold, Foreground = Tokens.White });
                tb.Inlines.Add(new Run { Text = n.Text });
                // The 4x4 dot has a top margin of 7 to line up with the first text line.
                list.Children.Add(UI.HStack(7,
                    new Microsoft.UI.Xaml.Controls.Border { Width = 4, Height = 4, CornerRadius = new CornerRadius(2), Background = Tokens.WhiteAt(0.35), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 7, 0, 0) },
                    tb));
            }
            body.Children.Add(list);
        }

        var p = new Microsoft.UI.Xaml.Controls.Border
        {
            // No vertical inset when there are no notes; the header is centred instead.
            Padding = new Thickness(14, pure ? 0 : 14, 14, pure ? 0 : 14),
            Child = body,
            VerticalAlignment = pure ? VerticalAlignment.Center : VerticalAlignment.Top,
        };
        var root = new Grid { RequestedTheme = ElementTheme.Dark, Background = Tokens.Clear, Children = { p } };
        panel.Content = HudChrome.Glass(root);

        // 5 s (9 s with notes). Hover pauses: pointer-entered stops the timer and
        // pointer-exited restarts it.
        var timer = UiTimers.CreateWeakTimer(panel.DispatcherQueue);
        timer.Interval = TimeSpan.FromSeconds(pure ? 5 : 9); timer.IsRepeating = false;
        timer.Tick += (_, _) => Dismiss();
        root.PointerEntered += (_, _) => timer.Stop();
        root.PointerExited += (_, _) => timer.Start();

        void Dismiss()
        {
            if (dismissed) return;
            dismissed = true;
            closing = true;
            // After the 0.25 fade the window closes. panel is cleared only if it still points at
            // this window, so a newer notice is not lost. Then done runs.
            HudChrome.FadeOut(window, 0.25, () => { try { window.Close(); } catch { } if (ReferenceEquals(UpdateNotice.panel, window)) UpdateNotice.panel = null; done(); });
        }
        timer.Start();
        // Converts the logical sizes w and hPt into physical pixels for MoveAndResize.
        var scale = Theme.Windowing.Scale(panel);
        // UITEST: an off-screen origin, so tests can click the notice without it
        // being displayed.
        var work = UiTest.Active
            ? new Windows.Graphics.RectInt32(-4000, 40, 1000, 700)
            // The foreground window when it is wide enough, otherwise the primary work area.
            : HudChrome.GetForegroundWindow() is var fg && fg != IntPtr.Zero
              && Native.GetWindowRect(fg, out var rc) && rc.Right - rc.Left > 400
                ? new Windows.Graphics.RectInt32(rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top)
                : Microsoft.UI.Windowing.DisplayArea.Primary.WorkArea;
        // Leaves a 20-unit margin at the right and bottom. At scale 1.5 with w=340 and hPt=56, the
        // window is 510x84, placed 540 px left of the right edge and 114 px above the bottom edge.
        panel.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            work.X + work.Width - (int)((w + 20) * scale),
            work.Y + work.Height - (int)((hPt + 20) * scale),
            (int)(w * scale), (int)(hPt * scale)));
        HudChrome.Show(panel, false, null, 0.3);
    }

}
