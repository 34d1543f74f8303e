using System;
using System.Collections.Generic;
using System.Linq;

namespace Alletra.Core;

/// <summary>
/// The first window's choices, portable so they are tested on the package instead of only
/// inside the macOS surface. The suggested entry is offered first, ahead of the others.
/// </summary>
public enum MakeIntent { Record, Launch, Edit }

public static class MakeIntents
{
    /// <summary>
    /// Stable keys for storing an intent; Parse reverses them and returns null for anything else,
    /// including a different case.
    /// </summary>
    public static string Raw(this MakeIntent i) => i switch
    {
        MakeIntent.Record => "record",
        MakeIntent.Launch => "launch",
        _ => "edit",
    };

    public static MakeIntent? Parse(string raw) => raw switch
    {
        "record" => MakeIntent.Record,
        "launch" => MakeIntent.Launch,
        "edit" => MakeIntent.Edit,
        _ => null,
    };

    /// <summary>
    /// Titles, details and actions all send the discard arm to Edit, so an out-of-range value reads
    /// as editing.
    /// </summary>
    public static string Title(this MakeIntent i) => i switch
    {
        MakeIntent.Record => "Screen recordings",
        MakeIntent.Launch => "Launch Films",
        _ => "Edit a video",
    };

    public static string Detail(this MakeIntent i) => i switch
    {
        MakeIntent.Record => "Tutorials, demos and walkthroughs that look edited the moment you stop.",
        MakeIntent.Launch => "Motion-designed product films, made from your website.",
        _ => "Bring a video and polish it: cuts, captions, zooms and titles.",
    };

    public static string Action(this MakeIntent i) => i switch
    {
        MakeIntent.Record => "Record your screen",
        MakeIntent.Launch => "Make a launch film",
        _ => "Open the editor",
    };

    public static string ActionDetail(this MakeIntent i) => i switch
    {
        MakeIntent.Record => "Pick a display, window or area.",
        MakeIntent.Launch => "From your site, in a few minutes.",
        _ => "Start empty, or bring a video.",
    };

    public static string Symbol(this MakeIntent i) => i switch
    {
        MakeIntent.Record => "record.circle",
        MakeIntent.Launch => "sparkles.tv",
        _ => "film.stack",
    };

    /// <summary>The intents in the order the first window offers them: the suggested one first.</summary>
    public static IReadOnlyList<MakeIntent> StartOrder(MakeIntent suggested) =>
        new[] { suggested }.Concat(Enum.GetValues<MakeIntent>().Where(i => i != suggested))
            .ToList();
}

/// <summary>
/// The tutorial's plays: short interactive steps, each with a title, a hint and what it showed.
/// </summary>
public enum Play { Zoom, Polish, Director, Film }

public static class Plays
{
    public static string Title(this Play p) => p switch
    {
        Play.Zoom => "Auto zoom",
        Play.Polish => "Polish",
        Play.Director => "Director",
        _ => "Launch film",
    };

    public static string Hint(this Play p) => p switch
    {
        Play.Zoom => "Move your mouse over the screen, then click anywhere",
        Play.Polish => "Flip the switch",
        Play.Director => "Pick something to ask Director",
        _ => "Press play",
    };

    public static string Done(this Play p) => p switch
    {
        Play.Zoom => "Alletra zooms in wherever you click, and smooths your cursor while it's at it.",
        Play.Polish => "Background, corners and shadow — on every recording, before you touch anything.",
        Play.Director => "Ask for an edit in plain words; Director makes it on the timeline.",
        _ => "Alletra directs films like this from your website: you bring the product, it brings the motion.",
    };

    /// <summary>The ordered plays for a start intent, the one closest to that intent first.</summary>
    public static IReadOnlyList<Play> Order(MakeIntent intent) => intent switch
    {
        MakeIntent.Record => new[] { Play.Zoom, Play.Polish, Play.Director, Play.Film },
        MakeIntent.Launch => new[] { Play.Film, Play.Director, Play.Zoom, Play.Polish },
        _ => new[] { Play.Polish, Play.Director, Play.Zoom, Play.Film },
    };

    /// <summary>The untried play to highlight next, or null once every play has been tried.</summary>
    public static Play? NextUntried(MakeIntent intent, IReadOnlySet<Play> tried) =>
        Order(intent).Cast<Play?>().FirstOrDefault(p => !tried.Contains(p!.Value));
}
