using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Alletra.App;

/// <summary>
/// Rough wall-clock marks from process start. These are measurement, not policy: we record when things
/// happened so we can answer "what's on the critical path?" with evidence instead of vibes.
/// </summary>
internal static class StartupClock
{
    /// <summary>
    /// Shared across threads, so every read and write goes through a lock on this list.
    /// </summary>
    private static readonly List<(string What, double Ms)> marks = [];

    public static void Mark(string what)
    {
        double ms;
        // If the start time can't be read, the mark is dropped rather than failing the caller.
        try { ms = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds; }
        catch { return; }
        lock (marks) { marks.Add((what, ms)); }
    }

    public static string Report()
    {
        // Each mark prints as its name and whole milliseconds, so a mark of 1234.6 prints as
        // "1235".
        lock (marks) { return string.Join(", ", marks.Select(m => $"{m.What} {m.Ms:0}")); }
    }
}
