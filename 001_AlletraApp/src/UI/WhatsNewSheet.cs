/*
 * Builds one What's New window from WhatsNewContent, with a title, optional text and an optional
 * "Try it" button for each feature. Each "Try it" action closes the window and goes to its target.
 * The same actions are kept in tries, so TestGo can run them by index. Showing again closes the
 * window already open. Closing clears the shared state only if that window is still the open one,
 * and always calls the caller's closed.
 */
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI;

using UI = Alletra.App.Theme.UI;

/// <summary>The window that introduces a release's new features, each with a "Try it" link to what it names.</summary>
internal static class WhatsNewSheet
{
    private static Window? open;
    private static readonly List<Action> tries = new();

    public static IntPtr TestHandle => open is null ? IntPtr.Zero : Windowing.Handle(open);

    /// <summary>Test only: choose the <paramref name="index"/>th feature's "Try it".</summary>
    public static void TestGo(int index)
    {
        // Indexes count only features that have a target: with features [A without target, B with
        // target], TestGo(0) runs B's action. Indexes out of range do nothing.
        if (index >= 0 && index < tries.Count) tries[index]();
    }

    public static void Show(WhatsNewContent content, Action closed)
    {
        open?.Close();
        var w = open = Windowing.Create("What's New in Alletra", 520, 600, 480, 420, resizable: false);
        tries.Clear();
        var list = UI.VStack(14);
        foreach (var note in content.Features)
        {
            // A feature without a label gets an empty title line.
            var item = UI.VStack(4, UI.Text(note.Label ?? "", 14, UI.Semibold));
            if (note.Text is { Length: > 0 } text) item.Children.Add(UI.Wrap(UI.Text(text, 12.5, foreground: Tokens.SecondaryText)));
            if (note.Target is { Length: > 0 } target)
            {
                Action go = () => { w.Close(); WhatsNew.TryIt(target); };
                tries.Add(go);
                var link = UI.SecondaryButton("Try it", go, "arrow.right");
                link.HorizontalAlignment = HorizontalAlignment.Left;
                item.Children.Add(link);
            }
            list.Children.Add(item);
        }
        var notes = UI.SecondaryButton("Release Notes", () => Updates.Shared.ShowReleaseNotes(content.Latest));
        var done = UI.AccentButton("Continue", () => w.Close(), 32);
        var page = UI.VStack(18,
            UI.Text($"New in Alletra {content.Latest}", 20, UI.Semibold),
            new ScrollViewer { Content = list, MaxHeight = 420 },
            UI.Row(notes, done));
        page.Padding = new Thickness(28, 44, 28, 24);
        var drag = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        w.Content = new Grid { Background = Tokens.Window, RequestedTheme = Tokens.ElementTheme, Children = { page, drag } };
        w.SetTitleBar(drag);
        w.Hooks().Closed += (_, _) =>
        {
            // An older window's close event can't wipe the open and tries state of the window that
            // replaced it. The closed callback still runs for every window.
            if (open == w) { open = null; tries.Clear(); }
            closed();
        };
        // Under the UI test, the window is moved offscreen and shown without activating it.
        if (UiTest.Active) { w.AppWindow.MoveAndResize(UiTest.Offscreen); w.AppWindow.Show(false); }
        else w.Activate();
    }
}
