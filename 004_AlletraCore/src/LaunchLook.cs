namespace Alletra.Core;

/// <summary>The look a launch scene or film wears: its backdrop, palette and light.</summary>
public enum LaunchLook
{
    Dark, Light, Bright, Auto, Studio, Mono, Cb, MacLight,
    Envelope, OrbitalDark, Stage, Signal,
    DarkGlow, Aurora, Spotlight, AiryLight, BoldMono,
}
