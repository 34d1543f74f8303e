using System.Text.Json;
using System.Text.Json.Nodes;
using Alletra.App.AiCreate;
using Alletra.App.Claude;
using Alletra.App.Director;
using Alletra.App.Film;
using Alletra.App.Interop;
using Alletra.App.Plans;
using Alletra.App.Render;
using Alletra.App.Render.Motion;
using Alletra.App.Theme;
using Alletra.App.Transcription;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Library;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Dispatching;
using Windows.Storage.Streams;

namespace Alletra.App.Editor;

/// The single source of truth the editor binds to. It owns the project document, the edit history,
/// playback, and the preview engine, and it raises <see cref="Changed"/> so that the player, the
/// timeline and the inspector can all refresh from one place.
internal sealed class EditorModel : IDisposable
{
    private IDesignPreviewer? designPreviewer;

    /// <summary>
    /// Built on first use and then reused.
    /// </summary>
    public IDesignPreviewer DesignPreviewer => designPreviewer ??= new PreviewerAdapter(this);

    /// Template previews are drawn with this model's media and the brand handed in.
    private sealed class PreviewerAdapter(EditorModel model) : IDesignPreviewer
    {
        public Task<byte[]> PreviewJpegAsync(OverlayTemplate template, BrandKit brand, CancellationToken cancel) =>
            model.Previews.JpegAsync(template, brand, 1280, 720, cancel);
    }

    private readonly DispatcherQueue ui;
    private FramePlanner planner;
    private UiTimer? saveTimer;
    private CancellationTokenSource? rebuild;

    // The voice envelope analyses once and survives every rebuild: a slider drags a rebuild per
    // change, and recomputing the whole recording for each would stall the preview for seconds.
    private float[]? voiceEnvelope;
    private VoiceVisibility? voice;
    private bool voiceLoading;

    // The preview of a range stops itself when the playhead reaches the end; the timer is kept so a
    // new playback cancels the old one instead of stopping something else.
    private UiTimer? rangeTimer;

    // Whether the plan in use leaves zoom out — a mask selection switches that.
    private bool planNoZoom;

    // The microphone envelope backs the ducking map, so it is loaded once and shared.
    private float[]? micEnvelope;
    private bool micLoading;

    /// True while a generated sound is being synthesized, so the audio stage does not kick off a
    /// second pass every time the document changes underneath it.
    private bool synthesizing;

    /// True while a structural rebuild of the plan is still on its way.
    private bool slowPending;

    /// Previews of the project's own templates, built lazily (a throwaway Direct3D machine per call,
    /// so it must not exist until something actually asks).
    private Render.TemplatePreviews? previews;
    private UiTimer? justAddedTimer;
    private UiTimer? previewStart;
    private UiTimer? previewStop;
    private double previewFrom, previewLength;
    private bool disposed;

    // The director is created lazily, and a project that is never looked at should not start one.
    private CopilotHost? director;
    private Copilot? copilot;
    private CoDirectorCoach? coach;
    private CoDirectorIdeas? ideas;
    private UiTimer? coachTimer, ideasTimer;
    private bool directorQueued;

    public EditorModel(ProjectBundle bundle)
    {
        Bundle = bundle;
        ui = DispatcherQueue.GetForCurrentThread();
        double duration;
        using (var reader = new VideoReader(bundle.VideoPath)) duration = reader.Duration;
        Editor = new ProjectEditor(bundle.Document, bundle.Input, duration);
        planner = new FramePlanner(Editor.Document, bundle.Input, Editor.Map, duration, null, false, null, null);
        Preview = new PreviewEngine(bundle, planner, Editor.Map);
        // Playback can reach its end off the UI thread, so the event is re-raised on it.
        Preview.ReachedEnd += () => ui.TryEnqueue(() => PlayStateChanged?.Invoke());
        Editor.Changed += timeline => OnChanged(timeline);
        RefreshSounds();
        Editor.Toast += m => Toast?.Invoke(m);
        // Deferred at low priority so the window can show first. Each one checks disposed because
        // the model may be closed before it runs.
        ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!disposed) _ = HealScreens();
        });
        ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!disposed) StartSync();
        });
        UpdateNoiseRemoval();
        ui.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!disposed) StartDirector();
        });
        // Called for its side effect: it starts the envelope analysis early when the style wants
        // it.
        VoiceFor(Style);
    }

    public ProjectBundle Bundle { get; }
    public ProjectEditor Editor { get; }
    public PreviewEngine Preview { get; }

    public ProjectDocument Document => Editor.Document;
    public StyleConfig Style => Editor.Document.Style;
    public double Duration => Editor.Duration;
    public double SourceDuration => Editor.SourceDuration;
    public TimeMap Map => Editor.Map;
    public FramePlanner Planner => planner;

    public void EditStyle(Action<StyleConfig> change) => Editor.EditStyle(change);
    public void Edit(Action<ProjectDocument> change) => Editor.Edit(change);

    /// Arrow keys go to the timeline's selection when the rail itself holds keyboard focus.
    public bool RailFocused { get; set; }

    /// The timeline's current mode.
    public bool CutMode { get; set; }

    /// About ten seconds of recording fills the timeline at this zoom.
    public double MaxTimelineZoom => Math.Max(16, Duration * 10.0 / 1200.0);

    /// How much of the preview's pixels are decoded and drawn. A live preview can drop resolution to
    /// stay smooth; the frame that is exported is never affected by it.
    public PreviewQuality Quality { get; private set; }

    /// The export range's ends on the timeline, or null with nothing set.
    public double? MarkIn { get; set; }
    public double? MarkOut { get; set; }

    public void MarkInPoint()
    {
        MarkIn = Playhead;
        // Keeps the marks ordered. An Out at or before the new In is dropped rather than left
        // inverted.
        if (MarkOut is { } o && o <= Playhead) MarkOut = null;
        ShowToast($"In {Theme.UI.Time(Playhead, true)}");
        Binder.Refresh();
    }

    public void MarkOutPoint()
    {
        MarkOut = Playhead;
        // The same rule from the other side: an In at or after the new Out is dropped.
        if (MarkIn is { } i && i >= Playhead) MarkIn = null;
        ShowToast($"Out {Theme.UI.Time(Playhead, true)}");
        Binder.Refresh();
    }

    public void ClearRange()
    {
        MarkOut = MarkIn = null;
        Binder.Refresh();
    }

    /// The timeline bar's span: absent with nothing set, else from the first mark (0 without one)
    /// to the second (the end of the video without one).
    public (double From, double To)? MarkedRange
    {
        get
        {
            if (MarkIn == null && MarkOut == null) return null;
            double from = MarkIn ?? 0, to = MarkOut ?? Duration;
            // A span of 0.05s or less counts as no range. Example: MarkIn 3, no MarkOut, a 60s
            // video gives (3, 60).
            return to - from > 0.05 ? (from, to) : null;
        }
    }

    /// Cutting by mark: the same ripple as the blade or the selection Delete, so it all lands on
    /// one undo step. The marks go — the span they named is gone.
    public void DeleteRange()
    {
        if (MarkedRange is not { } r || !Editor.CutRange(r.From, r.To)) return;
        ClearRange();
        Seek(r.From);
        ShowToast($"Removed {r.To - r.From:0.0}s");
    }

    /// Previews the exact export span: from its start to its end, stopping there rather than going
    /// on to the end of the recording. The timer watches the playhead; reaching the end stops
    /// playback, as if the range were the whole timeline.
    public void PlayRange()
    {
        if (MarkedRange is not { } range)
        {
            TogglePlay();
            return;
        }
        Seek(range.From);
        if (!IsPlaying) TogglePlay();
        // A range still playing from before is stopped, so its timer cannot pause the new
        // playback.
        rangeTimer?.Stop();
        rangeTimer = UiTimers.CreateWeakTimer(ui);
        rangeTimer.Interval = TimeSpan.FromMilliseconds(30);
        rangeTimer.Tick += (t, _) =>
        {
            // The 0.01s tolerance stops just short of To. A manual pause also ends the range and
            // parks the playhead on To.
            if (IsPlaying && Playhead < range.To - 0.01) return;
            t.Stop();
            if (IsPlaying) TogglePlay();
            Seek(range.To);
        };
        rangeTimer.Start();
    }

    /// Freezes the frame at the playhead for 2s, ripple-inserted.
    public void FreezeFrameAtPlayhead()
    {
        if (Editor.FreezeFrame(Playhead, 2))
            ShowToast($"Froze {Theme.UI.Time(Playhead, true)} for 2s");
    }

    // The track checkboxes. Zooms and shortcuts start visible; everything else starts hidden.

    /// Whether a track is ticked. Views name the tracks; absence from this set means hidden.
    public HashSet<string> VisibleTracks { get; } = ["zooms", "shortcuts"];

    public bool IsTrackOn(string track) => VisibleTracks.Contains(track);
    public void SetTrack(string track, bool on)
    {
        // Add and Remove return false when nothing changed, and then no refresh happens.
        if (on ? !VisibleTracks.Add(track) : !VisibleTracks.Remove(track)) return;
        Binder.Refresh();
    }
    public void ToggleTrack(string track) => SetTrack(track, !IsTrackOn(track));

    public Binder Binder { get; } = new();
    public double TimelineZoom { get; set; } = 1.0;
    public double PlaybackRate { get; private set; } = 1.0;
    public string SaveState { get; private set; } = "Saved";
    public event Action<bool>? Changed;
    public event Action? SelectionChanged, PlayStateChanged;
    public event Action<string>? Toast;

    // Waveforms are decoded audio, which takes a pass over the whole file; the store holds one
    // per clip file and the timeline asks here rather than holding a private copy per lane.
    private string soundsKey = "", captionsKey = "";
    private readonly Dictionary<string, float[]> waveforms = new();
    public event Action? WaveformsChanged;

    private string structure = "";

    /// The formats this editor exports — the null entry is the project's own draw.
    public HashSet<OutputAspect?> ExportFormats { get; } = [null];

    private void LoadMic()
    {
        // micLoading is never reset, so the envelope is computed at most once per model, even when
        // it comes back empty.
        if (micEnvelope != null || micLoading) return;
        micLoading = true;
        _ = Task.Run(() =>
        {
            var env = VoiceEnvelope.Compute(Bundle.VideoPath) ?? [];
            ui.TryEnqueue(() =>
            {
                micEnvelope = env;
                // Clearing the key forces the next RefreshSounds to hand the new specs to the
                // preview even if nothing else changed.
                soundsKey = "";
                RefreshSounds();
            });
        });
    }

    public void RefreshSounds()
    {
        var doc = Document;
        var clips = doc.Audio ?? [];
        // A generated sound whose file is missing is reconstructed here, once, and then it is just
        // a file on disk. The key below changes as it lands, which rebuilds the mix with it.
        if (clips.Any(c => c.File.StartsWith("library:", StringComparison.Ordinal)
            && SoundFiles.PathOf(c, Bundle.Folder) == null)
            && !synthesizing)
        {
            synthesizing = true;
            // ContinueWith runs whether Ensure succeeded or threw, so synthesizing is always
            // cleared and the mix rebuilt.
            _ = Task.Run(() => SoundFiles.Ensure(clips.ToList()))
                .ContinueWith(_ => ui.TryEnqueue(() =>
                {
                    synthesizing = false;
                    soundsKey = "";
                    RefreshSounds();
                }));
        }

        // Ducking under the voice needs the microphone's envelope; it is loaded once and shared,
        // and a project with no ducking clip never loads it at all.
        var duck = VoiceEnvelope.Ducks(clips);
        if (duck) LoadMic();
        var speech = duck && micEnvelope is { } env
            ? AudioPlan.SpeechSegments(env, 50, Map)
            : [];
        var specs = AudioPlan.Build(doc, Map.Duration, Bundle.Folder, c =>
            SoundFiles.PathOf(c, Bundle.Folder), speech);
        // Example key for one clip: "id:path:1.5:3:0:False:0=1,2.5=0.4". Clips are joined with
        // "|".
        var key = string.Join("|", specs.Select(s =>
            $"{s.Id}:{s.Path}:{s.Start:0.###}:{s.Duration:0.###}:{s.TrimStart:0.###}:{s.Loop}:" +
            // The envelope's time–volume keys are part of the audio build's output, so they
            // have to be part of its key.
            string.Join(",", s.Keys.Select(k => $"{k.Item1:0.##}={k.Item2:0.###}"))));
        // An unchanged key skips SetSounds, so a document change that leaves the mix alone costs
        // the preview nothing.
        if (key == soundsKey) return;
        soundsKey = key;
        Preview.SetSounds(specs);
    }

    /// Imports an asset from the built-in library under its own name. The clip lands on the lane
    /// its kind belongs on.
    public async Task AddSound(SoundLibrary.Item item)
    {
        await Task.Run(() => SoundLibrary.EnsureFile(SoundFiles.Folder, item.Id));
        var placed = Editor.AddSound(item, Playhead);
        Select(Editor.Selection);
        LoadWaveform(placed);
        ShowToast($"Added {item.Name}");
    }

    /// Copies the chosen files into the project and adds them. Sequential on purpose: each copy is
    /// awaited, and each lands after the last clip's end when <paramref name="at"/> is given.
    public async Task ImportAudio(IEnumerable<string> paths, double? at = null, int? track = null)
    {
        var folder = Path.Combine(Bundle.Folder, "audio");
        Directory.CreateDirectory(folder);
        var cursor = at ?? Playhead;
        foreach (var path in paths)
        {
            var local = Path.Combine(folder,
                $"{Guid.NewGuid().ToString("N")[..6]}-{Path.GetFileName(path)}");
            try { await Task.Run(() => File.Copy(path, local)); }
            catch (Exception ex) { ShowToast($"Couldn't copy “{Path.GetFileName(path)}”: {ex.Message}"); continue; }

            double duration;
            // An unreadable file gives a null probe and so a duration of 0, which the check below
            // rejects.
            using (var probe = AudioReader.Open(local, 0)) duration = probe?.Duration ?? 0;
            if (duration <= 0.05)
            {
                try { File.Delete(local); } catch (IOException) { }
                ShowToast($"“{Path.GetFileName(path)}” has no sound Alletra can play.");
                continue;
            }
            var clip = Editor.AddAudioFile("audio/" + Path.GetFileName(local),
                Path.GetFileNameWithoutExtension(path), duration,
                Playhead, at is null ? null : cursor, track);
            Select(Editor.Selection);
            LoadWaveform(clip);
            // The next file starts where this one ends. Example: at 10 with clips of 4s and 3s
            // places them at 10 and 14.
            cursor = clip.End;
        }
    }

    public float[]? Waveform(AudioClip clip)
    {
        var path = SoundFiles.PathOf(clip, Bundle.Folder);
        return path != null && waveforms.TryGetValue(path, out var w) ? w : null;
    }

    public void LoadWaveform(AudioClip clip)
    {
        var path = SoundFiles.PathOf(clip, Bundle.Folder);
        if (path is null || waveforms.ContainsKey(path)) return;
        // The empty array marks a load in flight, so repeated calls do not decode twice. Meanwhile
        // Waveform returns an empty array, not null.
        waveforms[path] = [];
        _ = Task.Run(() => VoiceEnvelope.Compute(path) ?? [])
            .ContinueWith(t => ui.TryEnqueue(() =>
            {
                waveforms[path] = t.Result;
                WaveformsChanged?.Invoke();
            }));
    }

    /// Waveforms for every sound, so the lane has them from the first paint.
    public void LoadAllWaveforms()
    {
        foreach (var clip in Editor.Sounds) LoadWaveform(clip);
    }

    public void SelectAudio(Guid? id) =>
        Select(id is { } i ? new Selection(SelectionKind.Audio, i) : Selection.None);

    private void OnChanged(bool timeline)
    {
        PruneFormats();
        RefreshSounds();
        CheckNoiseSwitch();
        DirectorEdited();
        Sync?.LocalChanged();
        // Keeps the bundle (and therefore Save, and anything written from it) on the editor's
        // document rather than the one it was opened with.
        Bundle.Document = Editor.Document;
        // Stays "Edited" until the debounced save below succeeds.
        SaveState = "Edited";
        ScheduleSave();
        ScheduleRebuild();
        Binder.Refresh();
        Changed?.Invoke(timeline);
    }

    /// A fingerprint of everything that changes the plan's structure. Overlays, brand, tracks and
    /// audio are left out: changes to those only patch the current plan.
    private string StructuralKey()
    {
        var d = Editor.Document;
        var overlays = d.Overlays; var brand = d.Brand; var stamps = d.Tracks; var audio = d.Audio;
        // The four patch-only parts are blanked just for the encode and always restored in
        // finally, even if encoding throws. The live document is mutated briefly, so this must run
        // on the UI thread.
        d.Overlays = null; d.Brand = null; d.Tracks = null; d.Audio = null;
        try { return ProjectBundle.EncodeDocument(d); }
        finally { d.Overlays = overlays; d.Brand = brand; d.Tracks = stamps; d.Audio = audio; }
    }

    private void ScheduleRebuild()
    {
        // A structural change rebuilds the plan off the UI thread after a short pause, and the newest
        // edit replaces it once construction is complete; anything else patches the current plan.
        var key = StructuralKey() + "|" + ActiveFormat.ToString();
        // A mask selection changes the plan's zoom, so it must cause a rebuild even when nothing
        // about the draw itself changed.
        if (key == structure && !slowPending && (Selection.Kind == SelectionKind.Mask) == planNoZoom)
        {
            planner = planner.WithOverlays(Editor.Document);
            Preview.Update(planner, Map);
            return;
        }
        structure = key;
        slowPending = true;

        // Only the newest rebuild may land. Each edit cancels the one before it.
        rebuild?.Cancel();
        var cancel = rebuild = new CancellationTokenSource();
        // The editor keeps changing its document while background construction runs, so the plan is
        // built from a copy of it.
        var doc = ProjectBundle.DecodeDocument(ProjectBundle.EncodeDocument(Editor.Document));
        var map = Editor.Map;
        // Recorded now, so the next call can tell whether a later selection change needs another
        // rebuild.
        var noZoom = planNoZoom = Selection.Kind == SelectionKind.Mask;
        // The selected format's draw — not the project's — is what has to be planned.
        var version = FormatVersions.Version(doc, ActiveFormat);
        _ = Task.Run(async () =>
        {
            // The 30ms pause lets rapid edits supersede one another. A cancel during it throws
            // here and ends the task with nothing applied.
            await Task.Delay(30, cancel.Token);
            FramePlanner next;
            try
            {
                next = new FramePlanner(doc, Bundle.Input, map, SourceDuration,
                    FormatVersions.StyleFor(doc, version),
                    noZoom,
                    // No size: the plan rasterizes at the draft preview's own resolution.
                    null,
                    VoiceFor(doc.Style));
            }
            catch (Exception ex)
            {
                CrashLog.Write("frame plan rebuild", ex);
                // Cleared on failure too; otherwise every later edit would take the rebuild path.
                ui.TryEnqueue(() => slowPending = false);
                return;
            }
            // Checked twice, here and again on the UI thread, because a newer edit can cancel in
            // between.
            if (cancel.IsCancellationRequested) return;
            ui.TryEnqueue(() =>
            {
                if (cancel.IsCancellationRequested) return;
                slowPending = false;
                planner = next;
                Preview.Update(next, map);
            });
        }, cancel.Token);
    }

    /// The analysed envelope, computed once off the caller's thread. Until it is ready the plan is
    /// built without it (the emphasis is optional, never a reason to block a render); once it is
    /// ready the plan rebuilds.
    private VoiceVisibility? VoiceFor(StyleConfig style)
    {
        if (!VoiceEnvelope.Wanted(Bundle, style)) return null;
        if (voiceEnvelope is null)
        {
            if (!voiceLoading)
            {
                voiceLoading = true;
                _ = Task.Run(() =>
                {
                    var envelope = VoiceEnvelope.Compute(Bundle.VideoPath) ?? [];
                    ui.TryEnqueue(() =>
                    {
                        // Stored on the UI thread, the only thread that reads it when planning.
                        voiceEnvelope = envelope;
                        ScheduleRebuild();
                    });
                });
            }
            return null;
        }
        // Built once and reused. The envelope is only ever set once per model.
        return voice ??= new VoiceVisibility(voiceEnvelope, SourceDuration);
    }

    /// The editing document lives only in memory until it is written, so edits are saved shortly
    /// after they happen.
    private void ScheduleSave()
    {
        if (disposed) return;
        // Each edit restarts the 400ms one-shot timer, so a burst of edits is saved once, 400ms
        // after the last.
        saveTimer ??= CreateSaveTimer();
        saveTimer.Stop();
        saveTimer.Start();
    }

    private UiTimer CreateSaveTimer()
    {
        var timer = UiTimers.CreateWeakTimer(ui);
        timer.Interval = TimeSpan.FromMilliseconds(400);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => SaveNow();
        return timer;
    }

    public void SaveNow()
    {
        try
        {
            Bundle.Document = Editor.Document;
            Bundle.Save();
            SaveState = "Saved";
        }
        catch (Exception ex)
        {
            SaveState = "Not saved";
            Toast?.Invoke($"Couldn't save: {ex.Message}");
        }
        Binder.Refresh();
    }
    public Selection Selection => Editor.Selection;

    public void Select(Selection s)
    {
        // Clicking an item picks that one alone, so the multi selection goes.
        if (s.Kind != SelectionKind.None) Multi.Clear();
        Editor.Selection = s;
        // A layout has no lane of its own — its tab holds its settings — so selecting one opens the tab.
        if (s.Kind == SelectionKind.Layout) Tab = InspectorTab.Camera;
        // A mask selection plans the whole recording without zoom, so the boxes can be made anywhere.
        if ((s.Kind == SelectionKind.Mask) != planNoZoom) ScheduleRebuild();
        SelectionChanged?.Invoke();
        Binder.Refresh();
    }

    public ZoomRange? SelectedZoom => Selection.Kind == SelectionKind.Zoom
            ? Document.Zooms.FirstOrDefault(z => z.Id == Selection.Id)
            : null;
    public LayoutRange? SelectedLayout => Selection.Kind == SelectionKind.Layout
            ? Document.Layouts?.FirstOrDefault(l => l.Id == Selection.Id) : null;
    public MaskRange? SelectedMask => Selection.Kind == SelectionKind.Mask
            ? Document.Masks?.FirstOrDefault(m => m.Id == Selection.Id) : null;
    public bool HasCamera => Bundle.HasCamera;

    /// A rectangle at the playhead; the masks track is shown so it can be seen.
    public void AddMaskAtPlayhead(MaskKind kind = MaskKind.Blur)
    {
        Editor.AddMask(Playhead, kind);
        VisibleTracks.Add("masks");
        Select(Editor.Selection);
    }

    /// True while the player lets a drag place the camera.
    public bool PlacingCamera { get; private set; }
    public event Action? PlacingCameraChanged;
    public void SetPlacingCamera(bool on)
    {
        if (PlacingCamera == on) return;
        PlacingCamera = on;
        PlacingCameraChanged?.Invoke();
        Binder.Refresh();
    }

    /// What a finished drag hands back.
    public void PlaceCamera(Point normalized)
    {
        Editor.PlaceCamera(normalized);
        SetPlacingCamera(false);
    }

    /// A layout from the playhead; it owns its own range.
    public void AddLayoutAtPlayhead(LayoutKind kind = LayoutKind.Fullscreen)
    {
        Editor.AddLayout(Playhead, kind);
        SelectionChanged?.Invoke();
        Select(Editor.Selection);
    }
    public OverlayClip? SelectedOverlay => Editor.SelectedOverlay;
    public AudioClip? SelectedAudio => Editor.SelectedAudio;

    /// The project's brand, or an empty one when it has none.
    public BrandKit Brand => Document.Brand ?? new BrandKit();
    public event Action? BrandChanged;
    public void ApplyBrand(BrandKit kit)
    {
        Editor.Edit(d => d.Brand = kit.Copy());
        BrandChanged?.Invoke();
    }

    /// A copy changed in one of its own fields and handed back.
    public void EditBrand(Action<BrandKit> change)
    {
        var kit = Brand.Copy();
        change(kit);
        ApplyBrand(kit);
    }

    /// The project's templates previewed with its own media and brand. Built lazily.
    public TemplatePreviews Previews => previews ??= new TemplatePreviews(
        Bundle.Folder, Bundle.VideoPath, () => Map.ToSource(Playhead));

    public event Action<int>? LibraryRequested;
    public void ShowLayerPanel() => ShowLibraryPage(0);
    public event Action<InspectorTab>? TabRequested;
    public void ShowTab(InspectorTab tab) => TabRequested?.Invoke(tab);
    public InspectorTab Tab { get; set; } = InspectorTab.Style;
    public void ShowLibraryPage(int page) => LibraryRequested?.Invoke(page);

    public event Action? InspectorRequested;
    public bool InspectorVisible { get; set; } = true;
    public void ShowInspector() => InspectorRequested?.Invoke();

    /// Inserts a template by identity, so adding one never depends on its list position or its
    /// display name.
    public void AddText()
    {
        if (TemplateLibrary.ById("text.heading") is { } title)
            AddOverlay(title.Clip(0, 0), null, null, title.Name);
    }

    public OverlayClip AddDesign(OverlayTemplate template) =>
        AddOverlay(template.Clip(0, 0), null, null, template.Name);

    /// Swaps a clip's design for another template's, keeping its timing. Its placement is kept too
    /// when neither design fills the frame.
    public void ReplaceDesign(Guid id, OverlayTemplate template)
    {
        Editor.UpdateOverlay(id, c =>
        {
            var fresh = template.Clip(c.Start, c.Track);
            // Placement survives only when both designs agree on FullBleed and neither fills the
            // frame.
            var keepPlacement = c.Design?.FullBleed == fresh.Design?.FullBleed && !(c.Design?.FullBleed ?? false);
            c.Content = fresh.Content;
            c.Duration = c.Duration;
            c.Size = fresh.Size;
            c.Enter = fresh.Enter;
            c.Exit = fresh.Exit;
            c.TransitionIn = fresh.TransitionIn;
            c.TransitionOut = fresh.TransitionOut;
            if (!keepPlacement)
            {
                c.Center = fresh.Center;
                c.Scale = 1;
                c.Rotation = 0;
            }
        });
        Select(Editor.Selection);
        ShowToast("Updated " + template.Name);
    }

    /// Brings a generated animation into the project's own folder and adds it at the playhead, or
    /// puts it in place of the clip it replaces.
    public async Task AddAiMotion(MotionComponent c, AiComponentKind kind, Guid? replacing = null)
    {
        try
        {
            var aiFolder = Path.Combine(Bundle.Folder, "ai");
            Directory.CreateDirectory(aiFolder);
            var dest = Path.Combine(aiFolder, Path.GetFileName(c.Folder.TrimEnd('\\', '/')));
            // Full paths are compared case-insensitively, as Windows paths are, so an animation
            // already in the project's folder is not copied onto itself.
            if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(c.Folder), StringComparison.OrdinalIgnoreCase))
                await Task.Run(() => CopyFolder(c.Folder, dest));
            var relative = RelativeFolder(dest);
            // A description with no positive second value counts as unreadable.
            if (MotionClips.Describe(dest) is not { } info || info.Item2 <= 0)
            {
                ShowToast("The animation couldn't be read.");
                return;
            }
            var aspect = Editor.CanvasAspect;
            var source = new MediaSource
            {
                File = relative + "/component.mov",
                IsVideo = true,
                NaturalSize = new Size(1920, 1080),
                SourceDuration = c.Duration,
                Volume = 0,
                Placement = MediaPlacement.Margin,
                Corner = 0,
                Shadow = 0,
                KenBurns = false,
                AiFolder = relative,
                AiPrompt = c.Prompt,
                AiKind = AiComponentKinds.Raw(kind),
                Backdrop = c.Backdrop,
                BackdropRect = c.BackdropRect,
                BackdropAccent = c.BackdropAccent,
            };
            if (replacing is { } id && Editor.Layers.FirstOrDefault(o => o.Id == id) is { } old)
            {
                var media = old.Media;
                var oldFolder = media?.AiFolder;
                if (media != null)
                {
                    source.Placement = media.Placement;
                    source.Corner = media.Corner;
                    source.Shadow = media.Shadow;
                    if (source.Backdrop == null)
                    {
                        source.Backdrop = media.Backdrop;
                        source.BackdropRect = media.BackdropRect;
                        source.BackdropAccent = media.BackdropAccent;
                    }
                }
                // A margin-placed clip is resized to the canvas aspect. Other placements keep
                // their box.
                var keepsFrame = media != null && media.Placement != MediaPlacement.Margin;
                Editor.UpdateOverlay(id, clip =>
                {
                    clip.Content = OverlayContent.Of(source);
                    if (!keepsFrame) clip.Size = new Size(aspect, 1);
                });
                // Pruned after the update, so the replaced clip no longer refers to the old
                // folder.
                PruneScreenFolder(oldFolder);
                ShowToast("Updated " + c.Name);
                return;
            }
            // Example: an 8s animation in a 5s video runs 5s. Start is then min(playhead, 0) = 0,
            // so the clip never runs past the end.
            var length = Math.Min(c.Duration, Math.Max(0.5, Editor.Duration));
            var start = Math.Min(Math.Max(0, Playhead), Math.Max(0, Editor.Duration - length));
            var added = new OverlayClip
            {
                Duration = length,
                Content = OverlayContent.Of(source),
                Center = new Point(0.5, 0.5),
                Size = new Size(aspect, 1),
                Enter = OverlayAnimation.None,
                Exit = OverlayAnimation.None,
            };
            Revealed(Editor.AddOverlay(added, Playhead, start, null));
            ShowToast("Added " + c.Name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowToast("Couldn't add the animation: " + e.Message);
        }
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var dir in Directory.EnumerateDirectories(from))
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// The overlay just added, so its control can take keyboard focus. Clears itself after a beat.
    public Guid? JustAdded { get; private set; }
    public event Action? JustAddedChanged;

    public OverlayClip AddOverlay(OverlayClip clip, double? at = null, int? track = null, string? name = null)
    {
        var added = Editor.AddOverlay(clip, Playhead, at, track);
        Revealed(added);
        if (name != null) ShowToast($"Added {name}");
        return added;
    }

    /// The clip is already built, so it goes in exactly where it was handed over and is shown there.
    public OverlayClip InsertOverlay(OverlayClip clip)
    {
        Editor.Insert(clip);
        Revealed(clip);
        return clip;
    }

    private void Revealed(OverlayClip clip)
    {
        Select(Editor.Selection);
        Seek(ProjectEditor.SettleTime(clip));
        JustAdded = clip.Id;
        JustAddedChanged?.Invoke();
        justAddedTimer ??= UiTimers.CreateWeakTimer(ui);
        justAddedTimer.Stop();
        justAddedTimer.Interval = TimeSpan.FromSeconds(1.2);
        justAddedTimer.IsRepeating = false;
        // Removed before being added, so the handler stays attached once however often the timer
        // is reused.
        justAddedTimer.Tick -= ClearJustAdded;
        justAddedTimer.Tick += ClearJustAdded;
        justAddedTimer.Start();
    }

    private void ClearJustAdded(UiTimer t, object? e)
    {
        JustAdded = null;
        JustAddedChanged?.Invoke();
    }

    public event Action? MediaImported;

    /// Imports the files end to end from the playhead (or from <paramref name="at"/>). Each is
    /// copied into the project first, so the project stays movable.
    public async Task ImportMedia(IEnumerable<string> paths, double? at = null, int? track = null)
    {
        var cursor = at ?? Playhead;
        foreach (var path in paths)
        {
            string source;
            try { source = await MediaImport.CopyIntoProjectAsync(path, Bundle.Folder); }
            catch (Exception ex) { ShowToast($"Couldn't copy “{Path.GetFileName(path)}”: {ex.Message}"); continue; }
            var media = await MediaImport.ProbeAsync(source, Bundle.Folder);
            if (media is null)
            {
                ShowToast($"“{Path.GetFileName(path)}” isn't a video or image Alletra can read.");
                continue;
            }
            // A still stays up for a few seconds at most.
            var length = media.IsVideo ? Math.Min(media.SourceDuration, Math.Max(0.5, Duration - cursor))
                                       : Math.Min(4.0, Math.Max(0.5, Duration - cursor));
            // The start is pulled back so the clip ends by the video's end. The floor of 0 keeps
            // it on the timeline when it is longer than the video.
            var start = Math.Min(Math.Max(0, cursor), Math.Max(0, Duration - length));
            var clip = new OverlayClip
            {
                Start = start,
                Duration = length,
                Content = OverlayContent.Of(media),
                Track = track ?? Editor.FreeTrack(start, start + length),
            };
            if (media.IsVideo)
            {
                // The video track's rest position: a plain cut on entry and exit (no transition).
                clip.TransitionIn = null;
                clip.TransitionOut = null;
                clip.TransitionDuration = 0.5;
            }
            else
            {
                // A still gets its own slow motion and an animated entry.
                var still = media.Copy();
                still.Placement = MediaPlacement.Margin;
                still.KenBurns = true;
                clip.Content = OverlayContent.Of(still);
                // Fit within 0.9 of the frame's height, keeping the picture's aspect.
                clip.Size = new Size(0.9 * Math.Min(1, media.NaturalSize.Width / Math.Max(media.NaturalSize.Height, 1)), 0.9 * Math.Min(1, media.NaturalSize.Height / Math.Max(media.NaturalSize.Width, 1)));
                clip.Enter = OverlayAnimation.Zoom;
            }
            InsertOverlay(clip);
            cursor = clip.End;
        }
        MediaImported?.Invoke();
    }

    /// Plays a little way into an overlay's entry, or a little before its exit, then stops. A
    /// double-click preview should show the chosen animation.
    public void PreviewOverlay(Guid id, bool ending = false)
    {
        var clip = Editor.Layers.FirstOrDefault(o => o.Id == id);
        if (clip is null) return;
        var duration = clip.IsScene ? clip.TransitionDuration : clip.AnimationDuration;
        // Entry starts 0.25s before the clip. Exit starts 0.6s before the exit animation, but
        // never before the clip's start.
        var seek = ending ? Math.Max(clip.Start, clip.End - duration - 0.6) : Math.Max(0, clip.Start - 0.25);
        // Seconds to play. Example exit: start 10, end 15, animation 0.5 gives seek 13.9 and 1.35s
        // of play, running 0.25s past the end.
        var from = ending ? clip.End - seek + 0.25 : duration + 0.9;
        previewStart ??= UiTimers.CreateWeakTimer(ui);
        previewStop ??= UiTimers.CreateWeakTimer(ui);
        // Both timers are stopped first, so a second double-click replaces the first preview
        // rather than stacking with it.
        previewStop.Stop(); previewStart.Stop();
        // The short delay lets the double-click settle before playback starts.
        previewStart.Interval = TimeSpan.FromMilliseconds(120);
        previewStart.IsRepeating = false;
        previewStart.Tick -= StartPreview;
        previewStart.Tick += StartPreview;
        previewLength = from; previewFrom = seek; previewStart.Start();
    }
    private void StartPreview(UiTimer t, object? e)
    {
        // Forced to normal speed so the animation is seen as it will export.
        Seek(previewFrom); SetPlaybackRate(1);
        if (!IsPlaying) TogglePlay();
        previewStop!.Interval = TimeSpan.FromSeconds(previewLength);
        previewStop.IsRepeating = false;
        previewStop.Tick -= StopPreview;
        previewStop.Tick += StopPreview;
        previewStop.Start();
    }
    private void StopPreview(UiTimer t, object? e) { if (IsPlaying) TogglePlay(); }

    /// A card before the first frame or after the last.
    public void AddBookend(bool before, OverlayTemplate template)
    {
        var added = Editor.AddBookend(before, template.Clip(0, 0));
        Revealed(added);
        Seek(added.Start);   // the card is what just changed the picture
        ShowToast(before ? $"Added {template.Name} before the video" : $"Added {template.Name} after the video");
    }

    /// Moves an overlay to the start or end of the video, and shows it there.
    public void PlaceAsBookend(Guid id, bool before)
    {
        var name = Editor.Layers.FirstOrDefault(o => o.Id == id)?.Title;
        if (!Editor.PlaceAsBookend(id, before)) return;
        Select(Editor.Selection);
        // Just short of the end, so the seek lands on the last frame rather than past it.
        Seek(before ? 0 : Math.Max(0, Duration - 0.01));
        ShowToast(before ? $"{name} now opens the video" : $"{name} now closes the video");
    }

    /// Brings a video into the main recording at the playhead (or at <paramref name="at"/>).
    public async Task InsertClip(string path, double? at = null)
    {
        // Same as ImportMedia: the source becomes part of this project, so it lives inside it.
        string source;
        try { source = await MediaImport.CopyIntoProjectAsync(path, Bundle.Folder); }
        catch (Exception ex) { ShowToast($"Couldn't copy “{Path.GetFileName(path)}”: {ex.Message}"); return; }
        var media = await MediaImport.ProbeAsync(source, Bundle.Folder);
        if (media is null)
        {
            ShowToast($"“{Path.GetFileName(path)}” isn't a video or image Alletra can read.");
            return;
        }
        var length = media.IsVideo ? Math.Max(0.5, media.SourceDuration) : 4;
        var clip = new OverlayClip
        {
            Start = 0,
            Duration = length,
            Content = OverlayContent.Of(media),
        };
        // A free lane, so the clip never stacks on one already there.
        clip.Track = Editor.FreeTrack(0, length);
        InsertOverlay(clip);
        // The flag tells the editor whether the time was given explicitly or came from the
        // playhead.
        Editor.InsertIntoMain(clip.Id, at ?? Playhead, at != null);
        Select(Editor.Selection);   // the recording changed length either way
        MediaImported?.Invoke();
    }

    public void DuplicateOverlay(Guid id)
    {
        var added = Editor.DuplicateOverlay(id);
        if (added != null) Revealed(added);
    }

    public void SelectOverlay(Guid? id) =>
        Select(id is { } i ? new Selection(SelectionKind.Overlay, i) : Selection.None);

    /// The output canvas at 1080p.
    public (double Width, double Height) CanvasSize
    {
        get
        {
            var (w, h) = Planner.OutputSize(1080);
            return (w, h);
        }
    }

    public Rect ScreenFrame => Planner.Layout.Frame;

    public Slice? SelectedClip => Selection.Kind == SelectionKind.Clip
            ? Editor.Slices.FirstOrDefault(s => s.Id == Selection.Id)
            : null;

    public double CurrentTime => Preview.CurrentTime;
    public double Playhead => Preview.Playhead;
    public bool IsPlaying => Preview.IsPlaying;

    public void TogglePlay()
    {
        Preview.TogglePlay();
        PlayStateChanged?.Invoke();
    }

    public void Seek(double t)
    {
        if (!IsPlaying) coach?.Touched();
        Preview.Seek(t);
        Binder.Refresh();
    }

    public void Skim(double? t) => Preview.Skim(t);

    public void Step(int frames)
    {
        Preview.Pause();
        // Frames are counted at 60fps: Step(3) moves 0.05s.
        Seek(Playhead + frames / 60.0);
        PlayStateChanged?.Invoke();
    }

    public void SetPlaybackRate(double r)
    {
        PlaybackRate = r;
        Preview.SetRate(r);
        Binder.Refresh();
    }

    public void SetQuality(PreviewQuality q)
    {
        Quality = q;
        // Scale factors of the preview's resolution. Export is never affected by them.
        Preview.SetQuality(q switch
        {
            PreviewQuality.Half => 0.5,
            PreviewQuality.Performance => 0.35,
            _ => 1.0,
        });
        Binder.Refresh();
    }

    /// A zoom of the default length at the playhead.
    public void AddZoomAtPlayhead()
    {
        Editor.AddZoom(Playhead);
        SelectionChanged?.Invoke();
    }

    public void SplitAtPlayhead()
    {
        if (Editor.Split(Playhead)) Toast?.Invoke("Split");
    }

    public void Undo() => Editor.Undo();
    public void Redo() => Editor.Redo();

    public void DeleteSelection()
    {
        // Group selections and single overlays or sounds go through one batch delete. Other kinds
        // fall to the switch below.
        if (Multi.Count > 0 || SingleItem is not null)
        {
            var ids = SelectionIds;
            Multi.Clear();
            // One document version for the batch — a per-item undo step would make one delete
            // take as many Undos as it removed items.
            Editor.DeleteItems(ids);
            // The single selection is cleared as well, so no deleted item stays selected.
            Editor.Selection = Selection.None;
            SelectionChanged?.Invoke();
            return;
        }
        switch (Selection.Kind)
        {
            case SelectionKind.Zoom: Editor.RemoveZoom(Selection.Id); break;
            case SelectionKind.Clip: Editor.RemoveClip(Selection.Id); break;
            case SelectionKind.Layout: Editor.RemoveLayout(Selection.Id); break;
            case SelectionKind.Mask: Editor.RemoveMask(Selection.Id); break;
            case SelectionKind.Overlay: Editor.RemoveOverlay(Selection.Id); break;
            case SelectionKind.Audio: Editor.RemoveAudio(Selection.Id); break;
        }
        SelectionChanged?.Invoke();
    }

    public void ShowToast(string message) => Toast?.Invoke(message);

    public void Dispose()
    {
        // Set first, so any save scheduled from here on is ignored.
        disposed = true;
        StopDirector();
        // Saved before sync is stopped and the preview disposed, so the last edits reach disk.
        SaveNow();
        StopSync();
        previews?.Dispose();
        rebuild?.Cancel();
        Preview.Dispose();
        ReleaseViews();
        Graphics.ReleaseDeferred();
    }

    /// Drops every subscriber's handler so a window that went away releases the views it was wired
    /// to, instead of being retained by this model until the project closes.
    private void ReleaseViews()
    {
        Changed = null;
        SelectionChanged = null;
        PlayStateChanged = null;
        Toast = null;
        WaveformsChanged = null;
        PlacingCameraChanged = null;
        BrandChanged = null;
        LibraryRequested = null;
        TabRequested = null;
        InspectorRequested = null;
        JustAddedChanged = null;
        MediaImported = null;
        CaptionsRequested = null;
        DirectorChanged = null;
        ScreenJobsChanged = null;
        SyncChanged = null;
        HistoryRequested = null;
        Binder.Clear();
        Preview.ReleaseSubscribers();
    }

    // ------------------------------------------------------------ Transcript

    /// Whether there is anything to listen to at all — a silent recording skips the whole pass.
    public bool HasAudio => Bundle.Input.AudioChannels is not [];

    public IReadOnlyList<CaptionWord> Words => Editor.Words;
    public bool Transcribing { get; private set; }
    public double? TranscribeProgress { get; private set; }

    /// The Precise recognizer, or the quick one. Remembered per machine rather than per project.
    public bool PreciseSpeech
    {
        get => Settings.Get("preciseSpeech", true);
        set { Settings.Set("preciseSpeech", value); Binder.Refresh(); }
    }

    /// Which language the caption model listens for. Remembered per machine.
    public string TranscriptLanguage
    {
        get => Settings.Get("transcriptLanguage", "en-US");
        set => Settings.Set("transcriptLanguage", value);
    }

    /// Opens the captions inspector on a page.
    public event Action<int>? CaptionsRequested;

    public void ShowCaptionsPage(int page) => CaptionsRequested?.Invoke(page);

    /// Downloads the chosen speech model when it is missing, then transcribes the recording
    /// locally. An existing transcript is replaced.
    public async Task GenerateCaptions(string locale)
    {
        // A second request while one is running is ignored.
        if (Transcribing) return;
        Transcribing = true;
        TranscribeProgress = 0;
        Binder.Refresh();
        try
        {
            var speech = SpeechModel.For(PreciseSpeech);
            if (!speech.IsInstalled)
            {
                ShowToast($"Downloading {speech.Title} model…");
                // The download takes no cancellation token, so it runs to the end once started.
                await SpeechModels.DownloadAsync(speech, default);
            }

            var words = await LocalTranscriber.TranscribeAsync(Bundle.VideoPath, speech, locale,
                p => ui.TryEnqueue(() => { TranscribeProgress = p; Binder.Refresh(); }),
                CancellationToken.None);
            if (words.Count == 0) ShowToast("No speech was found in this recording.");
            // An empty result still replaces the existing transcript.
            Editor.SetCaptions(words);
            if (words.Count > 0) ShowToast($"Transcript ready · {words.Count} words");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            CrashLog.Write("transcription", ex);
            ShowToast(CaptionError(ex));
        }
        finally
        {
            Transcribing = false;
            TranscribeProgress = null;
            Binder.Refresh();
        }
    }

    /// Subtitles for a video host; the window saves the result as a file.
    public string Subtitles(SubtitleFormat format, double offset = 0)
        => Transcript.Subtitles(Words, Map, format, offset);

    public void CutWords(IEnumerable<Guid> ids) => Editor.CutWords(ids);

    public void RemoveFillerWords() => Editor.RemoveFillerWords();
    public void RemoveLongPauses() => Editor.RemoveLongPauses(1.0);

    public void DeleteCaptions() => Editor.DeleteCaptions();

    /// Sends a caption error out plainly. The bare DllNotFoundException text names no file and no
    /// next step.
    private static string CaptionError(Exception e)
    {
        // ToString includes inner exceptions, so a native load failure wrapped in another
        // exception is still recognised.
        var text = e.ToString();
        if (text.Contains("native whisper", StringComparison.OrdinalIgnoreCase)
            || e is DllNotFoundException or BadImageFormatException)
            return "Captions couldn't start on this PC: a part Windows needs is missing. Reinstall Alletra to fix it.";
        if (e is OutOfMemoryException)
            return "Captions need more free memory. Close a few apps and try again.";
        if (e is HttpRequestException || e is IOException && text.Contains("download", StringComparison.OrdinalIgnoreCase))
            return "Couldn't download the caption model. Check your connection and try again.";
        return "Couldn't make captions for this recording. Try again, or try Standard.";
    }

    // ------------------------------------------------------------ Director

    /// The host the copilot talks through.
    private CopilotHost DirectorHost => director ??= new CopilotHost(this);

    /// Built once on first use and kept with the model, so closing the Director tab loses nothing.
    public Copilot Copilot => copilot ??= MakeCopilot();
    public CoDirectorCoach Coach => coach ??= MakeCoach();
    public CoDirectorIdeas Ideas => ideas ??= MakeIdeas();

    /// The shared project's comments that can be brought into the copilot.
    public IReadOnlyList<Comment> ImportableComments
        => Sync is { } s ? Copilot.ImportableComments(s.Comments) : [];
    public int ImportComments() => Sync is { } s ? Copilot.ImportComments(s.Comments) : 0;

    public event Action? DirectorChanged;

    /// True while an export of this project is running.
    public bool IsExporting => ExportJob.Current is { IsRunning: true } job && job.Model == this;

    private Copilot MakeCopilot()
    {
        var model = new Copilot(DirectorHost);
        model.Changed += Director;
        return model;
    }

    private CoDirectorCoach MakeCoach()
    {
        var model = new CoDirectorCoach(DirectorHost, new SettingsPreferences());
        model.Changed += Director;
        return model;
    }

    private CoDirectorIdeas MakeIdeas()
    {
        var model = new CoDirectorIdeas(DirectorHost);
        model.Changed += Director;
        return model;
    }

    /// Coalesced onto one event per pass: a live turn can touch its message twice in a beat, and
    /// every listener is a full rebuild of a panel.
    private void Director()
    {
        // Only one refresh is queued until it runs. Further changes in the same pass fold into it.
        if (directorQueued) return;
        directorQueued = true;
        ui.TryEnqueue(() =>
        {
            directorQueued = false;
            DirectorChanged?.Invoke();
            Binder.Refresh();
        });
    }

    /// Runs with the editor rather than with its tab — the coach and the ideas pass want to exist
    /// whether or not that tab is on screen.
    private void StartDirector()
    {
        // Read for its side effect: it builds the copilot now.
        _ = Copilot;

        coachTimer = UiTimers.CreateWeakTimer(ui);
        coachTimer.Interval = TimeSpan.FromSeconds(4);
        coachTimer.IsRepeating = true;
        coachTimer.Tick += (_, _) => Coach.Tick();
        coachTimer.Start();

        ideasTimer = UiTimers.CreateWeakTimer(ui);
        ideasTimer.Interval = TimeSpan.FromSeconds(1);
        // One-shot and not started here. DirectorEdited restarts it, so ideas refresh 1s after
        // captions stop changing.
        ideasTimer.IsRepeating = false;
        ideasTimer.Tick += (_, _) => Ideas.Refresh();

        // A baseline, so the first edit does not count as a caption change.
        captionsKey = CaptionsKey();
        _ = Coach;
        Ideas.Refresh();
    }

    /// A fingerprint of the captions' content only.
    private string CaptionsKey()
    {
        var c = Document.Captions;
        return c is { Count: > 0 }
            ? $"{c.Count}:{c[0].T:0.00}:{c[^1].T:0.00}:{c.Sum(x => x.Text.Length)}"
            : "";
    }

    /// An edit nudges the coach; a change to the captions refreshes the ideas after a pause.
    private void DirectorEdited()
    {
        coach?.Touched();
        var key = CaptionsKey();
        // Before StartDirector runs, the timer does not exist and caption changes are not tracked.
        if (key != captionsKey && ideasTimer is not null)
        {
            captionsKey = key;
            ideasTimer.Stop();
            ideasTimer.Start();
        }
    }

    private void StopDirector()
    {
        coachTimer?.Stop();
        ideasTimer?.Stop();
        copilot?.Stop();
        ideas?.Stop();
    }

    /// Asks the turn in flight to stop. False when there was nothing to stop.
    public bool StopDirectorTurn()
    {
        if (copilot is not { IsWorking: true } model) return false;
        model.Stop();
        DirectorChanged?.Invoke();
        return true;
    }

    public void DirectorPrefilled()
    {
        ShowTab(InspectorTab.Copilot);
        DirectorChanged?.Invoke();
    }

    /// Pins a note to the frame at the playhead.
    public void PinNote()
    {
        if (IsPlaying) TogglePlay();
        Copilot.Composing = Playhead;
        ShowTab(InspectorTab.Copilot);
        DirectorChanged?.Invoke();
    }

    // ---- Output formats

    /// The formats the project renders differently, and which one the editor is in. Null active
    /// means the project's own draw.
    public IReadOnlyList<FormatVersion> Formats => Editor.Formats;
    public OutputAspect? ActiveFormat { get; private set; }
    /// The version in use, or null for the project's own draw.
    public FormatVersion? ActiveVersion => FormatVersions.Version(Document, ActiveFormat);

    public StyleConfig RenderStyle => FormatVersions.StyleFor(Document, ActiveVersion);

    public void SetActiveFormat(OutputAspect? aspect)
    {
        // A format with no version in the document cannot be made active.
        if (aspect == ActiveFormat || (aspect is { } a && FormatVersions.Version(Document, a) is null)) return;
        ActiveFormat = aspect;
        ScheduleRebuild();
        Binder.Refresh();
    }

    public void AddFormat(OutputAspect aspect)
    {
        var from = ActiveFormat;
        ActiveFormat = aspect;
        // The previous format comes back when the editor declines to add it.
        if (!Editor.AddFormat(aspect)) ActiveFormat = from;
        Binder.Refresh();
    }

    public void RemoveFormat(OutputAspect aspect)
    {
        if (ActiveFormat == aspect) ActiveFormat = null;
        ExportFormats.Remove(aspect);
        // The set is never left empty; it falls back to the project's own draw.
        if (ExportFormats.Count == 0) ExportFormats.Add(null);
        Editor.RemoveFormat(aspect);
    }

    public void UpdateFormat(OutputAspect aspect, Action<FormatVersion> change) =>
        Editor.UpdateFormat(aspect, change);

    private void PruneFormats()
    {
        if (ActiveFormat is { } a && FormatVersions.Version(Document, a) is null) ActiveFormat = null;
        // Formats whose version was removed, by undo or a remote edit, are dropped from export
        // too.
        ExportFormats.RemoveWhere(format => format is { } f && FormatVersions.Version(Document, f) is null);
        if (ExportFormats.Count == 0) ExportFormats.Add(null);
    }

    // ---- Multi selection for bulk moves

    private Guid? SingleItem => Selection.Kind switch
    {
        SelectionKind.Overlay or SelectionKind.Audio => Selection.Id,
        _ => null,
    };

    /// Clicked plus ctrl/shift-added items; a selection drags whole.
    public HashSet<Guid> Multi { get; } = [];

    public HashSet<Guid> SelectionIds
        => [.. Multi, .. SingleItem is { } s ? new[] { s } : []];

    public bool IsPicked(Guid id) => Multi.Contains(id) || SingleItem == id;

    public void ToggleInSelection(Guid id)
    {
        // The single-selected item joins the group first, otherwise ctrl would need two clicks
        // to really add something.
        if (SingleItem is { } s && s == id) Editor.Selection = Selection.None;
        else
        {
            if (SingleItem is { } cur)
            {
                Multi.Add(cur);
                Editor.Selection = Selection.None;
            }
            // A second ctrl-click on a group member removes it.
            if (!Multi.Remove(id)) Multi.Add(id);
        }
        SelectionChanged?.Invoke();
        Binder.Refresh();
    }

    public void ClearMulti()
    {
        if (Multi.Count == 0) return;
        Multi.Clear();
        SelectionChanged?.Invoke();
        Binder.Refresh();
    }

    /// Selects every item on the timeline.
    public void SelectAll()
    {
        Multi.Clear();
        foreach (var id in Editor.AllItems) Multi.Add(id);
        Editor.Selection = Selection.None;
        ShowToast($"Selected {Multi.Count} item{(Multi.Count == 1 ? "" : "s")}");
        SelectionChanged?.Invoke();
        Binder.Refresh();
    }

    /// Copies the selection to the editor clipboard — returns false with nothing selected, so the
    /// track view's keyboard handler can decline the key rather than swallow it.
    public bool CopySelection()
    {
        var ids = SelectionIds;
        var count = Editor.Copy(ids);
        if (count == 0) return false;
        var name = Editor.Layers.FirstOrDefault(o => ids.Contains(o.Id))?.Title
                   ?? Editor.Sounds.FirstOrDefault(a => ids.Contains(a.Id))?.Name ?? "";
        ShowToast(count == 1 ? $"Copied {name}" : $"Copied {count} items");
        return true;
    }

    public bool CutSelection()
    {
        if (!CopySelection()) return false;
        DeleteSelection();
        return true;
    }

    public void PasteItems()
    {
        if (!ProjectEditor.HasClipboard) return;
        var pasted = Editor.Paste(Playhead);
        Multi.Clear();
        // A single pasted item is left as the editor's own selection.
        if (pasted.Count > 1)
        {
            // Every pasted item lands selected; a single-item paste just selects that item.
            foreach (var id in pasted) Multi.Add(id);
            Editor.Selection = Selection.None;
        }
        // Pasted sounds need their waveforms before the lane paints them.
        foreach (var a in Editor.Sounds.Where(a => pasted.Contains(a.Id))) LoadWaveform(a);
        Select(Editor.Selection);
    }

    /// Moves every picked item by one shared delta, starting from wherever the drag grabbed.
    public void MovePicked(Guid dragged, double delta)
    {
        // Only a drag that started on a group member moves the group. Moves of a millionth of a
        // second or less are ignored.
        if (Multi.Contains(dragged) && Math.Abs(delta) > 1e-6)
            Editor.MoveItems(Multi, delta, dragged);
    }

    /// Frames at 30fps — the step the track view's arrow keys take. True when something was
    /// moved; with nothing selected the key stays unhandled so its default still happens.
    public bool NudgeSelection(int frames)
    {
        var ids = SelectionIds;
        if (ids.Count == 0) return false;
        // Example: three frames at 30fps move the items 0.1s.
        Editor.MoveItems(ids, frames / 30.0);
        return true;
    }

    // ---- 4K master

    public bool CanRenderMaster => MotionDirector.HasComposition(Bundle.Folder);
    public double? MasterProgress { get; private set; }
    private CancellationTokenSource? master;

    /// The shorter side of the source video.
    public int SourceVideoHeight => Math.Min(Preview.VideoWidth, Preview.VideoHeight);

    /// Renders the bundle's composition as a 4K master. Cancellable; nothing else in the editor
    /// waits on it.
    public void RenderMaster()
    {
        // It will not start without a composition, while one is already running, or when the plan
        // does not allow it.
        if (!CanRenderMaster || MasterProgress is not null
            || !Billing.Shared.Allows(Feature.Master4K)) return;
        MasterProgress = 0;
        Binder.Refresh();
        // Kept so CancelMaster can stop the render. A cancel shows no toast.
        var cancel = master = new CancellationTokenSource();
        var project = Bundle.Folder;
        _ = Task.Run(async () =>
        {
            var ok = false;
            string? failure = null;
            try
            {
                await MotionDirector.RenderMaster(project,
                    p => ui.TryEnqueue(() =>
                    {
                        MasterProgress = p;
                        Binder.Refresh();
                    }), cancel.Token);
                ok = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                CrashLog.Write("rendering the 4K master", e, project);
                failure = e.Message;
            }
            ui.TryEnqueue(() =>
            {
                MasterProgress = null;
                master = null;
                Binder.Refresh();
                if (failure is not null) ShowToast($"The 4K master couldn't be rendered: {failure}");
                else if (ok)
                {
                    ShowToast("4K master ready");
                    EditorWindow.Of(this)?.Reload();
                }
            });
        });
    }

    public void CancelMaster() => master?.Cancel();

    // ---- Background noise removal

    /// What the editor window's caption says while the model arrives or a voice is cleaned.
    public enum NoiseStage { Downloading, Cleaning }

    public (NoiseStage Stage, double Progress)? NoiseStatus { get; private set; }
    private CancellationTokenSource? noise;

    /// The microphone's place in the recording's audio channels, or null without one. A recording
    /// that lists no channels is treated as a microphone alone.
    private int? MicrophoneTrack
    {
        get
        {
            // A recording with no channel list is taken to be a microphone alone, at index 0.
            var tracks = Bundle.Input.AudioChannels ?? ["microphone"];
            var i = tracks.ToList().IndexOf("microphone");
            return i >= 0 ? i : null;
        }
    }

    /// The finished file to play for the current style, or null while it is off, still being made,
    /// or unavailable — in which case the preview keeps the source audio in the meantime.
    public string? CleanVoicePath =>
        Style.RemoveNoise && MicrophoneTrack is { } track
            ? NoiseRemoval.Cached(Bundle.VideoPath, track, Bundle.Folder)
            : null;

    private bool lastRemoveNoise;

    private void CheckNoiseSwitch()
    {
        if (Style.RemoveNoise == lastRemoveNoise) return;
        UpdateNoiseRemoval();
    }

    public void UpdateNoiseRemoval()
    {
        lastRemoveNoise = Style.RemoveNoise;
        if (MicrophoneTrack is not { } track) return;
        if (!Style.RemoveNoise)
        {
            noise?.Cancel();
            noise = null;
            SetNoiseStatus(null);
            Preview.SetCleanVoice(null);
            return;
        }

        var cached = NoiseRemoval.Cached(Bundle.VideoPath, track, Bundle.Folder);
        if (cached != null)
        {
            Preview.SetCleanVoice(cached);
            return;
        }
        // Switching on again while a pass runs does not start a second one.
        if (noise != null) return;   // a pass for this voice is already under way

        var cancel = noise = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                if (!NoiseRemoval.Model.IsInstalled)
                {
                    SetNoiseStatus((NoiseStage.Downloading, 0));
                    // The poller reads this flag every 200ms and stops once the download ends,
                    // whether it succeeded or not.
                    var downloading = true;
                    _ = Task.Run(async () =>
                    {
                        while (downloading)
                        {
                            if (SpeechModels.Progress(NoiseRemoval.Model) is { } p)
                                SetNoiseStatus((NoiseStage.Downloading, p));
                            await Task.Delay(200);
                        }
                    });
                    try { await SpeechModels.DownloadAsync(NoiseRemoval.Model, cancel.Token); }
                    finally { downloading = false; }
                }

                SetNoiseStatus((NoiseStage.Cleaning, 0));
                var path = await NoiseRemoval.CleanAsync(Bundle.VideoPath, track, Bundle.Folder,
                    p => SetNoiseStatus((NoiseStage.Cleaning, p)), cancel.Token);
                ui.TryEnqueue(() =>
                {
                    // Only a pass that is still the current one clears the field; a newer pass
                    // keeps its own.
                    if (noise == cancel) noise = null;
                    SetNoiseStatus(null);
                    // Only used if the setting is still on — it may have been switched off while the
                    // model was running, in which case the result is simply kept for next time.
                    if (Style.RemoveNoise) Preview.SetCleanVoice(path);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                CrashLog.Write("noise removal", e);
                ui.TryEnqueue(() =>
                {
                    if (noise == cancel) noise = null;
                    SetNoiseStatus(null);
                    ShowToast($"Couldn't remove background noise: {e.Message}");
                    // Switching the setting off goes through an edit, which reaches
                    // UpdateNoiseRemoval's off branch and resets the preview.
                    EditStyle(s => s.RemoveNoise = false);
                });
            }
        });
    }

    /// <summary>
    /// Always enqueued, so worker threads may call it.
    /// </summary>
    private void SetNoiseStatus((NoiseStage, double)? status) => ui.TryEnqueue(() =>
    {
        NoiseStatus = status;
        Binder.Refresh();
    });

    // ---------------------------------------------------------- Launch scenes

    /// Adds a launch scene as a clip, from the template's sample unless a scene is handed in.
    public OverlayClip AddScene(LaunchTemplate template, LaunchLook look,
        LaunchScene? scene = null, double? at = null)
    {
        scene ??= LaunchTemplateInfo.Sample(template);
        scene.Look = look;
        // Example: a template that defaults to 6s in a 4s video gives 4s. The floor of 1s applies
        // to very short videos.
        var length = Math.Min(LaunchTemplateInfo.DefaultDuration(template), Math.Max(1, Editor.Duration));
        var clip = LaunchClips.SceneClip(scene, 0, length, 0);
        return AddOverlay(clip, at, name: LaunchTemplateInfo.Title(template));
    }

    /// Changes a scene already on the timeline. The scene's content is replaced wholesale, while
    /// the clip's box, timing and animation survive untouched.
    public void EditScene(Guid clipId, Action<LaunchScene> change)
    {
        var clip = Editor.Layers.FirstOrDefault(o => o.Id == clipId);
        if (clip is null) return;
        var scene = LaunchClips.Launch(clip);
        if (scene is null) return;
        change(scene);
        Editor.UpdateOverlay(clipId, o => o.Content = new OverlayContent { Scene = scene.ToElement() });
    }
    // ------------------------------------------------------------ screen jobs
    // Rendering a screen takes seconds rather than milliseconds — so it puts a job here that the
    // overlay track draws with its progress, instead of the window freezing until the file returns.

    /// One render in flight, as the timeline draws it.
    public sealed class ScreenJob(string name)
    {
        public string Name { get; } = name;
        public double Progress { get; set; }

        /// For a re-render, the clip being re-rendered. Null for a clip still being made.
        public Guid? Clip { get; init; }
    }

    public IReadOnlyList<ScreenJob> ScreenJobs => screenJobs;
    private readonly List<ScreenJob> screenJobs = [];
    public event Action? ScreenJobsChanged;

    /// Every change to the list is a job arriving or finishing, which the lane has to see at once.
    /// Progress ticks raise only ScreenJobsChanged, not a full refresh.
    private void Jobs(Action change)
    {
        change();
        ScreenJobsChanged?.Invoke();
        Binder.Refresh();
    }

    private string AiFolder => Path.Combine(Bundle.Folder, "ai");

    /// Adds a screen from the library. Most are added at once and rendered behind the clip; a
    /// glass title is made in full first and added when it is ready.
    public async Task<OverlayClip?> AddScreen(string id, JsonObject data, double? at = null, double? duration = null)
    {
        var screen = ScreenLibrary.Find(id);
        if (screen is null) return null;
        // Everything except a glass title is added at once and rendered behind the clip.
        if (!(id == "titles" && data["ground"]?.GetValue<string>() == "glass"))
            return await AddScreenNow(id, screen.Name, data, at ?? Playhead, duration);
        var job = new ScreenJob(screen.Name);
        Jobs(() => screenJobs.Add(job));
        var moment = at ?? Playhead;
        try
        {
            var made = await MotionClips.MakeAsync(id, data, duration, Brand, AiFolder,
                p => { job.Progress = p; ScreenJobsChanged?.Invoke(); });
            // A title's ground that acts on the video travels with the clip as its backdrop.
            var ground = data["ground"]?.GetValue<string>();
            // Only a title whose ground acts on the video carries it as a backdrop.
            var backdrop = id == "titles" && ground is not null && TitleStyle.GroundActsOnVideo(ground) ? ground : null;
            // Only a custom color accent is carried; "default" is the renderer's own.
            var accent = data["accent"]?.GetValue<string>();
            var backdropAccent = accent is not null && accent.StartsWith('#') ? accent : null;
            var clip = Editor.AddScreen(id, RelativeFolder(made.Folder), made.Duration,
                Playhead, moment, backdrop, made.TitleRect, backdropAccent);
            Select(Editor.Selection);
            ShowToast($"Added {screen.Name.ToLowerInvariant()}");
            return clip;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception e)
        {
            CrashLog.Write($"adding the {screen.Name} screen", e);
            ShowToast($"Couldn't add the {screen.Name.ToLowerInvariant()}: {e.Message}");
            return null;
        }
        finally { Jobs(() => screenJobs.Remove(job)); }
    }

    /// The screen is added BEFORE it renders — the clip exists at once, and its job's progress
    /// says when the frames arrive.
    private async Task<OverlayClip?> AddScreenNow(string id, string name, JsonObject data,
        double moment, double? duration)
    {
        OverlayClip made;
        string folder;
        double length;
        try
        {
            (folder, length, _) = MotionClips.Prepare(id, data, duration, Brand, AiFolder);
            var ground = data["ground"]?.GetValue<string>();
            var backdrop = id == "titles" && ground is not null && TitleStyle.GroundActsOnVideo(ground) ? ground : null;
            var accent = data["accent"]?.GetValue<string>();
            var backdropAccent = accent is not null && accent.StartsWith('#') ? accent : null;
            made = Editor.AddScreen(id, RelativeFolder(folder), length,
                Playhead, moment, backdrop, null, backdropAccent);
            Select(Editor.Selection);
            ShowToast($"Added {name.ToLowerInvariant()}");
        }
        catch (Exception e)
        {
            CrashLog.Write($"adding the {name} screen", e);
            ShowToast($"Couldn't add the {name.ToLowerInvariant()}: {e.Message}");
            return null;
        }
        _ = RenderBehind(made, folder, length, name);
        await Task.CompletedTask;
        return made;
    }

    /// Renders the frames of a clip that already stands on the timeline, as a job.
    private async Task RenderBehind(OverlayClip made, string folder, double length, string name)
    {
        var job = new ScreenJob(name) { Clip = made.Id };
        Jobs(() => screenJobs.Add(job));
        try
        {
            await MotionClips.RenderAsync(folder, length,
                p => { job.Progress = p; ScreenJobsChanged?.Invoke(); });
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            CrashLog.Write($"rendering the {name} screen", e, folder);
            ShowToast($"Couldn't draw the {name.ToLowerInvariant()}: {e.Message}");
        }
        finally { Jobs(() => screenJobs.Remove(job)); }
    }

    /// Renders the frames of every screen that arrived without them but still has the page it is
    /// filmed from.
    public async Task HealScreens()
    {
        foreach (var made in Editor.Layers.Where(o => o.Media?.AiFolder is not null).ToList())
        {
            var aiFolder = made.Media?.AiFolder;
            if (aiFolder is null) continue;
            var folder = Path.Combine(Bundle.Folder, aiFolder);
            // Screens that already have frames are skipped.
            if (MotionClips.Describe(folder) is { } info && info.Item2 > 0) continue;
            // Without the page there is nothing to film, so those are skipped too.
            if (!File.Exists(Path.Combine(folder, "index.html"))) continue;
            // A missing screen id or name falls back to "animation" as the job's label.
            var job = new ScreenJob(ScreenLibrary.NameOf(ProjectEditor.ScreenId(made) ?? "") ?? "animation") { Clip = made.Id };
            Jobs(() => screenJobs.Add(job));
            try
            {
                await MotionClips.RenderAsync(folder, made.Duration,
                    p => { job.Progress = p; ScreenJobsChanged?.Invoke(); });
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                CrashLog.Write("rendering a screen that arrived without frames", e, folder);
            }
            finally { Jobs(() => screenJobs.Remove(job)); }
        }
    }

    private string RelativeFolder(string folder) =>
        Path.GetRelativePath(Bundle.Folder, folder).Replace(Path.DirectorySeparatorChar, '/');

    // ---- Remix: the screen's own data, and re-rendering it

    /// The folder's own `film.js` holds the data the screen was rendered from.
    public JsonObject? ScreenData(OverlayClip clip)
    {
        var folder = clip.Media?.AiFolder;
        if (folder is null) return null;
        try
        {
            var text = File.ReadAllText(Path.Combine(Bundle.Folder, folder, "film.js"));
            // The data sits between the marker and the first ";\n" after it. Without either, there
            // is no data.
            var start = text.IndexOf("window.MZ_DATA = ", StringComparison.Ordinal);
            if (start < 0) return null;
            start += "window.MZ_DATA = ".Length;
            var end = text.IndexOf(";\n", start, StringComparison.Ordinal);
            if (end < 0) return null;
            var json = text[start..end];
            // A live page prefixes the data with its own fallback expression.
            if (json.StartsWith("window.__MZ_LIVE || ", StringComparison.Ordinal))
                json = json["window.__MZ_LIVE || ".Length..];
            // "<\/" is turned back into "</" before parsing.
            return JsonNode.Parse(json.Replace("<\\/", "</")) as JsonObject;
        }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    /// Rebuilds the clip from edited data; the old folder goes unless something still refers to
    /// it, and position, look and timing stay where the clip was.
    public async Task RerenderScreen(Guid clipId, JsonObject data)
    {
        var clip = Editor.Layers.FirstOrDefault(o => o.Id == clipId);
        if (clip is null) return;
        var id = ProjectEditor.ScreenId(clip);
        if (id is null) return;
        var name = ScreenLibrary.NameOf(id) ?? "screen";
        var job = new ScreenJob(name) { Clip = clipId };
        Jobs(() => screenJobs.Add(job));
        try
        {
            try
            {
                var made = await MotionClips.MakeAsync(id, data, clip.Duration, Brand, AiFolder,
                    p => { job.Progress = p; ScreenJobsChanged?.Invoke(); });
                // Captured before the update, which points the clip at the new folder.
                var oldFolder = clip.Media!.AiFolder;
                var ground = data["ground"]?.GetValue<string>();
                var backdrop = id == "titles" && ground is not null && TitleStyle.GroundActsOnVideo(ground) ? ground : null;
                var accent = data["accent"]?.GetValue<string>();
                var backdropAccent = accent is not null && accent.StartsWith('#') ? accent : null;
                Editor.UpdateOverlay(clipId, o =>
                {
                    var content = o.Media!.Copy();
                    content.AiFolder = RelativeFolder(made.Folder);
                    content.File = content.AiFolder + "/component.mov";
                    content.Backdrop = backdrop;
                    content.BackdropRect = made.TitleRect;
                    content.BackdropAccent = backdropAccent;
                    o.Content = OverlayContent.Of(content);
                });
                PruneScreenFolder(oldFolder);
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                CrashLog.Write($"rendering the {name} screen again", e);
                ShowToast($"Couldn't update the {name.ToLowerInvariant()}: {e.Message}");
                return;
            }
        }
        finally { Jobs(() => screenJobs.Remove(job)); }

    }

    private void PruneScreenFolder(string? relative)
    {
        if (relative is null) return;
        // The folder stays while any layer or the undo history refers to it, so undo can still
        // restore that clip.
        if (Editor.Layers.Any(o => o.Media?.AiFolder == relative) || Editor.HistoryMentions(relative)) return;
        try { Directory.Delete(Path.Combine(Bundle.Folder, relative), recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ---------------------------------------------------------------- co-editing

    private static bool CopyText(string text) => SafeClipboard.SetText(text);

    /// The live side of a shared project. Null while the project is not shared.
    public ProjectSync? Sync { get; private set; }
    public bool ShowComments { get; set; }
    public event Action? SyncChanged;
    /// Asks whichever window holds this project to show its version history.
    public event Action? HistoryRequested;
    public void RequestHistory() => HistoryRequested?.Invoke();

    public void RaiseSyncChanged()
    {
        Binder.Refresh();
        SyncChanged?.Invoke();
    }

    /// Runs work on the editor's UI thread.
    public void DispatcherQueueRun(Action work) => ui.TryEnqueue(() => work());

    /// Joins the project's sync and wires its events to the UI thread.
    private void StartSync()
    {
        try
        {
            // If this throws, Sync stays null and the sharing features see no shared project.
            var sync = new ProjectSync(Bundle.Folder, Cloud.Shared, MediaHost.Transfer, MediaHost.Share)
            {
                // Keeps the machine awake for as long as sync asks.
                KeepAwake = reason => new Awake(),
                // Writes stop while a required update is pending.
                WritesBlocked = () => Updates.Shared.Required is not null,
            };
            sync.Attach(new SyncHost(this));
            sync.Changed += () => ui.TryEnqueue(() =>
            {
                Binder.Refresh();
                SyncChanged?.Invoke();
            });
            sync.LinkCreated += link => ui.TryEnqueue(() =>
            {
                var copied = CopyText(link.Url.ToString());
                ShowToast(link.Kind == LinkKind.Public
                    ? copied ? "Published · link copied" : "Published · copy the link from Share"
                    : copied ? "Link copied" : "Link ready · copy it from Share");
            });
            sync.Blocked += message => ui.TryEnqueue(() => ShowToast(message));
            Sync = sync;
            sync.Start();
        }
        catch (Exception e)
        {
            CrashLog.Write("starting the project's sync", e, Bundle.Folder);
        }
    }

    private void StopSync()
    {
        // Cleared first, so anything running later sees no sync.
        var sync = Sync;
        Sync = null;
        if (sync is null) return;
        _ = Task.Run(async () =>
        {
            // Detached on purpose: the window that called into here may already be gone, and a hang
            // here would only ever delay quitting.
            try { await sync.FlushAsync().WaitAsync(TimeSpan.FromSeconds(20)); }
            catch (Exception) { }
            finally { sync.Dispose(); }
        });
    }

    /// Saves, makes sure there is a thumbnail, then shares the project with the team.
    public async Task ShareWithTeamAsync(Team team)
    {
        var sync = Sync;
        if (sync is null) return;
        // Saved first, so what is shared matches the editor.
        SaveNow();
        await Task.Run(() => LibraryStore.EnsureThumbnail(Bundle.Folder));
        await sync.ShareAsync(team);
    }

    // ---------------------------------------------------------------- presets

    public void ApplyPreset(Preset preset)
    {
        var style = preset.Style.Copy();
        Editor.Edit(d => d.Style = style);
        ShowToast($"Applied “{preset.Name}”");
    }

    public void SavePreset(string name)
    {
        try
        {
            new Preset { Name = name, Style = Style.Copy() }.Save();
            ShowToast($"Saved look “{name}”");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowToast($"Couldn't save the look: {e.Message}");
        }
    }

    /// Saved copilot snippets, stored in the machine's settings.
    public static CopilotSnippets Snippets { get; } = new(new SettingsPreferences());

    /// Keeps the machine awake while it lives.
    private sealed class Awake : IDisposable
    {
        public Awake() => Native.KeepAwake(true);
        public void Dispose() => Native.KeepAwake(false);
    }

    /// The sync model's view of this editor, always asked of the UI thread: player state is not
    /// readable off it, and document work would race the timeline's own edits.
    private sealed class SyncHost(EditorModel model) : ISyncHost
    {
        private Task<T> OnUi<T>(Func<T> work)
        {
            // Already on the UI thread, the work runs inline. Enqueueing and then waiting from
            // that same thread could never complete.
            if (model.ui.HasThreadAccess) return Task.FromResult(work());
            // Continuations run asynchronously, so whatever awaits the result does not resume
            // inline on the UI thread inside TrySetResult.
            var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A refused enqueue (a dispatcher already shut down) would complete nothing and hang the
            // sync queue forever; failing it lets every queued job retire instead.
            if (!model.ui.TryEnqueue(() =>
            {
                try { source.TrySetResult(work()); } catch (Exception e) { source.TrySetException(e); }
            }))
                source.TrySetException(new InvalidOperationException("The editor is closed."));
            // A caller waits at most 30 seconds and then gets a TimeoutException. The enqueued
            // work itself is not cancelled and may still run.
            return source.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        public Task<string> DocumentJsonAsync() =>
            OnUi(() => ProjectBundle.EncodeDocument(model.Editor.Document));
        public Task ApplyRemoteAsync(string documentJson) =>
            OnUi(() =>
            {
                model.Editor.ApplyRemote(ProjectBundle.DecodeDocument(documentJson));
                return 0;
            });
        public double OutputDuration => model.Editor.Duration;
        public double PlayheadTime => model.Playhead;
        public string DocumentName => model.Editor.Document.Name;

        /// Exports the project as it stands now to a temporary MP4 for review, with a poster frame.
        public async Task<ReviewVideo> RenderForReviewAsync(Action<double> progress,
            CancellationToken cancel)
        {
            // The document is captured on the UI thread as an encode/decode round trip, so the
            // export works from a snapshot that later edits cannot change mid-render.
            var document = await OnUi(() => ProjectBundle.DecodeDocument(
                ProjectBundle.EncodeDocument(model.Editor.Document)));
            await OnUi(() =>
            {
                model.SaveNow();
                return 0;
            });
            var bundle = new ProjectBundle(model.Bundle.Folder, document, model.Bundle.Input);
            var options = new ExportOptions
            {
                Format = ExportOptions.FormatKind.Mp4,
                Codec = ExportOptions.CodecKind.H264,
                Quality = ExportOptions.QualityKind.Social,
                Height = 1080,
                Fps = 30,
                Subtitles = null,
            };
            var file = Path.Combine(Path.GetTempPath(), $"alletra-review-{Guid.NewGuid():N}.mp4");
            // Width comes from the cropped source's aspect.
            var (w, h) = new CanvasLayout(FormatVersions.StyleFor(document, null),
                bundle.Input.Cropped(document.Crop).AreaSize).PixelSize(options.OutputHeight);
            var duration = await OnUi(() => model.Editor.Duration);
            // Thrown before any file is created.
            if (duration <= 0) throw new CloudException("The video is still loading. Try again in a moment.", 0, null);
            try
            {
                var exporter = new Exporter(bundle, options);
                exporter.ProgressChanged += progress;
                await Task.Run(() => exporter.ExportAsync(file, cancel), cancel);
                var data = await Task.Run(() => PosterFrame(file, duration), cancel);
                return new ReviewVideo(file, w, h, duration, data);
            }
            catch
            {
                // The partial file goes on any failure, cancellation included, and the original
                // exception is rethrown.
                try { File.Delete(file); } catch (IOException) { }
                throw;
            }
        }

        /// A JPEG of a frame a little way in. Unreadable video yields no poster rather than failing
        /// the request.
        private static byte[]? PosterFrame(string video, double duration)
        {
            try
            {
                using var reader = new VideoReader(video);
                // A frame a few seconds in, but not past the start of a very short video.
                reader.Seek(Math.Min(2.5, Math.Max(0, duration * 0.2)));
                var device = Graphics.Shared.Canvas;
                using var full = Graphics.WrapBitmap(device, Graphics.SurfaceFrom(reader.Frame));
                const double maxSide = 1280;
                // Only ever shrinks. Example: 3840×2160 gives a scale of 1/3, so 1280×720.
                var scale = Math.Min(1, maxSide / Math.Max(reader.Width, reader.Height));
                // At least 2 pixels on each side, so a very thin video still gives a valid bitmap.
                var tw = Math.Max(2, (int)(reader.Width * scale));
                var th = Math.Max(2, (int)(reader.Height * scale));
                using var target = new CanvasRenderTarget(device, tw, th, 96);
                using (var slate = target.CreateDrawingSession())
                    slate.DrawImage(full, new Windows.Foundation.Rect(0, 0, tw, th),
                        new Windows.Foundation.Rect(0, 0, reader.Width, reader.Height),
                        1f, CanvasImageInterpolation.HighQualityCubic);
                using var stream = new InMemoryRandomAccessStream();
                target.SaveAsync(stream, CanvasBitmapFileFormat.Jpeg, 0.85f).AsTask().GetAwaiter().GetResult();
                // The checked cast throws rather than wrapping if the JPEG ran past int range.
                var bytes = new byte[checked((int)stream.Size)];
                using DataReader bytesReader = new(stream.GetInputStreamAt(0));
                bytesReader.LoadAsync((uint)stream.Size).AsTask().GetAwaiter().GetResult();
                bytesReader.ReadBytes(bytes);
                return bytes;
            }
            catch (Exception e)
            {
                CrashLog.Write("making a review poster", e, video);
                return null;
            }
        }
    }
}
