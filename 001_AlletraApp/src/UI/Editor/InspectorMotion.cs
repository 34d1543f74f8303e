/*
 * Builds the motion panel of the editor inspector: option cards for camera and cursor animation
 * and sliders for motion blur, each reading `model.Style` and writing through `model.EditStyle`.
 * The camera section sits inside an `InspectorParts.Region` keyed on the current
 * `ScreenAnimation`, whose builder creates the section again with a subtitle for that value. It
 * reuses the same card grid each time, moving it out of any earlier section with `Detach`.
 */
using Alletra.App.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Library;
using Alletra.Core;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

internal static partial class InspectorMotion
{
    /// <summary>
    /// A freshly constructed `StyleConfig`; its `MotionBlurAmount` and `Volume` values are passed
    /// as the last argument of the matching sliders here and in `BuildAudio`.
    /// </summary>
    static readonly StyleConfig d = new();

    public static UIElement Build(EditorModel model, Binder b)
    {
        var stack = UI.VStack();
        // One card per `ScreenAnimation` value, marked selected when `model.Style` holds that
        // value. `Default` shows the scope icon and every other value shares the curve-path icon.
        var camera = UI.Columns(2, 6, Enum.GetValues<ScreenAnimation>().Select(a =>
            UI.OptionCard(b, UI.Icon(a == ScreenAnimation.Default ? "scope" : "point.topleft.down.to.point.bottomright.curvepath", 16),
                a.ToString(), () => model.Style.ScreenAnimation == a,
                () => model.EditStyle(s => s.ScreenAnimation = a))));
        // The builder can run again while `camera` stays the same object, and a XAML element can
        // have only one parent, so a grid still attached to an earlier section is detached before
        // being placed.
        stack.Children.Add(InspectorParts.Region(b,
            () => model.Style.ScreenAnimation,
            _ => UI.Section("Camera motion", camera.Parent == null ? camera : Detach(camera),
                subtitle: AnimationInfo.Subtitle(model.Style.ScreenAnimation))));

        // One card per `CursorAnimation` value, each with its icon from `CursorGlyph`.
        var cursor = UI.Columns(4, 6, Enum.GetValues<CursorAnimation>().Select(a =>
            UI.OptionCard(b, UI.Icon(CursorGlyph(a), 16), a.ToString(),
                () => model.Style.CursorAnimation == a,
                () => model.EditStyle(s => s.CursorAnimation = a))));
        stack.Children.Add(UI.Section("Cursor motion", cursor));

        // Three per-source blur sliders, each ranging 0 to 2 with 1 as the last argument, placed
        // under the Fine-tune disclosure below.
        var fine = UI.VStack(12,
            UI.SliderRow(b, "Cursor", () => model.Style.MotionBlurCursor, v => model.EditStyle(s => s.MotionBlurCursor = v), 0, 2, 1),
            UI.SliderRow(b, "Zooming", () => model.Style.MotionBlurZoom, v => model.EditStyle(s => s.MotionBlurZoom = v), 0, 2, 1),
            UI.SliderRow(b, "Panning", () => model.Style.MotionBlurMove, v => model.EditStyle(s => s.MotionBlurMove = v), 0, 2, 1));
        stack.Children.Add(UI.Section("Motion blur", UI.VStack(12,
            UI.SliderRow(b, "Amount", () => model.Style.MotionBlurAmount, v => model.EditStyle(s => s.MotionBlurAmount = v), 0, 1, d.MotionBlurAmount),
            UI.Disclosure("Fine-tune", fine, false)), "Cinematic blur on fast cursor and camera moves."));
        return stack;
    }

    /// <summary>
    /// Any value without its own case gets the plain cursorarrow icon.
    /// </summary>
    internal static string CursorGlyph(CursorAnimation a) => a switch
    {
        CursorAnimation.None => "wind",
        CursorAnimation.Smooth => "cursorarrow.motionlines",
        CursorAnimation.Rapid => "hare",
        _ => "cursorarrow",
    };

    /// <summary>Take an element out of its current parent so it can be placed again.</summary>
    static FrameworkElement Detach(FrameworkElement e)
    {
        // Only `Panel` and `Border` parents are handled; an element under any other kind of parent
        // is returned still attached.
        if (e.Parent is Panel p) p.Children.Remove(e);
        else if (e.Parent is Border border) border.Child = null;
        return e;
    }

}
