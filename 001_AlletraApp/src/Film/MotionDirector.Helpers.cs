/*
 * Supports MotionDirector with small state holders that carry data between its steps, plus a logo
 * rescaler. MixBuilder opens the music and voiceover, records every reader it opens, and hands
 * effect cues to Cues, whose Open it caches in Opener on first use. RevisePrompt wraps a
 * ReviseRequest's wording and original code into one prompt appended after the given content
 * items. BuildState routes each progress step to both the run log and the report callback.
 * CritiqueState keeps the current film code and only replaces it when a written revision passes
 * the page checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Alletra.App.Render;
using Alletra.Core;
using Alletra.Core.Film;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Alletra.App.Film;

public static partial class MotionDirector
{
	private sealed partial class Cues
	{
		/// <summary>The one cue library; its Open is kept in Opener once the first mix asks for it.</summary>
		internal static readonly Cues Instance = new();
		/// <summary>
		/// Null until the first MixBuilder.Mix call stores Instance.Open here; later mixes reuse
		/// the same delegate.
		/// </summary>
		internal static Func<string, (IAudioSource, double, System.IDisposable)?>? Opener;

		/// <summary>
		/// Returns null when the library yields no file or the reader can't open it; otherwise one
		/// reader serves both as the audio source and as the disposable handed back.
		/// </summary>
		internal (IAudioSource, double, System.IDisposable)? Open(string id)
		{
			var file = SoundLibrary.EnsureFile(SoundFiles.Folder, id);
			var r = file == null ? null : AudioReader.Open(file, 0);
			if (r == null) return null;
			// A reader that declares no length falls back to the cue's catalogued length, or one second.
			var duration = r.Duration > 0 ? r.Duration : (SoundLibrary.Find(id)?.Length ?? 1.0);
			return (r, duration, r);
		}
	}

	private sealed class ReviseRequest
	{
		public (double, double)? range;
		public string request;
		public string original;
		public System.Action<string> progress;
		public ReviseRequest()
		{
		}
		/// <summary>
		/// A frame counts when no range is set, or when its time falls in the range widened by 0.2
		/// s on each side: range (3, 5) accepts t from 2.8 to 5.2.
		/// </summary>
		internal bool InRange((double t, byte[] jpeg, int w, int h) f) => !range.HasValue || (f.t >= range.Value.Item1 - 0.2 && f.t <= range.Value.Item2 + 0.2);
		/// <summary>
		/// Case-insensitive substring test on the request text; NotAskedFor below runs the same
		/// test.
		/// </summary>
		internal bool NotMentioned(string s) => !request.Contains(s, StringComparison.OrdinalIgnoreCase);
		internal bool NotAskedFor(string s) => !request.Contains(s, StringComparison.OrdinalIgnoreCase);
		/// <summary>
		/// p is a fraction truncated to a whole percent: 0.456 gives "Rendering… 45%".
		/// </summary>
		internal void Rendering(double p) => progress($"Rendering… {(int)(p * 100)}%");
	}

	private sealed class RevisePrompt
	{
		public string scope;
		public string looking;
		public string screenText;
		public string designs;
		public string fixedLength;
		public System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject> content;
		public ReviseRequest ask;
		public RevisePrompt()
		{
		}
		/// <summary>
		/// scope, looking, screenText and designs are joined with no separator, so each must carry
		/// its own line breaks; patch switches between asking for only the changed scenes (plus an
		/// optional PRELUDE block) and the whole file, and the original code always closes the
		/// prompt.
		/// </summary>
		internal string Prompt(bool patch) =>
			$"This is a finished launch film you made (film.js below). The client watched it and asks for a change:\r\n“{ask.request}”\r\n\r\n{scope}{looking}{screenText}{designs}\r\nMake exactly that change, the way the best motion designer would. Everything the request doesn't touch stays as it is —\r\nsame scenes, words, timing, assets and motion. Keep the total length exactly {fixedLength}s so the film\r\nstays on its music, and keep all runtime rules.\r\n{(patch ? "Return ONLY the scenes you change, each one complete — the whole `M.scene({ id: … }, (s) => { … });` call — in ```js blocks\r\n(several scenes may share a block). Don't return scenes you didn't change. If the change needs a helper or constant outside the\r\nscenes, also return everything before the first M.scene as a ```js block whose first line is `// PRELUDE`.\r\nNever add, remove, rename or reorder scenes, and keep every scene's duration." : "Return the COMPLETE updated file in one ```js block.")}\r\n\r\n```js\r\n{ask.original}\r\n```";
		/// <summary>
		/// Copies the given content and appends the prompt text last, so it follows every content
		/// item.
		/// </summary>
		internal System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject> Message(bool patch) => new System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject>(content){ ClaudeContent.Text(Prompt(patch)) };
	}

	private sealed class LaunchAssets
	{
		public System.Text.Json.Nodes.JsonObject launch;
		public string project;
		public LaunchAssets()
		{
		}
		/// <summary>
		/// Gives an empty string when the key is missing or holds anything but a string.
		/// </summary>
		internal string LaunchText(string k) => launch[k] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
		/// <summary>
		/// e is the extension without the dot: "png" gives the project folder's logo.png.
		/// </summary>
		internal string LogoPath(string e) => Path.Combine(project, "logo." + e);
	}

	private sealed class MixBuilder
	{
		public System.Collections.Generic.List<AudioReader> readers;
		public MusicPlan music;
		public string voiceover;
		public System.Collections.Generic.IReadOnlyList<CaptionWord> words;
		public MixBuilder()
		{
		}
		internal FilmMix Mix(double duration, System.Collections.Generic.IReadOnlyList<SfxEvent> sfx)
		{
			// Goes through Open so a readable song is recorded in readers; an unreadable one
			// leaves song null.
			var song = Open(music.File);
			var vo = voiceover != null && File.Exists(voiceover) ? Open(voiceover) : null;
			// Music available after the offset: a 120 s song with offset 30 yields 90; a missing
			// song or an offset past its end yields 0.
			var mix = new FilmMix(duration, song, music.Offset, Math.Max(0, (song?.Duration ?? 0) - music.Offset),
				vo, vo?.Duration ?? 0, words.Select(w => new VoiceWord(w.T, w.D)).ToList());
			// Each effect cue is read from the sound library.
			mix.AddEffects(sfx, Cues.Opener ?? (Cues.Opener = Cues.Instance.Open));
			return mix;
		}
		/// <summary>
		/// Only readers that open are added, so readers holds exactly what this builder opened.
		/// </summary>
		internal AudioReader Open(string path)
		{
			var r = AudioReader.Open(path, 0);
			if (r != null) readers.Add(r);
			return r;
		}
	}

	private sealed class BuildState
	{
		public RunLog runLog;
		public System.Action<string> report;
		public FilmResume resume;
		public FilmBrief b;
		public ResolvedLock lockFound;
		public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<UiRegion>> maps;
		public Run run;
		public System.Collections.Generic.Dictionary<int, (System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject> visuals, System.Text.Json.Nodes.JsonObject product)> models;
		public MusicPlan music;
		public System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject> components;
		public System.Func<string, System.Threading.Tasks.Task<string>> review;
		public BuildState()
		{
		}
		internal void Step(string m)
		{
			runLog.Step(m);
			report(m);
		}
		/// <summary>
		/// A step counts as done when the current resume entry already has its key.
		/// </summary>
		internal bool Done(string s) => resume.Current.Steps.ContainsKey(s);
		internal LockCoverage Coverage() => BrandLockRuntime.Coverage(b, lockFound);
		/// <summary>
		/// The asset index travels back with the model so each result can be placed by index; an
		/// asset with no UI map gets an empty list.
		/// </summary>
		internal async Task<(int, (System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject> visuals, System.Text.Json.Nodes.JsonObject product))> ScreenModel(int i)
		{
			var index = i;
			var model = await FilmServices.Studio.ScreenModels(b.Assets[i], maps.GetValueOrDefault(i) ?? new(), b.Product, run.Catalog.Item1,
				b.AssetNotes.TryGetValue(b.Assets[i], out var noteText) ? noteText : null, false);
			return (index, model);
		}
		internal System.Text.Json.Nodes.JsonObject ProductOf(int k) => models[k].product;
		internal string Brief() => MotionDirector.BriefText(run, b, music, components);
		internal async Task Review(string text) => await review(text);
		/// <summary>
		/// Routed through Step so render progress reaches both the run log and the report callback.
		/// </summary>
		internal void Rendering(double p) => Step($"Rendering… {(int)(p * 100)}%");
	}

	private sealed class AssetCopy
	{
		public string dir;
		public int total;
		public System.Threading.CancellationToken cancel;
		public FilmBrief b;
		public System.Collections.Generic.Dictionary<string, string> notes;
		public AssetCopy()
		{
		}
		/// <summary>
		/// Adds the count ScrubAsync returns to total, and falls back to the original path when no
		/// scrubbed file was written.
		/// </summary>
		internal async Task<string> Scrub(string path, string sub)
		{
			// Each asset is scrubbed into its own sub-folder of the page folder.
			var folder = Path.Combine(dir, sub);
			Directory.CreateDirectory(folder);
			var output = Path.Combine(folder, Path.GetFileName(path));
			total += await PrivacyScrub.ScrubAsync(path, output, cancel, null, null);
			// The asset's note follows it to the scrubbed copy.
			if (b.AssetNotes.TryGetValue(path, out var noted)) notes[output] = noted;
			return File.Exists(output) ? output : path;
		}
	}

	private sealed class CritiqueState
	{
		public Run run;
		public string code;
		public FilmBrief b;
		public MusicPlan music;
		public System.Threading.CancellationToken cancel;
		public string folder;
		public FilmMode mode;
		public System.Collections.Generic.IReadOnlyList<double> energy;
		public CritiqueState()
		{
		}
		/// <summary>
		/// A design need is unbuilt when no design in the run shares its Id.
		/// </summary>
		internal bool Unbuilt(DesignNeed r) => run.Designs.All(d => d.Id != r.Id);
		/// <summary>
		/// A critique revision is dropped outright if KeepsContent rejects it; otherwise it is
		/// written, checked and either kept as code or overwritten by the previous code.
		/// </summary>
		internal async Task Apply(FilmChecks.StillSet stills, string critic)
		{
			var revised = await Critique(run, code, stills, b, music, critic, cancel);
			if (!KeepsContent(revised, code, b)) return;
			// The baseline is counted before writing so the later comparison measures the revision
			// alone.
			var before = (await FilmChecks.Audit(folder, cancel)).Count;
			FilmPage.Write(b, music, revised, folder, mode, energy);
			// A revision that fails the check, or adds more than one audit finding, is undone.
			var keep = await FilmChecks.Check(folder, cancel) == null && (await FilmChecks.Audit(folder, cancel)).Count <= before + 1;
			if (keep) code = revised; else FilmPage.Write(b, music, code, folder, mode, energy);
		}
		internal async Task<System.Collections.Generic.List<string>> Findings()
		{
			var errors = await FilmChecks.Audit(folder, cancel);
			// With the ShowcaseCritic flag on, design-audit findings for index.html are added to
			// the page audit.
			if (DirectorFlags.ShowcaseCritic) errors.AddRange((await DesignAudit(folder, cancel, "index.html")).Item1);
			return errors;
		}
	}

	/// <summary>Scale a logo image to fit within 1024 px and write it as logo.png in the asset folder.</summary>
	/// <returns>The pixel size written, or null if the file can't be read or decoded.</returns>
	private static async Task<(int w, int h)?> WriteLogoPng(string path, string assetDir)
	{
		try
		{
			using var source = new InMemoryRandomAccessStream();
			await source.WriteAsync((await File.ReadAllBytesAsync(path)).AsBuffer());
			source.Seek(0ul);
			var decoder = await BitmapDecoder.CreateAsync(source);
			// Shrinks only, by the longer side: 3000×1500 gives ratio 1024/3000, so 1024×512; a
			// 800×600 image keeps ratio 1.
			var ratio = Math.Min(1d, 1024.0 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
			// Rounding is clamped to at least one pixel so an extreme aspect ratio can't give a
			// zero side.
			var width = (uint)Math.Max(1d, Math.Round(decoder.PixelWidth * ratio));
			var height = (uint)Math.Max(1d, Math.Round(decoder.PixelHeight * ratio));
			// Pixels are read as stored, with EXIF orientation and colour management skipped, and
			// scaled by the transform in the same call.
			var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
				new BitmapTransform { ScaledWidth = width, ScaledHeight = height, InterpolationMode = BitmapInterpolationMode.Fant },
				ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
			using var encoded = new InMemoryRandomAccessStream();
			var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, encoded);
			// Written at 96 DPI with the same premultiplied BGRA layout it was read in.
			encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, width, height, 96.0, 96.0, pixels.DetachPixelData());
			await encoder.FlushAsync();
			encoded.Seek(0ul);
			// The encoded PNG is copied out of the in-memory stream in one read sized to the whole
			// stream.
			var bytes = new byte[encoded.Size];
			await encoded.ReadAsync(bytes.AsBuffer(), (uint)encoded.Size, InputStreamOptions.None);
			await File.WriteAllBytesAsync(Path.Combine(assetDir, "logo.png"), bytes);
			return ((int)width, (int)height);
		}
		catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is ArgumentException || ex is COMException)
		{
			// Only I/O, invalid-operation, argument and COM failures become null; any other
			// exception propagates.
			return null;
		}
	}
}
