namespace Alletra.Core;

/// <summary>
/// Maps x in [0,1] through named easing curves and evaluates keyframe tracks. The ease on each key
/// shapes the segment that ends at that key, and values before the first key or after the last hold
/// flat.
/// </summary>
public static class MEaseMath
{
	public static double At(this MEase ease, double x)
	{
		x = Math.Min(1, Math.Max(0, x));
		// The default arm, Hold included, stays at 0 until x reaches 1.
		return ease switch
		{
			MEase.Linear => x, MEase.OutCubic => 1 - Math.Pow(1 - x, 3),
			MEase.ExpoOut => x < 1 ? 1 - Math.Pow(2, -10 * x) : 1,
			MEase.InOut => x < .5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2,
			MEase.Back => 1 + 2.4 * Math.Pow(x - 1, 3) + 1.4 * Math.Pow(x - 1, 2),
			MEase.Spring => 1 - Math.Exp(-7 * x) * Math.Cos(10.5 * x),
			MEase.Gentle => 1 - Math.Exp(-8 * x) * (1 + 8 * x),
			MEase.In => x * x * x, MEase.Out => Math.Sin(x * Math.PI / 2),
			MEase.Smooth => x * x * (3 - 2 * x),
			MEase.OutBounce => Bounce(x),
			_ => x < 1 ? 0 : 1,
		};
	}

	/// <summary>The standard bounce-out: three falling hops that land at 1.</summary>
	static double Bounce(double x)
	{
		const double n = 7.5625, d = 2.75;
		if (x < 1 / d) return n * x * x;
		if (x < 2 / d) return n * (x -= 1.5 / d) * x + 0.75;
		if (x < 2.5 / d) return n * (x -= 2.25 / d) * x + 0.9375;
		return n * (x -= 2.625 / d) * x + 0.984375;
	}
}

public readonly record struct MKey(double T, double V, MEase Ease = MEase.ExpoOut);

public sealed class MTrack
{
	public List<MKey> Keys { get; }

	public MTrack(double v) => Keys = [new MKey(0, v)];
	public MTrack(IEnumerable<MKey> keys) => Keys = keys.OrderBy(k => k.T).ToList();

	public static MTrack Move(double a, double b, double at, double duration, MEase ease = MEase.ExpoOut)
		=> new MTrack([new MKey(at, a), new MKey(at + duration, b, ease)]);

	public double Value(double t)
	{
		if (Keys.Count == 0) return 0;
		if (t <= Keys[0].T) return Keys[0].V;
		for (int i = 1; i < Keys.Count; i++)
		{
			MKey a = Keys[i - 1], b = Keys[i];
			if (t <= b.T)
			{
				// The 1e-6 floor keeps duplicate key times from dividing by zero.
				double span = Math.Max(1e-6, b.T - a.T);
				return a.V + (b.V - a.V) * b.Ease.At((t - a.T) / span);
			}
		}
		return Keys[^1].V;
	}

	public void Then(double v, double at, double over, MEase ease = MEase.ExpoOut)
	{
		double from = Keys.Count > 0 ? Keys[^1].V : v;
		// Because the ease belongs to the later key, this Hold key keeps the previous value until
		// 'at' before the move begins.
		if (Keys.Count > 0 && Keys[^1].T < at) Keys.Add(new MKey(at, from, MEase.Hold));
		Keys.Add(new MKey(at + over, v, ease));
	}

	public static double Rnd(int i, int salt)
	{
		// Returns the fractional part, so the result lies in [0,1).
		double a = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
		return a - Math.Floor(a);
	}
}
