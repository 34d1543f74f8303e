namespace Alletra.Core;

/// <summary>The sounds alletra ships with, rendered by its own synthesizer: ready-made tracks and effects with no assets to bundle.
/// A clip references one as 'File' = "library:&lt;id&gt;" and its WAV is rendered once, into the cache.</summary>
public static class SoundLibrary
{
    /// <summary>
    /// Length is in seconds and is the length the synthesizer renders.
    /// </summary>
    public sealed record Item(string Id, string Name, AudioKind Kind, string Symbol, double Length, string Detail = "");

    public static readonly System.Collections.Generic.IReadOnlyList<Item> Effects =
    [
        new("whoosh", "Whoosh", AudioKind.Effect, "wind", 0.7),
        new("swoosh-up", "Rise", AudioKind.Effect, "arrow.up.right", 1.2),
        new("pop", "Pop", AudioKind.Effect, "circle.fill", 0.25),
        new("ding", "Ding", AudioKind.Effect, "bell", 1.4),
        new("success", "Success", AudioKind.Effect, "checkmark.seal", 1.2),
        new("click", "Click", AudioKind.Effect, "cursorarrow.click", 0.12),
        new("typing", "Typing", AudioKind.Effect, "keyboard", 2),
        new("impact", "Boom", AudioKind.Effect, "burst", 1.6),
        new("shutter", "Shutter", AudioKind.Effect, "camera", 0.35),
        new("sparkle", "Sparkle", AudioKind.Effect, "sparkles", 1.3),
        new("notify", "Notify", AudioKind.Effect, "app.badge", 0.8),
        new("error", "Uh-oh", AudioKind.Effect, "xmark.octagon", 0.6),
    ];

    public static readonly System.Collections.Generic.IReadOnlyList<Item> Music =
    [
        // The launch drive: a multi-section track - build, full beat, breakdown, drop.
        new("bed-drive", "Launch Drive", AudioKind.Music, "bolt.horizontal", 64.9, "Electronic · 122 BPM · build & drop"),
        new("bed-focus", "Calm Focus", AudioKind.Music, "leaf", 32, "Ambient · 80 BPM"),
        new("bed-launch", "Launch Day", AudioKind.Music, "paperplane", 32.5, "Upbeat · 118 BPM"),
        new("bed-lofi", "Desk Lo-fi", AudioKind.Music, "cup.and.saucer", 32, "Lo-fi · 75 BPM"),
        new("bed-bright", "Bright Idea", AudioKind.Music, "lightbulb", 28.8, "Corporate · 100 BPM"),
    ];

    /// <summary>
    /// Effects are searched before Music, so an id in both lists resolves to the effect.
    /// </summary>
    public static Item? Find(string id) => Effects.Concat(Music).FirstOrDefault(i => i.Id == id);

    /// <summary>The library clip's WAV on disk, rendered on first use.</summary>
    public static string? EnsureFile(string folder, string id)
    {
        // Returns null for an unknown id and never creates a file for it.
        var item = Find(id);
        if (item == null) return null;
        Directory.CreateDirectory(folder);
        // The "-v2" suffix is part of the cache key, so files under any other name are never read.
        var path = Path.Combine(folder, id + "-v2.wav");
        // Rendered the first time it is needed and cached after.
        if (!File.Exists(path))
        {
            // bed-drive gets its own arranger at 122 BPM. Every other id is rendered by kind at
            // its listed length.
            var mix = id switch
            {
                // The launch drive's own multi-section arrangement.
                "bed-drive" => MusicSynth.LaunchDrive(122),
                _ => item.Kind == AudioKind.Music ? Synth.Music(id, item.Length) : Synth.Effect(id, item.Length),
            };
            // The WAV is written to a ".part" file and only then moved into place.
            var tmp = path + ".part";
            File.WriteAllBytes(tmp, Synth.Wav(mix));
            File.Move(tmp, path, overwrite: true);   // rename once complete - a player never reads a half-written WAV
        }
        return path;
    }

    /// <summary>Absolute file for a clip's source, resolving library sounds from the cache.</summary>
    public static string PathFor(AudioClip clip, string bundleFolder, string libraryFolder) =>
        clip.File.StartsWith("library:", StringComparison.Ordinal) ? EnsureFile(libraryFolder, clip.File["library:".Length..])!
                                                                   : Path.Combine(bundleFolder, clip.File);
}
