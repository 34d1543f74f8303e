/*
 * Draws two small icons into a Win2D session: a circular replay arrow and a pair of scissors, each
 * placed by a center point and scaled by a radius or size. Stroke widths and the arrowhead's
 * offsets are fixed pixel values that do not scale.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI;
namespace Alletra.App.UI.Onboarding;
/// <summary>Hand-drawn glyphs.</summary>
internal static class Glyphs {

	public static void Replay(CanvasDrawingSession ds, Vector2 c, float r, Color color, float width = 1.5f) {
		using var path = new CanvasPathBuilder(ds);
		const int steps = 40;
		for (var i = 0; i <= steps; i++) {
			// The arc runs from -70 to 220 degrees in 40 steps of 7.25 degrees, leaving a
			// 70-degree gap; with y growing downward, -70 degrees lies to the upper right.
			var angle = (-70 + 290.0 * i / steps) * Math.PI / 180;
			var p = new Vector2(c.X + r * (float)Math.Cos(angle), c.Y + r * (float)Math.Sin(angle));
			if (i == 0) path.BeginFigure(p);
			else path.AddLine(p);
		}
		path.EndFigure(CanvasFigureLoop.Open);
		using (var geometry = CanvasGeometry.CreatePath(path))
			ds.DrawGeometry(geometry, color, width, new() { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round });
		// The arrow head sits at the start of the arc, beside the gap.
		const double head = -70 * Math.PI / 180;
		var at = new Vector2(c.X + r * (float)Math.Cos(head), c.Y + r * (float)Math.Sin(head));
		// The three arrowhead corners are fixed pixel offsets from the arc's start, so the head
		// stays the same size at any r.
		using var arrow = CanvasGeometry.CreatePolygon(ds, [at + new Vector2(-1.6f, -3.6f), at + new Vector2(3.2f, 0.2f), at + new Vector2(-3.4f, 1.6f)]);
		ds.FillGeometry(arrow, color);
	}

	public static void Scissors(CanvasDrawingSession ds, Vector2 c, float size, Color color) {
		var r = size / 2;
		// Two blades run from near the center out to the right, ring handles sit on the left, and
		// the last two lines cross between them.
		ds.DrawLine(c.X - r * 0.2f, c.Y - r * 0.1f, c.X + r * 0.9f, c.Y - r * 0.85f, color, 1.4f);
		ds.DrawLine(c.X - r * 0.2f, c.Y + r * 0.1f, c.X + r * 0.9f, c.Y + r * 0.85f, color, 1.4f);
		ds.DrawCircle(c.X - r * 0.6f, c.Y - r * 0.55f, r * 0.3f, color, 1.3f);
		ds.DrawCircle(c.X - r * 0.6f, c.Y + r * 0.55f, r * 0.3f, color, 1.3f);
		ds.DrawLine(c.X - r * 0.45f, c.Y - r * 0.3f, c.X + r * 0.2f, c.Y + r * 0.15f, color, 1.4f);
		ds.DrawLine(c.X - r * 0.45f, c.Y + r * 0.3f, c.X + r * 0.2f, c.Y - r * 0.15f, color, 1.4f);
	}
}
