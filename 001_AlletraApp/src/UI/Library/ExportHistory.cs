using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Alletra.App.UI.Library;

/// <summary>The newest export of every project.</summary>
/// <remarks>Keyed by the project folder's full path.</remarks>
internal static class ExportHistory {
    private const string Key = "exportHistory";

    private static Dictionary<string, string> Load() {
        // Missing or unreadable stored JSON starts from an empty map instead of throwing.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(Settings.Get(Key, "{}")) ?? new(); }
        catch (Exception) { return new(); }
    }

    public static void Record(string projectFolder, string file) {
        var all = Load();
        // A full-path key lets different spellings of one folder match; the newer export replaces
        // the older one.
        all[Path.GetFullPath(projectFolder)] = file;
        Settings.Set(Key, JsonSerializer.Serialize(all));
    }

    /// <summary>The project's newest export, if it is still where that export left it.</summary>
    public static string? Last(string projectFolder) =>
        Load().TryGetValue(Path.GetFullPath(projectFolder), out var file) && File.Exists(file) ? file : null;
}
