/*
 * Builds the inspector panel for the selected zoom range. It has a Zoom section with a level
 * slider, preset chips and an Instant toggle, then a Focus section with a one-line blurb, one
 * option card per ZoomMode and a focus frame, then enable and remove actions. Every control reads
 * the range through Editing(), which looks it up by id in the document on each call, and writes
 * through Edit, which sends the change to the editor's UpdateZoom.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Windows.UI.Text;
using ZoomMode = Alletra.Core.ZoomMode;

// ────────────────────────────────────────────────────────────────────────────────
// Zoom inspector
// ────────────────────────────────────────────────────────────────────────────────
namespace Alletra.App.UI.Editor
{
    using UI = Alletra.App.Theme.UI;

    internal static class InspectorZoom
    {
        public static UIElement Build(EditorModel model, Binder b)
        {
            // With nothing selected it returns an empty Grid. Otherwise only the id is used for
            // lookups, so later reads see the document's current copy of the range.
            var selected = model.SelectedZoom; if (selected is null) return new Grid();
            var id = selected.Id;

            var stack = UI.VStack(0);
            // The slider and the presets both copy the chosen level into Settings.AutoZoomLevel as
            // well as into the range. The chip shown as current is Scale rounded to the nearest
            // half: 2.3 gives 4.6, which rounds to 5, so 2.5. Math.Round's default half-to-even
            // rounding turns 2.25 into 2.0. Turning Instant off stores null, not false.
            stack.Children.Add(UI.Section("Zoom", UI.VStack(12,
                UI.SliderRow(b, "Level", () => Editing().Scale, v => { Edit(z => z.Scale = v); Settings.AutoZoomLevel = v; }, 1.1, 4.0, 2.0, InspectorParts.Times),
                UI.PropertyRow("Presets", UI.ChipPicker(b,
                    new[] { 1.5, 2.0, 2.5, 3.0 }, v => $"{v:0.#}×", () => Math.Round(Editing().Scale * 2) / 2, v => { Edit(z => z.Scale = v); Settings.AutoZoomLevel = v; }), 70),
                UI.ToggleRow(b, "Instant", () => Editing().IsInstant, v => Edit(z => z.Instant = v ? true : null),
                    "Cut in and out instead of animating."))));

            // — Focus —
            var subtitle = UI.Wrap(UI.Text("", 11, null, Tokens.SecondaryText));
            b.Add(() => subtitle.Text = ModeBlurb(Editing().Mode));

            var modes = UI.Columns(3, 6,
                Enum.GetValues<ZoomMode>().Select(m =>
                    (UIElement)UI.OptionCard(b, UI.Icon(ModeIcon(m), 15), ZoomModeInfo.Title(m),
                        () => Editing().Mode == m, () => Edit(z => z.Mode = m))));

            // The focus frame exists only in Fixed mode; the factory returns null for the other
            // modes.
            var region = InspectorParts.Region(b,
                () => Editing().Mode == ZoomMode.Fixed,
                inner => Editing().Mode == ZoomMode.Fixed
                    ? new FocusPicker(model, inner, Editing, p => Edit(z => z.Point = p))
                    : null);

            stack.Children.Add(UI.Section("Focus", UI.VStack(12, subtitle, modes, region)));

            // Removing the range also sets the selection to Selection.None, so nothing stays
            // selected on a range that was just deleted.
            stack.Children.Add(InspectorParts.ItemActions(b, () => Editing().IsEnabled,
                () => model.Editor.ToggleZoom(id),
                () => { model.Editor.RemoveZoom(id); model.Select(Selection.None); }));
            return stack;

            // If no range with that id remains, it falls back to the snapshot taken when the panel
            // was built, so bindings that run after removal still get a value.
            ZoomRange Editing() => model.Document.Zooms.FirstOrDefault(z => z.Id == id) ?? selected;
            void Edit(Action<ZoomRange> change) => model.Editor.UpdateZoom(id, change);
        }

        /// <summary>Explains the selected focus in one line, so the row beneath it stays clean.</summary>
        internal static string ModeBlurb(ZoomMode m) => m switch
        {
            ZoomMode.FollowClicks => "Zooms to where you click during this zoom.",
            ZoomMode.FollowMouse => "Keeps your cursor in view, re-centring only when needed.",
            _ => "Stays on the point you choose. Drag the frame below.",
        };

        /// <summary>
        /// The discard arm covers Fixed and any other mode, matching the default text in ModeBlurb.
        /// </summary>
        internal static string ModeIcon(ZoomMode m) => m switch
        {
            ZoomMode.FollowClicks => "cursorarrow.click",
            ZoomMode.FollowMouse => "cursorarrow.motionlines",
            _ => "scope",
        };
    }
}
