/*
 * Tests for the Alletra core library, covering project documents and undoable editing,
 * source-to-output time mapping, zoom and frame planning, overlay templates, and captions and
 * transcripts. Each test builds small in-memory inputs, and some tests share a per-instance temp
 * directory for file round trips. The helpers W, Input and Editor build caption words, a fixed
 * input log and a project editor. Every expected number below comes from the chosen inputs, so
 * changing an input means re-deriving its assertions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core.Tests;

/// <summary>Project documents and editing, time mapping, frame planning, templates and captions.</summary>
public class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets its own empty
    /// directory; Dispose deletes it recursively, along with everything the test wrote there.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("alletra-doc").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Builds a caption word starting at t seconds and lasting d seconds, with a default duration
    /// of 0.3 s that several timing assertions depend on.
    /// </summary>
    static CaptionWord W(string text, double t, double d = 0.3) => new() { Text = text, T = t, D = d };

    /// <summary>
    /// A 1920×1080 capture area with moves at 0, 5 and 10 s and one click at the centre at 5 s; the
    /// frame-planning tests expect a zoom and a ripple around that click.
    /// </summary>
    static InputLog Input() => new()
    {
        AreaWidth = 1920, AreaHeight = 1080,
        Moves = [new(0, 100, 100, 0), new(5, 960, 540, 0), new(10, 1800, 900, 0)],
        Clicks = [new(5, 960, 540, 0)],
    };

    /// <summary>An editor whose clock moves a second per edit, so every edit is its own undo step.</summary>
    static ProjectEditor Editor(ProjectDocument doc, double duration = 10)
    {
        // The lambda captures now and advances it on every read, so consecutive edits are always a
        // full second apart.
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return new ProjectEditor(doc, new InputLog(), duration) { Clock = () => now = now.AddSeconds(1) };
    }

    // ─── 1. Project document and editing ───────────────────────────

    [Fact]
    public void BundleSavesAndLoadsBack()
    {
        // Vertical aspect, a fixed zoom, a caption and a template overlay each exercise a
        // different part of serialization.
        var doc = new ProjectDocument { Name = "Demo" };
        doc.Style.Aspect = OutputAspect.Vertical;
        doc.Zooms.Add(new ZoomRange { Start = 1, End = 3, Mode = ZoomMode.Fixed, Point = new Point(0.25, 0.75) });
        doc.Captions = [W("hello", 1)];
        doc.Overlays = [TemplateLibrary.ById("lt.glass")!.Clip(2, 0)];
        var bundle = new ProjectBundle(dir, doc, Input());
        // The document and the input log are saved by separate calls, and the test checks both
        // after loading.
        bundle.Save();
        bundle.SaveInput();

        var json = File.ReadAllText(bundle.ProjectFile);
        // The quoted form with a space after the colon shows the project file is indented JSON,
        // with enum values written as lowercase strings.
        Assert.Contains("\"aspect\": \"vertical\"", json);
        var loaded = ProjectBundle.Load(dir);
        Assert.Equal("Demo", loaded.Document.Name);
        Assert.Equal(OutputAspect.Vertical, loaded.Document.Style.Aspect);
        var zoom = Assert.Single(loaded.Document.Zooms);
        Assert.Equal((ZoomMode.Fixed, new Point(0.25, 0.75)), (zoom.Mode, zoom.Point));
        var overlay = Assert.Single(loaded.Document.Overlays!);
        // SlideRight is not set here; it comes from the lt.glass template's clip, so it must
        // survive the save.
        Assert.Equal(OverlayAnimation.SlideRight, overlay.Enter);
        Assert.Equal(doc.Overlays[0].Design!.Layers.Count, overlay.Design!.Layers.Count);
        Assert.Equal(1920, loaded.Input.AreaWidth);
        Assert.Single(loaded.Input.Clicks);
    }

    [Fact]
    public void EditUndoRedo()
    {
        var editor = Editor(new ProjectDocument());
        // The default corner radius is 12, so this edit changes nothing, and the test expects no
        // undo step for it.
        editor.EditStyle(s => s.CornerRadius = 12);   // no change: no history
        Assert.False(editor.CanUndo);
        editor.EditStyle(s => s.CornerRadius = 30);
        editor.AddMarker(2);
        Assert.Single(editor.Document.Markers!);
        // Two undos step back through the marker and then the style change, which leaves the
        // radius at its default of 12.
        editor.Undo();
        Assert.Empty(editor.Document.Markers ?? []);
        editor.Undo();
        Assert.Equal(12, editor.Document.Style.CornerRadius);
        Assert.False(editor.CanUndo);
        editor.Redo();
        Assert.Equal(30, editor.Document.Style.CornerRadius);
        Assert.True(editor.CanRedo);
    }

    [Fact]
    public void EditsCloseTogetherUndoAsOne()
    {
        var now = DateTime.UtcNow;
        // The clock is frozen and only moved 0.2 s between edits, so the two shadow edits fall
        // into one undo step and a single undo returns to the default shadow of 0.6.
        var editor = new ProjectEditor(new ProjectDocument(), new InputLog(), 10) { Clock = () => now };
        editor.EditStyle(s => s.Shadow = 0.1);
        now = now.AddSeconds(0.2);
        editor.EditStyle(s => s.Shadow = 0.2);
        editor.Undo();
        Assert.Equal(0.6, editor.Document.Style.Shadow);
        Assert.False(editor.CanUndo);
    }

    [Fact]
    public void SplitAndTrim()
    {
        var editor = Editor(new ProjectDocument());
        // Splitting a 10 s timeline at 4 s gives slices 0–4 and 4–10.
        Assert.True(editor.Split(4));
        Assert.Equal(new[] { (0.0, 4.0), (4.0, 10.0) }, editor.Slices.Select(s => (s.Start, s.End)));
        // Within 0.05 s of an edge nothing is split.
        Assert.False(editor.Split(4.02));
        // Trimming the start of the slice under output time 5 moves its start from 4 to 5 in
        // source, removing 1 s, so the duration becomes 9.
        editor.TrimToPlayhead(5, start: true);
        Assert.Equal(5, editor.Slices[1].Start);
        Assert.Equal(9, editor.Duration, 6);
    }

    [Fact]
    public void CutWordsRemovesTheirStretch()
    {
        var doc = new ProjectDocument { Captions = [W("one", 1), W("um", 2), W("three", 3)] };
        var editor = Editor(doc);
        Assert.True(editor.CutWords([doc.Captions[1].Id]));
        // The cut "um" at 2 s lasts 0.3 s, and the expected 0.34 s removal matches the 0.02 s
        // padding on each side seen in WordCutsAndPauses (1.98 to 2.32).
        Assert.Equal(10 - 0.34, editor.Duration, 6);
        Assert.False(editor.IsKept(doc.Captions[1]));
        Assert.True(editor.IsKept(doc.Captions[2]));
        // The only filler word has already been cut, so the test expects the filler pass to count
        // none.
        Assert.Equal(0, editor.RemoveFillerWords());
    }

    [Fact]
    public void CutThatRemovesEverythingIsRefused()
    {
        var editor = Editor(new ProjectDocument());
        string? toast = null;
        editor.Toast += t => toast = t;
        // Cutting the whole 0–10 s range is refused with a toast and leaves no undo step.
        Assert.False(editor.CutSource([(0, 10)]));
        Assert.Equal("That would remove everything", toast);
        Assert.False(editor.CanUndo);
    }

    [Fact]
    public void MergeKeepsBothSidesEdits()
    {
        // Three-way merge: relative to base b, ours renames and changes inset and zoom 1, while
        // theirs changes shadow, drops zoom 2 and adds zoom 3.
        var b = JsonNode.Parse("""{"name":"a","style":{"shadow":1,"inset":0},"zooms":[{"id":"1","scale":2},{"id":"2","scale":2}]}""");
        var ours = JsonNode.Parse("""{"name":"ours","style":{"shadow":1,"inset":5},"zooms":[{"id":"1","scale":3},{"id":"2","scale":2}]}""");
        var theirs = JsonNode.Parse("""{"name":"a","style":{"shadow":0,"inset":0},"zooms":[{"id":"1","scale":2},{"id":"3","scale":4}]}""");
        var merged = DocMerge.Merge(b, ours, theirs)!;
        Assert.Equal("ours", (string)merged["name"]!);
        // Shadow takes theirs (0) and inset takes ours (5) because each side changed a different
        // key.
        Assert.Equal((0.0, 5.0), ((double)merged["style"]!["shadow"]!, (double)merged["style"]!["inset"]!));
        // Theirs removed zoom 2 (untouched by ours) and added zoom 3; ours changed zoom 1.
        var zooms = merged["zooms"]!.AsArray().Select(z => ((string)z!["id"]!, (double)z["scale"]!)).ToList();
        // The expected list shows array items matched by id, not by position: zoom 1 keeps ours'
        // scale, zoom 2 disappears and zoom 3 is appended.
        Assert.Equal(new[] { ("1", 3.0), ("3", 4.0) }, zooms);
    }

    [Fact]
    public void MergeOfConflictingScalarsKeepsOurs()
    {
        // All three values differ, and the test expects ours (2) to win over theirs (3).
        var merged = DocMerge.Merge(JsonNode.Parse("""{"v":1}"""), JsonNode.Parse("""{"v":2}"""), JsonNode.Parse("""{"v":3}"""));
        Assert.Equal(2, (int)merged!["v"]!);
    }

    [Fact]
    public void LoadRecoversStagedSaveAndRejectsMissingProject()
    {
        // Only the .tmp file exists; reading should pick it up and also leave a project.json
        // behind.
        File.WriteAllText(Path.Combine(dir, "project.json.tmp"), ProjectBundle.EncodeDocument(new ProjectDocument { Name = "Staged" }));
        Assert.Equal("Staged", ProjectBundle.ReadDocument(dir).Name);
        Assert.True(File.Exists(Path.Combine(dir, "project.json")));
        // A project directory that does not exist should raise FileNotFoundException rather than
        // return an empty document.
        Assert.Throws<FileNotFoundException>(() => ProjectBundle.ReadDocument(Path.Combine(dir, "gone.alletra")));
    }

    [Fact]
    public void DamagedFieldFallsBackAndUnknownEnumReadsAsDefault()
    {
        // zooms has the wrong JSON type and aspect is an unknown name; the test expects each
        // damaged field to fall back on its own while the valid fields still load.
        var doc = ProjectBundle.DecodeDocument("""{"name":"Kept","zooms":"broken","style":{"aspect":"cinema","cameraPosition":"topLeft"}}""");
        Assert.Equal("Kept", doc.Name);
        Assert.Empty(doc.Zooms);
        Assert.Equal(OutputAspect.Source, doc.Style.Aspect);
        Assert.Equal(CameraPosition.TopLeft, doc.Style.CameraPosition);
    }

    // ─── 2. Time mapping ───────────────────────────────────────────

    [Fact]
    public void TimeMapFollowsSpeedAndHolds()
    {
        // Output length is 4 s, plus the 2 s hold, plus the 10 source seconds of the 10–20 slice
        // at 2× speed, which gives 5 s.
        var map = new TimeMap([new Slice { Start = 0, End = 4 }, Slice.Hold(4, 2), new Slice { Start = 10, End = 20, Speed = 2 }]);
        Assert.Equal(4 + 2 + 5, map.Duration, 6);
        Assert.InRange(map.ToSource(5), 4, 4 + Slice.FrameLength);   // inside the hold
        // Output 9 is 3 s past the 6 s where the fast slice begins; at 2× that is 6 source seconds
        // past 10, so the source time is 16.
        Assert.Equal(16, map.ToSource(9), 6);         // 3 s into the 2× slice
        Assert.Equal(2, map.ToOutput(2)!.Value, 6);
        // Source 13 is 3 s into the fast slice, so 1.5 output seconds after 6, giving 7.5; source
        // 8 falls between slices.
        Assert.Equal(7.5, map.ToOutput(13)!.Value, 6);
        Assert.Null(map.ToOutput(8));                 // cut out
        // Source 1 maps to output 1, and source 15 maps to 6 + 5 / 2 = 8.5.
        var range = map.OutputRange(1, 15)!.Value;
        Assert.Equal((1.0, 8.5), (range.Start, Math.Round(range.End, 6)));
    }

    [Fact]
    public void PauseClockSkipsPausedTime()
    {
        var clock = new PauseClock();
        clock.Pause(10);
        clock.Pause(11);                              // a second pause keeps the first start
        // While paused, Map returns null, and MapClamped pins the time to the pause start of 10.
        Assert.Null(clock.Map(12));
        Assert.Equal(10, clock.MapClamped(12));
        clock.Resume(14);
        Assert.False(clock.IsPaused);
        // The pause ran from 10 to 14, so recorded time 20 maps to 20 − 4 = 16.
        Assert.Equal(16, clock.Map(20));
    }

    [Fact]
    public void SampledTrackInterpolatesAndHoldsEnds()
    {
        // The expected 120 at half of 1/240 s shows samples spaced 1/240 s apart, with linear
        // interpolation between 0 and 240.
        var track = new SampledTrack([0, 240, 480]);
        Assert.Equal(120, track.At(0.5 / 240), 6);
        Assert.Equal(0, track.At(-1));
        Assert.Equal(480, track.At(5));
        Assert.Equal(0, new SampledTrack([]).At(1));
    }

    // ─── 3. Zoom and frame planning ────────────────────────────────

    [Fact]
    public void AutoZoomsMergeNearbyClicksAndSkipTheTail()
    {
        // Clicks at 2 and 4 share one zoom running from 0.3 s before the first to 2.5 s after the
        // last, and 12 gets its own zoom; 19.5 s is too close to the 20 s end and gets none.
        var zooms = ZoomPlanner.AutoZooms([new(2, 0, 0, 0), new(4, 0, 0, 0), new(12, 0, 0, 0), new(19.5, 0, 0, 0)], 20);
        Assert.Equal(new[] { (1.7, 6.5), (11.7, 14.5) }, zooms.Select(z => (Math.Round(z.Start, 6), z.End)));
        Assert.All(zooms, z => Assert.True(z.IsAuto && z.Mode == ZoomMode.FollowClicks));
    }

    [Fact]
    public void FramePlanZoomsAndRipplesAroundAClick()
    {
        var input = Input();
        var doc = new ProjectDocument { Zooms = ZoomPlanner.AutoZooms(input.Clicks, 10) };
        var planner = new FramePlanner(doc, input, new TimeMap(TimeMap.Full(10)), 10);
        // At 0.5 s there is no zoom yet; at 5.1 s the auto zoom around the 5 s click is active and
        // its ripple is showing.
        var before = planner.Plan(0.5, 1920, 1080);
        var during = planner.Plan(5.1, 1920, 1080);
        Assert.Equal(1, before.Scale, 3);
        Assert.True(during.Scale > 1.5);
        Assert.Empty(before.Ripples);
        Assert.Single(during.Ripples);
        Assert.Equal(CursorArt.Classic, during.Cursor!.Art);   // MacOS type with no recorded image
        // With the source aspect, a 1080-line output keeps the 1920×1080 capture shape.
        Assert.Equal((1920, 1080), planner.OutputSize(1080));
    }

    [Fact]
    public void PngRoundTripsAndRejectsDamage()
    {
        // 3×2 pixels of RGBA is 24 bytes, filled with a simple ramp so a lossless round trip can
        // be compared byte for byte.
        var rgba = Enumerable.Range(0, 3 * 2 * 4).Select(i => (byte)(i * 7)).ToArray();
        var png = Png.Encode(rgba, 3, 2);
        var back = Png.Decode(png)!.Value;
        Assert.Equal((3, 2), (back.W, back.H));
        Assert.Equal(rgba, back.Rgba);
        // The IHDR chunk's CRC is the standard CRC-32 of its type and data.
        Assert.Equal(new byte[] { 0x9D, 0x74, 0x66, 0x1A }, png[29..33]);
        // Damaging the signature, or cutting the file after 40 bytes, should make Decode return
        // null instead of throwing.
        png[0] = 0;
        Assert.Null(Png.Decode(png));
        Assert.Null(Png.Decode(Png.Encode(rgba, 3, 2)[..40]));
    }

    // ─── 4. Overlays and templates ─────────────────────────────────

    [Fact]
    public void TemplateClipsAreIndependentCopies()
    {
        var template = TemplateLibrary.ById("lt.glass")!;
        var a = template.Clip(1, 0);
        var b = template.Clip(2, 1);
        // The clip's centre comes from the template's layout.
        Assert.Equal(new Point(0.24, 0.84), a.Center);
        Assert.NotEqual(a.Design!.Layers[0].Id, b.Design!.Layers[0].Id);
        // Editing a clip's layer must not reach the library template, which shows each clip gets
        // its own copy of the design with new layer ids.
        a.Design.Layers[0].Text = "changed";
        Assert.NotEqual("changed", template.Design.Layers[0].Text);
        Assert.Contains(template, TemplateLibrary.Items(TemplateCategory.LowerThirds));
        Assert.Contains(TemplateLibrary.Search("glass name"), t => t.Id == "lt.glass");
        Assert.True(TemplateLibrary.Items(TemplateCategory.Title).Count > 0);
        Assert.True(TemplateCategory.Social.IsTemplate());
        Assert.False(TemplateCategory.Text.IsTemplate());
    }

    [Fact]
    public void OverlayContentKindsAndJson()
    {
        // Scene content whose JSON carries a template key should count as both a launch scene and
        // a scene, and media content as neither.
        var scene = new OverlayClip { Content = new OverlayContent { Scene = JsonDocument.Parse("""{"template":"x"}""").RootElement } };
        Assert.True(scene.IsLaunchScene && scene.IsScene);
        var media = new OverlayClip { Content = OverlayContent.Of(new MediaSource { File = "a.png", Placement = MediaPlacement.Pip }) };
        Assert.False(media.IsLaunchScene || media.IsScene);
        var json = JsonSerializer.Serialize(media, AlletraJson.Compact);
        // Media content is written under a media key wrapped in an _0 field, and it must
        // deserialize back to the same placement.
        Assert.Contains("\"media\":{\"_0\":", json);
        var back = JsonSerializer.Deserialize<OverlayClip>(json, AlletraJson.Compact)!;
        // Enter was never set on this clip, so Rise is what a new clip starts with.
        Assert.Equal((MediaPlacement.Pip, OverlayAnimation.Rise), (back.Media!.Placement, back.Enter));
    }

    [Fact]
    public void UserTemplatesPersistAndSurviveACorruptFile()
    {
        var spec = AiDesignSpec.From(TemplateLibrary.ById("co.tip")!);
        var store = new UserTemplateStore(dir);
        var changed = 0;
        store.Changed += () => changed++;
        // Saving a design raises Changed once and writes to dir, so a second store opened on the
        // same dir sees the item.
        store.SaveDesign(spec, AiComponentKind.Callout, "a tip");
        Assert.Equal(1, changed);

        var reopened = new UserTemplateStore(dir);
        var item = Assert.Single(reopened.Items);
        Assert.Equal(("a tip", false), (item.Prompt, item.IsMotion));
        var design = Assert.Single(reopened.Designs);
        Assert.Equal(TemplateCategory.Callouts, design.Category);
        Assert.Equal(spec.Layers!.Count, design.Design.Layers.Count);

        // A corrupt templates.json should give an empty store rather than an exception.
        File.WriteAllText(Path.Combine(dir, "templates.json"), "{not json");
        Assert.Empty(new UserTemplateStore(dir).Items);
    }

    // ─── 5. Captions and transcripts ───────────────────────────────

    [Fact]
    public void CaptionPlanMarksTheSpokenWord()
    {
        // At 1.5 s the word "there" (1.4–1.7 s) is being spoken, so it is the active word with
        // index 1.
        var doc = new ProjectDocument { Captions = [W("Hello", 1), W("there", 1.4), W("friend.", 1.8)] };
        doc.Style.CaptionStyle = "boldOutline";
        doc.Style.CaptionPosition = "top";
        var planner = new FramePlanner(doc, Input(), new TimeMap(TimeMap.Full(10)), 10);
        var caption = planner.Plan(1.5, 1920, 1080).Caption!;
        // Bold Pop lines hold 16 characters, so "friend." starts the next line.
        Assert.Equal(new[] { "Hello", "there" }, caption.Words);
        // The style and position strings map to enum values, and an unknown style name parses as
        // Classic.
        Assert.Equal((1, CaptionStyle.BoldOutline, CaptionPosition.Top), (caption.Active, caption.Style, caption.Position));
        // No word is near 5 s, so no caption is planned.
        Assert.Null(planner.Plan(5, 1920, 1080).Caption);
        Assert.Equal(CaptionStyle.Classic, CaptionStyleInfo.Parse("sparkly"));
    }

    [Fact]
    public void SubtitlesFollowTheEditedTimeline()
    {
        var words = new[] { W("Hello", 1, 0.5), W("world.", 1.6, 0.5), W("Again", 5, 0.5) };
        // The source gap from 3 to 4 s is cut, so "Again" at source 5 s lands at output 4 s in
        // both the SRT and WebVTT output.
        var map = new TimeMap([new Slice { Start = 0, End = 3 }, new Slice { Start = 4, End = 10 }]);
        var srt = Transcript.Subtitles(words, map, SubtitleFormat.Srt);
        Assert.Equal("1\n00:00:01,010 --> 00:00:02,100\nHello world.\n\n2\n00:00:04,010 --> 00:00:04,500\nAgain\n", srt);
        Assert.StartsWith("WEBVTT\n\n00:00:01.010 --> ", Transcript.Subtitles(words, map, SubtitleFormat.Vtt));
        Assert.Equal("Hello world. Again\n", Transcript.Subtitles(words, map, SubtitleFormat.Txt));
        Assert.Equal("vtt", SubtitleFormat.Vtt.Extension());
    }

    [Fact]
    public void WordCutsAndPauses()
    {
        // a and b are 0.1 s apart and become one padded cut, 0.98–1.52; c and d likewise become
        // 2.98–3.62.
        var words = new[] { W("a", 1, 0.2), W("b", 1.3, 0.2), W("c", 3, 0.2), W("d", 3.4, 0.2) };
        var cuts = Transcript.WordCuts(words).Select(c => (Math.Round(c.From, 6), Math.Round(c.To, 6)));
        Assert.Equal(new[] { (0.98, 1.52), (2.98, 3.62) }, cuts);
        // The 1.5 s silence from 1.5 to 3 is over the 1 s limit; the reported pause, 1.75–2.75,
        // leaves 0.25 s on each side.
        var pauses = Transcript.LongPauses(words, 1.0);
        Assert.Equal(new[] { (1.75, 2.75) }, pauses.Select(p => (Math.Round(p.From, 6), Math.Round(p.To, 6))));
        // Trailing punctuation and case do not hide a filler word, and a word that merely starts
        // with the same letters is not one.
        Assert.True(Transcript.IsFiller(W("Um,", 0)));
        Assert.False(Transcript.IsFiller(W("terms", 0)));
    }

    [Fact]
    public async Task LiveCaptionsKeepTheirTimeOverOddSizedBlocks()
    {
        // 521-frame blocks leave two frames past each group of three; the tone starts at 5 s.
        using var live = new LiveTranscript(s => [W("beep", Array.FindIndex(s, x => x > 0) / LiveTranscript.Rate)]);
        // Each block is 521 two-sample frames (1042 floats) timestamped n / 48 000; float 480 000
        // is frame 240 000, that is 5 s at 48 kHz, where the samples switch to 1.
        for (var n = 0; n < 480_000; n += 521)
            live.Append(Enumerable.Range(2 * n, 1042).Select(v => v < 480_000 ? 0f : 1f).ToArray(), n / 48_000.0);
        // The word must land within one frame of 5 s, however the blocks were split.
        Assert.InRange(Assert.Single(await live.FinishAsync(0)).T, 5 - 1 / 48_000.0, 5 + 1 / 48_000.0);
    }
}
