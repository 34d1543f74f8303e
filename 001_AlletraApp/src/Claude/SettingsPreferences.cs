using Alletra.App;
using Alletra.Core;

namespace Alletra.App.Claude;

/// <summary>
/// Small unprotected toggles, kept in the app's local settings.
/// </summary>
internal sealed class SettingsPreferences : IPreferenceStore
{
    /// <summary>
    /// Values are stored unprotected, so no secret belongs here.
    /// </summary>
    public string? Get(string key) => Settings.Get<string?>(key);

    public void Set(string key, string? value) => Settings.Set(key, value);
}
