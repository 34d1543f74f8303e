namespace Alletra.Core;

/// <summary>What the editing room says while a change happens, as a simple path
/// someone can follow: screens read → change made → checked → rendered → mixed.</summary>
public enum ChangeStep { Screens, Looking, Changing, Checking, Rendering, Mixing }

public static class ChangeSteps
{
    public static string Title(this ChangeStep s) => s switch
    {
        ChangeStep.Screens => "Reading your new screens",
        ChangeStep.Looking => "Looking at this part",
        ChangeStep.Changing => "Making your change",
        ChangeStep.Checking => "Checking it plays perfectly",
        ChangeStep.Rendering => "Rendering",
        _ => "Putting the sound back",
    };

    /// <summary>The step for a message the room emits; null when none matches.</summary>
    public static ChangeStep? Of(string message)
    {
        // Matching is case-insensitive, and order matters: the first rule that matches wins.
        var m = message.ToLowerInvariant();
        if (m.Contains("new screens")) return ChangeStep.Screens;
        if (m.Contains("looking")) return ChangeStep.Looking;
        if (m.Contains("making your change")) return ChangeStep.Changing;
        // A message mentioning both checking and mixing is read as Checking because this test
        // comes first.
        if (m.Contains("checking") || m.Contains("fixing")) return ChangeStep.Checking;
        // StartsWith, unlike the others, so "rendering" later in a sentence does not count.
        if (m.StartsWith("rendering")) return ChangeStep.Rendering;
        if (m.Contains("mixing")) return ChangeStep.Mixing;
        return null;
    }

    /// <summary>"Rendering 62%" → 0.62, for a bar instead of a percentage count-up.</summary>
    public static double? RenderFraction(string message)
    {
        // Only the first run of digits is read: "Rendering 62% of 3" gives 0.62; a value over 100
        // gives a fraction over 1.
        var digits = new string(message.SkipWhile(c => !char.IsAsciiDigit(c))
            .TakeWhile(char.IsAsciiDigit).ToArray());
        // TryParse fails on digit runs too long for an int, giving null instead of throwing.
        return digits.Length > 0 && int.TryParse(digits, out var n) ? n / 100.0 : null;
    }

    /// <summary>seconds → "1:23–1:47"; "the whole film" when no range was shown.</summary>
    public static string RangeText((double Start, double End)? range)
    {
        // Truncates to whole seconds: 83.9 becomes "1:23"; the seconds are always two digits.
        static string T(double s) => $"{(int)s / 60}:{(int)s % 60:00}";
        return range is { } r ? $"{T(r.Start)}–{T(r.End)}" : "the whole film";
    }

    /// <summary>The default request when the person didn't write one.</summary>
    public static string DefaultAsk(bool hasAdditions) =>
        hasAdditions ? "Use the new screens in the film where they fit best."
        : "Our product UI changed — update the film to the new screens.";

    public static readonly string[] Suggestions = { "Make it slower", "Shorter, punchier text", "Bigger product shots", "Change the wording to…", "More energy on the beat" };
}
