namespace Alletra.App.AiCreate;

/// <summary>Timers held until Stop halts them all.</summary>
static class Previewing
{
    /// <summary>
    /// The list is static and shared, so timers from every preview stay held until Stop runs.
    /// </summary>
    static readonly List<UiTimer> timers = [];

    public static void Hold(UiTimer timer) => timers.Add(timer);

    public static void Stop()
    {
        foreach (var timer in timers) timer.Stop();
        // Clearing after stopping means a second Stop does nothing until new timers are held.
        timers.Clear();
    }
}
