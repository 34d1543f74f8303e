using Alletra.App.Interop;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>The big 3, 2, 1 in the middle of the display about to be recorded. Kept out of the
/// capture, and gone before the first frame.</summary>
internal sealed class CountdownHud
{
    const double Side = 150;
    readonly Window window;
    readonly TextBlock number;
    bool shown;

    /// <summary>The HUD's content, for the smoke test's shots.</summary>
    public UIElement TestContent => window.Content;

    public CountdownHud(Display display)
    {
        window = Windowing.Hud(Side, Side, toolWindow: true);
        window.Title = "Alletra countdown";
        number = HudChrome.Text("", 76, UI.Semibold);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        window.Content = HudChrome.Glass(new Grid { Width = Side, Height = Side, Children = { number } });
        // Sized in the display's own pixels and centred on it.
        var px = (int)Math.Ceiling(Side * display.Scale);
        HudChrome.Place(window, display.Bounds.Left + (display.Bounds.Width - px) / 2,
            display.Bounds.Top + (display.Bounds.Height - px) / 2, px, px);
        Native.ExcludeFromCapture(Windowing.Handle(window));
    }

    /// <summary>Shows <paramref name="n"/>, fading each new number in.</summary>
    public void Show(int n)
    {
        number.Text = n.ToString(System.Globalization.CultureInfo.CurrentCulture);
        number.Opacity = 0;
        Motion.Fade(number, 1, 0.18);
        if (shown) return;
        shown = true;
        HudChrome.Show(window, false, null, 0.12);
    }

    public void Close() => window.Close();
}
