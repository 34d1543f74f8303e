using System.Text.Json;
using Alletra.Core;

namespace Alletra.App.Render.Motion;

// The downloadable clips: the motion screens rendered into frame folders. Both sides
// share MotionPage, so a downloaded clip and a block described by hand are the same drawing.
internal static class MotionClips
{
	public const int Fps = 30;

	// How many renderers to run at once, by the memory that's available: one up to
	// 4.5 GB, two up to 8.5 GB, three beyond.
	public static int Workers()
	{
		// Available memory in GiB, e.g. 6 GB of available memory gives two renderers.
		var gb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
		return gb <= 4.5 ? 1 : gb <= 8.5 ? 2 : 3;
	}

	public static event Action<string>? Rendered;

	/// <summary>
	/// Five-digit zero padding keeps files in frame order up to 99999 frames; frame 42 is
	/// frames/00042.png.
	/// </summary>
	public static string FramePath(string folder, int index) => Path.Combine(folder, "frames", $"{index:00000}.png");

	// What's readable from a clip's folder, if it's a frame chain at all: its rate,
	// how many frames, and the size they were rendered at.
	public static (int fps, int count, int width, int height)? Describe(string folder)
	{
		try
		{
			// A missing folder or file, bad JSON or a missing field all end as null rather than an
			// exception.
			using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "frames", "frames.json")));
			var root = meta.RootElement;
			return (
				root.GetProperty("fps").GetInt32(),
				root.GetProperty("count").GetInt32(),
				root.GetProperty("width").GetInt32(),
				root.GetProperty("height").GetInt32());
		}
		catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException)
			{ return null; }
	}

	// A screen clip: render the HTML/CSS screen with its data, one PNG per frame.
	public static async Task<MotionClip> MakeAsync(
		string screenId, System.Text.Json.Nodes.JsonObject data,
		double? duration, BrandKit brand, string root,
		Action<double>? progress = null, CancellationToken cancel = default,
		IReadOnlyDictionary<string, byte[]>? images = null)
	{
		var screen = ScreenLibrary.Find(screenId) ?? throw new InvalidOperationException($"There's no “{screenId}” screen.");
		var length = duration ?? screen.Duration;
		// Six hex digits of a fresh GUID keep two clips of the same screen from sharing a folder.
		var folder = Path.Combine(root, $"screen-{screenId}-{Guid.NewGuid().ToString("N")[..6]}");
		MotionPage.Prepare(screenId, data, length, brand, folder, screen.Name);

		// Images the page reads, written beside it.
		if (images is not null)
			foreach (var (name, png) in images)
				await File.WriteAllBytesAsync(Path.Combine(folder, Path.GetFileName(name)), png, cancel);

		// A glass title has its rect read from the page while rendering.
		var needsTitleRect = screenId == "titles" && data["ground"]?.GetValue<string>() == "glass";
		var titleRect = await RenderAsync(folder, length, progress, cancel, readTitleRect: needsTitleRect);
		return new MotionClip(folder, screen.Name, length, $"screen:{screenId}"){ TitleRect = titleRect };
	}

	// The folder part of MakeAsync: where a clip will be rendered into, and what it
	// said, without spending the time the render takes.
	public static (string folder, double duration, string name) Prepare(
		string screenId, System.Text.Json.Nodes.JsonObject data, double? duration, BrandKit brand, string root)
	{
		var screen = ScreenLibrary.Find(screenId) ?? throw new InvalidOperationException($"There's no “{screenId}” screen.");
		var length = duration ?? screen.Duration;
		var folder = Path.Combine(root, $"screen-{screenId}-{Guid.NewGuid().ToString("N")[..6]}");
		MotionPage.Prepare(screenId, data, length, brand, folder, screen.Name);
		return (folder, length, screen.Name);
	}

	// Render a project's frames into `<folder>/frames`, overwriting whatever was
	// there. Parallel: each renderer takes every n-th frame.
	public static async Task<Rect?> RenderAsync(string folder, double duration,
		Action<double>? progress = null, CancellationToken cancel = default, int? workers = null, bool readTitleRect = false)
	{
		Rect? titleRect = null;
		var frames = Path.Combine(folder, "frames");
		if (Directory.Exists(frames)) Directory.Delete(frames, true);
		Directory.CreateDirectory(frames);
		// Rounded to whole frames, never fewer than one: 2.5 s at 30 fps is 75 frames, and a zero
		// duration still gives a single frame.
		var count = Math.Max(1, (int)Math.Round(duration * Fps));
		var done = 0;
		// No more renderers than frames, so each one has at least one index to start on.
		var n = Math.Min(workers ?? Workers(), count);
		var renderers = new List<MotionRenderer>();
		try
		{
			// The pages render at 1920×1080.
			var opening = Enumerable.Range(0, n)
				.Select(_ => MotionRenderer.OpenAsync(folder, 1920, 1080, cancel, "index.html", null, 1)).ToList();
			foreach (var open in opening)
				renderers.Add(await open);
			// Ask the first page once where the titles glass is.
			if (readTitleRect) titleRect = await renderers[0].TitleRectAsync(cancel);
			await Task.WhenAll(renderers.Select(async (renderer, k) =>
			{
				// Renderer k takes k, k+n, k+2n…; with n = 3 and 75 frames, renderer 1 draws 1, 4,
				// … 73. Frames finish out of order, so the file name carries the order.
				for (var i = k; i < count; i += n)
				{
					cancel.ThrowIfCancellationRequested();
					var png = await renderer.FramePngAsync(i / (double)Fps, cancel);
					await File.WriteAllBytesAsync(FramePath(folder, i), png, cancel);
					// done is shared by every renderer and the increment isn't atomic, so a
					// progress value can repeat or skip.
					progress?.Invoke(++done / (double)count);
				}
			}));
			// Written only after every frame is on disk; Describe reads this file, so a folder
			// without it isn't a clip.
			await File.WriteAllTextAsync(Path.Combine(frames, "frames.json"),
				JsonSerializer.Serialize(new { fps = Fps, count, width = 1920, height = 1080 }), cancel);
		}
		catch
		{
			// A render that dies part way leaves frames and no frames.json;
			// no metadata, no clip.
			try { Directory.Delete(frames, true); } catch (IOException) { }
			// The cancellation or render error still reaches the caller after the partial frames
			// are gone.
			throw;
		}
		finally
			{ foreach (var renderer in renderers) renderer.Dispose(); }
		// Raised only on success, after the renderers are disposed.
		Rendered?.Invoke(folder);
		return titleRect;
	}
}
