using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using Alletra.Core;
using Alletra.App.UI;

namespace Alletra.App.UI.Launch;

/// <summary>
/// The RECORDER → MAKER handoff. A recording's editor has a "Make a video" button; this
/// opens the creator with what the recording already knows — the product name and the copy you
/// wrote during it — rather than leaving you to retype it in the next window.
/// </summary>
internal static class LaunchEntry
{
    /// <summary>From a recording's folder. Prefills Brand with the product name and Story with the
    /// capture's own narration, and drafts a script from it.</summary>
    public static void FromRecording(string folder)
    {
        var brief = new LaunchBrief();
        var heard = new List<string>();
        try
        {
            var bundle = ProjectBundle.Load(folder);
            var name = bundle.Document.Name;
            // Default names starting "Recording" and empty names leave Product blank rather than
            // seed a placeholder.
            if (!name.StartsWith("Recording", StringComparison.OrdinalIgnoreCase) && name.Length > 0)
                brief.Product = name;
            // The capture's own narration — you've already said these words once on screen.
            heard = bundle.Document.Captions?.Select(c => c.Text).ToList() ?? new List<string>();
        }
        catch (Exception ex) when (ex is System.IO.IOException or JsonException) { System.Diagnostics.Debug.WriteLine(ex); /* still opens, just empty */ }
        // Opens on Story, since this handoff carries narration; a non-null brief replaces any open
        // creator that has no work running.
        LaunchCreatorWindow.Show(brief, CreatorStep.Story);
        // Model is read after Show, so the draft goes to the window just opened; nothing is
        // drafted without captions.
        if (heard.Count > 0) LaunchCreatorWindow.Model?.DraftFromRecording(heard, System.Array.Empty<string>());
    }
}
