/*
 * Builds the camera inspector panel, choosing among three views: an empty state when the recording
 * has no camera, LayoutEditor when a layout range is selected, or the camera style controls
 * otherwise. Controls read their state through getter lambdas and write through model.EditStyle or
 * model.Editor.UpdateLayout. Each control registers a repaint with the Binder, so calling
 * b.Refresh after an edit updates every selection mark. InspectorParts.Region rebuilds a sub-panel
 * when its keyed value changes, which is how layout-specific rows appear and disappear.
 * PositionGrid is shared by the style view and the layout view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// The person — a webcam bubble, a side-by-side split, or the speaker cut out.
internal static class InspectorCamera
{
    /// <summary>
    /// A fresh StyleConfig, read only for its CameraSize, CameraRoundness, CameraShadow and
    /// CameraSizeDuringZoom values, which are passed as the default-value argument of the matching
    /// sliders.
    /// </summary>
    private static readonly StyleConfig Defaults = new StyleConfig();

    public static UIElement Build(Alletra.App.Editor.EditorModel model, Binder b)
    {
        // The camera check comes first, so a selected layout range in a recording without a camera
        // still shows the empty state.
        if (!model.HasCamera)
            return InspectorParts.EmptyState("video.slash", "No camera in this recording",
                "Choose a camera in the recording toolbar and you'll appear next to your screen — " +
                "as a bubble, side by side or cut out.",
                ("New Recording", Shell.StartRecorder));

        if (model.SelectedLayout != null)
            return LayoutEditor(model, b);

        // A local function rather than a captured variable, so every getter reads model.Style at
        // call time instead of the object that was present when Build ran.
        StyleConfig s() => model.Style;

        var sections = UI.VStack();

        // --- Layout ------------------------------------------------------
        var options = UI.Columns(3, 6,
            new CameraLayout[] { CameraLayout.Overlay, CameraLayout.Split, CameraLayout.Cutout }
                .Select(layout => UI.OptionCard(b, LayoutArt(layout), layout switch
                {
                    CameraLayout.Overlay => "Overlay",
                    CameraLayout.Split => "Split",
                    _ => "Cutout",
                }, () => s().CameraLayout == layout,
                () => model.EditStyle(st => st.CameraLayout = layout))));
        // Only the layout cards are disabled while the camera is hidden; the Show camera toggle
        // stays usable so it can be turned back on.
        InspectorParts.EnabledWhen(b, options, () => s().CameraVisible);
        sections.Children.Add(UI.Section("Layout", UI.VStack(12,
            UI.ToggleRow(b, "Show camera",
                () => s().CameraVisible,
                v => model.EditStyle(st => st.CameraVisible = v)),
            options)));

        // The region is keyed on CameraLayout, so switching between Overlay, Split and Cutout
        // rebuilds this whole block with the rows that layout supports.
        var region = InspectorParts.Region(b, () => s().CameraLayout,
            inner =>
            {
                var layout = s().CameraLayout;
                var stack = UI.VStack();
                // Split gets no Position section; Overlay and Cutout both get the compass grid
                // without its center spot.
                if (layout != CameraLayout.Split)
                {
                    stack.Children.Add(UI.Section("Position", UI.VStack(10,
                        PositionGrid(inner, () => model.Style.CameraPosition,
                            v => model.EditStyle(st => st.CameraPosition = v), false),
                        UI.WideButton("Place on preview", () => model.SetPlacingCamera(true), "hand.point.up.left"))));
                }

                // Shape
                var shape = UI.VStack(12);
                // Ratio appears only for Overlay. Size appears for Overlay and Cutout, and Shadow
                // and Mirror appear for all three layouts.
                if (layout == CameraLayout.Overlay)
                    shape.Children.Add(UI.PropertyRow("Ratio",
                        UI.ChipPicker<CameraAspect>(inner, Enum.GetValues<CameraAspect>(),
                            a => CameraGeometry.Title(a), () => s().CameraAspect,
                            v => model.EditStyle(st => st.CameraAspect = v)), 70));
                // Size runs from 0.10 to 0.60 and is shown through InspectorParts.Percent.
                if (layout != CameraLayout.Split)
                    shape.Children.Add(UI.SliderRow(inner, "Size", () => s().CameraSize,
                        v => model.EditStyle(st => st.CameraSize = v), 0.10, 0.60,
                        Defaults.CameraSize, InspectorParts.Percent));
                // The cutout is a subject, not a frame, so it has no rounding control.
                if (layout == CameraLayout.Overlay)
                    shape.Children.Add(UI.SliderRow(inner, "Corners", () => s().CameraRoundness,
                        v => model.EditStyle(st => st.CameraRoundness = v), 0, 1,
                        Defaults.CameraRoundness, InspectorParts.Percent));
                shape.Children.Add(UI.SliderRow(inner, "Shadow", () => s().CameraShadow,
                    v => model.EditStyle(st => st.CameraShadow = v), 0, 1,
                    Defaults.CameraShadow, InspectorParts.Percent));
                shape.Children.Add(UI.ToggleRow(inner, "Mirror",
                    () => s().CameraMirror,
                    v => model.EditStyle(st => st.CameraMirror = v)));
                stack.Children.Add(UI.Section("Shape", shape));

                // Behavior
                var zoomed = InspectorParts.Region(inner, () => s().CameraShrinkDuringZoom,
                    i2 => !s().CameraShrinkDuringZoom
                        ? null
                        : UI.NestedCard(UI.SliderRow(i2, "Zoomed", () => s().CameraSizeDuringZoom,
                            v => model.EditStyle(st => st.CameraSizeDuringZoom = v), 0.06, 0.40,
                            Defaults.CameraSizeDuringZoom, InspectorParts.Percent)));
                // zoomed is a nested region keyed on CameraShrinkDuringZoom that yields null while
                // the toggle is off. The Zoomed slider (0.06 to 0.40) therefore shows under the
                // toggle only when shrinking is on.
                stack.Children.Add(UI.Section("Behavior", UI.VStack(12,
                    UI.ToggleRow(inner, "Shrink during zoom",
                        () => s().CameraShrinkDuringZoom,
                        v => model.EditStyle(st => st.CameraShrinkDuringZoom = v),
                        "Keeps the camera off zoomed-in content."),
                    zoomed,
                    UI.ToggleRow(inner, "Hide during silence",
                        () => s().HideCameraDuringSilence,
                        v => model.EditStyle(st => st.HideCameraDuringSilence = v),
                        "Fades out while you're not talking."))));
                return stack;
            });
        // The whole layout-dependent region is disabled while the camera is hidden, matching the
        // layout cards.
        InspectorParts.EnabledWhen(b, region, () => s().CameraVisible);
        sections.Children.Add(region);

        // --- Layouts over time -------------------------------------------
        sections.Children.Add(UI.Section("Layouts over time",
            UI.VStack(8,
                UI.WideButton("Add layout at playhead",
                    () => model.AddLayoutAtPlayhead(LayoutKind.Hide), "plus")),
            "Go fullscreen, split screen or hide the camera for parts of the video."));

        // New ranges from the Layouts over time button start as LayoutKind.Hide. Their kind can
        // then be changed through the KindRow list in LayoutEditor.
        return sections;
    }

    // The detail shown when a layout range is selected
    // ----------------------------------------------------------------------

    /// You picked one of the Layout ranges, so the inspector is about that moment
    /// and how the camera looks there.
    private static UIElement LayoutEditor(Alletra.App.Editor.EditorModel model, Binder b)
    {
        // Only the id is kept; Range() looks the range up again on each call so edits made through
        // UpdateLayout are seen.
        var id = model.SelectedLayout!.Id;
        StackPanel sections = UI.VStack();

        // Falls back to model.SelectedLayout when the document has no Layouts collection or no
        // range with this id.
        LayoutRange? Range() => model.Document.Layouts?.FirstOrDefault(l => l.Id == id)
                                ?? model.SelectedLayout;

        var options = UI.VStack(4);
        // One row per LayoutKind value, in enum order; each row's selected check compares against
        // the live range's Kind.
        foreach (var kind in Enum.GetValues<LayoutKind>())
            options.Children.Add(KindRow(b, kind, () => Range()?.Kind == kind,
                () => model.Editor.UpdateLayout(id, l => l.Kind = kind)));
        sections.Children.Add(UI.Section("Layout", options, null, false));

        // The camera's place and size only mean anything in a layout where the
        // person is on screen at all.
        bool Placed() => Range()?.Kind is LayoutKind.Standard or LayoutKind.Split;
        // Keyed on Placed(), so switching to a kind other than Standard or Split swaps the
        // Position section out for nothing. An unset range Position shows the style's
        // CameraPosition, and here the center spot is selectable.
        var position = InspectorParts.Region(b, () => Placed(), inner => !Placed() ? null : UI.Section("Position", UI.VStack(12,
            PositionGrid(inner, () => Range()!.Position ?? model.Style.CameraPosition,
                v => model.Editor.UpdateLayout(id, l => l.Position = v), true),
            UI.ToggleRow(inner, "Custom size",
                () => Range()?.Size.HasValue == true,
                v => model.Editor.UpdateLayout(id,
                    l => l.Size = v ? model.Style.CameraSize : null),
                "Use a different camera size during this layout."),
            InspectorParts.Region(inner, () => Range()?.Size.HasValue == true, i2 => Range()?.Size.HasValue == true
                ? UI.NestedCard(UI.SliderRow(i2, "Size", () => Range()!.Size ?? 0.24,
                    v => model.Editor.UpdateLayout(id, l => l.Size = v), 0.10, 0.80,
                    model.Style.CameraSize, InspectorParts.Percent))
                : null))));
        // With Custom size turned on, the range's Size is seeded with the current style
        // CameraSize; turning it off sets Size back to null. The nested slider (0.10 to 0.80)
        // exists only while Size has a value, and it reads 0.24 if Size is null at that moment.
        sections.Children.Add(position);

        // After removing the range, the selection is cleared so the next Build doesn't return to
        // LayoutEditor for an id that no longer exists.
        sections.Children.Add(InspectorParts.ItemActions(b,
            () => Range()?.IsEnabled == true,
            () => model.Editor.ToggleLayout(id),
            () =>
            {
                model.Editor.RemoveLayout(id);
                model.Select(Selection.None);
            }));

        return sections;
    }

    /// <summary>
    /// Builds one selectable row with three grid columns: the kind's symbol, its title and
    /// subtitle, and a checkmark.
    /// </summary>
    private static FrameworkElement KindRow(Binder b, LayoutKind kind,
        Func<bool> selected, Action choose)
    {
        // A little rendering of what the layout looks like.
        var icon = UI.Icon(LayoutKindInfo.Symbol(kind), 13);
        // The fixed 22-pixel width keeps the text column aligned across every kind's row, whatever
        // the symbol.
        var art = new Border
        {
            Width = 22,
            Child = icon,
        };

        var check = UI.Icon("checkmark", 10, Tokens.AccentBrush);
        check.FontWeight = UI.Semibold;

        var row = new Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(8), Background = Tokens.Clear,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = UI.VStack(1,
            UI.Text(LayoutKindInfo.Title(kind), 12, UI.Medium),
            UI.Wrap(UI.Text(LayoutKindInfo.Subtitle(kind), 10.5, color: Tokens.TertiaryText)));
        // art is never given a column, so it stays in column 0 by default.
        Grid.SetColumn(stack, 1);

        Grid.SetColumn(check, 2);
        check.VerticalAlignment = VerticalAlignment.Center;

        row.Children.Add(art);
        row.Children.Add(stack);
        row.Children.Add(check);
        icon.VerticalAlignment = VerticalAlignment.Center;

        // choose runs first and Refresh second, so every bound row, not just this one, repaints
        // against the new kind.
        row.Tapped += (_, _) => { choose(); b.Refresh(); };
        Motion.Pressable(row);
        // The check is hidden with Opacity 0 rather than removed, so its Auto column keeps the
        // same width and rows don't shift on selection.
        b.Add(() =>
        {
            var on = selected();
            row.Background = on ? Tokens.PrimaryAt(0.09) : Tokens.Clear;
            icon.Foreground = on ? Tokens.AccentText : Tokens.SecondaryText;
            check.Opacity = on ? 1 : 0;
        });
        return row;
    }

    /// A tiny picture of each camera layout for the option cards.
    private static UIElement LayoutArt(CameraLayout layout)
    {
        // The canvas is 46 by 28; every piece below is placed in those coordinates.
        var art = new Canvas { Width = 46, Height = 28,
                               HorizontalAlignment = HorizontalAlignment.Center };
        void Piece(double x, double y, double w, double h, double radius, double alpha)
        {
            var p = new Border { Width = w, Height = h,
                CornerRadius = new CornerRadius(radius), Background = Tokens.PrimaryAt(alpha) };
            Canvas.SetLeft(p, x); Canvas.SetTop(p, y);
            art.Children.Add(p);
        }
        // The background card is added before the pieces so they draw on top of it.
        art.Children.Add(new Border { Width = 46, Height = 28, CornerRadius = new CornerRadius(4),
                                       Background = Tokens.PrimaryAt(0.14) });
        switch (layout)
        {
            case CameraLayout.Overlay: // a small webcam in the corner
                // The piece spans x 30–42 and y 16–26, leaving a 4-pixel and 2-pixel margin to the
                // card's right and bottom edges.
                Piece(30, 16, 12, 10, 3, 0.85);
                break;
            case CameraLayout.Split: // the webcam and the screen side by side
                // The screen piece covers x 2–30 and the camera covers x 32–44, with a 2-pixel gap
                // between them.
                Piece(2, 3, 28, 22, 2, 0.40);
                Piece(32, 3, 12, 22, 2, 0.85);
                break;
            default: // just the person, no frame
            {
                var person = UI.Icon("person.fill", 16, Tokens.WhiteAt(0.9));
                Canvas.SetLeft(person, 27); Canvas.SetTop(person, 8);
                art.Children.Add(person);
                break;
            }
        }
        return art;
    }

    // ---------------------------------------------------------------------

    /// Nine compass spots for where the webcam bubble sits.
    internal static FrameworkElement PositionGrid(Binder b,
        Func<CameraPosition> get, Action<CameraPosition> set, bool includesCenter)
    {
        // A 3×3 grid of tappable cells whose height follows its width.
        var grid = new Grid
        {
            Padding = new Thickness(6),
            Background = Tokens.Field,
            CornerRadius = new CornerRadius(9),
        };
        for (var i = 0; i < 3; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // Keeps a 16:9 aspect; for example, a width of 320 gives a height of 180.
        grid.SizeChanged += (_, e) => grid.Height = e.NewSize.Width * 9 / 16;

        var spots = new List<(CameraPosition p, Border dot, bool active)>();
        // Each index is cast to CameraPosition and placed row-major: row p / 3, column p % 3. For
        // example, p = 5 lands in row 1, column 2.
        for (var p = 0; p < 9; p++)
        {
            var position = (CameraPosition)p;
            // With includesCenter false the Center cell gets no tap handler and a clear dot, so it
            // can't be picked. It is still painted selected if get() already returns Center.
            var active = includesCenter || position != CameraPosition.Center;
            var dot = new Border
            {
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The middle spot is only offered when includesCenter is set.
            var cell = new Grid
            {
                Background = Tokens.Clear,
                Children = { dot },
            };
            Grid.SetRow(cell, p / 3);
            Grid.SetColumn(cell, p % 3);
            if (active) cell.Tapped += (_, _) => { set(position); b.Refresh(); };
            grid.Children.Add(cell);
            spots.Add((position, dot, active));
        }

        // One binding repaints all nine dots. The selected spot grows from 8×6 to 18×12 and takes
        // the accent colour, and an unselected inactive spot stays clear.
        b.Add(() =>
        {
            foreach (var (position, dot, active) in spots)
            {
                // get() is called once per spot, so every refresh calls it nine times.
                var selected = get() == position;
                dot.Width = selected ? 18 : 8;
                dot.Height = selected ? 12 : 6;
                dot.Background = selected ? (Brush)Tokens.AccentBrush : active ? Tokens.PrimaryAt(0.22) : Tokens.Clear;
            }
        });
        return grid;
    }
}
