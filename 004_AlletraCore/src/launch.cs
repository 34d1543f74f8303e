namespace Alletra.Core;

using System.Text.Json;

/// A launch moment: a template with its copy swapped, or a custom scene where parts are
/// placed by hand.
public sealed class LaunchScene
{
    /// Which template this animates.
    public LaunchTemplate Template { get; set; }

    /// Which look the moment wears.
    public LaunchLook Look { get; set; }

    /// The template's content, with [accent] spans marking the highlighted bits.
    public List<string> Lines { get; set; } = [];
    public string Subtitle { get; set; } = "";
    public List<string> Items { get; set; } = [];
    public List<string> Images { get; set; } = [];
    public string Cta { get; set; } = "";
    public string Url { get; set; } = "";
    public List<string> Alternates { get; set; } = [];

    /// The placed parts of a custom scene, or null.
    public List<UIPart>? Parts { get; set; }

    public LaunchScene() { }

    public LaunchScene(
        LaunchTemplate template,
        IEnumerable<string>? lines = null,
        string subtitle = "",
        IEnumerable<string>? items = null,
        string cta = "",
        string url = "",
        IEnumerable<string>? alternates = null)
    {
        this.Template = template;
        // Each input is copied into a new list, so later changes to the caller's sequence do not
        // reach the scene.
        this.Lines = lines?.ToList() ?? [];
        this.Subtitle = subtitle;
        this.Items = items?.ToList() ?? [];
        this.Cta = cta;
        this.Url = url;
        this.Alternates = alternates?.ToList() ?? [];
    }

    /// <summary>
    /// Lists and parts are copied so the copy can be edited without touching this scene.
    /// </summary>
    public LaunchScene Copy() => new()
    {
        Template = this.Template,
        Look = this.Look,
        Lines = [.. this.Lines],
        Subtitle = this.Subtitle,
        Items = [.. this.Items],
        Images = [.. this.Images],
        Cta = this.Cta,
        Url = this.Url,
        Alternates = [.. this.Alternates],
        Parts = this.Parts?.Select(p => p.Copy()).ToList(),
    };

    /// Splits a line's `[accent]` markers into plain text and the accented token set.
    public static (string Plain, HashSet<string> Accents) Parse(string line)
    {
        var plain = new System.Text.StringBuilder();
        var accents = new HashSet<string>();
        var inside = false;
        var current = new System.Text.StringBuilder();
        // Brackets never reach the plain text; text inside them stays in the plain text and also
        // feeds the accent set.
        foreach (var c in line)
        {
            switch (c)
            {
                case '[':
                    inside = true;
                    current.Clear();
                    break;
                case ']':
                    inside = false;
                    // Each word inside brackets is its own accent: "[big launch]" adds "big" and
                    // "launch".
                    foreach (var part in current.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        accents.Add(part);
                    }
                    break;
                default:
                    plain.Append(c);
                    if (inside)
                    {
                        current.Append(c);
                    }
                    break;
            }
        }
        return (plain.ToString(), accents);
    }

    /// The scene as a JSON element.
    public JsonElement ToElement() => JsonSerializer.SerializeToElement(this, AlletraJson.Compact);

    /// Reads a scene from a JSON element, or null when it doesn't read.
    public static LaunchScene? FromElement(JsonElement element)
    {
        try
        {
            // Only malformed JSON gives null; a JSON null also returns null.
            return JsonSerializer.Deserialize<LaunchScene>(element, AlletraJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// One placed element of a launch scene.
public sealed class UIPart
{
    /// <summary>
    /// Keeps the key "id" whatever naming policy is set.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public Rect Box { get; set; }

    public UIPart() { }

    public UIPart(string name, string role, Rect box)
    {
        this.Name = name;
        this.Role = role;
        this.Box = box;
    }

    public UIPart Copy() => new()
    {
        Id = this.Id,
        Name = this.Name,
        Role = this.Role,
        Box = this.Box,
    };
}

public static class LaunchLookInfo
{
    /// The selector wording: "Airy Light", and the rest read as their names suggest.
    public static string Title(this LaunchLook look) => look switch
    {
        LaunchLook.DarkGlow => nameof(LaunchLook.DarkGlow).Replace("Dark", "Dark ", StringComparison.Ordinal),
        LaunchLook.Aurora => nameof(LaunchLook.Aurora),
        LaunchLook.Spotlight => nameof(LaunchLook.Spotlight),
        LaunchLook.AiryLight => "Airy Light",
        LaunchLook.BoldMono => nameof(LaunchLook.BoldMono).Replace("Bold", "Bold ", StringComparison.Ordinal),
        _ => look.ToString(),
    };
}
