/*
 * Maps each cut transition to a display title, a symbol name and a raw string, and parses raw
 * strings back through the same RawValue so both directions stay in step.
 */
namespace Alletra.Core;

/// <summary>
/// Display names, symbols and raw values of the cut transitions, plus the preset lengths.
/// </summary>
public static class CutTransitionInfo
{
    /// <summary>
    /// The default arm covers Glitch and any undefined enum value.
    /// </summary>
    public static string Title(this CutTransition t) => t switch
    {
        CutTransition.Dip => "Dip to Black",
        CutTransition.Flash => "Flash",
        CutTransition.Blur => "Blur",
        CutTransition.Zoom => "Zoom Through",
        CutTransition.Whip => "Whip",
        _ => "Glitch"
    };

    public static string Symbol(this CutTransition t) => t switch
    {
        CutTransition.Dip => "moon.fill",
        CutTransition.Flash => "sun.max.fill",
        CutTransition.Blur => "drop.fill",
        CutTransition.Zoom => "arrow.up.left.and.arrow.down.right",
        CutTransition.Whip => "wind",
        _ => "waveform.path"
    };

    /// <summary>
    /// Only the first letter is lowercased, so Zoom gives "zoom".
    /// </summary>
    public static string RawValue(this CutTransition t) =>
        char.ToLowerInvariant(t.ToString()[0]) + t.ToString()[1..];

    /// <summary>
    /// The match ignores case, so "ZOOM" yields Zoom. The cast to nullable lets a miss return null
    /// rather than Glitch.
    /// </summary>
    public static CutTransition? Parse(string raw) =>
        Enum.GetValues<CutTransition>().Cast<CutTransition?>().FirstOrDefault(t => string.Equals(t!.Value.RawValue(), raw, StringComparison.OrdinalIgnoreCase));

    /// <summary>Preset cut lengths in seconds.</summary>
    public static readonly double[] Lengths = [0.3, 0.5, 0.8, 1.2];
}
