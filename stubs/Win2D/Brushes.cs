// Stand-in for Win2D's Microsoft.Graphics.Canvas.Brushes namespace (gradient and image brushes): Win2D is not
// served by NuGet here. Brushes keep their settings; nothing is painted with them.
using System.Numerics;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Brushes;

public interface ICanvasBrush : IDisposable { }

public struct CanvasGradientStop
{
	public float Position;
	public Color Color;
}

public sealed class CanvasLinearGradientBrush : ICanvasBrush
{
	public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, Color startColor, Color endColor)
	{ }

	public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops,
		CanvasEdgeBehavior edgeBehavior = CanvasEdgeBehavior.Clamp, CanvasAlphaMode alphaMode = CanvasAlphaMode.Premultiplied)
	{ }

	public Vector2 StartPoint { get; set; }
	public Vector2 EndPoint { get; set; }
	public float Opacity { get; set; } = 1;

	public void Dispose() { }
}

public sealed class CanvasRadialGradientBrush : ICanvasBrush
{
	public CanvasRadialGradientBrush(ICanvasResourceCreator resourceCreator, Color startColor, Color endColor)
	{ }

	public CanvasRadialGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops,
		CanvasEdgeBehavior edgeBehavior = CanvasEdgeBehavior.Clamp, CanvasAlphaMode alphaMode = CanvasAlphaMode.Premultiplied)
	{ }

	public Vector2 Center { get; set; }
	public float RadiusX { get; set; }
	public float RadiusY { get; set; }

	public void Dispose() { }
}

public sealed class CanvasImageBrush : ICanvasBrush
{
	public CanvasImageBrush(ICanvasResourceCreator resourceCreator, ICanvasImage image) { }

	public CanvasEdgeBehavior ExtendX { get; set; }
	public CanvasEdgeBehavior ExtendY { get; set; }
	public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

	public void Dispose() { }
}
