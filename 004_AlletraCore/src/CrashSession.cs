using System.Text.Json;

namespace Alletra.Core;

/// <summary>
/// Detects crashes the app could not catch — a hard-kill, a native/Metal fault, a .NET
/// environment failure — by writing a <b>marker</b> while the app lives and clearing it on a
/// clean exit. A marker still standing at next launch whose pid is gone means the previous
/// run ended without saying goodbye.
/// </summary>
public static class CrashSession
{
    /// <summary>
    /// Matches no crash-*.json pattern, so Files, Rotate and Clear never touch it.
    /// </summary>
    private const string MarkerName = "running.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Call once at launch. If a stale marker from a dead process is found, an
    /// <c>unclean-exit</c> report is saved to the store and returned; otherwise null.
    /// A marker owned by another <i>live</i> Alletra process is left strictly alone.
    /// </summary>
    public static CrashReport? Begin(
        CrashStore store, int pid, string version, string os, string arch,
        Func<int, bool>? isAlive = null)
    {
        CrashReport? recovered = null;
        var file = System.IO.Path.Combine(store.Directory, MarkerName);
        try
        {
            if (System.IO.File.Exists(file))
            {
                // A marker whose pid equals ours is simply overwritten below, with no report.
                var stale = JsonSerializer.Deserialize<Marker>(System.IO.File.ReadAllText(file), Json);
                if (stale is not null && stale.Pid != pid)
                {
                    // With no isAlive probe, every foreign pid counts as dead and yields a report.
                    if (isAlive?.Invoke(stale.Pid) != true)
                    {
                        // The report takes the time the stale run started, and the breadcrumbs
                        // from its last Update.
                        recovered = new CrashReport
                        {
                            Kind = "unclean-exit",
                            Where = "previous run",
                            Time = stale.Started,
                            Message = "The last run ended without a normal quit.",
                            Version = stale.Version,
                            Os = stale.Os,
                            Arch = stale.Arch,
                            Breadcrumbs = stale.Breadcrumbs
                        };
                    }
                    else
                    {
                        // This returns before the marker is written, so the live instance keeps
                        // ownership.
                        return null; // another live instance owns the marker — leave it alone
                    }
                }
            }

            // The new marker starts with no breadcrumbs; Update fills them later.
            Write(file, new Marker(pid, DateTimeOffset.Now, version, os, arch, []));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        // Saved outside the try. A failure to read or write the marker still lets a report found
        // earlier be stored, but Save itself may throw.
        if (recovered is not null) store.Save(recovered);
        return recovered;
    }

    /// <summary>Rewrite the marker with the latest breadcrumbs — call on major mode changes.</summary>
    public static void Update(CrashStore store, int pid, string version, string os, string arch)
    {
        try
        {
            Write(
                System.IO.Path.Combine(store.Directory, MarkerName),
                new Marker(pid, DateTimeOffset.Now, version, os, arch, Breadcrumbs.Snapshot()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Clean exit: remove the marker so the next launch reads "normal quit".</summary>
    public static void End(CrashStore store)
    {
        // File.Delete does nothing for a missing file, so End may be called more than once.
        try { System.IO.File.Delete(System.IO.Path.Combine(store.Directory, MarkerName)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>True while a marker exists.</summary>
    public static bool HasMarker(CrashStore store) =>
        System.IO.File.Exists(System.IO.Path.Combine(store.Directory, MarkerName));

    private static void Write(string path, Marker marker)
    {
        // The store directory may not exist yet at first launch.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(marker, Json));
    }

    private sealed record Marker(
        int Pid, DateTimeOffset Started, string Version, string Os, string Arch, string[] Breadcrumbs);
}
