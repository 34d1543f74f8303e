/*
 * Keeps a film's per-step progress in a JSON file inside the film folder so a rerun can skip steps
 * whose outputs are unchanged. The constructor adopts the stored state only when its key, a digest
 * of the brief, matches and the run is not done. Finish hashes a step's artifacts, records them
 * with its data and saves. Valid re-hashes them on a later run and hands back the data if nothing
 * changed. Invalidate drops a step and every later one in Order, and Complete marks the run done
 * so the next one starts fresh.
 */
namespace Alletra.Core.Film;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>The pipeline's memory of itself: progress.json. A step that finished with its artifacts intact is skipped on the next run,
/// so an interrupted film costs only the step it died on.</summary>
public sealed class FilmResume
{
    /// <summary>
    /// Pipeline sequence used by Invalidate: a step's position decides which later steps are
    /// dropped with it.
    /// </summary>
    public static readonly string[] Order = ["voiceover", "design", "film", "poster", "render", "mix"];
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public sealed class State
    {
        public int Version { get; set; } = 1;
        public string Key { get; set; } = "";
        public DateTime Started { get; set; }
        public DateTime Updated { get; set; }
        public bool Done { get; set; }
        public Dictionary<string, Step> Steps { get; set; } = [];
    }

    public sealed class Step
    {
        public DateTime At { get; set; }
        public Dictionary<string, string> Artifacts { get; set; } = [];
        public Dictionary<string, string> Data { get; set; } = [];
    }

    readonly string folder;
    readonly string file;
    public State Current { get; private set; }
    public List<string> Resumed { get; } = [];

    public FilmResume(string folder, string key, string file = "progress.json")
    {
        this.folder = folder;
        this.file = file;
        var now = DateTime.UtcNow;
        var state = Load(folder, file);
        // A different key means the brief changed, and a done run has nothing left to resume, so
        // both start a new State; it is not written until the first Finish, Invalidate or
        // Complete.
        if (state is not null && state.Key == key && !state.Done)
        {
            Current = state;
            Current.Updated = now;
        }
        else
        {
            Current = new State { Key = key, Started = now, Updated = now };
        }
    }

    public static bool CanResume(string folder, string key, string file = "progress.json")
    {
        var state = Load(folder, file);
        // Unlike the constructor, this also needs at least one finished step; a matching file with
        // no steps is not worth offering as a resume.
        return state is not null && state.Key == key && !state.Done && state.Steps.Count > 0;
    }

    public static State Load(string folder, string file = "progress.json")
    {
        try
        {
            return JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(folder, file)), Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing file, malformed JSON or denied access all read as "no saved progress".
            return null;
        }
    }

    void Save()
    {
        Current.Updated = DateTime.UtcNow;
        try
        {
            Directory.CreateDirectory(folder);
            // Writing to a side file and then moving it over the real one means a crash mid-write
            // leaves a stray .tmp rather than a truncated progress.json.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    string FilePath => Path.Combine(folder, file);

    /// <summary>A step's recorded data when it finished and every artifact still hashes the same; null → run it.</summary>
    public Dictionary<string, string> Valid(string name)
    {
        if (!Current.Steps.TryGetValue(name, out var step))
        {
            return null;
        }

        // A step with no recorded artifacts passes this loop and is always reused. Artifacts that
        // were missing at Finish were never recorded, so they are not checked here either.
        foreach (var (path, hash) in step.Artifacts)
        {
            if (Hash(Path.Combine(folder, path)) != hash)
            {
                return null;
            }
        }

        // Records each reused step once, even if Valid is called for it repeatedly.
        if (!Resumed.Contains(name))
        {
            Resumed.Add(name);
        }

        return step.Data;
    }

    public void Finish(string name, IEnumerable<string> artifacts, Dictionary<string, string> data = null)
    {
        var hashes = new Dictionary<string, string>();
        foreach (var path in artifacts)
        {
            var hash = Hash(Path.Combine(folder, path));
            // Unreadable or missing paths are left out rather than stored with a null hash.
            if (hash is not null)
            {
                hashes[path] = hash;
            }
        }

        Current.Steps[name] = new Step { At = DateTime.UtcNow, Artifacts = hashes, Data = data ?? [] };
        Save();
    }

    /// <summary>A step invalidates itself and everything downstream — a redone scene must not trust the film already cut
    /// around the old one.</summary>
    public void Invalidate(string from)
    {
        var index = Array.IndexOf(Order, from);
        if (index < 0)
        {
            return;
        }

        // Example: Invalidate("film") removes film, poster, render and mix, leaving voiceover and
        // design.
        foreach (var name in Order[index..])
        {
            Current.Steps.Remove(name);
        }

        Save();
    }

    public void Complete()
    {
        Current.Done = true;
        Save();
    }

    /// <summary>A path's fingerprint: a directory by the names of its entries, a large file by its size and write time,
    /// any other file by its content; null when it is missing or unreadable.</summary>
    public static string Hash(string path)
    {
        if (Directory.Exists(path))
        {
            var names = Directory.EnumerateFileSystemEntries(path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
            return Digest(Encoding.UTF8.GetBytes(string.Join("\n", names)));
        }

        if (!File.Exists(path))
        {
            return null;
        }

        var info = new FileInfo(path);
        // Files over 8,000,000 bytes are fingerprinted as, for example, "size:12345678@1700000000"
        // (length and Unix write time) to avoid reading them whole, so an edit that keeps both
        // unchanged goes unnoticed.
        if (info.Length > 8_000_000)
        {
            return $"size:{info.Length}@{new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()}";
        }

        try
        {
            return Digest(File.ReadAllBytes(path));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the first 24 hex digits (96 bits) of the SHA-256, lower-cased.
    /// </summary>
    public static string Digest(byte[] data) => Convert.ToHexString(SHA256.HashData(data))[..24].ToLowerInvariant();

    public static string Key(FilmBrief b, string extra = "")
    {
        var parts = new[]
        {
            b.Company, b.Product, b.Launch, string.Join("|", b.Features), b.Audience, b.Cta, b.Url, b.Accent, b.Accent2,
            b.Light ? "true" : "false", string.Join(",", b.Screenshots.Select(ThingFingerprint)), b.Music,
            b.Length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            b.Notes, string.Join(",", b.Captured.Select(c => c.Id)), ThingFingerprint(b.Voiceover), b.Script,
            string.Join(",", b.Assets.Select(ThingFingerprint)),
            b.MusicFromStart ? "true" : "false",
            string.Join(",", b.AssetNotes.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => Path.GetFileName(k) + "=" + b.AssetNotes[k])),
            $"{(int)b.CanvasWidth}x{(int)b.CanvasHeight}",
            b.Voice ?? "-",
            DirectorFlags.Summary,
            extra
        };
        // Fields are joined with the ASCII unit separator so adjacent fields cannot run together
        // into the same string. Screenshots, assets and the voiceover enter only by file name and
        // length.
        return Digest(Encoding.UTF8.GetBytes(string.Join("\u001f", parts)));
    }

    internal static string ThingFingerprint(string p)
    {
        if (p is null)
        {
            return "-";
        }

        long length = -1;
        try
        {
            // A missing file raises FileNotFoundException, an IOException, so it yields "name:-1"
            // instead of failing the key.
            length = new FileInfo(p).Length;
        }
        catch (IOException)
        {
        }

        return $"{Path.GetFileName(p)}:{length}";
    }
}

/// <summary>A scene as the rule-based planner wrote it down.</summary>
public sealed record RuleScene(
    string Id,
    double Start,
    double Dur,
    string Transition,
    string Bg,
    string Stage,
    string Signature,
    bool Board,
    string Showpiece = "")
{
    /// <summary>Whether a scene id names a per-skip scene ("skip-{name}").</summary>
    public static bool IsSkip(string id) => id.StartsWith("skip-", StringComparison.Ordinal);
}
