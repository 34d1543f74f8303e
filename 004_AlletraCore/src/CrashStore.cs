using System.Text.Json;

namespace Alletra.Core;

/// <summary>
/// On-disk surface for crash reports: <c>crash-*.json</c> files in one directory. Reading,
/// rotating and deleting never throw — a report that cannot be read or removed is skipped.
/// </summary>
public sealed class CrashStore
{
    /// <summary>
    /// Twenty reports are kept. A keep of zero or less still keeps one, as Rotate shows.
    /// </summary>
    public const int DefaultKeep = 20;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. Session markers use the same defaults,
    /// so both files read alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private int keep;

    public CrashStore(string directory, int keep = DefaultKeep)
    {
        Directory = directory;
        this.keep = keep;
    }

    public string Directory { get; }

    /// <summary>Write one report, then rotate out the oldest beyond the keep limit.</summary>
    public string Save(CrashReport report)
    {
        // The directory is created on every save, so the first crash works on a fresh install.
        System.IO.Directory.CreateDirectory(Directory);
        var file = System.IO.Path.Combine(
            Directory,
            $"crash-{report.Time:yyyyMMdd-HHmmssfff}-{report.Id}.json");
        // The report is written to a .tmp file and then moved in place. A reader never sees half a
        // report, and the .tmp name never matches crash-*.json.
        System.IO.File.WriteAllText(
            file + ".tmp",
            JsonSerializer.Serialize(report, Json));
        System.IO.File.Move(file + ".tmp", file, overwrite: true);
        // Rotation runs after the move, so the new report is already counted among the newest.
        Rotate();
        return file;
    }

    /// <summary>Every readable report, newest first. Unreadable files are skipped, never thrown.</summary>
    public IReadOnlyList<CrashReport> All() =>
        Files().Select(Read).OfType<CrashReport>().ToList();

    /// <summary>Reports that have not been reviewed yet — what nags the user.</summary>
    public IReadOnlyList<CrashReport> Pending() => All().Where(r => !r.Reviewed).ToList();

    /// <summary>Flag a report as reviewed so it stops showing in the nag.</summary>
    public void MarkReviewed(string id)
    {
        // Every file is checked, not just the first match, because the same Id could appear in
        // more than one file.
        foreach (var file in Files())
        {
            var report = Read(file);
            // Unreadable files and reports already reviewed are not rewritten.
            if (report is null || report.Id != id || report.Reviewed) continue;
            System.IO.File.WriteAllText(file, JsonSerializer.Serialize(report with { Reviewed = true }, Json));
        }
    }

    public void MarkAllReviewed()
    {
        // Each call rescans the directory, so the cost grows with the number of pending reports
        // times the number of files.
        foreach (var report in Pending()) MarkReviewed(report.Id);
    }

    /// <summary>Remove one report.</summary>
    public void Delete(string id)
    {
        foreach (var file in Files())
        {
            var report = Read(file);
            if (report is null || report.Id != id) continue;
            TryDelete(file);
        }
    }

    public void Clear()
    {
        foreach (var file in Files()) TryDelete(file);
    }

    private void Rotate()
    {
        // Skip(0) would rotate away the report that was just saved when keep is 0 — always
        // keep the newest one.
        foreach (var file in Files().Skip(Math.Max(1, this.keep)))
            TryDelete(file);
    }

    /// <summary>JSON reports, newest first (file names carry a sortable timestamp).</summary>
    private List<string> Files()
    {
        if (!System.IO.Directory.Exists(this.Directory)) return [];
        // The names start with a zero-padded timestamp. Ordinal descending order is therefore
        // newest first, as long as reports share one clock offset.
        return System.IO.Directory.EnumerateFiles(this.Directory, "crash-*.json")
            .OrderByDescending(System.IO.Path.GetFileName, StringComparer.Ordinal)
            .ToList();
    }

    private static CrashReport? Read(string file)
    {
        try { return JsonSerializer.Deserialize<CrashReport>(System.IO.File.ReadAllText(file), Json); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    // Never throw while rotating/deleting.
    private static void TryDelete(string file)
    {
        try { System.IO.File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
