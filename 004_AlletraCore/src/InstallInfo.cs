using System;
using System.IO;

namespace Alletra.Core;

/// <summary>Values that tie our installation to its uninstall entry.
///
/// The id here must match the AppId literal in alletra-installer.cs: Inno Setup registers
/// itself at HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\{appId}_is1 and
/// records the folder it copied us to in InstallLocation. That pair is how the app proves,
/// from its own Registry, that it is the installed build rather than a copy someone dropped
/// next to one.</summary>
public static class InstallInfo
{
    /// <summary>
    /// Kept without braces, because UninstallKeyName adds them; a braced value here would give a
    /// key name with doubled braces.
    /// </summary>
    public const string AppId = "37602CA9-B448-47A4-A772-F850CE69F23A";

    /// <summary>The uninstall entry's key name. Inno appends _is1 to the braced GUID.</summary>
    public static string UninstallKeyName(string appId = AppId) => "{" + appId + "}_is1";

    /// <summary>Compares two directory strings case-insensitively after normalising separators
    /// and any trailing slash, false on anything that isn't a path.</summary>
    public static bool SameFolder(string a, string b)
    {
        // GetFullPath resolves a relative path against the process's current directory and
        // collapses "..", so "C:\App\..\App\" and "c:/app" compare equal.
        static string Clean(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');
        // Null or blank paths are rejected here, before GetFullPath can throw on them.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        try { return string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (
            e is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }
}
