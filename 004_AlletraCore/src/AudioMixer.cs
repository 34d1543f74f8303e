/*
 * Mixes recorded tracks into interleaved stereo float blocks at 48 kHz by mapping each output
 * frame back to a source position through the TimeMap, then adds timed sounds and synthesized
 * clicks into the same block. Each Track keeps a rolling window of decoded frames, so successive
 * Mix calls read forward and seek only when the position jumps. SetCleanMicrophone and SetSounds
 * replace state that later Mix calls use.
 */
namespace Alletra.Core;

/// <summary>
/// Plays a timeline's recorded audio tracks together over rendered frames.
/// </summary>
/// <remarks>
/// Each export asks for roughly one frame of audio at a time, in time order, so every
/// source is read forward from where it already is instead of re-opened and decoded
/// from its start for every frame.
/// </remarks>
public sealed class AudioMixer
{
    public const int Rate = 48000;

    private readonly TimeMap map;
    private readonly StyleConfig style;
    private Track? cleanMicrophone;
    private readonly List<Track> tracks = new();

    public AudioMixer(
        TimeMap map,
        StyleConfig style,
        IReadOnlyList<(IAudioSource source, string label)> sources,
        IEnumerable<ClickEvent>? clicks = null)
    {
        this.map = map;
        this.style = style;
        foreach (var (source, label) in sources)
            tracks.Add(new Track(source, isMicrophone: label != "system"));
        // Otherwise both click arrays stay empty and Mix never calls MixClicks.
        if (clicks is not null && style.ClickSound != ClickSound.None)
        {
            clickSound = ClickSounds.Synthesize(style.ClickSound);
            clickTimes = ClickSounds.Times(clicks, map);
        }
    }

    /// <summary>The other copy of the microphone, for live noise removal.</summary>
    public void SetCleanMicrophone(IAudioSource? clean) =>
        cleanMicrophone = clean is null ? null : new Track(clean, isMicrophone: true);

    public void SetSounds(IEnumerable<(SoundSpec spec, IAudioSource source)> specs)
    {
        // Every source gets a fresh Track, so its first read seeks.
        sounds.Clear();
        foreach (var (spec, source) in specs)
            sounds.Add((spec, new Track(source, isMicrophone: false)));
    }

    /// <summary>Whether any click would be heard, without building a mixer.</summary>
    public static bool HasClicks(TimeMap map, StyleConfig style, IEnumerable<ClickEvent> clicks) =>
        style.ClickSound != ClickSound.None && ClickSounds.Times(clicks, map).Length > 0;
    private readonly List<(SoundSpec spec, Track track)> sounds = new();

    public double Duration => map.Duration;

    /// <param name="firstFrame">First output frame; frame n is output time n / 48000.</param>
    public void Mix(long firstFrame, Span<float> dest)
    {
        // Frames past the map's end, outside any segment, or in hold or blank slices stay silent
        // because the block starts cleared; count is the number of frames of two floats each.
        dest.Clear();
        int count = dest.Length / 2;
        for (int i = 0; i < count; i++)
        {
            double tOut = (firstFrame + i) / (double)Rate;
            if (tOut >= map.Duration) break;
            var seg = map.SegmentAtOutput(tOut);
            if (seg is null) break;
            var sl = seg.Value.Slice;
            if (sl.IsHold || sl.Blank == true) continue;
            // Source position in frames: slice Start 10 s, OutStart 2 s, Speed 2 and tOut 3 s give
            // 12 s, which is frame 576000.
            double motion = (sl.Start + (tOut - seg.Value.OutStart) * sl.Speed) * Rate;

            float mixLeft = 0, mixRight = 0;
            foreach (var t in tracks)
            {
                double gain = t.IsMicrophone
                    ? (style.MuteMicrophone ? 0 : style.Volume) * sl.Volume
                    : style.SystemVolume * sl.SystemVolume;
                // A muted microphone or a zero volume skips the track without reading it.
                if (gain <= 0) continue;
                var (left, right) = Sample(t, motion);
                if (t.IsMicrophone)
                {
                    // Only the first microphone track is blended toward the clean copy, by
                    // NoiseStrength clamped to 0..1: 0 keeps the original and 1 takes the clean
                    // copy.
                    if (cleanMicrophone is { } clean && style.RemoveNoise && t == FirstMicrophone)
                    {
                        var (cl, cr) = Sample(clean, motion);
                        float keep = (float)Math.Clamp(style.NoiseStrength, 0, 1);
                        left += (cl - left) * keep;
                        right += (cr - right) * keep;
                    }
                }
                mixLeft += (float)(left * gain);
                mixRight += (float)(right * gain);
            }
            dest[i * 2] = Math.Clamp(mixLeft, -1f, 1f);
            dest[i * 2 + 1] = Math.Clamp(mixRight, -1f, 1f);
        }
        if (sounds.Count > 0) MixSounds(firstFrame, dest);
        if (clickTimes.Length > 0) MixClicks(firstFrame, dest);
    }

    private void MixSounds(long firstFrame, Span<float> dest)
    {
        int n = dest.Length / 2;
        foreach (var (spec, track) in sounds)
        {
            // The sound's window, rounded to frames, is intersected with the block: Start 0.01 s
            // in a 1024-frame block from frame 0 gives frames 480 to 1023.
            long from = Math.Max(firstFrame, (long)Math.Round(spec.Start * Rate));
            long to = Math.Min(firstFrame + n, (long)Math.Round(spec.End * Rate));
            for (long f = from; f < to; f++)
            {
                double tOut = f / (double)Rate;
                double g = spec.Gain(tOut);
                // Skipped frames leave the track behind, so the next Sample either reads forward
                // or seeks.
                if (g <= 0.0001) continue;
                var (left, right) = Sample(track, spec.SourcePosition(tOut - spec.Start) * Rate);
                int o = (int)(f - firstFrame) * 2;
                dest[o] = Math.Clamp(dest[o] + (float)(left * g), -1f, 1f);
                dest[o + 1] = Math.Clamp(dest[o + 1] + (float)(right * g), -1f, 1f);
            }
        }
    }

    /// <summary>Output times that need drawing, ascending, without repeats.</summary>
    private readonly double[] clickTimes = Array.Empty<double>();

    /// <remarks>
    /// Mono: the same value goes into each channel of the mixed frame.
    /// </remarks>
    private readonly float[] clickSound = Array.Empty<float>();

    private void MixClicks(long firstFrame, Span<float> dest)
    {
        int n = dest.Length / 2;
        double from = firstFrame / (double)Rate, to = (firstFrame + n) / (double)Rate;
        // Searching from one click length earlier finds clicks that began before the block but
        // still overlap it. The complement of a negative result is the insertion point, and this
        // relies on clickTimes staying ascending.
        int i = System.Array.BinarySearch(clickTimes, from - ClickSounds.Length);
        if (i < 0) i = ~i;
        float gain = (float)style.ClickVolume;
        for (; i < clickTimes.Length && clickTimes[i] < to; i++)
        {
            // A click at 0.99 s starts at frame 47520; in a block from frame 48000 only k from 480
            // onward lands, which adds just the click's tail.
            long start = (long)Math.Round(clickTimes[i] * Rate);
            for (int k = 0; k < clickSound.Length; k++)
            {
                long f = start + k - firstFrame;
                if (f < 0 || f >= n) continue;
                float v = clickSound[k] * gain;
                dest[(int)f * 2] = Math.Clamp(dest[(int)f * 2] + v, -1f, 1f);
                dest[(int)f * 2 + 1] = Math.Clamp(dest[(int)f * 2 + 1] + v, -1f, 1f);
            }
        }
    }

    private Track? FirstMicrophone => tracks.FirstOrDefault(t => t.IsMicrophone);

    /// <summary>
    /// Linear interpolation between the two stored samples either side of the position, so a
    /// speed change or a cut continues smoothly rather than stepping on a whole sample.
    /// </summary>
    private static (float left, float right) Sample(Track track, double position)
    {
        // Position 100.25 with left samples 0.2 and 0.6 interpolates to 0.2 + 0.4 × 0.25 = 0.3.
        long index = (long)Math.Floor(position);
        float frac = (float)(position - index);

        // Seek again when the position jumped behind the buffer or more than a second past it.
        if (track.BufferStart < 0 || index < track.BufferStart || index > track.BufferStart + track.Count + Rate)
        {
            track.Source.Seek(index / (double)Rate);
            track.BufferStart = index;
            track.Count = 0;
            track.Ended = false;
        }
        // Reads until frames index and index + 1 are both buffered or the source ends, first
        // dropping the frames before index. Jumps of less than a second ahead are read through
        // rather than seeked.
        while (index + 1 >= track.BufferStart + track.Count && !track.Ended)
        {
            int dropped = (int)Math.Clamp(index - track.BufferStart, 0, track.Count);
            if (dropped > 0)
            {
                Array.Copy(track.Buffer, dropped * 2, track.Buffer, 0, (track.Count - dropped) * 2);
                track.Count -= dropped;
                track.BufferStart += dropped;
            }
            // This makes room for 4800 more frames. Read's result counts frames, and zero marks
            // the track ended until the next seek.
            if (track.Buffer.Length < (track.Count + 4800) * 2)
                Array.Resize(ref track.Buffer, (track.Count + 4800) * 2);
            int read = track.Source.Read(track.Buffer.AsSpan(track.Count * 2, 4800 * 2));
            if (read == 0) track.Ended = true;
            track.Count += read;
        }

        int i = (int)(index - track.BufferStart);
        // Positions outside the buffer, such as past the source's end, give silence; the last
        // buffered frame is returned without interpolation.
        if (i < 0 || i >= track.Count) return (0, 0);
        float l = track.Buffer[i * 2], r = track.Buffer[i * 2 + 1];
        if (i + 1 >= track.Count) return (l, r);
        float l2 = track.Buffer[i * 2 + 2], r2 = track.Buffer[i * 2 + 3];
        return (l + (l2 - l) * frac, r + (r2 - r) * frac);
    }

    /// <summary>
    /// Buffer holds interleaved stereo floats, Count the frames held, and BufferStart the source
    /// frame of Buffer[0], or -1 before the first seek.
    /// </summary>
    private sealed class Track
    {
        public readonly IAudioSource Source;
        public readonly bool IsMicrophone;
        public float[] Buffer;
        public int Count;
        public long BufferStart;
        public bool Ended;
        public Track(IAudioSource source, bool isMicrophone)
        {
            Source = source;
            IsMicrophone = isMicrophone;
            Buffer = new float[0];
            BufferStart = -1;
        }
    }
}
