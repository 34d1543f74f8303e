using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>
/// One overlay sitting on the stage. Every overlay carries a <b>transform</b> (center, size,
/// scale, rotation, opacity) and its place on the timeline.
///
/// Content is one of three cases:
///   • <b>media</b> — an image or video laid over the project footage,
///   • <b>design</b> — a designed, multi-element composition, or
///   • <b>scene</b> — a launch scene, whose parameters are kept as raw JSON.
/// </summary>
public sealed partial class OverlayClip
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public OverlayContent Content { get; set; } = new();

    /// <summary>Timeline track.</summary>
    public int Track { get; set; }

    /// <summary>Position on the timeline, in seconds.</summary>
    public double Start { get; set; }

    /// <summary>How long it stays, in seconds.</summary>
    public double Duration { get; set; }

    /// <summary>Where the overlay sits, as a fraction of the stage (0…1), measured at its
    /// own centre.</summary>
    public Point Center { get; set; } = new(0.5, 0.5);

    public Size Size { get; set; } = new(0.6, 0.3);

    public double Rotation { get; set; }

    public double Scale { get; set; } = 1.0;

    /// <summary>Opacity of the whole overlay.</summary>
    public double Opacity { get; set; } = 1.0;

    /// <summary>How the overlay transitions in; <c>null</c> when none is set.</summary>
    public SceneTransition? TransitionIn { get; set; }

    /// <summary>How the overlay transitions out; <c>null</c> when none is set.</summary>
    public SceneTransition? TransitionOut { get; set; }

    /// <summary>An overlay can be switched off without losing its place.</summary>
    public bool? Disabled { get; set; }

    /// <summary>The overlay's own keyframes for <see cref="Opacity"/>; <c>null</c> when there are none.</summary>
    public List<Keyframe>? OpacityKeys { get; set; }

    public bool? InMain { get; set; }

    [JsonPropertyName("holdID")]
    public Guid? HoldId { get; set; }

    /// <summary>
    /// Keys this class doesn't know are kept here and written back unchanged on save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    public OverlayAnimation Enter { get; set; } = OverlayAnimation.Rise;
    public OverlayAnimation Exit { get; set; } = OverlayAnimation.Fade;

    public double AnimationDuration { get; set; } = 0.5;

    public double TransitionDuration { get; set; } = 0.7;

    // --- derived ---
    [JsonIgnore] public double End => Start + Duration;
    /// <summary>
    /// Disabled is nullable so an absent value is written as nothing; only an explicit true
    /// switches the overlay off.
    /// </summary>
    [JsonIgnore] public bool IsEnabled => Disabled != true;
    [JsonIgnore] public MediaSource? Media => Content.Media;
    [JsonIgnore] public Design? Design => Content.Design;
    [JsonIgnore] public bool IsMedia => Content.Media is not null;
    /// <summary>Content is a launch scene (raw scene JSON, no media or design).</summary>
    [JsonIgnore] public bool IsLaunchScene => Content is { Media: null, Design: null, Scene: not null };

    /// <summary>A full-bleed design, fullscreen media or a launch scene: a backing rather than
    /// an in-frame card.</summary>
    [JsonIgnore] public bool IsScene => Design?.FullBleed == true || Media?.Placement == MediaPlacement.Fullscreen || IsLaunchScene;
    /// <summary>
    /// A launch scene shows its template's title when the raw JSON parses and the template has one;
    /// any failure along that chain falls back to "Scene".
    /// </summary>
    [JsonIgnore] public string Title => Content.Media is { } m ? (m.AiFolder is null ? (m.IsVideo ? "Video" : "Image") : "Motion graphic")
                        : Content.Design is { } d ? d.Name
                        : (Content.Scene is { } s && LaunchScene.FromElement(s) is { } ls && LaunchTemplateInfo.Title(ls.Template) is { } t ? t : "Scene");
    [JsonIgnore] public string Symbol => Content.Media is { } m ? (m.AiFolder is null ? (m.IsVideo ? "film" : "photo") : "sparkles.tv")
                           : Content.Design is { } d ? d.Symbol
                           : (Content.Scene is { } s && LaunchScene.FromElement(s) is { } ls && LaunchTemplateInfo.Symbol(ls.Template) is { } sym ? sym : "sparkles");

    /// <summary>Deep enough that editing one overlay's Content can't touch its siblings.</summary>
    public OverlayClip Copy()
    {
        // MemberwiseClone gives a new Id-sharing shallow copy; Content and OpacityKeys are then
        // replaced below, while Extra and HoldId stay shared with the source.
        var c = (OverlayClip)MemberwiseClone();
        c.Content = Content.Copy();
        // Keyframe is a record, so "with { }" gives each copy its own keyframe objects and list;
        // editing one copy's keys leaves the original's unchanged.
        c.OpacityKeys = OpacityKeys?.Select(k => k with { }).ToList();
        return c;
    }
}

/// <summary>A keyframe: at time <c>T</c> (seconds, relative to the clip) a keyed property
/// reads <c>V</c>. Values between keyframes are eased with a smoothstep.</summary>
public sealed record Keyframe(double T, double V)
{
    /// <summary>The value at <paramref name="t"/>, clamped at whichever end it falls beyond.</summary>
    public static double? Value(IReadOnlyList<Keyframe>? keys, double t)
    {
        // An empty or missing key list reports null, so the caller can tell "not keyed" apart from
        // a keyed value of zero.
        if (keys is null || keys.Count == 0) return null;
        // Keys are sorted here on every call, so callers may store them in any order; duplicate
        // times are fine because the span guard below keeps the division finite.
        var k = keys.OrderBy(x => x.T).ToList();
        if (t <= k[0].T) return k[0].V;
        for (var i = 1; i < k.Count; i++)
            if (t <= k[i].T)
            {
                // Example: keys (0, 0) and (2, 1) at t = 0.5 give u = 0.25 and e = 0.15625, so the
                // value is 0.15625. The 0.0001 floor stops two keys at the same time dividing by
                // zero.
                var u = (t - k[i - 1].T) / Math.Max(0.0001, k[i].T - k[i - 1].T);
                var e = u * u * (3 - 2 * u);
                return k[i - 1].V + (k[i].V - k[i - 1].V) * e;
            }
        // Past the last key the value holds at that key rather than extrapolating.
        return k[^1].V;
    }
}

/// <summary>What an overlay shows: media, a design or a launch scene.</summary>
[JsonConverter(typeof(OverlayContentConverter))]
public sealed class OverlayContent
{
    public MediaSource? Media { get; set; }
    public Design? Design { get; set; }
    /// <summary>A launch scene: a visual template applied with parameters, kept as raw JSON.</summary>
    public JsonElement? Scene { get; set; }

    public static OverlayContent Of(MediaSource media) => new() { Media = media };
    public static OverlayContent Of(Design design) => new() { Design = design };

    /// <summary>Copies the media and the whole design, layers included.</summary>
    public OverlayContent Copy() => new() { Media = Media?.Copy(), Design = Design?.Copy(), Scene = Scene };
}

/// <summary>Hand-written converter for overlay content.
///
/// Writes the one case present as <c>{"case": {"_0": value}}</c>; reads that shape or the bare
/// value under the case name.</summary>
internal sealed class OverlayContentConverter : JsonConverter<OverlayContent>
{
    public override OverlayContent Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var content = new OverlayContent();
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Accepts both the wrapped shape {"case": {"_0": value}} and the bare value under the
            // case name; unknown case names are skipped.
            var value = property.Value.TryGetProperty("_0", out var inner) ? inner : property.Value;
            switch (property.Name)
            {
                case "media": content.Media = JsonSerializer.Deserialize<MediaSource>(value, options); break;
                case "design": content.Design = JsonSerializer.Deserialize<Design>(value, options); break;
                // Clone detaches the element from the JsonDocument, which is disposed when Read
                // returns.
                case "scene": content.Scene = value.Clone(); break;
            }
        }
        // An empty object reads back as content with no case set.
        return content;
    }

    public override void Write(Utf8JsonWriter writer, OverlayContent value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Only one case is written, in the order media, design, scene; if several are set, the
        // later ones are dropped on save.
        if (value.Media is { } media)
        {
            writer.WritePropertyName("media");
            writer.WriteStartObject();
            writer.WritePropertyName("_0");
            JsonSerializer.Serialize(writer, media, options);
            writer.WriteEndObject();
        }
        else if (value.Design is { } design)
        {
            writer.WritePropertyName("design");
            writer.WriteStartObject();
            writer.WritePropertyName("_0");
            JsonSerializer.Serialize(writer, design, options);
            writer.WriteEndObject();
        }
        else if (value.Scene is { } scene)
        {
            writer.WritePropertyName("scene");
            writer.WriteStartObject();
            writer.WritePropertyName("_0");
            scene.WriteTo(writer);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }
}
