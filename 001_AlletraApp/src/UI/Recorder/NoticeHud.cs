using Alletra.App.Interop;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>A short message near the bottom of a display; it goes after <c>seconds</c> or when tapped.</summary>
internal sealed class NoticeHud
{
    const double Width = 420;
    readonly Window window;
    bool closed;

    /// <summary>The HUD's content, for the smoke test's shots.</summary>
    public UIElement TestContent => window.Content;

    /// <param name="margin">Distance from the bottom of the work area, in view units.</param>
    public NoticeHud(string text, Display display, double seconds = 8, double margin = 120, Action? tapped = null)
    {
        var message = HudChrome.Text(text, 13, UI.Medium, 0.92);
        message.TextWrapping = TextWrapping.WrapWholeWords;
        message.MaxWidth = Width - 64;
        var row = UI.HStack(10, HudChrome.Icon("exclamationmark.circle", 16, 0.92), message);
        row.Margin = new Thickness(16, 12, 16, 12);
        row.VerticalAlignment = VerticalAlignment.Center;
        var root = new Grid { Background = Tokens.Clear, Children = { row } };
        root.Tapped += (_, _) => { tapped?.Invoke(); Close(); };

        // The height follows the text, which is measured before the window is sized.
        row.Measure(new Windows.Foundation.Size(Width, double.PositiveInfinity));
        var height = Math.Max(48, row.DesiredSize.Height + 24);
        window = Windowing.Hud(Width, height, toolWindow: true);
        window.Title = "Alletra notice";
        window.Content = HudChrome.Glass(root);
        var w = (int)Math.Ceiling(Width * display.Scale);
        var h = (int)Math.Ceiling(height * display.Scale);
        var work = display.WorkArea;
        HudChrome.Place(window, work.Left + (work.Width - w) / 2, work.Bottom - h - (int)(margin * display.Scale), w, h);
        Native.ExcludeFromCapture(Windowing.Handle(window));
        HudChrome.Show(window, false, null, 0.15);
        Onboarding.Kit.After(window.DispatcherQueue, 1000 * seconds, Close);
    }

    public void Close()
    {
        if (closed) return;
        closed = true;
        HudChrome.FadeOut(window, 0.2, window.Close);
    }
}
