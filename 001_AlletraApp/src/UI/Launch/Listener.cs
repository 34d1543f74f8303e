/*
 * Plays local preview clips of catalog music tracks, one at a time, each limited to its first 30
 * seconds or its natural end. Toggle swaps the player and starts a background poll that updates
 * Progress every 100 ms and raises Changed, so Changed also fires from a thread-pool thread. Stop
 * tears down the player but leaves Playing alone, which Toggle uses to tell whether the same track
 * was tapped again.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Alletra.App.Theme;

namespace Alletra.App.UI.Launch;

// Listen to a music track from the catalog's local file. One track plays at a time and stops at 30 seconds or at its end.
internal sealed class Listener : IDisposable
{
    private MediaPlayer? player;
    private CancellationTokenSource? cancel;
    public string? Playing { get; private set; }
    public double Progress { get; private set; }
    public event Action? Changed;

    public void Toggle(MusicTrack track)
    {
        // Stop runs first, so even a repeated tap on the playing track ends playback before
        // Playing is compared and cleared.
        Stop();
        if (Playing == track.Id) { Playing = null; Changed?.Invoke(); return; }
        var url = MusicCatalog.File(track);
        if (url is null) return;
        player = new MediaPlayer { Source = MediaSource.CreateFromUri(new Uri(url)) };
        Playing = track.Id; Progress = 0; player.Play(); Changed?.Invoke();
        // The loop captures its own token and player, so a later Toggle that replaces the fields
        // cancels only this loop's token and never touches the new player.
        var source = cancel = new CancellationTokenSource();
        var played = player;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!source.IsCancellationRequested && played.PlaybackSession.Position.TotalSeconds < 30
                                                       && !(played.PlaybackSession.NaturalDuration > TimeSpan.Zero && played.PlaybackSession.Position >= played.PlaybackSession.NaturalDuration))
                {
                    // The bar spans the shorter of 30 seconds and the track's length, falling back
                    // to 30 while the length is unknown; a 20-second track at 10 seconds gives 10
                    // / 20 = 0.5.
                    var total = Math.Min(30, played.PlaybackSession.NaturalDuration.TotalSeconds > 0 ? played.PlaybackSession.NaturalDuration.TotalSeconds : 30);
                    Progress = Math.Clamp(played.PlaybackSession.Position.TotalSeconds / Math.Max(0.1, total), 0, 1);
                    Changed?.Invoke();
                    await Task.Delay(100, source.Token);
                }
                // A natural finish clears Playing here, while a cancelled loop leaves that to
                // whoever cancelled it.
                if (!source.IsCancellationRequested) { Stop(); Playing = null; Changed?.Invoke(); }
            }
            catch (OperationCanceledException) { }
        });
    }

    public void Stop()
    {
        cancel?.Cancel();
        // Disposal errors are ignored so Stop can always run to the end and clear the field.
        try { player?.Pause(); player?.Dispose(); } catch (Exception) { }
        player = null;
    }

    public void Dispose() { Stop(); Playing = null; }
}
