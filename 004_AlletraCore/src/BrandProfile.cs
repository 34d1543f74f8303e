using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>An organisation's visual identity: the guardrails their films are generated INTO. The app projects it into the
/// generator's brand kit.</summary>
public sealed class BrandProfile
{
    /// <summary>
    /// The default id is an upper-case GUID string.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public string Name { get; set; } = "Untitled brand";
    public string Website { get; set; } = "";
    public BrandColors Colors { get; set; } = new();
    public string Tagline { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime Updated { get; set; } = DateTime.UtcNow;
    public System.Collections.Generic.List<string> Banned { get; set; } = new();
    /// <summary>The brand's logo and its inverse, kept as files next to the profile.</summary>
    public string? Logo { get; set; }
    public string? LogoInverse { get; set; }
    public string? Mark { get; set; }
    public BrandFont Display { get; set; } = new();
    public BrandFont Body { get; set; } = new();
    public System.Collections.Generic.List<BrandScreen> Screens { get; set; } = new();
    public System.Collections.Generic.List<string> Glossary { get; set; } = new();
    public System.Collections.Generic.List<string> Integrations { get; set; } = new();
    public BrandVoice Voice { get; set; } = new();
    public System.Collections.Generic.List<string> Must { get; set; } = new();
    public System.Collections.Generic.List<string> House { get; set; } = new();
    /// <summary>Named house irregularities - a colour that annotates ("biome_red"), a font that only labels ("mono_annotation"), a border
    /// radius that marks a count ("pill_counter") - each with where it lives.</summary>
    public System.Collections.Generic.List<string> Signature { get; set; } = new();
    public BrandRanges Ranges { get; set; } = new();
    /// <summary>Style diversity, 0 (one consistent look) … 1 (maximum variety).</summary>
    public double Variety { get; set; } = 0.5;
    public string? LockKey { get; set; }
    public string? Starter { get; set; }
    public string? TeamId { get; set; }
    public DateTime? SharedAt { get; set; }
    /// <summary>
    /// Unknown JSON properties survive a load and save through this dictionary.
    /// </summary>
    [JsonExtensionData] public System.Collections.Generic.Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Takes the upper-cased first letters of up to two space-separated words, e.g. "acme rocket
    /// co" gives "AR". An empty name gives "".
    /// </summary>
    [JsonIgnore]
    public string Monogram =>
        string.Concat(Name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>The configuration every render applies: the profile's palette and its type.</summary>
    public BrandKit Kit() => new()
    {
        BrandId = Id, Accent = Colors.Accent, Surface = Colors.Background, Text = Colors.Text,
        // A separate heading face only when it differs from the body face.
        Font = Body.Fallback ?? FontChoice.Sans,
        BodyFamily = Body.Files.Count == 0 ? null : Body.NativeFamily ?? Body.Family,
        DisplayFamily = Display.Files.Count == 0 ? null : Display.NativeFamily ?? Display.Family,
        HeadingFont = Display.Fallback != Body.Fallback ? Display.Fallback : null,
    };

    /// <summary>A deep copy via the same encode the store writes, so the copy keeps everything the profile can carry.</summary>
    public BrandProfile Copy() => BrandStore.Decode(BrandStore.Encode(this))!;
}
