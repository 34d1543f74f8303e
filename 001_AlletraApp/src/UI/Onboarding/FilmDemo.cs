/*
 * Plays a seven-second animated film inside the onboarding `Demo` frame, driven by three states.
 * Before `Start` a play button shows, during playback `t` grows by each `Step`'s `dt`, and after
 * the end the last frame is held with a Replay pill. `Move` and `Tap` hit-test the play circle and
 * the `replay` rectangle, and `Paint` recomputes that rectangle on every frame while played.
 * `Step` also runs the two hover springs and pauses the stage once nothing is moving. `DrawFilm`
 * depends only on the time it is given, so any `t` renders one frame.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace Alletra.App.UI.Onboarding;

/// <summary>
/// The film: a seven-second introduction started from a play button.
///
/// It plays through once, then holds at its last frame with a Replay pill.
/// </summary>
internal sealed class FilmDemo : Demo
{
	public bool Started => started;
	public bool Played => played;
	public double Time => t;

	const double Length = 7;

	double t;
	bool started, played;
	/// <summary>
	/// Only `play.Width` (64) is used, as the hit circle's diameter. `replay` stays empty until the
	/// first `Paint` after playback ends.
	/// </summary>
	Rect play = new(288, 128, 64, 64), replay;
	/// <summary>
	/// Both springs rest at scale 1, and `Move` sets their target to 1.04 while the pointer is over
	/// the matching button.
	/// </summary>
	Spring playHover = new(1, 0.3, 0.7), replayHover = new(1, 0.3, 0.7);

	public FilmDemo(Action tried) : base(tried) { }

	/// <summary>
	/// Replay also comes through here, so `t` restarts at 0 and `Tried` fires again when the run
	/// ends.
	/// </summary>
	public void Start()
	{
		started = true;
		played = false;
		t = 0;
		Stage.Paused = false;
	}

	public override void Move(Vector2 p)
	{
		base.Move(p);
		// A button counts as hot only in the state where it is drawn: play before starting, Replay
		// after playing.
		bool hot = (!started && InCircle(p))
			|| (played && replay.Contains(new Point(p.X, p.Y)));
		SetCursor(hot ? InputSystemCursorShape.Hand : InputSystemCursorShape.Arrow);
		playHover.Target = !started && InCircle(p) ? 1.04 : 1;
		replayHover.Target = played && replay.Contains(new Point(p.X, p.Y)) ? 1.04 : 1;
		// Any pointer move unpauses the stage so the hover springs can animate.
		Stage.Paused = false;
	}

	/// <summary>
	/// Hit-tests a circle of radius 32 centred at (H, 160).
	/// </summary>
	bool InCircle(Vector2 p) => Vector2.Distance(p, new Vector2(H, 160)) <= 0.5 * play.Width;

	public override void Tap(Vector2 p)
	{
		// Taps during playback are ignored.
		if (!started)
		{
			if (InCircle(p)) Start();
		}
		else if (played && replay.Contains(new Point(p.X, p.Y))) Start();
	}

	public override void Step(double dt)
	{
		playHover.Step(dt);
		replayHover.Step(dt);
		// `t` is clamped to `Length`, and setting `played` stops further advance, so `Tried` runs
		// once per playthrough.
		if (started && !played)
		{
			t += dt;
			if (t >= Length)
			{
				t = Length;
				played = true;
				Tried();
			}
		}
		else if (!Pointer.HasValue
			&& Math.Abs(playHover.Value - 1) < 0.001
			&& Math.Abs(replayHover.Value - 1) < 0.001)
		{
			Stage.Paused = true;
		}
	}

	protected override void Paint(CanvasDrawingSession ds, float w, float h)
	{
		ds.FillRectangle(new Rect(0, 0, w, h), Kit.Gray(0.03));

		if (!started)
		{
			float hs = (float)playHover.Value;
			var middle = new Vector2(w / 2, h / 2);
			var old = ds.Transform;
			// Scales about the circle's centre, so the hover growth stays in place.
			ds.Transform = Matrix3x2.CreateScale(hs, hs, middle) * old;
			Kit.Shadow(ds, new Rect(middle.X - 32, middle.Y - 32, 64, 64), 32, 20, 0, 0.25, Colors.White);
			ds.FillCircle(middle, 32, Colors.White);
			using (var tri = CanvasGeometry.CreatePolygon(ds,
				[new Vector2(middle.X - 8 + 2, middle.Y - 12),
				 new Vector2(middle.X - 8 + 2, middle.Y + 12),
				 new Vector2(middle.X + 12 + 2, middle.Y)]))
				ds.FillGeometry(tri, Colors.Black);
			ds.Transform = old;
			return;
		}

		DrawFilm(ds, w, h, Math.Min(t, Length));

		if (played)
		{
			using var format = Kit.Font(12, "semibold");
			using var word = new CanvasTextLayout(ds, "Replay", format, 200, 20);
			// The pill is 32 plus the text width plus 12 wide. Text 40 wide gives an 84 by 30
			// pill, inset 14 from the right and bottom edges.
			float pill = 32 + (float)word.LayoutBounds.Width + 12;
			replay = new Rect(w - 14 - pill, h - 14 - 30, pill, 30);
			float hs = (float)replayHover.Value;
			var old = ds.Transform;
			// Scales about the pill's centre, which is 15 down, half its 30 height.
			ds.Transform = Matrix3x2.CreateScale(hs, hs, new Vector2((float)replay.X + (float)replay.Width / 2, (float)replay.Y + 15)) * old;
			Kit.Round(ds, replay, 15, Kit.A(Colors.White, 0.12));
			Glyphs.Replay(ds,
				new Vector2((float)replay.X + 12 + 6, (float)replay.Y + 15),
				5.2f, Colors.White, 1.5f);
			ds.DrawTextLayout(word,
				(float)(replay.X + 12 + 14 + 6),
				(float)(replay.Y + (30 - word.LayoutBounds.Height) / 2 - 1),
				Colors.White);
			ds.Transform = old;
		}
	}

	/// <summary>Draws the film at time <paramref name="t"/>: the title beats, a window rising and growing, then the name with a bar drawn under it.</summary>
	static void DrawFilm(CanvasDrawingSession ds, float w, float h, double t)
	{
		var blue = Kit.Blue;

		// ---- 1. the title -------------------------------- 0:00 -> 0:06

		void Beat(string s, double at, double until, double y, double px, Color? color = null)
		{
			// Each beat fades in over 0.45 s from its start and out over 0.35 s from its end, so
			// "Meet Alletra." is fully gone by about 2.25 s.
			double fade = Kit.Ease((t - at) / 0.45);
			double leaving = Kit.Ease((t - until) / 0.35);
			// A beat draws from `at` until 0.35 s after `until`, and nothing is drawn outside that
			// span.
			if (fade <= 0 || leaving >= 1) return;
			var old = ds.Transform;
			float grow = (float)(0.94 + 0.06 * fade);
			var c = new Vector2(w / 2, (float)(y + (1 - fade) * 18 - leaving * 14));
			ds.Transform = Matrix3x2.CreateScale(grow, grow, c) * old;
			Kit.CenterText(ds, s, c.X, c.Y, px, "heavy", Kit.A(color ?? Colors.White, fade * (1 - leaving)), w);
			ds.Transform = old;
		}

		Beat("Meet Alletra.", 0.2, 1.9, h * 0.46, h * 0.16);
		Beat("Your screen,", 2.1, 3.6, h * 0.4, h * 0.12);
		Beat("directed.", 2.45, 3.6, h * 0.58, h * 0.16, blue);

		// A window rising into view, then growing toward its lower right.

		double rise = Kit.Ease((t - 4.0) / 0.6);
		double gone = Kit.Ease((t - 5.8) / 0.4);
		if (rise > 0 && gone < 1)
		{
			float fade = (float)(rise * (1 - gone));
			float grow = (float)(1 + 0.35 * Kit.Ease((t - 4.8) / 0.5));
			var win = new Rect(w * 0.2, h * 0.18 + (1 - rise) * 40, w * 0.6, h * 0.64);
			// The pivot sits 18% of the width right of centre and 12% of the height below it, so
			// the growth spreads toward the lower right.
			var pivot = new Vector2((float)(win.X + win.Width / 2 + win.Width * 0.18), (float)(win.Y + win.Height / 2 + win.Height * 0.12));
			var old = ds.Transform;
			ds.Transform = Matrix3x2.CreateScale(grow, grow, pivot) * old;
			// A layer at opacity `fade` fades the window and its page contents together.
			using (ds.CreateLayer(fade))
			{
				using (var brush = Kit.Diagonal(ds, win,
					[Kit.C(0.36, 0.62, 1), Kit.C(0.12, 0.34, 0.95)]))
					Kit.Round(ds, win, 10, brush);
				var page = new Rect(win.X + win.Width * 0.08, win.Y + win.Height * 0.1,
					win.Width * 0.84, win.Height * 0.8);
				Kit.Round(ds, page, 6, Kit.Gray(0.97));
				Kit.Round(ds, new Rect(page.X + 14, page.Y + 16, page.Width * 0.35, 8), 4, Kit.Gray(0, 0.75));
				for (int i = 0; i < 3; i++)
					Kit.Round(ds, new Rect(page.X + 14, page.Y + 34 + i * 12, page.Width * (0.6 - i * 0.1), 5), 2.5, Kit.Gray(0, 0.12));
				var sparkle = new Rect(page.Right - page.Width * 0.3, page.Bottom - page.Height * 0.24, page.Width * 0.22, page.Height * 0.12);
				Kit.Round(ds, sparkle, sparkle.Height / 2, blue);
			}
			ds.Transform = old;
		}

		// ---- 2. and it has a name ---------------------- 0:06 -> 0:07

		Beat("alletra", 6.2, 99, h * 0.5, h * 0.13);
		// Over 6.45 to 6.85 s the bar widens from the centre to 14% of `w`.
		double bar = Kit.Ease((t - 6.45) / 0.4);
		if (bar > 0)
			Kit.Round(ds, new Rect(w / 2f - w * 0.07 * bar, h * 0.6, w * 0.14 * bar, 3), 1.5, blue);
	}
}
