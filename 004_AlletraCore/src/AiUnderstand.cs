namespace Alletra.Core;

/// <summary>
/// Guesses what the creator wants from their words: the component type and whether they want a
/// composed design (drawn with Alletra's shapes and text) or a Motion graphic (a real animated scene:
/// kinetic type on the beat, counters, an icon reveal, a logo drawing itself…), which is where
/// AI-drawn motion graphics are at their best.
/// </summary>
public static class AiUnderstand
{
    /// <summary>
    /// Plain substring match, so short words also hit inside longer ones, e.g. "stat" matches
    /// "state" and "cta" matches "doctах"-free words like "actas".
    /// </summary>
    static bool Has(string p, params string[] words) => words.Any(p.Contains);

    public static AiComponentKind GuessKind(string prompt)
    {
        // Order is the priority: the first rule that matches wins, so "pricing slide with a
        // button" becomes a Slide, not a Cta.
        var p = prompt.ToLowerInvariant();
        if (Has(p, "stomp")) return AiComponentKind.Graphic; // the composer's "On the beat" chip
        if (Has(p, "lower third", "lower-third", "name tag", "name and title")) return AiComponentKind.LowerThird;
        if (Has(p, "slide", "agenda", "pricing", "plans")) return AiComponentKind.Slide;
        if (Has(p, "button", "subscribe", "call to action", "cta", "try it", "sign up", "download")) return AiComponentKind.Cta;
        if (Has(p, "stat", "%", "× ", "x faster", "callout", "arrow", "highlight", "pointing")) return AiComponentKind.Callout;
        if (Has(p, "chart", "graph", "logo", "morph", "counter", "icons", "animation")) return AiComponentKind.Graphic;
        if (Has(p, "title", "heading", "headline", "chapter", "says")) return AiComponentKind.Title;
        if (Has(p, "badge", "corner", "progress", "step ", "handle", "watermark")) return AiComponentKind.Overlay;
        return AiComponentKind.Auto;
    }

    public static AiCreateMode GuessMode(string prompt, AiComponentKind kind)
    {
        var p = prompt.ToLowerInvariant();
        // Image words beat motion words, so "animated illustration" is Images mode.
        if (Has(p, "photo", "picture", "image of", "illustration", "painting", "realistic")) return AiCreateMode.Images;
        if (Has(p, "stomp", "kinetic", "on the beat", "animat", "moving", "reveal", "morph", "drawing itself", "counter", "chart", "grows", "spins", "logo")
            || kind == AiComponentKind.Graphic) return AiCreateMode.Motion;
        return AiCreateMode.Design;
    }
}
