using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;

// Cursor and keystrokes.
namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

internal static class InspectorCursor
{
    // The pointer shape is picked from small preview cards.
    public static UIElement Build(EditorModel model, Binder b)
    {
        // The panel is empty only when there are neither moves nor clicks; a recording with clicks
        // alone still gets the full editor.
        if (model.Bundle.Input.Moves.Count == 0 && model.Bundle.Input.Clicks.Count == 0)
            return InspectorParts.EmptyState("cursorarrow.slash", "No cursor in this recording",
                "Alletra follows your pointer while you record your screen, then smooths it and adds click effects. This video has no pointer movement to work with.",
                ("New Recording", Shell.StartRecorder));

        StackPanel content = UI.VStack();
        // One card per CursorType value, in enum order; a new enum member gets a card
        // automatically and falls to the plain arrow glyph unless Glyph handles it.
        IEnumerable<UIElement> options = ((CursorType[])Enum.GetValues(typeof(CursorType)))
            .Select(t => (UIElement)UI.OptionCard(b, Glyph(t), CursorTypeInfo.Title(t),
                () => model.Style.CursorType == t, () => model.EditStyle(s => s.CursorType = t)));
        // Size and shape cards stay in the tree but are disabled while the cursor is hidden, so
        // their values survive toggling Show cursor.
        StackPanel customize = InspectorParts.EnabledWhen(b, UI.VStack(12,
            UI.SliderRow(b, "Size", () => model.Style.CursorScale, v => model.EditStyle(s => s.CursorScale = v),
                0.8, 3, d.CursorScale, InspectorParts.Times),
            UI.Columns(3, 6, options)), () => model.Style.ShowCursor);

        content.Children.Add(UI.Section("Appearance", UI.VStack(12,
            UI.ToggleRow(b, "Show cursor", () => model.Style.ShowCursor, v => model.EditStyle(s => s.ShowCursor = v)),
            customize)));

        StackPanel behaviorContent = UI.VStack(12,
            UI.ToggleRow(b, "Always use pointer", () => model.Style.AlwaysDefaultCursor,
                v => model.EditStyle(s => s.AlwaysDefaultCursor = v), "Don't switch shapes, e.g. when selecting text."),
            UI.ToggleRow(b, "Hide when not moving", () => model.Style.HideIdleCursor,
                v => model.EditStyle(s => s.HideIdleCursor = v)),
            InspectorParts.Region(b, () => model.Style.HideIdleCursor, inner => !model.Style.HideIdleCursor ? null : UI.NestedCard(
                UI.SliderRow(inner, "Hide after", () => model.Style.HideIdleAfter, v => model.EditStyle(s => s.HideIdleAfter = v),
                    0.5, 5, d.HideIdleAfter, v => $"{v:0.0}s"))),
            UI.ToggleRow(b, "Loop position", () => model.Style.LoopCursor, v => model.EditStyle(s => s.LoopCursor = v),
                "Returns to where it started near the end — for seamless loops."),
            UI.SliderRow(b, "Tilt", () => model.Style.CursorRotation, v => model.EditStyle(s => s.CursorRotation = v),
                0, 1, d.CursorRotation));
        content.Children.Add(InspectorParts.EnabledWhen(b,
            UI.Section("Behavior", behaviorContent), () => model.Style.ShowCursor));

        StackPanel clicksContent = UI.VStack(12,
            UI.PropertyRow("Effect", UI.ChipPicker(b, (ClickEffect[])Enum.GetValues(typeof(ClickEffect)),
                e => e.ToString(), () => model.Style.ClickStyle, e => model.EditStyle(s => s.ClickStyle = e)), 70),
            UI.PropertyRow("Sound", UI.ChipPicker(b, (ClickSound[])Enum.GetValues(typeof(ClickSound)),
                e => e.ToString(), () => model.Style.ClickSound, e => model.EditStyle(s => s.ClickSound = e)), 70),
            InspectorParts.Region(b, () => model.Style.ClickSound != ClickSound.None, inner =>
                model.Style.ClickSound == ClickSound.None ? null : UI.NestedCard(UI.VStack(12,
                    UI.SliderRow(inner, "Volume", () => model.Style.ClickVolume, v => model.EditStyle(s => s.ClickVolume = v), 0, 1, d.ClickVolume),
                    UI.WideButton("Preview sound", () => ClickSoundPlayer.Play(model.Style.ClickSound, model.Style.ClickVolume), symbol: "speaker.wave.2.fill")))));
        content.Children.Add(UI.Section("Clicks", clicksContent));

        StackPanel advanced = UI.VStack(12,
            UI.SliderRow(b, "Stop early", () => model.Style.StopCursorAtEnd, v => model.EditStyle(s => s.StopCursorAtEnd = v), 0, 3, d.StopCursorAtEnd,
                v => v < 0.05 ? "Off" : $"{v:0.0}s", subtitle: "Freeze the cursor before the end so the click on Stop isn't shown."),
            UI.ToggleRow(b, "Remove shakes", () => model.Style.RemoveShakes, v => model.EditStyle(s => s.RemoveShakes = v),
                "Ignore tiny jitters, e.g. from accessibility tools."),
            UI.ToggleRow(b, "Steady cursor shapes", () => model.Style.OptimizeCursorTypes, v => model.EditStyle(s => s.OptimizeCursorTypes = v),
                "Avoid quick flickers between cursor types."));
        content.Children.Add(UI.Section("Advanced", advanced));

        return content;
    }

    public static UIElement BuildKeystrokes(EditorModel model, Binder b)
    {
        // A null key list and an empty one both show the empty state.
        if (model.Bundle.Input.Keys == null || model.Bundle.Input.Keys.Count <= 0)
            return InspectorParts.EmptyState("command", "No keystrokes captured",
                "Turn on “Capture keyboard shortcuts” in the recorder's settings, and the shortcuts you press will show as key caps in the video.");

        StackPanel content = UI.VStack();
        content.Children.Add(UI.Section("Shortcut labels", UI.VStack(12,
            UI.ToggleRow(b, "Show shortcuts", () => model.Style.ShowShortcuts, v => model.EditStyle(s => s.ShowShortcuts = v), "Pressed shortcuts appear as key caps in the video."),
            UI.SliderRow(b, "Size", () => model.Style.ShortcutSize, v => model.EditStyle(s => s.ShortcutSize = v), 0.6, 1.8, 1, InspectorParts.Times),
            UI.ToggleRow(b, "Single keys too", () => model.Style.SingleKeyShortcuts, v => model.EditStyle(s => s.SingleKeyShortcuts = v), "Normally only Ctrl, Alt and Windows-key combinations are shown."))));
        // The lane toggle writes a timeline track, not a style field, so it is not routed through
        // EditStyle.
        content.Children.Add(UI.Section("Timeline", UI.ToggleRow(b, "Show keys lane", () => model.IsTrackOn("shortcuts"), v => model.SetTrack("shortcuts", v))));
        return content;
    }

    /// <summary>
    /// Defaults for the slider reset values come from a fresh StyleConfig, shared by every panel
    /// built here.
    /// </summary>
    private static readonly StyleConfig d = new StyleConfig();

    // A miniature of each cursor type.
    private static UIElement Glyph(CursorType type)
    {
        switch (type)
        {
            case CursorType.Classic:
                VectorIcon small = UI.Icon("cursorarrow", 20);
                small.FontWeight = UI.Bold;
                return small;
            case CursorType.MacOS:
                Grid shadow = new Grid();
                VectorIcon shade = UI.Icon("cursorarrow", 20, Tokens.BlackAt(0.5));
                // A half-transparent black copy shifted half a pixel right and one pixel down
                // under the white arrow draws a drop shadow.
                shade.Translation = new Vector3(0.5f, 1, 0);
                shadow.Children.Add(shade);
                shadow.Children.Add(UI.Icon("cursorarrow", 20, Tokens.White));
                return shadow;
            case CursorType.Highlight:
                Grid halo = new Grid();
                // The ellipse is drawn first so it sits behind the arrow, and is shifted up and
                // left toward the tip.
                halo.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = Tokens.Fixed(Tokens.Hex(0xFFD60Au), 0.5), Translation = new Vector3(-5, -5, 0) });
                halo.Children.Add(UI.Icon("cursorarrow", 20));
                return halo;
            case CursorType.Touch:
                return new Ellipse { Width = 20, Height = 20, Fill = Tokens.PrimaryAt(0.6) };
            case CursorType.Pointer:
                return new Ellipse { Width = 20, Height = 20, Stroke = Tokens.Primary, StrokeThickness = 2.5 };
            default:
                return UI.Icon("cursorarrow", 20);
        }
    }
}
