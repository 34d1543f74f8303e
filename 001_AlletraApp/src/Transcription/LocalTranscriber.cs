using Alletra.App.Render;
using Alletra.Core;
using Whisper.net;

namespace Alletra.App.Transcription;

/// <summary>Alletra's own transcription engine: 16 kHz speech through a local Whisper model,
/// one recording at a time. Used for recordings that must never leave the machine.</summary>
internal static class LocalTranscriber
{
    public const int SampleRate = 16000;
    const float SilentPeak = 0.004f;

    static readonly SemaphoreSlim queue = new(1, 1);

    public static async Task<List<CaptionWord>> TranscribeAsync(string video, SpeechModel model, string language,
        Action<double> progress, CancellationToken cancel)
    {
        // One recording at a time; a user who picks several gets them queued.
        await queue.WaitAsync(cancel);
        try
        {
            // The slot is held for the whole run, including the model load, and the finally
            // releases it on failure or cancellation too.
            return await Task.Run(() => RunAsync(video, model, language, progress, cancel), cancel);
        }
        finally
        {
            queue.Release();
        }
    }

    static async Task<List<CaptionWord>> RunAsync(string video, SpeechModel model, string language,
        Action<double> progress, CancellationToken cancel)
    {
        if (!model.IsInstalled)
            throw new TranscriptionException("The speech model isn't downloaded yet.");

        using var factory = WhisperFactory.FromPath(model.FilePath);
        // Only the first two letters are passed to Whisper, so "en-US" becomes "en". Anything
        // shorter means auto-detect.
        var lang = language.Length >= 2 ? language[..2].ToLowerInvariant() : "auto";
        // ProcessorCount − 2 is clamped to 2..8, so 4 cores give 2 threads and 16 cores give 8.
        using var processor = factory.CreateBuilder()
            .WithLanguage(lang)
            .WithTokenTimestamps()
            .WithThreads(Math.Max(2, Math.Min(8, Environment.ProcessorCount - 2)))
            .Build();

        var words = new List<CaptionWord>();
        foreach (var (chunk, offset, fraction) in Pieces(video, cancel))
        {
            cancel.ThrowIfCancellationRequested();
            // A recording is often mostly silence. Whisper hallucinates over padding
            // ("Thanks for watching") more readily than it misses a word, and skipping the
            // silence is also the cheapest speed-up there is.
            if (Peak(chunk) < SilentPeak) { progress(fraction); continue; }
            foreach (var word in await WordsAsync(processor, chunk))
                words.Add(new CaptionWord { T = word.T + offset / (double)SampleRate, D = word.D, Text = word.Text });
            progress(fraction);
        }
        return words;
    }

    /// <summary>What the live panel transcribes with: an installed model that isn't the
    /// precise one when there is one, and failing that, any installed model.</summary>
    public static SpeechModel? InstalledForLive()
        => SpeechModel.Catalog.OrderBy(m => m.Precise).FirstOrDefault(m => m.IsInstalled);

    /// <summary>The live engine: one model held for the whole of a take, fed the pieces the
    /// capture delivers. Pieces that are silent are skipped.</summary>
    public sealed class LiveEngine : IDisposable
    {
        readonly WhisperFactory factory;
        readonly WhisperProcessor processor;

        public LiveEngine(SpeechModel model, string language)
        {
            factory = WhisperFactory.FromPath(model.FilePath);
            var lang = language.Length >= 2 ? language[..2].ToLowerInvariant() : "auto";
            // One processor, few threads: live captions run alongside capture.
            processor = factory.CreateBuilder()
                .WithLanguage(lang)
                .WithTokenTimestamps()
                .WithThreads(2)
                .Build();
        }

        /// <summary>
        /// This blocks the calling thread until decoding ends. A silent piece returns an empty list
        /// without touching the model.
        /// </summary>
        public IReadOnlyList<CaptionWord> Words(float[] samples)
            => Peak(samples) < SilentPeak ? new List<CaptionWord>()
                                          : LocalTranscriber.WordsAsync(processor, samples).GetAwaiter().GetResult();

        public void Dispose() { processor.Dispose(); factory.Dispose(); }
    }

    /// <summary>Decodes on the calling thread and hands the model one piece at a time:
    /// memory stays flat over a long recording, and the offsets fall out of how many
    /// samples have gone by. Once more than 25 s are pending, a piece is cut at the
    /// quietest moment between 15 and 25 s, which keeps it inside Whisper's 30 s window.</summary>
    static IEnumerable<(float[] Samples, int Offset, double Fraction)> Pieces(string path, CancellationToken cancel)
    {
        using var reader = AudioReader.Open(path, 0) ?? throw new TranscriptionException("This recording has no audio.");
        // The floor of 1 avoids dividing by zero when the reported duration is zero.
        var total = Math.Max(1.0, reader.Duration * SampleRate);
        var pending = new List<float>(SampleRate * 50);
        var done = 0;
        // 200 ms of 48 kHz stereo.
        var block = new float[48000 * 2 / 5];
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            var n = reader.Read(block);
            if (n == 0) break;
            // Each output sample averages three consecutive stereo frames, six values, turning 48
            // kHz stereo into 16 kHz mono. A 19200-value block yields 3200 samples, which is 200
            // ms.
            for (var i = 0; i + 2 < n; i += 3)
                pending.Add((block[i * 2] + block[i * 2 + 1] + block[(i + 1) * 2] + block[(i + 1) * 2 + 1]
                           + block[(i + 2) * 2] + block[(i + 2) * 2 + 1]) / 6f);
            // The loop only runs with more than 400000 samples pending, so Cut's 25 s scan range
            // is always in bounds.
            while (pending.Count > SampleRate * 25)
            {
                var cut = Cut(pending);
                // The fraction is capped because the reported duration can undercount the audio
                // actually read.
                yield return (pending.GetRange(0, cut).ToArray(), done, Math.Min(1.0, (done + cut) / total));
                done += cut;
                pending.RemoveRange(0, cut);
            }
        }
        // The tail is anything up to 25 s and always reports completion.
        if (pending.Count > 0) yield return (pending.ToArray(), done, 1.0);
    }

    /// <summary>The quietest moment between fifteen and twenty-five seconds in.</summary>
    public static int Cut(IReadOnlyList<float> samples)
    {
        var start = SampleRate * 15;
        var end = SampleRate * 25;
        const int window = SampleRate / 10;
        var best = end;
        var quietest = float.MaxValue;
        // Windows are 100 ms long and step by 50 ms. The cut lands mid-window, so the first
        // candidate is 15.05 s, which is sample 240800.
        for (var t = start; t + window < end; t += window / 2)
        {
            float sum = 0;
            for (var i = t; i < t + window; i += 4) sum += samples[i] * samples[i];
            if (sum < quietest) { quietest = sum; best = t + window / 2; }
        }
        return best;
    }

    static float Peak(float[] samples)
    {
        float peak = 0;
        foreach (var s in samples) peak = Math.Max(peak, Math.Abs(s));
        return peak;
    }

    internal static async Task<List<CaptionWord>> WordsAsync(WhisperProcessor processor, float[] samples)
    {
        // Under a second of audio: pad it with silence to a little over a second, since
        // very short input leaves the decoder almost nothing to condition on and tends to
        // produce hallucinated output.
        if (samples.Length < SampleRate)
        {
            // The result is always SampleRate + 1600 samples long: 0.5 s of speech gets 9600
            // zeros, for 1.1 s in total.
            var padded = new float[SampleRate - samples.Length + 1600];
            var combined = new float[samples.Length + padded.Length];
            var o = 0;
            samples.AsSpan().CopyTo(combined.AsSpan(o, samples.Length)); o += samples.Length;
            padded.AsSpan().CopyTo(combined.AsSpan(o, padded.Length));
            samples = combined;
        }

        var tokens = new List<string>();
        var starts = new List<double>();
        var ends = new List<double>();

        await foreach (var segment in processor.ProcessAsync(samples))
        {
            // Segments the decoder itself considers silence don't belong in the captions.
            if (segment.NoSpeechProbability > 0.6) continue;

            // Bracket tracking resets with each segment, so an unclosed bracket can't swallow the
            // segments after it.
            var closing = '\0';
            foreach (var token in segment.Tokens)
            {
                var text = token.Text;
                if (string.IsNullOrEmpty(text) || text.StartsWith("[_") || text.StartsWith("<|")) continue;

                // Sound-effect and music-cue brackets: whisper.cpp's way of saying "no speech".
                // Everything from an opening bracket to its closing one is dropped, which
                // catches [BLANK_AUDIO] and [MUSIC PLAYING] instead of letting them render
                // as captions; so are lone music notes.
                var trimmed = text.TrimStart();
                if (closing == '\0' && trimmed.Length > 0 && (trimmed[0] == '(' || trimmed[0] == '['))
                    closing = trimmed[0] == '[' ? ']' : ')';
                if (closing != '\0')
                {
                    // A bracket opened and closed within one token ends the skip at once, and that
                    // token is still dropped.
                    if (text.Contains(closing)) closing = '\0';
                    continue;
                }
                var bare = text.Trim();
                if (bare == "♪" || bare == "♫") continue;

                tokens.Add(text);
                // Token times are in hundredths of a second. Every word lasts at least 50 ms.
                starts.Add(token.Start / 100.0);
                ends.Add(Math.Max(token.Start / 100.0 + 0.05, token.End / 100.0));
            }
        }

        // A token's own end can be stale, so words won't chain back-to-back: run each one
        // to the next word's start, but never more than 1.2 s past its own start.
        var endTimes = ends.ToList();
        for (var i = 0; i + 1 < starts.Count; i++)
            endTimes[i] = Math.Min(Math.Max(starts[i] + 0.05, starts[i + 1]), starts[i] + 1.2);

        return Transcript.WordsFromTokens(tokens, starts, endTimes);
    }
}
