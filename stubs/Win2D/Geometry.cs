// Stand-in for Win2D's Microsoft.Graphics.Canvas.Geometry namespace (paths, shapes and stroke styles): Win2D is not
// served by NuGet here. A geometry keeps only its corner points: bounds and length come from them (curves are
// taken along their control points), and text outlines are empty. Stroke styles keep their settings.
using System.Numerics;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.Geometry;

public sealed class CanvasGeometry : IDisposable
{
	/// <summary>Each figure's points in drawing order, and whether it closes back to its start.</summary>
	private readonly List<(Vector2[] Points, bool Closed)> figures;

	private CanvasGeometry(IEnumerable<(Vector2[] Points, bool Closed)> figures) => this.figures = figures.ToList();

	private static CanvasGeometry Box(float x, float y, float w, float h)
		=> new([([new(x, y), new(x + w, y), new(x + w, y + h), new(x, y + h)], true)]);

	public static CanvasGeometry CreateRectangle(ICanvasResourceCreator resourceCreator, Rect rect)
		=> Box((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
	public static CanvasGeometry CreateRectangle(ICanvasResourceCreator resourceCreator, float x, float y, float w, float h) => Box(x, y, w, h);
	/// <summary>
	/// The radii are ignored, so the corners stay square, while Win2D rounds them.
	/// </summary>
	public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator resourceCreator, Rect rect, float radiusX, float radiusY)
		=> Box((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
	public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator resourceCreator, float x, float y, float w, float h, float radiusX, float radiusY)
		=> Box(x, y, w, h);
	/// <summary>
	/// The ellipse becomes its bounding box, so a circle of radius 10 has a path length of 80 here
	/// (four sides of 20), where Win2D gives about 62.8 (2πr).
	/// </summary>
	public static CanvasGeometry CreateEllipse(ICanvasResourceCreator resourceCreator, Vector2 centerPoint, float radiusX, float radiusY)
		=> Box(centerPoint.X - radiusX, centerPoint.Y - radiusY, 2 * radiusX, 2 * radiusY);
	public static CanvasGeometry CreateEllipse(ICanvasResourceCreator resourceCreator, float x, float y, float radiusX, float radiusY)
		=> Box(x - radiusX, y - radiusY, 2 * radiusX, 2 * radiusY);
	public static CanvasGeometry CreatePolygon(ICanvasResourceCreator resourceCreator, Vector2[] points) => new([(points, true)]);
	public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new(pathBuilder.Figures);
	public static CanvasGeometry CreateText(CanvasTextLayout textLayout) => new([]);
	public static CanvasGeometry CreateGroup(ICanvasResourceCreator resourceCreator, CanvasGeometry[] geometries,
		CanvasFilledRegionDetermination filledRegionDetermination = CanvasFilledRegionDetermination.Alternate)
		=> new(geometries.SelectMany(g => g.figures));

	/// <summary>Union keeps both outlines; the other combinations keep this one's.</summary>
	public CanvasGeometry CombineWith(CanvasGeometry otherGeometry, Matrix3x2 otherGeometryTransform, CanvasGeometryCombine combine)
		=> combine == CanvasGeometryCombine.Union ? new(figures.Concat(otherGeometry.Transform(otherGeometryTransform).figures)) : new(figures);

	public CanvasGeometry Transform(Matrix3x2 transform)
		=> new(figures.Select(f => (f.Points.Select(p => Vector2.Transform(p, transform)).ToArray(), f.Closed)));

	public Rect ComputeBounds()
	{
		var all = figures.SelectMany(f => f.Points).ToList();
		if (all.Count == 0) return Rect.Empty;
		float left = all.Min(p => p.X), top = all.Min(p => p.Y);
		return new Rect(left, top, all.Max(p => p.X) - left, all.Max(p => p.Y) - top);
	}

	public float ComputePathLength() => figures.Sum(f =>
		f.Points.Zip(f.Points.Skip(1)).Sum(s => Vector2.Distance(s.First, s.Second))
		+ (f.Closed && f.Points.Length > 1 ? Vector2.Distance(f.Points[^1], f.Points[0]) : 0));

	public void Dispose() { }
}

public sealed class CanvasPathBuilder : IDisposable
{
	private readonly List<Vector2> current = [];
	internal readonly List<(Vector2[] Points, bool Closed)> Figures = [];

	public CanvasPathBuilder(ICanvasResourceCreator resourceCreator) { }

	public void BeginFigure(Vector2 startPoint) { current.Clear(); current.Add(startPoint); }
	public void BeginFigure(float startX, float startY) => BeginFigure(new Vector2(startX, startY));
	public void AddLine(Vector2 endPoint) => current.Add(endPoint);
	public void AddLine(float x, float y) => current.Add(new Vector2(x, y));
	public void AddQuadraticBezier(Vector2 controlPoint, Vector2 endPoint) => current.AddRange([controlPoint, endPoint]);
	public void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint) => current.AddRange([controlPoint1, controlPoint2, endPoint]);
	/// <summary>
	/// The arc becomes one straight segment to endPoint, and its radii, rotation, sweep and size
	/// are ignored, while Win2D follows the curve, so the bounds and length can differ.
	/// </summary>
	public void AddArc(Vector2 endPoint, float radiusX, float radiusY, float rotationAngle, CanvasSweepDirection sweepDirection, CanvasArcSize arcSize)
		=> current.Add(endPoint);
	public void EndFigure(CanvasFigureLoop figureLoop) => Figures.Add((current.ToArray(), figureLoop == CanvasFigureLoop.Closed));
	/// <summary>
	/// This stub ignores the setting, while Win2D uses it to decide which areas of a self-crossing
	/// path are filled.
	/// </summary>
	public void SetFilledRegionDetermination(CanvasFilledRegionDetermination filledRegionDetermination) { }

	public void Dispose() { }
}

public sealed class CanvasStrokeStyle : IDisposable
{
	public CanvasCapStyle StartCap { get; set; }
	public CanvasCapStyle EndCap { get; set; }
	public CanvasCapStyle DashCap { get; set; }
	public CanvasLineJoin LineJoin { get; set; }
	public float[] CustomDashStyle { get; set; } = [];
	public float DashOffset { get; set; }

	public void Dispose() { }
}

public enum CanvasCapStyle { Flat = 0, Round = 2 }
public enum CanvasLineJoin { Miter = 0, Round = 2 }
public enum CanvasFigureLoop { Open = 0, Closed = 1 }
public enum CanvasArcSize { Small = 0, Large = 1 }
public enum CanvasSweepDirection { CounterClockwise = 0, Clockwise = 1 }
public enum CanvasFilledRegionDetermination { Alternate = 0, Winding = 1 }
public enum CanvasGeometryCombine { Union = 0, Exclude = 3 }
