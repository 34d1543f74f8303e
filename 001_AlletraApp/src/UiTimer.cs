using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Windows.Foundation;

namespace Alletra.App;

/// <summary>
/// A <see cref="DispatcherQueueTimer"/> that is allowed to end.
/// </summary>
/// <remarks>
/// The inner timer's tick holds this wrapper only weakly, so a timer nobody keeps can be
/// collected; a tick that finds the wrapper gone stops the inner timer. Running timers are
/// rooted in a set until they stop, and a failing tick handler is logged rather than thrown.
/// </remarks>
internal sealed class UiTimer
{
    readonly DispatcherQueueTimer inner;
    UiTimer(DispatcherQueue queue)
    {
        inner = queue.CreateTimer();
        // Held weakly so the inner timer's handler does not keep this wrapper alive by itself.
        var self = new WeakReference<UiTimer>(this);
        inner.Tick += (sender, _) =>
        {
            // The wrapper has been collected, so the timer stops itself and the closure is no
            // longer called.
            if (!self.TryGetTarget(out var me)) { sender.Stop(); return; }
            // A one-shot timer is done after this tick, so it leaves the set before the handler
            // runs; a handler that calls Start again puts it back.
            if (!sender.IsRepeating) lock (running) running.Remove(me);
            try { me.tick?.Invoke(me, null); }
            catch (Exception ex) { CrashLog.Write("timer tick", ex); }
        };
    }

    public static UiTimer Create(DispatcherQueue queue) => new(queue);

    // Running timers are rooted here, so they live until they are stopped.
    readonly static HashSet<UiTimer> running = [];

    public TimeSpan Interval { get => inner.Interval; set => inner.Interval = value; }
    public bool IsRepeating { get => inner.IsRepeating; set => inner.IsRepeating = value; }
    public bool IsRunning => inner.IsRunning;

    public void Start()
    {
        // Rooted before starting, so a tick can never find a running timer already collected.
        lock (running) running.Add(this);
        inner.Start();
    }

    public void Stop()
    {
        inner.Stop();
        lock (running) running.Remove(this);
    }

    TypedEventHandler<UiTimer, object> tick;
    public event TypedEventHandler<UiTimer, object> Tick { add => tick += value; remove => tick -= value; }
}

internal static class UiTimers
{
    /// <summary>A timer that can be stopped — which is the only thing that lets it be GC'd.</summary>
    public static UiTimer CreateWeakTimer(this DispatcherQueue queue) => UiTimer.Create(queue);
}
