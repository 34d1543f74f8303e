namespace Alletra.Core;

/// <summary>
/// Turns click times into zoom ranges running from 0.3 s before to 2.5 s after each click, trimmed
/// before the end. Ranges of 0.2 s or less are dropped, and clicks in the last second are ignored.
/// </summary>
public static class ZoomPlanner
{
	public const double Before = .30, After = 2.5, MergeGap = 2.5, IgnoreTail = 1, EndMargin = .8;

	public static List<ZoomRange> AutoZooms(IEnumerable<ClickEvent> events, double duration, double scale = 2)
	{
		var times = events.Select(e => e.T).Where(t => t >= 0 && t < duration - IgnoreTail).OrderBy(t => t);
		var result = new List<ZoomRange>();
		foreach (double time in times)
		{
			double start = Math.Max(0, time - Before), end = Math.Min(duration - EndMargin, time + After);
			if (end <= start + .2) continue;
			// With a 10 s recording, clicks at 1 and 3 give [0.7, 3.5]; the second starts at 2.7,
			// within the gap, so the range extends to 5.5.
			if (result.Count > 0 && start - result[^1].End <= MergeGap)
				result[^1].End = Math.Max(result[^1].End, end);
			else result.Add(new() { Start = start, End = end, Scale = scale, Mode = ZoomMode.FollowClicks, IsAuto = true });
		}
		return result;
	}
}
