/*
 * Builds the inspector panel for the selected mask range: a kind picker, a dimming slider shown
 * only for blur, a zoom-behaviour picker with its explanation, a seek button, and enable and
 * remove actions. Each control reads the mask through a lookup by its id and writes through the
 * editor's UpdateMask, so values reflect later edits. When no mask is selected, an empty Grid is
 * returned.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>The mask inspector: what to cover, how strongly, and how it behaves through zooms.</summary>
internal static class InspectorMask
{
  public static UIElement Build(EditorModel model, Binder b)
  {
    if (model.SelectedMask is not MaskRange selected) return new Grid();
    Guid id = selected.Id;
    // Falls back to the snapshot captured at build time when Masks is null or no mask with this id
    // remains, so the getters never see null.
    MaskRange current() => model.Document.Masks?.FirstOrDefault(m => m.Id == id) ?? selected;

    void Edit(Action<MaskRange> change) => model.Editor.UpdateMask(id, change);

    // Kinds as wide, selectable cards rather than a segmented control.
    UIElement KindCard(MaskKind k) =>
      UI.OptionCard(b, UI.Icon(MaskKindInfo.Symbol(k), 15), MaskKindInfo.Title(k),
                    () => current().Kind == k, () => Edit(m => m.Kind = k));

    // One card per MaskKind value, laid out in three columns.
    UIElement Kind = UI.Columns(3, 6, Enum.GetValues<MaskKind>().Select(KindCard));

    // The dim level only means something for a blur, so the control waits until that is chosen.
    FrameworkElement Dim = InspectorParts.Region(b,
      () => current().Kind == MaskKind.Blur,
      inner => current().Kind != MaskKind.Blur
        ? Warning("Cover the whole time the sensitive data is visible.")
        : UI.SliderRow(inner, "Dimming",
                       () => current().Opacity,
                       v => Edit(m => m.Opacity = v),
                       0.10, 0.90, 0.6, InspectorParts.Percent));

    // Picking "Follow content" stores null in PinnedToFrame rather than false, while the chip
    // reads its state back through IsPinned.
    Grid Behaviour = UI.PropertyRow("During zoom", UI.ChipPicker(b, new[] { false, true },
      v => v ? "Stay put" : "Follow content", () => current().IsPinned,
      v => Edit(m => m.PinnedToFrame = v ? true : null)), labelWidth: 90);

    var explanation = UI.Wrap(UI.Text("", size: 10.5, color: Tokens.SecondaryText));
    // Re-reads current() on every call, so the text follows the stored pin state rather than the
    // snapshot.
    void Refresh() => explanation.Text = current().IsPinned
      ? "Stays at the same spot in the video, even while the screen zooms."
      : "Sticks to what it covers, so zooms never reveal it.";
    b.Add(Refresh);

    Border JumpStart = UI.WideButton("Jump to start", () =>
    {
      // Seeks only when the mask start maps to an output time; a null mapping leaves the playhead
      // where it is.
      if (model.Map.ToOutput(current().Start) is double t) model.Seek(t);
    }, symbol: "arrow.left.to.line");

    return UI.VStack(0,
      UI.Section("Mask", UI.VStack(12, Kind, Dim, Behaviour, explanation, JumpStart),
                 subtitle: "Drag the frame on the preview to move and resize it."),
      InspectorParts.ItemActions(b, () => current().IsEnabled,
                                 () => model.Editor.ToggleMask(id),
                                 () => { model.Editor.RemoveMask(id); model.Select(Selection.None); }));
  }

  private static UIElement Warning(string text)
  {
    var tint = Tokens.Fixed(Windows.UI.Color.FromArgb(255, 255, 159, 10), 1);
    return UI.HStack(6, UI.Icon("exclamationmark.triangle.fill", 11, tint),
                     UI.Wrap(UI.Text(text, size: 10.5, color: tint)));
  }
}
