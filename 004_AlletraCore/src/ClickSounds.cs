namespace Alletra.Core;

/// <summary>Renders the click the viewer hears.</summary>
public static class ClickSounds
{
    /// <summary>Long enough to carry either sound.</summary>
    public const double Length = 0.06;

    /// <summary>Mono samples at 48 kHz, kept a little below full scale.</summary>
    public static float[] Synthesize(ClickSound sound)
    {
        // 48000 * 0.06 gives 2880 samples.
        var buffer = new float[(int)(48000 * Length)];
        // None yields silence of full length, so callers never meet an empty buffer.
        if (sound == ClickSound.None) return buffer;

        var rng = new Random(7); // the same noise every time, so a re-render is byte-identical
        for (int i = 0; i < buffer.Length; i++)
        {
            double t = i / 48000.0;
            double noise = rng.NextDouble() * 2 - 1;
            double v;
            if (sound == ClickSound.Soft)
            {
                v = Math.Sin(2 * Math.PI * 1400 * t) * Math.Exp(-t * 90) * 0.55
                  + noise * Math.Exp(-t * 600) * 0.25;
            }
            else
            {
                // Zero until 28 ms, so the second tap's envelope begins at its own onset.
                double t2 = Math.Max(0, t - 0.028); // second tap, about half way in
                v = (Math.Sin(2 * Math.PI * 3200 * t) * 0.5 + noise * 0.5) * Math.Exp(-t * 420);
                if (t >= 0.028) v += (Math.Sin(2 * Math.PI * 2600 * t2) * 0.35 + noise * 0.3) * Math.Exp(-t2 * 500);
            }
            // Clamps to -1..1, then scales by 30000/32768 so the peak stays below full scale.
            buffer[i] = (float)(Math.Clamp(v, -1, 1) * 30000 / 32768);
        }
        return buffer;
    }

    /// <summary>Output times of the clicks to draw, in ascending order without repeats, each more than <see cref="Length"/> after the last.</summary>
    public static double[] Times(IEnumerable<ClickEvent> clicks, TimeMap map)
    {
        var times = new List<double>();
        double last = -1;
        // Sorting first lets the overlap check compare only against the previous kept click.
        foreach (var c in clicks.OrderBy(c => c.T))
        {
            var t = map.ToOutput(c.T);
            // Drops clicks that were cut out, overlap the previous click's sound, or would run
            // past the end.
            if (t == null || t.Value <= last + Length || t.Value + Length >= map.Duration) continue;
            times.Add(t.Value);
            last = t.Value;
        }
        return times.ToArray();
    }
}
