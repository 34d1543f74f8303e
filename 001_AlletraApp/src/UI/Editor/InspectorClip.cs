/*
 * Builds the Clip inspector tab for the selected clip, or an empty Grid when nothing is selected.
 * Every control reads through Get and writes through Change, both keyed by the clip's id rather
 * than by the captured object, so they show and edit the current slice. The edit buttons act on
 * the editor by id and clear the selection when the clip may be gone.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Editor;

/// <summary>The Clip inspector tab: speed, volume, cursor overrides, and the edit
/// actions (split / merge / reset / delete).</summary>
internal static class InspectorClip
{
    public static UIElement Build(EditorModel model, Binder b)
    {
        var selected = model.SelectedClip;
        if (selected is null) return new Grid();
        var id = selected.Id;
        // Looks the slice up again on each read so edits show; if the id is no longer present it
        // falls back to the slice captured at build time.
        Slice Get() => model.Editor.Slices.FirstOrDefault(s => s.Id == id) ?? selected;
        // Gives -1 once the clip no longer exists, which turns both Join buttons off.
        int Index() => model.Editor.Slices.FindIndex(s => s.Id == id);
        void Change(Action<Slice> change) => model.Editor.UpdateClip(id, change);

        var stack = VStack(spacing: 0);

        var clip = VStack(12,
            PropertyRow("Speed", ChipPicker(b, new[] { 0.5, 1.0, 1.5, 2.0, 4.0 }, v => $"{v:0.#}×",
                () => Get().Speed, v => Change(s => s.Speed = v)), labelWidth: 70),
            SliderRow(b, "Volume", () => Get().Volume, v => Change(s => s.Volume = v), 0, 2, 1));
        // The System slider appears only when the recording has a "system" audio channel; null
        // channels count as absent.
        if (model.Bundle.Input.AudioChannels?.Contains("system") == true)
            clip.Children.Add(SliderRow(b, "System", () => Get().SystemVolume, v => Change(s => s.SystemVolume = v), 0, 2, 1));
        stack.Children.Add(Section("Clip", clip));

        stack.Children.Add(Section("Cursor in this clip", VStack(12,
            ToggleRow(b, "Hide cursor", () => Get().HideCursor, v => Change(s => s.HideCursor = v)),
            ToggleRow(b, "Raw movement", () => Get().RawCursor, v => Change(s => s.RawCursor = v),
                "Follow the exact recorded path — good for menus."))));

        var edit = VStack(8,
            InspectorParts.EqualRow(6,
                WideButton("Split", () => model.SplitAtPlayhead(), "square.split.2x1"),
                InspectorParts.WideButton(b, "Join ←", () => model.Editor.MergeClip(id, withNext: false), "arrow.left.to.line", () => Index() > 0),
                InspectorParts.WideButton(b, "Join →", () => model.Editor.MergeClip(id, withNext: true), "arrow.right.to.line",
                    () => Index() >= 0 && Index() < model.Editor.Slices.Count - 1)),
            WideButton("Reset all cuts", () => { model.Editor.ResetCuts(); model.Select(Selection.None); }, "arrow.uturn.backward"),
            WideButton("Delete clip", () => { model.Editor.RemoveClip(id); model.Select(Selection.None); }, "trash"));
        stack.Children.Add(Section("Edit", edit));

        return stack;
    }
}
