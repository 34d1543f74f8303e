/*
 * Maps output aspects, cursor types and animation presets to UI text and numbers. For an aspect
 * that means a title, a short form, use-case text and a width-to-height ratio. The animation
 * presets give spring parameters for cursor and screen motion. The discard arm of each switch
 * covers every value not named, so in Title, Short and Ratio that arm is the 4:5 case.
 */
namespace Alletra.Core;

/// <summary>
/// A record, so two parameter sets with the same three numbers compare equal.
/// </summary>
public sealed record SpringParams(double Stiffness, double Damping, double Mass);

public static class OutputAspectInfo
{
    public static string Title(this OutputAspect a) => a switch
    {
        OutputAspect.Source => "Auto",
        OutputAspect.Wide => "Wide 16:9",
        OutputAspect.Vertical => "Vertical 9:16",
        OutputAspect.Square => "Square 1:1",
        OutputAspect.Standard => "Classic 4:3",
        OutputAspect.Tall => "Tall 3:4",
        _ => "Portrait 4:5",
    };

    public static string Short(this OutputAspect a) => a switch
    {
        OutputAspect.Source => "Auto",
        OutputAspect.Wide => "16:9",
        OutputAspect.Vertical => "9:16",
        OutputAspect.Square => "1:1",
        OutputAspect.Standard => "4:3",
        OutputAspect.Tall => "3:4",
        _ => "4:5",
    };

    /// <summary>
    /// Unlike Title and Short, this names Feed, and the Presentations arm covers Standard, Tall and
    /// any other value.
    /// </summary>
    public static string UseCase(this OutputAspect a) => a switch
    {
        OutputAspect.Source or OutputAspect.Wide => "YouTube, websites, decks",
        OutputAspect.Vertical => "Reels, TikTok, Shorts",
        OutputAspect.Square => "LinkedIn, X, feeds",
        OutputAspect.Feed => "Instagram & LinkedIn feed",
        _ => "Presentations",
    };

    /// <summary>
    /// Source follows the recording's own shape, and Max keeps a zero height from dividing by zero.
    /// The fixed ratios are width over height: 9:16 gives 0.5625.
    /// </summary>
    public static double Ratio(this OutputAspect a, Size source) => a switch
    {
        OutputAspect.Source => source.Width / Math.Max(source.Height, 1),
        OutputAspect.Wide => 16.0 / 9,
        OutputAspect.Standard => 4.0 / 3,
        OutputAspect.Square => 1,
        OutputAspect.Vertical => 9.0 / 16,
        OutputAspect.Tall => 0.75,
        _ => 0.8,
    };
}

/// <summary>What each option is called in the UI. One case per value.</summary>
public static class CursorTypeInfo
{
    public static string Title(this CursorType c) => c switch
    {
        CursorType.MacOS => "As recorded",
        CursorType.Classic => "Classic",
        CursorType.White => "White",
        CursorType.Highlight => "Spotlight",
        CursorType.Touch => "Touch",
        _ => "Ring",
    };
}

public static class AnimationInfo
{
    /// <summary>
    /// Returns null for any animation not listed, so callers must handle a missing spring.
    /// </summary>
    public static SpringParams? Spring(this CursorAnimation a) => a switch
    {
        CursorAnimation.Smooth => new SpringParams(220, 34, 1.6),
        CursorAnimation.Medium => new SpringParams(420, 46, 1.3),
        CursorAnimation.Rapid => new SpringParams(900, 62, 1.0),
        _ => null,
    };

    /// <summary>
    /// The non-default spring has lower stiffness and more mass than Default, in line with the more
    /// fluid subtitle below.
    /// </summary>
    public static SpringParams Spring(this ScreenAnimation a) => a switch
    {
        ScreenAnimation.Default => new SpringParams(250, 40, 2.25),
        _ => new SpringParams(170, 50, 3),
    };

    public static string Subtitle(this ScreenAnimation a) => a switch
    {
        ScreenAnimation.Default => "Stabilizes quickly, easy to follow and read",
        _ => "More fluid, for creative content",
    };
}
