using Alletra.Core;

namespace Alletra.App.Render;

/// <summary>Where a clip's sound is on disk: in the project, or a "library:" sound rendered into a shared cache.</summary>
internal static class SoundFiles
{
    /// <summary>The cache of rendered library sounds, shared by every project.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Sounds");

    /// <summary>The clip's file, or null while it is not on disk (a library sound not yet rendered).</summary>
    public static string? PathOf(AudioClip clip, string bundleFolder)
    {
        var path = clip.File.StartsWith("library:", StringComparison.Ordinal)
            ? Path.Combine(Folder, clip.File["library:".Length..] + "-v2.wav")
            : Path.Combine(bundleFolder, clip.File);
        return File.Exists(path) ? path : null;
    }

    /// <summary>Renders every library sound the clips name that is not cached yet.</summary>
    public static void Ensure(List<AudioClip> clips)
    {
        foreach (var clip in clips)
            if (clip.File.StartsWith("library:", StringComparison.Ordinal))
                SoundLibrary.EnsureFile(Folder, clip.File["library:".Length..]);
    }
}
