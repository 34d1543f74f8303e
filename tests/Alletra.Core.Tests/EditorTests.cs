namespace Alletra.Core.Tests;

/// <summary>What the editor's jobs rest on in Core: masks and the crop.</summary>
public class EditorTests
{
    static InputLog Input() => new() { AreaWidth = 1920, AreaHeight = 1080 };

    // 14 Blur/highlight areas and crop: a mask added at the end keeps its three seconds inside the
    // recording, each mask is drawn only in its range, an outline draws itself in, and the crop reaches the frame.
    [Fact]
    public void MasksShowInTheirRangeAndTheCropReachesTheFrame()
    {
        var editor = new ProjectEditor(new ProjectDocument(), Input(), 10);
        var blur = editor.AddMask(9.5);
        Assert.Equal((7.0, 10.0), (blur.Start, blur.End));
        Assert.Equal(MaskKind.Blur, blur.Kind);
        editor.AddMask(1, MaskKind.Outline);
        var crop = new Rect(0.1, 0.1, 0.5, 0.5);
        editor.Edit(d => d.Crop = crop);

        var planner = new FramePlanner(editor.Document, Input(), editor.Map, 10);
        var early = Assert.Single(planner.Plan(1.25, 1920, 1080).Masks);
        Assert.Equal(MaskKind.Outline, early.Kind);
        Assert.Equal(0.875, early.Progress, 6);
        Assert.Equal(MaskKind.Blur, Assert.Single(planner.Plan(8, 1920, 1080).Masks).Kind);
        Assert.Equal(crop, planner.Plan(8, 1920, 1080).SourceCrop);
    }

    // A switched-off mask is left out of the frame; the last one removed leaves no list behind.
    [Fact]
    public void DisabledMasksAreNotDrawnAndTheLastRemovalClearsTheList()
    {
        var editor = new ProjectEditor(new ProjectDocument(), Input(), 10);
        var mask = editor.AddMask(2, MaskKind.Highlight);
        editor.ToggleMask(mask.Id);
        Assert.Empty(new FramePlanner(editor.Document, Input(), editor.Map, 10).Plan(3, 1920, 1080).Masks);
        editor.RemoveMask(mask.Id);
        Assert.Null(editor.Document.Masks);
        Assert.Equal(Selection.None, editor.Selection);
    }

    // 20 Audio: dragging a clip's start edge past the end of the video keeps it inside the video
    // with a positive length.
    [Fact]
    public void TrimmingAnAudioStartPastTheVideoKeepsTheClipInside()
    {
        var editor = new ProjectEditor(new ProjectDocument(), Input(), 10);
        var clip = editor.AddAudioFile("pop.wav", "Pop", 5, 2);
        editor.TrimAudio(clip.Id, 12, clip.End);
        var trimmed = Assert.Single(editor.Sounds);
        Assert.True(trimmed.Start < 10 && trimmed.Duration > 0, $"{trimmed.Start} + {trimmed.Duration}");
    }

    // 16, 18 Camera layouts and placed media: the menus built from each kind name every value once.
    [Fact]
    public void LayoutAndPlacementMenusNameEachValueOnce()
    {
        Assert.Equal(Enum.GetValues<LayoutKind>().Length, Enum.GetValues<LayoutKind>().Select(k => k.Title()).Distinct().Count());
        Assert.Equal(Enum.GetValues<MediaPlacement>().Length, Enum.GetValues<MediaPlacement>().Select(p => p.Title()).Distinct().Count());
    }
}
