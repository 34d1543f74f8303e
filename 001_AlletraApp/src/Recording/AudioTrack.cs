using System;
using System.Collections.Generic;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Alletra.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Vortice.Direct3D11;
using WinPixelFormat = Windows.Graphics.DirectX.DirectXPixelFormat;

namespace Alletra.App.Recording;

/// <summary>One 48 kHz stereo audio track, queued as 16-bit samples.</summary>
internal sealed class AudioTrack
{
    public const int Rate = 48000;
    public const int Channels = 2;
    private const int ChunkFrames = 960;

    public string Name { get; }
    private readonly object gate = new();
    private readonly Queue<short> pending = new();   // interleaved s16, timeline order
    private long framesQueued;                       // on the output timeline
    private double origin = double.NaN;              // recording start
    private bool ended;

    public AudioTrack(string name) => Name = name;

    public void SetOrigin(double recordingTime)
    {
        lock (gate)
        {
            origin = recordingTime;
            // Resetting the origin discards queued audio and restarts the timeline at frame zero.
            pending.Clear();
            framesQueued = 0;
        }
    }

    /// <summary>Add source-domain samples (interleaved float stereo) whose last frame is at
    /// recording time `end`. Gaps from a source that starts late or stops early are silence.</summary>
    public void Push(ReadOnlySpan<float> samples, double end)
    {
        lock (gate)
        {
            if (double.IsNaN(origin) || ended)
                return;
            long frames = samples.Length / Channels;
            // at is the timeline frame of the first sample. For example, end 1.02 s, origin 1.0 s
            // and 960 frames gives at = 960 - 960 = 0.
            long at = (long)Math.Round((end - origin) * Rate) - frames;
            if (at + frames <= 0)
                return;                                         // before the recording start
            // A gap of more than two chunks (40 ms) is filled with silence; smaller jitter is left
            // alone so small gaps do not accumulate.
            if (at - framesQueued > 2 * ChunkFrames)
                PadTo(at);                                      // device paused: keep the clock
            // Frames that fall before the origin are skipped.
            int sample = (int)Math.Max(0, -at);               // part behind the clock
            long overrun = framesQueued - Math.Max(0, at);
            // When the queue is more than five chunks (100 ms) ahead of the samples' position, the
            // overlap is dropped except for one chunk, so the track catches up instead of drifting
            // later.
            if (overrun > 5 * ChunkFrames)
                sample = (int)Math.Min(frames, sample + overrun - ChunkFrames);  // running late
            for (int i = sample * Channels; i < samples.Length; i++)
                pending.Enqueue((short)Math.Clamp(samples[i] * 32767f, short.MinValue, short.MaxValue));
            framesQueued += frames - sample;
        }
    }

    /// <summary>Pad up to the recording clock.</summary>
    public void PadToClock(double now)
    {
        lock (gate)
        {
            if (double.IsNaN(origin) || ended)
                return;
            // The track is padded only up to 100 ms behind now, leaving time for late device
            // buffers to arrive before silence replaces them.
            long want = (long)((now - origin) * Rate) - 5 * ChunkFrames;   // 100 ms latency
            if (want > framesQueued)
                PadTo(want);
        }
    }

    private void PadTo(long frame)
    {
        for (long i = framesQueued; i < frame; i++)
        {
            pending.Enqueue(0);
            pending.Enqueue(0);
        }
        // Max keeps framesQueued from moving backward when frame is already behind it.
        framesQueued = Math.Max(framesQueued, frame);
    }

    public void End()
    {
        lock (gate)
        {
            ended = true;
        }
    }

    /// <summary>Take up to one 20 ms chunk as little-endian s16; null when nothing is due
    /// yet (and the track hasn't ended).</summary>
    public byte[]? Take(out double startSeconds, out bool done, ref long framesTaken)
    {
        lock (gate)
        {
            done = false;
            // startSeconds comes from the caller's framesTaken, so the caller must keep that
            // counter for the track and pass the same one on each call.
            startSeconds = framesTaken / (double)Rate;
            int have = pending.Count / 2;
            if (have == 0)
            {
                done = ended;
                return null;
            }
            // Partial chunks are held back until the track ends. After End, the remainder is
            // flushed even if it is short.
            if (have < ChunkFrames && !ended)
                return null;
            int n = Math.Min(ChunkFrames, have);
            var bytes = new byte[n * Channels * 2];
            for (int i = 0; i < n * Channels; i++)
            {
                short s = pending.Dequeue();
                bytes[i * 2] = (byte)(s & 0xFF);
                bytes[i * 2 + 1] = (byte)(s >> 8 & 0xFF);
            }
            framesTaken += n;
            return bytes;
        }
    }
}
