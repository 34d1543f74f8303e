using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>One sound in the Audio lane: a track of its own, anchored at a start time, with its own gain and fades.
/// Identity rides on the FILE: a BUNDLED file is its relative name; a LIBRARY file is "library:&lt;id&gt;", a sound alletra ships.</summary>
public sealed class AudioClip
{
    /// <summary>A stable identity for the clip.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>0-based track.</summary>
    public int Track { get; set; }
    /// <summary>
    /// Kind selects the title and symbol in AudioKindInfo.
    /// </summary>
    public AudioKind Kind { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Bundled file name, or "library:&lt;id&gt;" for a built-in sound.</summary>
    public string File { get; set; } = "";
    public double Start { get; set; }
    /// <summary>Playback length on the timeline.</summary>
    public double Duration { get; set; }
    /// <summary>The source file's full length. 0 = never probed.</summary>
    public double SourceDuration { get; set; }
    /// <summary>Where in the source the clip starts playing. 0 = the natural start.</summary>
    public double TrimStart { get; set; }
    /// <summary>Loudness 0…1.</summary>
    public double Volume { get; set; } = 1;
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }
    public bool Loop { get; set; }
    public bool Duck { get; set; } = true;
    /// <summary>Muted without being deleted.</summary>
    public bool? Disabled { get; set; }
    /// <summary>Volume automation keys for the clip.</summary>
    public List<Keyframe>? VolumeKeys { get; set; }
    /// <summary>
    /// Unknown JSON properties are kept here and written back, so saving doesn't drop them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore] public double End => Start + Duration;
    /// <summary>
    /// A null Disabled counts as enabled.
    /// </summary>
    [JsonIgnore] public bool IsEnabled => Disabled != true;

    public AudioClip Copy()
    {
        // MemberwiseClone shares Extra with the original. Only VolumeKeys is given new lists and
        // records.
        var c = (AudioClip)MemberwiseClone();
        c.VolumeKeys = VolumeKeys?.Select(k => k with { }).ToList();
        return c;
    }
};
