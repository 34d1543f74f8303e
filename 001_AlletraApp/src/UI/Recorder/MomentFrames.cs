/*
 * Turns a finished recording into a few before/after screenshots and then asks Claude to label
 * them. ExtractAsync runs on the thread pool. For each candidate time it saves two PNGs through
 * Grab and scores the pair from tiny greyscale copies. It keeps at most ten, attaches nearby
 * captions and deletes the rest. Label then sends every kept pair in one request and applies any
 * labels that parse from the reply, reading the Before and After files ExtractAsync left.
 */
using System.Text.Json.Nodes;
using Alletra.App.Render;
using Alletra.App.Film;
using Alletra.App.Claude;
using Graphics = Alletra.App.Interop.Graphics;
using VideoReader = Alletra.App.Render.VideoReader;
using Alletra.Core;

namespace Alletra.App.UI.Recorder
{
    /// <summary>
    /// Pulls the frames a finished recording is built from and sends them to
    /// Claude in one call. It is one request on purpose: the call decides what
    /// the recording is showing, not each picture.
    /// </summary>
    internal static class MomentFrames
    {
        const int MaxWidth = 1920;

        /// <summary>
        /// Grabs a before/after pair for each candidate moment, scores how
        /// different the two actually look, and keeps the best ten.
        /// </summary>
        public static Task<List<RecordingMoment>> ExtractAsync(
            ProjectBundle bundle, string folder, CancellationToken cancel)
        {
            return Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                using var reader = new VideoReader(bundle.VideoPath);
                var device = Graphics.Shared.Canvas;
                double duration = reader.Duration;
                var clicks = bundle.Input.Clicks;
                var times = RecordingMoments.Times(clicks, duration);
                // Frames are only ever shrunk. A 3840x2160 video gives 0.5 and 1920x1080 PNGs,
                // while a 1280-wide one stays as it is. The floor of 2 keeps the render target
                // size valid.
                double scale = Math.Min(1d, MaxWidth / (double)reader.Width);
                int pw = Math.Max(2, (int)(reader.Width * scale));
                int ph = Math.Max(2, (int)(reader.Height * scale));
                // Click positions are in the recorded area's units, which may differ from video
                // pixels; without an area width the video width is used.
                double logicalWidth = bundle.Input.AreaWidth > 0 ? bundle.Input.AreaWidth : reader.Width;
                var scored = new List<(RecordingMoment moment, float[] after)>();
                for (int i = 0; i < times.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    var frames = RecordingMoments.FrameTimes(times, i, duration);
                    // A candidate with no before/after pair, or with an unreadable frame, is
                    // dropped.
                    if (frames is not (var before, var after)) continue;
                    string bPath = Path.Combine(folder, $"moment-{i:00}-before.png");
                    string aPath = Path.Combine(folder, $"moment-{i:00}-after.png");
                    var beforeSmall = Grab(reader, device, before, pw, ph, bPath);
                    var afterSmall = Grab(reader, device, after, pw, ph, aPath);
                    if (beforeSmall == null || afterSmall == null) continue;
                    var click = times[i].Item2;
                    // One factor maps both click axes into saved-frame pixels. For example, an
                    // area 1280 wide saved at 1920 gives 1.5, so a click at 400,300 lands at
                    // 600,450. A moment without a click is marked at the frame centre.
                    double s = pw / logicalWidth;
                    scored.Add((new RecordingMoment
                    {
                        Time = times[i].Item1,
                        Before = bPath,
                        After = aPath,
                        Change = RecordingMoments.Diff(beforeSmall, afterSmall),
                        ClickX = click is { } c ? c.X * s : pw / 2d,
                        ClickY = click is { } c2 ? c2.Y * s : ph / 2d,
                    }, afterSmall));
                }
                // Each candidate's greyscale after-frame goes into the choice, along with whether
                // the recording had any clicks, capped at 10.
                var kept = RecordingMoments.Choose(scored, clicks.Count > 0, 10);
                var captions = bundle.Document.Captions ?? [];
                foreach (var m in kept)
                    m.Said = RecordingMoments.Said(captions, m.Time);
                // Image files of discarded candidates are removed, and a file that can't be
                // deleted is left rather than failing the extraction.
                foreach (var (m, _) in scored.Where(c => !kept.Contains(c.moment)))
                {
                    try { File.Delete(m.Before); File.Delete(m.After); }
                    catch (IOException) { }
                }
                return kept;
            }, cancel);
        }

        static float[]? Grab(VideoReader reader, Microsoft.Graphics.Canvas.CanvasDevice device, double t, int w, int h, string path)
        {
            if (!reader.Seek(t)) return null;
            using var src = Graphics.WrapBitmap(device, Graphics.SurfaceFrom(reader.Frame));
            var region = new Windows.Foundation.Rect(0, 0, reader.Width, reader.Height);
            using (var target = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, w, h, 96))
            {
                using (var session = target.CreateDrawingSession())
                    session.DrawImage(src,
                        new Windows.Foundation.Rect(0, 0, w, h),
                        region, 1f, Microsoft.Graphics.Canvas.CanvasImageInterpolation.HighQualityCubic);
                using var stream = File.Create(path);
                // This blocks until the PNG is written, which is acceptable because the work
                // already runs on a worker thread.
                target.SaveAsync(stream.AsRandomAccessStream(), Microsoft.Graphics.Canvas.CanvasBitmapFileFormat.Png)
                    .AsTask().GetAwaiter().GetResult();
            }
            // A tiny greyscale copy for scoring.
            using var small = new Microsoft.Graphics.Canvas.CanvasRenderTarget(device, 48, 27, 96);
            using (var session = small.CreateDrawingSession())
                session.DrawImage(src, new Windows.Foundation.Rect(0, 0, 48, 27), region, 1f,
                    Microsoft.Graphics.Canvas.CanvasImageInterpolation.Linear);
            var pixels = small.GetPixelBytes();
            var grey = new float[48 * 27];
            for (int i = 0; i < grey.Length; i++)
                grey[i] = (0.114f * pixels[i * 4] + 0.587f * pixels[i * 4 + 1] + 0.299f * pixels[i * 4 + 2]) / 255f;
            return grey;
        }

        /// <summary>
        /// Adds a short label per moment — the names that let the person tell
        /// their recordings apart, and that the video's script is written from.
        /// </summary>
        public static async Task Label(IList<RecordingMoment> moments, string product, CancellationToken cancel)
        {
            // With no moments or no AI service ready, nothing is sent and the moments stay
            // unlabelled.
            if (moments.Count == 0 || !LaunchStudio.AiReady) return;
            var content = new List<JsonObject>();
            // Each moment adds its before caption and image, then its after caption and image, in
            // order. An image that fails to convert is left out while its caption stays.
            for (int i = 0; i < moments.Count; i++)
            {
                content.Add(ClaudeContent.Text(RecordingMoments.BeforeCaption(moments[i], i)));
                var before = await ScreenImage.JpegAsync(moments[i].Before, 900);
                if (before != null) content.Add(ClaudeContent.Image(before, "image/jpeg"));
                content.Add(ClaudeContent.Text(RecordingMoments.AfterCaption(i)));
                var after = await ScreenImage.JpegAsync(moments[i].After, 900);
                if (after != null) content.Add(ClaudeContent.Image(after, "image/jpeg"));
            }
            content.Add(ClaudeContent.Text(RecordingMoments.LabelQuestion(product)));
            var ai = LaunchStudio.ClaudeOverride ?? AiServices.Claude;
            // Cancellation reaches the caller; any other failure is logged, and a reply that
            // doesn't parse changes nothing.
            try
            {
                string reply = await ai.SendAsync("You describe UI changes precisely and briefly.", content,
                    "claude-sonnet-5-5", 2000, "recordingMoments", cancel);
                var labels = RecordingMoments.ParseLabels(reply);
                if (labels != null) RecordingMoments.ApplyLabels(moments, labels);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { CrashLog.Write("moment labels", ex); }
        }
    }
}
