using System;

namespace Alletra.Core;

/// <summary>How many Films a signed-out visitor may record, remembered across launches.</summary>
/// <remarks>
/// The count lives in preferences and is seeded once from the projects already on disk
/// (so using the app before this existed cannot be undone by quitting). Recordings made
/// while signed in count too, which makes revoking or bypassing the limit pointless.
/// </remarks>
public sealed class RecordingQuota
{
    private readonly IPreferenceStore _prefs;
    private readonly Func<int> _existingProjects;

    public RecordingQuota(IPreferenceStore prefs, Func<int> existingProjects)
    {
        _prefs = prefs;
        _existingProjects = existingProjects;
    }

    /// <summary>The free signed-out allowance.</summary>
    public const int SignedOutLimit = 3;

    private const string Key = "recordingsMade";

    /// <summary>Films already recorded on this device.</summary>
    public int Made
    {
        get
        {
            // A missing or unparsable value is replaced by the count of projects on disk and
            // written back, so the seeding happens once and later reads use the stored number.
            if (!int.TryParse(_prefs.Get(Key), out var made))
            {
                made = _existingProjects();
                _prefs.Set(Key, made.ToString());
            }
            return made;
        }
    }

    /// <summary>Free Films remaining before sign-in is required.</summary>
    public int Left => Math.Max(0, SignedOutLimit - Made);

    /// <summary>Counts one more Film.</summary>
    public void Recorded() => _prefs.Set(Key, (Made + 1).ToString());

    /// <summary>Whether another Film may be recorded, prompting for sign-in if not.</summary>
    public bool MayRecord(Cloud cloud, Billing billing)
    {
        // Recording is refused only when the service is ready, nobody is signed in, no session is
        // saved and the allowance is used up; a saved session or a service not yet ready lets the
        // recording through.
        if (cloud.IsSignedIn || cloud.HasSavedSession || !cloud.IsReady || Made < SignedOutLimit)
        {
            return true;
        }
        // Setting the upgrade reason is what prompts for sign-in; the caller only sees false.
        billing.Upgrade = new UpgradeReason.SignInToRecord();
        return false;
    }
}
