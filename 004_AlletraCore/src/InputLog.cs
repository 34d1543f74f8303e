namespace Alletra.Core;

using System.Text.Json.Serialization;

/// Mouse position at a moment: when, where, and which cursor design was showing.
public struct MouseSample
{
    public double T { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int Cursor { get; set; }

    public MouseSample(double t, double x, double y, int cursor)
    {
        this.T = t;
        this.X = x;
        this.Y = y;
        this.Cursor = cursor;
    }

    /// <summary>
    /// Position in the source's own pixels, like X and Y.
    /// </summary>
    public readonly Point Position => new(this.X, this.Y);
}

/// A mouse click: when, where, and which button.
public struct ClickEvent
{
    public double T { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int Button { get; set; }

    public ClickEvent(double t, double x, double y, int button)
    {
        this.T = t;
        this.X = x;
        this.Y = y;
        this.Button = button;
    }
}

/// One distinct cursor image. HotX/HotY is where the image's tip sits in its own pixels.
public sealed class CursorImageInfo
{
    public int Id { get; set; }
    public double HotX { get; set; }
    public double HotY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// What kind of cursor image this is.
    public string? Kind { get; set; }
}

/// A key pressed while recording: when, which key, and the modifiers held.
public sealed class KeyStroke
{
    public double T { get; set; }
    public string Key { get; set; } = "";
    public bool Command { get; set; }
    public bool Option { get; set; }
    public bool Control { get; set; }
    public bool Shift { get; set; }

    /// A chord: at least one of Command, Option or Control held.
    [JsonIgnore]
    public bool HasModifier => this.Command || this.Option || this.Control;

    /// How the gesture reads ("Ctrl", "Alt", "Shift", then the key); `Control` and `Command`
    /// both read as "Ctrl".
    [JsonIgnore]
    public IReadOnlyList<string> Label
    {
        get
        {
            var parts = new List<string>();
            // Command is folded into Ctrl, so both held still gives one "Ctrl".
            if (this.Control || this.Command)
            {
                parts.Add("Ctrl");
            }
            if (this.Option)
            {
                parts.Add("Alt");
            }
            if (this.Shift)
            {
                parts.Add("Shift");
            }
            // The key always comes last, even when it is the empty string.
            parts.Add(this.Key);
            return parts;
        }
    }
}

/// Everything recorded about the source, in the source's own pixels.
public sealed class InputLog
{
    public double AreaWidth { get; set; }
    public double AreaHeight { get; set; }
    public List<MouseSample> Moves { get; set; } = [];
    public List<ClickEvent> Clicks { get; set; } = [];
    public List<CursorImageInfo> Cursors { get; set; } = [];

    /// Where the camera sits. Null for recordings made before this existed.
    public double? CameraOffset { get; set; }

    /// Keys while recording, or null for recordings made before keys were captured.
    public List<KeyStroke>? Keys { get; set; }
    /// Flag times, or null when none were recorded.
    public List<double>? Flags { get; set; }

    /// Which audio channels the capture carried. Null for recordings that didn't say.
    public List<string>? AudioChannels { get; set; }

    /// Button releases. Null for recordings made before these existed.
    public List<ClickEvent>? Releases { get; set; }

    /// Fields this version doesn't know survive a load and save.
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public Size AreaSize => new(this.AreaWidth, this.AreaHeight);

    /// This log in a smaller source, where `crop` (a 0…1 rectangle inside the current one)
    /// names what survives. Points outside the crop may land outside the new area. Returns
    /// this unchanged when there is nothing to crop.
    public InputLog Cropped(Rect? crop)
    {
        // A null crop or the whole unit rectangle returns this same instance, not a copy.
        if (crop is not { } rect || rect == Rect.Unit)
        {
            return this;
        }
        // Offset of the crop's corner in source pixels: a crop at X 0.5 on a 1920-wide area shifts
        // every point left by 960.
        var ox = rect.X * this.AreaWidth;
        var oy = rect.Y * this.AreaHeight;
        // Lists that hold positions are rebuilt; the others are shared with this log, so changing
        // them changes both.
        return new InputLog
        {
            AreaWidth = rect.Width * this.AreaWidth,
            AreaHeight = rect.Height * this.AreaHeight,
            Moves = this.Moves.Select(m => new MouseSample(m.T, m.X - ox, m.Y - oy, m.Cursor)).ToList(),
            Clicks = this.Clicks.Select(e => new ClickEvent(e.T, e.X - ox, e.Y - oy, e.Button)).ToList(),
            Releases = this.Releases?.Select(e => new ClickEvent(e.T, e.X - ox, e.Y - oy, e.Button)).ToList(),
            Cursors = this.Cursors,
            CameraOffset = this.CameraOffset,
            Keys = this.Keys,
            Flags = this.Flags,
            AudioChannels = this.AudioChannels,
            Extra = null, // unknown fields are not carried over
        };
    }
}
