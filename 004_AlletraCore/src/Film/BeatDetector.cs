namespace Alletra.Core.Film;

/// <summary>A labelled stretch of the song: a verse, a chorus, a break.</summary>
public sealed class MusicSection
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Energy { get; set; } = "low"; // "low" | "high"
}

/// <summary>The music's clock: every beat, which of them is the one, which were
/// struck hard, and where the parts begin and end. All of it in seconds from the
/// start of the song, so a cut can be snapped to one.</summary>
public sealed class BeatGrid
{
    public double Bpm { get; set; }
    public double BeatLength => 60.0 / Bpm;
    public List<double> Beats { get; set; } = new(); // every beat, in order
    public List<double> Downbeats { get; set; } = new(); // the one
    public List<double> Accents { get; set; } = new(); // hit hardest
    public List<MusicSection> Sections { get; set; } = new();
}

/// <summary>
/// Reads the song for a grid: the mono mix goes through an FFT frame by frame,
/// the rise in its spectrum marks the hits, and the tempo comes from how those
/// hits repeat.
/// </summary>
public static class BeatDetector
{
    /// <summary>The beat grid of these samples, or null when the song is too
    /// short or no tempo repeats in it.</summary>
    public static BeatGrid? Analyze(float[] samples, double rate)
    {
        // Four seconds of audio or less gives no grid.
        if (samples.Length <= (int)(rate * 4)) return null;

        const int frame = 512;
        const int window = 1024;
        // Frames step by 512 samples but read 1024, so each overlaps the next by half; at 44100 Hz
        // that is about 86 frames a second.
        var count = (samples.Length - window) / frame;
        // Too few frames leave the tempo search with almost nothing to correlate.
        if (count <= 100) return null;

        // The Hann window the FFT reads through.
        var woven = new float[window];
        for (var i = 0; i < window; i++) woven[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / window));

        // Per frame: the flux, how much the log spectrum rose since the frame
        // before, and the bass, the sum of its lowest bins.
        var half = window / 2;
        // Starts at zero, so the first frame's flux is its whole spectrum.
        var earlier = new float[half];
        var flux = new float[count];
        var bass = new float[count];
        var re = new float[window];
        var im = new float[window];
        var logged = new float[half];
        for (var n = 0; n < count; n++)
        {
            for (var i = 0; i < window; i++)
            {
                re[i] = samples[n * frame + i] * woven[i];
                im[i] = 0;
            }
            Fft(re, im);
            for (var bin = 0; bin < half; bin++) logged[bin] = MathF.Log(1 + MathF.Sqrt(re[bin] * re[bin] + im[bin] * im[bin]));

            float rise = 0;
            for (var bin = 0; bin < logged.Length; bin++)
            {
                var step = logged[bin] - earlier[bin];
                if (step > 0) rise += step;
            }
            flux[n] = rise;

            float low = 0;
            // Bins 1 to 11, skipping the DC bin; at 44100 Hz with 1024 points these cover roughly
            // 43 to 474 Hz.
            for (var bin = 1; bin < 12; bin++) low += logged[bin];
            bass[n] = low;

            (earlier, logged) = (logged, earlier);
        }

        var meanFlux = flux.Sum() / count;
        // Removing the mean leaves only above-average rises, so steady noise adds nothing to the
        // correlation.
        for (var n = 0; n < count; n++) flux[n] = Math.Max(0, flux[n] - meanFlux);

        var cutsPerSecond = rate / frame;

        // How strongly the flux repeats at each lag between 180 and 70 BPM,
        // weighted toward 118 BPM so a half or double tempo does not win on
        // its own.
        const double bpmLow = 70, bpmHigh = 180;
        float AcfGrade(int lag)
        {
            // A Gaussian on the octave distance from 118 BPM: at 118 the pull is 1, at 59 or 236
            // it is exp(-1/0.18), almost 0.
            var pull = (float)Math.Exp(-Math.Pow(Math.Log2(60 * cutsPerSecond / lag / 118), 2) / 0.18);
            // The weight stays between 0.6 and 1.0, so a strong enough repetition can still win
            // far from 118.
            return 0.6f + 0.4f * pull; // never rule a tempo out on its own
        }

        var bestLag = 0;
        float best = 0;
        // At 44100 Hz, about 86.1 frames a second, the lags run from 28 (180 BPM) to 73 (70 BPM).
        int fast = (int)(cutsPerSecond * 60 / bpmHigh), slow = (int)(cutsPerSecond * 60 / bpmLow);
        for (var lag = fast; lag <= slow; lag++)
        {
            float score = 0;
            for (var k = 0; k < count - lag; k++) score += flux[k] * flux[k + lag];
            score *= AcfGrade(lag);
            if (score > best) { best = score; bestLag = lag; }
        }
        // Zero only when no lag scored above zero, as with silence or flux that never rises above
        // its mean.
        if (bestLag == 0) return null;

        var period = (double)bestLag;
        // Rounded to a tenth of a BPM; lag 43 at 86.13 frames a second gives 120.2.
        var bpm = Math.Round(60 * cutsPerSecond / period * 10) / 10;

        // Where on the period the beats fall: the phase whose frames carry the
        // most flux.
        var phase = 0.0;
        float bestPhase = -1;
        // The phase is searched in whole frames, and each beat position is truncated to a frame
        // index.
        for (var offset = 0.0; offset < period; offset++)
        {
            float sum = 0;
            for (var at = offset; (int)at < count; at += period) sum += flux[(int)at];
            if (sum > bestPhase) { bestPhase = sum; phase = offset; }
        }

        var beats = new List<double>();
        for (var at = phase; (int)at < count; at += period) beats.Add(at / cutsPerSecond);

        // The one: which of every four beats sits on the most bass.
        var barOffset = 0;
        float bestBar = -1;
        for (var offset = 0; offset < 4; offset++)
        {
            float bar = 0;
            for (var i = 0; i < beats.Count; i++)
                if (i % 4 == offset) bar += bass[Math.Min(count - 1, (int)(beats[i] * cutsPerSecond))];
            if (bar > bestBar) { bestBar = bar; barOffset = offset; }
        }
        var downbeats = beats.Where((_, i) => i % 4 == barOffset).ToList(); // one of every four

        // The hardest hits, at least eight beats apart, six at most.
        var accents = Enumerable.Range(0, count)
            .OrderByDescending(index => flux[index])
            .Select(index => index / cutsPerSecond)
            .ToList();

        var takenBeats = new List<double>();
        foreach (var time in accents)
        {
            // 480 / bpm seconds is eight beats; at 120 BPM accents stay more than 4 s apart.
            if (takenBeats.All(a => Math.Abs(a - time) > 480 / bpm)) takenBeats.Add(time);
            if (takenBeats.Count >= 6) break;
        }
        // Picked strongest first, then returned in time order like the other lists.
        var accentsPick = takenBeats.OrderBy(t => t).ToList();

        return new BeatGrid
        {
            Bpm = bpm,
            Beats = beats,
            Downbeats = downbeats,
            Accents = accentsPick,
            Sections = Sections(samples, rate, downbeats)
        };
    }

    /// <summary>The song's loud and quiet parts, from one-second loudness
    /// readings: a part is high energy while it stays within 4 dB of the
    /// loudness the top fifth of the song reaches. Each boundary snaps to the
    /// nearest downbeat.</summary>
    public static List<MusicSection> Sections(float[] samples, double rate, List<double> downbeats)
    {
        var window = (int)rate; // one second
        var count = samples.Length / window;
        // Eight seconds or less gives no sections.
        if (count <= 8) return new();

        var level = new float[count]; // loudness, in decibels
        for (var n = 0; n < count; n++)
        {
            double sum = 0;
            for (var i = n * window; i < (n + 1) * window; i++) sum += samples[i] * samples[i];
            // The floor of 1e-9 caps silence at -90 dB instead of letting Log10 return negative
            // infinity.
            level[n] = (float)(10 * Math.Log10(Math.Max(sum / window, 1e-9)));
        }

        var smoothed = new float[count];
        // A three-second moving average; the first and last seconds average over two readings
        // only.
        for (var n = 0; n < count; n++)
        {
            var first = Math.Max(0, n - 1);
            var last = Math.Min(count - 1, n + 1);
            float sum = 0;
            for (var i = first; i <= last; i++) sum += level[i];
            smoothed[n] = sum / (last - first + 1);
        }
        level = smoothed;

        // Loud against its own song.
        var typical = level.Order().ToArray()[(int)(count * 0.8)];
        var loud = typical - 4;

        // Runs of loud and of quiet seconds.
        var sections = new List<MusicSection>();
        var runStart = 0;
        var soloist = level[0] > loud;
        for (var n = 1; n <= level.Length; n++)
        {
            // Past the end the value is forced to differ, so the final run is always closed and
            // added.
            var next = n < level.Length ? level[n] > loud : !soloist;
            if (next == soloist && n < level.Length) continue;

            // Start and End are still whole seconds, as reading indexes, until snapped below.
            sections.Add(new MusicSection { Start = runStart, End = n, Energy = soloist ? "high" : "low" });
            runStart = n;
            soloist = next;
        }

        // A part under four seconds, or one with the energy of the part before,
        // joins the part before.
        var bestResults = new List<MusicSection>();
        foreach (var section in sections)
        {
            // A short run is absorbed even when its energy differs, so its seconds take the energy
            // of the part before.
            if (bestResults.Count > 0 && ((section.End - section.Start) < 4 || bestResults[^1].Energy == section.Energy))
            {
                bestResults[^1].End = section.End;
                continue;
            }
            bestResults.Add(section);
        }

        // Each boundary moves to the nearest downbeat, so a cut lands on the one.
        double Snap(double time)
        {
            if (downbeats.Count is 0) return time;
            return downbeats.MinBy(d => Math.Abs(d - time));
        }

        foreach (var section in bestResults)
        {
            // A part starting at 0 stays at 0, so the song's opening is never moved onto its first
            // downbeat.
            section.Start = section.Start == 0 ? 0 : Snap(section.Start);
            section.End = Snap(section.End);
        }

        // The last part runs to the end of the readings.
        if (bestResults.Count > 0 && bestResults[^1].End < count) bestResults[^1].End = count;
        // Snapping two boundaries to the same downbeat can leave a part with no length, which is
        // dropped.
        return bestResults.Where(i => i.End > i.Start).ToList();
    }

    /// <summary>In-place radix-2 FFT on <paramref name="re"/>/<paramref name="im"/>;
    /// the length must be a power of two.</summary>
    private static void Fft(float[] re, float[] im)
    {
        var n = re.Length;
        // Bit-reversal permutation.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // Adds one to j with its bits reversed: clear the ones from the top, then set the
            // first zero.
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            // Swapping only when i < j makes each pair swap once.
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }

        // The butterflies: log2(n) passes, each doubling the size of the block
        // whose two halves are being combined.
        for (var size = 2; size <= n; size <<= 1)
        {
            var angle = -2 * Math.PI / size;
            var wTimesCos = (float)Math.Cos(angle);
            var wTimesSin = (float)Math.Sin(angle);

            for (var offset = 0; offset < n; offset += size)
            {
                // The twiddle starts at 1 for each block and is rotated by multiplying, rather
                // than calling Cos and Sin for every j.
                float twiddleReal = 1, twiddleImaginary = 0;
                for (var j = 0; j < size / 2; j++)
                {
                    var left = offset + j;
                    var right = offset + j + size / 2;
                    var wRe = re[right] * twiddleReal - im[right] * twiddleImaginary;
                    var wIm = re[right] * twiddleImaginary + im[right] * twiddleReal;
                    re[right] = re[left] - wRe;
                    im[right] = im[left] - wIm;
                    re[left] += wRe;
                    im[left] += wIm;
                    var next = twiddleReal * wTimesCos - twiddleImaginary * wTimesSin;
                    twiddleImaginary = twiddleReal * wTimesSin + twiddleImaginary * wTimesCos;
                    twiddleReal = next;
                }
            }
        }
    }
}
