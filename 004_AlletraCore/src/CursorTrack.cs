/*
 * Sorts mouse samples, optionally snaps jitter and removes brief cursor-type flickers, then
 * precomputes a smoothed position at 240 Hz. Raw interpolates the edited samples linearly, while
 * Position reads the smoothed track. The freeze and loop options reshape the target before
 * smoothing, and lastMovedAt supports IdleTime.
 */
namespace Alletra.Core;

public sealed class CursorTrack
{
	public IReadOnlyList<MouseSample> Moves => moves;
	readonly MouseSample[] moves;
	readonly double[] lastMovedAt;
	readonly SampledTrack x;
	readonly SampledTrack y;

	public CursorTrack(IEnumerable<MouseSample> raw, double duration, CursorOptions options)
	{
		moves = raw.OrderBy(m => m.T).ToArray();
		if (options.RemoveShakes && moves.Length > 0)
		{
			// Samples within 3 units of the anchor snap to it; the anchor moves only after a
			// larger jump.
			MouseSample anchor = moves[0];
			for (int i = 0; i < moves.Length; i++)
				if (Hypot(moves[i].X - anchor.X, moves[i].Y - anchor.Y) < 3) { moves[i].X = anchor.X; moves[i].Y = anchor.Y; }
				else anchor = moves[i];
		}
		if (options.OptimizeTypes && moves.Length > 2)
		{
			for (int i = 1; i < moves.Length; i++)
			{
				if (moves[i].Cursor == moves[i - 1].Cursor) continue;
				int j = i; while (j < moves.Length && moves[j].Cursor == moves[i].Cursor) j++;
				double end = j < moves.Length ? moves[j].T : duration;
				// A cursor run shorter than 0.15 s, such as one from 2.00 to 2.10, takes the
				// preceding cursor instead.
				if (end - moves[i].T < 0.15) for (int k = i; k < j; k++) moves[k].Cursor = moves[i - 1].Cursor;
				// Skips to the end of the run just handled.
				i = j - 1;
			}
		}
		lastMovedAt = new double[moves.Length];
		double lastMove = 0;
		for (int i = 0; i < moves.Length; i++)
		{
			// Steps of 0.5 units or less do not count as movement.
			if (i > 0 && Hypot(moves[i].X - moves[i - 1].X, moves[i].Y - moves[i - 1].Y) > 0.5) lastMove = moves[i].T;
			lastMovedAt[i] = lastMove;
		}
		Point first = Interpolate(moves, 0);
		double? freezeAt = options.StopBeforeEnd > 0 ? Math.Max(0, duration - options.StopBeforeEnd) : null;
		// The loop option blends the cursor back to its first position, starting 1.2 s before the
		// end and finishing 1 s later.
		double? loopFrom = options.Loop ? Math.Max(0, duration - 1.2) : null;

		int n = (int)(duration * 240) + 2;
		double[] xs = new double[n], ys = new double[n];
		var a = new Spring(first.X);
		var b = new Spring(first.Y);
		for (int i = 0; i < n; i++)
		{
			double t = i / 240.0;
			Point target = At(t);
			if (options.Spring is { } smooth)
			{
				// Two half-steps keep the spring stable at high tensions.
				for (int k = 0; k < 2; k++) { a.Step(target.X, 1 / 480.0, smooth); b.Step(target.Y, 1 / 480.0, smooth); }
			}
			else { a.Value = target.X; b.Value = target.Y; }
			xs[i] = a.Value;
			ys[i] = b.Value;
		}
		x = new SampledTrack(xs);
		y = new SampledTrack(ys);

		Point At(double t)
		{
			double u = freezeAt is { } f ? Math.Min(t, f) : t;
			var p = Interpolate(moves, u);
			if (loopFrom is { } from && t > from)
			{
				double k = MathX.Smoothstep(Math.Min(1, (t - from) / 1));
				p = new Point(p.X + (first.X - p.X) * k, p.Y + (first.Y - p.Y) * k);
			}
			return p;
		}
	}

	public Point Position(double t) => new(x.At(t), y.At(t));

	public Vector Velocity(double t)
	{
		// Central difference over ±1/60 s on the smoothed track.
		Point a = Position(t - 1 / 60.0), b = Position(t + 1 / 60.0);
		return new Vector((b.X - a.X) / (2 / 60.0), (b.Y - a.Y) / (2 / 60.0));
	}
	public Point Raw(double t) => Interpolate(moves, t);
	/// <summary>
	/// Before the first sample, the first cursor id is returned; with no samples, -1 is returned.
	/// </summary>
	public int CursorId(double t) => Index(moves, t) is { } i ? moves[i].Cursor : moves.Length == 0 ? -1 : moves[0].Cursor;
	public double IdleTime(double t) => Index(moves, t) is { } i ? t - lastMovedAt[i] : 0;

	static int? Index(MouseSample[] moves, double t)
	{
		// Binary search for the last sample with T ≤ t.
		int lo = 0, hi = moves.Length - 1, result = -1;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2;
			if (moves[mid].T <= t) { result = mid; lo = mid + 1; }
			else hi = mid - 1;
		}
		return result < 0 ? null : result;
	}

	static Point Interpolate(MouseSample[] moves, double t)
	{
		if (moves.Length == 0) return Point.Zero;
		if (Index(moves, t) is not { } i) return moves[0].Position;
		var a = moves[i];
		if (i + 1 >= moves.Length) return a.Position;
		var b = moves[i + 1];
		// Two samples at the same time give k = 0 instead of dividing by zero.
		double k = b.T - a.T > 0 ? (t - a.T) / (b.T - a.T) : 0;
		return new Point(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k);
	}

	internal static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);
}
