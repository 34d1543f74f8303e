namespace Alletra.App.Render.Launch;

/// <summary>How a KineticText's words arrive.</summary>
enum TextMotion { BlurRise, Fade, Reading, Slam, Decode, Typewriter, Slot }
