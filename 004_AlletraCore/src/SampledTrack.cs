namespace Alletra.Core;

/// <summary>
/// Pre-baked scalar track. The editor bakes the spring once per input change (e.g. at 240Hz)
/// and linearly interpolates at any absolute time. No spring integration runs at render time.
/// </summary>
public sealed class SampledTrack
{
    public const double Rate = 240.0;   // samples per second

    private readonly double[] values;

    public SampledTrack(double[] values) => this.values = values;

    public double At(double t)
    {
        if (values.Length == 0) return 0;
        double f = Math.Max(0, t * Rate);
        int i = (int)Math.Min(f, int.MaxValue - 1);
        if (i >= values.Length - 1) return values[^1];
        double a = f - i;
        return values[i] * (1 - a) + values[i + 1] * a;
    }
}
