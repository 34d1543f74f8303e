/*
 * Detects speech in a per-frame loudness envelope and turns the clips of a project into playable
 * sound specs. SpeechSegments returns speech regions in output time. Build passes them to Envelope
 * for every audio clip, so music with ducking enabled dips under those regions. Clips and overlay
 * videos are cut to the mapped duration and to what remains of their source after trimming.
 */
namespace Alletra.Core;

/// <summary>
/// Builds the audible plan of a project: one <see cref="SoundSpec"/> per playable clip and per
/// overlay video with sound, each with a volume envelope that carries fades, music ducking and
/// volume keyframes.
/// </summary>
public static class AudioPlan
{
    /// <summary>Speech regions of the output: envelope frames above the speech floor, longer
    /// than 0.15 s, merged across gaps under 0.6 s, then mapped through the time map. Music
    /// ducks under these.</summary>
    public static List<(double Start, double End)> SpeechSegments(float[] envelope, double rate, TimeMap map)
    {
        var regions = new List<(double, double)>();
        const float floor = 0.12f;
        double runStart = -1;
        for (var i = 0; i <= envelope.Length; i++)
        {
            // Frame index over rate gives seconds, so at rate 50 frame 25 is 0.5 s.
            var t = i / rate;
            if (i < envelope.Length && envelope[i] > floor)
            {
                if (runStart < 0) runStart = t;
            }
            else if (runStart >= 0)
            {
                // Runs of 0.15 s or less are dropped as clicks; a run still open at the last frame
                // is closed at the end of the envelope.
                if (t - runStart > 0.15)
                {
                    // A kept run that starts less than 0.6 s after the previous region ends
                    // extends that region. For example, a run from 2.3 s follows a region ending
                    // at 1.9 s, a gap of 0.4 s, so the region's end becomes the run's end.
                    if (regions.Count > 0 && runStart - regions[^1].Item2 < 0.6)
                        regions[^1] = (regions[^1].Item1, t);
                    else regions.Add((runStart, t));
                }
                runStart = -1;
            }
        }
        var outputSpeech = new List<(double, double)>();
        foreach (var (a, b) in regions)
        {
            // When a region edge has no output time, the start is retried 0.2 s later and the end
            // 0.2 s earlier. The region is kept only if the mapped end is after the mapped start.
            if ((map.ToOutput(a) ?? map.ToOutput(a + 0.2)) is { } s)
            {
                var end = map.ToOutput(b) ?? map.ToOutput(b - 0.2);
                if (end is { } e && e > s) outputSpeech.Add((s, e));
            }
        }
        return outputSpeech;
    }

    public static List<SoundSpec> Build(ProjectDocument doc, double mapDuration, string bundleFolder,
        Func<AudioClip, string?> pathOf, IReadOnlyList<(double Start, double End)> speech)
    {
        var specs = new List<SoundSpec>();
        foreach (var c in doc.PlayableAudio())
        {
            if (!c.IsEnabled || c.Start >= mapDuration) continue;
            if (pathOf(c) is not { } path) continue;
            var duration = Math.Min(c.Duration, mapDuration - c.Start);
            // A non-looping clip also stops where its source runs out. For example, a source of 10
            // s trimmed at 7 s with a placed duration of 5 s plays 3 s.
            var progress = c.Loop ? duration : Math.Min(duration, Math.Max(0, c.SourceDuration - c.TrimStart));
            if (progress <= 0.01) continue;
            // TrimStart is capped at 0.05 s before the end of the source.
            specs.Add(new SoundSpec
            {
                Id = c.Id, Path = path, Start = c.Start, Duration = progress,
                TrimStart = Math.Min(c.TrimStart, Math.Max(0, c.SourceDuration - 0.05)),
                SourceDuration = c.SourceDuration, Loop = c.Loop,
                Keys = Envelope(c, progress, speech),
                IsMusic = c.Kind == AudioKind.Music,
            });
        }
        foreach (var overlay in doc.Overlays ?? [])
        {
            if (!overlay.IsEnabled) continue;
            var media = overlay.Media;
            if (media == null || !media.IsVideo || media.Volume <= 0) continue;
            if (overlay.Start >= mapDuration) continue;
            // A hidden overlay contributes neither picture nor sound.
            if (doc.Track($"layer.{overlay.Track}").Hidden) continue;
            // Length is the smallest of the overlay duration, the time left in the map and the
            // source left after trimming.
            var length = Math.Min(overlay.Duration, Math.Min(mapDuration - overlay.Start, Math.Max(0, media.SourceDuration - media.TrimStart)));
            if (length <= 0.05) continue;
            specs.Add(new SoundSpec
            {
                Id = overlay.Id, Path = Path.Combine(bundleFolder, media.File),
                Start = overlay.Start, Duration = length, TrimStart = media.TrimStart,
                SourceDuration = media.SourceDuration,
                Keys = [(overlay.Start, media.Volume)],
            });
        }
        return specs;
    }

    public static List<(double Time, double Value)> Envelope(AudioClip clip, double placed,
        IReadOnlyList<(double Start, double End)> speech)
    {
        var end = clip.Start + placed;
        // With a fade-in the first key is silent. Full volume is reached after FadeIn, or after
        // half the placed length if that is shorter.
        var keys = new List<(double Time, double Value)> { (clip.Start, clip.FadeIn > 0 ? 0 : clip.Volume) };
        if (clip.FadeIn > 0) keys.Add((clip.Start + Math.Min(clip.FadeIn, placed / 2), clip.Volume));
        if (clip.Kind == AudioKind.Music && clip.Duck)
        {
            // Ease under narration rather than snapping to a constant gain.
            var softened = clip.Volume * 0.28;
            foreach (var (ss, se) in speech)
            {
                if (se <= clip.Start || ss >= end) continue;
                // For volume 1 and speech from 10 s to 12 s, the keys are (9.75, 1), (10.0, 0.28),
                // (12.35, 0.28) and (12.75, 1). A dip that would start at or before the last key
                // is skipped, so key times keep rising.
                var downAt = Math.Max(clip.Start + 0.01, ss - 0.25);
                var upAt = Math.Min(end - 0.01, se + 0.35);
                if (upAt <= downAt || downAt <= keys[^1].Time) continue;
                keys.Add((downAt, clip.Volume));
                keys.Add((Math.Min(upAt, downAt + 0.25), softened));
                keys.Add((upAt, softened));
                keys.Add((Math.Min(end, upAt + 0.4), clip.Volume));
            }
        }
        if (clip.VolumeKeys is { Count: >= 2 } vk)
        {
            // Volume keyframes discard the fade and ducking keys. The curve is instead sampled
            // every 0.1 s of placed time.
            keys = [];
            for (double t = 0; t <= placed + 1e-9; t += 0.1)
                keys.Add((clip.Start + t, clip.Volume * (Keyframe.Value(clip.VolumeKeys, t) ?? 1)));
            // Fades here scale each sample linearly, from zero at the clip start or end up to full
            // at FadeIn or FadeOut away from it.
            if (clip.FadeIn > 0) keys = [.. keys.Select(k => (k.Time, k.Value * Math.Min(1, (k.Time - clip.Start) / clip.FadeIn)))];
            if (clip.FadeOut > 0) keys = [.. keys.Select(k => (k.Time, k.Value * Math.Min(1, Math.Max(0, end - k.Time) / clip.FadeOut)))];
        }
        if (clip.FadeOut > 0 && clip.VolumeKeys is not { Count: >= 2 })
        {
            // Without keyframes, the last value holds until FadeOut before the end, or until the
            // last key if that is later, then falls to zero at the end.
            var t = Math.Max(keys[^1].Time, end - clip.FadeOut);
            keys.Add((t, keys[^1].Value));
            keys.Add((end, 0));
        }
        return keys;
    }
}
