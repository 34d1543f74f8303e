/*
 * Draws a small mock app screen and an animated four-pointed sparkle into a caller's Win2D drawing
 * session. Screen lays out a rounded panel with three colored dots, a six-row sidebar, a title, a
 * metric card beside a line chart, three cards and a pill button, sizing nearly everything from
 * the rect's width and height. Director draws the sparkle: while Idle it swells, turns and glows
 * only in the short pulses Twinkle gives; while Working it spins steadily and breathes. Resources
 * created along the way are disposed through using.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.Effects;
using Windows.UI;
namespace Alletra.App.UI.Onboarding;
/// <summary>The stand-in app Alletra records in the tour.</summary>
internal static class DemoDrawing {

	public static void Screen(CanvasDrawingSession ds, Rect r, double corner = 8) {
		var w = r.Width;
		var h = r.Height;
		// Under 70 pixels wide the chart's inset area would get a negative width, and under 4 pixels
		// high the inset rows and cards would get negative sizes, so nothing is drawn.
		if (w < 70 || h < 4) return;
		Kit.Round(ds, r, corner, Kit.Gray(0.97));
		Color[] lights = [Kit.C(1, 0.37, 0.34), Kit.C(1, 0.74, 0.18), Kit.C(0.16, 0.79, 0.25)];
		// Dot centers sit at X+13.5, X+24.5 and X+35.5, 11 pixels apart with radius 3.5, so
		// neighbours leave a 4-pixel gap.
		for (var i = 0; i < 3; i++) ds.FillCircle((float)(r.X + 10 + i * 11 + 3.5), (float)(r.Y + 10 + 3.5), 3.5f, Kit.A(lights[i], 0.85));
		// Six sidebar bars start 15 pixels apart from Y+38; bar 1 is wider (13% instead of 11% of
		// width) and blue, like a selected item.
		for (var i = 0; i < 6; i++)
			Kit.Round(ds, new(r.X + 14, r.Y + 38 + i * 15, w * (i == 1 ? 0.13 : 0.11), 6), 3, i == 1 ? Kit.A(Kit.Blue, 0.85) : Kit.Gray(0, 0.1));
		// The content column starts at 20% of the width and keeps a 16-pixel right margin; for w =
		// 400 that is left = X+80 and inner = 304.
		var left = r.X + w * 0.2;
		var inner = w - w * 0.2 - 16;
		var y = r.Y + 34;
		var line = 1.2;
		var title = h * 0.06;
		Text(ds, "Revenue", left, y, title, "bold", Kit.Gray(0, 0.85));
		y += title * line + 10;
		var metricWidth = w * 0.2;
		// Padding 10, one big line at 1.2 line height, a 2-pixel gap, one small line, padding 10;
		// for h = 300 that is 10+30.6+2+12.6+10 = 65.2, against a chart card of 102+16 = 118, so
		// the row is 118 high.
		var metricText = 10 + h * 0.085 * line + 2 + h * 0.035 * line + 10;
		var chartCard = h * 0.34 + 16;
		var row = Math.Max(metricText, chartCard);
		Kit.Round(ds, new(left, y, metricWidth, metricText), 6, Kit.Gray(0, 0.04));
		Text(ds, "17K+", left + 10, y + 10, h * 0.085, "heavy", Kit.Gray(0, 0.85));
		Text(ds, "new customers", left + 10, y + 10 + h * 0.085 * line + 2, h * 0.035, "regular", Kit.Gray(0, 0.45));
		// The chart takes the rest of the column after the metric card and a 10-pixel gap; for w =
		// 400 that is 304-80-10 = 214 wide.
		var chart = new Rect(left + metricWidth + 10, y, inner - metricWidth - 10, chartCard);
		Kit.Round(ds, chart, 6, Kit.Gray(0, 0.04));
		Chart(ds, new(chart.X + 8, chart.Y + 8, chart.Width - 16, chart.Height - 16));
		y += row + 10;
		// Three cards share the column less two 8-pixel gaps; for inner = 304 each is (304-16)/3 =
		// 96 wide.
		var card = (inner - 16) / 3;
		for (var i = 0; i < 3; i++) Kit.Round(ds, new(left + i * (card + 8), y, card, h * 0.16), 5, Kit.Gray(0, 0.05));
		y += h * 0.16 + 10;
		var button = new Rect(left, y, w * 0.16, h * 0.07);
		// A corner radius of half the height gives fully rounded pill ends.
		Kit.Round(ds, button, button.Height / 2, Kit.Blue);
		using var font = Kit.Font(h * 0.032, "semibold", true);
		ds.DrawText("Export", button, Microsoft.UI.Colors.White, font);
	}

	private static void Text(CanvasDrawingSession ds, string text, double x, double y, double size, string weight, Color color) {
		using var format = Kit.Font(size, weight, false);
		// Top alignment makes y the top of the text, which the layout's running y arithmetic
		// depends on.
		format.VerticalAlignment = CanvasVerticalAlignment.Top;
		ds.DrawText(text, (float)x, (float)y, color, format);
	}

	private static void Chart(CanvasDrawingSession ds, Rect r) {
		// Values are fractions of the height measured from the top, so smaller means higher and
		// the line mostly climbs to the right.
		double[] points = [0.7, 0.62, 0.66, 0.48, 0.52, 0.34, 0.3, 0.16];
		using var path = new CanvasPathBuilder(ds);
		for (var i = 0; i < points.Length; i++) {
			// Dividing by Length-1 puts the first point on the left edge and the last (i = 7) on
			// the right edge.
			var point = new Vector2((float)(r.X + r.Width * i / (points.Length - 1)), (float)(r.Y + r.Height * points[i]));
			if (i == 0) path.BeginFigure(point);
			else path.AddLine(point);
		}
		path.EndFigure(CanvasFigureLoop.Open);
		using var geometry = CanvasGeometry.CreatePath(path);
		ds.DrawGeometry(geometry, Kit.Blue, 2.5f, new() { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round });
	}

	/// <summary>The animated sparkle. <c>t</c> is in seconds.</summary>
	public static void Director(CanvasDrawingSession ds, Vector2 center, double side, Mood mood, double t) {
		// At rest the tips reach 44% of side from the center, so the star spans 88% of side.
		var radius = side * 0.44;
		double rotation;
		double glow;
		if (mood is Mood.Idle) {
			// In Idle all three effects scale with the pulse: up to 10% larger, 45 degrees of turn
			// and 0.4 glow, and all are zero between pulses.
			var twinkle = Twinkle(t);
			radius *= 1 + 0.1 * twinkle;
			rotation = 45 * twinkle;
			glow = 0.4 * twinkle;
		} else {
			// Working turns 170 degrees per second and pulses the radius by up to 7% with a period
			// of about 0.97 seconds.
			rotation = t * 170;
			radius *= 1 + 0.07 * Math.Sin(t * 6.5);
			glow = 0.55;
		}
		var matrix = Matrix3x2.CreateRotation((float)(rotation * Math.PI / 180));
		using var geometry = Sparkle(ds, (float)radius, matrix, center);
		// The gradient runs diagonally across the star's bounding square.
		using var brush = Kit.Gradient(ds, center.X - radius, center.Y - radius, center.X + radius, center.Y + radius, SparkleBlues);
		// The star is rendered into a command list, blurred by 12% of side and drawn at glow×0.7
		// opacity under the sharp fill; Idle skips this between pulses, when glow is 0.
		if (glow > 0) {
			using var commands = new CanvasCommandList(ds);
			using (var session = commands.CreateDrawingSession()) session.FillGeometry(geometry, brush);
			using var blur = new GaussianBlurEffect { Source = commands, BlurAmount = (float)(side * 0.12), Optimization = EffectOptimization.Speed };
			using var layer = ds.CreateLayer((float)(glow * 0.7));
			ds.DrawImage(blur);
		}
		ds.FillGeometry(geometry, brush);
		// The layer clips to the star so the white highlight ellipse shows only inside it; the
		// layer stays open until the method returns.
		using var clipped = ds.CreateLayer(1f, geometry);
		ds.FillEllipse((float)(center.X - radius * 0.35), (float)(center.Y - radius * 0.55), (float)(radius * 0.55), (float)(radius * 0.55),
			Kit.A(Microsoft.UI.Colors.White, 0.22));
	}

	private static readonly Color[] SparkleBlues = [Kit.C(0.36, 0.78, 1), Kit.C(0.16, 0.52, 1), Kit.C(0.12, 0.29, 1)];

	// The breath between doing things: light wait pulses every seven seconds.
	private static double Twinkle(double t) {
		// phase is t modulo 7; the result is a half sine over the first 0.9 seconds, e.g. t = 7.45
		// gives phase 0.45 and peak 1, t = 10 gives 0.
		var phase = t - Math.Floor(t / 7) * 7;
		return phase < 0.9 ? Math.Sin(phase / 0.9 * Math.PI) : 0;
	}

	/// <summary>
	/// Tips lie at distance r on the four axes and each side is a quadratic curve whose control
	/// point sits near the center at (±pinch, ±pinch), pulling the sides inward; P rotates each
	/// point, then moves it to center.
	/// </summary>
	private static CanvasGeometry Sparkle(ICanvasResourceCreator creator, float r, Matrix3x2 rotation, Vector2 center) {
		Vector2 P(float x, float y) => Vector2.Transform(new(x, y), rotation) + center;
		var pinch = r * 0.14f;
		using var path = new CanvasPathBuilder(creator);
		path.BeginFigure(P(0, -r));
		path.AddQuadraticBezier(P(pinch, -pinch), P(r, 0));
		path.AddQuadraticBezier(P(pinch, pinch), P(0, r));
		path.AddQuadraticBezier(P(-pinch, pinch), P(-r, 0));
		path.AddQuadraticBezier(P(-pinch, -pinch), P(0, -r));
		path.EndFigure(CanvasFigureLoop.Closed);
		return CanvasGeometry.CreatePath(path);
	}

	public enum Mood { Idle, Working }
}
