/*
 * Builds one row per audio track plus one extra empty row, places a draggable AudioBlock for each
 * sound clip, and makes every row accept dropped audio files. Rebuild clears and recreates all
 * rows and blocks from the view's model, so it has to run again after tracks or sounds change. The
 * blocks list mirrors the blocks added to Children, which lets waveform redraws and selection
 * painting reach them. A drop's x position is turned into seconds by the view, and the files are
 * imported onto a track chosen with the dropped row as the minimum.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>Draggable clips in audio rows above the video track.</summary>
internal sealed class TimelineAudioLanes : Canvas
{
    /// <summary>
    /// Step is the vertical pitch between rows: 32 + 6 = 38 pixels.
    /// </summary>
    public const double LaneHeight = 32, Gap = 6, Step = LaneHeight + Gap;

    private readonly TimelineView view;
    private readonly List<AudioBlock> blocks = new();

    public TimelineAudioLanes(TimelineView view)
    {
        this.view = view;
        // The handler is attached before loading is requested, so a change raised during
        // LoadAllWaveforms is not missed; it reads the blocks field, so blocks from later rebuilds
        // are redrawn too.
        view.Model.WaveformsChanged += () =>
        {
            foreach (var b in blocks) b.DrawWave();
        };
        view.Model.LoadAllWaveforms();
    }

    /// <summary>
    /// The extra row is the empty one that new sounds can be dropped into: with 2 tracks there are
    /// 3 rows, indices 0 to 2.
    /// </summary>
    public static int Rows(EditorModel model) => model.Editor.AudioTrackCount + 1;
    /// <summary>
    /// The top offset is 6 pixels plus one Step per row, so row 2 starts at 6 + 2 × 38 = 82.
    /// </summary>
    public static double RowTop(int track) => 6 + track * Step;

    public void Rebuild()
    {
        Children.Clear();
        blocks.Clear();
        var model = view.Model;
        var rows = Rows(model);
        Width = view.ContentWidth;
        Height = rows * Step;

        for (var track = 0; track < rows; track++)
        {
            var isNew = track == model.Editor.AudioTrackCount;
            var row = new Border
            {
                Width = Math.Max(0, view.LaneWidth),
                Height = LaneHeight,
                CornerRadius = new CornerRadius(8),
                Background = Tokens.PrimaryAt(0.025),
                BorderThickness = new Thickness(1)
            };
            row.Tapped += (_, _) => model.SelectAudio(null);
            WireDrop(row, track);
            SetLeft(row, 30);
            SetTop(row, RowTop(track));
            Children.Add(row);

            // The hint appears only in the empty last row, and only while the project has no
            // sounds at all.
            if (isNew && model.Editor.Sounds.Count == 0)
            {
                var hint = UI.HStack(6, UI.Text("Drop music or a voiceover here", 10.5,
                    color: Tokens.TertiaryText));
                hint.Background = Tokens.Clear;
                hint.Tapped += (_, _) => model.ShowTab(InspectorTab.Audio);
                SetLeft(hint, 42);
                // This centres the hint in the row: (32 − 14) / 2 = 9 pixels below the row's top.
                SetTop(hint, RowTop(track) + (LaneHeight - 14) / 2);
                Children.Add(hint);
            }
        }

        foreach (var clip in model.Editor.Sounds)
        {
            var block = new AudioBlock(view, this, clip);
            blocks.Add(block);
            Children.Add(block.Root);
        }

        UpdateSelection();
    }

    private void WireDrop(Border row, int track)
    {
        var model = view.Model;
        // The resting brush is captured once, so Hover(false) can restore it after any number of
        // hovers.
        var original = row.Background;
        Rectangle? line = null;
        void Hover(bool on, double? x = null)
        {
            row.Background = on ? Tokens.AccentAt(0.16) : original;
            row.BorderBrush = on ? Tokens.AccentBrush : Tokens.Clear;
            // Any earlier marker is removed first, so at most one insertion line exists per row.
            if (line is not null)
            {
                Children.Remove(line);
                line = null;
            }
            if (on && x is { } px)
            {
                line = new Rectangle { Width = 2, Height = LaneHeight, Fill = Tokens.AccentBrush };
                line.IsHitTestVisible = false;
                // Shifting by 1 centres the 2-pixel line on the pointer.
                SetLeft(line, px - 1);
                SetTop(line, RowTop(track));
                Children.Add(line);
            }
        }
        row.AllowDrop = true;
        row.DragOver += (_, e) =>
        {
            // Drags without files are ignored and keep the default accepted operation.
            if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Add sound";
            Hover(true, e.GetPosition(this).X);
        };
        row.DragLeave += (_, _) => Hover(false);
        row.Drop += async (_, e) =>
        {
            Hover(false);
            // The drop position is read before the first await.
            var seconds = view.T(e.GetPosition(this).X);
            var paths = new List<string>();
            foreach (var item in await e.DataView.GetStorageItemsAsync())
                if (item is StorageFile f && MediaImport.IsAudio(f.Path)) paths.Add(f.Path);
            if (paths.Count == 0) return;
            // A free track is requested for a 2-second span starting at the drop time, no lower
            // than this row.
            await model.ImportAudio(paths, seconds,
                model.Editor.FreeAudioTrack(seconds, seconds + 2, minimum: track));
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
        var selected = blocks.FirstOrDefault(b => b.Clip.Id == selection.Id);
        // Only the first matching block is revealed, and only once it is attached to a XamlRoot.
        if (selected?.Root.XamlRoot is not null) TimelineReveal.Show(selected.Root);
    }

    public void TestGesture(int index, string kind, double seconds, double rows) =>
        blocks[index].TestGesture(kind, seconds, rows);
}
