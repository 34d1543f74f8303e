using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Alletra.App.Render.Motion;

// Motion-screen frames, decoded onto the GPU with the next few fetched ahead. Keyed
// by clip folder, frame and decode width, and bounded by a byte budget.
internal sealed partial class MotionFrames(CanvasDevice device) : IDisposable
{
	private const long Budget = 96L << 20;
	private readonly CanvasDevice device = device;
	private readonly Dictionary<(string folder, int index, int width), (CanvasBitmap bitmap, long bytes, long used)> cache = [];
	private readonly HashSet<(string folder, int index, int width)> loading = [];
	private readonly object gate = new();
	private readonly SemaphoreSlim readers = new(2);
	private readonly Dictionary<string, (int fps, int count, int width, int height)?> infos = [];
	private long bytes, tick;
	private bool disposed;

	// The bitmap for the player's current local time, or null when the folder holds
	// no frame chain. Frames decode at the target width rounded up to a step, capped
	// at the rendered width, so nearby sizes share a cache entry; the next four
	// frames are fetched ahead.
	private const int DecodeStep = 160;

	public CanvasBitmap? Get(string folder, double local, int targetWidth)
	{
		folder = Path.GetFullPath(folder);
		(int fps, int count, int width, int height)? info;
		lock (gate)
			if (!infos.TryGetValue(folder, out info)) infos[folder] = info = MotionClips.Describe(folder);
		if (info is not { count: > 0 } i) return null;
		// Time maps to a frame by flooring and clamping: 1.05 s at 30 fps is frame 31, and times
		// past the end hold the last frame.
		var index = Math.Clamp((int)Math.Floor(Math.Max(0, local) * i.fps), 0, i.count - 1);
		// Rounds up to a multiple of 160: a 700 px target decodes at 800, capped at the rendered
		// 1920.
		var decode = Math.Min(i.width, (targetWidth + DecodeStep - 1) / DecodeStep * DecodeStep);
		var bitmap = Load(folder, index, decode);
		for (var ahead = 1; ahead <= 4 && index + ahead < i.count; ahead++) Prefetch(folder, index + ahead, decode);
		return bitmap;
	}

	private void Prefetch(string folder, int index, int width)
	{
		var key = (folder, index, width);
		lock (gate)
			if (disposed || cache.ContainsKey(key) || !loading.Add(key)) return;
		_ = Task.Run(async () =>
		{
			// At most two background decodes run at once.
			await readers.WaitAsync();
			try { Load(folder, index, width); }
			finally
			{
				readers.Release();
				// Cleared in finally so a failed load doesn't block a later prefetch of the same
				// frame.
				lock (gate) loading.Remove(key);
			}
		});
	}

	private void Trim()
	{
		// Never trims below eight entries, so a budget of 96 MiB can be exceeded when single
		// frames are large.
		while (bytes > Budget && cache.Count > 8)
		{
			// The least recently used frame is what goes.
			var oldest = cache.MinBy(c => c.Value.used);
			bytes -= oldest.Value.bytes;
			cache.Remove(oldest.Key);
			oldest.Value.bitmap.Dispose();
		}
	}

	/// <summary>Forget what's cached of a clip's frames — its chain was just re-rendered
	/// to the same folder.</summary>
	public void Forget(string folder)
	{
		folder = Path.GetFullPath(folder);
		lock (gate)
		{
			infos.Remove(folder);
			// Copied to a list first because entries are removed while iterating.
			foreach (var key in cache.Keys.Where(k => k.folder == folder).ToList())
			{
				bytes -= cache[key].bytes;
				cache.Remove(key);
			}
		}
	}

	public void Dispose()
	{
		lock (gate)
		{
			// Set under the lock so prefetches started afterwards return without queuing.
			disposed = true;
			foreach (var entry in cache.Values) entry.bitmap.Dispose();
			cache.Clear();
			bytes = 0;
		}
	}

	// The PNG at its natural size, or scaled down by the decoder to the asked width.
	private async Task<CanvasBitmap?> Decode(string path, int width)
	{
		if (!File.Exists(path)) return null;
		using var stream = new InMemoryRandomAccessStream();
		{
			var png = await File.ReadAllBytesAsync(path);
			await stream.WriteAsync(png.AsBuffer());
		}
		stream.Seek(0);
		var decoder = await BitmapDecoder.CreateAsync(stream);
		var scale = (double)width / decoder.PixelWidth;
		// Scales of 0.999 or more decode at natural size; the decoder only scales down.
		var transform = scale >= 0.999 ? new BitmapTransform()
			: new BitmapTransform { ScaledWidth = (uint)width, ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)), InterpolationMode = BitmapInterpolationMode.Fant };
		var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
		// Must match the transform above, or the byte count won't fit the bitmap size.
		var (w, h) = scale >= 0.999 ? ((int)decoder.PixelWidth, (int)decoder.PixelHeight) : (width, (int)Math.Max(1, Math.Round(decoder.PixelHeight * scale)));
		return CanvasBitmap.CreateFromBytes(device, data.DetachPixelData(), w, h, DirectXPixelFormat.B8G8R8A8UIntNormalized, 96, CanvasAlphaMode.Premultiplied);
	}
}
