using System;
using System.Threading.Tasks;
using Alletra.App.Render;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Dispatching;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Alletra.App.UI.Editor;

/// <summary>Auditions a sound from the picker — clicking a tone or beat plays it, and
/// clicking it again (or another) stops. One preview at a time, for the whole window.</summary>
static class SoundPreview
{
    static MediaPlayer? player;
    static UiTimer? stopper;

    /// <summary>Which sound is auditioning now, or null. Changes are announced.</summary>
    public static string? Playing { get; private set; }

    /// <summary>Announcing what plays — the picker's rows refresh their play buttons.</summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Clicking the sound that is already playing only stops it; any other id stops the current one
    /// first, so at most one audition runs at a time.
    /// </summary>
    public static void Toggle(string id)
    {
        if (Playing == id) { Stop(); return; }
        Stop();

        // The queue is captured here, on the calling thread, because the continuation runs on a
        // pool thread and must hop back to this thread to create and drive the player.
        var ui = global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        var item = SoundLibrary.Find(id);
        if (item is null) return;
        // Playing is set before the file exists, so the picker shows the row as active at once and
        // a later Toggle or Stop can supersede this request while the file is still being written.
        Playing = id;
        Changed?.Invoke();

        // The file is written once and kept; the first audition of a beat can take a
        // moment, so it happens off the UI thread.
        _ = Task.Run(() => SoundLibrary.EnsureFile(SoundFiles.Folder, id))
             .ContinueWith(t => ui.TryEnqueue(() =>
             {
                 // A null path means the file could not be produced; the audition then ends
                 // without sound.
                 if (Playing != id || t.Result is null) return;    // superseded meanwhile
                 player = new MediaPlayer { Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(t.Result)) };
                 player.Play();
                 stopper = UiTimers.CreateWeakTimer(ui);           // never play past its length
                 // The timer length is the clip's length capped at twelve seconds: a 30-second
                 // beat stops at 12, a 4-second tone at 4.
                 stopper.Interval = TimeSpan.FromSeconds(Math.Min(item.Length, 12));
                 stopper.IsRepeating = false;
                 // The id check keeps a late tick from stopping a different sound started since.
                 stopper.Tick += (_, _) => { if (Playing == id) Stop(); };
                 stopper.Start();
             }));
    }

    public static void Stop()
    {
        // Stop also serves as the reset before each new audition, so it must work when nothing is
        // playing; Changed fires only when Playing actually goes from a sound to null.
        stopper?.Stop();
        player?.Pause();
        player?.Dispose();
        player = null;
        if (Playing is null) return;
        Playing = null;
        Changed?.Invoke();
    }
}
