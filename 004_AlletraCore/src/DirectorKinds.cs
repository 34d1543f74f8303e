namespace Alletra.Core;

/// <summary>How the Director's mark looks while it says something.</summary>
public enum CoachMood
{
    Expectant,
    Attentive,
    Listening,
    Watching,
    Studying,
    Thinking,
    Working,
    Counting,
    Reveal,
    Proud,
    Surprised,
    Wink,
    Thumb,
    Point,
    Calm,
    Idle,
    Asleep,
    Error,
}

/// <summary>What an idea suggests doing.</summary>
public enum IdeaKind
{
    Zoom,
    Highlight,
    Stat,
    Steps,
    Link,
    Keys,
    Punch,
    Retake,
    Speed,
    Title,
    Praise,
    Ai,
}

/// <summary>Where a Copilot note is in its life.</summary>
public enum NoteStatus
{
    Pending,
    Working,
    Review,
    Question,
    Accepted,
    Failed,
    Dismissed,
}
