/*
 * Removes noise from a headerless file of native-endian 32-bit float samples using a sherpa-onnx
 * DPDFNet model that must run at 48 kHz, working one chunk at a time. Each chunk is denoised
 * together with extra audio before and after it. The aligned part is cross-faded with the previous
 * chunk's tail, clamped to [-1, 1] and appended to a ".partial" file, while input and output
 * loudness per hop are recorded. After the loop, a makeup gain is derived from those records and
 * applied in a second pass if it exceeds 1.05. The result then replaces the output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SherpaOnnx;

return Run(args);

static int Run(string[] args)
{
    if (args.Length != 3)
    {
        Console.Error.WriteLine("usage: AlletraDenoise <model> <in> <out>");
        return 2;
    }

    string model = args[0], input = args[1], output = args[2];
    try
    {
        var cfg = new OfflineSpeechDenoiserConfig();
        cfg.Model.Dpdfnet.Model = model;
        cfg.Model.Provider = "cpu";
        // Half the processor count, bounded to 1..4: 12 cores give 4, and 1 core gives 0, which
        // becomes 1.
        cfg.Model.NumThreads = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
        cfg.Model.Debug = 0;
        using var denoiser = new OfflineSpeechDenoiser(cfg);
        if (denoiser.SampleRate != 48000)
        {
            Console.Error.WriteLine("unexpected model sample rate " + denoiser.SampleRate);
            return 3;
        }

        using var src = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        int total = (int)(src.Length / 4);
        // Sizes in samples, where 480 samples are 10 ms at 48 kHz: chunk is 30 s, overlap 20 ms,
        // trailing context ctx 0.5 s and leading context lead 3 s.
        const int chunk = 480 * 3000, overlap = 480 * 2, ctx = 480 * 50, lead = 480 * 300;
        string partial = output + ".partial";
        var losses = new List<(float low, float high)>();
        float peak = 0;
        float[] tail = Array.Empty<float>();
        using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        {
        for (int start = 0; start < total;)
        {
            // For example, with start 1,440,000 and a long file, core is 2,880,000, from is
            // 1,296,000 and to is 2,904,960.
            int core = Math.Min(total, start + chunk), from = Math.Max(0, start - lead), to = Math.Min(total, core + overlap + ctx);
            var raw = ReadFloats(from, to, src, total);
            var audio = denoiser.Run(raw, 48000);
            float[] w = audio.Samples;
            float[] window = new float[to - from];
            // The model output may differ in length from its input, so it is truncated or
            // zero-padded to the window.
            Array.Copy(w, window, Math.Min(w.Length, window.Length));
            audio.Dispose();
            var cur = new float[to - start];
            // Drops the leading context, so cur[0] lines up with sample start.
            Array.Copy(window, start - from, cur, 0, cur.Length);
            // Linear cross-fade: at i = 0 only the previous tail counts, and the weight of the new
            // audio rises by 1/tail.Length per sample.
            for (int i = 0; i < Math.Min(tail.Length, cur.Length); i++) { float f = (float)i / tail.Length; cur[i] = tail[i] * (1 - f) + cur[i] * f; }
            // The next chunk begins at core, so these overlap samples are blended into its first
            // samples.
            int n = core - start; tail = cur.Skip(n).Take(overlap).ToArray();
        var aligned = ReadFloats(start, core, src, total);
        const int hop = 480 * 5;
        // Pairs of (input RMS, output RMS) per 100 ms hop; any remainder shorter than a hop is not
        // measured.
        for (int i = 0; i + hop <= n; i += hop) losses.Add((Rms(aligned, i, hop), Rms(cur, i, hop)));
        byte[] outBuf = new byte[n * 4];
        for (int i = 0; i < n; i++)
        {
            float v = Math.Clamp(cur[i], -1, 1);
            peak = Math.Max(peak, Math.Abs(v));
            BitConverter.TryWriteBytes(outBuf.AsSpan(i * 4), v);
        }
        dst.Write(outBuf);
        start = core; GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        Console.WriteLine("progress " + Math.Min(1.0, (double)start / Math.Max(1, total)).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        }
        }
        // Uses the loudest fifth of hops by input level, with at least one. If no hop was
        // measured, both sums are 0 and gain is 1.
        var active = losses.OrderByDescending(l => l.low).Take(Math.Max(1, losses.Count / 5)).ToList();
        double low = active.Sum(l => l.low), high = active.Sum(l => l.high);
        // Restores input loudness, capped at 2× and at a peak of 0.98. For example, a ratio of 1.5
        // and a peak of 0.8 give min(1.5, 1.225) = 1.225.
        float gain = high > 0 ? (float)Math.Min(Math.Min(low / high, 2), 0.98 / Math.Max(peak, 1e-6)) : 1;
        if (gain > 1.05f)
        {
            string corrected = output + ".gain";
            using (var inFile = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var outFile = new FileStream(corrected, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                byte[] b = new byte[48000 * 4];
                for (int r; (r = inFile.Read(b, 0, b.Length)) > 0;) {
                    for (int o = 0; o + 4 <= r; o += 4) BitConverter.TryWriteBytes(b.AsSpan(o), Math.Clamp(BitConverter.ToSingle(b, o) * gain, -1f, 1f));
                    outFile.Write(b, 0, r);
                }
            }
            // Swaps the boosted file in as the partial file, so the single move below serves both
            // paths.
            File.Delete(partial); File.Move(corrected, partial);
        }
        File.Move(partial, output, true);
        Console.WriteLine("done");
        return 0;
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e.Message);
        return 1;
    }
}

static float[] ReadFloats(int from, int to, FileStream src, int total)
{
    var raw = new float[Math.Max(0, to - from)];
    // A range starting past the end comes back as zeros. A range running past the end is read only
    // up to the end and zero-filled after that.
    if (raw.Length == 0 || from >= total) return raw;
    int n = Math.Min(raw.Length, total - from);
    src.Seek(from * 4L, SeekOrigin.Begin);
    var tmp = new byte[n * 4];
    src.ReadExactly(tmp);
    Buffer.BlockCopy(tmp, 0, raw, 0, tmp.Length);
    return raw;
}

static float Rms(float[] x, int from, int count)
{
    double s = 0;
    for (int i = from; i < from + count; i++) s += x[i] * x[i];
    // Max guards against a count of 0.
    return (float)Math.Sqrt(s / Math.Max(1, count));
}
