using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.Accounts;

/// <summary>The one sign-in window, holding a <see cref="SignInView"/>; it closes once signed in or a new password is saved.</summary>
internal static class SignInWindow
{
    private static Window? window;
    private static SignInView? view;

    public static SignInView? TestView => view;
    public static nint TestHandle => window is not null ? Windowing.Handle(window) : 0;

    /// <summary>Wired once at start-up: what a link does when no sign-in view is on screen.</summary>
    public static void WireLinks()
    {
        DeepLinks.SignedInByLink += reset => { if (reset && view is null && !UI.SettingsWindow.SigningIn) Show(null, SignInView.Start.NewPassword); };
        DeepLinks.InviteReceived += code => UI.SettingsWindow.ShowJoin(code);
        // With no sign-in view on screen, a link that failed opens the window with the reason.
        DeepLinks.LinkFailed += message => { if (view is null && !UI.SettingsWindow.SigningIn) Show(message); };
        // Signing in closes the window, except on a reset link's new-password step, which Finished closes.
        Cloud.Shared.SignInChanged += now => { if (now && view is not { SettingPassword: true }) Close(); };
    }

    /// <summary>Opens the window, or replaces what it shows, at the given start; reason replaces the
    /// form's opening line.</summary>
    public static void Show(string? reason = null, SignInView.Start start = SignInView.Start.SignIn)
    {
        if (window is null)
        {
            var w = window = Windowing.Create("Sign in to Alletra", 940, 620, 800, 560);
            w.Hooks().Closed += (_, _) =>
            {
                if (!ReferenceEquals(window, w)) return;
                window = null;
                view = null;
            };
        }
        view = new SignInView(Cloud.Shared, reason, start);
        var root = new Grid();
        // The saved-password line shows for a moment before the window goes.
        view.Finished += () => UI.Onboarding.Kit.After(root.DispatcherQueue, 1500, Close);
        root.Children.Add(view);
        var drag = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        root.Children.Add(drag);
        window.SetTitleBar(drag);
        window.Content = root;
        // Tests get an off-screen window, which BringToFront shows without focus.
        if (UiTest.Active) window.AppWindow.MoveAndResize(new(-4000, 40, 940, 620));
        Windowing.BringToFront(window);
    }

    public static void Close()
    {
        if (window is not { } w) return;
        window = null;
        view = null;
        try { w.Close(); } catch (Exception) { }
    }
}
