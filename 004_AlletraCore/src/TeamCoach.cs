namespace Alletra.Core;

/// <summary>
/// A suggested fix, carried as plain data.
/// </summary>
public abstract record CoachFix
{
    /// <summary>
    /// The protected constructor keeps the kinds of fix limited to the nested records.
    /// </summary>
    protected CoachFix() { }

    /// <summary>Cut the span between two times.</summary>
    public sealed record Cut(double Start, double End) : CoachFix;

    /// <summary>Add a zoom over a span.</summary>
    public sealed record Zoom(double Start, double End) : CoachFix;

    /// <summary>No automatic fix.</summary>
    public sealed record Ideas : CoachFix;
}

/// <summary>A tip the coach gives.</summary>
/// <param name="Id">Identifies the tip.</param>
/// <param name="Text">The tip's full wording.</param>
/// <param name="Short">A shorter wording.</param>
/// <param name="Mood">What kind of tip this is.</param>
/// <param name="At">When it applies.</param>
/// <param name="Fix">What the coach can carry out, if anything.</param>
/// <param name="FixTitle">The title of the fix, when there is one.</param>
public sealed record CoachTip(
    string Id,
    string Text,
    string Short,
    CoachMood Mood,
    double At,
    CoachFix Fix,
    string? FixTitle);
