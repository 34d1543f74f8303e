using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

public sealed class BrandColors
{
    public string Background { get; set; } = "#0B0B0D";
    public string Surface { get; set; } = "#16161A";
    public string Text { get; set; } = "#FFFFFF";
    public string Muted { get; set; } = "#9A9AA3";
    public string Accent { get; set; } = "#2F7BFF";

    public string? Accent2 { get; set; }
    public List<BrandNamedColor> Extras { get; set; } = new();

    [JsonIgnore]
    public bool IsLight => BrandKit.Luminance(Background) > 0.5;
}

public sealed class BrandFont
{
    public string Family { get; set; } = "Inter";

    /// <summary>Weights and files on disk, ready to install and load.</summary>
    public List<BrandFontFile> Files { get; set; } = new();

    /// <summary>
    /// The family name a renderer loads by - the installed file's, not the
    /// one the brand was taken from. Null means as taken.
    /// </summary>
    public string? NativeFamily { get; set; }

    public int Weight { get; set; } = 700;
    public double Tracking { get; set; } = -0.02;

    /// <summary>
    /// What to render it as when the livery is not installed.
    /// </summary>
    public FontChoice? Fallback { get; set; }
}

public sealed class BrandVoice
{
    public string Tone { get; set; } = "";
    public List<string> Say { get; set; } = new();
    public List<string> Avoid { get; set; } = new();
    public string Cta { get; set; } = "";
}

/// <summary>
/// The presets a brand uses, and the one-decision-per-axis process that
/// keeps two renders of one brand from looking like siblings.
/// </summary>
public static class BrandVariety
{
    public enum Axis { Surface, Composition, Entrance, Energy, Stage }

    /// <summary>
    /// The options, in the order they are offered. This is the whole palette
    /// of what a promo video says about itself: which surface the words sit
    /// on, how the shapes are arranged, how things step in, how hard it hits,
    /// and the world of the whole film. A brand edits these down (Ranges)
    /// rather than having them grow.
    /// </summary>
    public static readonly IReadOnlyDictionary<Axis, string[]> Catalog =
        new Dictionary<Axis, string[]>
        {
            [Axis.Surface] = ["Glass card", "Solid brand surface", "Bare type with soft shadow",
                              "Accent highlight bar", "Hairline frame", "Full-bleed colour"],
            [Axis.Composition] = ["Left-aligned editorial", "Centred statement", "Label and big value",
                                  "Stacked rows", "Corner badge", "Split: words and visual"],
            [Axis.Entrance] = ["Blur to sharp rise", "Mask wipe", "Word by word", "Scale in from 0.96",
                               "Line draws, then fills", "Kinetic stomp"],
            [Axis.Energy] = ["Calm", "Lively", "Punchy"],
            [Axis.Stage] = ["Brand background, deep and quiet", "Light rising from below",
                            "Brand gradient field", "Product floating in 3D space",
                            "Clean light studio", "Kinetic type on solid colour"],
        };

    /// <summary>The axis name with a lower-case first letter: the key a pick is recorded under.</summary>
    public static string RawValue(this Axis a)
    {
        // Gives the lower-camel key, such as "surface", that fingerprints store picks under;
        // changing it orphans every recorded history.
        char c = char.ToLowerInvariant(a.ToString()[0]);
        return c + a.ToString()[1..];
    }

    public static string Title(this Axis a) => a switch
    {
        Axis.Surface => "Surfaces",
        Axis.Composition => "Layouts",
        Axis.Entrance => "Entrances",
        Axis.Energy => "Energy",
        _ => "Film stages",
    };

    public static string Help(this Axis a) => a switch
    {
        Axis.Surface => "What text sits on over video.",
        Axis.Composition => "How a graphic is arranged.",
        Axis.Entrance => "How things arrive.",
        Axis.Energy => "How hard it hits.",
        _ => "The world a launch film is set in.",
    };

    /// <summary>The options the brand lets through: its own list, or all of them.</summary>
    public static IReadOnlyList<string> Allowed(Axis axis, BrandProfile brand)
    {
        List<string>? list = brand.Ranges[axis];
        // An empty or null brand list means no restriction, so the full catalog applies.
        return list is { Count: > 0 } ? list : Catalog[axis];
    }

    /// <summary>
    /// One pick per axis. Low variety favours options used often before;
    /// high variety pushes away from those used in the last few renders;
    /// a random share of up to 0.8 keeps close scores from always ending
    /// the same way. An axis with one allowed choice always returns it.
    /// </summary>
    public static Dictionary<Axis, string> Plan(
        BrandProfile brand, IEnumerable<Axis> axes,
        IReadOnlyList<BrandFingerprint> history, Func<double>? random = null)
    {
        random ??= Random.Shared.NextDouble;
        // Newest first, so index 0 in the recency weighting is the latest render; fewer than four
        // entries just give fewer terms.
        List<BrandFingerprint> recent = history.TakeLast(4).Reverse().ToList();

        Dictionary<Axis, string> plan = new();
        foreach (Axis axis in axes)
        {
            IReadOnlyList<string> allowed = Allowed(axis, brand);
            // An axis with an empty allowed list is left out of the plan entirely rather than
            // given a default.
            if (allowed.Count == 0) continue;

            // The first score always beats negative infinity, so best is always replaced by a
            // scored option; the first allowed option is only a seed.
            string best = allowed[0];
            double bestScore = double.NegativeInfinity;
            foreach (string v in allowed)
            {
                // Counts over the whole history passed in, not just the recent four; a fingerprint
                // with no pick for this axis matches nothing.
                double overall = history.Count(h => h.Picks.GetValueOrDefault(RawValue(axis)) == v);
                // Recency weights the newest render 1.0, then 0.75, 0.5 and 0.25, so an option
                // picked in all four recent renders has recency 2.5.
                double recency = recent.Select((h, i) =>
                    h.Picks.GetValueOrDefault(RawValue(axis)) == v ? 1.0 - i * 0.25 : 0.0).Sum();
                // Low variety rewards options used often overall, capped at 6 uses, so 6 uses at
                // Variety 0 score 3.0; high variety subtracts recency times 3, so a pick in the
                // latest render at Variety 1 costs 3.0, which outweighs the random share of at
                // most 0.8.
                double score = (1 - brand.Variety) * Math.Min(overall, 6) * 0.5
                    - brand.Variety * recency * 3.0
                    + random.Invoke() * 0.8;
                if (score > bestScore) { bestScore = score; best = v; }
            }
            plan[axis] = best;
        }
        return plan;
    }

    /// <summary>One sentence the render log can show: what was chosen.</summary>
    public static string Describe(IReadOnlyDictionary<Axis, string> plan)
    {
        // Follows enum order rather than the plan's order, so the log line reads the same way on
        // every render.
        return string.Join("; ", Enum.GetValues<Axis>().Where(plan.ContainsKey)
            .Select(a => Title(a).ToLowerInvariant() + ": " + plan[a]));
    }
}

/// <summary>
/// One folder per brand under the app's data directory, the brand.json written
/// atomically, and a rolling record of what each render chose.
/// </summary>
public sealed class BrandStore
{
    private static readonly JsonSerializerOptions Json = AlletraJson.Options;
    public BrandStore(string root) => Root = root;
    public string Root { get; }

    public static string Encode(BrandProfile brand) => JsonSerializer.Serialize(brand, Json);

    public static BrandProfile? Decode(string json)
    {
        try
        {
            BrandProfile? b = JsonSerializer.Deserialize<BrandProfile>(json, Json);
            if (b is null) return null;
            // Variety is clamped to 0 to 1 because Plan weights scores by Variety and by 1 minus
            // Variety.
            b.Variety = Math.Min(1, Math.Max(0, b.Variety));
            // Missing sections in older or hand-edited files are filled with defaults so callers
            // need no null checks.
            b.Colors ??= new BrandColors();
            b.Display ??= new BrandFont();
            b.Body ??= new BrandFont();
            b.Voice ??= new BrandVoice();
            b.Ranges ??= new BrandRanges();
            return b;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Anything but letters, digits, '-' and '_' becomes '-', so an id can
    /// never climb out of the root or reach into a subfolder.
    /// </summary>
    private static string Safe(string id) =>
        new(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());

    /// <summary>
    /// The id passes through Safe, so a raw id with other characters maps to the same folder as its
    /// sanitised form.
    /// </summary>
    public string Folder(string id) => Path.Combine(Root, Safe(id));

    public List<BrandProfile> All()
    {
        if (!Directory.Exists(Root)) return new();
        List<BrandProfile> brands = new();
        foreach (string d in Directory.EnumerateDirectories(Root))
        {
            try
            {
                if (!File.Exists(Path.Combine(d, "brand.json"))) continue;
                BrandProfile? b = Decode(File.ReadAllText(Path.Combine(d, "brand.json")));
                if (b is not null) brands.Add(b);
            }
            // one unreadable folder must not take the whole list with it
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return brands.OrderByDescending(b => b.Updated).ToList();
    }

    public BrandProfile? Load(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // A missing file or folder throws an IO exception and so reads as null.
        try { return Decode(File.ReadAllText(Path.Combine(Folder(id), "brand.json"))); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Save(BrandProfile brand, bool touch = true)
    {
        // Passing false keeps the stored Updated time, which All uses to order brands newest
        // first.
        if (touch) brand.Updated = DateTime.UtcNow;
        string dir = Folder(brand.Id);
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "brand.json");
        string tmp = path + ".tmp";
        // Writing to a temporary file and then moving it over means a crash mid-write leaves the
        // previous brand.json intact.
        File.WriteAllText(tmp, Encode(brand));
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete(string id)
    {
        // an empty id would name the root, and with it every brand
        if (string.IsNullOrEmpty(id)) return;
        try { Directory.Delete(Folder(id), recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A copy of the brand under a new id and name, its files included and
    /// its render history left behind.
    /// </summary>
    public BrandProfile? Duplicate(string id)
    {
        BrandProfile? b = Load(id);
        if (b is null) return null;
        string from = Folder(id);
        // the assets are the brand, and a copy that drops them leaves
        // nothing but the name
        b.Id = Guid.NewGuid().ToString().ToUpperInvariant();
        b.Name += " copy";
        b.Created = DateTime.UtcNow;
        // The lock key is cleared so the copy starts unlocked.
        b.LockKey = null;
        CopyFolder(from, Folder(b.Id));
        // history is about the picks, not the kit: a copy that remembered them
        // would be steered by renders it never made
        string hist = Path.Combine(Folder(b.Id), "history.json");
        if (File.Exists(hist)) File.Delete(hist);
        // Saved only after the files are copied, so the copied brand.json is replaced by the new
        // id and name.
        Save(b);
        return b;
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.EnumerateFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: true);
        foreach (string d in Directory.EnumerateDirectories(from))
            CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Absolute path of a file inside the brand's folder, or null if it is not one. Never relative: refs from templates must not match against the process cwd.</summary>
    public string? PathOf(BrandProfile brand, string? file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        // Resolving the full path first collapses any "..", so the prefix check below sees where
        // the file really lands.
        string full = Path.GetFullPath(Path.Combine(Folder(brand.Id), file));
        // A path outside the brand folder, or a file that does not exist, yields null rather than
        // a path.
        if (!full.StartsWith(Path.GetFullPath(Folder(brand.Id)), StringComparison.OrdinalIgnoreCase)
            || !File.Exists(full)) return null;
        return full;
    }

    /// <summary>
    /// Copy a logo or font into the brand's folder, or a subfolder of it,
    /// keeping the extension - returned and stored relative so the brand
    /// travels with its folder. Null means it could not be done; the caller
    /// says so.
    /// </summary>
    public string? ImportFile(string source, BrandProfile brand, string? sub = null, string? name = null)
    {
        try
        {
            string dir = sub is null ? Folder(brand.Id) : Path.Combine(Folder(brand.Id), sub);
            Directory.CreateDirectory(dir);
            string ext = Path.GetExtension(source).ToLowerInvariant();
            string baseName = name ?? Safe(Path.GetFileNameWithoutExtension(source));
            // without a given name, a file already there gets a numbered
            // sibling rather than being overwritten
            string file = baseName + ext;
            // The counter starts at 2, so a clash on "logo.png" tries "logo-2.png", then
            // "logo-3.png"; with a given name the loop never runs and the copy overwrites.
            for (int i = 2; name is null && File.Exists(Path.Combine(dir, file)); i++)
                file = $"{baseName}-{i}{ext}";
            File.Copy(source, Path.Combine(dir, file), overwrite: true);
            // Stored with a forward slash and relative to the brand folder, so PathOf resolves it
            // against that folder.
            return sub is null ? file : sub + "/" + file;
        }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Write bytes into the brand's folder under the given name and
    /// extension, for data that has no file on disk to copy. Null means it
    /// could not be done.
    /// </summary>
    public string? ImportData(byte[] data, string ext, BrandProfile brand, string name)
    {
        try
        {
            string dir = Folder(brand.Id);
            string file = name + "." + ext;
            // The name may contain a subfolder, so its parent directory is created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllBytes(Path.Combine(dir, file), data);
            return file;
        }
        catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    public List<BrandFingerprint> History(BrandProfile brand)
    {
        string path = Path.Combine(Folder(brand.Id), "history.json");
        if (!File.Exists(path)) return new();
        try { return JsonSerializer.Deserialize<List<BrandFingerprint>>(File.ReadAllText(path), Json) ?? new(); }
        // recent-picks memory; losing it is a bore, not a failure
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Record(BrandFingerprint fingerprint, BrandProfile brand)
    {
        List<BrandFingerprint> history = History(brand);
        history.Add(fingerprint);
        // Keeps only the newest 80 entries so the history file stays bounded; Plan reads at most
        // four for recency but counts across all kept entries.
        history = history.TakeLast(80).ToList();
        try { File.WriteAllText(Path.Combine(Folder(brand.Id), "history.json"), JsonSerializer.Serialize(history, Json)); }
        catch (IOException) { }
    }

    /// <summary>
    /// The render's one pick per axis, and the same picks ready to be
    /// recorded. Plan history is per kind; the film kind reads the history
    /// of every kind.
    /// </summary>
    public (Dictionary<BrandVariety.Axis, string> Plan, BrandFingerprint Fingerprint)
        VarietyPlan(BrandProfile brand, string kind, IReadOnlyList<BrandVariety.Axis> axes)
    {
        // The film kind plans against the history of every kind, while other kinds see only their
        // own past renders.
        var hist = History(brand).Where(h => h.Kind == kind || kind == "film").ToList();
        Dictionary<BrandVariety.Axis, string> plan = BrandVariety.Plan(brand, axes, hist);
        BrandFingerprint f = new()
        {
            Kind = kind,
        };
        // Picks are stored under RawValue keys so Plan can read them back by the same key next
        // time.
        foreach ((BrandVariety.Axis axis, string choice) in plan)
            f.Picks[BrandVariety.RawValue(axis)] = choice;
        return (plan, f);
    }
}
