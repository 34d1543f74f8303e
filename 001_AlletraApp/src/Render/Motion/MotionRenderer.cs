/*
 * Renders a web page headlessly and returns frames of it as PNG, JPEG or raw BGRA pixels, driving
 * a hidden, off-screen WebView2 through script calls and DevTools protocol calls. OpenAsync builds
 * the window, then LoadAsync maps the folder to a virtual host, sets the surface size, navigates,
 * and polls until the page's `M.ready` is true; frame calls require that load to have finished.
 * Each frame seeks the page's `M` object to a time, waits for an animation frame, and captures it
 * either from a running screencast or from a screenshot, falling back to the screenshot when the
 * cast misses. The cast fields are shared between ScreencastFrameAsync and the OnCastFrame event
 * handler, which hands fresh frames over through `castWaiter`. VerifyAsync and BenchAsync compare
 * and time these capture paths and return text reports.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System;
using Alletra.App.Theme;

namespace Alletra.App.Render.Motion;

/// <summary>
/// Renders a designed page headlessly: a hidden WebView2 lays the page out and DevTools
/// screenshots of the clip rectangle are the pixels. The folder is served through a virtual
/// host, because the page's relative paths need a base.
/// </summary>
internal sealed class MotionRenderer : IDisposable
{
    const string Host = "alletra-motion.local";

    /// <summary>
    /// One browser environment per process, shared by every renderer and created on first use by
    /// EnvironmentAsync.
    /// </summary>
    static CoreWebView2Environment? environment;

    internal static async Task<CoreWebView2Environment> EnvironmentAsync()
    {
        return environment ??= await CreateCoreWebView2EnvironmentWithOptionsAsync();
        async Task<CoreWebView2Environment> CreateCoreWebView2EnvironmentWithOptionsAsync()
        {
            // Browser user data lives under LocalApplicationData in Alletra\WebView2, and the
            // folder is created before the environment asks for it.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "WebView2");

            Directory.CreateDirectory(userData);

            // These flags stop Chromium from treating the window as hidden or in the background,
            // which matters because the constructor parks it far off-screen; autoplay is allowed
            // without a user gesture.
            var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = "--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding --autoplay-policy=no-user-gesture-required" };
            // A null browser folder means the installed WebView2 runtime is used.
            return await CoreWebView2Environment.CreateWithOptionsAsync(null, userData, options);
        }
    }

    readonly Window window;
    readonly WebView2 view;
    readonly string folder;
    readonly string page;
    readonly string? prelude;
    /// <summary>
    /// Set by Dispose or when the browser process fails; frame and load calls check it and throw
    /// instead of talking to a dead page.
    /// </summary>
    bool closed;

    public double PixelScale { get; }
    public int Width { get; }
    public int Height { get; }
    public string? LastError { get; private set; }
    /// <summary>
    /// Running totals in milliseconds, added to by FrameImageAsync and FramePixelsAsync, for
    /// reporting where capture time goes.
    /// </summary>
    public double SeekMs;
    public double PaintMs;
    public double CaptureMs;
    public double CastMs;
    public double DecodeMs;
    public int Captures;

    /// <summary>
    /// Set on the first cast request, so StartScreencastAsync runs at most once per renderer.
    /// </summary>
    bool castStarted;
    /// <summary>
    /// Once true, ScreencastFrameAsync returns null at once and every JPEG frame comes from a
    /// screenshot; CastWhy holds the reason.
    /// </summary>
    bool castBroken;
    public string CastWhy = "";
    CoreWebView2DevToolsProtocolEventReceiver? castReceiver;
    /// <summary>
    /// Completed by OnCastFrame with the first fresh frame; null when no capture is waiting.
    /// </summary>
    TaskCompletionSource<byte[]>? castWaiter;
    /// <summary>
    /// Unix time in seconds; frames timestamped earlier are counted stale and dropped.
    /// </summary>
    double castSince;
    /// <summary>
    /// Delivery times in ms of the last 40 successful cast frames, used by CastPatienceMs.
    /// </summary>
    readonly Queue<double> castDelays = new();
    int castAttempts;
    public int CastFrames, CastStale, CastWrongSize, CastMisses;

    /// <summary>
    /// Private: callers go through OpenAsync, so a renderer is never handed out before its page has
    /// loaded. The view is pinned top-left at exactly width by height so the layout surface matches
    /// the composition.
    /// </summary>
    MotionRenderer(string folder, int width, int height, string page, string? prelude, double pixelScale)
    {
        this.folder = folder;
        this.page = page;
        this.prelude = prelude;
        PixelScale = pixelScale;
        Width = width;
        Height = height;
        window = Windowing.Hud(width, height, resizable: false, closable: false);
        view = new WebView2 { Width = width, Height = height, DefaultBackgroundColor = Microsoft.UI.Colors.Transparent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        window.Content = new Grid { Children = { view } };
        // The window is shown, without activation, at a position far off any screen, so it can
        // paint while staying out of sight.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-30000, -30000));
        window.AppWindow.Show(false);
    }

    /// <summary>
    /// Builds the window, then loads the page; if loading fails, times out or is cancelled, the
    /// renderer is disposed before the exception is rethrown.
    /// </summary>
    public static async Task<MotionRenderer> OpenAsync(string folder, int width = 1920, int height = 1080,
        CancellationToken cancel = default, string page = "index.html", string? prelude = null, double pixelScale = 1)
    {
        var renderer = new MotionRenderer(folder, width, height, page, prelude, pixelScale);
        try { await renderer.LoadAsync(cancel); }
        catch { renderer.Dispose(); throw; }
        return renderer;
    }

    /// <summary>Saves one frame of a motion screen, prepared with its data, as a PNG (the harness's pixel test).</summary>
    public static async Task RenderAsync(string screenId, System.Text.Json.Nodes.JsonObject data, double time, double width, double height, string png)
    {
        // A fresh temp folder per call, named with the first 8 hex digits of a new GUID.
        var folder = Path.Combine(Path.GetTempPath(), "alletra-motion-" + Guid.NewGuid().ToString("N")[..8]);
        // When the screen isn't in the library, the duration falls back to one second past the
        // requested time.
        var duration = Alletra.Core.ScreenLibrary.Find(screenId)?.Duration ?? time + 1;
        // Math.Max keeps the requested time inside the page's length: duration 5 and time 7
        // prepare a 7-second page.
        MotionPage.Prepare(screenId, data, Math.Max(duration, time), new Alletra.Core.BrandKit(), folder);
        try
        {
            // The using disposes the renderer before the finally block deletes the folder it
            // serves.
            using var renderer = await OpenAsync(folder, (int)width, (int)height);
            var bytes = await renderer.FramePngAsync(time);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(png))!);
            await File.WriteAllBytesAsync(png, bytes);
        }
        finally { try { Directory.Delete(folder, true); } catch (IOException) { } }
    }

    async Task LoadAsync(CancellationToken cancel)
    {
        // The browser engine gets 30 seconds to start.
        await WithTimeout(view.EnsureCoreWebView2Async(await EnvironmentAsync()).AsTask(), 30, "The page engine didn't start.", cancel);
        var web = view.CoreWebView2;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.IsZoomControlEnabled = false;
        // From here the page's relative paths resolve against the folder.
        web.SetVirtualHostNameToFolderMapping(Host, folder, CoreWebView2HostResourceAccessKind.Allow);
        // the surface is exactly the composition
        await Protocol("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false }, cancel);
        // the prelude runs ahead of the page's own scripts
        if (prelude != null)
            await Protocol("Page.addScriptToEvaluateOnNewDocument", new { source = prelude }, cancel);
        // clip areas outside the page transparent, so the overlay composites
        await Protocol("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = 0, g = 0, b = 0, a = 0 } }, cancel);
        // Completed with false by a failed navigation or by a crashed browser process, and with
        // true on success.
        var done = new TaskCompletionSource<bool>();
        void Navigated(CoreWebView2 s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        // the tab crashing while this waits leaves the wait with nobody to answer
        void Failed(CoreWebView2 s, CoreWebView2ProcessFailedEventArgs e) { closed = true; done.TrySetResult(false); }
        web.NavigationCompleted += Navigated;
        web.ProcessFailed += Failed;
        try
        {
            // Navigating only after the prelude and the metrics overrides are in place lets the
            // new document pick them up.
            web.Navigate($"https://{Host}/" + page);
            // A load longer than 60 seconds throws TimeoutException; a completed but failed load
            // throws InvalidOperationException.
            if (!await WithTimeout(done.Task, 60, "The motion page took too long to load.", cancel))
                throw new InvalidOperationException("The motion page didn't load.");
        }
        finally { web.NavigationCompleted -= Navigated; }
        // the page sets ready once it has loaded; this wait is a deadline
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 25 ms for up to 30 seconds. ExecuteScriptAsync returns JSON text, so a ready
        // page answers exactly "true".
        while (DateTime.UtcNow < deadline)
        {
            cancel.ThrowIfCancellationRequested();
            if (closed) throw new InvalidOperationException("The motion page stopped.");
            if (await Evaluate("window.M && M.ready === true", cancel) == "true") return;
            await Task.Delay(25, cancel);
        }
        // The page's own error text, read as a JSON string, explains why ready never came.
        LastError = await Evaluate("window.__mzError || ''", cancel);
        // Unquote strips the JSON quotes, and Trim drops the trailing space when there is no error
        // text.
        throw new InvalidOperationException(("The motion page didn't finish loading. " + Unquote(LastError)).Trim());
    }

    // a protocol call that never answers must not hang its caller
    static async Task<T> WithTimeout<T>(Task<T> task, double seconds, string message, CancellationToken cancel)
    {
        // The delay shares the cancel token, so a cancellation ends the wait at once and the next
        // line throws OperationCanceledException.
        var finished = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds), cancel));
        cancel.ThrowIfCancellationRequested();
        // On timeout the protocol task is left running; only its caller stops waiting.
        if (!ReferenceEquals(finished, task)) throw new TimeoutException(message);
        // Awaiting the finished task rethrows its exception, if it failed.
        return await task;
    }
    static async Task WithTimeout(Task task, double seconds, string message, CancellationToken cancel)
    {
        var finished = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds), cancel));
        cancel.ThrowIfCancellationRequested();
        if (!ReferenceEquals(finished, task)) throw new TimeoutException(message);
        await task;
    }

    /// <summary>
    /// Trims quote characters from both ends without decoding escapes: the JSON text "abc" in
    /// quotes becomes abc, and null becomes an empty string.
    /// </summary>
    static string Unquote(string? json) => json?.Trim('"') ?? "";

    /// <summary>
    /// The anonymous object is serialized with its property names as written, which is why they are
    /// lowercase DevTools parameter names. Each call gets a 30-second limit.
    /// </summary>
    async Task<string> Protocol(string method, object parameters, CancellationToken cancel = default) =>
        await WithTimeout(view.CoreWebView2.CallDevToolsProtocolMethodAsync(method, JsonSerializer.Serialize(parameters)).AsTask(), 30, method + " took too long.", cancel);

    /// <summary>
    /// Returns the script result as JSON text, such as true, a quoted string, or null.
    /// </summary>
    public async Task<string> Evaluate(string script, CancellationToken cancel = default) =>
        await WithTimeout(view.CoreWebView2.ExecuteScriptAsync(script).AsTask(), 30, "The page stopped answering.", cancel);

    public async Task<double> DurationAsync(CancellationToken cancel = default)
    {
        // Any reply that doesn't parse as a number, such as null when `M` has no duration, gives
        // 0.
        return double.TryParse(await Evaluate("M.duration", cancel), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    public async Task SeekAsync(double t, CancellationToken cancel = default)
    {
        // Invariant culture keeps the decimal point, so 1.5 seconds is written 1.5 and never 1,5;
        // the trailing 1 gives the script a simple result value.
        var script = "M.seek(" + t.ToString(CultureInfo.InvariantCulture) + "); 1";
        // Attempts 0 and 1 may retry. On attempt 2 the filter is false, so the third failure
        // propagates, as does any failure after cancellation.
        for (var attempt = 0; ; attempt++)
        {
            try { await Evaluate(script, cancel); return; }
            catch (Exception) when (attempt < 2 && !cancel.IsCancellationRequested)
            {
                // a failed seek gets two more tries after a short pause
                await Task.Delay(80, cancel);
            }
        }
    }

    /// <summary>PNG of the page at time <paramref name="t"/>: seek, then wait one animation frame
    /// before capturing.</summary>
    public Task<byte[]> FramePngAsync(double t, CancellationToken cancel = default) => FrameImageAsync(t, jpeg: false, cancel);

    /// <summary>The page at time <paramref name="t"/> as encoded bytes: PNG (lossless) or JPEG at
    /// quality 95.</summary>
    public async Task<byte[]> FrameImageAsync(double t, bool jpeg, CancellationToken cancel = default, bool allowCast = true)
    {
        // A page whose process failed or that was disposed can't answer a seek.
        if (closed) throw new InvalidOperationException("The motion page stopped.");
        // the screencast answers with a frame of this moment when it can
        if (jpeg && allowCast && ScreencastWanted && PixelScale == 1)
        {
            var castClock = Stopwatch.StartNew();
            var cast = await ScreencastFrameAsync(t, cancel);
            if (cast != null) { CastMs += castClock.Elapsed.TotalMilliseconds; Captures++; return cast; }
            // no frame: the screenshot below takes its place
        }
        var clock = Stopwatch.StartNew();
        await SeekAsync(t, cancel);
        SeekMs += clock.Elapsed.TotalMilliseconds;
        clock.Restart();
        // Waiting one animation frame lets the seek reach the screen before the capture.
        await Protocol("Runtime.evaluate", new { expression = "new Promise(r => requestAnimationFrame(r))", awaitPromise = true }, cancel);
        PaintMs += clock.Elapsed.TotalMilliseconds;
        clock.Restart();
        // The clip covers the whole composition, scaled by PixelScale, so the image is OutWidth by
        // OutHeight. For JPEG, captureBeyondViewport is on unless ALLETRA_CAPTURE_SURFACE is
        // exactly "0".
        var shot = jpeg
            ? await Protocol("Page.captureScreenshot", new { format = "jpeg", quality = 95, captureBeyondViewport = !string.Equals(Environment.GetEnvironmentVariable("ALLETRA_CAPTURE_SURFACE"), "0", StringComparison.Ordinal), optimizeForSpeed = false, fromSurface = true, clip = new { x = 0, y = 0, width = Width, height = Height, scale = PixelScale } }, cancel)
            : await Protocol("Page.captureScreenshot", new { format = "png", captureBeyondViewport = true, optimizeForSpeed = false, fromSurface = true, clip = new { x = 0, y = 0, width = Width, height = Height, scale = PixelScale } }, cancel);
        CaptureMs += clock.Elapsed.TotalMilliseconds;
        Captures++;
        // The reply is a JSON object whose data property holds the image as base64.
        using var doc = JsonDocument.Parse(shot);
        var s = doc.RootElement.GetProperty("data").GetString();
        return Convert.FromBase64String(s ?? "");
    }

    /// <summary>Renders <paramref name="n"/> points across the visible interior both ways, measures
    /// each, and reports what differs.</summary>
    public async Task<string> VerifyAsync(int n, CancellationToken cancel = default)
    {
        // A duration of 0, when the page reports none, gives negative steps between moments.
        var d = await DurationAsync(cancel);
        var report = new StringBuilder();
        var identical = 0;
        var framePixels = 0;
        var castActive = 0;
        for (var i = 0; i < n; i++)
        {
            // Moments start 0.3 s in and step by (d − 0.6)/n: d = 10 and n = 4 give 0.3, 2.65, 5.0
            // and 7.35, all inside the interior.
            var t = 0.3 + i * (d - 0.6) / n;
            // The first two captures may come from the cast, or from a screenshot after a miss;
            // the last two are screenshots only.
            var viaCast = await FrameImageAsync(t, jpeg: true, cancel);
            var again = await FrameImageAsync(t, jpeg: true, cancel);
            var viaShot = await FrameImageAsync(t, jpeg: true, cancel, allowCast: false);
            var shot2 = await FrameImageAsync(t, jpeg: true, cancel, allowCast: false);
            // Counts the moment as cast-backed only if the cast is still running after all four
            // captures.
            var compared = !castBroken;
            if (compared) castActive++;
            // Byte equality of the two encoded frames shows whether one moment renders the same
            // way twice.
            if (viaCast.AsSpan().SequenceEqual(again)) identical++;
            var cast1 = await Decode(viaCast);
            var cast2 = await Decode(again);
            var frame = await Decode(viaShot);
            var frame2 = await Decode(shot2);
            // Decoded BGRA is 4 bytes per pixel, hence the divisions by 4 in the report.
            framePixels = cast1.Length;
            // A score of -1 means the two frames decoded to different sizes.
            report.Append($"[t={t:0.00} cast-shot {SimilarityScore(cast1, frame):0.00} cast-cast {SimilarityScore(cast1, cast2):0.00} shot-shot {SimilarityScore(frame, frame2):0.00} px {cast1.Length/4}/{frame.Length/4}] ");
        }
        report.Append($"{n} moments: screencast active {castActive}/{n}, same moment twice identical {identical}/{n}, vs screenshot: frame {framePixels/4} px, cast frames {CastFrames} stale {CastStale}");
        return report.ToString();
    }

    /// <summary>
    /// Renders the same moments several ways, measuring where the time goes.
    /// </summary>
    public async Task<string> BenchAsync(int n, CancellationToken cancel = default)
    {
        var d = await DurationAsync(cancel);
        var inv = CultureInfo.InvariantCulture;
        var report = new StringBuilder();
        // Times n seek, animation frame and capture rounds for one capture method, and reports the
        // mean ms and the mean reply size in KB of base64 text.
        async Task One(string name, string method, object parameters)
        {
            var clock = Stopwatch.StartNew();
            var total = 0L;
            for (var i = 0; i < n; i++)
            {
                await SeekAsync(0.3 + i * (d - 0.6) / n, cancel);
                await Protocol("Runtime.evaluate", new { expression = "new Promise(r => requestAnimationFrame(r))", awaitPromise = true }, cancel);
                total += (await Protocol(method, parameters, cancel)).Length;
            }
            report.Append($"{name}: {clock.Elapsed.TotalMilliseconds / n:0} ms, {total / n / 1024} KB; ");
        }
        // The same clip as FrameImageAsync, so the first variant matches the production capture.
        var clip = new { x = 0, y = 0, width = Width, height = Height, scale = PixelScale };
        // twice over, so the first round's warm-up shows against the second
        for (var round = 0; round < 2; round++)
        {
        await One("clip-jpeg95", "Page.captureScreenshot", new { format = "jpeg", quality = 95, captureBeyondViewport = true, optimizeForSpeed = false, fromSurface = true, clip });
        await One("noclip-jpeg95", "Page.captureScreenshot", new { format = "jpeg", quality = 95, optimizeForSpeed = true, fromSurface = true });
        await One("noclip-jpeg90", "Page.captureScreenshot", new { format = "jpeg", quality = 90, optimizeForSpeed = true, fromSurface = true });
        await One("noclip-jpeg75", "Page.captureScreenshot", new { format = "jpeg", quality = 75, optimizeForSpeed = true, fromSurface = true });
        await One("noclip-png", "Page.captureScreenshot", new { format = "png", captureBeyondViewport = true, fromSurface = true });
        await One("noclip-nospeed-jpeg95", "Page.captureScreenshot", new { format = "jpeg", quality = 95, fromSurface = true });
        }
        // the same moments through the screencast
        var waiting = (TaskCompletionSource<int>?)null;
        long lastBytes = 0;
        var frames = 0;
        // A receiver of its own, separate from the renderer's cast receiver, counting frames for
        // this benchmark only.
        var receiver = view.CoreWebView2.GetDevToolsProtocolEventReceiver("Page.screencastFrame");
        void OnFrame(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(e.ParameterObjectAsJson);
            var session = doc.RootElement.GetProperty("sessionId").GetInt32();
            // Base64 takes 4 characters per 3 bytes, so 4000 characters are about 3000 decoded
            // bytes.
            lastBytes = doc.RootElement.GetProperty("data").GetString()!.Length * 3 / 4;
            frames++;
            // Each frame is acknowledged, because the screencast waits for an ack before sending
            // further frames.
            _ = view.CoreWebView2.CallDevToolsProtocolMethodAsync("Page.screencastFrameAck", "{\"sessionId\":" + session + "}");
            waiting?.TrySetResult(frames);
        }
        receiver.DevToolsProtocolEventReceived += OnFrame;
        await Protocol("Page.startScreencast", new { format = "jpeg", quality = 95, maxWidth = OutWidth, maxHeight = OutHeight, everyNthFrame = 1 }, cancel);
        var screencastClock = Stopwatch.StartNew();
        var got = 0;
        long kb = 0;
        for (var i = 0; i < n; i++)
        {
            // a frame counts when it arrives during the seek or within 300 ms after it
            var before = frames;
            waiting = new TaskCompletionSource<int>();
            await Evaluate("M.seek(" + (0.3 + i * (d - 0.6) / n).ToString(inv) + "); 1", cancel);
            await Protocol("Runtime.evaluate", new { expression = "new Promise(r => requestAnimationFrame(r))", awaitPromise = true }, cancel);
            // A frame that came during the seek or the animation frame counts at once; otherwise
            // the loop waits up to 300 ms.
            var arrived = frames > before || await Task.WhenAny(waiting.Task, Task.Delay(300, cancel)) == waiting.Task;
            if (arrived) got++;
            // lastBytes is the most recent frame's size, which may belong to an earlier moment
            // when none arrived.
            kb += lastBytes / 1024;
        }
        report.Append($"screencast-jpeg95: {screencastClock.Elapsed.TotalMilliseconds / n:0} ms, {kb / n} KB, got {got}/{n}; ");
        await Protocol("Page.stopScreencast", new { }, cancel);
        receiver.DevToolsProtocolEventReceived -= OnFrame;
        // the floor: seeking and painting alone, capture aside
        {
            var clock = Stopwatch.StartNew();
            for (var i = 0; i < n; i++)
            {
                await SeekAsync(0.3 + i * (d - 0.6) / n, cancel);
                await Protocol("Runtime.evaluate", new { expression = "new Promise(r => requestAnimationFrame(() => requestAnimationFrame(r)))", awaitPromise = true }, cancel);
            }
            report.Append($"seek+2rAF only: {clock.Elapsed.TotalMilliseconds / n:0} ms; ");
        }
        // one sample of the system info for the log
        try
        {
            var info = await Protocol("SystemInfo.getInfo", new { }, cancel);
            // The system info reply is cut to its first 400 characters to keep the report short.
            report.Append(info != null ? info.Length > 400 ? info[..400] : info : "");
        }
        catch (Exception ex) { report.Append(ex.Message); }
        return report.ToString();
    }

    public bool CastBroken => castBroken;

    /// <summary>
    /// On unless ALLETRA_CAPTURE is exactly "screenshot"; any other value, or none, keeps the cast.
    /// </summary>
    public static bool ScreencastWanted => !string.Equals(Environment.GetEnvironmentVariable("ALLETRA_CAPTURE"), "screenshot", StringComparison.Ordinal);

    /// <summary>The size a JPEG declares in its frame header, or null when none is found.</summary>
    internal static (int Width, int Height)? JpegSize(byte[] jpeg)
    {
        // Scanning starts after the two-byte start-of-image marker. The loop bound keeps reads up
        // to i + 8 inside the array.
        var i = 2;
        while (i + 9 < jpeg.Length)
        {
            // Bytes that don't start a marker are stepped over one at a time.
            if (jpeg[i] != 0xFF) { i++; continue; }
            var m = jpeg[i + 1];
            // A second 0xFF is fill, so the scan moves on and reads the marker from the next byte.
            if (m == 0xFF) { i++; continue; }
            // the frame header: SOF0..3, SOF5..7, SOF9..B, SOFD..F (not the table/other markers)
            if (m is >= 0xC0 and <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6]);
            // The segment length counts its own two length bytes but not the marker, hence the 2:
            // length 0x0043 (67) advances i by 69.
            i += 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
        }
        return null;
    }

    async Task StartScreencastAsync(CancellationToken cancel)
    {
        castStarted = true; // one attempt per page: a failed start isn't retried every frame
        // Frames arrive through this receiver into OnCastFrame for the rest of the renderer's
        // life.
        castReceiver = view.CoreWebView2.GetDevToolsProtocolEventReceiver("Page.screencastFrame");
        castReceiver.DevToolsProtocolEventReceived += OnCastFrame;
        castSince = double.MaxValue; // every frame counts as stale until the cast has started
        // Continuations run asynchronously, so completing the waiter inside the event handler
        // doesn't run the awaiting capture code inline.
        var first = castWaiter = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // the cast is requested at the output size
        await Protocol("Page.startScreencast", new
        {
            format = "jpeg", quality = 95,
            maxWidth = OutWidth,
            maxHeight = OutHeight,
            everyNthFrame = 1
        }, cancel);
        // From here any frame with a timestamp is fresh, so the first frame after the start can
        // complete the waiter.
        castSince = 0;
        // wait briefly for a first frame
        await Task.WhenAny(first.Task, Task.Delay(1500, cancel));
        castWaiter = null;
    }

    void OnCastFrame(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        try
        {
            // The event parameters carry the session id, the base64 JPEG and metadata with the
            // frame's timestamp.
            using var doc = System.Text.Json.JsonDocument.Parse(e.ParameterObjectAsJson);
            var root = doc.RootElement;
            var session = root.GetProperty("sessionId").GetInt32();
            // ack on every frame, stale ones too
            _ = sender.CallDevToolsProtocolMethodAsync("Page.screencastFrameAck", "{\"sessionId\":" + session + "}");
            // After Dispose the frame is acknowledged and then dropped.
            if (closed) return;
            // a frame timestamped before the current capture started is stale
            double time = root.TryGetProperty("metadata", out var meta) && meta.TryGetProperty("timestamp", out var ts) && ts.ValueKind == System.Text.Json.JsonValueKind.Number
                ? ts.GetDouble() : double.NaN;
            CastFrames++;
            // A frame without a numeric timestamp is treated as stale too.
            if (double.IsNaN(time) || time < castSince) { CastStale++; return; }
            var jpeg = Convert.FromBase64String(root.GetProperty("data").GetString() ?? "");
            // TrySetResult keeps the first fresh frame; later frames for the same waiter are
            // ignored.
            castWaiter?.TrySetResult(jpeg);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // malformed, or the receiver outlived the controller: not this capture's frame
        }
    }

    // three times the 90th percentile of recent delivery times, within 90..600 ms
    double CastPatienceMs()
    {
        // Until five deliveries have been measured, a flat 400 ms is allowed.
        if (castDelays.Count < 5) return 400;
        var slowest = castDelays.OrderBy(x => x).ToList();
        // With 40 samples the 90th percentile is index 36. A p90 of 50 ms gives 150; 20 ms gives
        // 60, raised to 90; 250 ms gives 750, capped at 600.
        return Math.Clamp(slowest[(int)(slowest.Count * 0.9)] * 3, 90, 600);
    }

    async Task<byte[]?> ScreencastFrameAsync(double t, CancellationToken cancel)
    {
        // A cast given up for this page sends every later JPEG frame to the screenshot path.
        if (castBroken) return null;
        if (!castStarted)
        {
            // A failed start marks the cast broken, but a cancellation propagates instead.
            try { await StartScreencastAsync(cancel); }
            catch (Exception ex) when (!cancel.IsCancellationRequested) { CastWhy = "start: " + ex.Message; castBroken = true; return null; }
        }
        var inv = CultureInfo.InvariantCulture;
        // A new waiter for each moment, so a frame can only answer the capture that is waiting
        // now.
        var waiter = castWaiter = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // frames timestamped before this call belong to the screen, not to this moment
        castSince = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 - 0.001;
        var clock = Stopwatch.StartNew();
        // castAttempts and CastMisses together decide when the cast is given up.
        castAttempts++;
        // seek, then resolve on the next animation frame
        try { await Protocol("Runtime.evaluate", new { expression = "(function(){ M.seek(" + t.ToString(inv) + "); return new Promise(function(r){ requestAnimationFrame(function(){ r(1); }); }); })()", awaitPromise = true, returnByValue = true }, cancel); }
        catch (Exception ex) when (!cancel.IsCancellationRequested) { CastWhy = "evaluate: " + ex.Message; castBroken = true; return null; }
        // patience tracks this cast's own measured delivery interval, at least 40 ms
        var patience = Math.Max(40, CastPatienceMs() - clock.Elapsed.TotalMilliseconds);
        var finished = await Task.WhenAny(waiter.Task, Task.Delay(TimeSpan.FromMilliseconds(patience), cancel));
        cancel.ThrowIfCancellationRequested();
        if (!ReferenceEquals(finished, waiter.Task))
        {
            // no frame in time: answering null lets the screenshot path take over
            CastMisses++;
            // too many misses and the cast is given up for this page
            if (CastMisses >= 8 && CastMisses * 10 > castAttempts * 3)
            {
                CastWhy = $"{CastMisses} of {castAttempts} seeks painted nothing";
                castBroken = true;
            }
            castWaiter = null;
            return null;
        }
        // Only delivered frames are measured, and the newest 40 are kept.
        castDelays.Enqueue(clock.Elapsed.TotalMilliseconds);
        if (castDelays.Count > 40) castDelays.Dequeue();
        // The waiter has already completed here, so Result returns without blocking.
        var jpeg = waiter.Task.Result;
        // A frame whose header isn't the output size counts as wrong-size and gets replaced by a
        // screenshot; a frame whose size can't be read is passed through.
        if (JpegSize(jpeg) is var size && size != null && (size.Value.Width != OutWidth || size.Value.Height != OutHeight))
        {
            CastWrongSize++;
            return null;
        }
        return jpeg;
    }

    /// <summary>Runs an expression (awaited if it returns a promise) and reads its string value.</summary>
    public async Task<string> EvaluateAwaitAsync(string expression, double timeoutSeconds, CancellationToken cancel = default)
    {
        // Uses the caller's timeout rather than the fixed 30 seconds of Protocol, and asks for the
        // value itself rather than a remote reference.
        var raw = await WithTimeout(CallProtocol("Runtime.evaluate", new { expression, awaitPromise = true, returnByValue = true }), timeoutSeconds, "The page stopped answering.", cancel);
        using var reply = JsonDocument.Parse(raw);
        // A script that throws, or a promise that rejects, is reported in exceptionDetails; its
        // description becomes the exception message.
        if (reply.RootElement.TryGetProperty("exceptionDetails", out var ex))
        {
            var message = ex.TryGetProperty("exception", out var detail) && detail.TryGetProperty("description", out var text)
                ? text.GetString() ?? "script error" : "script error";
            throw new InvalidOperationException(message);
        }
        var value = reply.RootElement.GetProperty("result");
        // Only string results are read; numbers, objects and undefined all give an empty string.
        return value.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    /// <summary>Raw DevTools protocol call, without a timeout of its own.</summary>
    Task<string> CallProtocol(string method, object parameters) =>
        view.CoreWebView2.CallDevToolsProtocolMethodAsync(method, JsonSerializer.Serialize(parameters)).AsTask();

    /// <summary>PNG of the page as it is now, without seeking, after two animation frames.</summary>
    public async Task<byte[]> ScreenshotPngAsync(CancellationToken cancel = default)
    {
        // A dead or disposed page can't be captured.
        if (closed) throw new InvalidOperationException("The page stopped.");
        // Two animation frames give pending changes time to be painted.
        await Protocol("Runtime.evaluate", new { expression = "new Promise(r => requestAnimationFrame(() => requestAnimationFrame(r)))", awaitPromise = true }, cancel);
        // Without a clip the screenshot covers the page as it is laid out now.
        using var doc = JsonDocument.Parse(await Protocol("Page.captureScreenshot", new { format = "png", captureBeyondViewport = true, fromSurface = true }, cancel));
        var s = doc.RootElement.GetProperty("data").GetString();
        return Convert.FromBase64String(s ?? "");
    }

    /// <summary>The page's <c>window.MZ_TITLE_RECT</c> after a seek to t=0, null when the page
    /// doesn't declare one or it can't be read.</summary>
    public async Task<Alletra.Core.Rect?> TitleRectAsync(CancellationToken cancel = default)
    {
        // JSON.stringify turns the rect into a string, or into "null" when none is declared, and
        // ExecuteScriptAsync encodes that string again as JSON.
        var s = await Evaluate("M.seek(0); JSON.stringify(window.MZ_TITLE_RECT || null)", cancel);
        try
        {
            using var doc = JsonDocument.Parse(s);
            // The outer JSON must be a string, which holds the inner JSON.
            if (doc.RootElement.ValueKind != JsonValueKind.String) return null;
            using var inner = JsonDocument.Parse(doc.RootElement.GetString()!);
            var r = inner.RootElement;
            // A page without a rect gives inner JSON null, which isn't an object.
            if (r.ValueKind != JsonValueKind.Object) return null;
            // Missing x, y, w or h throws KeyNotFoundException and a non-number throws
            // InvalidOperationException; both are caught below and give null.
            return new Alletra.Core.Rect(r.GetProperty("x").GetDouble(), r.GetProperty("y").GetDouble(),
                r.GetProperty("w").GetDouble(), r.GetProperty("h").GetDouble());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        { return null; }
    }

    /// <summary>
    /// Math.Round rounds half to even: 1920 × 1.5 gives 2880, and 1366 × 0.75 = 1024.5 gives 1024.
    /// </summary>
    public int OutWidth => (int)Math.Round(Width * PixelScale);
    public int OutHeight => (int)Math.Round(Height * PixelScale);

    /// <summary>Pixels of the page at <paramref name="t"/>, ready to upload.</summary>
    public async Task<byte[]> FramePixelsAsync(double t, CancellationToken cancel = default, bool jpeg = false)
    {
        // Any encoded size is decoded to exactly OutWidth by OutHeight, so upload buffers are
        // always that size.
        var encoded = await FrameImageAsync(t, jpeg, cancel);
        var clock = Stopwatch.StartNew();
        var px = await DecodeAsync(encoded, OutWidth, OutHeight);
        DecodeMs += clock.Elapsed.TotalMilliseconds;
        return px;
    }

    /// <summary>PNG or JPEG to raw pixels, scaled only when the image's own size differs from the
    /// one asked for.</summary>
    internal static async Task<byte[]> DecodeAsync(byte[] encoded, int width, int height)
    {
        // BitmapDecoder reads from a random-access stream, so the bytes are copied into one and
        // rewound first.
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(encoded.AsBuffer());
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // The transform is built only when the sizes differ, so a frame already at the target size
        // decodes unscaled.
        var needsScale = (int)decoder.PixelWidth != width || (int)decoder.PixelHeight != height;
        var transform = needsScale
            ? new Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = (uint)width, ScaledHeight = (uint)height }
            : new Windows.Graphics.Imaging.BitmapTransform();
        // The result is BGRA with premultiplied alpha, 4 bytes per pixel and width × height × 4
        // bytes long, with no color management and no EXIF rotation.
        var data = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        return data.DetachPixelData();
    }

    /// <summary>An encoded frame decoded at its own size, for pixel comparison.</summary>
    internal static async Task<byte[]> Decode(byte[] encoded)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(encoded.AsBuffer());
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // An empty transform keeps the image's own size, so frames of different sizes decode to
        // arrays of different lengths.
        var data = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, new Windows.Graphics.Imaging.BitmapTransform(), Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        return data.DetachPixelData();
    }

    /// <summary>Mean absolute difference per channel, in 0..255; -1 when the lengths differ.</summary>
    internal static double SimilarityScore(byte[] x, byte[] y)
    {
        // Arrays of different lengths, such as frames of different sizes, can't be compared byte
        // by byte.
        if (x.Length != y.Length) return -1;
        long sum = 0;
        // Example: bytes 10, 20 against 13, 16 sum to 7, giving a score of 3.5. Two empty arrays
        // give 0 / 0, which is NaN.
        for (var i = 0; i < x.Length; i++) sum += Math.Abs(x[i] - y[i]);
        return (double)sum / x.Length;
    }

    public void Dispose()
    {
        if (closed && window == null) return;
        // Marking closed first makes later frame calls throw, and makes late cast frames get
        // dropped; errors while closing the view or the window are swallowed.
        closed = true;
        try { view.Close(); } catch (Exception) { }
        try { window.Close(); } catch (Exception) { }
    }
}
