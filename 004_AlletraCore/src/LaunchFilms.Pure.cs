/*
 * Describes the native scene templates of a launch film and turns scenes into timeline clips. Each
 * template's title, symbol name, default length in seconds and ready-made sample scene are chosen
 * by its own switch. LaunchClips stores a scene on an overlay clip as an element and reads it
 * back. LaunchText holds the text helpers the templates share: splitting "value: label" items,
 * finding a number to count up, and wrapping text to a character budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alletra.Core;

/// <summary>
/// Launch Films, the pure half. A film is a sequence of scenes; each scene is one of the native
/// templates below, with its own title, symbol, default length and sample content.
/// </summary>
public enum LaunchTemplate
{
    KineticStatement, HeroWord, TypedPrompt, UiFlyover, CardStack, CursorDemo,
    AiStream, FeatureGrid, StatCounter, WordSlot, LogoReveal, CtaEndCard,
    UiDecompose, UiAssemble, UiTour,
}

/// <summary>
/// Each switch in this class names its members explicitly and sends everything else to the discard
/// arm, which holds UiTour's values. A template added to the enum without its own arm therefore
/// takes UiTour's title, symbol, duration and sample without any error.
/// </summary>
public static class LaunchTemplateInfo
{
    public static string Title(this LaunchTemplate t) => t switch
    {
        LaunchTemplate.KineticStatement => "Kinetic Statement",
        LaunchTemplate.HeroWord => "Hero Word",
        LaunchTemplate.TypedPrompt => "Typed Prompt",
        LaunchTemplate.UiFlyover => "Product Flyover",
        LaunchTemplate.CardStack => "Card Stack",
        LaunchTemplate.CursorDemo => "Product Demo",
        LaunchTemplate.AiStream => "AI Answer",
        LaunchTemplate.FeatureGrid => "Feature Grid",
        LaunchTemplate.StatCounter => "Big Stats",
        LaunchTemplate.WordSlot => "Word Slot",
        LaunchTemplate.LogoReveal => "Logo Reveal",
        LaunchTemplate.CtaEndCard => "End Card",
        LaunchTemplate.UiDecompose => "UI Spotlight",
        LaunchTemplate.UiAssemble => "UI Assemble",
        _ => "UI Tour",
    };

    public static string Symbol(this LaunchTemplate t) => t switch
    {
        LaunchTemplate.KineticStatement => "textformat",
        LaunchTemplate.HeroWord => "textformat.size.larger",
        LaunchTemplate.TypedPrompt => "character.cursor.ibeam",
        LaunchTemplate.UiFlyover => "macwindow.on.rectangle",
        LaunchTemplate.CardStack => "rectangle.stack",
        LaunchTemplate.CursorDemo => "cursorarrow.click.2",
        LaunchTemplate.AiStream => "sparkles",
        LaunchTemplate.FeatureGrid => "square.grid.3x2",
        LaunchTemplate.StatCounter => "number",
        LaunchTemplate.WordSlot => "rectangle.stack.badge.play",
        LaunchTemplate.LogoReveal => "seal",
        LaunchTemplate.CtaEndCard => "flag.checkered",
        LaunchTemplate.UiDecompose => "square.3.layers.3d.down.right",
        LaunchTemplate.UiAssemble => "square.grid.3x3.square",
        _ => "cursorarrow.motionlines",
    };

    /// <summary>
    /// UiTour, reached only through the discard arm, gets the longest default, 5.5. The two
    /// word-only templates get the shortest, 2.6.
    /// </summary>
    public static double DefaultDuration(this LaunchTemplate t) => t switch
    {
        LaunchTemplate.HeroWord or LaunchTemplate.WordSlot => 2.6,
        LaunchTemplate.KineticStatement or LaunchTemplate.LogoReveal => 3.0,
        LaunchTemplate.TypedPrompt or LaunchTemplate.FeatureGrid
            or LaunchTemplate.StatCounter or LaunchTemplate.CtaEndCard => 3.6,
        LaunchTemplate.UiFlyover or LaunchTemplate.CardStack or LaunchTemplate.AiStream => 4.0,
        LaunchTemplate.CursorDemo or LaunchTemplate.UiDecompose => 5.0,
        LaunchTemplate.UiAssemble => 4.0,
        _ => 5.5,
    };

    /// <summary>
    /// Every call constructs a fresh scene, so a caller can edit the returned sample freely. UiTour
    /// and any unlisted template get a scene built from the template alone, with no sample content.
    /// </summary>
    public static LaunchScene Sample(this LaunchTemplate t) => t switch
    {
        LaunchTemplate.KineticStatement => new LaunchScene(t, new[] { "Support that runs", "[itself]." }),
        LaunchTemplate.HeroWord =>
            new LaunchScene(t, new[] { "[Faster.]" }, subtitle: "Every reply, every time"),
        LaunchTemplate.TypedPrompt =>
            new LaunchScene(t, new[] { "Summarize this week's tickets" }, subtitle: "Ask anything"),
        LaunchTemplate.UiFlyover => new LaunchScene(t, new[] { "Your whole inbox,", "[finally calm]." },
            items: new[] { "Refund for order #2841", "Can't log in on mobile", "Invoice for March",
                "Feature request: dark mode", "Shipping to Canada?" }),
        LaunchTemplate.CardStack => new LaunchScene(t, new[] { "Every channel.", "[One place.]" },
            items: new[] { "Email: 128 open", "Chat: 42 live", "Slack: 17 threads", "Phone: 9 callbacks" }),
        LaunchTemplate.CursorDemo => new LaunchScene(t, new[] { "Set it up in [seconds]" },
            items: new[] { "Workflow name: Refund requests", "Assign to: Billing team", "Priority: High" },
            cta: "Save workflow"),
        LaunchTemplate.AiStream => new LaunchScene(t,
            new[] { "How do I reset my password?" },
            items: new[]
            {
                "Go to Settings → Security and choose “Reset password”. We'll email you a " +
                "secure link that works for 30 minutes."
            }),
        LaunchTemplate.FeatureGrid => new LaunchScene(t, new[] { "Works with your [stack]" },
            items: new[]
            {
                "envelope.fill", "bubble.left.and.bubble.right.fill", "cart.fill", "chart.bar.fill",
                "calendar", "doc.text.fill", "bolt.fill", "lock.fill", "person.2.fill",
                "globe", "creditcard.fill", "gearshape.fill",
            }),
        LaunchTemplate.StatCounter => new LaunchScene(t, new[] { "Results that [compound]" },
            items: new[] { "62%: tickets resolved", "4.8×: faster replies", "$1.2M: saved a year" }),
        LaunchTemplate.WordSlot => new LaunchScene(t, new[] { "Built for" }, "", null, "", "",
            new[] { "startups", "agencies", "enterprise", "everyone" }),
        LaunchTemplate.LogoReveal => new LaunchScene(t, new[] { "Acme" },
            subtitle: "The self-running support desk"),
        LaunchTemplate.CtaEndCard => new LaunchScene(t, new[] { "Try it [free] today" },
            cta: "Start free trial", url: "acme.com"),
        LaunchTemplate.UiDecompose => new LaunchScene(t, new[] { "Every detail, [in focus]" }),
        LaunchTemplate.UiAssemble => new LaunchScene(t, new[] { "Built from [the ground up]" }),
        _ => new LaunchScene(t),
    };

    /// <summary>True when the clip carries the product screenshot, which paints the same in both styles.</summary>
    public static bool DrawsGenericUI(this LaunchTemplate t) => t switch
    {
        LaunchTemplate.TypedPrompt or LaunchTemplate.UiFlyover or LaunchTemplate.CardStack
            or LaunchTemplate.CursorDemo or LaunchTemplate.AiStream => true,
        _ => false,
    };
}

/// <summary>
/// Launch and SceneClip are the two directions of one round trip: SceneClip stores the scene
/// through ToElement, and Launch rebuilds it through FromElement.
/// </summary>
public static class LaunchClips
{
    /// <summary>
    /// A clip whose content has no scene element, such as any overlay that is not a launch scene,
    /// yields null rather than throwing.
    /// </summary>
    public static LaunchScene? Launch(this OverlayClip clip) =>
        clip.Content.Scene is { } element ? LaunchScene.FromElement(element) : null;

    /// <summary>
    /// A scene as a timeline clip: it zooms through on the way in and blur-dissolves on the way
    /// out, each over half a second.
    /// </summary>
    public static OverlayClip SceneClip(LaunchScene scene, double start, double duration,
        int track) => new()
        {
            Track = track,
            Start = start,
            Duration = duration,
            Content = new OverlayContent { Scene = scene.ToElement() },
            TransitionIn = SceneTransition.ZoomThrough,
            TransitionOut = SceneTransition.BlurDissolve,
            TransitionDuration = 0.5,
        };
}

/// <summary>
/// The display helpers every launch template shares.
/// </summary>
public static class LaunchText
{
    /// <summary>
    /// The pattern is unsigned digits with an optional fractional part. It has no sign and no
    /// thousands separator, so "-3" leaves "-" in the prefix, and "1,200" matches only the "1".
    /// </summary>
    private static readonly Regex Number = new("[0-9]+(\\.[0-9]+)?", RegexOptions.Compiled);

    /// <summary>Splits "value: label" so the value can own the eye.</summary>
    public static (string Value, string Label) Split(string item)
    {
        // Only the first colon splits, so any later colons stay in the label. For example, "62%:
        // tickets resolved" gives ("62%", "tickets resolved"). An item without a colon comes back
        // as it is, untrimmed, with an empty label.
        var colon = item.IndexOf(':');
        return colon < 0 ? (item, "") : (item[..colon].Trim(), item[(colon + 1)..].Trim());
    }

    /// <summary>
    /// Finds the first number in a string so it can be counted up, with the text around it and
    /// the number of decimals it was written with.
    /// </summary>
    public static (string Prefix, double Value, string Suffix, int Decimals)? ParseNumber(string s)
    {
        // Only the first match is used, and it is parsed invariantly so a comma decimal separator
        // in the user's culture cannot change it. Decimals is the count of digits after the dot.
        // For "$1.2M", the match "1.2" has length 3 with the dot at 1, so 3-1-1 = 1, giving ("$",
        // 1.2, "M", 1). A string with no digits gives null.
        var m = Number.Match(s);
        return !m.Success || !double.TryParse(m.Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value)
            ? null
            : (s[..m.Index], value, s[(m.Index + m.Length)..],
                m.Value.IndexOf('.') is var d && d >= 0 ? m.Value.Length - d - 1 : 0);
    }

    /// <summary>Word-wrap to a character budget, so text fits a frame it was given.</summary>
    public static List<string> Wrap(string s, int width)
    {
        var lines = new List<string>();
        var line = "";
        // Empty entries are dropped, so runs of spaces collapse to one, and empty or all-space
        // input returns an empty list. Tabs and newlines are not separators.
        foreach (var word in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The +1 counts the joining space. The line.Length > 0 guard keeps a word longer than
            // the width from emitting an empty line first, so such a word sits alone on an
            // over-long line rather than being broken. For example, width 10 and "Every channel
            // one place" give "Every", "channel", "one place", because 3+5+1 = 9 still fits.
            if (line.Length + word.Length + 1 > width && line.Length > 0)
            {
                lines.Add(line);
                line = "";
            }

            line += (line.Length == 0 ? "" : " ") + word;
        }

        // The last line is never pushed inside the loop, so it is added here unless the input had
        // no words.
        if (line.Length > 0)
        {
            lines.Add(line);
        }

        return lines;
    }
}
