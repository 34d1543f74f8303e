/*
 * Opens one window listing the pending crash reports from CrashLog.Store, each as a card with its
 * title, time and place, its selectable text and a Copy button. The static open field stops a
 * second call from opening another window while one is showing, and the Closed handler clears it.
 * On close, every report listed when the window opened is marked reviewed, so the reviewed set is
 * the list captured at opening, not whatever is pending at close.
 */
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

/// <summary>Shows the crash reports not yet looked at; closing the window marks them reviewed.</summary>
internal static class CrashReportWindow
{
    private static Window? open;

    /// <summary>Opens the window when reports are waiting; does nothing otherwise.</summary>
    public static void ShowPending()
    {
        var pending = CrashLog.Store.Pending();
        // Returns early both when nothing is pending and when a window is already up, so reports
        // that arrive while it is open are not added to it and stay pending for a later call.
        if (pending.Count == 0 || open is not null) return;
        var w = open = Windowing.Create("Crash Reports", 560, 520, 480, 400);
        var list = UI.VStack(10);
        foreach (var report in pending)
        {
            // The text is read once and shared by the block and the Copy action, so Copy gives the
            // whole report even when the block shows only its first twelve lines.
            var text = report.Text();
            var body = new TextBlock
            {
                Text = text, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), FontSize = 11,
                IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, MaxLines = 12,
                Foreground = Tokens.SecondaryText,
            };
            list.Children.Add(UI.Card(UI.VStack(8,
                UI.Row(UI.Text(report.Title, 13, UI.Semibold), UI.SecondaryButton("Copy", () => SafeClipboard.SetText(text), "doc.on.doc")),
                UI.Text($"{report.Time:g} · {report.Where}", 11.5, foreground: Tokens.TertiaryText),
                body)));
        }
        var intro = UI.Wrap(UI.Text("Alletra didn't close properly. These reports stay on this computer; copy one to send it to us if you like.",
            12.5, foreground: Tokens.SecondaryText));
        var folder = UI.SecondaryButton("Open Folder", () => SettingsChrome.Open(CrashLog.Folder), "folder");
        // Done only closes the window; marking reviewed happens in the Closed handler, so closing
        // any other way counts the same.
        var done = UI.AccentButton("Done", () => w.Close(), 32);
        var page = UI.VStack(14,
            UI.Text(pending.Count == 1 ? "A crash report" : $"{pending.Count} crash reports", 18, UI.Semibold),
            intro,
            new ScrollViewer { Content = list, MaxHeight = 330 },
            UI.Row(folder, done));
        page.Padding = new Thickness(24, 44, 24, 20);
        var drag = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        // The drag border overlays the top 40 pixels, above the page's 44-pixel top padding, and
        // becomes the title bar below.
        w.Content = new Grid { Background = Tokens.Window, RequestedTheme = Tokens.ElementTheme, Children = { page, drag } };
        w.SetTitleBar(drag);
        // Seen is reviewed: the same reports don't come back on the next start.
        w.Hooks().Closed += (_, _) =>
        {
            open = null;
            foreach (var report in pending) CrashLog.Store.MarkReviewed(report.Id);
        };
        if (UiTest.Active) { w.AppWindow.MoveAndResize(UiTest.Offscreen); w.AppWindow.Show(false); }
        else w.Activate();
    }
}
