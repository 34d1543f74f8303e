using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>
/// A cut of the recording. Speed-ups and holds are modelled as slices of the
/// source and not ranges laid over it: a range says "play this stretch
/// faster", a slice says "this stretch has become a different length".
/// <c>HideCursor</c> is a property of the span rather than the moment.
/// </summary>
public sealed class Slice
{
    /// <summary>One recorded frame.</summary>
    public const double FrameLength = 1.0 / 30;

    public Guid Id { get; set; } = Guid.NewGuid();
    public double Start { get; set; }
    public double End { get; set; }

    /// <summary>1 plays as recorded, 2 twice as fast.</summary>
    public double Speed { get; set; } = 1;
    public double Volume { get; set; } = 1;
    public double SystemVolume { get; set; } = 1;
    public bool HideCursor { get; set; }

    public bool RawCursor { get; set; }

    /// <summary>Replace the stretch with a plain <see cref="Fill"/> sheet. The slice
    /// stays a slice: it still takes part in timeline length.</summary>
    public bool? Blank { get; set; }

    /// <summary>The sheet's colour.</summary>
    public string? Fill { get; set; }

    /// <summary>How this slice opens.</summary>
    public string? Transition { get; set; }

    /// <summary>Seconds of overlap with the previous slice.</summary>
    public double? TransitionLength { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Output length in seconds, e.g. a 4 s stretch at speed 2 gives 2 s. Speed 0 gives infinity or
    /// NaN.
    /// </summary>
    [JsonIgnore] public double OutputDuration => (End - Start) / Speed;
    /// <summary>
    /// A Hold has speed at most FrameLength/0.5 ≈ 0.067, so it always falls below the 0.1
    /// threshold.
    /// </summary>
    [JsonIgnore] public bool IsHold => Speed < 0.1;

    /// <summary>
    /// Shallow copy: Extra is shared with the original.
    /// </summary>
    public Slice Copy() => (Slice)MemberwiseClone();

    /// <summary>
    /// Stretches one frame into at least 0.5 s. With 2 s: speed = (1/30)/2 ≈ 0.0167 and output =
    /// (1/30)/0.0167 = 2 s. Audio is silenced and the cursor hidden.
    /// </summary>
    public static Slice Hold(double at, double seconds) => new()
    {
        Start = at, End = at + FrameLength,
        Speed = FrameLength / Math.Max(seconds, 0.5),
        Volume = 0, SystemVolume = 0, HideCursor = true,
    };
}

/// <summary>A named point in the timeline. Kept in the document rather than
/// derived from ranges, because a marker outlives what is around it.</summary>
public sealed class TimelineMarker
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Time { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>
/// Per-lane state the user toggles: hide, lock, mute and solo. Addressable
/// by the lane key the timeline uses (<c>"audio.<i>"</c> for audio lanes).
///
/// Everything defaults to off so a project that has never touched a lane reads as it
/// always did.
/// </summary>
public sealed class TrackState
{
    public bool Hidden { get; set; }
    public bool Locked { get; set; }
    public bool Muted { get; set; }
    public bool Solo { get; set; }
}

/// <summary>
/// Everything the user does to a capture lives here and never in the
/// recording itself. The original stays untouched so the effects can be
/// restyled, rezoomed or re-cut afterwards.
/// </summary>
public sealed class ProjectDocument
{
    /// <summary>
    /// Bumped when the stored format changes. Leave it unless loading code handles the new value.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "Untitled";
    /// <summary>
    /// Set when the object is created, so a loaded file overwrites it only if the key is present.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public StyleConfig Style { get; set; } = new();
    public List<ZoomRange> Zooms { get; set; } = new();
    public List<LayoutRange>? Layouts { get; set; }
    public List<MaskRange>? Masks { get; set; }
    public List<OverlayClip>? Overlays { get; set; }
    public List<CaptionWord>? Captions { get; set; }
    public List<AudioClip>? Audio { get; set; }

    /// <summary>The brand kit (see the type).</summary>
    public BrandKit? Brand { get; set; }

    /// <summary>The rendition plan.</summary>
    public List<FormatVersion>? Formats { get; set; }

    public List<double>? HiddenShortcuts { get; set; }

    /// <summary>Cut and speed segments. Null means the recording is used whole.</summary>
    public List<Slice>? Slices { get; set; }

    /// <summary>Output crop in normalized source coordinates, which keeps it
    /// meaningful if the source is ever re-encoded at another size. Null
    /// means no crop.</summary>
    public Rect? Crop { get; set; }

    /// <summary>Visual markers on the timeline. Null reads as none.</summary>
    public List<TimelineMarker>? Markers { get; set; }

    /// <summary>Per-lane lock/hide/mute/solo, keyed by the lane's key (<c>"audio.0"</c>, …). Only the
    /// keys a user has changed are stored, so a fresh project reads every lane as fully unlocked,
    /// visible and un-muted.</summary>
    public Dictionary<string, TrackState>? Tracks { get; set; }

    /// <summary>The generative launch-video brief. Null on every untouched project.</summary>
    public LaunchBrief? Launch { get; set; }

    /// <summary>The audio clips that should be heard: when any lane is solo'd, only the clips
    /// on solo'd lanes; otherwise every clip on a lane that is not muted.</summary>
    public List<AudioClip> PlayableAudio()
    {
        // Null Audio is treated as no clips, so the result is empty and never null.
        var clips = Audio ?? new List<AudioClip>();
        // Solo is a set, not a flag: any clip somewhere on an audio lane marks that lane as solo'd.
        var solo = clips.Select(c => c.Track).Where(t => Track($"audio.{t}").Solo).ToHashSet();
        // With solo on, mute is ignored, so a lane that is both muted and solo'd can be heard.
        return clips.Where(c => solo.Count != 0
            ? solo.Contains(c.Track)
            : !Track($"audio.{c.Track}").Muted).ToList();
    }

    /// <summary>The lane's state, which is a fresh (all-off) one when it has never been set.</summary>
    public TrackState Track(string key) => Tracks is not null && Tracks.TryGetValue(key, out var t) ? t : new TrackState();

    /// <summary>
    /// Keeps unknown top-level keys across a read and write.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
}
