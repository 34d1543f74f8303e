namespace Alletra.App;

using Microsoft.Win32;

using Alletra.Core;

/// <summary>
/// Keeps the version shown in the "Apps & features" entry in step with the copy that is
/// running. Does nothing when the registered folder is not this one (a dev build must not
/// touch an installed copy's entry).
/// </summary>
internal static class InstallRegistration
{
    /// <summary>The Uninstall root -- `ALLETRA_UNINSTALL_ROOT` mirrors the installer's test hook.</summary>
    private static string Root => Environment.GetEnvironmentVariable("ALLETRA_UNINSTALL_ROOT") is { Length: > 0 } r
        ? r : @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>`ALLETRA_INSTALL_APPID` overrides the installer's app id.</summary>
    private static string KeyName
    {
        get
        {
            var id = Environment.GetEnvironmentVariable("ALLETRA_INSTALL_APPID");
            return InstallInfo.UninstallKeyName(id is { Length: > 0 } ? id : "37602CA9-B448-47A4-A772-F850CE69F23A");
        }
    }

    /// <summary>Updates the entry's version when it names this folder; "current", "updated A -> B",
    /// or "none" when nothing was done (no entry, a different folder, denied).</summary>
    public static string Refresh()
    {
        try
        {
            // Opened writable up front, so a denied write surfaces here as one of the caught
            // exceptions and yields "none".
            using var key = Registry.CurrentUser.OpenSubKey($@"{Root}\{KeyName}", writable: true);
            if (key is null)
            {
                return "none";
            }

            // Only the entry whose InstallLocation is this running folder is touched; a copy run
            // from elsewhere leaves it alone.
            if (!InstallInfo.SameFolder(key.GetValue("InstallLocation") as string, AppContext.BaseDirectory))
            {
                return "none";
            }

            var version = Updates.ShortVersion;
            var old = key.GetValue("DisplayVersion") as string;
            // Equal versions need no write, so repeated starts do not rewrite the value.
            if (old == version)
            {
                return "current";
            }

            key.SetValue("DisplayVersion", version);
            // The old value may be null when the entry has no DisplayVersion yet, giving "updated
            // -> B".
            return $"updated {old} -> {version}";
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "none";
        }
    }
}
