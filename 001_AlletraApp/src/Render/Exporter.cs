using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using Alletra.Core;

namespace Alletra.App.Render;

/// <summary>Offline export: we pull frames at our pace and Media Foundation does the encoding.
/// No window is painted; a 20-minute demo gives the encoder the same frame whether the PC
/// takes one second or two to produce it. The edit's own track is kept.</summary>
internal sealed class Exporter
{
	private readonly ProjectBundle bundle;
	private readonly ExportOptions options;
	private readonly FormatVersion? version;

	public double Progress { get; private set; }
	public event Action<double>? ProgressChanged;
	/// <summary>What the machine can actually encode - HEVC isn't guaranteed.</summary>
	public ExportOptions.CodecKind UsedCodec { get; private set; }

	public Exporter(ProjectBundle bundle, ExportOptions options, FormatVersion? version = null)
	{
		this.bundle = bundle;
		this.options = options;
		this.version = version;
	}

	public async Task ExportAsync(string outputPath, System.Threading.CancellationToken cancel)
	{
		Breadcrumbs.Add("export started: " + options.Format);
		// Minutes of work on battery with nothing at the wheel otherwise.
		KeepAwake(true);
		try
		{
			if (options.Format == ExportOptions.FormatKind.Gif)
				await ExportGifAsync(outputPath, cancel);
			else
				await ExportMp4Async(outputPath, cancel);
		}
		catch
		{
			// committing is true only while Commit's move runs, so the output path is deleted only
			// when that move failed. A failure earlier leaves any file already at the output path
			// untouched.
			if (committing)
			{
				try { File.Delete(outputPath); } catch (IOException) { }
			}
			throw;
		}
		finally
		{
			KeepAwake(false);
			// Anything retired during the export is safe to free now that the task that used it is gone.
			Interop.Graphics.ReleaseDeferred();
		}
	}

	private static void KeepAwake(bool on) => Interop.Native.KeepAwake(on);

	private bool committing;
	private void Commit(string tmp, string outputPath)
	{
		committing = true;
		// If the move throws, committing stays true and the catch in ExportAsync removes whatever
		// reached the output path.
		File.Move(tmp, outputPath, overwrite: true);
		committing = false;
	}

	private (FramePlanner planner, TimeMap map, VideoReader reader) Open()
	{
		var reader = new VideoReader(bundle.VideoPath);
		// Without a container duration, the time of the last recorded pointer move stands in. An
		// empty move list yields the default value.
		double duration = reader.Duration > 0 ? reader.Duration : bundle.Input.Moves.LastOrDefault().T;
		var map = new TimeMap(bundle.Slices(duration));
		var gate = VoiceEnvelope.Blocking(bundle, bundle.Document.Style, duration);
		return (new FramePlanner(bundle.Document, bundle.Input, map, duration, FormatVersions.StyleFor(bundle.Document, version), false,
								 null, gate), map, reader);
	}

	private void Report(double p) { Progress = p; ProgressChanged?.Invoke(p); }

	// --- mp4 ---------------------------------------------------------------

	/// <summary>Media Foundation pulls video frames and mixed audio through a stream source; an audio
	/// stream is added only when there is a recording, a sound or a click to mix.</summary>
	private async Task ExportMp4Async(string outputPath, System.Threading.CancellationToken cancel)
	{
		var (planner, map, reader) = Open();
		using (reader)
		{
			using var compositor = new Compositor(planner, bundle.Folder) { WaitForAssets = true };
			var (W, H) = planner.OutputSize(options.OutputHeight);
			int fps = options.FrameRate;
			var branding = options.Branding;
			// Without branding, a partial last frame still counts: 10.01 s at 30 fps gives 301
			// frames.
			int frameCount = branding?.TotalFrames(map.Duration, fps) ?? (int)Math.Ceiling(map.Duration * fps);
			double totalSeconds = branding?.Duration(map.Duration, fps) ?? map.Duration;
			var art = branding == null ? null : new BrandingArt(branding, W, H, branding.OutroStart(map.Duration, fps));
			// The outro's lead-in, in 48 kHz sample frames; a 0.5 s lead is 24000.
			long leadSamples = branding == null ? 0 : (long)Math.Round(branding.Lead(fps) * 48000);

			var device = Interop.Graphics.Shared.Canvas;
			using var source = Interop.Graphics.WrapBitmap(device, Interop.Graphics.SurfaceFrom(reader.Frame));

			// The edit's recording(s), one per input channel. Older project folders have none listed.
			var timelineAudio = new List<(IAudioSource Source, string Kind)>();
			// With no channels listed, one microphone channel at index 0 is assumed.
			var audioChannels = bundle.Input.AudioChannels ?? new List<string> { "microphone" };
			for (int i = 0; i < audioChannels.Count; i++)
			{
				var a = AudioReader.Open(bundle.VideoPath, i);
				if (a != null) timelineAudio.Add((a, audioChannels[i]));
			}
			using var sounds = new SoundBank();
			var doc = bundle.Document;
			SoundFiles.Ensure(doc.Audio ?? new());
			// The envelope walks the whole recording - only pay for it when some clip ducks under speech.
			var env = VoiceEnvelope.Ducks(doc.Audio)
					  ? VoiceEnvelope.Compute(bundle.VideoPath) : null;
			var speech = env != null ? AudioPlan.SpeechSegments(env, 50, map) : new List<(double, double)>();
			var bus = sounds.Open(AudioPlan.Build(doc, map.Duration, bundle.Folder, clip => SoundFiles.PathOf(clip, bundle.Folder), speech));
			// No audio stream is created when there is no recording, no sound and no click. The
			// container then has video only.
			var mixer = timelineAudio.Count > 0 || bus.Count > 0 || AudioMixer.HasClicks(map, doc.Style, bundle.Input.Clicks)
				? new AudioMixer(map, doc.Style, timelineAudio, bundle.Input.Clicks)
				: null;
			if (mixer != null && bus.Count > 0)
				mixer.SetSounds(bus);
			// The noise-cleaned microphone is used only when a "microphone" channel exists and a
			// cached cleaned file is found; otherwise the raw track is mixed.
			using var cleanMic = doc.Style.RemoveNoise && audioChannels.IndexOf("microphone") is int micAt && micAt >= 0
				&& NoiseRemoval.Cached(bundle.VideoPath, micAt, bundle.Folder) is { } micPath
				? new RawFloatSource(micPath) : null;
			if (mixer != null && cleanMic != null) mixer.SetCleanMicrophone(cleanMic);

			var pool = new System.Collections.Concurrent.ConcurrentBag<CanvasRenderTarget>();
			int slots = 3;
			var inFlight = new SemaphoreSlim(slots, 32);
			int nextFrame = 0;
			long audioFrame = 0;
			// Lead-in plus edit length in 48 kHz frames. A 10 s edit with a 0.5 s lead gives
			// 504000.
			long audioTotal = leadSamples + (long)(map.Duration * 48000);
			// 1920 stereo frames is 40 ms at 48 kHz, or 7680 bytes once converted to PCM.
			var mixBuffer = new float[1920 * 2];
			bool ended = false;
			Exception? frameError = null;
			TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs> onSample = async (s, e) =>
			{
				var request = e.Request;
				var deferral = request.GetDeferral();
				try
				{
					if (ended || cancel.IsCancellationRequested) { request.Sample = null; return; }

					if (request.StreamDescriptor is VideoStreamDescriptor)
					{
						// The sample request for a frame beyond frameCount ends the video stream.
						if (nextFrame >= frameCount) { request.Sample = null; return; }   // tail rung, clock ran long

						// When the encoder is slow to hand targets back, grow the pool up to 32 before waiting longer.
						bool holds = true;
						// A timeout after 250 ms proceeds without a slot but leaves holds true.
						// The Processed handler then releases one extra count, which grows
						// capacity by one, up to the semaphore's maximum of 32. At 32 it waits one
						// more second. If that also times out, holds is false, so no release
						// happens for a count never taken.
						if (!await inFlight.WaitAsync(250, cancel))
						{
							if (slots < 32) slots++;
							else holds = await inFlight.WaitAsync(1000, cancel);
						}

						int frame = nextFrame++;
						double editTime = (double)frame / fps;
						// During the outro the source instant comes from the branding schedule.
						double sourceAt = branding == null ? editTime : BrandedFrame.At(branding, frame, fps, map.Duration).EditTime;

						// Targets come back through Processed. A new one is made only when the
						// pool is empty, so the pool grows to at most the number in flight.
						if (!pool.TryTake(out var target)) target = new CanvasRenderTarget(device, W, H, 96);
						reader.Seek(map.ToSource(sourceAt));
						// using: the drawing session flushes when it is disposed.
						using (var ds = target.CreateDrawingSession())
							compositor.Draw(ds, source, reader.Width, reader.Height, sourceAt, W, H);

						var shown = target;
						CanvasRenderTarget? edit = null;
						if (art != null)
						{
							// With branding, the edit is drawn into one target and composed into a
							// second. Both stay out of the pool until the encoder is done with the
							// sample.
							edit = target;
							if (!pool.TryTake(out shown)) shown = new CanvasRenderTarget(device, W, H, 96);
							using var ds = shown.CreateDrawingSession();
							art.Compose(ds, editTime, edit);
						}

						// The timestamp is the output time, not sourceAt, so samples stay evenly
						// spaced at 1/fps even when the outro repeats source instants.
						var sample = MediaStreamSample.CreateFromDirect3D11Surface(shown, TimeSpan.FromSeconds(editTime));
						sample.Duration = TimeSpan.FromSeconds(1.0 / fps);
						// The sample references the GPU target; only return it once Media Foundation
						// has finished encoding that particular sample.
						sample.Processed += (_, _) =>
						{
							pool.Add(shown);
							if (edit != null) pool.Add(edit);
							// Release only what was acquired or granted as growth; an extra
							// release at count 32 would throw SemaphoreFullException.
							if (holds) inFlight.Release();
						};
						request.Sample = sample;
						Report((frame + 1.0) / frameCount);
					}
					else if (mixer != null)
					{
						if (audioFrame >= audioTotal) { request.Sample = null; return; }
						// The last block is shortened so audio ends exactly at audioTotal.
						int frames = (int)Math.Min(mixBuffer.Length / 2, audioTotal - audioFrame);
						// first goes negative during the branding lead-in, so the mixer sees
						// edit-relative positions. With a 0.5 s lead, output sample 0 maps to
						// -24000.
						var sample = MediaStreamSample.CreateFromBuffer(MixPcm(mixer, audioFrame - leadSamples, mixBuffer, frames).AsBuffer(),
																		TimeSpan.FromSeconds(audioFrame / 48000.0));
						sample.Duration = TimeSpan.FromSeconds(frames / 48000.0);
						audioFrame += frames;
						request.Sample = sample;
					}
				}
				catch (OperationCanceledException) { request.Sample = null; }
				catch (Exception x)
				{
					if (!ended && !cancel.IsCancellationRequested) { CrashLog.Write("export frame", x); frameError ??= x; }
					try { request.Sample = null; } catch { }
				}
				finally { deferral.Complete(); }
			};

			MediaStreamSource NewSource()
			{
				var descriptor = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)W, (uint)H));
				var stream = new MediaStreamSource(descriptor)
				{
					BufferTime = TimeSpan.Zero,                    // pull as fast as the encoder will take
					Duration = TimeSpan.FromSeconds(totalSeconds)  // progress bar and size estimate need it
				};
				if (mixer != null)
					stream.AddStreamDescriptor(new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(48000, 2, 16)));
				stream.SampleRequested += onSample;
				return stream;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
			string part = PartFile(outputPath);
			try
			{
				// Creating the empty file also truncates a leftover .part from an earlier run.
				File.WriteAllBytes(part, System.Array.Empty<byte>());   // the transcoder wants an existing (empty) file
				var file = await StorageFile.GetFileFromPathAsync(part);
				using (var outStream = await file.OpenAsync(FileAccessMode.ReadWrite))
				{
					var prepared = await PrepareAsync(NewSource, outStream, W, H, fps, mixer != null);
					await prepared.TranscodeAsync().AsTask(cancel);
				}
				// Cancellation that lands after the transcode finishes still stops the partial
				// file from replacing the output.
				cancel.ThrowIfCancellationRequested();
				if (frameError != null) throw new InvalidOperationException("Export stopped while producing a frame.", frameError);
				Commit(part, outputPath);
			}
			finally
			{
				// Set first so any sample request still arriving returns end-of-stream rather than
				// touching disposed readers or pooled targets.
				ended = true;                            // before the streams go: a late sample gets nothing
				foreach (var (track, _) in timelineAudio) ((AudioReader)track).Dispose();
				while (pool.TryTake(out var t)) t.Dispose();
				if (File.Exists(part)) try { File.Delete(part); } catch (IOException) { }
			}
		}
	}

	private static string PartFile(string outputPath)
	{
		string part = outputPath + ".part";
		// Stay clear of MAX_PATH (260 characters) when the project folder is deep.
		return part.Length < 250
			? part
			: Path.Combine(Path.GetTempPath(), $"alletra-export-{Guid.NewGuid():N}{Path.GetExtension(outputPath)}.part");
	}

	/// <summary>Mixes the next block of stereo audio and converts it to 16-bit PCM.</summary>
	private static byte[] MixPcm(AudioMixer mixer, long first, float[] buffer, int frames)
	{
		var t = buffer.AsSpan(0, frames * 2);
		// Output that comes before the edit starts (the branding lead-in) is silence.
		int silent = (int)Math.Clamp(-first, 0, frames);
		if (silent > 0) t.Slice(0, silent * 2).Clear();
		if (silent < frames) mixer.Mix(Math.Max(0, first), t[(silent * 2)..]);
		var bytes = new byte[frames * 4];
		for (int i = 0; i < frames * 2; i++)
		{
			// Clamp before the cast; a mix louder than full scale would otherwise wrap around
			// instead of clipping.
			short s = (short)Math.Clamp(t[i] * 32767f, short.MinValue, short.MaxValue);
			// Low byte first, matching little-endian 16-bit PCM.
			bytes[i * 2] = (byte)s; bytes[i * 2 + 1] = (byte)(s >> 8);
		}
		return bytes;
	}

	private async Task<PrepareTranscodeResult> PrepareAsync(Func<MediaStreamSource> newSource, IRandomAccessStream stream,
															int W, int H, int fps, bool audio)
	{
		// A machine without HEVC (plenty of Windows N boxes) refuses the encoding profile outright -
		// fall back to H.264 rather than failing Export.
		foreach (var codec in options.Codec == ExportOptions.CodecKind.Hevc
					   ? new[] { ExportOptions.CodecKind.Hevc, ExportOptions.CodecKind.H264 }
					   : new[] { ExportOptions.CodecKind.H264 })
		{
			var profile = new MediaEncodingProfile
			{
				Container = new ContainerEncodingProperties { Subtype = MediaEncodingSubtypes.Mpeg4 },
				Video = codec == ExportOptions.CodecKind.Hevc ? VideoEncodingProperties.CreateHevc()
																  : VideoEncodingProperties.CreateH264(),
				Audio = audio ? AudioEncodingProperties.CreateAac(48000, 2, 192000) : null
			};
			profile.Video.Width    = (uint)W;
			profile.Video.Height   = (uint)H;
			profile.Video.FrameRate.Numerator   = (uint)fps;
			profile.Video.FrameRate.Denominator = 1;
			profile.Video.PixelAspectRatio.Numerator   = 1;
			profile.Video.PixelAspectRatio.Denominator = 1;
			// VideoBitrate may exceed what a uint holds at large sizes, so it is capped before the
			// cast.
			profile.Video.Bitrate = (uint)Math.Min(uint.MaxValue, (options with { Codec = codec }).VideoBitrate(W, H));

			var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true };
			try
			{
				// Each attempt gets a fresh MediaStreamSource, because a source already handed to
				// one transcoder is not reused.
				var result = await transcoder.PrepareMediaStreamSourceTranscodeAsync(newSource(), stream, profile);
				if (result.CanTranscode) { UsedCodec = codec; return result; }
			}
			catch (Exception x) when (codec != ExportOptions.CodecKind.H264 && x is not OperationCanceledException)
			{
				CrashLog.Write($"export: {codec} encoder unavailable", x);
			}
			// A partial write from the failed attempt must not end up behind the next codec's container.
			stream.Seek(0); stream.Size = 0;
		}
		throw new InvalidOperationException("This PC has no video encoder Alletra can use.");
	}

	// --- gif ---------------------------------------------------------------

	private async Task ExportGifAsync(string outputPath, System.Threading.CancellationToken cancel)
	{
		var (planner, map, reader) = Open();
		using (reader)
		{
			using var compositor = new Compositor(planner, bundle.Folder) { WaitForAssets = true };
			var (W, H) = planner.OutputSize(options.OutputHeight);
			int fps = options.GifFps;
			var branding = options.Branding;
			// The outro holds on the final frame at the GIF's own rate, so the GIF is the composite too.
			int frameCount = branding?.TotalFrames(map.Duration, fps) ?? (int)Math.Ceiling(map.Duration * fps);
			var art = branding == null ? null : new BrandingArt(branding, W, H, branding.OutroStart(map.Duration, fps));

			var device = Interop.Graphics.Shared.Canvas;
			using var source = Interop.Graphics.WrapBitmap(device, Interop.Graphics.SurfaceFrom(reader.Frame));
			using var shown = new CanvasRenderTarget(device, W, H, 96);
			using var edit = art == null ? (CanvasRenderTarget?)null : new CanvasRenderTarget(device, W, H, 96);

			string part = outputPath + ".part";
			Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
			try
			{
				using (var stream = File.Create(part).AsRandomAccessStream())
				{
					var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.GifEncoderId, stream);
					var props = encoder.BitmapContainerProperties;
					await props.SetPropertiesAsync(new Dictionary<string, BitmapTypedValue>
					{
						["/appext/Application"] = new(System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"),
													 Windows.Foundation.PropertyType.UInt8Array),
						["/appext/Data"] = new(new byte[] { 3, 1, 0, 0, 0 }, Windows.Foundation.PropertyType.UInt8Array)
					});

					// The GIF delay is in hundredths of a second, so rates that do not divide 100
					// drift. For example, 15 fps gives 7, which plays at about 14.3 fps.
					ushort delay = (ushort)Math.Round(100.0 / fps);   // GIF delay: 1/100 s
					for (int f = 0; f < frameCount; f++)
					{
						cancel.ThrowIfCancellationRequested();
						double t = f / (double)fps;
						// t drives the branding art, and editTime picks the source instant. They
						// differ only during the outro.
						double editTime = branding == null ? t : BrandedFrame.At(branding, f, fps, map.Duration).EditTime;
						reader.Seek(map.ToSource(editTime));
						using (var ds = shown.CreateDrawingSession())
							compositor.Draw(ds, source, reader.Width, reader.Height, editTime, W, H);
						if (art != null)
							using (var ds = edit!.CreateDrawingSession()) art.Compose(ds, t, shown);

						// The encoder starts on frame 0, so a new frame is added only from the
						// second iteration on.
						if (f > 0) await encoder.GoToNextFrameAsync();
						encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
											 (uint)W, (uint)H, 96, 96, (art == null ? shown : edit)!.GetPixelBytes());
						await encoder.BitmapProperties.SetPropertiesAsync(new Dictionary<string, BitmapTypedValue>
						{
							["/grctlext/Delay"] = new(delay, Windows.Foundation.PropertyType.UInt16)
						});
						Report((f + 1.0) / frameCount);
					}
					await encoder.FlushAsync();
				}
				// The encoder was flushed and the stream closed above, so the move sees a complete
				// file.
				Commit(part, outputPath);
			}
			finally
			{
				if (File.Exists(part)) { try { File.Delete(part); } catch (IOException) { } }
			}
		}
	}
}
