/*
 * Shows a fixed-size card for one finished recording folder. The card has a muted, looping preview
 * of recording.mp4, the take's name and where it is saved, and buttons to show the folder, make a
 * launch film or open the editor. The static Current holds the one open card, and Show closes any
 * earlier card before making a new one. A card closes in one of two ways. Close runs Release first
 * and then shuts the window, so the Closed hook sees closed already set and does not bring the
 * library back. A plain window close (the X button, Escape or the caption button) fires the Closed
 * hook, which brings the library back and then runs Release.
 */
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;

namespace Alletra.App.UI.Recorder;

using UI = Alletra.App.Theme.UI;

/// <summary>"Your recording is ready": the take plays muted; it opens in the editor, becomes a launch film or shows in its folder.</summary>
internal sealed class ReadyWindow
{
    /// <summary>The card open now, if any.</summary>
    public static ReadyWindow? Current { get; private set; }

    /// <summary>What "Make a Launch Film" does with the recording's folder; App.OnLaunched points
    /// it at the launch window.</summary>
    public static Action<string>? LaunchFilmHandler { get; set; }

    /// <summary>Opens the card for <paramref name="folder"/>, replacing one already open.</summary>
    public static void Show(string folder)
    {
        // Closing the earlier card runs its Release, which clears Current while it still points to
        // that card, before the new card takes its place.
        Current?.Close();
        Current = new ReadyWindow(folder);
    }

    readonly Window window;
    readonly string folder;
    readonly MediaPlayer player;
    readonly ReadyControls controls;
    readonly Border close;
    double duration;
    bool closed;

    public nint WindowHandle => Windowing.Handle(window);

    ReadyWindow(string folder)
    {
        this.folder = folder;
        window = Windowing.Create("Your recording is ready", 560, 470, 480, 420, resizable: false);

        player = new MediaPlayer { IsMuted = true, IsLoopingEnabled = true, AutoPlay = true };
        var video = Path.Combine(folder, "recording.mp4");
        // When recording.mp4 is missing, no source is set and the player has nothing to play.
        if (File.Exists(video)) player.Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(video));
        var picture = new MediaPlayerElement { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        picture.SetMediaPlayer(player);
        var hairline = new Border
        {
            Height = 2, Width = 0, Background = Tokens.AccentBrush,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
        };
        var stage = new Grid { Background = Tokens.BlackAt(1), CornerRadius = new CornerRadius(10), Height = 280 };
        controls = new ReadyControls(player, window.DispatcherQueue, hairline, stage);
        // Order of adding sets stacking: the picture is at the bottom, the hairline is over it,
        // and the controls are on top.
        stage.Children.Add(picture);
        stage.Children.Add(hairline);
        stage.Children.Add(controls);
        stage.PointerEntered += (_, _) => controls.Show(true);
        stage.PointerExited += (_, _) => controls.Show(false);

        var name = UI.Text(Path.GetFileNameWithoutExtension(folder), 15, UI.Semibold);
        var where = UI.Text("Saved in " + Path.GetDirectoryName(folder), 11.5, foreground: Tokens.SecondaryText);
        // DurationKnown may arrive off the window's thread, so the update goes through
        // DispatcherRun. The stored duration is what TestState reports. Example: for folder
        // C:\Takes\Demo the name reads "Demo · " followed by the formatted length.
        controls.DurationKnown += d => DispatcherRun(() =>
        {
            duration = d;
            name.Text = Path.GetFileNameWithoutExtension(folder) + " · " + UI.Time(d, false);
        });
        var words = UI.VStack(2, name, where);
        // The free plan stopped this take at its limit: said here, where the take is first seen.
        if (Billing.Shared.CappedRecording == folder)
            words.Children.Add(UI.Wrap(UI.Text("Your plan's recording time ran out, so the recording stopped there. Upgrade to record longer takes.",
                11.5, foreground: Tokens.SecondaryText)));

        // This button calls window.Close directly, so it is a plain close: the Closed hook brings
        // the library back. The recording folder is left untouched.
        close = UI.Button(UI.Icon("xmark", 11), window.Close, Tokens.PrimaryAt(0.08), Tokens.PrimaryAt(0.14), 14, 28,
            new Thickness(8, 0, 8, 0), tooltip: "Close (the recording is kept)");
        close.Width = 28;
        close.VerticalAlignment = VerticalAlignment.Top;
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(words);
        Grid.SetColumn(close, 1);
        header.Children.Add(close);

        var actions = UI.HStack(10,
            UI.SecondaryButton("Show in Folder", ShowInFolder, 34, "folder"),
            UI.SecondaryButton("Make a Launch Film", LaunchFilm, 34, "sparkles"),
            UI.AccentButton("Edit", Edit, 34, "pencil"));
        actions.HorizontalAlignment = HorizontalAlignment.Right;

        var root = new Grid { Background = Tokens.Window, RequestedTheme = Tokens.ElementTheme, Padding = new Thickness(24, 44, 24, 20), RowSpacing = 16 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(header);
        Grid.SetRow(stage, 1);
        root.Children.Add(stage);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        // Key reports whether it handled the key, so unhandled keys keep travelling.
        root.KeyDown += (_, e) => e.Handled = Key(e.Key);
        window.Content = root;

        // A plain close (X, Esc, the caption button) brings the library back; Close hands on without it.
        window.Hooks().Closed += (_, _) => { if (!closed) Shell.LibraryComesBackIfAlone(); Release(); };
        Windowing.BringToFront(window);
    }

    void DispatcherRun(Action action)
    {
        // Runs the action at once on the window's own thread; from any other thread it is queued
        // there instead.
        if (window.DispatcherQueue.HasThreadAccess) action(); else window.DispatcherQueue.TryEnqueue(() => action());
    }

    /// <summary>Enter edits, Space plays or pauses, Esc closes.</summary>
    bool Key(VirtualKey key)
    {
        // Space checks the live playback state. Only Playing pauses; paused, opening or buffering
        // all lead to Play.
        switch (key)
        {
            case VirtualKey.Enter: Edit(); return true;
            case VirtualKey.Escape: window.Close(); return true;
            case VirtualKey.Space:
                if (player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing) player.Pause(); else player.Play();
                return true;
            default: return false;
        }
    }

    void Edit()
    {
        // Closing first sets closed through Release, so the Closed hook skips bringing the library
        // back while the project opens instead.
        Close();
        Shell.OpenProject(folder);
    }

    void LaunchFilm()
    {
        // Without a handler there is nowhere to take the moments, so the card stays.
        if (LaunchFilmHandler is not { } open) return;
        // As with Edit, the card closes before the handler runs, and the library is not brought
        // back.
        Close();
        open(folder);
    }

    void ShowInFolder()
    {
        // A failure to show the folder is logged with the folder path and not thrown, so the card
        // stays open.
        try { Library.LibraryStore.ShowInExplorer(folder); }
        catch (Exception ex) { CrashLog.Write("show in folder", ex, folder); }
    }

    void Close()
    {
        // Release comes before window.Close so that closed is already true when the Closed hook
        // fires.
        if (closed) return;
        Release();
        window.Close();
    }

    void Release()
    {
        // Release is reached from Close and again from the Closed hook; the guard makes the second
        // call do nothing. The controls are stopped before the player they were given is disposed.
        if (closed) return;
        closed = true;
        controls.Stop();
        player.Dispose();
        // Only clears Current if it still points here, so a card closing after a newer one took
        // its place leaves Current alone.
        if (ReferenceEquals(Current, this)) Current = null;
    }

    // --- smoke-test hooks ------------------------------------------------------

    /// <summary>Presses the round button.</summary>
    public void TestTap() => UI.TryPress(close);

    /// <summary>
    /// The handing-on close: the library is not brought back.
    /// </summary>
    public void TestClose() => Close();

    /// <summary>Sends a key, by its VirtualKey name ("Enter", "Escape", "Space"), through the card's own handler.</summary>
    public void TestKey(string key)
    {
        // Names are trimmed and matched without regard to case, so " escape " works; names that
        // don't parse do nothing.
        if (Enum.TryParse<VirtualKey>(key.Trim(), true, out var k)) Key(k);
    }

    public void TestHover(bool on) => controls.Show(on);

    public string TestState()
    {
        // Once closed, the player is disposed, so only fixed text is returned.
        if (closed) return "ready: closed";
        var session = player.PlaybackSession;
        // Example: "ready Demo · Playing at 3.2/12.0s · muted True · film set". The duration stays
        // 0 until DurationKnown has fired.
        return $"ready {Path.GetFileName(folder)} · {session.PlaybackState} at {session.Position.TotalSeconds:0.0}/{duration:0.0}s · " +
            $"muted {player.IsMuted} · film {(LaunchFilmHandler is null ? "none" : "set")}";
    }
}
