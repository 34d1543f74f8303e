using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Alletra.Core;
using Alletra.App.Render;
using Windows.Graphics.Imaging;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Alletra.App.Editor;

/// Importing visual media: the copy into the project's media folder, and the one metadata
/// probe that pins the aspect before anything else sizes the clip.
internal static class MediaImport
{
    public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff" };
    public static readonly string[] VideoExtensions = { ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".webm" };
    // .mp4 and .mov count as audio too: a clip with a soundtrack is the common case.
    public static readonly string[] AudioExtensions = { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg", ".wma", ".aif", ".aiff", ".mp4", ".mov" };

    /// <summary>
    /// Extensions are compared lower-cased, so ".MP4" and ".mp4" match alike.
    /// </summary>
    public static bool IsAudio(string path) => AudioExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    public static bool IsVideo(string path) => VideoExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
    /// <summary>
    /// Media here means visual only: audio-only files such as .mp3 are not media, though .mp4 and
    /// .mov are both.
    /// </summary>
    public static bool IsMedia(string path) => IsImage(path) || IsVideo(path);

    public static string MediaFolder(string projectFolder) => Path.Combine(projectFolder, "media");

    /// The project's media library - every media file already in the media folder, hidden
    /// files skipped, newest first.
    public static List<string> Library(string projectFolder)
    {
        var dir = MediaFolder(projectFolder);
        // A project that never imported anything has no media folder yet; that reads as an empty
        // library, not an error.
        if (!Directory.Exists(dir)) return new();
        return Directory.EnumerateFiles(dir)
            .Where(f => !Path.GetFileName(f).StartsWith('.') && IsMedia(f))
            .OrderByDescending(File.GetCreationTimeUtc).ToList();
    }

    /// <summary>Probe a file and build its source entry. Videos are read off the calling
    /// thread. Returns null when the file is neither an image nor a video, or when it could
    /// not be read.</summary>
    public static async Task<MediaSource?> ProbeAsync(string localPath, string projectFolder)
    {
        // Stored paths are relative with forward slashes, so a copied or moved project folder
        // still resolves its media.
        var rel = Path.GetRelativePath(projectFolder, localPath).Replace('\\', '/');
        try
        {
            if (IsImage(localPath))
            {
                using var stream = File.OpenRead(localPath);
                // Oriented sizes already account for EXIF rotation, so a portrait photo shot
                // sideways reports portrait dimensions.
                var decoder = await BitmapDecoder.CreateAsync(stream.AsRandomAccessStream());
                return new MediaSource
                {
                    File = rel, IsVideo = false,
                    NaturalSize = new Size(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight),
                };
            }
            if (IsVideo(localPath))
            {
                // Opening a video reader is slow and blocking, so it runs on a pool thread rather
                // than the caller's.
                return await Task.Run(() =>
                {
                    using var reader = new VideoReader(localPath);
                    var rot = reader.Rotation;
                    // A quarter-turned clip shows with its width and height swapped.
                    var size = (rot % 2 == 1) ? new Size(reader.Height, reader.Width)
                                              : new Size(reader.Width, reader.Height);
                    return new MediaSource
                    {
                        File = rel, IsVideo = true,
                        NaturalSize = size,
                        Rotation = rot,
                        SourceDuration = reader.Duration,
                    };
                });
            }
        }
        catch (Exception e)
        {
            // Any failure, including an unreadable or corrupt file, is logged and yields null
            // rather than throwing to the caller.
            CrashLog.Write("media probe", e, localPath);
            return null;
        }
        // Reached for files that are neither image nor video, such as audio-only files.
        return null;
    }

    /// Copy a file into the project's media folder so the project stays portable on its own.
    public static async Task<string> CopyIntoProjectAsync(string path, string projectFolder)
    {
        var dir = MediaFolder(projectFolder);
        Directory.CreateDirectory(dir);
        // Only a file directly in the media folder is reused; one in a subfolder of it is copied
        // again.
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is var parent
            && string.Equals(parent, Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
            return path;   // already inside the project
        // A six-character random prefix keeps two imports with the same file name from colliding,
        // since File.Copy here does not overwrite.
        var name = Guid.NewGuid().ToString("N")[..6] + "-" + Path.GetFileName(path);
        var local = Path.Combine(dir, name);
        await Task.Run(() => File.Copy(path, local));
        return local;
    }
}

/// A saved style look: a StyleConfig under a name, its own file in a shared folder, so a look
/// made for one project opens on the next.
internal sealed class Preset
{
    public string Name { get; set; } = "";
    public StyleConfig Style { get; set; } = new();

    /// Where presets live - shared across every project: a look is a taste, not a document.
    public static string Folder
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("ALLETRA_PRESETS");
            // An empty ALLETRA_PRESETS counts as unset and falls back to local app data.
            var p = env is { Length: > 0 } ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "Presets");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// Every saved look, in name order; a file that can't be read is left out.
    public static List<Preset> All()
    {
        var looks = new List<Preset>();
        foreach (var file in Directory.EnumerateFiles(Folder, "*.mazicpreset"))
        {
            try
            {
                if (System.Text.Json.JsonSerializer.Deserialize<Preset>(File.ReadAllText(file), AlletraJson.Compact) is { } look)
                    looks.Add(look);
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { }
        }
        return looks.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// Save under the look's own name.
    public void Save()
    {
        // Invalid file-name characters become dashes, so two names differing only in such
        // characters save to the same file and the later one replaces the earlier.
        var safe = new string(Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
        File.WriteAllText(Path.Combine(Folder, safe + ".mazicpreset"),
            System.Text.Json.JsonSerializer.Serialize(this, AlletraJson.Compact));
    }
}
