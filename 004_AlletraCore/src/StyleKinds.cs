namespace Alletra.Core;

// Choices of a project's look and editing state. Values are stored by name (AlletraJson), and an
// unknown name reads as the first value.

/// <summary>The output shape; Source follows the recording (OutputAspectInfo).</summary>
public enum OutputAspect { Source, Wide, Vertical, Square, Standard, Tall, Feed }

/// <summary>How the camera and the screen share the frame over a stretch (LayoutRange).</summary>
public enum LayoutKind { Fullscreen, Hide, Standard, Split, Cutout, Custom }

public enum MaskKind { Blur, Highlight, Outline }

public enum ZoomMode { FollowClicks, FollowMouse, Fixed }

public enum CameraLayout { Overlay, Split, Cutout }

/// <summary>A 3×3 grid, row by row: ProjectEditor computes a value as y * 3 + x.</summary>
public enum CameraPosition { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

public enum CameraAspect { Original, Classic, Square, Portrait, Vertical }

public enum CursorType { MacOS, Classic, White, Highlight, Touch, Pointer }

/// <summary>How the drawn cursor follows the recorded one; None draws it unsmoothed.</summary>
public enum CursorAnimation { Smooth, Medium, Rapid, None }

public enum ScreenAnimation { Default, Fluid }

public enum BackgroundKind { Gradient, Solid, Wallpaper, Image, Brand, Charcoal }

public enum ClickEffect { None, Ripple }

public enum ClickSound { None, Soft, Snap }

public enum MotionPreset { Smooth }

/// <summary>The artwork a planned cursor is drawn with (CursorPlan.Art).</summary>
public enum CursorArt { Classic, White, Highlight, Click, Hold, Recorded }

public enum SelectionKind { None, Clip, Zoom, Layout, Mask, Overlay, Audio }
