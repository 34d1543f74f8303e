using Alletra.Core;

namespace Alletra.App.Render;

/// <summary>
/// One <see cref="AudioReader"/> per sound id and file, reused across calls;
/// readers no longer asked for are disposed.
/// </summary>
internal sealed class SoundBank : IDisposable
{
    /// <summary>
    /// Keyed by both id and path, so the same id pointing at a new file opens a fresh reader.
    /// </summary>
    private readonly Dictionary<(Guid, string), AudioReader> readers = new();

    public List<(SoundSpec Spec, IAudioSource Source)> Open(IEnumerable<SoundSpec> specs)
    {
        var keep = new HashSet<(Guid, string)>();
        var result = new List<(SoundSpec, IAudioSource)>();
        foreach (var sound in specs)
        {
            var key = (sound.Id, sound.Path);
            // Duplicate specs with the same key share one reader and both appear in the result.
            if (!readers.TryGetValue(key, out var reader))
            {
                var opened = AudioReader.Open(sound.Path, 0);
                if (opened is null) continue;              // missing file is skipped
                reader = readers[key] = opened;
            }
            keep.Add(key);
            result.Add((sound, reader));
        }
        // Keys not seen in this call are disposed and dropped; an empty spec list releases every
        // reader. Skipped missing files are never kept.
        foreach (var stale in readers.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            readers[stale].Dispose();
            readers.Remove(stale);
        }
        return result;
    }

    public void Dispose()
    {
        foreach (var r in readers.Values) r.Dispose();
        readers.Clear();
    }
}
