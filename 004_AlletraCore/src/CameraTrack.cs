/*
 * Precomputes the camera's zoom and centre at 240 samples per second by driving three springs
 * (scale, x, y) toward a target chosen for each sample, then stores the results in SampledTrack so
 * State(t) only reads them back. The target comes from the zoom range covering t: either a fixed
 * point, or cursor clusters computed once per range id. Outside ranges the camera stays centred,
 * or follows the cursor through a dead zone when keepZoomedIn is set. Clamp keeps the view inside
 * the stage, and entering or leaving an instant range resets the springs so they jump.
 */
namespace Alletra.Core;

public sealed class CameraTrack
{
	readonly SampledTrack scale, fx, fy;

	public CameraTrack(IEnumerable<ZoomRange> zooms, CursorTrack cursor, CanvasLayout layout, double duration, SpringParams spring, bool keepZoomedIn = false)
	{
		// Two extra samples past the end: a 1 s duration gives 242 samples covering t = 0 to about
		// 1.004.
		int n = (int)(duration * 240) + 2;
		var ranges = zooms.OrderBy(z => z.Start).ToArray();
		var bounds = layout.Frame;
		// Scale at which the frame fills the stage. For example, a frame of 0.8 by 0.9 gives
		// max(1.25, 1.11) = 1.25.
		double fitness = keepZoomedIn ? Math.Max(1 / bounds.Width, 1 / bounds.Height) : 1;
		Rect stageBounds = keepZoomedIn ? bounds : Rect.Unit;
		var sScale = new Spring(fitness);
		Spring sx = new(.5), sy = new(.5);
		Point? follow = null;
		var clusters = new List<(double Time, Point Position)>();
		Guid? cachedZoom = null;
		ZoomRange? previousRange = null;
		var vs = new double[n]; var vx = new double[n]; var vy = new double[n];

		for (int i = 0; i < n; i++)
		{
			double t = i / 240.0, scale = fitness;
			Point desired = new(.5, .5);
			var range = Array.Find(ranges, z => t >= z.Start && t < z.End);
			if (range is not null)
			{
				// Scale never drops below fitness; with keepZoomedIn, a range's scale is taken
				// relative to fitness.
				scale = Math.Max(fitness, range.Scale * (keepZoomedIn ? fitness : 1));
				if (range.Mode == ZoomMode.Fixed) desired = layout.CanvasPoint(new Point(range.Point.X * layout.AreaSize.Width, range.Point.Y * layout.AreaSize.Height));
				else
				{
					// Clusters are rebuilt only when the active range id changes, and are reused
					// for every sample inside that range.
					if (cachedZoom != range.Id) { clusters = Clusters(range, cursor, layout.AreaSize, range.Scale); cachedZoom = range.Id; }
					// FindLastIndex returns -1 when t precedes all clusters, so Math.Max falls
					// back to the first cluster.
					int k = Math.Max(0, clusters.FindLastIndex(c => c.Time <= t));
					desired = layout.CanvasPoint(clusters.Count > 0 ? clusters[k].Position : cursor.Raw(t));
				}
			}
			else if (keepZoomedIn) desired = DeadZone(ref follow, layout.CanvasPoint(cursor.Raw(t)), scale);

			desired = Clamp(desired, scale, stageBounds);
			// When entering or leaving an instant range, new springs are created at the target so
			// the camera cuts instead of easing.
			if (range?.Id != previousRange?.Id && (range?.IsInstant == true || previousRange?.IsInstant == true))
			{
				sScale = new Spring(scale); sx = new Spring(desired.X); sy = new Spring(desired.Y);
			}
			previousRange = range;
			// Four substeps of 1/960 s make up each 1/240 s sample.
			for (int k = 0; k < 4; k++)
			{
				sScale.Step(scale, 1 / 960.0, spring);
				sx.Step(desired.X, 1 / 960.0, spring);
				sy.Step(desired.Y, 1 / 960.0, spring);
			}
			// Even if the spring undershoots below 1, the scale is floored at 1, and the position
			// is clamped again with that final scale.
			double clamped = Math.Max(1, sScale.Value);
			var p = Clamp(new Point(sx.Value, sy.Value), clamped, stageBounds);
			vs[i] = clamped; vx[i] = p.X; vy[i] = p.Y;
		}
		scale = new SampledTrack(vs);
		fx = new SampledTrack(vx);
		fy = new SampledTrack(vy);
	}

	public (double Scale, Point Follow) State(double t) => (scale.At(t), new Point(fx.At(t), fy.At(t)));

	internal static List<(double Time, Point Position)> Clusters(ZoomRange z, CursorTrack cursor, Size area, double scale)
	{
		// The seed point is the cursor 0.05 s before the range starts. After it, 60 Hz samples are
		// kept only after moving at least 10 units from the last kept point.
		var selected = new List<(double, Point)> { (z.Start, cursor.Raw(Math.Max(0, z.Start - .05))) };
		const double dt = 1 / 60.0;
		for (double t = z.Start; t < z.End; t += dt)
		{
			var p = cursor.Raw(t); var last = selected[^1].Item2;
			if (CursorTrack.Hypot(p.X - last.X, p.Y - last.Y) >= 10) selected.Add((t, p));
		}
		// Half the visible area at this scale. For example, 1920×1080 at scale 2 gives w = 480 and
		// h = 270.
		double w = area.Width / Math.Max(scale, 1) / 2, h = area.Height / Math.Max(scale, 1) / 2;
		var result = new List<(double, Point)>();
		var group = new List<(double, Point)>();
		void Flush(double end)
		{
			if (group.Count == 0) return;
			// Weight by hold time, not sample count: the centroid belongs to what
			// the cursor dwells on.
			double wx = 0, wy = 0, dwell = 0;
			for (int k = 0; k < group.Count; k++)
			{
				double until = k + 1 < group.Count ? group[k + 1].Item1 : end;
				// Each point weighs at least one step, so dwell is never zero and the division
				// cannot fail.
				double d = Math.Max(dt, until - group[k].Item1);
				wx += group[k].Item2.X * d; wy += group[k].Item2.Y * d; dwell += d;
			}
			// The cluster is timed at its first point, so the camera moves to it when the cursor
			// arrives there.
			result.Add((group[0].Item1, new Point(wx / dwell, wy / dwell)));
		}
		Rect? rect = null;
		foreach (var item in selected)
		{
			Rect next = rect?.Union(item.Item2) ?? new Rect(item.Item2.X, item.Item2.Y, 0, 0);
			// A point that would stretch the group's bounding box past w or h closes the group and
			// starts a new one. The Count check makes the first point always join.
			if (group.Count > 0 && (next.Width > w || next.Height > h)) { Flush(item.Item1); group = [item]; rect = new Rect(item.Item2.X, item.Item2.Y, 0, 0); }
			else { group.Add(item); rect = next; }
		}
		Flush(z.End);
		return result;
	}

	static Point DeadZone(ref Point? follow, Point p, double scale)
	{
		// Zone is the half-width of the view. The follow point moves only when the cursor strays
		// more than half of that; at scale 2 the threshold is 0.125.
		double zone = .5 / scale;
		// On first use, follow is seeded with the current point.
		var cur = follow ?? (follow = p).Value;
		if (Math.Abs(p.X - cur.X) > zone * .5 || Math.Abs(p.Y - cur.Y) > zone * .5) follow = p;
		return follow.Value;
	}

	internal static Point Clamp(Point p, double scale, Rect bounds)
	{
		// When the bounds are narrower than the view (lo > hi), the value is centred instead of
		// clamped.
		static double C(double v, double lo, double hi) => lo > hi ? (lo + hi) / 2 : Math.Min(Math.Max(v, lo), hi);
		// At scale 2 within the unit rect, the centre is kept in [0.25, 0.75].
		double margin = .5 / scale;
		return new Point(C(p.X, bounds.MinX + margin, bounds.MaxX - margin), C(p.Y, bounds.MinY + margin, bounds.MaxY - margin));
	}
}
