// Stand-in for Win2D's Microsoft.Graphics.Canvas.Effects namespace (image effects): Win2D is not served by NuGet here.
// Effects keep their inputs and settings and report their source's bounds; nothing is rendered.
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Effects;

/// <summary>What every effect here shares: one source image whose bounds it reports.</summary>
public abstract class CanvasEffect : ICanvasImage
{
	public ICanvasImage? Source { get; set; }

	/// <summary>
	/// Every effect reports its Source's bounds unchanged here, or Rect.Empty with no Source,
	/// unlike Win2D, whose effects report their own output bounds, so a blur, crop, tile or
	/// transform does not grow, clip or move them here.
	/// </summary>
	public Rect GetBounds(ICanvasResourceCreator resourceCreator) => Source?.GetBounds(resourceCreator) ?? Rect.Empty;

	/// <summary>
	/// Nothing is released in this stub; Win2D frees the effect's native resources.
	/// </summary>
	public void Dispose() { }
}

public sealed class AlphaMaskEffect : CanvasEffect
{
	public ICanvasImage? AlphaMask { get; set; }
}

public sealed class ArithmeticCompositeEffect : CanvasEffect
{
	/// <summary>
	/// Source1 is the same slot as Source, so only Source1 decides the bounds here, while Win2D's
	/// bounds take Source2 into account as well.
	/// </summary>
	public ICanvasImage? Source1 { get => Source; set => Source = value; }
	public ICanvasImage? Source2 { get; set; }
	public float MultiplyAmount { get; set; } = 1;
	public float Source1Amount { get; set; }
	public float Source2Amount { get; set; }
	public float Offset { get; set; }
}

public sealed class BlendEffect : CanvasEffect
{
	public ICanvasImage? Background { get => Source; set => Source = value; }
	public ICanvasImage? Foreground { get; set; }
	public BlendEffectMode Mode { get; set; }
}

public sealed class BorderEffect : CanvasEffect
{
	public CanvasEdgeBehavior ExtendX { get; set; }
	public CanvasEdgeBehavior ExtendY { get; set; }
}

public sealed class ColorMatrixEffect : CanvasEffect
{
	public Matrix5x4 ColorMatrix { get; set; } = new() { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
}

public sealed class ContrastEffect : CanvasEffect
{
	public float Contrast { get; set; }
}

public sealed class CropEffect : CanvasEffect
{
	public Rect SourceRectangle { get; set; }
}

public sealed class DirectionalBlurEffect : CanvasEffect
{
	public float BlurAmount { get; set; } = 3;
	public float Angle { get; set; }
	public EffectBorderMode BorderMode { get; set; }
	public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
}

public sealed class GaussianBlurEffect : CanvasEffect
{
	public float BlurAmount { get; set; } = 3;
	public EffectBorderMode BorderMode { get; set; }
	public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
}

public sealed class OpacityEffect : CanvasEffect
{
	public float Opacity { get; set; } = 1;
}

public sealed class SaturationEffect : CanvasEffect
{
	public float Saturation { get; set; } = 0.5f;
}

public sealed class ShadowEffect : CanvasEffect
{
	public float BlurAmount { get; set; } = 3;
	public Color ShadowColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
	public EffectOptimization Optimization { get; set; } = EffectOptimization.Balanced;
}

public sealed class TileEffect : CanvasEffect
{
	public Rect SourceRectangle { get; set; }
}

public sealed class TintEffect : CanvasEffect
{
	public Color Color { get; set; } = Color.FromArgb(255, 255, 255, 255);
}

public sealed class Transform2DEffect : CanvasEffect
{
	public Matrix3x2 TransformMatrix { get; set; } = Matrix3x2.Identity;
	public CanvasImageInterpolation InterpolationMode { get; set; } = CanvasImageInterpolation.Linear;
	public EffectBorderMode BorderMode { get; set; }
}

public sealed class Transform3DEffect : CanvasEffect
{
	public Matrix4x4 TransformMatrix { get; set; } = Matrix4x4.Identity;
	public CanvasImageInterpolation InterpolationMode { get; set; } = CanvasImageInterpolation.Linear;
	public EffectBorderMode BorderMode { get; set; }
}

/// <summary>Generated noise: it has no source and no bounds of its own.</summary>
public sealed class TurbulenceEffect : CanvasEffect
{
	public Vector2 Frequency { get; set; } = new(0.01f, 0.01f);
	public TurbulenceEffectNoise Noise { get; set; }
	public int Octaves { get; set; } = 1;
	public Vector2 Offset { get; set; }
	public Vector2 Size { get; set; }
}

public struct Matrix5x4
{
	public float M11, M12, M13, M14;
	public float M21, M22, M23, M24;
	public float M31, M32, M33, M34;
	public float M41, M42, M43, M44;
	public float M51, M52, M53, M54;
}

public enum EffectBorderMode { Soft = 0, Hard = 1 }
public enum EffectOptimization { Speed = 0, Balanced = 1 }
public enum BlendEffectMode { Multiply = 0, SoftLight = 12 }
public enum TurbulenceEffectNoise { FractalSum = 0 }
