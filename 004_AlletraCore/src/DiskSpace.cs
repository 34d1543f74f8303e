/*
 * Checks free space on the drive that holds a path, formats byte counts, estimates how much space
 * an export needs, and turns disk-full exceptions into a message. Describe chains these: it calls
 * Free on the failing path's folder and Format on the result. When Fake is set, it overrides Free
 * for every caller.
 */
namespace Alletra.Core;

using System.Globalization;

public static class DiskSpace
{
    /// <summary>
    /// Decimal bytes: 3 GB and 1 GB.
    /// </summary>
    public const long MinimumToRecord = 3_000_000_000L;
    public const long StopRecordingBelow = 1_000_000_000L;

    /// <summary>
    /// When set, Free returns this value for any path without touching the disk.
    /// </summary>
    public static long? Fake { get; set; }

    public static long? Free(string path)
    {
        if (Fake is { } f)
        {
            return f;
        }
        try
        {
            var folder = Path.GetFullPath(path);
            // Walks up to the nearest existing ancestor, so an output folder that does not exist
            // yet still resolves to its drive.
            while (!Directory.Exists(folder))
            {
                var parent = Path.GetDirectoryName(folder);
                if (string.IsNullOrEmpty(parent))
                {
                    break;
                }
                folder = parent;
            }
            var drive = new DriveInfo(Path.GetPathRoot(folder)!);
            return drive.AvailableFreeSpace;
        }
        catch (Exception e) when (
            e is IOException or ArgumentException or UnauthorizedAccessException
              or NotSupportedException)
        {
            return null;
        }
    }

    public static string Format(long bytes)
    {
        // Decimal units: 1_500_000_000 gives "1.5 GB". 999_999 gives "1000 KB", because 999.999
        // rounds up.
        return bytes >= 1_000_000_000
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e9:0.0} GB")
            : bytes >= 1_000_000
            ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e6:0} MB")
            : string.Create(CultureInfo.InvariantCulture, $"{bytes / 1000.0:0} KB");
    }

    /// <summary>
    /// Adds a 20% margin plus 200 MB: an estimate of 1e9 with copies 2 gives 2.4e9 + 2e8 = 2.6e9.
    /// </summary>
    public static long Needed(double estimated, int copies = 1) =>
        (long)(estimated * copies * 1.2) + 200_000_000;

    public static string? Describe(Exception error, string path)
    {
        var full = false;
        for (var current = error; current != null && !full; current = current.InnerException)
        {
            var hr = current.HResult;
            // Matches two HRESULT codes or the message text, and walks the inner exceptions until
            // one matches.
            var hits = hr == unchecked((int)0x80070070) || hr == unchecked((int)0x80070027)
                || current.Message.Contains("disk full", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("not enough space", StringComparison.OrdinalIgnoreCase);
            full = hits;
        }
        if (!full)
        {
            return null;
        }
        // Looks up free space for the file's folder. When Free returns null, the message leaves
        // out the amount.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
        var free = Free(folder);
        var space = free is { } f ? $" ({Format(f)} free)" : "";
        return $"The disk ran out of space{space}. Free up some space or export to another drive, then try again.";
    }
}
