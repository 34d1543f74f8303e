// Stand-in for Win2D's Microsoft.Graphics.Canvas namespace (devices, bitmaps, render targets, command lists and
// drawing sessions): Win2D is not served by NuGet here. Sizes, DPI and pixel bytes handed in are kept; drawing
// does nothing, and image files are neither decoded nor encoded.
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public interface ICanvasResourceCreator
{
	CanvasDevice Device { get; }
}

public interface ICanvasImage : IDisposable
{
	Rect GetBounds(ICanvasResourceCreator resourceCreator);
}

public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
{
	private static readonly Lazy<CanvasDevice> shared = new(() => new CanvasDevice());

	public CanvasDevice Device => this;

	public static CanvasDevice GetSharedDevice() => shared.Value;

	/// <summary>Win2D wraps the given Direct3D device; the stand-in only hands back a device of its own.</summary>
	public static CanvasDevice CreateFromDirect3D11Device(global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice direct3DDevice) => new();

	/// <summary>Win2D's device lock; nothing here is shared with another API, so it guards nothing.</summary>
	public CanvasLock Lock() => new();

	public void Dispose() { }
}

public sealed class CanvasLock : IDisposable
{
	public void Dispose() { }
}

/// <summary>A bitmap of a given size and DPI; its pixels are the bytes it was made from, else transparent black.</summary>
public class CanvasBitmap : ICanvasImage, ICanvasResourceCreator, IDirect3DSurface
{
	private byte[]? pixels;

	internal CanvasBitmap(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
	{
		Device = resourceCreator.Device;
		Dpi = dpi;
		Size = new Size(width, height);
	}

	private static CanvasBitmap FromPixels(ICanvasResourceCreator resourceCreator, int width, int height, float dpi)
		=> new(resourceCreator, width * 96f / dpi, height * 96f / dpi, dpi);

	public CanvasDevice Device { get; }
	public float Dpi { get; }
	/// <summary>Size in device-independent pixels.</summary>
	public Size Size { get; }
	public BitmapSize SizeInPixels => new() { Width = (uint)Math.Round(Size.Width * Dpi / 96), Height = (uint)Math.Round(Size.Height * Dpi / 96) };
	public Rect Bounds => new(0, 0, Size.Width, Size.Height);

	public Rect GetBounds(ICanvasResourceCreator resourceCreator) => Bounds;

	/// <summary>BGRA bytes, four to a pixel, row by row.</summary>
	public byte[] GetPixelBytes() => (byte[])(pixels ??= new byte[SizeInPixels.Width * SizeInPixels.Height * 4]).Clone();

	public void SetPixelBytes(byte[] bytes) => pixels = (byte[])bytes.Clone();

	public Color[] GetPixelColors(int left, int top, int width, int height)
	{
		var bytes = GetPixelBytes();
		var colors = new Color[width * height];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
			{
				int i = (int)(((top + y) * SizeInPixels.Width + left + x) * 4);
				colors[y * width + x] = Color.FromArgb(bytes[i + 3], bytes[i + 2], bytes[i + 1], bytes[i]);
			}
		return colors;
	}

	public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, byte[] bytes, int widthInPixels, int heightInPixels,
		DirectXPixelFormat format, float dpi = 96, CanvasAlphaMode alpha = CanvasAlphaMode.Premultiplied)
	{
		var bitmap = FromPixels(resourceCreator, widthInPixels, heightInPixels, dpi);
		bitmap.SetPixelBytes(bytes);
		return bitmap;
	}

	public static CanvasBitmap CreateFromColors(ICanvasResourceCreator resourceCreator, Color[] colors, int widthInPixels, int heightInPixels,
		float dpi = 96, CanvasAlphaMode alpha = CanvasAlphaMode.Premultiplied)
	{
		var bitmap = FromPixels(resourceCreator, widthInPixels, heightInPixels, dpi);
		bitmap.pixels = colors.SelectMany(c => new[] { c.B, c.G, c.R, c.A }).ToArray();
		return bitmap;
	}

	public static CanvasBitmap CreateFromDirect3D11Surface(ICanvasResourceCreator resourceCreator, IDirect3DSurface surface)
		=> FromPixels(resourceCreator, surface.Description.Width, surface.Description.Height, 96);

	/// <summary>No image decoder here: loading always fails.</summary>
	public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, string fileName, float dpi = 96)
		=> throw new PlatformNotSupportedException("Win2D stand-in: images can't be decoded.");

	/// <summary>No image encoder here: saving always fails.</summary>
	public IAsyncAction SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat fileFormat, float quality = 0.9f)
		=> throw new PlatformNotSupportedException("Win2D stand-in: images can't be encoded.");

	Direct3DSurfaceDescription IDirect3DSurface.Description => new()
	{
		Width = (int)SizeInPixels.Width,
		Height = (int)SizeInPixels.Height,
		Format = DirectXPixelFormat.B8G8R8A8UIntNormalized,
		MultisampleDescription = new Direct3DMultisampleDescription { Count = 1 },
	};

	public void Dispose() { }
}

public sealed class CanvasRenderTarget : CanvasBitmap
{
	public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi = 96)
		: base(resourceCreator, width, height, dpi) { }

	public CanvasDrawingSession CreateDrawingSession() => new(this, Dpi);

	public static new CanvasRenderTarget CreateFromDirect3D11Surface(ICanvasResourceCreator resourceCreator, IDirect3DSurface surface)
		=> new(resourceCreator, surface.Description.Width, surface.Description.Height);
}

/// <summary>Recorded drawing to replay later; it records nothing, so it has empty bounds.</summary>
public sealed class CanvasCommandList(ICanvasResourceCreator resourceCreator) : ICanvasImage, ICanvasResourceCreator
{
	public CanvasDevice Device { get; } = resourceCreator.Device;

	public CanvasDrawingSession CreateDrawingSession() => new(this, 96);

	public Rect GetBounds(ICanvasResourceCreator resourceCreator) => Rect.Empty;

	public void Dispose() { }
}

/// <summary>Drawing calls onto a target. It keeps its transform and blend; every draw call does nothing.</summary>
public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
{
	internal CanvasDrawingSession(ICanvasResourceCreator target, float dpi)
	{
		Device = target.Device;
		Dpi = dpi;
	}

	public CanvasDevice Device { get; }
	public float Dpi { get; }
	public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
	public CanvasBlend Blend { get; set; }
	public CanvasAntialiasing Antialiasing { get; set; }

	public void Clear(Color color) { }

	public CanvasActiveLayer CreateLayer(float opacity) => new();
	public CanvasActiveLayer CreateLayer(float opacity, Rect clipRectangle) => new();
	public CanvasActiveLayer CreateLayer(float opacity, CanvasGeometry clipGeometry) => new();
	public CanvasActiveLayer CreateLayer(ICanvasBrush opacityBrush) => new();
	public CanvasActiveLayer CreateLayer(ICanvasBrush opacityBrush, Rect clipRectangle) => new();

	public void DrawImage(ICanvasImage image) { }
	public void DrawImage(ICanvasImage image, float x, float y) { }
	public void DrawImage(ICanvasImage image, Vector2 offset) { }
	public void DrawImage(ICanvasImage image, Rect destinationRectangle) { }
	public void DrawImage(ICanvasImage image, float x, float y, Rect sourceRectangle, float opacity = 1,
		CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear) { }
	public void DrawImage(ICanvasImage image, Vector2 offset, Rect sourceRectangle, float opacity = 1,
		CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear) { }
	public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity = 1,
		CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear) { }

	public void FillRectangle(Rect rect, Color color) { }
	public void FillRectangle(Rect rect, ICanvasBrush brush) { }
	public void FillRectangle(float x, float y, float w, float h, Color color) { }
	public void FillRectangle(float x, float y, float w, float h, ICanvasBrush brush) { }

	public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }

	public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }
	public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, ICanvasBrush brush) { }
	public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
	public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, ICanvasBrush brush) { }
	public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
	public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, ICanvasBrush brush, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }

	public void FillEllipse(Rect rect, Color color) { }
	public void FillEllipse(Vector2 centerPoint, float radiusX, float radiusY, Color color) { }
	public void FillEllipse(float x, float y, float radiusX, float radiusY, Color color) { }
	public void DrawEllipse(Vector2 centerPoint, float radiusX, float radiusY, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
	public void DrawEllipse(float x, float y, float radiusX, float radiusY, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }

	public void FillCircle(Vector2 centerPoint, float radius, Color color) { }
	public void FillCircle(Vector2 centerPoint, float radius, ICanvasBrush brush) { }
	public void FillCircle(float x, float y, float radius, Color color) { }
	public void FillCircle(float x, float y, float radius, ICanvasBrush brush) { }
	public void DrawCircle(Vector2 centerPoint, float radius, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
	public void DrawCircle(float x, float y, float radius, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }

	public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
	public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }

	public void FillGeometry(CanvasGeometry geometry, Color color) { }
	public void FillGeometry(CanvasGeometry geometry, ICanvasBrush brush) { }
	public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }
	public void DrawGeometry(CanvasGeometry geometry, ICanvasBrush brush, float strokeWidth = 1, CanvasStrokeStyle? strokeStyle = null) { }

	public void DrawText(string text, float x, float y, Color color, CanvasTextFormat? format = null) { }
	public void DrawText(string text, Rect rectangle, Color color, CanvasTextFormat? format = null) { }
	public void DrawText(string text, float x, float y, float w, float h, Color color, CanvasTextFormat? format = null) { }
	public void DrawTextLayout(CanvasTextLayout textLayout, Vector2 point, Color color) { }
	public void DrawTextLayout(CanvasTextLayout textLayout, Vector2 point, ICanvasBrush brush) { }
	public void DrawTextLayout(CanvasTextLayout textLayout, float x, float y, Color color) { }
	public void DrawTextLayout(CanvasTextLayout textLayout, float x, float y, ICanvasBrush brush) { }

	public void Dispose() { }
}

/// <summary>A layer pushed by CreateLayer, popped when disposed.</summary>
public sealed class CanvasActiveLayer : IDisposable
{
	public void Dispose() { }
}

/// <summary>A swap chain for a CanvasSwapChainPanel; with no screen behind it, presenting shows nothing.</summary>
public sealed class CanvasSwapChain : ICanvasResourceCreator, IDisposable
{
	public CanvasSwapChain(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
	{
		Device = resourceCreator.Device;
		Dpi = dpi;
	}

	public CanvasDevice Device { get; }
	public float Dpi { get; }

	public CanvasDrawingSession CreateDrawingSession(Color clearColor) => new(this, Dpi);

	public void ResizeBuffers(float newWidth, float newHeight) { }

	public void Present() { }

	public void Dispose() { }
}

public enum CanvasAlphaMode { Premultiplied = 0, Straight = 1 }
public enum CanvasBitmapFileFormat { Png = 2, Jpeg = 3 }
public enum CanvasImageInterpolation { NearestNeighbor = 0, Linear = 1, Anisotropic = 4, HighQualityCubic = 5 }
public enum CanvasBlend { SourceOver = 0, Add = 3 }
public enum CanvasAntialiasing { Antialiased = 0 }
public enum CanvasEdgeBehavior { Clamp = 0, Wrap = 1 }
