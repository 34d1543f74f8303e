/*
 * Lays out the timeline's layer rows, one per editor track plus an empty row on top for a new
 * track, and places a LayerBlock for each clip. It also accepts drops of templates or media onto a
 * row and draws render-progress marks for screen jobs. Rebuild recreates rows and blocks and then
 * redraws job marks and selection. DrawJobs also reruns whenever the model reports job changes
 * while the lane is loaded. The shared `rows` count set by Rebuild drives RowTop, so positions are
 * only valid after a Rebuild.
 */
using System;
using System.Collections.Generic;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

internal sealed class TimelineLayerLanes : Canvas
{
    /// <summary>
    /// Step is one row plus the gap below it: 32 + 6 = 38 pixels.
    /// </summary>
    public const double LaneHeight = 32, Gap = 6, Step = LaneHeight + Gap;
    private readonly TimelineView view;
    private int rows;
    private readonly List<LayerBlock> blocks = [];
    private readonly List<FrameworkElement> jobMarks = [];

    public TimelineLayerLanes(TimelineView view)
    {
        this.view = view;
        // Screens rendering behind the timeline report here as they go (EditorModel.ScreenJobs).
        Loaded += (_, _) => view.Model.ScreenJobsChanged += OnJobs;
        // Unsubscribing on unload stops the model from keeping this lane alive and redrawing it
        // after it leaves the tree.
        Unloaded += (_, _) => view.Model.ScreenJobsChanged -= OnJobs;
    }

    /// <summary>
    /// Drawing is queued on this element's dispatcher rather than run on the caller's thread; with
    /// no dispatcher the update is dropped.
    /// </summary>
    private void OnJobs() => DispatcherQueue?.TryEnqueue(DrawJobs);

    /// <summary>Each rendering screen: a progress bar along its clip's foot, or a pill at the playhead for a new clip.</summary>
    private void DrawJobs()
    {
        // Only earlier job marks are removed, so rows and blocks stay; after Rebuild has cleared
        // the children these removals find nothing and the list is just emptied.
        foreach (var mark in jobMarks) Children.Remove(mark);
        jobMarks.Clear();
        foreach (var job in view.Model.ScreenJobs)
        {
            FrameworkElement mark;
            if (blocks.FirstOrDefault(b => b.Clip.Id == job.Clip) is { } block)
            {
                // A bar's width follows progress, e.g. 0.4 on a 200-pixel block gives 80 pixels;
                // progress outside 0 to 1 is clamped.
                mark = new Border { Width = block.Root.Width * Math.Clamp(job.Progress, 0, 1), Height = 3, CornerRadius = new CornerRadius(1.5), Background = Tokens.AccentBrush };
                SetLeft(mark, GetLeft(block.Root)); SetTop(mark, GetTop(block.Root) + LaneHeight - 3);
            }
            else if (job.Clip is null)
            {
                // The percentage truncates, so progress 0.456 shows 45%.
                var label = UI.Text($"Rendering {job.Name} {(int)(job.Progress * 100)}%", 10.5, UI.Semibold, Tokens.SecondaryText);
                label.VerticalAlignment = VerticalAlignment.Center;
                mark = new Border { CornerRadius = new CornerRadius(8), Height = LaneHeight, Padding = new Thickness(10, 0, 10, 0), Background = Tokens.AccentAt(0.16), Child = label };
                // Row rows - 1 is the add row, which RowTop places at the top, y = 0.
                SetLeft(mark, view.X(view.Model.Playhead)); SetTop(mark, RowTop(rows - 1));
            }
            else continue;
            mark.IsHitTestVisible = false;
            jobMarks.Add(mark);
            Children.Add(mark);
        }
    }

    /// <summary>
    /// One row per track plus one empty row for adding a new track.
    /// </summary>
    public static int Rows(EditorModel model) => model.Editor.TrackCount + 1;

    /// <summary>
    /// Track 0 is the bottom row: with 2 tracks, rows is 3 and tracks 0, 1 and 2 sit at y = 76, 38
    /// and 0.
    /// </summary>
    public double RowTop(int track) => (rows - 1 - track) * Step;

    public void Rebuild()
    {
        Children.Clear();
        blocks.Clear();
        var model = view.Model;
        rows = Rows(model);
        Width = view.ContentWidth;
        Height = rows * Step;
        var addRow = model.Editor.TrackCount;
        for (var r = 0; r < rows; r++)
        {
            var addRowSurface = r == addRow;
            var row = new Border
            {
                Width = Math.Max(0, view.LaneWidth),
                Height = LaneHeight,
                CornerRadius = new CornerRadius(8),
                Background = Tokens.PrimaryAt(0.025),
                BorderThickness = new Thickness(1)
            };
            // Tapping an empty stretch of a row clears the overlay selection.
            row.Tapped += (_, _) => model.SelectOverlay(null);
            WireDrop(row, r);
            SetLeft(row, 30);
            SetTop(row, RowTop(r));
            Children.Add(row);
            if (addRowSurface && model.Editor.Layers.Count == 0)
            {
                var hint = UI.HStack(6, UI.Text("Drop media here, or press T for text", 10.5, foreground: Tokens.TertiaryText));
                hint.IsHitTestVisible = false;
                SetLeft(hint, 42); SetTop(hint, RowTop(r) + 9);
                Children.Add(hint);
            }
        }
        foreach (var clip in model.Editor.Layers)
        {
            var block = new LayerBlock(view, this, clip);
            blocks.Add(block);
            Children.Add(block.Root);
        }
        // Job marks come after the blocks so a progress bar can find its clip's block and is drawn
        // above it.
        DrawJobs();
        UpdateSelection();
    }

    private void WireDrop(Border row, int track)
    {
        row.AllowDrop = true;
        var originalBackground = row.Background;
        Microsoft.UI.Xaml.Shapes.Rectangle? line = null;
        var model = view.Model;
        // LaneState highlights or restores the row and replaces the single insertion line, a
        // 2-pixel rectangle centred on the pointer x.
        void LaneState(bool on, double? x = null)
        {
            row.Background = on ? Tokens.AccentAt(0.16) : originalBackground;
            row.BorderBrush = on ? Tokens.AccentBrush : Tokens.Clear;
            if (line is not null)
            {
                Children.Remove(line);
                line = null;
            }
            if (on && x is { } lineX)
            {
                line = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 2, Height = LaneHeight, Fill = Tokens.AccentBrush, IsHitTestVisible = false };
                SetLeft(line, lineX - 1);
                SetTop(line, RowTop(track));
                Children.Add(line);
            }
        }
        row.DragOver += (_, e) =>
        {
            // Drags carrying neither text nor storage items leave AcceptedOperation unset, so the
            // row does not accept them.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)
                && !e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Add here";
            LaneState(true, e.GetPosition(this).X);
        };
        row.DragLeave += (_, _) => LaneState(false);
        row.Drop += async (_, e) =>
        {
            LaneState(false);
            var time = view.T(e.GetPosition(this).X);
            var view2 = e.DataView;
            if (view2.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                var text = await view2.GetTextAsync();
                // Text that is not a known template id falls through to the path handling below.
                if (text.StartsWith("alletra-template:", StringComparison.Ordinal)
                    && TemplateLibrary.ById(text["alletra-template:".Length..]) is { } template)
                {
                    // The template's span is capped at the model duration when asking for a free
                    // track near the dropped row.
                    var length = Math.Min(template.Duration, model.Duration);
                    model.AddOverlay(template.Clip(), time, model.Editor.FreeTrack(time, time + length, null, track), template.Name);
                    // Returning here keeps a template drop from also being treated as media.
                    return;
                }
            }
            var paths = await InspectorMedia.DroppedPaths(view2);
            if (paths.Count > 0)
                await model.ImportMedia(paths, time, model.Editor.FreeTrack(time, time + 3, null, track));
        };
    }

    public void UpdateSelection()
    {
        var selection = view.Model.Selection;
        foreach (var block in blocks)
        {
            block.Chrome.Selected = view.Model.IsPicked(block.Clip.Id);
            block.PaintHandles();
        }
        // The selected block is revealed only when it is attached to a XAML tree.
        if (blocks.FirstOrDefault(b => b.Clip.Id == selection.Id) is { } selected && selected.Root.XamlRoot is not null)
            TimelineReveal.Show(selected.Root);
    }

    /// <summary>
    /// Blocks are indexed in the order of model.Editor.Layers as of the last Rebuild.
    /// </summary>
    public void TestGesture(int index, string kind, double seconds, double rows)
        => blocks[index].TestGesture(kind, seconds, rows);

    public void Flash(Guid id)
    {
        // Every block whose clip has this id pulses.
        foreach (var block in blocks) if (block.Clip.Id == id) block.Pulse();
    }
}
