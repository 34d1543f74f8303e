using System;
using System.Linq;

namespace Alletra.Core;

/// <summary>What the updater knows, as far as the interface is concerned.
///
/// A check's reply can arrive after the version is already downloaded, so an answer about
/// a version already held is turned away instead of rewriting the stage.</summary>
public sealed class UpdateTracker
{
    /// <summary>
    /// Leaving Ready only happens through Found for another version or through Failed.
    /// </summary>
    public UpdateStage Stage { get; private set; } = UpdateStage.None;

    /// <summary>The version a check found or a download holds.</summary>
    public string? Version { get; private set; }

    /// <summary>The version the policy forces through, held apart from a check so the two
    /// can't overwrite each other.</summary>
    public string? Required { get; private set; }

    /// <summary>A check answered with a newer version. A download already finished
    /// for that version has the answer, so this loses to it.</summary>
    public void Found(string version)
    {
        // A repeated answer for the version already downloaded is ignored. A different version
        // replaces Ready with Available.
        if (Stage == UpdateStage.Ready && Version == version) return;
        (Stage, Version) = (UpdateStage.Available, version);
    }

    /// <summary>Nothing in the appcast is ahead now. A finished download is kept.</summary>
    public void NotFound()
    {
        // Version stays null while Stage is None, so Shown falls back to Required.
        if (Stage == UpdateStage.Ready) return;   // about to restart; nothing left to say
        (Stage, Version) = (UpdateStage.None, null);
    }

    /// <summary>
    /// Unconditional: any version becomes Ready, replacing whatever a check found.
    /// </summary>
    public void Downloaded(string version) => (Stage, Version) = (UpdateStage.Ready, version);

    /// <summary>The download held for <paramref name="version"/> failed: drop back to the
    /// offer. A failure for any other version changes nothing.</summary>
    public void Failed(string version)
    {
        // The version is kept so the same offer is shown again after the failure.
        if (Stage == UpdateStage.Ready && Version == version)
            (Stage, Version) = (UpdateStage.Available, version);
    }

    /// <summary>The version the policy forces through, held apart from a check's answer.</summary>
    public void SetRequired(string? version) => Required = version;

    /// <summary>The version the panel shows and the status line reports, the same one. A found
    /// or downloaded version takes precedence over the required one.</summary>
    public string? Shown => Stage != UpdateStage.None ? Version : Required;
}
