using System.Text;

namespace Alletra.Core;

/// <summary>
/// Procedural audio: every cue is synthesised from oscillators and envelopes at runtime —
/// nothing ships as an audio file. Pure C#, no deps.
/// All signals are deterministic pure functions of time, rendered offline into a stereo buffer
/// and written out as 16-bit WAV.
/// </summary>
public static class Synth
{
	public const double Rate = 44100;

	public readonly record struct Stereo(float[] L, float[] R);

	private static Stereo Buffer(double length)
	{
		// Length in seconds is truncated to whole samples, e.g. 0.5 s gives 22050 samples per
		// channel.
		int n = (int)(length * Rate);

		return new(new float[n], new float[n]);
	}

	private static double Noise(int i)
	{
		// This is a hash of the sample index, not a stateful generator, so the same index always
		// yields the same value and every render is repeatable.
		double v = Math.Sin(i * 12.9898 + 4.1414) * 43758.5453;

		// Keeping only the fractional part gives a value in [0,1), which is then mapped into
		// [-1,1).
		return (v - Math.Floor(v)) * 2 - 1;
	}

	/// <summary>The sound families (default: shared mono in every channel). Returns the rendered stereo buffer.</summary>
	public static Stereo Effect(string id, double length)
	{
		var b = Buffer(length);
		int n = b.L.Length;
		double lp = 0, lp2 = 0;

		for (int i = 0; i < n; i++)
		{
			double t = i / Rate, p = t / length, s = 0;

			switch (id)
			{
				case "whoosh":
				{
					double env = Math.Sin(Math.PI * Math.Min(1, p * 1.1)) * Math.Exp(-p * 0.8);
					double cut = 0.02 + 0.25 * Math.Sin(Math.PI * p);
					// Two chained one-pole low-passes on noise. A cutoff coefficient that rises
					// mid-sound makes the rush brighter at its peak.
					lp += cut * (Noise(i) - lp);
					lp2 += cut * (lp - lp2);
					s = lp2 * env * 2.4;
					b.L[i] = (float)(s * (1 - p));
					b.R[i] = (float)(s * p); // air movement: a little motion from one side to the other

					// Continue skips the shared mono write below, keeping this cue's pan from left
					// to right.
					continue;
				}

				case "swoosh-up":
				{
					double env = Math.Pow(p, 1.6) * (p < 0.92 ? 1 : (1 - p) / 0.08);
					double cut = 0.01 + 0.3 * p * p; // brighter as it rises
					lp += cut * (Noise(i) - lp);
					s = lp * env * 2 + Math.Sin(2 * Math.PI * (200 + 900 * p * p) * t) * env * 0.18;

					break;
				}

				case "pop":
				{
					double f = 900 * Math.Exp(-t * 30) + 180; // rapid downward pitch drop
					s = Math.Sin(2 * Math.PI * f * t) * Math.Exp(-t * 28) * 0.9;

					break;
				}

				case "ding":
				{
					double f = 1318.5; // E6 fundamental
					s = (Math.Sin(2 * Math.PI * f * t) * 0.5 + Math.Sin(2 * Math.PI * f * 2 * t) * 0.18 + Math.Sin(2 * Math.PI * 3951 * t) * 0.06) * Math.Exp(-t * 3.2);

					break;
				}

				case "success":
				{
					// arpeggio A5 → E6 + a little shimmer
					double tn = Math.Sin(2 * Math.PI * 880 * t) * Math.Exp(-t * 5) * 0.4;
					double tm = Math.Max(0, t - 0.12);
					// The second note enters 120 ms later. tm is clamped so the exponent is never
					// evaluated on negative time.
					double mo = t >= 0.12 ? (Math.Sin(2 * Math.PI * 1318.5 * tm) * 0.45 + Math.Sin(2 * Math.PI * 2637 * tm) * 0.12) * Math.Exp(-tm * 3.5) : 0;
					s = tn + mo;

					break;
				}

				case "click":
				{
					double env = Math.Exp(-t * 180), f = 3000 * 2 * Math.PI;
					s = (Noise(i) * 0.6 + Math.Sin(f * t) * 0.4) * env;

					break;
				}

				case "typing":
				{
					// Keystrokes fall on 0.11 s cells, each offset by a per-cell jitter of 0 to
					// 0.06 s. Samples before that onset stay silent.
					int cell = (int)(t / 0.11);
					double jit = (Noise(cell * 7) + 1) * 0.03;
					double lt = t - cell * 0.11 - jit;
					if (lt > 0)
					{
						double f = 1800 + 400 * Noise(cell);
						s = (Noise(i) * 0.5 + Math.Sin(2 * Math.PI * f * lt) * 0.3) * Math.Exp(-lt * 160) * 0.8;
					}

					break;
				}

				case "impact":
				{
					double f = 55 + 90 * Math.Exp(-t * 8);
					double body = Math.Sin(2 * Math.PI * f * t) * Math.Exp(-t * 2.4);
					lp += 0.05 * (Noise(i) - lp);
					s = body * 0.95 + lp * Math.Exp(-t * 6) * 1.2;

					break;
				}

				case "shutter":
				{
					double click = Noise(i) * Math.Exp(-t * 90);
					double tn = Math.Max(0, t - 0.12);
					double burst = t >= 0.12 ? Noise(i + 999) * Math.Exp(-tn * 70) * 0.6 : 0;
					s = click * 0.7 + burst;

					break;
				}

				case "sparkle":
				{
					double[] notes = [2093, 2637, 3136, 3951, 4186]; // C7 E7 G7 B7 C8
					for (int k = 0; k < notes.Length; k++)
					{
						double st = Math.Max(0, t - k * 0.07);
						if (t < k * 0.07)
							continue;
						s += Math.Sin(2 * Math.PI * notes[k] * st) * Math.Exp(-st * 6) * 0.16;
					}

					break;
				}

				case "notify":
				{
					// B5 then F#6
					double mo = Math.Sin(2 * Math.PI * 987.8 * t) * Math.Exp(-t * 9) * 0.45;
					double tm = Math.Max(0, t - 0.1);
					s = mo + (t >= 0.1 ? Math.Sin(2 * Math.PI * 1480 * tm) * Math.Exp(-tm * 7) * 0.4 : 0);

					break;
				}

				case "error":
				{
					// descending third + slight buzz
					double env = Math.Exp(-t * 7);
					double mo = (Math.Sin(2 * Math.PI * 330 * t) + 0.3 * Math.Sin(2 * Math.PI * 660 * t)) * env * 0.4;
					double tm = Math.Max(0, t - 0.16);
					s = mo + (t >= 0.16 ? (Math.Sin(2 * Math.PI * 262 * tm) + 0.3 * Math.Sin(2 * Math.PI * 524 * tm)) * Math.Exp(-tm * 6) * 0.4 : 0);

					break;
				}
			}

			b.L[i] = b.R[i] = (float)s;
		}

		return b;
	}

	/// <summary>
	/// Standard MIDI note-to-frequency conversion, with note 69 at 440 Hz. For example, note 57
	/// gives 220 Hz.
	/// </summary>
	private static double Midi(double n) => 440 * Math.Pow(2, (n - 69) / 12);

	/// <summary>
	/// Looping background library. Each bed is a distinct vibe: tempo differs a lot
	/// (launch is an up-tempo ~2 beats/sec, lofi a slow ~1.25/sec). Boundaries are
	/// seam-clean at any tempo so the background loop stays seamless.
	/// </summary>
	public static Stereo Music(string id, double length)
	{
		var b = Buffer(length);
		int n = b.L.Length;

		var (bpm, chords, kind) = id switch
		{
			"bed-launch" => (118.0, new[] { new double[] { 57, 64, 69, 72 }, new double[] { 53, 60, 65, 69 }, new double[] { 48, 55, 60, 64 }, new double[] { 55, 62, 67, 71 } }, 1),
			"bed-lofi" => (75.0, new[] { new double[] { 50, 57, 60, 65 }, new double[] { 55, 62, 65, 69 }, new double[] { 48, 55, 59, 64 }, new double[] { 52, 59, 62, 67 } }, 2),
			"bed-bright" => (100.0, new[] { new double[] { 48, 55, 60, 64 }, new double[] { 55, 62, 67, 71 }, new double[] { 57, 64, 69, 72 }, new double[] { 53, 60, 65, 69 } }, 3),
			_ => (80.0, new[] { new double[] { 48, 55, 62, 64 }, new double[] { 45, 52, 59, 60 }, new double[] { 41, 48, 55, 57 }, new double[] { 43, 50, 57, 59 } }, 0) // warm ambient — gentle drift
		};

		double beat = 60 / bpm, bar = beat * 4, lp = 0;
		int[] arp = [0, 2, 1, 3, 2, 1, 3, 2]; // interval indexes into the chord (8th-notes)

		for (int i = 0; i < n; i++)
		{
			double t = i / Rate;
			// Bar index selects the chord, and the modulo wraps it through the four-chord cycle.
			var chord = chords[(int)(t / bar) % chords.Length];
			double local = t % bar, lb = t % beat;
			int step = (int)(local / beat);

			double pl = 0, pr = 0;

			// warm pad — a little louder on the ambient bed
			double pad = 0;
			for (int j = 0; j < chord.Length; j++)
			{
				double f = Midi(chord[j]);
				pad += Math.Sin(2 * Math.PI * f * t) + 0.3 * Math.Sin(2 * Math.PI * f * 2.003 * t) + 0.12 * Math.Sin(2 * Math.PI * f * 3 * t + j);
			}

			// Low-passing the summed pad softens the upper partials. The 2.003 multiplier slightly
			// detunes the octave to add beating.
			lp += 0.08 * (pad - lp);
			double swell = 0.6 + 0.4 * Math.Sin(Math.PI * local / bar); // slow in/out per bar
			double level = kind == 0 ? 0.055 : 0.032;
			pl += lp * level * swell;
			pr += lp * level * swell * 0.92;

			// gentle music-box plucks on an 8th-note arpeggio
			double half = beat / 2;
			int an = (int)(local / half);
			double at = local % half;
			// Non-lofi beds raise the pluck an octave above the chord tone. Lofi stays at chord
			// pitch and decays more slowly.
			double pf = Midi(chord[arp[an % 8]] + (kind == 2 ? 0 : 12));
			double pluck = Math.Sin(2 * Math.PI * pf * at) * Math.Exp(-at * (kind == 2 ? 9 : 14)) * (kind == 0 ? 0.09 : 0.07);
			pl += pluck * (an % 2 == 0 ? 1.0 : 0.6);
			pr += pluck * (an % 2 == 0 ? 0.6 : 1.0);

			// beat layers per bed
			if (kind != 0)
			{
				// bass an octave under the root
				double bass = Math.Sin(2 * Math.PI * Midi(chord[0] - 12) * t) * (0.6 + 0.4 * Math.Exp(-lb * 8)) * 0.11;
				pl += bass;
				pr += bass;

				// kick: every beat on launch, every other beat otherwise
				int every = kind == 1 ? 1 : 2;

				if (step % every == 0)
				{
					double f = 50 + 120 * Math.Exp(-lb * 30);
					double kick = Math.Sin(2 * Math.PI * f * lb) * Math.Exp(-lb * 9) * 0.32;
					pl += kick;
					pr += kick;
				}

				if (step % 2 == 1)
				{
					double hat = Noise(i) * Math.Exp(-lb * (kind == 2 ? 16 : 24)) * (kind == 2 ? 0.1 : 0.13);
					pl += hat;
					pr += hat;
				}

				// 8th-note tick, swung on the lofi bed
				double tb = local % half - ((kind == 2 && an % 2 == 1) ? half * 0.16 : 0);

				if (tb > 0)
				{
					double h = Noise(i * 3) * Math.Exp(-tb * 90) * 0.04;
					pl += h * 0.8;
					pr += h;
				}
			}

			if (kind == 2)
			{
				// lofi crackle: occasional pops over a soft hiss
				if (Noise(i * 13) > 0.9992)
				{
					pl += 0.08;
					pr += 0.08;
				}
				double rain = Noise(i * 5) * 0.004; // gentle white hush
				pl += rain;
				pr += rain;
			}

			b.L[i] = (float)pl;
			b.R[i] = (float)pr;
		}

		// exact seam: ramp the first 20ms in and the last 20ms out so both ends of the loop
		// meet at zero (no jump at the seam).
		int ramp = 882; // ~20ms

		for (int i = 0; i < ramp && i < n; i++)
		{
			float f = i / (float)ramp;
			b.L[i] *= f;
			b.R[i] *= f;
			b.L[n - 1 - i] *= f;
			b.R[n - 1 - i] *= f;
		}

		return b;
	}

	/// <summary>Float buffer → 16-bit PCM WAV (peak-normalised).</summary>
	public static byte[] Wav(Stereo s)
	{
		int n = s.L.Length;
		float peak = 0.001f;

		for (int i = 0; i < n; i++)
			peak = Math.Max(peak, Math.Max(Math.Abs(s.L[i]), Math.Abs(s.R[i])));

		// Gain brings the loudest sample to 0.89 of full scale. The 0.001 floor on peak caps the
		// gain near 890 for silent input and avoids dividing by zero.
		float g = 0.89f / peak;

		using var ms = new MemoryStream(44 + n * 4);
		using var bw = new BinaryWriter(ms);

		bw.Write(Encoding.ASCII.GetBytes("RIFF"));
		// RIFF size is the whole file minus the 8-byte RIFF header: 36 header bytes plus 4 bytes
		// per stereo frame (2 channels × 2 bytes).
		bw.Write((uint)(36 + n * 4));
		bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
		bw.Write(16u);
		bw.Write((ushort)1);
		bw.Write((ushort)2);
		bw.Write((uint)Rate);
		// Byte rate is 44100 × 4 = 176400 bytes per second. The next field is the 4-byte block
		// align of one frame.
		bw.Write((uint)(Rate * 4));
		bw.Write((ushort)4);
		bw.Write((ushort)16);
		bw.Write(Encoding.ASCII.GetBytes("data"));
		bw.Write((uint)(n * 4));

		for (int i = 0; i < n; i++)
		{
			// Scaling by 32000 rather than 32767 leaves a small margin, and the clamp keeps the
			// cast inside the short range.
			bw.Write((short)(Math.Clamp(s.L[i] * g, -1f, 1f) * 32000));
			bw.Write((short)(Math.Clamp(s.R[i] * g, -1f, 1f) * 32000));
		}

		return ms.ToArray();
	}
}
