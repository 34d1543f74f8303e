using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alletra.Core;

public sealed class StyleConfig
{
    public BackgroundKind Background { get; set; } = BackgroundKind.Gradient;
    public int BackgroundIndex { get; set; }
    public string BackgroundColor { get; set; } = "#4E3CC9";
    public string? Wallpaper { get; set; }
    public string? BackgroundImage { get; set; }
    public double BackgroundBlur { get; set; }

    public bool ShadowDirectional { get; set; }

    /// <summary>Inner margin around the video.</summary>
    public double Inset { get; set; }

    /// <summary>Hold the zoom-in level up to the end of the recording instead
    /// of easing back out.</summary>
    public bool KeepZoomedIn { get; set; }

    /// <summary>0 = none.</summary>
    public double PaddingRatio { get; set; } = 0.08;
    public double CornerRadius { get; set; } = 12;
    public double Shadow { get; set; } = 0.6;

    /// <summary>Colour of <see cref="Inset"/>.</summary>
    public string InsetColor { get; set; } = "#000000";
    public double InsetOpacity { get; set; } = 0.5;

    public OutputAspect Aspect { get; set; } = OutputAspect.Wide;

    /// <summary>
    /// Properties whose default is true stay on when an old file omits them, so removing that
    /// default would turn them off when loaded.
    /// </summary>
    public bool OptimizeCursorTypes { get; set; } = true;

    public double CursorRotation { get; set; } = 0.5;

    /// <summary>0…1 — the click sound's own level.</summary>
    public double ClickVolume { get; set; } = 0.5;

    public bool MuteMicrophone { get; set; }
    public bool RemoveNoise { get; set; }
    public ClickEffect ClickStyle { get; set; } = Alletra.Core.ClickEffect.Ripple;
    public bool HideCameraDuringSilence { get; set; }
    public bool HideIdleCursor { get; set; }
    /// <summary>
    /// Only applies when HideIdleCursor is on.
    /// </summary>
    public double HideIdleAfter { get; set; } = 1.5;
    public double MotionBlurAmount { get; set; } = 0.8;
    public double MotionBlurCursor { get; set; } = 1;
    public double MotionBlurZoom { get; set; } = 1;
    public double MotionBlurMove { get; set; } = 1;
    public bool CameraMirror { get; set; }
    public bool ShowShortcuts { get; set; } = true;
    public double ShortcutSize { get; set; } = 1;

    public bool ShowCaptions { get; set; } = true;
    public double CaptionSize { get; set; } = 1;
    public string CaptionStyle { get; set; } = "classic";
    public string CaptionPosition { get; set; } = "bottom";
    public string CaptionHighlight { get; set; } = "#FFD60A";

    /// <summary>Captions use the brand's fonts and palette and ignore
    /// <see cref="CaptionHighlight"/>; <see cref="CaptionStyle"/> still picks
    /// the animation shape.</summary>
    public bool CaptionFollowsBrand { get; set; } = true;

    /// <summary>0…1 — the microphone's level.</summary>
    public double Volume { get; set; } = 1;

    /// <summary>0…1: the system recording on its own, so a voice or music track
    /// can ride over it instead of competing with it.</summary>
    public double SystemVolume { get; set; } = 1;

    public double MusicVolume { get; set; } = 0.15;
    public CursorType CursorType { get; set; }
    public bool AlwaysDefaultCursor { get; set; }
    public double CursorScale { get; set; } = 1.6;

    public bool ShowCursor { get; set; } = true;
    public bool SmoothCursor { get; set; } = true;
    public CursorAnimation CursorAnimation { get; set; }
    public ScreenAnimation ScreenAnimation { get; set; }
    public MotionPreset CursorMotion { get; set; } = MotionPreset.Smooth;
    public MotionPreset CameraMotion { get; set; } = MotionPreset.Smooth;

    public bool SingleKeyShortcuts { get; set; }
    public bool CursorTilt { get; set; } = true;
    public bool LoopCursor { get; set; }
    public double StopCursorAtEnd { get; set; }
    /// <summary>
    /// This bool shares its name with the ClickEffect enum, which is why ClickStyle above names the
    /// type with its full namespace.
    /// </summary>
    public bool ClickEffect { get; set; } = true;
    public ClickSound ClickSound { get; set; }
    public bool MotionBlur { get; set; } = true;
    public bool RemoveShakes { get; set; }
    public bool CameraVisible { get; set; } = true;
    public double CameraSize { get; set; } = 0.24;
    public double CameraRoundness { get; set; } = 0.55;
    public CameraAspect CameraAspect { get; set; } = CameraAspect.Square;
    public CameraLayout CameraLayout { get; set; }
    public CameraPosition CameraPosition { get; set; } = CameraPosition.BottomRight;
    public double CameraShadow { get; set; } = 0.5;
    public bool CameraShrinkDuringZoom { get; set; } = true;
    public double CameraSizeDuringZoom { get; set; } = 0.16;

    public double NoiseStrength { get; set; } = 0.9;

    /// <summary>
    /// Keeps JSON keys this class does not know, so they survive a save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>Deep copy via the document's own encoder, so no field
    /// needs cloning by hand and nothing is silently shared.</summary>
    public StyleConfig Copy() => System.Text.Json.JsonSerializer.Deserialize<StyleConfig>(
        System.Text.Json.JsonSerializer.Serialize(this, AlletraJson.Compact), AlletraJson.Compact)!;
}
