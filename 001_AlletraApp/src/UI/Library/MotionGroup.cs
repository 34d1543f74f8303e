using System;
using System.Collections.Generic;

namespace Alletra.App.UI.Library;

/// <summary>
/// Looping-visual lifecycle primitive. Holds start/stop callbacks and invokes them
/// together on <see cref="Run"/> and <see cref="Pause"/>. Run/Pause are idempotent.
/// </summary>
internal sealed class MotionGroup
{
    private readonly List<(Action Start, Action Stop)> items = new();

    /// <summary>
    /// Starts true, so callbacks are assumed already running when added; the first Run does nothing
    /// until a Pause.
    /// </summary>
    public bool Running { get; private set; } = true;

    /// <summary>
    /// Neither callback is invoked here, even while paused.
    /// </summary>
    public void Add(Action start, Action stop) => items.Add((start, stop));

    public void Run()
    {
        if (Running) return;
        // Set before the callbacks, so a reentrant Run returns early.
        Running = true;
        foreach (var i in items) i.Start();
    }

    public void Pause()
    {
        if (!Running) return;
        Running = false;
        foreach (var i in items) i.Stop();
    }
}
