using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Alletra.Core;

/// <summary>Records what is said, as it is said, so captions cost no second pass over the audio.</summary>
/// <remarks>
/// <para>The recorder hands over its 48 kHz stereo audio as it arrives; it is reduced to 16 kHz mono
/// and held until there is more than 22 s of it. Each batch is cut at a quiet point so a word is
/// never split across two transcriptions, and whatever is left when the recording stops is
/// transcribed in a single final pass.</para>
///
/// <para>The model itself sits behind <see cref="LiveTranscript.Engine"/>; this class owns only the
/// windowing and the timestamping.</para>
/// </remarks>
public sealed class LiveTranscript : IDisposable
{
    /// <summary>
    /// Gets 16 kHz mono samples and returns words timed from the batch start; the worker adds the
    /// batch start.
    /// </summary>
    public delegate IReadOnlyList<CaptionWord> Engine(float[] samples);

    /// <summary>The sample rate the engine is given.</summary>
    public const double Rate = 16_000;

    private readonly List<float> pending = [];
    private readonly List<CaptionWord> words = [];
    private readonly Engine engine;
    /// <summary>
    /// Queue to the single worker. A Done entry marks a flush point, resolved once every batch
    /// queued before it has finished.
    /// </summary>
    private readonly BlockingCollection<(float[] Samples, double Start, TaskCompletionSource? Done)> work = [];
    private readonly Thread worker;
    /// <summary>
    /// Guards pending, pendingStart, expectedEnd and words, since Append, the worker and
    /// FinishAsync run on different threads.
    /// </summary>
    private readonly object gate = new();

    private volatile bool stopped;
    private double? pendingStart;
    private double expectedEnd;
    /// <summary>The last frames of a block short of a group of three, held for the next block.</summary>
    private float[] rest = [];

    /// <summary>
    /// Transcription runs on its own background thread, below normal priority by default so it
    /// stays out of the recording's way.
    /// </summary>
    public LiveTranscript(Engine engine, ThreadPriority priority = ThreadPriority.BelowNormal)
    {
        this.engine = engine;
        worker = new Thread(Run) { IsBackground = true, Priority = priority, Name = "alletra-live-transcription" };
        worker.Start();
    }

    private void Run()
    {
        foreach (var (samples, start, done) in work.GetConsumingEnumerable())
        {
            try
            {
                // After Dispose, queued batches are drained without calling the engine, so
                // shutdown never waits on a model run.
                var got = stopped || samples.Length == 0 ? [] : engine(samples);
                lock (gate)
                {
                    foreach (var word in got)
                    {
                        // A copy with recording-time T; the engine's own words are never stored.
                        words.Add(new CaptionWord { Id = word.Id, T = word.T + start, D = word.D, Text = word.Text });
                    }
                }
            }
            catch
            {
                // A transcription that fails loses its words, not the recording.
            }

            // Runs after a failure too, or FinishAsync would never return.
            done?.TrySetResult();
        }
    }

    /// <summary>
    /// Takes 48 kHz interleaved stereo. <paramref name="start"/> is the time of the first sample in
    /// <b>recording time</b>; a gap since the previous block is held as silence, which keeps a word
    /// spoken after a dropout from sliding back into it.
    /// </summary>
    public void Append(ReadOnlySpan<float> stereo48k, double start)
    {
        var frames = stereo48k.Length / 2;
        (float[] Samples, double Start)? work = null;
        lock (gate)
        {
            // The first block after start or after FinishAsync anchors both the batch time and the
            // gap check.
            if (pendingStart is null)
            {
                pendingStart = start;
                expectedEnd = start;
                rest = [];
            }

            var gap = start - expectedEnd;
            // Jitter up to 0.1 s is ignored; a 0.5 s gap inserts 8,000 zero samples.
            if (gap > 0.1)
            {
                // Hold silence where the missing audio was, so the samples after it keep their time.
                pending.AddRange(new float[(int)(gap * Rate)]);
            }

            // 48 kHz interleaved stereo in, 16 kHz mono out: decimate by 3, average the channels.
            float[] all = [.. rest, .. stereo48k];
            for (var i = 0; i + 2 < all.Length / 2; i += 3)
            {
                var sum = 0f;
                for (var k = 0; k < 3; k++)
                {
                    // Frame i's left and right channels sit at 2i and 2i+1. Three frames times two
                    // channels give six values, hence the division by 6. A last group of fewer
                    // than three frames is carried into the next block.
                    sum += all[(i + k) * 2] + all[(i + k) * 2 + 1];
                }

                pending.Add(sum / 6);
            }

            rest = all[(all.Length / 6 * 6)..];

            // A block that starts before the previous end does not move the end back.
            expectedEnd = Math.Max(expectedEnd, start) + frames / 48_000.0;

            // Past 22 s of audio, cut at the quietest point between 12 s and 20 s so a word is never
            // split across two transcriptions.
            if (pending.Count > 22 * Rate)
            {
                // At 16 kHz the cut falls between sample 192,000 and 320,000, well inside the more
                // than 352,000 held.
                var cut = QuietPoint(pending, from: (int)(12 * Rate), to: (int)(20 * Rate));
                work = (pending.GetRange(0, cut).ToArray(), pendingStart.Value);
                pending.RemoveRange(0, cut);
                // The remainder starts cut/Rate seconds later; cutting at 240,000 samples moves
                // the start on by 15 s.
                pendingStart = pendingStart is null ? null : pendingStart.Value + cut / Rate;
            }
        }

        if (work is { } w)
        {
            this.work.Add((w.Samples, w.Start, null));
        }
    }

    /// <summary>Resolves once everything said has been transcribed, so the captions exist before the export starts.</summary>
    public async Task<List<CaptionWord>> FinishAsync(double videoStart)
    {
        (float[] Samples, double Start)? tail = null;
        lock (gate)
        {
            // Clearing the buffer here means a later Append starts a new batch time.
            if (pendingStart is { } start)
            {
                // Under 0.3 s is not speech worth transcribing.
                if (pending.Count > 0.3 * Rate)
                {
                    tail = (pending.ToArray(), start);
                }
            }

            pending.Clear();
            pendingStart = null;
        }

        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (tail is { } t)
        {
            work.Add((t.Samples, t.Start, null));
        }

        // An empty batch is skipped by the engine and serves only as a marker: the queue is first
        // in, first out, so this resolves after the tail and every earlier batch.
        work.Add(([], 0, finished));
        await finished.Task;

        lock (gate)
        {
            // Times turn relative to the video start. Words up to 0.2 s before it are kept so a
            // word cut at the first frame is not lost.
            return words.Select(w => new CaptionWord { Id = w.Id, T = w.T - videoStart, D = w.D, Text = w.Text })
                .Where(w => w.T >= -0.2).ToList();
        }
    }

    public void Dispose()
    {
        stopped = true;
        // Ends the worker's loop once the queue is drained; Add after this throws.
        work.CompleteAdding();

        // Never join the worker from its own thread; it would wait on itself.
        if (!ReferenceEquals(Thread.CurrentThread, worker))
        {
            // Waits at most 30 s, so an engine call that hangs cannot stall disposal for good.
            worker.Join(TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// The middle of the quietest 100 ms window in [from, to), or <paramref name="to"/> when no
    /// window fits, in both cases no further than the end of the samples.
    /// </summary>
    public static int QuietPoint(IReadOnlyList<float> s, int from, int to)
    {
        const int w = 1_600;  // 100 ms at 16 kHz.
        var best = to;
        var bestEnergy = float.MaxValue;
        // Windows overlap by half, a step of 800 samples; the window must end strictly before
        // min(to, count).
        for (var i = from; i + w < Math.Min(to, s.Count); i += w / 2)
        {
            var energy = 0f;
            // Every fourth sample is enough to compare loudness and cuts the work to a quarter.
            for (var k = i; k < i + w; k += 4)
            {
                energy += s[k] * s[k];
            }

            if (energy < bestEnergy)
            {
                bestEnergy = energy;
                best = i + w / 2;
            }
        }

        return Math.Min(best, s.Count);
    }
}
