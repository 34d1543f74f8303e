/*
 * Renders a fixed 32-bar stereo track into two float buffers in three passes. Drum hits and fills
 * are mixed in by onset time through the local Add helper. A per-sample loop then layers pad, bass
 * and an arpeggio with echo. Last comes a tanh soft clip and peak normalization. The section table
 * decides per bar which layers play, and one shared xorshift state feeds all noise, so the result
 * depends on call order and is identical on every run. The file also holds a small exception type
 * that carries an optional code.
 */
namespace Alletra.Core;

using static Synth;

/// <summary>Procedural Alletra drive-in music: kick, claps and hats, a rolling bass, a chord pad and an arpeggio
/// with a ping-pong echo, plus riser fills into the drops.
/// </summary>
public static class MusicSynth
{
    // ---------------- Alletra drive-in music ----------------

    private static readonly double[][] Chords = { new[] { 57.0, 60, 64, 69 }, new[] { 53.0, 57, 60, 65 }, new[] { 48.0, 52, 55, 60 }, new[] { 55.0, 59, 62, 67 } };
    /// <summary>
    /// One bass note per chord, indexed by bar modulo 4 just like Chords.
    /// </summary>
    private static readonly double[] Roots = { 45.0, 41, 36, 43 };
    /// <summary>
    /// Bars run from From up to but not including To; Hats 1 gives two hats per beat and 2 gives
    /// four; Pad and Arp are gains, and 0 disables them.
    /// </summary>
    private readonly record struct Section(int From, int To, bool Kick, bool Clap, int Hats, bool Bass, double Pad, double Arp, bool Open);
    /// <summary>
    /// Maps note 69 to 440 Hz and note 81 to 880 Hz.
    /// </summary>
    private static double Hz(double midi) => 440.0 * Math.Pow(2, (midi - 69) / 12.0);

    public static Stereo LaunchDrive(double bpm = 122)
    {
        const int sr = 44100;
        // At 122 bpm a bar is about 1.967 s, so 32 bars plus a 2 s tail is about 64.95 s.
        var beat = 60.0 / bpm; var bar = beat * 4; var dur = 32 * bar + 2.0;
        int n = (int)(dur * sr); var L = new float[n]; var R = new float[n];
        var sections = new[] {
            new Section(0, 4, false, false, 0, false, 0.7, 0.35, false), new Section(4, 8, false, true, 1, false, 0.8, 0.6, false),
            new Section(8, 16, true, true, 2, true, 1, 0.8, true), new Section(16, 20, false, false, 1, false, 0.9, 0.9, false),
            new Section(20, 24, true, true, 1, false, 0.85, 0.7, false), new Section(24, 32, true, true, 2, true, 1, 1.0, true) };
        ulong seed = 0x9E3779B97F4A7C15UL;
        // Bars that no range covers fall back to the last section.
        Section SectionAt(int b) => sections.FirstOrDefault(s => b >= s.From && b < s.To, sections[^1]);
        // Returns values in [-1, 1) in steps of 0.0001; every percussion call advances the same
        // seed.
        double Noise() { seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17; return (seed % 20000) / 10000.0 - 1.0; }
        void Add(double at, double len, float gain, float pan, Func<double, double> f)
        {
            int start = (int)(at * sr); int len2 = (int)(len * sr);
            // A positive pan only lowers the left gain and a negative pan only lowers the right,
            // so -0.25 keeps left at 1 and right at 0.75.
            for (int i = 0; i < len2 && start + i < n; i++) { float v = (float)f(i / (double)sr) * gain; L[start + i] += v * (1 - Math.Max(0, pan)); R[start + i] += v * (1 + Math.Min(0, pan)); }
        }
        // The phase derivative is 48 + 110·e^(-38x) Hz, so the pitch falls from 158 Hz toward 48
        // Hz; a short noise click sits on the attack.
        double Kick(double x) { double ph = 2 * Math.PI * (48 * x + 110 / 38.0 * (1 - Math.Exp(-x * 38.0))); return Math.Tanh(1.6 * Math.Sin(ph) * Math.Exp(-x * 7.5)) + Noise() * Math.Exp(-x * 420) * 0.25; }
        // Pitch falls from 74 Hz toward 34 Hz with a slow decay, used as the hit on each drop.
        double Boom(double x) { double v = Math.Sin(2 * Math.PI * (34 * x + 10 * (1 - Math.Exp(-x * 4.0)))) * Math.Exp(-x * 1.6); return Math.Tanh(1.4 * v) + Noise() * Math.Exp(-x * 9) * 0.35; }
        double Clap(double x, ref double clapLp)
        {
            // Three bursts start at 0, 11 and 22 ms, and the last one decays far more slowly to
            // form the tail.
            double bursts = 0; if (x >= 0) bursts += Math.Exp(-x * 120); if (x >= 0.011) bursts += Math.Exp(-(x - 0.011) * 120); if (x >= 0.022) bursts += Math.Exp(-(x - 0.022) * 18);
            double nz = Noise(); clapLp += 0.35 * (nz - clapLp); double t = Math.Sin(2 * Math.PI * 210 * x) * Math.Exp(-x * 40) * 0.3;
            return (nz - clapLp * 0.6) * bursts * 0.8 + t;
        }
        for (int bi = 0; bi < 32; bi++) {
            var S = SectionAt(bi);
            for (int sub = 0; sub < 4; sub++) {
                double st = bi * bar + sub * beat;
                if (S.Kick) Add(st, 0.42, 0.95f, 0, Kick);
                // The filter state is fresh for each clap because Add calls the closure
                // immediately, sample by sample.
                if (S.Clap && (sub == 1 || sub == 3)) { double clapLp = 0; Add(st, 0.35, 0.42f, 0, x => Clap(x, ref clapLp)); }
                // Subtracting the previous noise sample high-passes it; odd subdivisions are
                // louder and hats alternate left and right.
                if (S.Hats > 0) { int hn = S.Hats == 2 ? 4 : 2; for (int h = 0; h < hn; h++) { double hs = st + h * beat / hn; double hv = h % 2 == 1 ? 1.0 : 0.55; double h2 = 0; Add(hs, 0.06, (float)(0.16 * hv), h % 2 == 0 ? -0.25f : 0.25f, x => { double rn = Noise(); double o = rn - h2; h2 = rn; return o * Math.Exp(-x * 70); }); } if (S.Open) { double oh = 0; Add(st + beat / 2, 0.28, 0.11f, 0.15f, x => { double rn = Noise(); double o = rn - oh; oh = rn; return o * Math.Exp(-x * 11); }); } }
            }
        }
        foreach (int fill in new[] { 8, 24 }) {
            // Each riser fills the two bars before bars 8 and 24, where the boom lands.
            double fillStart = (fill - 2) * bar;
            double fillLen = 2 * bar, least = 0;
            // The noise filter coefficient rises from 0.01 to 0.51 and the sine sweeps from 200 to
            // 1100 Hz while the level ramps in by p^1.6.
            Add(fillStart, fillLen, .5f, 0, x => { double p = x / fillLen; double fc = .01 + .5 * Math.Pow(p, 2.2); least += fc * (Noise() - least); return (least * 1.4 + Math.Sin(2 * Math.PI * (200 + 900 * p * p) * x) * .15) * Math.Pow(p, 1.6); });
            Add(fill * bar, 2.4, .85f, 0, Boom);
        }
        // hb holds oscillator phases: slots 0–19 for the pad, 30–31 for the bass and 32 for the
        // arp. The echo buffers last three quarters of a beat.
        var ms = new double[2]; var mm = new double[2]; var hb = new double[40]; var echoL = new float[(int)(beat * .75 * sr)]; var echoR = new float[echoL.Length]; double gg = 0;
        int[] pat = { 0, 2, 1, 3, 2, 1, 3, 2 };
        for (int i = 0; i < n; i++) {
            // The 2 s tail past bar 32 is clamped to bar 31.
            double t = i / (double)sr; int bi = Math.Min(31, (int)(t / bar)); var S = SectionAt(bi);
            // The outro fades linearly to 0 over the tail; in kick sections duck drops to 0.3 on
            // each beat and recovers.
            double lt = t - bi * bar; double bt = lt % beat; double outro = t > 32 * bar ? Math.Max(0, 1 - (t - 32 * bar) / 2) : 1.0; double duck = S.Kick ? 1 - .7 * Math.Exp(-bt * 9) : 1; var c = Chords[bi % 4];
            double dl = 0, drr = 0;
            if (S.Pad > 0) {
                var m = new double[2]; int vi = 0;
                // 4 notes × 5 detunings give 20 sawtooths, alternately summed into left and right.
                foreach (double note in c) foreach (double det in new[] { -.11, -.04, 0, .05, .12 }) { hb[vi] = (hb[vi] + Hz(note + det) / sr) % 1; m[vi % 2] += hb[vi] * 2 - 1; vi++; }
                double padA = .04 + .05 * (S.Kick ? 1 : .5) + .02 * Math.Sin(t * .7);
                for (int j = 0; j < 2; j++) { ms[j] += padA * (m[j] - ms[j]); mm[j] += padA * (ms[j] - mm[j]); }
                // The pad fades in over the first 0.4 s of every bar.
                double attack = Math.Min(1, lt / .4); dl += mm[0] * .06 * S.Pad * duck * attack; drr += mm[1] * .06 * S.Pad * duck * attack;
            }
            if (S.Bass) {
                double BeatLen = beat / 2, local = lt % BeatLen, freq = Hz(Roots[bi % 4]);
                hb[30] = (hb[30] + freq / sr) % 1; hb[31] = (hb[31] + freq * 1.004 / sr) % 1;
                double wob = hb[30] * 2 - 1 + (hb[31] * 2 - 1) * .6; double dk = Math.Exp(-local * 6) * .7 + .3;
                // The filter coefficient decays from 0.16 to 0.04 within each eighth note,
                // darkening each bass note.
                double dt = .04 + .12 * Math.Exp(-local * 14);
                gg += dt * (wob - gg);
                double pulse = Math.Sin(2 * Math.PI * hb[30]);
                var o = (Math.Tanh(gg * 1.6) * .16 + pulse * .14) * dk * duck;
                dl += o; drr += o;
            }
            double arpeg = 0;
            if (S.Arp > 0) {
                // Sixteen steps per bar cycle through the eight-step pattern, one octave above the
                // chord tones.
                double ad = beat / 4; int step = (int)(lt / ad); double at = lt - step * ad; double f = Hz(Chords[bi % 4][pat[step % 8]] + 12);
                hb[32] = (hb[32] + f / sr) % 1; arpeg = (Math.Sin(2 * Math.PI * hb[32]) + .35 * Math.Sin(4 * Math.PI * hb[32]) + .12 * Math.Sin(6 * Math.PI * hb[32])) * Math.Exp(-at * 22) * .07 * S.Arp * (.75 + .25 * duck);
            }
            int ei = i % echoL.Length; float el = echoL[ei], er = echoR[ei];
            // Ping-pong echo: left echo feeds the right buffer and right echo feeds the left at
            // 0.42, so repeats bounce across sides.
            echoL[ei] = (float)arpeg + er * .42f; echoR[ei] = el * .42f;
            dl += arpeg + el * .55;
            drr += arpeg * .8 + er * .75;
            L[i] += (float)(dl * outro); R[i] += (float)(drr * outro);
        }
        // The small floor keeps the gain division finite on silence.
        float peak = .001f;
        for (int i = 0; i < n; i++) { L[i] = (float)Math.Tanh(L[i] * 1.15); R[i] = (float)Math.Tanh(R[i] * 1.15); peak = Math.Max(peak, Math.Max(Math.Abs(L[i]), Math.Abs(R[i]))); }
        // Scales the clipped mix so its loudest sample reaches 0.89.
        float g2 = .89f / peak; for (int i = 0; i < n; i++) { L[i] *= g2; R[i] *= g2; }
        return new(L, R);
    }
}

/// <summary>A single exception type that carries both a message and an optional failure code, so <c>when</c>
/// clauses can match on the code.
/// </summary>
public sealed class BillingFailure(string message, string? code = null) : Exception(message)
{
    /// <summary>The failure code, or null when none was given.</summary>
    public string? Code => code;
}
