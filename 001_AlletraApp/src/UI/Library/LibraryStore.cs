using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LayoutKind = System.Runtime.InteropServices.LayoutKind;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.Interop;
using Alletra.App.Recording;
using Alletra.App.Render;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Windows.Storage.Streams;

namespace Alletra.App.UI.Library;

/// <summary>
/// Reads the saved-takes folder for the Library page. Project metadata lives on disk, and calculating a
/// recording's length means decoding it, so that last number is cached under %LOCALAPPDATA%; rows show 0:00
/// until the first calculation finishes.
/// </summary>
internal static class LibraryStore
{
    private static readonly string CacheFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "library-cache.json");

    private static readonly object gate = new();
    private static Dictionary<string, double>? durations;

    /// <summary>Raised from the background pass once a take's thumbnail has been made, with its duration.</summary>
    public static event Action<string, double>? ThumbnailReady;

    public static string Folder => RecordingSession.ProjectsFolder;

    /// <summary>
    /// Every readable project in the takes folder, newest first. A folder whose project.json will not parse
    /// is left out rather than listed half-working: its name alone cannot say what was recorded.
    /// </summary>
    public static List<ProjectSummary> Load()
    {
        // A missing takes folder yields an empty list rather than an exception, so a first run
        // shows an empty library.
        var projects = new List<ProjectSummary>();
        if (!Directory.Exists(Folder)) return projects;
        foreach (var path in Directory.EnumerateDirectories(Folder, "*.alletra"))
        {
            var summary = LoadOne(path);
            if (summary != null) projects.Add(summary);
        }
        // CreatedAt is already local time here, so the order matches the dates shown in the rows.
        return projects.OrderByDescending(p => p.CreatedAt).ToList();
    }

    /// <summary>One project from its project.json, or null when the file is unreadable.</summary>
    public static ProjectSummary? LoadOne(string folder)
    {
        try
        {
            var project = Path.Combine(folder, "project.json");
            if (!File.Exists(project)) return null;
            var document = ProjectBundle.ReadDocument(folder);
            var known = KnownDuration(folder);
            // Slices, when present, give the edited output length; only a project without slices
            // falls back to the cached video duration, which is 0 until the background pass has
            // measured it.
            var length = document.Slices is { Count: > 0 } s ? s.Sum(x => x.OutputDuration) : known;
            var hasVideo = VideoPath(folder) != null;
            return new ProjectSummary(folder,
                string.IsNullOrWhiteSpace(document.Name) ? Path.GetFileName(folder) : document.Name,
                document.CreatedAt.ToLocalTime(), length, document.Launch is not null, hasVideo,
                File.Exists(Path.Combine(folder, "cloud.json")) ? CloudLink.Load(folder).ProjectId : null);
        }
        catch (Exception) { return null; }
    }

    /// <summary>The take's video, MP4 or MOV.</summary>
    private static string? VideoPath(string folder)
    {
        foreach (var name in new[] { "recording.mp4", "recording.mov" })
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    private static double KnownDuration(string folder)
    {
        lock (gate)
        {
            // The cache is read from disk once, on first use, and kept in memory afterwards; every
            // later change goes through Remember.
            durations ??= ReadCache();
            return durations.TryGetValue(folder, out var d) ? d : 0;
        }
    }

    /// <summary>Same as KnownDuration, for callers that already hold the gate.</summary>
    private static double KnownDurationUnlocked(string folder)
    {
        durations ??= ReadCache();
        return durations.TryGetValue(folder, out var d) ? d : 0;
    }

    private static Dictionary<string, double> ReadCache()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(CacheFile)) is JsonObject o)
                return o.ToDictionary(p => p.Key, p => p.Value?.GetValue<double>() ?? 0);
        }
        catch (Exception) { }
        // A missing or corrupt cache file starts an empty cache; durations are recalculated and
        // the file is rewritten on the next Remember.
        return new();
    }

    private static void Remember(string folder, double duration)
    {
        lock (gate)
        {
            durations ??= ReadCache();
            durations[folder] = duration;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
                // The whole dictionary is rewritten under the gate, so two passes cannot
                // interleave their writes to the file.
                File.WriteAllText(CacheFile, JsonSerializer.Serialize(durations));
            }
            catch (IOException) { }
        }
    }

    /// <summary>Queue thumbnails and durations for projects that lack them; only one pass decodes at a time.</summary>
    public static void EnsureThumbnails(IEnumerable<ProjectSummary> projects)
    {
        lock (gate)
        {
            foreach (var p in projects)
            {
                if (!p.HasVideo) continue;
                // A take is skipped only when both the thumbnail and a positive duration exist; if
                // either is missing, it is decoded again.
                if (p.HasThumbnail && KnownDurationUnlocked(p.Folder) > 0) continue;
                // queued keeps a folder that is already waiting or being decoded from entering the
                // queue a second time.
                if (queued.Add(p.Folder)) thumbQueue.Enqueue(p.Folder);
            }
            // The working flag is set under the gate, so at most one thread runs Work, however
            // many callers arrive at once.
            if (working || thumbQueue.Count == 0) return;
            working = true;
        }
        new System.Threading.Thread(Work) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "Alletra thumbnails" }.Start();
    }

    private static bool working;

    private static void Work()
    {
        while (true)
        {
            string folder;
            lock (gate)
            {
                // working is cleared under the same lock that checks the queue, so a folder
                // enqueued at that moment either gets picked up here or starts a new thread.
                if (thumbQueue.Count == 0)
                {
                    working = false;
                    break;
                }
                folder = thumbQueue.Dequeue();
            }
            try
            {
                var duration = MakeThumbnail(folder);
                // A zero duration is not cached, so a take with no readable video is tried again
                // on a later pass.
                if (duration > 0) Remember(folder, duration);
                ThumbnailReady?.Invoke(folder, duration);
            }
            catch (Exception) { }
            finally
            {
                // The folder is removed from queued only after it has been processed, so a call
                // made during decoding cannot queue it again.
                lock (gate) queued.Remove(folder);
            }
        }
    }

    /// <summary>Tell the library a take's tile needs to be looked at again.</summary>
    public static void NotifyChanged(string folder) => Changed?.Invoke(folder);
    public static event Action<string>? Changed;

    // One background pass works through this queue; queued keeps a folder from being queued twice.
    // EnsureThumbnail can be called directly so a screen that has the take in hand need not wait for the pass.
    private static readonly Queue<string> thumbQueue = new();
    private static readonly HashSet<string> queued = new();

    /// <summary>Make one project's thumbnail synchronously: returns once the file is written or the attempt failed.</summary>
    public static void EnsureThumbnail(string folder)
    {
        try { MakeThumbnail(folder); } catch (Exception) { }
    }

    /// <summary>
    /// Writes thumbnail.jpg from a frame near the start of the take's video when it is missing, and returns the
    /// video's duration (0 when the take has no video).
    /// </summary>
    private static double MakeThumbnail(string folder)
    {
        var video = VideoPath(folder);
        if (video == null) return 0;
        using var reader = new VideoReader(video);
        var thumbnail = Path.Combine(folder, "thumbnail.jpg");
        if (!File.Exists(thumbnail))
        {
            // The seek goes to 1 second, or halfway through a take shorter than 2 seconds; for
            // example, a 1.5 s take is sampled at 0.75 s.
            reader.Seek(Math.Min(1, reader.Duration / 2));   // a little in, in case frame zero is black
            var device = Graphics.Shared.Canvas;
            using var bitmap = Graphics.WrapBitmap(device, Graphics.SurfaceFrom(reader.Frame));
            // The longer side is capped at 640 and small videos are never upscaled: 1920x1080
            // gives scale 1/3, so 640x360.
            var scale = Math.Min(1.0, 640.0 / Math.Max(reader.Width, reader.Height));
            // The floor of 2 pixels keeps a very thin video from producing a zero-sized render
            // target.
            var w = Math.Max(2, (int)(reader.Width * scale));
            var h = Math.Max(2, (int)(reader.Height * scale));
            using var target = new CanvasRenderTarget(device, w, h, 96);
            using (var session = target.CreateDrawingSession())
                session.DrawImage(bitmap, new Windows.Foundation.Rect(0, 0, w, h), new Windows.Foundation.Rect(0, 0, reader.Width, reader.Height),
                    1, CanvasImageInterpolation.HighQualityCubic);
            // Written to a temporary file and moved into place, so a row binding meanwhile never opens a half-written JPEG.
            var temp = thumbnail + ".tmp";
            using (var stream = File.Create(temp))
                target.SaveAsync(stream.AsRandomAccessStream(), CanvasBitmapFileFormat.Jpeg, 0.8f).AsTask().GetAwaiter().GetResult();
            File.Move(temp, thumbnail, overwrite: true);
        }
        return reader.Duration;
    }

    /// <summary>Sends the folders to the Recycle Bin through the shell, without prompts or error dialogs.</summary>
    public static bool MoveToRecycleBin(IEnumerable<string> folders)
    {
        // pFrom is a list of paths ending in a double null.
        var from = string.Join("\0", folders) + "\0\0";
        // FOF_ALLOWUNDO is what makes FO_DELETE use the Recycle Bin rather than deleting
        // permanently; the other flags suppress the confirmation, error and progress UI.
        var op = new SHFILEOPSTRUCT { wFunc = FO_DELETE, pFrom = from, fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT };
        // The call can return 0 even when the user cancelled part of the operation, so
        // fAnyOperationsAborted must also be checked.
        return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    /// <summary>
    /// The field order and types must match the native SHFILEOPSTRUCTW layout, since the struct is
    /// passed by reference to shell32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    public static void ShowInExplorer(string folder) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{folder}\"") { UseShellExecute = true });
}
