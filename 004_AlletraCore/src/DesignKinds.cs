namespace Alletra.Core;

// The kinds a designed overlay is built from. Values are stored by name (AlletraJson), and an
// unknown name reads as the first value, so each enum leads with its plain default.

/// <summary>How an overlay or layer comes in and goes out (OverlayPlan.Animate).</summary>
public enum OverlayAnimation { None, Fade, Rise, Drop, SlideLeft, SlideRight, Pop, Zoom, Blur, Wipe, Typewriter, Bounce }

/// <summary>A layer's motion while it stays on screen (OverlayPlan.Loop).</summary>
public enum LoopMotion { None, Pulse, Float, Wiggle }

/// <summary>The cut between two full-bleed scenes, in the order the pickers list them.</summary>
public enum SceneTransition
{
    Crossfade, BlurDissolve, Push, Swipe, SlideOver, ZoomThrough, Iris, SoftWipe,
    Spin, Glitch, LightLeak, Flash, DipToBlack, PageCurl, Ripple, Bars,
}

/// <summary>Font looks; FontChoiceInfo.Families names the installed families for each.</summary>
public enum FontChoice { Sans, Rounded, Serif, Mono, Display, Grotesk, Condensed, Didone, Slab, Marker, Script, Futura }

public enum FontWeightChoice { Regular, Medium, Semibold, Bold, Heavy, Black, Light }

public enum TextAlign { Left, Center, Right }

public enum ShapeKind
{
    Rect, RoundedRect, Capsule, Circle, Ring, Box, Line, Arrow, CurvedArrow,
    Underline, Highlighter, Star, Bubble, Triangle, Spotlight,
}

public enum EffectKind
{
    Confetti, Sparkles, Snow, Bokeh, Hearts, EmojiRain, Dust, LightLeak,
    FilmGrain, Vignette, Letterbox, Vhs, GlowFrame, Viewfinder, Countdown, ColorWash,
}

public enum LayerKind { Text, Shape, Sticker, Backdrop, Progress, Effect, Video }

/// <summary>Browse categories; TemplateCategoryInfo.IsTemplate relies on the first six being the templates.</summary>
public enum TemplateCategory { Slides, Title, Intros, LowerThirds, Callouts, Social, Text, Effects, Shapes, Stickers, Extras }

/// <summary>The easing of a motion key (MEaseMath.At); Hold steps at the end of the segment.</summary>
public enum MEase { Linear, OutCubic, ExpoOut, InOut, Back, Spring, Gentle, Hold, In, Out, Smooth, OutBounce }
