/*
 * Keeps the creator's AI creations in one folder: templates.json holds the list with metadata and
 * design specs, and each motion graphic gets its own copied subfolder named by its id. The
 * constructor reads the list once and falls back to an empty list on read or parse errors. Each
 * save or removal changes the in-memory list under the lock, then Persist rewrites the whole file
 * and raises Changed. Items returns a fresh copy, so Designs and Motions are rebuilt from a new
 * snapshot on every read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>One saved AI creation — a motion graphic or a composed design.</summary>
public sealed class UserTemplateItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "auto";
    public string Prompt { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The design spec (null for motion graphics).</summary>
    public AiDesignSpec Spec { get; set; }
    /// <summary>The folder holding the motion graphic's copied files (null for designs).</summary>
    public string Folder { get; set; }
    public double? Duration { get; set; }

    /// <summary>
    /// Kind stays as raw text, and an unparsable value becomes the enum's default.
    /// </summary>
    [JsonIgnore] public AiComponentKind KindValue => AiComponentKinds.Parse(Kind).GetValueOrDefault();
    /// <summary>
    /// Only Folder decides this: SaveMotion always sets it, and SaveDesign never does.
    /// </summary>
    [JsonIgnore] public bool IsMotion => Folder != null;
}

/// <summary>
/// The creator's own AI templates, kept on disk next to the editor's library (one folder per motion
/// graphic, the list and designs in templates.json) so they survive restarts and can be re-added without the model.
/// </summary>
public sealed class UserTemplateStore
{
    /// <summary>
    /// Null properties are left out when written, so a design entry has no folder key and a motion
    /// entry has no spec.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    readonly string folder;
    readonly object gate = new();
    List<UserTemplateItem> items = [];

    public event Action Changed;

    public UserTemplateStore(string folder)
    {
        this.folder = folder;
        try
        {
            items = JsonSerializer.Deserialize<List<UserTemplateItem>>(
                File.ReadAllText(Path.Combine(folder, "templates.json")), Json) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { items = []; }
    }

    public string Folder => folder;
    /// <summary>
    /// The copy is made under the lock, so a caller can enumerate it while another thread saves.
    /// </summary>
    public IReadOnlyList<UserTemplateItem> Items { get { lock (gate) return [.. items]; } }
    /// <summary>
    /// Each id gets the "user." prefix, so item "abc" becomes template "user.abc", which is the id
    /// Template matches. Specs whose ToTemplate returns null are skipped.
    /// </summary>
    public IReadOnlyList<OverlayTemplate> Designs => Items
        .Where(i => i.Spec != null)
        .Select(i => i.Spec.ToTemplate("user." + i.Id, i.KindValue))
        .Where(t => t != null).ToList();
    public IReadOnlyList<UserTemplateItem> Motions => Items.Where(i => i.IsMotion).ToList();

    public OverlayTemplate Template(string id) => Designs.FirstOrDefault(t => t.Id == id);

    public void SaveDesign(AiDesignSpec spec, AiComponentKind kind, string prompt)
    {
        lock (gate) items.Insert(0, new UserTemplateItem
        {
            Id = Guid.NewGuid().ToString(), Name = spec.Name, Kind = AiComponentKinds.Raw(kind), Spec = spec, Prompt = prompt,
        });
        Persist();
    }

    public void SaveMotion(string sourceFolder, string name, AiComponentKind kind, double duration, string prompt)
    {
        var id = Guid.NewGuid().ToString();
        var dir = Path.Combine(folder, id);
        // The copy runs before the item is recorded, so if it throws, nothing is added to the
        // list.
        CopyDirectory(sourceFolder, dir);
        lock (gate) items.Insert(0, new UserTemplateItem
        {
            Id = id, Name = name, Kind = AiComponentKinds.Raw(kind), Folder = dir, Duration = duration, Prompt = prompt,
        });
        Persist();
    }

    /// <summary>Drops one saved template, and a motion template's copied folder with it.</summary>
    public void Remove(string id)
    {
        UserTemplateItem? gone;
        lock (gate) { gone = items.FirstOrDefault(i => i.Id == id); if (gone != null) items.Remove(gone); }
        if (gone == null) return;
        // A failed folder delete is ignored, and the entry is still dropped from the list.
        try { if (gone.Folder != null && Directory.Exists(gone.Folder)) Directory.Delete(gone.Folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Persist();
    }

    void Persist()
    {
        try
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, "templates.json");
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous templates.json intact.
            var tmp = target + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Items, Json));
            File.Move(tmp, target, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Changed fires even when the write failed, because the in-memory list has already
        // changed.
        Changed?.Invoke();
    }

    /// <summary>
    /// Recurses into subfolders and overwrites any files that already exist at the destination.
    /// </summary>
    static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (var dir in Directory.EnumerateDirectories(from))
            CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
