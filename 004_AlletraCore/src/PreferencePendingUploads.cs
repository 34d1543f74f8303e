/*
 * Keeps pending-upload entries as one JSON dictionary in a preference store, rereading and
 * rewriting the whole dictionary on each call under a lock.
 */
using System.Text.Json;

namespace Alletra.Core;

/// <summary>Pending uploads kept in the app's preferences, under one key, as a dictionary from path to entry.</summary>
public sealed class PreferencePendingUploads : IPendingUploads
{
    private IPreferenceStore store;
    private const string Key = "pendingUploads";
    private readonly object gate = new();

    public PreferencePendingUploads(IPreferenceStore prefs) => store = prefs;

    public PendingUpload? Get(string path)
    {
        lock (gate) return All().GetValueOrDefault(path);
    }

    public void Set(string path, PendingUpload? entry)
    {
        lock (gate)
        {
            var all = All();
            if (entry == null) all.Remove(path); else all[path] = entry;
            // When the last entry goes, the key is set to null instead of holding an empty
            // dictionary.
            store.Set(Key, all.Count == 0 ? null : JsonSerializer.Serialize(all));
        }
    }

    Dictionary<string, PendingUpload> All()
    {
        // A missing or unparseable value reads as empty, so corrupt data is overwritten by the
        // next Set.
        try { return JsonSerializer.Deserialize<Dictionary<string, PendingUpload>>(store.Get(Key) ?? "") ?? new(); }
        catch (JsonException) { return new(); }
    }
}
