namespace Alletra.Core;

/// <summary>
/// One entry in the library: metadata plus a prototype Design that gets duplicated into a track when chosen.
/// </summary>
public sealed class OverlayTemplate
{
    public string Id { get; }
    public string Name { get; }
    public TemplateCategory Category { get; }
    public double Duration { get; }
    public Point Center { get; }
    public Size Size { get; }
    public OverlayAnimation Enter { get; }
    public OverlayAnimation Exit { get; }
    public Design Design { get; }
    public string Keywords { get; }
    /// <summary>Scene transition into the clip, applied only when the design is a full-bleed scene with a backdrop.</summary>
    public SceneTransition TransitionIn { get; }
    public SceneTransition TransitionOut { get; }

    public OverlayTemplate(string id, string name, TemplateCategory category, Design design, double duration = 4, Point? position = null, Size? size = null,
                           OverlayAnimation enter = OverlayAnimation.Rise, OverlayAnimation exit = OverlayAnimation.Fade, string keywords = "",
                           SceneTransition transitionIn = SceneTransition.ZoomThrough, SceneTransition transitionOut = SceneTransition.BlurDissolve)
    {
        Id = id; Name = name; Category = category; Design = design; Duration = duration;
        // Defaults place the overlay centred at 1.2 by 0.4 of the frame.
        Center = position ?? new Point(0.5, 0.5); Size = size ?? new Size(1.2, 0.4);
        Enter = enter; Exit = exit; Keywords = keywords;
        TransitionIn = transitionIn; TransitionOut = transitionOut;
    }

    /// <summary>Instantiate at a time: a deep copy of the prototype with fresh layer ids, so one template chosen twice is two independent clips.</summary>
    public OverlayClip Clip(double at = 0, int track = 0)
    {
        // The prototype is copied so edits to the clip never reach the library entry.
        var design = Design.Copy();
        // Fresh ids keep two clips from the same template distinct.
        foreach (var l in design.Layers) l.Id = Guid.NewGuid();

        // A design with no backing shape of its own: text layers without a shadow get one, so they read over any shot.
        if (!design.FullBleed && !design.Layers.Any(l => l.Kind == LayerKind.Shape))
            foreach (var l in design.Layers) if (l.Kind == LayerKind.Text && l.Shadow == 0) l.Shadow = 0.9;

        var clip = new OverlayClip
        {
            Track = track, Start = at, Duration = Duration,
            Content = OverlayContent.Of(design),
            Center = Center, Size = Size, Enter = Enter, Exit = Exit,
        };

        // A full-bleed overlay with a backdrop is a scene itself, so the scene transitions move onto the overlay.
        if (design.FullBleed && design.Layers.Any(l => l.Kind == LayerKind.Backdrop))
        {
            clip.TransitionIn = TransitionIn;
            clip.TransitionOut = TransitionOut;
        }
        return clip;
    }
}
