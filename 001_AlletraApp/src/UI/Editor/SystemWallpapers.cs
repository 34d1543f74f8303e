using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alletra.App.UI.Editor;

/// <summary>Stock Windows wallpaper collections — already installed on every machine, so
/// Presets can offer real photo wallpapers with no bundled assets. One thumbnail per scene
/// (the size suffix differs per frame and per origin, but the file name prefix doesn't).</summary>
internal static class SystemWallpapers
{
    /// <summary>
    /// Cached for the life of the process after the first call, including an empty result, so
    /// installing wallpapers later needs a restart to show up.
    /// </summary>
    private static List<string>? found;

    public static List<string> Find()
    {
        if (found != null) return found;
        var files = new List<string>();
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (var dir in new[] { Path.Combine(windows, "Web", "4K", "Wallpaper"), Path.Combine(windows, "Web", "Wallpaper") })
            {
                if (!Directory.Exists(dir)) continue;
                // Sorted per folder so the group order, and therefore which scenes survive the cap
                // of 24, stays stable between runs.
                files.AddRange(Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .Where(f => !f.Contains("Spotlight", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (Exception) { }
        // Grouping key is the name before the first underscore plus the parent folder name, so
        // "img0_1920x1200.jpg" and "img0_3840x2160.jpg" in one folder count as one scene. The
        // largest file in each group is kept as the highest resolution.
        found = files.GroupBy(f => Path.GetFileNameWithoutExtension(f).Split('_')[0].ToLowerInvariant() + Path.GetFileName(Path.GetDirectoryName(f)))
            .Select(g => g.OrderByDescending(f => new FileInfo(f).Length).First()).Take(24).ToList();
        return found;
    }
}
