using Microsoft.Graphics.Canvas;

namespace Alletra.App.Render.Motion;

internal sealed partial class MotionFrames
{
	// One frame at one decode width: from the cache when held, else decoded (off this thread, so a
	// caller on the UI thread can wait for it) and kept, then the cache is trimmed to its budget.
	private CanvasBitmap? Load(string folder, int index, int width)
	{
		var key = (folder, index, width);
		lock (gate)
			if (cache.TryGetValue(key, out var hit)) { cache[key] = (hit.bitmap, hit.bytes, ++tick); return hit.bitmap; }
		var bitmap = Task.Run(() => Decode(MotionClips.FramePath(folder, index), width)).GetAwaiter().GetResult();
		if (bitmap == null) return null;
		lock (gate)
		{
			if (disposed) { bitmap.Dispose(); return null; }
			if (cache.TryGetValue(key, out var raced)) { bitmap.Dispose(); return raced.bitmap; }
			long size = (long)bitmap.SizeInPixels.Width * bitmap.SizeInPixels.Height * 4;
			cache[key] = (bitmap, size, ++tick);
			bytes += size;
			Trim();
		}
		return bitmap;
	}
}
