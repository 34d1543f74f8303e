using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.Core;

namespace Alletra.App;

/// <summary>
/// Preferences shared by the recorder's options panel and the project inspector.
///
/// Neither surface owns them — both read and write the same store, so changing a setting
/// in one place is immediately true in the other. Everything is saved where it changes.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// A non-empty ALLETRA_SETTINGS replaces the default path under LocalApplicationData; an empty
    /// one is ignored.
    /// </summary>
    static readonly string File = Environment.GetEnvironmentVariable("ALLETRA_SETTINGS") is { Length: > 0 } overridden
        ? overridden
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Alletra", "settings.json");
    static readonly object gate = new();
    static JsonObject values;

    static JsonObject Values
    {
        get
        {
            // Loaded once and kept; later changes to the file on disk are not read again.
            if (values != null) return values;
            // The main file, then the copy before it: a write that fails part-way leaves the
            // old file whole.
            foreach (var path in new[] { File, File + ".bak" })
            {
                // Unreadable, missing or non-object JSON all fall through to the next path.
                try { values = JsonNode.Parse(System.IO.File.ReadAllText(path)) as JsonObject; }
                catch { }
                if (values != null) break;
            }
            // With neither file usable, settings start empty and every getter returns its
            // fallback.
            return values ??= [];
        }
    }

    public static T Get<T>(string key, T fallback = default)
    {
        lock (gate)
        {
            // A stored value of the wrong type also returns the fallback rather than throwing.
            try { return Values[key] is { } node ? node.GetValue<T>() : fallback; }
            catch { return fallback; }
        }
    }

    public static bool Has(string key) { lock (gate) return Values.ContainsKey(key); }

    public static void Remove(string key)
    {
        lock (gate)
        {
            // Removing a key that isn't there doesn't touch the file.
            if (!Values.Remove(key)) return;
            Write();
        }
    }

    static void Write()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File));
            // Write the copy first and only then put it in place — replacing the file in one
            // move means there is no moment at which it exists but is half-written.
            var next = File + ".tmp";
            using (var stream = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var bytes = new System.Text.UTF8Encoding(false)
                    .GetBytes(Values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            // Keep the file that was there as the backup and put the new one in its place.
            if (!System.IO.File.Exists(File)) { System.IO.File.Move(next, File); return; }
            try { System.IO.File.Replace(next, File, File + ".bak", ignoreMetadataErrors: true); }
            catch (IOException) { System.IO.File.Copy(File, File + ".bak", overwrite: true); System.IO.File.Move(next, File, overwrite: true); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static void Set<T>(string key, T value)
    {
        lock (gate)
        {
            // Setting null stores a JSON null, which Get then treats as absent and answers with
            // the fallback.
            Values[key] = System.Text.Json.Nodes.JsonValue.Create(value);
            // Written under the lock, so two saves never interleave in the temporary file.
            Write();
        }
    }

    // ------------------------------------------------------------ named accessors

    /// <summary>The zoom level that "auto" zoom uses.</summary>
    public static double AutoZoomLevel { get => Get("autoZoomLevel", 2.0); set => Set("autoZoomLevel", value); }

    public static int Countdown { get => Get("countdown", 3); set => Set("countdown", value); }
    public static string Microphone { get => Get<string>("microphone", null); set => Set("microphone", value); }
    public static bool RecordMicrophone { get => Get("recordMicrophone", true); set => Set("recordMicrophone", value); }
    public static bool RecordSystemAudio { get => Get("recordSystemAudio", true); set => Set("recordSystemAudio", value); }
    /// <summary>Off by default.</summary>
    public static bool CaptureKeys { get => Get("captureKeys", false); set => Set("captureKeys", value); }
    public static bool HighlightArea { get => Get("highlightArea", true); set => Set("highlightArea", value); }
    /// <summary>Transcription while recording. On by default.</summary>
    public static bool LiveTranscription { get => Get("liveTranscription", true); set => Set("liveTranscription", value); }
    /// <summary>Hide the Desktop's own icons while recording (the wallpaper stays), restoring
    /// them when the recording is finished. Off by default.</summary>
    public static bool HideDesktopIcons { get => Get("hideDesktopIcons", false); set => Set("hideDesktopIcons", value); }

    /// <summary>The camera shown in the webcam bubble; null = none.</summary>
    public static string Camera { get => Get<string>("camera", null); set => Set("camera", value); }
    public static bool CameraPreviewHidden { get => Get("cameraPreviewHidden", false); set => Set("cameraPreviewHidden", value); }

    /// <summary>What the app opens with — the library, or the recorder.</summary>
    public static bool LaunchOpensRecorder
    {
        // Any stored value other than "recorder" means the library.
        get => Get("launchOpens", "start") == "recorder";
        set => Set("launchOpens", value ? "recorder" : "start");
    }

    public static double SidebarWidth { get => Get("sidebarWidth", 320.0); set => Set("sidebarWidth", value); }
    public static double TimelineHeaderWidth { get => Get("timelineHeaderWidth", 150.0); set => Set("timelineHeaderWidth", value); }
}
