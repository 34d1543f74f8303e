/*
 * Encodes a sequence of RGB32 frames into an H.264 MP4 file through a Media Foundation sink
 * writer. WriteFrames sets up the output and input stream types and then makes one memory buffer
 * and sample per frame. An optional painter fills each frame's pixel span in place, and without
 * one every frame stays black. Output goes to a side file that replaces the target only after the
 * writer is finalized.
 */
using SharpGen.Runtime;
using Vortice.MediaFoundation;
using static Alletra.App.Render.MediaFoundation;

namespace Alletra.App.Film;

internal static class CanvasVideo
{
    const int Width = 320, Height = 180, Fps = 10;

    /// <summary>
    /// The frame count is the duration times Fps, rounded up, with a floor of 2; for example, 1.25
    /// seconds at 10 fps gives 12.5, which becomes 13 frames.
    /// </summary>
    public static void Write(string path, double duration, CancellationToken cancel = default)
        => WriteFrames(path, Width, Height, Fps, Math.Max(2, (int)Math.Ceiling(duration * Fps)), null, cancel);

    public static unsafe void WriteFrames(string path, int Width, int Height, int Fps, int frames, FramePainter? paint, CancellationToken cancel = default)
    {
        EnsureStarted();
        try { File.Delete(path); } catch (IOException) { }
        // The side file keeps a half-written video from ever appearing at the real path.
        string part = path + ".part.mp4";

        IMFSinkWriter writer = null!;
        try
        {
            using (var a = MediaFactory.MFCreateAttributes(2))
            {
                a.Set(SinkWriterAttributeKeys.DisableThrottling, true);
                a.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
                writer = MediaFactory.MFCreateSinkWriterFromURL(part, null, a);
            }

            int stream;
            using (var output = MediaFactory.MFCreateMediaType())
            using (var input = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
                output.Set(MediaTypeAttributeKeys.AvgBitrate, 200_000u);
                output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                output.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
                output.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));
                output.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                stream = writer.AddStream(output);
                input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                input.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
                input.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));
                input.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                writer.SetInputMediaType(stream, input, null);
            }

            writer.BeginWriting();
            for (int f = 0; f < frames; f++)
            {
                cancel.ThrowIfCancellationRequested();
                // RGB32 takes 4 bytes per pixel, so a 320x180 frame needs 230,400 bytes.
                using var buffer = MediaFactory.MFCreateMemoryBuffer(Width * Height * 4);
                buffer.Lock(out nint p, out _, out _);
                var span = new Span<byte>((void*)p, Width * Height * 4);
                // The buffer is cleared before painting, so pixels the painter skips, or every
                // pixel when it is null, stay zero.
                span.Clear();
                paint?.Invoke(f, span);
                buffer.Unlock();
                buffer.CurrentLength = Width * Height * 4;
                IMFSample? sample = MediaFactory.MFCreateSample();
                try
                {
                    sample.AddBuffer(buffer);
                    // Times are in 100-nanosecond units; at 10 fps each frame lasts 1,000,000
                    // units and frame 3 starts at 3,000,000.
                    sample.SampleTime = f * 10_000_000L / Fps;
                    sample.SampleDuration = 10_000_000L / Fps;
                    writer.WriteSample(stream, sample);
                }
                finally
                {
                    sample?.Dispose();
                }
            }
            writer.Finalize();
            writer.Dispose();
            // Setting the writer to null stops the finally block from disposing it a second time.
            writer = null!;
            File.Move(part, path, true);
        }
        finally
        {
            writer?.Dispose();
            // This removes the side file left behind by a cancellation or a failure.
            try { if (File.Exists(part)) File.Delete(part); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The first value goes in the high 32 bits and the second in the low 32 bits, so 320x180 packs
    /// as (320 &lt;&lt; 32) | 180.
    /// </summary>
    static ulong Pack(int a, int b) => ((ulong)(uint)a << 32) | (uint)b;
}
