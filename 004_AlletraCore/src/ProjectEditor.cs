using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// The editing brain of the app. Owns the document, applies every change undoably, and keeps the
/// selection valid.
/// </summary>
public sealed class ProjectEditor
{
    // AUDIO CLIPS

    public const double UndoGroupSeconds = 0.6;

    public IReadOnlyList<AudioClip> Sounds => Document.Audio ?? (IReadOnlyList<AudioClip>)Array.Empty<AudioClip>();

    /// <summary>The selected sound, or null if nothing is selected.</summary>
    public AudioClip? SelectedAudio => Selection.Kind == SelectionKind.Audio
        ? Sounds.FirstOrDefault(a => a.Id == Selection.Id) : null;

    /// <summary>How many audio tracks exist (0 if none).</summary>
    public int AudioTrackCount => Sounds.Count == 0 ? 0 : Sounds.Max(a => a.Track) + 1;

    /// <summary>First track a clip over the given range fits on, starting at `minimum`.</summary>
    public int FreeAudioTrack(double start, double end, Guid? excluding = null, int minimum = 0)
    {
        var track = minimum;
        // Neighbours that overlap by 0.01 s or less don't count as a clash, so clips that touch
        // end to start can share a track.
        while (Sounds.Any(a => a.Id != excluding && a.Track == track
                               && a.Start < end - 0.01
                               && a.End > start + 0.01))
            track++;
        return track;
    }

    /// <summary>Add music or an effect from the library at the playhead. Music runs to the end of the
    /// video and loops (starting from 0 when the playhead is in the last second); an effect is clamped
    /// so it ends inside the video.</summary>
    public AudioClip AddSound(SoundLibrary.Item item, double playhead)
    {
        AudioClip clip;
        if (item.Kind == AudioKind.Music)
        {
            // In the last second of the video, music starts from 0 instead, so it isn't a fraction
            // of a second long. For example, with Duration 30 and playhead 29.5, Start is 0 and
            // Duration is 30.
            var start = playhead > Duration - 1 ? 0 : playhead;
            clip = new AudioClip
            {
                Kind = AudioKind.Music, Name = item.Name, File = "library:" + item.Id,
                Start = start, Duration = Math.Max(0.5, Duration - start),
                SourceDuration = item.Length, Volume = 0.45, FadeIn = 1, FadeOut = 2, Loop = true,
            };
        }
        else
        {
            // The effect is pulled earlier so its whole length fits. For example, with Duration
            // 10, Length 3 and playhead 9, Start is 7. If the effect is longer than the video, it
            // starts at 0.
            var start = Math.Min(playhead, Math.Max(0, Duration - item.Length));
            clip = new AudioClip
            {
                Kind = AudioKind.Effect, Name = item.Name, File = "library:" + item.Id,
                Start = start, Duration = Math.Min(item.Length, Duration - start),
                SourceDuration = item.Length, Duck = false,
            };
        }
        clip.Track = FreeAudioTrack(clip.Start, clip.End);
        return InsertAudio(clip);
    }

    public AudioClip InsertAudio(AudioClip clip)
    {
        Edit(d => (d.Audio ??= new()).Add(clip));
        Selection = new Selection(SelectionKind.Audio, clip.Id);
        return clip;
    }

    /// <summary>Add an audio file already copied beside the project. Anything longer than 20 seconds
    /// is treated as music; shorter files are effects.</summary>
    public AudioClip AddAudioFile(string relativeFile, string name, double length, double playhead, double? at = null, int? track = null)
    {
        // Files longer than 20 seconds become looping, ducked music at 0.45 volume with fades;
        // everything else plays once at full volume.
        var music = length > 20;
        var start = music && at == null
            ? (playhead > Duration - 1 ? 0 : playhead)
            : Math.Min(at ?? playhead, Math.Max(0, Duration - 0.5));
        var clip = new AudioClip
        {
            Kind = music ? AudioKind.Music : AudioKind.Effect,
            Name = name, File = relativeFile,
            Start = start, Duration = music ? Math.Max(0.5, Duration - start) : Math.Min(length, Duration - start),
            SourceDuration = length,
            Volume = music ? 0.45 : 1,
            FadeIn = music ? 1 : 0, FadeOut = music ? 2 : 0, Loop = music,
            Duck = music,
        };
        // An explicit track is used as given, even if it overlaps another clip.
        clip.Track = track ?? FreeAudioTrack(clip.Start, clip.End);
        return InsertAudio(clip);
    }

    public void UpdateAudio(Guid id, Action<AudioClip> change) =>
        Edit(d => { var a = d.Audio?.FirstOrDefault(x => x.Id == id); if (a != null) change(a); });

    public void RemoveAudio(Guid id)
    {
        // An empty list is set back to null, so projects with no audio serialize without the key.
        Edit(d => { d.Audio?.RemoveAll(a => a.Id == id); if (d.Audio?.Count == 0) d.Audio = null; });
        if (Selection.Id == id) Selection = Selection.None;
    }

    /// <summary>
    /// Disabled is stored as true or null, never false, so an enabled clip writes nothing.
    /// </summary>
    public void ToggleAudio(Guid id) => UpdateAudio(id, a => a.Disabled = a.IsEnabled ? true : null);

    public void MoveAudio(Guid id, double start, int track)
    {
        var total = Duration;
        Edit(d =>
        {
            var a = d.Audio?.FirstOrDefault(x => x.Id == id);
            if (a == null) return;
            // The start is kept at least 0.1 s before the end of the video, and the length is then
            // cut so the clip ends inside the video.
            a.Start = Math.Min(Math.Max(0, start), Math.Max(0, total - 0.1));
            a.Track = Math.Max(0, track);
            a.Duration = Math.Min(a.Duration, Math.Max(0.1, total - a.Start));

            // Renumber the tracks so no empty one is left between them.
            var tracks = d.Audio.Select(c => c.Track).Distinct().OrderBy(t => t).ToList();
            // If the tracks are already 0..n-1, nothing is renumbered. Otherwise they are closed
            // up in order. For example, tracks {0, 2, 5} become {0, 1, 2}.
            if (tracks.SequenceEqual(Enumerable.Range(0, tracks.Count))) return;
            var remap = tracks.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i);
            foreach (var c in d.Audio) c.Track = remap.GetValueOrDefault(c.Track, c.Track);
        });
    }

    /// <summary>Move clip edges. A looping clip just changes length; otherwise the source trim
    /// follows the start edge and the clip never runs past the end of its source.</summary>
    public void TrimAudio(Guid id, double start, double end)
    {
        var total = Duration;
        UpdateAudio(id, c =>
        {
            var s = Math.Min(Math.Max(0, start), Math.Max(0, total - 0.1));
            // The start is kept at least 0.1 s before the video's end, and the end is at least
            // 0.1 s after the start and never past the video's end.
            var e = Math.Min(Math.Max(s + 0.1, end), total);
            if (c.Loop)
                c.Duration = e - s;                         // ambience repeats, so its content is free
            else
            {
                // The source trim moves with the start edge. For example, dragging the start from
                // 4 to 5 with TrimStart 2 gives TrimStart 3, so the same audio stays under each
                // moment.
                c.TrimStart = Math.Max(0, c.TrimStart + (s - c.Start));
                // A non-looping clip is capped at the source left after the trim, with a floor of
                // 0.1 s.
                c.Duration = Math.Min(e - s, Math.Max(0.1, c.SourceDuration - c.TrimStart));
            }
            c.Start = s;
        });
    }

    /// <summary>Cut an audio clip in two at `time`. Returns whether the playhead was inside it.</summary>
    public bool SplitAudio(Guid id, double time)
    {
        var a = Sounds.FirstOrDefault(x => x.Id == id);
        // A split within 0.1 s of either edge is refused, so neither piece is shorter than that.
        if (a == null || time <= a.Start + 0.1 || time >= a.End - 0.1) return false;

        // The tail is built outside Edit from the live clip, which is safe because the clip isn't
        // changed until the edit runs.
        var tail = a.Copy();
        tail.Id = Guid.NewGuid();
        tail.Start = time;
        tail.Duration = a.End - time;
        // For looping clips the tail's source offset wraps around the source length. For example,
        // with source 10, TrimStart 8 and a split 5 s in, the tail's TrimStart is 3.
        tail.TrimStart = a.Loop ? (a.TrimStart + time - a.Start) % Math.Max(a.SourceDuration, 0.1)
                                : a.TrimStart + time - a.Start;
        // The tail loses its fade-in and the head its fade-out, so the join plays as continuous
        // sound.
        tail.FadeIn = 0;
        var headLength = time - a.Start;

        Edit(d =>
        {
            if (d.Audio?.FirstOrDefault(x => x.Id == id) is { } head)
            {
                head.Duration = headLength;
                head.FadeOut = 0;
            }
            d.Audio!.Add(tail);
        });
        return true;
    }

    // CAPTIONS

    public IReadOnlyList<CaptionWord> Words => Document.Captions ?? (IReadOnlyList<CaptionWord>)Array.Empty<CaptionWord>();

    /// <summary>Whether this spoken word is still in the output — i.e. worth showing as a caption.
    /// Speech you've cut away never gets burned in.</summary>
    public bool IsKept(CaptionWord word) => Map.ToOutput(word.T + word.D / 2) != null;

    public void SetCaptions(IEnumerable<CaptionWord> words) =>
        Edit(d => { var list = words.ToList(); d.Captions = list.Count == 0 ? null : list; });

    public void DeleteCaptions() => SetCaptions(Array.Empty<CaptionWord>());

    /// <summary>Fix one word of the transcript.</summary>
    public void RenameWord(Guid id, string text)
    {
        Edit(d =>
        {
            var w = d.Captions?.FirstOrDefault(w => w.Id == id);
            // Blank text is ignored, so a word can't be renamed to nothing.
            if (w != null && !string.IsNullOrWhiteSpace(text)) w.Text = text.Trim();
        });
    }

    // WORD CUTS — TEXT EDITING ON THE TIMELINE

    /// <summary>
    /// Cut a set of source ranges out of the video. Ranges too short to matter are skipped; returns
    /// false, leaving the project alone, when nothing would be left.
    /// </summary>
    public bool CutSource(IEnumerable<(double Start, double End)> ranges)
    {
        // The cuts are worked out on copies, so the document changes in a single Edit, or not at
        // all when everything would go.
        var result = Slices.Select(s => s.Copy()).ToList();
        foreach (var range in ranges)
        {
            var start = range.Start;
            var end = range.End;
            // Ranges of 0.03 s or less are ignored.
            if (end - start <= 0.03) continue;

            var next = new List<Slice>();
            foreach (var s in result)
            {
                // Holds are cut like any other slice here, unlike in CutRange.
                if (end <= s.Start || start >= s.End) { next.Add(s); continue; }
                // A leftover piece is kept only if it is longer than 0.03 s. The head keeps the
                // slice's Id and the tail gets a new one.
                if (start > s.Start + 0.03)
                {
                    var head = s.Copy(); head.End = start;
                    next.Add(head);
                }
                if (end < s.End - 0.03)
                {
                    var tail = s.Copy(); tail.Id = Guid.NewGuid(); tail.Start = end;
                    next.Add(tail);
                }
            }
            result = next;
        }

        if (result.Count == 0)
        {
            Toast?.Invoke("That would remove everything");
            return false;
        }
        Edit(d => d.Slices = result);
        return true;
    }

    /// <summary>Remove the given words, by cutting out the stretches they occupy.</summary>
    public bool CutWords(IEnumerable<Guid> ids)
    {
        var chosen = ids.ToHashSet();
        var ranges = Transcript.WordCuts(Words.Where(w => chosen.Contains(w.Id)));
        return CutSource(ranges);
    }

    /// <summary>Remove the filler words still in the output. Returns how many were removed, so the
    /// caller can say so.</summary>
    public int RemoveFillerWords()
    {
        // Only fillers still in the output are counted, so running this again reports none rather
        // than re-cutting already removed words.
        var fillers = Words.Where(w => Transcript.IsFiller(w) && IsKept(w)).ToList();
        if (fillers.Count == 0) { Toast?.Invoke("No filler words found"); return 0; }
        // If the cut would remove everything, CutSource has already shown its own message, so no
        // count is shown.
        if (!CutWords(fillers.Select(w => w.Id))) return 0;
        Toast?.Invoke($"Removed {fillers.Count} filler word{(fillers.Count == 1 ? "" : "s")}");
        return fillers.Count;
    }

    /// <summary>Remove the dead air — silence longer than `longerThan` seconds.</summary>
    public int RemoveLongPauses(double longerThan = 1.0)
    {
        var gaps = Transcript.LongPauses(Words, longerThan);
        if (gaps.Count == 0) { Toast?.Invoke("No long pauses found"); return 0; }
        if (!CutSource(gaps)) return 0;
        Toast?.Invoke($"Removed {gaps.Count} pause{(gaps.Count == 1 ? "" : "s")}");
        return gaps.Count;
    }

    // COPY AND PASTE

    static (List<OverlayClip> Overlays, List<AudioClip> Audio) clipboard = ([], []);
    /// <summary>
    /// The clipboard is static, so it is shared by every editor in the process, and a copy can be
    /// pasted into another project.
    /// </summary>
    public static bool HasClipboard => clipboard.Overlays.Count + clipboard.Audio.Count > 0;

    /// <summary>Everything you can select at once.</summary>
    public IReadOnlyList<Guid> AllItems =>
        [.. Layers.Select(o => o.Id), .. Sounds.Select(a => a.Id)];

    public int Copy(IReadOnlyCollection<Guid> ids)
    {
        var overlays = Layers.Where(o => ids.Contains(o.Id)).Select(o => o.Copy()).ToList();
        var audio = Sounds.Where(a => ids.Contains(a.Id)).Select(a => a.Copy()).ToList();
        if (overlays.Count + audio.Count == 0) return 0;
        // An empty copy leaves the previous clipboard in place.
        clipboard = (overlays, audio);
        return overlays.Count + audio.Count;
    }

    /// <summary>Pasted at `playhead`, keeping the items' position relative to one another, each on
    /// the first track where it fits.</summary>
    public IReadOnlyList<Guid> Paste(double playhead)
    {
        var (layers, sounds) = clipboard;
        // The earliest copied start becomes the origin, so the items keep their spacing relative
        // to the playhead. For example, items at 5 and 7 pasted at 20 land at 20 and 22.
        var origin = layers.Select(o => o.Start).Concat(sounds.Select(a => a.Start)).DefaultIfEmpty(0).Min();
        var pasted = new List<Guid>();

        Edit(d =>
        {
            foreach (var o in layers)
            {
                var c = o.Copy();
                c.Id = Guid.NewGuid();
                // Pasted overlays are always plain layers. Main-track links and design layer ids
                // aren't shared with the originals.
                c.InMain = null;
                c.HoldId = null;
                if (c.Design != null)
                    foreach (var layer in c.Design.Layers) layer.Id = Guid.NewGuid();
                c.Start = Math.Min(playhead + (o.Start - origin), Math.Max(0, Duration - 0.2));
                c.Duration = Math.Min(c.Duration, Math.Max(0.2, Duration - c.Start));
                // FreeTrack reads the live document, so each pasted item already sees the ones
                // added before it in this same edit.
                c.Track = FreeTrack(c.Start, c.Start + c.Duration);
                (d.Overlays ??= []).Add(c);
                pasted.Add(c.Id);
            }
            foreach (var a in sounds)
            {
                var c = a.Copy();
                c.Id = Guid.NewGuid();
                c.Start = Math.Min(Math.Max(0, playhead + (a.Start - origin)), Math.Max(0, Duration - 0.1));
                c.Duration = Math.Min(c.Duration, Math.Max(0.1, Duration - c.Start));
                c.Track = FreeAudioTrack(c.Start, c.End);
                (d.Audio ??= []).Add(c);
                pasted.Add(c.Id);
            }
        });

        if (pasted.Count == 1)
            Selection = new Selection(layers.Count == 1 ? SelectionKind.Overlay : SelectionKind.Audio, pasted[0]);
        return pasted;
    }

    public void DeleteItems(IReadOnlyCollection<Guid> ids)
    {
        // The ids are copied first, because each removal is its own edit and can change the
        // collections involved.
        foreach (var id in ids.ToList())
        {
            if (Layers.Any(o => o.Id == id)) RemoveOverlay(id);
            else if (Sounds.Any(a => a.Id == id)) RemoveAudio(id);
        }
    }

    /// <summary>Move a whole selection together. Overlays on a locked track or in the main track stay
    /// where they are; `except` is the item being dragged itself, which moves on its own.</summary>
    public void MoveItems(IReadOnlyCollection<Guid> ids, double delta, Guid? except = null)
    {
        // The list is materialized before moving, because each MoveOverlay renumbers tracks and
        // changes the layer collection.
        foreach (var o in Layers.Where(o => ids.Contains(o.Id) && o.Id != except && o.HoldId == null && !IsLocked(o.Id)).ToList())
            MoveOverlay(o.Id, o.Start + delta, o.Track);
        foreach (var a in Sounds.Where(a => ids.Contains(a.Id) && a.Id != except).ToList())
            MoveAudio(a.Id, a.Start + delta, a.Track);
    }

    // OVERLAY LAYERS

    public IReadOnlyList<OverlayClip> Layers => Document.Overlays ?? (IReadOnlyList<OverlayClip>)Array.Empty<OverlayClip>();

    public OverlayClip? SelectedOverlay => Selection.Kind == SelectionKind.Overlay
        ? Layers.FirstOrDefault(o => o.Id == Selection.Id) : null;

    public int TrackCount => Layers.Count == 0 ? 0 : Layers.Max(o => o.Track) + 1;

    /// <summary>First track a clip over the given range fits on, starting at `minimum`.</summary>
    public int FreeTrack(double start, double end, Guid? excluding = null, int minimum = 0)
    {
        var track = minimum;
        while (Layers.Any(o => o.Id != excluding && o.Track == track
                               && o.Start < end - 0.01
                               && o.End > start + 0.01))
            track++;
        return track;
    }

    /// <summary>Whether the track a layer sits on is locked.</summary>
    public bool IsLocked(Guid id)
    {
        var o = Layers.FirstOrDefault(o => o.Id == id);
        // Lock state lives under the key "layer.N", so it belongs to the track number, not to the
        // clip.
        return o != null && Document.Track($"layer.{o.Track}").Locked;
    }

    /// <summary>Where a new clip lands. Playhead, but never off the end of the video — and a clip
    /// longer than the video opens at the start and is cut to its length.</summary>
    private (double Start, double Length) PlaceNew(double length, double playhead)
    {
        // The total is never below 0.5 s. A clip at least that long starts at 0 and is cut to the
        // total.
        var total = Math.Max(Duration, 0.5);
        if (length >= total) return (0, total);
        return (Math.Min(Math.Max(0, playhead), total - length), length);
    }

    /// <summary>Where a scene's drawing starts, as opposed to where it begins arriving: a scene's
    /// transition plays first, so it settles after that.</summary>
    public static double SettleTime(OverlayClip clip) =>
        clip.Start + (clip.IsScene ? Math.Min(clip.TransitionDuration + UndoGroupSeconds, clip.Duration / 2) : Math.Min(1, clip.Duration / 2));

    public OverlayClip AddOverlay(OverlayClip clip, double playhead, double? at = null, int? track = null)
    {
        var (start, length) = PlaceNew(clip.Duration, playhead);
        // An explicit `at` overrides the playhead but still keeps the clip inside the video.
        if (at is double x) start = Math.Min(Math.Max(0, x), Math.Max(0, Duration - length));
        clip.Start = start;
        clip.Duration = length;
        clip.Track = track ?? FreeTrack(start, start + length);
        return Insert(clip);
    }

    public OverlayClip Insert(OverlayClip clip)
    {
        Edit(d => (d.Overlays ??= []).Add(clip));
        Selection = new Selection(SelectionKind.Overlay, clip.Id);
        return clip;
    }

    public void UpdateOverlay(Guid id, Action<OverlayClip> change) =>
        Edit(d => { var c = d.Overlays?.FirstOrDefault(o => o.Id == id); if (c != null) change(c); });

    public void RemoveOverlay(Guid id)
    {
        if (IsLocked(id)) { Toast?.Invoke("That track is locked"); return; }
        var overlay = Layers.FirstOrDefault(o => o.Id == id);
        // A main-track clip over a blank hold is removed by removing the hold. RemoveClip also
        // takes the clip and closes the gap, in a single undo step.
        if (overlay?.InMain == true && Gap(overlay.Start) is { } gap)
        {
            RemoveClip(gap.Slice.Id);     // goes too, closing the space it spoke for and undoing as one
            return;
        }
        Edit(d => { d.Overlays?.RemoveAll(o => o.Id == id); if (d.Overlays?.Count == 0) d.Overlays = null; });
        if (Selection.Id == id) Selection = Selection.None;
    }

    public OverlayClip? DuplicateOverlay(Guid id)
    {
        var source = Layers.FirstOrDefault(o => o.Id == id);
        if (source == null) return null;
        var copy = source.Copy();
        copy.Id = Guid.NewGuid();
        copy.InMain = null;                 // a copy becomes a layer
        copy.HoldId = null;
        if (copy.Design != null)
            foreach (var layer in copy.Design.Layers)
                layer.Id = Guid.NewGuid();   // own layers, so moving one never moves the original
        // The copy goes right after the original, pulled back if it would run past the end.
        copy.Start = Math.Min(source.End, Math.Max(0, Duration - source.Duration));
        copy.Track = FreeTrack(copy.Start, copy.Start + copy.Duration);
        return Insert(copy);
    }

    public void ToggleOverlay(Guid id) => UpdateOverlay(id, o => o.Disabled = o.IsEnabled ? true : null);

    /// <summary>Move (and optionally re-track) a layer, clamped so it stays inside the video.</summary>
    public void MoveOverlay(Guid id, double start, int track)
    {
        // Neither a clip on a locked track nor one dropped onto a locked track moves.
        if (IsLocked(id) || Document.Track($"layer.{Math.Max(0, track)}").Locked)
        {
            Toast?.Invoke("That track is locked");
            return;
        }
        var total = Duration;
        Edit(d =>
        {
            var o = d.Overlays?.FirstOrDefault(o => o.Id == id);
            if (o == null) return;
            o.Start = Math.Min(Math.Max(0, start), Math.Max(0, total - 0.1));
            o.Track = Math.Max(0, track);
            o.Duration = Math.Min(o.Duration, Math.Max(0.1, total - o.Start));
            // Tracks are compacted inside the same edit, so the renumbering undoes together with
            // the move.
            CompactTracks(d);
        });
    }

    /// <summary>Move an overlay's edges. For video, the edges slide across the source as if the
    /// window looked at more or less of it, so what you see is continuous.</summary>
    public void TrimOverlay(Guid id, double start, double end)
    {
        if (IsLocked(id)) { Toast?.Invoke("That track is locked"); return; }

        var existing = Layers.FirstOrDefault(o => o.Id == id);
        if (existing == null) return;

        // A main-track clip's start and length come from its holding slice, so a trim changes the
        // slice, and SyncMainClips moves the clip.
        if (existing.HoldId is { } heldSlice)
        {
            // A clip on the main track: its length is its holding slice.
            if (existing.Media is { IsVideo: true } media && Math.Abs(start - existing.Start) > 0.001)
            {
                var video = media.Copy();
                // The source trim is clamped to leave at least 0.2 s of footage.
                video.TrimStart = Math.Min(Math.Max(0, video.TrimStart + (start - existing.Start)),
                                           Math.Max(0, video.SourceDuration - 0.2));
                UpdateOverlay(id, o => o.Content = OverlayContent.Of(video));
            }
            SetMainLength(id, Math.Max(0.2, end - start));
            return;
        }

        var total = Duration;
        UpdateOverlay(id, c =>
        {
            var s = Math.Min(Math.Max(0, start), Math.Max(0, total - 0.2));
            // The clip keeps at least 0.2 s. The end may run past the video only by what that
            // minimum needs.
            var e = Math.Min(Math.Max(s + 0.2, end), Math.Max(total, s + 0.2));
            if (c.Media is { IsVideo: true } media)
            {
                // Moving the left edge re-frames rather than moving the footage: the source trim
                // slides along with the edge, so every moment that stays visible is unchanged.
                var video = media.Copy();
                var moved = s - c.Start;
                video.TrimStart = Math.Min(Math.Max(0, video.TrimStart + moved),
                                           Math.Max(0, video.SourceDuration - 0.2));
                var source = video.SourceDuration - video.TrimStart;
                c.Content = OverlayContent.Of(video);
                c.Start = s;
                // Video is capped at the source remaining after the new trim, so the window never
                // shows past the end of the footage.
                c.Duration = Math.Min(e - s, Math.Max(0.2, source));
            }
            else
            {
                c.Start = s;
                c.Duration = e - s;
            }
        });
    }

    /// <summary>Cut a layer in two at `time`. Slides and text split into two copies; for media the
    /// second half continues where the first stopped rather than starting over.</summary>
    public bool SplitOverlay(Guid id, double time)
    {
        var clip = Layers.FirstOrDefault(o => o.Id == id);
        if (clip == null || time <= clip.Start + 0.1 || time >= clip.End - 0.1)
            return false;

        var tail = clip.Copy();
        tail.Id = Guid.NewGuid();
        tail.Start = time;
        tail.Duration = clip.End - time;
        if (tail.Media is { } media)
        {
            media = media.Copy();
            // Media continues from the split point. For example, splitting 3 s into a clip with
            // TrimStart 1 gives the tail TrimStart 4.
            media.TrimStart += time - clip.Start;
            tail.Content = OverlayContent.Of(media);
        }

        var headLength = time - clip.Start;
        Edit(d =>
        {
            if (d.Overlays?.FirstOrDefault(o => o.Id == id) is { } head)
                head.Duration = headLength;
            // Layers found the clip, so Overlays is not null here.
            d.Overlays!.Add(tail);
        });
        return true;
    }

    /// <summary>Renumber the overlay tracks so no empty track is left between them.</summary>
    static void CompactTracks(ProjectDocument d)
    {
        if (d.Overlays == null) return;
        var tracks = d.Overlays.Select(o => o.Track).Distinct().OrderBy(t => t).ToList();
        if (tracks.SequenceEqual(Enumerable.Range(0, tracks.Count))) return;
        var remap = tracks.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => x.i);
        foreach (var o in d.Overlays) o.Track = remap.GetValueOrDefault(o.Track, o.Track);
    }

    /// <summary>The topmost visible slide under a point, in normalized output space.</summary>
    public Guid? OverlayAt(Point normalized, double t, double W, double H, Rect screenFrame)
    {
        // A clip is active from its start up to, but not including, its end.
        var active = Layers.Where(o => o.IsEnabled && t >= o.Start && t < o.End).ToList();
        // A scene is the always-on backdrop: it sits under everything until a slide is drawn over it.
        foreach (var clip in active.Where(o => !o.IsScene).OrderByDescending(o => o.Track))
        {
            // The hit box is grown by 6 units on each side, so thin slides are easy to pick.
            var box = OverlayGeometry.Box(clip, W, H, screenFrame).Inset(-6, -6);
            var point = new Point(normalized.X * W, normalized.Y * H);
            if (box.Contains(point)) return clip.Id;
        }
        // The scene counts too, so clicking an empty spot selects it and its transition is editable.
        if (!active.Any(o => !o.IsScene)) return active.FirstOrDefault(o => o.IsScene)?.Id;
        return null;
    }

    /// <summary>Swap one colour for another everywhere it appears in a design.</summary>
    public void ReplaceColor(Guid id, string old, string replacement) =>
        UpdateOverlay(id, c =>
        {
            if (c.Design == null) return;
            // The design is copied and assigned back rather than changed in place.
            var design = c.Design.Copy();
            foreach (var layer in design.Layers)
            {
                if (layer.Fill == old) layer.Fill = replacement;
                if (layer.Fill2 == old) layer.Fill2 = replacement;
                if (layer.Stroke == old) layer.Stroke = replacement;
            }
            c.Content = OverlayContent.Of(design);
        });

    /// <summary>Change a track's state. The defaults are never written down, so old projects and
    /// untouched tracks both look exactly as they always did.</summary>
    public void SetTrackState(string key, Action<TrackState> change) =>
        Edit(d =>
        {
            d.Tracks ??= new();
            var state = d.Tracks.TryGetValue(key, out var s)
                ? new TrackState { Hidden = s.Hidden, Locked = s.Locked, Muted = s.Muted, Solo = s.Solo }
                : new TrackState();
            change(state);
            // A state with every flag false is removed, and an empty dictionary becomes null, so
            // default tracks are never written.
            if (state.Hidden == false && state.Locked == false && state.Muted == false && state.Solo == false)
                d.Tracks.Remove(key);
            else
                d.Tracks[key] = state;
            if (d.Tracks.Count == 0) d.Tracks = null;
        });

    /// <summary>Set the fill of the holding slice behind a main-track clip.</summary>
    public void SetMainFill(Guid clipId, string fill)
    {
        // Only clips with a holding slice have a fill to set.
        if (Layers.FirstOrDefault(o => o.Id == clipId) is not { HoldId: { } hold }) return;
        Edit(d =>
        {
            if (EditableSlices(d).FirstOrDefault(s => s.Id == hold) is { } slice)
                slice.Fill = fill;
        });
    }

    /// <summary>Keep every clip sitting in the main track at the place and length of its holding
    /// slice, whatever changed the slices.</summary>
    private static void SyncMainClips(ProjectDocument d)
    {
        if (d.Overlays == null) return;
        var segments = new TimeMap(d.Slices ?? []).Segments.ToDictionary(s => s.Slice.Id);
        foreach (var o in d.Overlays)
        {
            if (o.HoldId is not { } hold) continue;
            if (!segments.TryGetValue(hold, out var seg)) continue;
            // Values within a millisecond are left alone, to avoid churning from floating-point
            // drift.
            if (Math.Abs(o.Start - seg.OutStart) > 0.001) o.Start = seg.OutStart;
            if (Math.Abs(o.Duration - seg.Slice.OutputDuration) > 0.001) o.Duration = seg.Slice.OutputDuration;
        }
    }

    /// <summary>Set how long a clip holds in the main track. Footage is capped at what its source has
    /// left; overlays after it shift along by the change.</summary>
    public void SetMainLength(Guid id, double length)
    {
        if (Layers.FirstOrDefault(o => o.Id == id) is not { HoldId: { } hold }) return;
        // The length is at least 0.3 s, and for footage no more than what its source has left
        // after the trim.
        var len = Math.Max(0.3, length);
        if (Layers.FirstOrDefault(o => o.Id == id) is { Media: { IsVideo: true } footage })
            len = Math.Min(len, Math.Max(0.3, footage.SourceDuration - footage.TrimStart));
        // The delta and end are read before the edit, from the current layers.
        var delta = len - Layers.First(o => o.Id == id).Duration;
        var end = Layers.First(o => o.Id == id).End;
        Edit(d =>
        {
            foreach (var o in d.Overlays!)
                if (o.Id != id && o.Start >= end - 0.01) o.Start += delta;
            if (EditableSlices(d).FirstOrDefault(s => s.Id == hold) is { } slice)
                slice.Speed = Slice.FrameLength / len;
        });
    }

    /// <summary>The blank hold in the video starting at `start`, or null if there isn't one.</summary>
    TimeMap.Segment? Gap(double start) =>
        Map.Segments.Where(s => s.Slice.IsHold && s.Slice.Blank == true && Math.Abs(s.OutStart - start) < 0.05)
            .Select(s => s as TimeMap.Segment?).FirstOrDefault();

    /// <summary>Where a clip dropped at `t` would go: with `snap`, the nearest cut when it is close
    /// enough; otherwise `t`, kept inside the video.</summary>
    public double MainInsertPoint(double t, bool snap = true)
    {
        // The snap radius is the larger of 0.6 s and 1% of the duration. For example, a 300 s
        // video snaps within 3 s.
        if (snap && Map.Segments.SelectMany(s => new[] { s.OutStart, s.OutEnd }).Distinct()
                .OrderBy(c => Math.Abs(c - t)).Cast<double?>().FirstOrDefault() is { } cut
            && Math.Abs(cut - t) < Math.Max(UndoGroupSeconds, Duration * 0.01))
            return cut;
        return Math.Min(Math.Max(0, t), Duration);
    }

    /// <summary>Put a layer into the main track at the point `MainInsertPoint` gives, parting the
    /// video there with a blank holding slice as long as the clip.</summary>
    public bool InsertIntoMain(Guid id, double time, bool snap = true)
    {
        if (Layers.FirstOrDefault(o => o.Id == id) is not { } clip || clip.InMain == true) return false;
        var length = clip.Duration;
        var at = MainInsertPoint(time, snap);
        // The video is split unless the point is within 0.05 s of either end or already on a cut.
        // Split is its own edit, so the insert takes more than one undo step unless grouping
        // merges them.
        if (at > 0.05 && at < Duration - 0.05
            && !Map.Segments.Any(s => Math.Abs(s.OutStart - at) < 0.01))
            Split(at);

        var slices = Slices;
        // The hold goes before the first segment at or after the point, or at the end if there is
        // none.
        var index = Map.Segments.Select((s, i) => (s, i)).Where(x => x.s.OutStart >= at - 0.01)
                       .Select(x => (int?)x.i).FirstOrDefault() ?? slices.Count;
        // The hold stands on the last frame before the insertion point.
        var source = index > 0 ? Math.Max(0, slices[index - 1].End - Slice.FrameLength)
                   : slices.Count > 0 ? slices[0].Start : 0;
        var hold = Slice.Hold(source, length);
        // Lengths below 0.05 s are floored, to avoid dividing by zero.
        hold.Speed = Slice.FrameLength / Math.Max(length, 0.05);
        hold.Blank = true;

        Edit(d =>
        {
            // The clip is taken out before the shift, so it isn't pushed along with the others,
            // and is added back as a copy with the same Id.
            d.Overlays!.RemoveAll(o => o.Id == id);

            // Everything from the insertion point on moves along to make room.
            foreach (var o in d.Overlays)
                if (o.Start >= at - 0.01) o.Start += length;

            EditableSlices(d).Insert(Math.Min(index, EditableSlices(d).Count), hold);

            var moved = clip.Copy();
            moved.Start = at;
            moved.InMain = true;
            moved.HoldId = hold.Id;
            if (moved.Media is { } media)
            {
                media = media.Copy();
                media.Placement = MediaPlacement.Fullscreen;
                moved.Content = OverlayContent.Of(media);
            }
            // FreeTrackIn looks at the document being edited, which at this point already holds
            // the shifted overlays.
            moved.Track = FreeTrackIn(d, at, at + length);
            d.Overlays.Add(moved);
        });
        Selection = new Selection(SelectionKind.Overlay, id);
        Toast?.Invoke(clip.Title + " is in the main track at " + TimeText(at));
        return true;
    }

    /// <summary>Add a slide and put it in the main track at the very start or very end of the video.
    /// `seconds` is how long it holds; by default it's at least a readable 2.5 seconds.</summary>
    public OverlayClip AddBookend(bool before, OverlayClip clip, double? seconds = null)
    {
        // When `seconds` is null, the slide holds at least 2.5 s.
        var length = seconds ?? Math.Max(2.5, clip.Duration);   // honour the template's own default
        var start = before ? 0 : Duration;
        clip.Start = start;
        clip.Duration = length;
        clip.Track = FreeTrack(start, start + length);
        Insert(clip);
        InsertIntoMain(clip.Id, start, snap: false);
        // The clip is looked up again, because InsertIntoMain replaced the instance.
        return Layers.First(o => o.Id == clip.Id);   // the one now in the main track
    }

    /// <summary>Put a scene that is still a layer into the main track at the start or the end.</summary>
    public bool PlaceAsBookend(Guid id, bool before)
    {
        if (Layers.FirstOrDefault(o => o.Id == id) is not { IsScene: true } clip || clip.InMain == true) return false;
        // A layer at a spot where a hold already starts is not inserted.
        if (Map.Segments.Any(s => s.Slice.IsHold && Math.Abs(s.OutStart - clip.Start) < 0.05))
            return false;        // a hold already stands there
        return InsertIntoMain(id, before ? 0 : Duration, snap: false);
    }

    /// <summary>Every template that can be dropped into the main track at the start or the end.</summary>
    public static IReadOnlyList<OverlayTemplate> BookendTemplates(bool before)
    {
        var all = TemplateLibrary.Intros;   // every whole-scene part
        var ids = before ? new[] { "slide.title", "slide.soon", "slide.section" }
                         : new[] { "slide.thanks", "slide.cta" };
        var sets = TemplateLibrary.Slides.Where(t => ids.Contains(t.Id));
        var outros = all.Where(t => t.Id.StartsWith("outro", StringComparison.Ordinal)).ToList();
        var mains = all.Where(t => !t.Id.StartsWith("outro", StringComparison.Ordinal)).ToList();
        return before ? [.. mains, .. outros, .. sets] : [.. outros, .. mains, .. sets];
    }

    /// <summary>Put a slide back on its own and close the space it was holding in the video. The
    /// reverse of `InsertIntoMain`.</summary>
    public bool LiftFromMain(Guid id)
    {
        if (Layers.FirstOrDefault(o => o.Id == id) is not { InMain: true } clip) return false;
        var (at, end) = (clip.Start, clip.End);
        var gap = Gap(at);                       // whatever was put there to stand in for the video
        // The duration the video will have once the gap closes.
        var total = Duration - (gap == null ? 0 : end - at);
        Edit(d =>
        {
            if (gap is { } held)
                EditableSlices(d).RemoveAll(s => s.Id == held.Slice.Id);   // closing the space closes it
            d.Overlays!.RemoveAll(o => o.Id == id);

            // Everything that sat right of it closes the space it left, whatever it is.
            foreach (var o in d.Overlays) if (o.Start >= end - 0.01) o.Start = Math.Max(0, o.Start - (end - at));

            var restored = clip.Copy();
            restored.InMain = null;
            restored.HoldId = null;
            // Footage that was fullscreen becomes a custom placement at 90% width, keeping its
            // aspect. A natural width of 0 is treated as 1.
            if (restored.Media is { Placement: MediaPlacement.Fullscreen } m)
            {
                m = m.Copy();
                m.Placement = MediaPlacement.Custom;
                restored.Content = OverlayContent.Of(m);
                // For example, 1920x1080 footage gets a size of 0.9 by 0.506.
                restored.Size = new Size(0.9, 0.9 * m.NaturalSize.Height / Math.Max(m.NaturalSize.Width, 1));
            }
            restored.Start = Math.Min(at, Math.Max(0, total - restored.Duration));
            restored.Track = FreeTrackIn(d, restored.Start, restored.Start + restored.Duration);
            d.Overlays.Add(restored);
        });
        Selection = new Selection(SelectionKind.Overlay, id);
        Toast?.Invoke(clip.Title + " is a layer again");
        return true;
    }

    static int FreeTrackIn(ProjectDocument d, double start, double end)
    {
        var track = 0;
        while (d.Overlays!.Any(o => o.Track == track && o.Start < end - 0.01 && o.End > start + 0.01)) track++;
        return track;
    }

    /// <summary>
    /// Minutes and seconds to one decimal. For example, 75.25 gives "1:15.3".
    /// </summary>
    static string TimeText(double t) => $"{(int)t / 60}:{t % 60:00.0}";

    // SOURCE CLIPS (the ripple-delete model)

    public ProjectDocument Document { get; private set; }
    public InputLog Input { get; }
    public double SourceDuration { get; }
    public TimeMap Map { get; private set; }
    public Selection Selection { get; set; } = Selection.None;

    public event Action<bool>? Changed;   // bool: timeline (map) changed
    public event Action<string>? Toast;

    private readonly List<string> undo = [];
    private readonly List<string> redo = [];

    /// <summary>
    /// Consecutive edits less than <see cref="UndoGroupSeconds"/> apart are one undo step, so a drag
    /// undoes at once rather than a nudge at a time.
    /// </summary>
    private DateTime lastUndoPush = DateTime.MinValue;

    /// <summary>Clock for <see cref="UndoGroupSeconds"/>, overridable so grouping is testable.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public ProjectEditor(ProjectDocument document, InputLog input, double sourceDuration)
    {
        Document = document;
        Input = input;
        SourceDuration = sourceDuration;
        Map = new TimeMap(Slices);
    }

    /// <summary>
    /// An empty or missing slice list means the whole recording, so Slices returns a fresh full
    /// list in that case. Changes to that fallback list are not saved; edits go through
    /// EditableSlices.
    /// </summary>
    public List<Slice> Slices => Document.Slices is { Count: > 0 } s ? s : TimeMap.Full(SourceDuration);
    public double Duration => Map.Duration;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    /// <summary>Apply an edit on the project document, with undo. An edit that changes nothing leaves
    /// the history alone.</summary>
    public void Edit(Action<ProjectDocument> change)
    {
        var before = Snapshot(Document);
        var slicesBefore = JsonSerializer.Serialize(Document.Slices, AlletraJson.Compact);
        change(Document);
        // Clips in the main track follow their holding slices whenever the slices changed.
        if (Document.Overlays?.Any(o => o.HoldId != null) == true
            && JsonSerializer.Serialize(Document.Slices, AlletraJson.Compact) != slicesBefore)
            SyncMainClips(Document);
        var timeline = Snapshot(Document) != before;
        // An edit that leaves the encoded document identical never touches history, selection or
        // the Changed event.
        if (!timeline) return;
        var now = Clock();
        // Edits less than UndoGroupSeconds after the previous one push no new undo entry, so the
        // entry taken at the start of a drag stays the one restored. The first edit always pushes,
        // because lastUndoPush starts at MinValue.
        if ((now - lastUndoPush).TotalSeconds > UndoGroupSeconds)
        {
            undo.Add(before);
            // The history is capped at 200 entries, and the oldest is dropped first.
            if (undo.Count > 200) undo.RemoveAt(0);
            redo.Clear();
        }
        // The time is refreshed on every edit, even a grouped one, so a continuous drag keeps
        // extending the same group however long it lasts.
        lastUndoPush = now;
        Settle(JsonSerializer.Serialize(Document.Slices, AlletraJson.Compact) != slicesBefore);
    }

    public void ReplaceDocument(ProjectDocument next, bool joinPrevious = false)
    {
        var before = Snapshot(Document);
        var slicesBefore = JsonSerializer.Serialize(Document.Slices, AlletraJson.Compact);
        Document = next;
        if (Document.Overlays?.Any(o => o.HoldId != null) == true
            && JsonSerializer.Serialize(Document.Slices, AlletraJson.Compact) != slicesBefore)
            SyncMainClips(Document);
        if (Snapshot(Document) == before) return;

        // A replaced document is an undo entry of its own; with `joinPrevious` it joins the current
        // undo step instead.
        if (!joinPrevious || undo.Count == 0)
        {
            undo.Add(before);
            if (undo.Count > 200) undo.RemoveAt(0);
        }
        redo.Clear();
        // Resetting the group clock keeps the next Edit from merging into the replacement's step.
        lastUndoPush = DateTime.MinValue;
        Settle(JsonSerializer.Serialize(Document.Slices, AlletraJson.Compact) != slicesBefore);
    }

    public void EditStyle(Action<StyleConfig> change) => Edit(d => change(d.Style));

    public void Undo()
    {
        if (undo.Count == 0) return;
        // The current state goes onto redo before the top undo entry is restored, so Redo can
        // return to it.
        redo.Add(Snapshot(Document));
        Document = Restore(undo[^1]);
        undo.RemoveAt(undo.Count - 1);
        // Undo and redo both break grouping, so an edit right after them starts its own step and
        // can't fold into the restored one.
        lastUndoPush = DateTime.MinValue;
        Settle(timeline: true);
        Toast?.Invoke("Undo");
    }

    public void Redo()
    {
        if (redo.Count == 0) return;
        undo.Add(Snapshot(Document));
        Document = Restore(redo[^1]);
        redo.RemoveAt(redo.Count - 1);
        lastUndoPush = DateTime.MinValue;
        Settle(timeline: true);
        Toast?.Invoke("Redo");
    }

    /// <summary>
    /// Take in the latest autosave. The undo and redo history is carried across by rebasing each entry
    /// from the current document onto the new one; an entry that can't be rebased is kept as it was.
    /// </summary>
    public void ApplyRemote(ProjectDocument remote)
    {
        try
        {
            var from = JsonNode.Parse(Snapshot(Document));
            var to = JsonNode.Parse(Snapshot(remote));
            List<string> rebase(List<string> stack) => stack
                .Select(entry =>
                {
                    // Each history entry is rebased from the current document onto the remote one.
                    // An entry that fails to parse or rebase is kept unchanged rather than
                    // discarded.
                    try { return Snapshot(Restore(DocMerge.Rebase(JsonNode.Parse(entry)!, from!, to!).ToJsonString())); }
                    catch (Exception e) when (e is JsonException or InvalidOperationException) { return entry; }
                })
                .ToList();
            var u = rebase(undo);
            var r = rebase(redo);
            undo.Clear(); undo.AddRange(u);
            redo.Clear(); redo.AddRange(r);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { }  // adopt it unmapped
        // The document is replaced only after the rebase, because the rebase reads the current
        // document as its starting point.
        Document = remote;
        lastUndoPush = DateTime.MinValue;
        Settle(timeline: true);
    }

    private void Settle(bool timeline)
    {
        // The map is rebuilt first, because the selection check and the Changed listeners both
        // read slices through it.
        Map = new TimeMap(Slices);
        DropStaleSelection();
        Changed?.Invoke(timeline);
    }

    private static string Snapshot(ProjectDocument d) => ProjectBundle.EncodeDocument(d);
    private static ProjectDocument Restore(string json) => ProjectBundle.DecodeDocument(json);

    private void DropStaleSelection()
    {
        var stillThere = Selection.Kind switch
        {
            SelectionKind.Clip => Slices.Any(s => s.Id == Selection.Id),
            SelectionKind.Zoom => Document.Zooms.Any(z => z.Id == Selection.Id),
            SelectionKind.Layout => Document.Layouts?.Any(l => l.Id == Selection.Id) == true,
            SelectionKind.Mask => Document.Masks?.Any(m => m.Id == Selection.Id) == true,
            SelectionKind.Overlay => Document.Overlays?.Any(o => o.Id == Selection.Id) == true,
            SelectionKind.Audio => Document.Audio?.Any(a => a.Id == Selection.Id) == true,
            _ => true
        };
        if (!stillThere) Selection = Selection.None;
    }

    /// <summary>
    /// This materializes the full-recording slice list in the document, so index-based changes
    /// persist.
    /// </summary>
    private List<Slice> EditableSlices(ProjectDocument d) => d.Slices ??= TimeMap.Full(SourceDuration);

    /// <summary>Whether a slice is a frozen frame: a hold that shows footage rather than a blank.</summary>
    internal static bool IsFrozenFrame(Slice s) => s.IsHold && s.Blank != true;

    // ZOOM RANGES

    public ZoomRange AddZoom(double outputTime)
    {
        var sourceCenter = Map.ToSource(outputTime);
        var length = Math.Min(2.5, SourceDuration);
        // The range is kept inside the source. A source shorter than 2.5 s gets one zoom covering
        // all of it.
        var start = Math.Min(Math.Max(0, sourceCenter), Math.Max(0, SourceDuration - length));
        var zoom = new ZoomRange { Start = start, End = start + length, Scale = 2.0, Mode = ZoomMode.FollowClicks };
        Edit(d => d.Zooms.Add(zoom));
        Selection = new Selection(SelectionKind.Zoom, zoom.Id);
        return zoom;
    }

    public void UpdateZoom(Guid id, Action<ZoomRange> change) =>
        Edit(d => { var z = d.Zooms.FirstOrDefault(z => z.Id == id); if (z != null) change(z); });

    public void RemoveZoom(Guid id)
    {
        Edit(d => d.Zooms.RemoveAll(z => z.Id == id));
        if (Selection.Id == id) Selection = Selection.None;
    }

    public void ToggleZoom(Guid id) => UpdateZoom(id, z => z.Disabled = z.IsEnabled ? true : null);

    /// <summary>Replace the auto zooms with a fresh plan from the clicks; manual zooms are kept.</summary>
    public void RegenerateAutoZooms(double level = 2.0)
    {
        // Releases may be null in the input log.
        var events = Input.Clicks.Concat(Input.Releases ?? []);
        Edit(d =>
            d.Zooms = d.Zooms.Where(z => !z.IsAuto)
                .Concat(ZoomPlanner.AutoZooms(events, SourceDuration, level)).ToList());
        Toast?.Invoke("Zooms added on clicks");
    }

    public void RemoveAllZooms()
    {
        Edit(d => d.Zooms.Clear());
        if (Selection.Kind == SelectionKind.Zoom) Selection = Selection.None;
    }

    // MASK RANGES

    public MaskRange AddMask(double outputTime, MaskKind kind = MaskKind.Blur)
    {
        var source = Map.ToSource(outputTime);
        var length = Math.Min(3.0, SourceDuration);
        var start = Math.Min(Math.Max(0, source), Math.Max(0, SourceDuration - length));
        var mask = new MaskRange { Start = start, End = start + length, Kind = kind };
        Edit(d => (d.Masks ??= []).Add(mask));
        Selection = new Selection(SelectionKind.Mask, mask.Id);
        return mask;
    }

    public void UpdateMask(Guid id, Action<MaskRange> change) =>
        Edit(d => { var m = d.Masks?.FirstOrDefault(m => m.Id == id); if (m != null) change(m); });

    public void RemoveMask(Guid id)
    {
        Edit(d => { d.Masks?.RemoveAll(m => m.Id == id); if (d.Masks?.Count == 0) d.Masks = null; });
        if (Selection.Id == id) Selection = Selection.None;
    }

    public void ToggleMask(Guid id) => UpdateMask(id, m => m.Disabled = m.IsEnabled ? true : null);

    // LAYOUT RANGES

    public LayoutRange AddLayout(double outputTime, LayoutKind kind = LayoutKind.Fullscreen)
    {
        var source = Map.ToSource(outputTime);
        var length = Math.Min(3.0, SourceDuration);
        var start = Math.Min(Math.Max(0, source), Math.Max(0, SourceDuration - length));
        var layout = new LayoutRange { Start = start, End = start + length, Kind = kind };
        Edit(d => (d.Layouts ??= []).Add(layout));
        Selection = new Selection(SelectionKind.Layout, layout.Id);
        return layout;
    }

    public void UpdateLayout(Guid id, Action<LayoutRange> change) =>
        Edit(d => { var l = d.Layouts?.FirstOrDefault(l => l.Id == id); if (l != null) change(l); });

    public void RemoveLayout(Guid id)
    {
        Edit(d => { d.Layouts?.RemoveAll(l => l.Id == id); if (d.Layouts?.Count == 0) d.Layouts = null; });
        if (Selection.Id == id) Selection = Selection.None;
    }

    public void ToggleLayout(Guid id) => UpdateLayout(id, l => l.Disabled = l.IsEnabled ? true : null);

    /// <summary>Drop the camera on a 3x3 grid square: sets the style position, or the selected
    /// range's override when a layout range is selected. Dropping on center moves it out of the
    /// center first so it stays visible.</summary>
    public void PlaceCamera(Point p)
    {
        var x = p.X < 0.33 ? 0 : (p.X > 0.66 ? 2 : 1);
        var y = p.Y < 0.33 ? 0 : (p.Y > 0.66 ? 2 : 1);
        // Grid cells number 0 to 8 in reading order. For example, the point (0.8, 0.1) gives x 2,
        // y 0, which is cell 2.
        var position = (CameraPosition)(y * 3 + x);
        if (Selection.Kind == SelectionKind.Layout)
            UpdateLayout(Selection.Id, l => l.Position = position);
        else
            EditStyle(s => s.CameraPosition = position == CameraPosition.Center ? CameraPosition.BottomRight : position);
    }

    // SLICE CUTTING

    /// <summary>Cut the slice under the playhead into two at that moment.</summary>
    public bool Split(double outputTime)
    {
        if (Map.SegmentAtOutput(outputTime) is not { } seg) return false;
        var srcTime = Map.ToSource(outputTime);
        const double min = 0.05;
        // Holds can't be split, and neither can a point within 0.05 s of either edge.
        if (srcTime - seg.Slice.Start <= min || seg.Slice.End - srcTime <= min || seg.Slice.IsHold) return false;

        Edit(d =>
        {
            var slices = EditableSlices(d);
            var i = slices.FindIndex(x => x.Id == seg.Slice.Id);
            if (i < 0) return;
            // The first half keeps the original Id, so a selection of the slice stays valid.
            var a = slices[i].Copy();
            var b = slices[i].Copy();
            a.End = srcTime;
            b.Id = Guid.NewGuid();
            b.Start = srcTime;
            slices.RemoveAt(i);
            slices.InsertRange(i, [a, b]);
        });
        return true;
    }

    public void RemoveClip(Guid id)
    {
        // The check counts the fallback list too, so the single full-recording slice can't be
        // removed.
        if (Slices.Count <= 1) { Toast?.Invoke("A project needs at least one clip"); return; }

        // The map is still the old one here, so this reads where the hold sits.
        var seg = Map.Segments.Where(s => s.Slice.Id == id).Select(s => (TimeMap.Segment?)s).FirstOrDefault();
        Edit(d =>
        {
            if (seg is { Slice.IsHold: true } gap)
            {
                var (start, end) = (gap.OutStart, gap.OutEnd);
                // A scene or main-track clip standing within the hold goes with it.
                d.Overlays?.RemoveAll(o => (o.IsScene || o.InMain == true)
                                           && o.Start >= start - 0.05 && o.End <= end + 0.05);

                // A blank hold, or one at the very start, closes its space: what came after pulls back.
                if (start < 0.01 || gap.Slice.Blank == true)
                    foreach (var o in d.Overlays ?? [])
                        if (o.Start >= end - 0.05) o.Start = Math.Max(0, o.Start - (end - start));
                if (d.Overlays?.Count == 0) d.Overlays = null;
            }
            EditableSlices(d).RemoveAll(s => s.Id == id);
        });
        if (Selection.Id == id) Selection = Selection.None;
    }

    public void UpdateClip(Guid id, Action<Slice> change) =>
        Edit(d => { var s = EditableSlices(d).FirstOrDefault(s => s.Id == id); if (s != null) change(s); });

    public void MergeClip(Guid id, bool withNext)
    {
        var slices = Slices;
        var i = slices.FindIndex(s => s.Id == id);
        var j = withNext ? i + 1 : i - 1;
        if (i < 0 || j < 0 || j >= slices.Count) return;
        // The check requires the later slice to end after the earlier one starts, and holds can't
        // be merged.
        var (lo, hi) = withNext ? (i, j) : (j, i);  // always the earlier one first, whatever the order chosen
        if (slices[lo].IsHold || slices[hi].IsHold || slices[hi].End <= slices[lo].Start)
        {
            Toast?.Invoke("These clips can't be merged");
            return;
        }

        var merged = slices[lo].Copy();
        // The merged slice covers from the earlier start to the later end, so any source between
        // them comes back. It keeps the earlier slice's Id and settings.
        merged.End = slices[hi].End;
        Edit(d => { var list = EditableSlices(d); list.RemoveRange(lo, 2); list.Insert(lo, merged); });
        Selection = new Selection(SelectionKind.Clip, merged.Id);
    }

    /// <summary>
    /// The slice after a trim — one place for the rules, so the live drag and the final commit
    /// can't disagree. An edge never passes its neighbour's, and at least 0.2 seconds of the clip
    /// remains.
    /// </summary>
    public Slice Trimmed(Slice original, bool leading, double outputDelta)
    {
        var slices = Slices;
        var i = slices.FindIndex(s => s.Id == original.Id);
        var copy = original.Copy();
        if (i < 0 || original.IsHold) return copy;

        var outStart = i > 0 ? slices[i - 1].End : 0;
        var outEnd = i + 1 < slices.Count ? slices[i + 1].Start : SourceDuration;
        // An output drag becomes a source change scaled by speed. For example, dragging 1 s at
        // speed 2 moves the edge 2 s of source.
        var sourceDelta = outputDelta * original.Speed;   // slices are stored in source seconds
        // Slices already shorter than 0.2 s keep the length they have.
        var min = Math.Min(0.2, original.End - original.Start);

        if (leading)
        {
            // The leading edge can't go before the previous slice's end when that end lies before
            // it, and it stays at least min before the end.
            copy.Start = Math.Max(0, Math.Min(Math.Max(original.Start + sourceDelta, outStart <= original.Start ? outStart : 0), original.End - min));
        }
        else
        {
            copy.End = Math.Min(SourceDuration, Math.Max(Math.Min(original.End + sourceDelta, outEnd >= original.End ? outEnd : SourceDuration), original.Start + min));
        }
        return copy;
    }

    /// <summary>Commit a finished trim drag as one undoable edit.</summary>
    public void CommitTrim(Slice trimmed) =>
        UpdateClip(trimmed.Id, s => { s.Start = trimmed.Start; s.End = trimmed.End; });

    /// <summary>Move a clip to another position in the timeline. Frozen frames stay where they are.</summary>
    public void MoveClip(Guid id, int toIndex)
    {
        var from = Slices.FindIndex(s => s.Id == id);
        var blank = from >= 0
            ? Map.Segments.Where(s => s.Slice.Id == id).Select(s => (TimeMap.Segment?)s).FirstOrDefault()
            : null;
        // Blank holds and footage slices can move. Frozen frames and unknown ids return without
        // changing anything.
        if (blank is not { } seg || (seg.Slice.IsHold && seg.Slice.Blank != true)) return;

        var (start, end) = (seg.OutStart, seg.OutEnd);
        // Overlays standing wholly within its stretch ride with it. Captured as ids before the move.
        var riders = new HashSet<Guid>((Document.Overlays ?? []).Where(o => !o.HoldId.HasValue
            && o.Start >= start - 0.01 && o.End <= end + 0.01).Select(o => o.Id));
        Edit(d =>
        {
            var edit = EditableSlices(d);
            var gap = edit[from];
            edit.RemoveAt(from);

            var first = Math.Max(0, edit.FindIndex(s => !IsFrozenFrame(s)));   // the first slice that isn't a frozen frame
            var last = edit.FindLastIndex(s => !IsFrozenFrame(s));
            var limit = (last >= 0 ? last : edit.Count - 1) + 1;
            // The slice is kept between the first and last non-frozen slices, so the frozen frames
            // at either end stay there.
            edit.Insert(Math.Min(Math.Max(toIndex, first), limit), gap);

            if (riders.Count == 0) return;

            var now = new TimeMap(edit).Segments.Where(s => s.Slice.Id == id).Select(s => (TimeMap.Segment?)s).FirstOrDefault();
            if (now is not { } target) return;
            // The riders shift by however far the slice's output start moved.
            var shift = target.OutStart - start;
            foreach (var o in d.Overlays!) if (riders.Contains(o.Id)) o.Start += shift;
        });
    }

    /// <summary>
    /// Every place where part of the recording was cut away: before the first clip, between two
    /// clips, and after the last. Each gives its time in the output and the indices of the clips on
    /// either side.
    /// </summary>
    public IReadOnlyList<(double Time, int? Before, int? After)> Cuts
    {
        get
        {
            var result = new List<(double Time, int? Before, int? After)>();
            var segments = Map.Segments;
            if (segments.Count == 0) return result;

            // Gaps of 0.02 s or less don't count as cuts, and holds never form one.
            if (!segments[0].Slice.IsHold && segments[0].Slice.Start > 0.02)
                result.Add((0, null, 0));

            for (var i = 1; i < segments.Count; i++)
                if (!segments[i].Slice.IsHold && !segments[i - 1].Slice.IsHold && segments[i].Slice.Start - segments[i - 1].Slice.End > 0.02)
                    result.Add((segments[i].OutStart, i - 1, i));

            var last = segments[^1];
            if (!last.Slice.IsHold && SourceDuration - last.Slice.End > 0.02)
                result.Add((last.OutEnd, segments.Count - 1, null));

            return result;
        }
    }

    public void RestoreCut(int? before, int? after) => Edit(d =>
    {
        var slices = EditableSlices(d);
        if (before is int b && after is int a)
            slices[b].End = slices[a].Start;
        else if (after is int front)
            slices[front].Start = 0;
        else if (before is int back)
            slices[back].End = SourceDuration;
    });

    /// <summary>Restore every cut at once, back to the whole recording.</summary>
    public void ResetCuts()
    {
        // A null slice list means the whole recording.
        Edit(d => d.Slices = null);
        if (Selection.Kind == SelectionKind.Clip) Selection = Selection.None;
    }

    /// <summary>Trim the clip under the playhead from the front or back, so what's left starts or ends at the playhead.</summary>
    public void TrimToPlayhead(double outputTime, bool start)
    {
        if (Map.SegmentAtOutput(outputTime) is not { } seg) return;
        var srcTime = Map.ToSource(outputTime);
        UpdateClip(seg.Slice.Id, c =>
        {
            // The clip keeps at least 0.1 s. A playhead within that distance of the other edge is
            // ignored.
            if (start && srcTime < c.End - 0.1) c.Start = srcTime;
            if (!start && srcTime > c.Start + 0.1) c.End = srcTime;
        });
    }

    /// <summary>Cut the range out of the timeline (ripple delete), in output time.</summary>
    public bool CutRange(double outStart, double outEnd)
    {
        var srcStart = Map.ToSource(outStart);
        // The end is read just before outEnd, and at least 0.05 s after outStart, so ToSource
        // doesn't land on the next slice.
        var srcEnd = Map.ToSource(Math.Max(outStart + 0.05, outEnd - 0.001));

        var next = new List<Slice>();
        const double minKeep = 0.03;  // a piece that'd be left as a sliver isn't worth keeping
        foreach (var s in Slices)
        {
            if (srcEnd <= s.Start || srcStart >= s.End || s.IsHold) { next.Add(s); continue; }
            if (srcStart > s.Start + minKeep) { var head = s.Copy(); head.End = srcStart; next.Add(head); }
            if (srcEnd < s.End - minKeep) { var tail = s.Copy(); tail.Id = Guid.NewGuid(); tail.Start = srcEnd; next.Add(tail); }
        }

        // A result of only holds counts as removing everything.
        if (next.Count == 0 || next.All(s => s.IsHold)) { Toast?.Invoke("That cut would remove everything"); return false; }
        Edit(d => d.Slices = next);
        return true;
    }

    /// <summary>
    /// Freezes the frame under the playhead for a few seconds, rippling the rest of the timeline.
    /// </summary>
    public bool FreezeFrame(double outputTime, double seconds = 2.0)
    {
        if (Map.SegmentAtOutput(outputTime) is not ({ Slice.IsHold: false } seg)) return false;
        var at = Map.ToSource(outputTime);
        Edit(d =>
        {
            var slices = EditableSlices(d);
            var i = slices.FindIndex(s => s.Id == seg.Slice.Id);
            if (i < 0) return;
            var a = slices[i].Copy();
            var b = slices[i].Copy();
            a.End = at;
            b.Id = Guid.NewGuid();
            b.Start = at;
            var pieces = new List<Slice>();
            // Pieces of 0.03 s or less on either side of the hold are dropped.
            if (a.End - a.Start > 0.03) pieces.Add(a);
            pieces.Add(Slice.Hold(at, seconds));
            if (b.End - b.Start > 0.03) pieces.Add(b);
            slices.RemoveAt(i);
            slices.InsertRange(i, pieces);
        });
        return true;
    }

    // MARKERS

    public void AddMarker(double outputTime) =>
        Edit(d =>
        {
            d.Markers ??= [];
            d.Markers.Add(new TimelineMarker { Time = outputTime, Name = $"Marker {d.Markers.Count + 1}" });
        });

    public void RemoveMarker(Guid id) => Edit(d => d.Markers?.RemoveAll(m => m.Id == id));

    public void RenameMarker(Guid id, string name) =>
        Edit(d => { var m = d.Markers?.FirstOrDefault(m => m.Id == id); if (m != null && !string.IsNullOrWhiteSpace(name)) m.Name = name.Trim(); });

    /// <summary>Toggle the "don't show" flag for a typing shortcut, keyed by its source time.</summary>
    public void ToggleShortcut(double sourceTime) => Edit(d =>
    {
        var hidden = d.HiddenShortcuts ?? [];
        // Times within 5 ms match, so a small float drift still toggles the same entry.
        var index = hidden.FindIndex(t => Math.Abs(t - sourceTime) < 5.0 / 1000);
        if (index >= 0) hidden.RemoveAt(index); else hidden.Add(sourceTime);
        d.HiddenShortcuts = hidden.Count == 0 ? null : hidden;
    });

    public static bool IsScreen(OverlayClip clip) => clip.Media?.AiPrompt?.StartsWith("screen:", StringComparison.Ordinal) == true;
    public static string? ScreenId(OverlayClip clip) =>
        IsScreen(clip) ? clip.Media!.AiPrompt![7..] : null;

    /// <summary>The clip for an animated screen rendered into `folder`: full width, fading in and
    /// out, with an optional backdrop carried along.</summary>
    public static OverlayClip ScreenClip(string screenId, string folder, double duration, double canvasAspect,
        string? backdrop = null, Rect? backdropRect = null, string? backdropAccent = null) =>
        new()
        {
            Duration = duration,
            Content = OverlayContent.Of(new MediaSource
            {
                File = folder.TrimEnd('/') + "/component.mov", IsVideo = true,
                NaturalSize = new Size(1920, 1080), SourceDuration = duration, Volume = 0,
                Placement = MediaPlacement.Fullscreen, Corner = 0, Shadow = 0, KenBurns = false,
                AiFolder = folder.TrimEnd('/'), AiPrompt = "screen:" + screenId, AiKind = "graphic",
                Backdrop = backdrop, BackdropRect = backdropRect, BackdropAccent = backdropAccent,
            }),
            Center = new Point(0.5, 0.5), Size = new Size(canvasAspect, 1),
            Enter = OverlayAnimation.Fade, Exit = OverlayAnimation.Fade,
        };

    /// <summary>Whether any undo or redo entry contains the given text.</summary>
    public bool HistoryMentions(string text) =>
        undo.Concat(redo).Any(s => s.Contains(text, StringComparison.Ordinal));

    /// <summary>The canvas geometry right now, so a slide can open already at its ending ratio.</summary>
    public double CanvasAspect => new CanvasLayout(Document.Style, Input.Cropped(Document.Crop).AreaSize).Aspect;

    /// <summary>Drop an animated screen on the timeline, full width, above everything.</summary>
    public OverlayClip AddScreen(string screenId, string folder, double duration, double playhead,
        double? at = null, string? backdrop = null, Rect? backdropRect = null, string? backdropAccent = null)
    {
        var clip = ScreenClip(screenId, folder, duration, CanvasAspect, backdrop, backdropRect, backdropAccent);
        var placed = AddOverlay(clip, playhead, at);

        // A fullscreen screen hides the camera for as long as it plays; any layout range it overlaps
        // gives way to that.
        if (ScreenLibrary.Find(screenId)?.Placement == "fullscreen" && Input.CameraOffset.HasValue)
        {
            var start = Map.ToSource(placed.Start);
            var end = Map.ToSource(Math.Min(Duration, placed.End) - 0.001);
            // Layout ranges overlapping the screen are dropped and replaced with one Hide range,
            // all in its own edit after the add.
            Edit(d => d.Layouts = (d.Layouts ?? [])
                .Where(l => !(l.Start < end && l.End > start))
                .Append(new LayoutRange { Start = start, End = end, Kind = LayoutKind.Hide })
                .ToList());
            Selection = new Selection(SelectionKind.Overlay, placed.Id);
        }
        return placed;
    }

    // TYPING SPEED UP

    public static List<TypingSegment> FindTyping(IEnumerable<KeyStroke> keys)
    {
        const double gap = 1.0, minKeys = 6, minDuration = 1.5;
        var keyTimes = keys.Where(k => !k.HasModifier).Select(k => k.T).OrderBy(t => t).ToList();
        var result = new List<TypingSegment>();

        double? start = null;
        double last = -10;
        var count = 0;
        foreach (var t in keyTimes)
        {
            if (t - last > gap)
            {
                // A run ends after more than 1 s with no keys, and counts only with at least 6
                // keys over at least 1.5 s. It ends 0.3 s after the last key.
                if (start is { } s && count >= minKeys && last - s >= minDuration)
                    result.Add(new TypingSegment(s, last + 0.3));
                start = t;
                count = 0;
            }
            count++;
            last = t;
        }
        if (start is { } st && count >= minKeys && last - st >= minDuration)
            result.Add(new TypingSegment(st, last + 0.3));

        return result;
    }

    /// <summary>Detected runs, skipping any already under an existing speed-up range.</summary>
    public List<TypingSegment> TypingSegments =>
        FindTyping(Input.Keys ?? [])
            .Where(seg => !Slices.Any(s => s.Speed != 1 && s.Start <= seg.Start + 0.05 && s.End >= seg.End - 0.05))
            .ToList();

    /// <summary>
    /// Split the run at its edges and set the clip that now starts where it does to the given speed.
    /// </summary>
    public void SpeedUp(TypingSegment segment, double speed)
    {
        if (Map.ToOutput(segment.Start) is not { } a || Map.ToOutput(segment.End) is not { } b) return;
        // The end is split using the map from before the first split. Since splitting doesn't
        // change output timing, b stays valid.
        Split(a);
        Split(b);
        // The run's slice is found by its source start, within 0.06 s.
        var run = Slices.FirstOrDefault(s => Math.Abs(s.Start - segment.Start) < 0.06);
        if (run != null)
            UpdateClip(run.Id, s => s.Speed = speed);
    }

    /// <summary>
    /// Set or clear the transition leading INTO this clip — the cut where it begins, and the whole of
    /// it when it's the first thing on the timeline. Null in `kind` removes it, returning to a plain cut.
    /// </summary>
    public void SetTransition(Guid sliceId, CutTransition? kind, double? length = null)
    {
        UpdateClip(sliceId, c =>
        {
            c.Transition = kind is { } k ? CutTransitionInfo.RawValue(k) : null;
            // A new transition keeps the existing length, or 0.5 s if there is none.
            c.TransitionLength = kind is { } ? (length ?? c.TransitionLength ?? 0.5) : null;
        });
        if (kind is { } chosen) Toast?.Invoke(CutTransitionInfo.Title(chosen) + " on this cut");
    }

    /// <summary>One transition for every cut, or none at all.</summary>
    public void SetTransitionOnAllCuts(CutTransition? kind, double length = 0.5)
    {
        Edit(d =>
        {
            // The first slice is skipped, because no cut leads into it.
            foreach (var s in EditableSlices(d).Skip(1))
            {
                s.Transition = kind is { } k ? CutTransitionInfo.RawValue(k) : null;
                s.TransitionLength = kind is null ? null : length;
            }
        });
        Toast?.Invoke(kind is { } chosen ? CutTransitionInfo.Title(chosen) + " on every cut" : "Removed all transitions");
    }

    // FORMAT VERSIONS

    public IReadOnlyList<FormatVersion> Formats => Document.Formats ?? (IReadOnlyList<FormatVersion>)Array.Empty<FormatVersion>();

    /// <summary>
    /// Start publishing to another format. A version carries its own framing but shares every edit
    /// with the primary. false if there's nothing to add (already this format, or already added).
    /// </summary>
    public bool AddFormat(OutputAspect aspect)
    {
        if (aspect is OutputAspect.Source) return false;
        if (aspect == Document.Style.Aspect || Formats.Any(f => f.Aspect == aspect)) return false;
        Edit(d =>
        {
            (d.Formats ??= []).Add(new FormatVersion
            {
                Aspect = aspect,
                // Taller formats are filled; wider ones are fit.
                Fill = OutputAspectInfo.Ratio(aspect, new Size(16, 10)) < 1.2,
            });
        });
        Toast?.Invoke(OutputAspectInfo.Title(aspect) + " added — every edit carries over");
        return true;
    }

    public void RemoveFormat(OutputAspect aspect) => Edit(d =>
    {
        d.Formats?.RemoveAll(f => f.Aspect == aspect);
        if (d.Formats?.Count == 0) d.Formats = null;
    });

    public void UpdateFormat(OutputAspect aspect, Action<FormatVersion> change) => Edit(d =>
    {
        var v = d.Formats?.FirstOrDefault(f => f.Aspect == aspect);
        if (v != null) change(v);
    });
}
