using System;
using Microsoft.UI.Dispatching;

namespace Alletra.Control;

/// <summary>
/// Owns a one-second dispatcher timer whose tick calls <see cref="Touch"/>. In kind 3 the tick holds
/// only a weak reference back to the owner.
/// </summary>
internal sealed class TimerOwner
{
    public TimerOwner(DispatcherQueue ui, int kind)
    {
        timer = ui.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        // Kind 0 ticks once, and every other kind repeats.
        timer.IsRepeating = kind != 0;
        if (kind == 3)
        {
            var weak = new WeakReference<TimerOwner>(this);
            // The handler doesn't capture this, so the timer alone won't keep the owner alive, and
            // ticks after collection do nothing.
            timer.Tick += (_, _) => { if (weak.TryGetTarget(out var owner)) { owner.Touch(); } };
        }
        else
        {
            timer.Tick += (_, _) => Touch();
        }
        if (kind == 1) { timer.Start(); }
        // Kind 2 starts and then stops at once, leaving the timer parked.
        if (kind == 2) { timer.Start(); timer.Stop(); }
    }

    private readonly DispatcherQueueTimer timer;

    public void Touch() { }

    public void Stop() => timer.Stop();
}
