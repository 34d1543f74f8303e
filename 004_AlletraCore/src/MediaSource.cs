using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

public sealed class MediaSource
{
    public string File { get; set; } = "";
    public bool IsVideo { get; set; }
    /// <summary>
    /// Pixel size of the source file, as opposed to the overlay's Size, which is a fraction of the
    /// stage.
    /// </summary>
    public Size NaturalSize { get; set; }
    public int Rotation { get; set; }
    public double SourceDuration { get; set; }
    /// <summary>
    /// Seconds into the source; the overlay plays from here for its Duration.
    /// </summary>
    public double TrimStart { get; set; }   // where in the source this overlay starts
    /// <summary>Volume of the clip's own audio.</summary>
    public double Volume { get; set; } = 1;
    public MediaPlacement Placement { get; set; }            // cut-out frame vs full stage
    /// <summary>Corner radius for cut-out placements.</summary>
    public double Corner { get; set; } = 0.025;
    /// <summary>Drop-shadow strength on placed cards.</summary>
    public double Shadow { get; set; } = 0.5;
    public bool KenBurns { get; set; }                       // gentle zoom on stills
    /// <summary>Set for artifacts the model authored in its workspace rather than picked
    /// from the library.</summary>
    public string? AiFolder { get; set; }

    /// <summary>The prompt the model authored this artifact with.</summary>
    public string? AiPrompt { get; set; }
    public string? AiKind { get; set; }
    public string? Backdrop { get; set; }          // motion-graphic backing file
    /// <summary>The region an AI backdrop was generated for, as a fraction of the surface.</summary>
    public Rect? BackdropRect { get; set; }
    public string? BackdropAccent { get; set; }    // hex accent

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// A shallow copy is enough here only because the members are strings, value types and Rect;
    /// Extra stays shared with the source.
    /// </summary>
    public MediaSource Copy() => (MediaSource)MemberwiseClone();
}

public static class MediaPlacementInfo
{
    /// <summary>
    /// Any placement not listed, including ones added later, is shown as "Free".
    /// </summary>
    public static string Title(this MediaPlacement p) => p switch
    {
        MediaPlacement.Fullscreen => "Fullscreen", MediaPlacement.Screen => "In frame",
        MediaPlacement.Pip => "Picture in picture", MediaPlacement.Left => "Left half",
        MediaPlacement.Margin => "With margin", MediaPlacement.Bleed => "Bleed",
        MediaPlacement.Right => "Right half", _ => "Free",
    };
    public static string Symbol(this MediaPlacement p) => p switch
    {
        MediaPlacement.Fullscreen => "rectangle.fill", MediaPlacement.Screen => "rectangle.inset.filled",
        MediaPlacement.Pip => "pip.fill", MediaPlacement.Left => "rectangle.lefthalf.filled",
        MediaPlacement.Margin => "aspectratio", MediaPlacement.Bleed => "rectangle.dashed.badge.record",
        MediaPlacement.Right => "rectangle.righthalf.filled", _ => "hand.draw",
    };
}
