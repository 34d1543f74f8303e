using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Alletra.Core.Film;

// Mixes a reel's voiceover, music and sound effects into one master stream, ducking the
// music under the voice.
//
// Pull-based: the encoder asks for frames as it encodes them, and each source is read
// synchronously into a small window, so a frame is never dropped or repeated as with a
// real-time clock.

public readonly record struct VoiceWord(double T, double D);
public readonly record struct SfxEvent(string Kind, double T);

public sealed class FilmMix : IDisposable
{
    public const int Rate = 48000;

    public double Duration { get; }
    private readonly Voice music;
    private readonly Voice voice;
    private readonly List<Voice> effects = new();
    private readonly double musicOffset;
    public readonly record struct Ramp(double Start, double End, double From, double To);
    private readonly List<Ramp> ramps;
    private double initial;

    // A production cue becomes a speaker-rendered effect voice — this is what makes the
    // motion sound like something is happening, instead of a silent reel with music on it.
    public static string SfxId(string kind) => kind switch
    {
        "whoosh" => "whoosh",
        "swipe" => "swoosh-up",
        "impact" => "impact",
        "click" => "click",
        "pop" => "pop",
        "type" => "typing",
        "riser" => "swoosh-up",
        _ => null,
    };
    public static double SfxVolume(string kind) => kind == "impact" ? 0.7 : kind == "type" ? 0.25 : 0.45;

    public FilmMix(double duration, IAudioSource musicSource, double musicOffset, double musicLength,
        IAudioSource voiceSource, double voiceLength, IReadOnlyList<VoiceWord> words)
    {
        Duration = duration;
        this.musicOffset = musicOffset;
        if (musicSource != null) music = new Voice(musicSource, 0, Math.Min(duration, musicLength), 1);
        if (voiceSource != null) voice = new Voice(voiceSource, 0, Math.Min(duration, voiceLength), 1);
        (initial, ramps) = MusicRamps(Math.Min(duration, musicLength), voiceSource != null, words);
    }

    // The music gain over time, as ramp points rather than per-sample evaluation. Between
    // phrases it opens up and closes again, so the room lives in the natural beats.
    public static (double Initial, List<Ramp> Ramps) MusicRamps(double length, bool hasVoice, IReadOnlyList<VoiceWord> words)
    {
        var r = new List<Ramp>();
        const double HoldOut = 1.5;
        var end = Math.Max(0, length - HoldOut);
        double initial = 0.9;
        if (hasVoice && words.Count > 0)
        {
            var pairs = new List<(double s, double e)>();
            foreach (var w in words.OrderBy(w => w.T))
            {
                // Words whose start is under 1.2 s after the previous phrase's end join it, e.g. a
                // word at 3.0 after a phrase ending at 2.1 extends that phrase rather than opening
                // a new one.
                if (pairs.Count > 0 && w.T - pairs[^1].e < 1.2) pairs[^1] = (pairs[^1].s, w.T + w.D);
                else pairs.Add((w.T, w.T + w.D));
            }
            double need = 0;
            for (int i = 0; i < pairs.Count; i++)
            {
                var (s, e) = pairs[i];
                // The duck starts 0.35 s before speech, but never before the previous swell has
                // finished, so ramps stay in time order and never overlap.
                double rs = Math.Max(need, s - 0.35);
                // Once a duck could not finish before the fade-out begins, later phrases are
                // dropped and the music stays at its current level until the fade.
                if (rs + 0.3 >= end) break;
                if (initial > 0.22) r.Add(new(rs, rs + 0.3, initial, 0.22));
                initial = 0.22;
                bool last = i == pairs.Count - 1;
                double ro = e + (last ? 0.5 : 0.3);
                // A swell that would run into the fade-out is skipped, leaving the music ducked at
                // 0.22 into the final fade.
                if (ro + 0.6 >= end) { need = end; break; }
                double room = last ? 0.85 : 0.4;
                r.Add(new(ro, ro + 0.6, 0.22, room));
                initial = room;
                need = ro + 0.6;
            }
        }
        else if (hasVoice)
        {
            initial = 0.35;
            // With voice but no word timings, a zero-length ramp at 0 sets the music to 0.35 for
            // the whole reel.
            r.Add(new(0, 0, 0.9, 0.35));
        }
        // The fade to silence takes the last 1.5 s of the music, e.g. a 36 s bed fades from 34.5
        // to 36; the From value is whatever level the ducking left.
        r.Add(new(end, end + HoldOut, initial, 0));
        // The first element always returns 0.9, not the local initial: the ramps themselves carry
        // the music from 0.9 down to 0.22 or 0.35, so the start gain is the same in every case.
        return (0.9, r);
    }

    // The gain at a time is just the ramp state there — calling this drives nothing.
    public static double Gain(double initial, IReadOnlyList<Ramp> ramps, double t)
    {
        var g = initial;
        foreach (var r in ramps)
        {
            // Ramps must be sorted by Start, since the scan stops at the first ramp that has not
            // begun.
            if (t < r.Start) break;
            // A zero-length ramp, or one already passed, jumps straight to its target value.
            if (r.End <= r.Start || t >= r.End) g = r.To;
            else return r.From + (r.To - r.From) * ((t - r.Start) / (r.End - r.Start));
        }
        return g;
    }

    public double MusicGainAt(double t) => Gain(initial, ramps, t);

    // Each cue opens its own effect voice; a cue of the same kind that lands while the
    // previous one is still playing is skipped and its source released.
    public void AddEffects(IEnumerable<SfxEvent> events, Func<string, (IAudioSource, double, IDisposable)?> open)
    {
        var lastAt = new Dictionary<string, double>();
        foreach (var e in events.OrderBy(e => e.T))
        {
            if (SfxId(e.Kind) is not { } id) continue;
            // A whoosh starts 0.25 s early so its peak lands on the cue.
            var at = Math.Max(0, e.T - (e.Kind == "whoosh" ? 0.25 : 0));
            // Cues within 0.05 s of the end, or past it, would be too short to hear and are
            // skipped.
            if (at + 0.05 >= Duration) continue;
            if (open(id) is not { } opened) continue;
            var (source, length, owner) = opened;
            // The overlap test compares the raw cue time with the shifted start of the last kept
            // cue of that kind, and uses the new clip's length.
            if (lastAt.TryGetValue(e.Kind, out var last) && e.T < last + length)
            {
                owner?.Dispose();
                continue;
            }
            effects.Add(new Voice(source, at, Math.Min(length, Duration - at), SfxVolume(e.Kind)) { Owner = owner });
            lastAt[e.Kind] = at;
        }
    }

    // An already-mixed stream played as it is: no ducking, full gain throughout.
    public static FilmMix Passthrough(IAudioSource mixed, double duration, double length)
    {
        var passthrough = new FilmMix(duration, mixed, 0, length, null, 0, Array.Empty<VoiceWord>());
        // Clearing the ramps, including the fade-out, and setting the gain to 1 plays the mixed
        // stream unchanged.
        passthrough.ramps.Clear();
        passthrough.initial = 1;
        return passthrough;
    }

    // Called from the encoder's render thread, in frame order. Fills interleaved stereo
    // frames starting at firstFrame. Past the end, silence.
    public void Mix(long firstFrame, Span<float> dest)
    {
        dest.Clear();
        var nFrames = dest.Length / 2;
        for (int i = 0; i < nFrames; i++)
        {
            var t = (firstFrame + i) / (double)Rate;
            if (t >= Duration) break;
            float l = 0, r = 0;
            if (music != null && t < music.Length)
            {
                // The offset shifts where the music is read from, not when it plays.
                var (mL, mR) = Sample(music, (t + musicOffset) * Rate);
                float g = (float)MusicGainAt(t);
                l += mL * g; r += mR * g;
            }
            if (voice != null && t < voice.Length)
            {
                var (vL, vR) = Sample(voice, t * Rate);
                l += vL; r += vR;
            }
            foreach (var fx in effects)
            {
                var ft = t - fx.Start;
                if (ft < 0 || ft >= fx.Length) continue;
                var (fL, fR) = Sample(fx, ft * Rate);
                l += (float)(fL * fx.Gain); r += (float)(fR * fx.Gain);
            }
            // Summed sources can exceed full scale, so each channel is clamped to [-1, 1].
            dest[i * 2] = Math.Clamp(l, -1f, 1f);
            dest[i * 2 + 1] = Math.Clamp(r, -1f, 1f);
        }
    }

    // Reads one interleaved stereo stream at a fractional frame position, lerping to the
    // next frame. Keeps a small window of source read into memory so neighbor reads don't
    // seek-thrash; seeks only when the render step jumps beyond the window. Past the end, silence.
    static (float l, float r) Sample(Voice v, double position)
    {
        const int Pad = 24000; // frames kept behind the read head for back-lerps
        long i = (long)Math.Floor(position);
        float f = (float)(position - i);
        // A read more than one second (Rate frames) beyond the buffered end counts as a jump and
        // reseeks, rather than reading through the gap.
        if (v.BufferStart < 0 || i < v.BufferStart || i > v.BufferStart + v.Count + Rate)
        {
            // First read or seek jump — start a fresh window.
            v.Source.Seek(i / (double)Rate);
            v.BufferStart = i;
            v.Count = 0;
            v.Ended = false;
        }
        // The loop needs frame i+1 as well as i, for the interpolation.
        while (i + 1 >= v.BufferStart + v.Count && !v.Ended)
        {
            // Trim the samples behind the read head first, so the window is bounded not grown.
            var keep = (int)Math.Max(0, i - v.BufferStart - Pad);
            if (keep > 0 && keep <= v.Count)
            {
                Array.Copy(v.Buffer, keep * 2, v.Buffer, 0, (v.Count - keep) * 2);
                v.Count -= keep;
                v.BufferStart += keep;
            }
            const int grab = Pad / 2; // read ahead in chunks, not one Read() per sample
            if (v.Buffer.Length < (v.Count + grab) * 2) Array.Resize(ref v.Buffer, (v.Count + grab) * 2);
            var got = v.Source.Read(v.Buffer.AsSpan(v.Count * 2, grab * 2));
            if (got <= 0) { v.Ended = true; break; }
            v.Count += got;
        }
        var li = (int)(i - v.BufferStart);
        if (li < 0 || li >= v.Count) return (0, 0);
        float l0 = v.Buffer[li * 2], r0 = v.Buffer[li * 2 + 1];
        // At the last buffered frame there is nothing to interpolate toward, so the frame itself
        // is returned.
        if (li + 1 >= v.Count) return (l0, r0);
        return (l0 + (v.Buffer[(li + 1) * 2] - l0) * f,
                r0 + (v.Buffer[(li + 1) * 2 + 1] - r0) * f);
    }

    public void Dispose()
    {
        // Only effect voices have owners; the music and voice sources are not disposed here.
        foreach (var fx in effects) fx.Owner?.Dispose();
        effects.Clear();
    }

    private sealed class Voice
    {
        public readonly IAudioSource Source;
        public readonly double Start, Length, Gain;
        public float[] Buffer;          // interleaved stereo window read ahead of the clock
        public long BufferStart = -1; public int Count;
        public bool Ended;
        public IDisposable Owner;

        public Voice(IAudioSource source, double start, double length, double gain)
        {
            Source = source; Start = start; Length = length; Gain = gain;
            Buffer = Array.Empty<float>();
        }
    }
}
