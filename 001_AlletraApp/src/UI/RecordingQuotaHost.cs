using Alletra.Core;
using Alletra.App.Claude;

namespace Alletra.App.UI;

// Hosts the runtime recording quota, created on first read.
internal static class RecordingQuotaHost
{
    private static RecordingQuota? quota;
    // existing local projects are not counted yet; the cap alone decides
    public static RecordingQuota Quota =>
        quota ??= new RecordingQuota(new SettingsPreferences(), ExistingProjects);

    /// <summary>
    /// Always zero, so only the cap limits recording.
    /// </summary>
    private static int ExistingProjects() => 0;

    public static int Left => Quota.Left;
}
