using System.Globalization;

namespace Alletra.Core.Film; // alletra.LIBRARY.Film.Production

	/// <summary>Music is placed, never scaled.</summary>
	public sealed class MusicPlan
	{
		public string File { get; set; } = "";
		public BeatGrid Grid { get; set; } = new();
		public double Offset { get; set; }   // film second 0 = this track second Offset
		public double Length { get; set; }
		public List<double> Drops { get; set; } = new(); // film seconds of the strong hits
		public List<(string name, double start, double end)> Sections { get; set; } = new();

		/// <summary>Selects the most important section and maps it to the requested film length.</summary>
		public static MusicPlan Place(string file, BeatGrid grid, double length, bool fromStart)
		{
			// The film length is rounded to whole bars with a floor of 8 bars, so at 120 bpm (bar
			// 2 s) a request of 29 s becomes 15 bars = 30 s, and 5 s becomes 16 s.
			double bar = grid.BeatLength * 4, total = Math.Max(8, (int)Math.Round(length / bar));
			double film = total * bar;
			// The strong drop: after the intro, a quarter of the way in unless told otherwise.
			var drop = grid.Accents.FirstOrDefault(a => a > 4, double.NaN);
			// With no accent past 4 s, the ninth downbeat stands in; with fewer than nine
			// downbeats this yields 0.
			if (double.IsNaN(drop)) drop = grid.Downbeats.Skip(8).FirstOrDefault();
			double offset = fromStart ? (grid.Downbeats.Count > 0 ? grid.Downbeats[0] : 0)
				: Math.Max(0, drop - Math.Round(film * 0.25 / bar) * bar);
			// The small negative tolerance keeps a beat sitting exactly on the offset despite
			// floating-point error.
			var beats = grid.Beats.Select(b => b - offset).Where(b => b >= -1e-3 && b < film).ToList();
			var bars = grid.Downbeats.Select(b => b - offset).Where(b => b >= -1e-3 && b < film).ToList();
			// Accents in the first half second or last two seconds are dropped, so no hit lands at
			// the very edges of the film.
			var accents = grid.Accents.Select(a => a - offset).Where(a => a > .5 && a < film - 2).ToList();
			var sections = new List<(string name, double start, double end)>();
			foreach (var s in grid.Sections)
			{
				var a = s.Start - offset; var b = Math.Min(film, s.End - offset);
				if (b <= .5 || a >= film) continue;
				sections.Add((s.Energy == "high" ? "full" : "breakdown/quiet", Math.Max(0, a), b));
			}
			if (sections.Count == 0 && accents.Count > 0)
				sections = new List<(string name, double start, double end)>
				{
					("build", 0, accents[0]),
					("drop", accents[0], Math.Min(film, accents[0] + 8 * bar)),
				};
			// A loud section starting after the first half second also counts as a drop.
			var music = sections.Where(s => s.name == "full" && s.start > .5).Select(s => s.start);
			// Drops are rounded to hundredths before Distinct, so an accent and a section start a
			// few milliseconds apart count once.
			var drops = accents.Concat(music).Select(d => Math.Round(d * 100) / 100).Distinct().OrderBy(d => d).ToList();
			return new MusicPlan
			{
				File = file, Offset = offset, Length = film, Drops = drops, Sections = sections,
				Grid = new BeatGrid
				{
					Bpm = grid.Bpm, Beats = beats, Downbeats = bars, Accents = drops,
				},
			};
		}

		private static string R(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);

		/// <summary>The editor reads this beside the timeline. audioReactive and stomp
		/// hand it the per-frame amplitude track.</summary>
		public string ToScript(bool audioReactive, bool stomp, IReadOnlyList<double>? energy)
		{
			var s = new System.Text.StringBuilder();
			s.Append($"M.music = {{ bpm: {R(Grid.Bpm)}, beat: {R(Grid.BeatLength)}, bar: {R(Grid.BeatLength * 4)}, ");
			s.Append($"downbeats: [{string.Join(",", Grid.Downbeats.Select(R))}], drops: [{string.Join(",", Drops.Select(R))}], ");
			s.Append($"sections: [{string.Join(",", Sections.Select(x => $"{{name:'{x.name}',start:{R(x.start)},end:{R(x.end)}}}"))}] }};");
			// Both energy and strength share the same values; with null energy the arrays are
			// written empty.
			string en = energy == null ? "" : string.Join(",", energy.Select(e => e.ToString("0.00", CultureInfo.InvariantCulture)));
			if (audioReactive) s.Append($" window.MZ_REACTIVE = true; M.music.energy = [{en}];");
			if (stomp) s.Append($" M.music.strength = [{en}];");
			return s.ToString();
		}

/// <summary>Amplitude envelope, 30 Hz, normalised to the track's loudest 10 per cent.</summary>
public static List<double> Energy(float[] mono, double rate, double length)
{
	// At 44100 Hz a hop is 1470 samples, one 30 Hz frame; a rate under 30 gives a hop of 0.
	int hop = (int)(rate / 30);
	var raw = new List<double>();
	for (int i = 0; i + hop <= mono.Length && raw.Count < (int)(length * 30) + 1; i += hop)
	{
		double s = 0;
		for (int j = i; j < i + hop; j++) s += mono[j] * mono[j];
		raw.Add(Math.Sqrt(s / hop));
	}
	if (raw.Count == 0) return raw;
	// Smooth ±3 frames so the stomp sways with the music instead of flickering at every note.
	var sm = new double[raw.Count];
	for (int i = 0; i < raw.Count; i++)
	{
		int a = Math.Max(0, i - 3), b = Math.Min(raw.Count - 1, i + 3);
		double acc = 0;
		for (int k = a; k <= b; k++) acc += raw[k];
		sm[i] = acc / (b - a + 1);
	}
	var sorted = sm.OrderBy(v => v).ToArray();
	// Values are divided by the 90th-percentile level, so the loudest tenth clips at 1; the 1e-6
	// floor avoids dividing by zero on silence.
	double top = Math.Max(1e-6, sorted[(int)(sorted.Length * .9)]);
	return sm.Select(v => Math.Round(Math.Min(1, v / top), 2)).ToList();
}
	}
