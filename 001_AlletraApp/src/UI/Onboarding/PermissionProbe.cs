using Alletra.Core;
using Microsoft.Win32;

namespace Alletra.App.UI.Onboarding;

/// <summary>
/// One permission's state, read the way the OS only reveals it. The
/// desktop's capability store answers for Win32 and packaged builds
/// alike:
/// <c>HKCU\…\CapabilityAccessManager\ConsentStore\{capability}</c> whose
/// <c>Value</c> is <c>"Allow"</c> or <c>"Deny"</c>, plus
/// <c>NonPackaged</c> for unpackaged Win32 apps. Group policy answers
/// first, under <c>HKLM\…\AppPrivacy</c>. Consent is granted in Settings,
/// which this probe deep-links to on request.
/// </summary>
internal static class PermissionProbe
{
    private const string Consent = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// The fake-device hook: tests supply a state without touching the
    /// user's actual consent. <c>ALLETRA_PERMISSIONS=microphone=deny,camera=allow</c>.
    static readonly Dictionary<Kind, PermissionState> overrides =
        Parse(Environment.GetEnvironmentVariable("ALLETRA_PERMISSIONS"));

    public static PermissionState Read(Kind kind)
    {
        // Overrides are read once from the environment at type load and can change later through
        // Override; while one is set, the registry is never read.
        if (overrides.TryGetValue(kind, out var state)) return state;
        string capability = kind == Kind.Microphone ? "microphone" : "webcam";
        try
        {
            // A machine policy value of 2 denies access outright, whatever the user's own consent
            // says.
            using (var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy"))
                if (policy?.GetValue(kind == Kind.Microphone ? "LetAppsAccessMicrophone" : "LetAppsAccessCamera") is int forced)
                    if (forced == 2) return PermissionState.Denied;   // 2 = force deny
            // The packaged key is checked first, then the NonPackaged one beneath it; a deny in
            // either counts.
            foreach (string key in new[] { Consent + capability, Consent + capability + @"\NonPackaged" })
            {
                using var k = Registry.CurrentUser.OpenSubKey(key);
                if (Alletra.Core.PermissionStates.FromConsent(k?.GetValue("Value") as string) == PermissionState.Denied)
                    return PermissionState.Denied;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException) { }
        return PermissionState.Granted;   // no deny anywhere ⇒ not denied
    }

    /// Opens the right Settings page. Under test this only records the URI,
    /// so a run never takes over the screen.
    public static void OpenSettings(Kind kind)
        => Open(kind == Kind.Microphone ? @"ms-settings:privacy-microphone" : @"ms-settings:privacy-webcam");

    public static void Open(string uri)
    {
        // The URI is recorded before the test check, so tests can assert which page would have
        // opened.
        Opened = uri;
        if (UiTest.Active) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    public static string? Opened { get; private set; }

    public enum Kind { Microphone, Camera }

    public static void Override(Kind kind, PermissionState? state)
    {
        if (state is { } value) overrides[kind] = value;
        else overrides.Remove(kind);
    }

    private static Dictionary<Kind, PermissionState> Parse(string? spec)
    {
        var result = new Dictionary<Kind, PermissionState>();
        // Entries that cannot be parsed are dropped silently. Any value other than "deny", in any
        // case, counts as Allowed, and a later entry for the same kind wins.
        foreach (var part in (spec ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && Enum.TryParse(pair[0], true, out Kind kind))
                result[kind] = pair[1].Equals("deny", StringComparison.OrdinalIgnoreCase) ? PermissionState.Denied : PermissionState.Granted;
        }
        return result;
    }
}
