using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using Alletra.Core;
using Alletra.App.AiCreate;
using Alletra.App.Editor;
using Alletra.App.UI.Editor;
using Windows.Storage.Streams;
namespace Alletra.App.Director;
// The copilot's hands, given to the Core-side service. Everything a move does goes through the editor's own document replace so the
// preview, the inspector and the timeline all follow the same path as a click.
internal sealed class CopilotHost : ICopilotHost, ICoachHost, IIdeasHost
{
    EditorModel Model { get; }
    public CopilotHost(EditorModel model) => Model = model;

    public ProjectDocument Document => Model.Document;
    public TimeMap Map => Model.Map;
    public double Duration => Model.Duration;
    public double SourceDuration => Model.SourceDuration;
    public InputLog Input => Model.Bundle.Input;
    public bool HasCamera => Model.HasCamera;
    public bool IsPlaying => Model.IsPlaying;
    public double Playhead => Model.Playhead;
    public string Folder => Model.Bundle.Folder;
    public string ProjectFolder => Model.Bundle.Folder;
    /// <summary>
    /// Trailing separators are trimmed first, because GetFileName returns an empty string for a
    /// path ending in a separator.
    /// </summary>
    public string ProjectKey => Path.GetFileName(Model.Bundle.Folder.TrimEnd('\\', '/'));
    // The real service in the app; a test build swaps in a fake one — see DirectorFakeClaude.
    public IClaude Claude => DirectorFakeClaude.Override ?? Alletra.App.Claude.AiServices.Claude;
    // A launch film with a composition on disk — the kind of cut the film service can revise.
    public bool IsFilm => Model.Document.Launch != null && Film.MotionDirector.HasComposition(Folder);
    // Whether the plan allows a film revision right now.
    public bool AllowsFilmRevision => Billing.Shared.Allows(Feature.FilmRevision);

    public bool IsExporting => Model.IsExporting;
    public bool CopilotWorking => Model.Copilot.Working;
    public int OpenIdeas => Model.Ideas.Open.Count;
    public bool CanDream =>
        Environment.GetEnvironmentVariable("ALLETRA_NO_AI_IDEAS") is not { Length: > 0 }
        && (Cloud.Shared.IsSignedIn || Billing.Shared.Plan != Plan.Free);

    /// <summary>
    /// Pausing only toggles when the model is playing, so calling this twice never resumes
    /// playback.
    /// </summary>
    public void Pause() { if (Model.IsPlaying) Model.TogglePlay(); }
    /// <summary>
    /// Seeks are clamped to [0, Duration].
    /// </summary>
    public void Seek(double time) => Model.Seek(Math.Max(0, Math.Min(Model.Duration, time)));
    public void ShowDirector() => Model.ShowTab(InspectorTab.Copilot);
    public void Toast(string message) => Model.ShowToast(message);

    public void ReplaceDocument(ProjectDocument document, bool joinPrevious)
        => Model.Editor.ReplaceDocument(document, joinPrevious);
    public void ApplyActions(IReadOnlyList<JsonObject> actions)
    {
        var result = CopilotActions.Apply(actions, Model.Document, Model.SourceDuration);
        // A move is a move: it writes one history step of its own (unlike the Copilot's generate, which is one revision).
        Model.Editor.ReplaceDocument(result.Doc, joinPrevious: false);
    }

    public async Task<MomentSnapshot> GatherAsync(CopilotNote note, IReadOnlyList<string> attachmentPaths, CancellationToken cancel)
    {
        // Output time is used for the styled stills; its source equivalent is used for the raw
        // frame.
        var (t0, t1) = CopilotMoment.Window(note, Duration);
        double src = Map.ToSource(t0);
        // The cut — as it'll play. A couple of evenly spaced stills, downscaled: the most a note needs to see of the motion around it.
        var styled = new List<(double Time, byte[] Jpeg)>();
        foreach (double t in CopilotMoment.FrameTimes(t0, t1, Duration))
        {
            cancel.ThrowIfCancellationRequested();
            if (await StyledFrameAsync(t, 720, cancel) is { } jpeg) styled.Add((t, jpeg));
        }
        // The instant — the SOURCE, exactly: text, the cursor, clicks, everything that only exists in the recording.
        byte[]? rawJpeg = null; var text = new List<ScreenText>();
        cancel.ThrowIfCancellationRequested();
        // When the source frame can't be read, the snapshot carries no raw still and an empty text
        // list.
        if (await RawFrameAsync(src, 1568) is var raw && raw.HasValue)
        {
            rawJpeg = await Film.ScreenImage.JpegAsync("", 1568, raw.Value.Rgba, raw.Value.W, raw.Value.H);
            text = await ReadTextAsync(raw.Value);
        }
        // The pictures dropped in with the note: downscaled, named, in the order given.
        var attachments = new List<(string Caption, byte[] Jpeg)>();
        foreach (string path in attachmentPaths)
            if (await Film.ScreenImage.JpegAsync(path, 1280) is { } shot)
                attachments.Add((Path.GetFileName(path), shot));
        return new MomentSnapshot(new PlanFrames(styled, rawJpeg, RawTime: t0, Attachments: attachments), text);
    }

    // The edited preview, as it'll play. PNG → JPEG; null on a failure.
    public async Task<byte[]?> StyledFrameAsync(double outputTime, int height, CancellationToken cancel)
    {
        try
        {
            // The grab time is held inside [0, Duration − 0.02], so a time at or past the end
            // still finds a frame.
            byte[] png = await FrameGrab.EditedFrameAsync(Model, Math.Max(0, Math.Min(Duration - 0.02, outputTime)), height);
            return await JpegFromPngAsync(png, maxSide: 1280);
        }
        catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            return null; // an odd frame shouldn't sink the whole send
        }
    }

    // The SOURCE recording at that instant — decoded RGBA + its size.
    async Task<(byte[] Rgba, int W, int H)?> RawFrameAsync(double sourceTime, int maxWidth)
    {
        try
        {
            var (png, _, _) = await FrameGrab.SourceFrameAsync(Model.Bundle.VideoPath, Math.Max(0, sourceTime), maxWidth);
            return await DecodePngAsync(png);
        }
        catch (Exception ex) when (ex is IOException or System.Runtime.InteropServices.COMException or InvalidOperationException)
        { return null; }
    }
    // Any text in the frame, as screen-fractions, reading order.
    static async Task<List<ScreenText>> ReadTextAsync((byte[] Rgba, int W, int H) raw)
        => (await Film.ScreenImage.OcrAsync(raw.Rgba, raw.W, raw.H))
            .Where(l => l.Text.Trim().Length > 0)
            .Select(l => new ScreenText(l.Text, new Rect(l.Box.X / raw.W, l.Box.Y / raw.H, l.Box.Width / raw.W, l.Box.Height / raw.H)))
            .ToList();

    // The text on the SOURCE recording at a given instant.
    public async Task<IReadOnlyList<ScreenText>> ReadScreenTextAsync(double sourceTime, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // A failed source grab yields an empty list, not null.
        return await RawFrameAsync(sourceTime, 1568) is var raw && raw.HasValue ? await ReadTextAsync(raw.Value) : [];
    }

    // PNG bytes → RGBA + size.
    internal static async Task<(byte[] Rgba, int W, int H)?> DecodePngAsync(byte[] png)
    {
        using var src = new InMemoryRandomAccessStream();
        await src.WriteAsync(png.AsBuffer());
        src.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(src);
        var pixels = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Rgba8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight, new(), Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        // Detaching hands over the decoded buffer without a further copy.
        return (pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
    }

    // PNG bytes → a downscaled JPEG.
    internal static async Task<byte[]?> JpegFromPngAsync(byte[] png, int maxSide)
    {
        using var src = new InMemoryRandomAccessStream();
        await src.WriteAsync(png.AsBuffer());
        src.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(src);
        // Images are only shrunk, never enlarged. For example, 2560×1440 with a maxSide of 1280
        // gives a scale of 0.5 and an output of 1280×720.
        double scale = Math.Min(1, (double)maxSide / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        // At a scale within 0.1% of 1, no transform is made and the native size is decoded.
        var transform = scale >= 0.999 ? new() : new Windows.Graphics.Imaging.BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
            InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant,
        };
        var pixels = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Rgba8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight, transform, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        uint w = scale >= 0.999 ? decoder.PixelWidth : transform.ScaledWidth;
        uint h = scale >= 0.999 ? decoder.PixelHeight : transform.ScaledHeight;
        using var o = new InMemoryRandomAccessStream();
        var enc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, o,
            new Windows.Graphics.Imaging.BitmapPropertySet { ["ImageQuality"] = new Windows.Graphics.Imaging.BitmapTypedValue(0.85f, Windows.Foundation.PropertyType.Single) });
        // Alpha is ignored because JPEG has no alpha channel.
        enc.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Rgba8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, w, h, 96, 96, pixels.DetachPixelData());
        await enc.FlushAsync();
        var jpeg = new byte[o.Size];
        o.Seek(0);
        await o.ReadAsync(jpeg.AsBuffer(), (uint)o.Size, Windows.Storage.Streams.InputStreamOptions.None);
        return jpeg;
    }

    // A JPEG cropped to a region (screen-fractions, padded); null when the region is too small or the image can't be read.
    internal static async Task<byte[]?> CropJpegAsync(byte[] jpeg, Rect focus, double pad = 0.06)
    {
        try
        {
            using var src = new InMemoryRandomAccessStream();
            await src.WriteAsync(jpeg.AsBuffer());
            src.Seek(0);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(src);
            double w = decoder.PixelWidth, h = decoder.PixelHeight;
            // The focus is padded on every side and clamped at the image edges. For example, on a
            // 1000×500 image a focus at (0.1, 0.1) sized 0.2×0.2 with a pad of 0.06 starts at x
            // 40, y 20.
            double x = Math.Max(0, (focus.MinX - pad) * w), y = Math.Max(0, (focus.MinY - pad) * h);
            // In that example the crop is min(960, 320) = 320 wide and min(480, 160) = 160 high.
            double cw = Math.Min(w - x, (focus.Width + 2 * pad) * w), ch = Math.Min(h - y, (focus.Height + 2 * pad) * h);
            // A crop under 8 pixels in either direction yields null.
            if (cw < 8 || ch < 8) return null;  // nothing to show there
            var transform = new Windows.Graphics.Imaging.BitmapTransform
            {
                Bounds = new Windows.Graphics.Imaging.BitmapBounds { X = (uint)x, Y = (uint)y, Width = (uint)cw, Height = (uint)ch },
            };
            var pixels = await decoder.GetPixelDataAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Rgba8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Straight, transform, Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
            using var o = new InMemoryRandomAccessStream();
            var enc = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, o);
            enc.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Rgba8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore, (uint)cw, (uint)ch, 96, 96, pixels.DetachPixelData());
            await enc.FlushAsync();
            byte[] outJpeg = new byte[o.Size];
            o.Seek(0);
            await o.ReadAsync(outJpeg.AsBuffer(), (uint)o.Size, Windows.Storage.Streams.InputStreamOptions.None);
            return outJpeg;
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or ArgumentException or InvalidOperationException) { return null; }
    }

    public async Task ReviseFilmAsync(string request, (double, double) range, double moment, Action<string> progress, CancellationToken cancel)
        => await Film.MotionDirector.Revise(Folder, request, range, moment, screens: null, progress, cancel);
    public void UndoFilmChange()
    {
        try { Film.MotionDirector.UndoLastChange(Folder); }
        catch (IOException ex) { CrashLog.Write("undoing a film change", ex, Folder); } // the kept version stays for another try
    }
    // The video changed on disk: make the editor re-read it.
    public Task ReloadVideoAsync()
    {
        Alletra.App.UI.Editor.EditorWindow.Of(Model)?.Reload();
        return Task.CompletedTask;
    }

    // ── making things ──
    string AiFolder => Path.Combine(Folder, "ai");
    /// <summary>
    /// Project paths are stored relative to the folder with forward slashes.
    /// </summary>
    string Relative(string path) => Path.GetRelativePath(Folder, path).Replace(Path.DirectorySeparatorChar, '/');

    // An optional number from the action, read the way CopilotActions reads it.
    static double? Num(JsonObject a, string key) => CopilotActions.Num(a, key);

    // Make one thing and put it in the cut. One plan item in; a result (or the reason the move didn't happen) out.
    public async Task<GenerateOutcome> GenerateAsync(JsonObject item, CopilotNote note, IReadOnlyList<string> attachmentPaths,
        Action<string> progress, CancellationToken cancel)
    {
        string type = item["type"] is JsonValue tv && tv.TryGetValue<string>(out var ty) ? ty : "";
        // An item without its own prompt falls back to the note's text.
        string prompt = item["prompt"] is JsonValue pv && pv.TryGetValue<string>(out var pr) ? pr : note.Text;

        // A feature the plan doesn't include is refused before anything is made.
        Feature? feature = CopilotBrain.PlanFeature(type);
        // A type with no paid feature (PlanFeature returns null) is never gated here.
        if (feature is { } gated && !Billing.Shared.Allows(gated))
            return GenerateOutcome.Failed(FeatureInfo.Title(gated).ToLowerInvariant() + " needs a paid Alletra plan");
        try
        {
            GenerateOutcome outcome = type switch
            {
                "screen"          => await MakeScreenAsync(item, note, progress, cancel),
                "image"           => await MakeImageAsync(item, note, prompt, progress, cancel),
                "design"          => await MakeDesignAsync(item, note, prompt, attachmentPaths, progress, cancel),
                "reviseGenerated" => await ReviseGeneratedAsync(item, note, progress, cancel),
                "voice"           => await MakeVoiceAsync(item, note, progress, cancel),
                _                 => await MakeAnimationAsync(item, note, prompt, attachmentPaths, progress, cancel),
            };
            // Only a move that LANDED in the cut counts as one — a "couldn't make that" touches nothing, so it isn't a use.
            if (feature is { } f && outcome.Start is not null && !cancel.IsCancellationRequested) await Billing.Shared.CountTryAsync(f);
            return outcome;
        }
        catch (OperationCanceledException) { throw; }  // the caller's cancel — not a generation failure to report
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CrashLog.Write("copilot generating a " + type, ex); // the error is gone after the turn — this leaves a trace
            return GenerateOutcome.Failed("couldn't make the " + (type.Length == 0 ? "item" : type) + " — " + ex.Message);
        }
    }

    // The voice plan tool: one spoken line laid at its moment on the narration track, in the chosen voice (an unknown id falls
    // back to the first voice). A silent line changes nothing.
    async Task<GenerateOutcome> MakeVoiceAsync(JsonObject a, CopilotNote note, Action<string> progress, CancellationToken cancel)
    {
        string text = a["text"] is JsonValue tv && tv.TryGetValue<string>(out var x) ? x.Trim() : "";
        if (text.Length == 0) return GenerateOutcome.Failed("there are no words to say");
        string emotion = a["emotion"] is JsonValue ev && ev.TryGetValue<string>(out var em) ? em : "confident";
        string voiceId = a["voice"] is JsonValue iv && iv.TryGetValue<string>(out var vi) && Alletra.Core.Film.Voiceover.Find(vi) is not null
            ? vi : Alletra.Core.Film.Voiceover.Voices[0].Id;

        // The line starts at least half a second before the end. When the cut is shorter than
        // that, it starts at 0.
        double at = Math.Max(0, Math.Min(Num(a, "at") ?? note.Time, Math.Max(0, Duration - 0.5)));
        progress("Recording a voice line…");
        Alletra.App.Claude.AiServices.Ensure();
        string folder = Path.Combine(Folder, "audio");
        string file = Path.Combine(folder, "voice-" + Guid.NewGuid().ToString("N")[..6] + ".mp3");
        await Film.VoiceoverMaker.SpeakLine(text, emotion, voiceId, file, cancel);

        double seconds;  // the recorded line's own length
        // A file the reader can't open gives a length of 0, which is then treated as silent.
        using (var probe = Alletra.App.Render.AudioReader.Open(file, 0)) seconds = probe?.Duration ?? 0;
        if (seconds <= 0.05)
        {
            // The empty file is removed on a best-effort basis; a locked file is left behind
            // rather than failing the move.
            try { File.Delete(file); } catch (IOException) { }
            return GenerateOutcome.Failed("the voice line came back silent");
        }

        var doc = CopilotActions.Clone(Model.Document);
        var clips = doc.Audio ??= [];
        // The first track with nothing overlapping the line.
        double duration = Math.Min(seconds, Math.Max(0.5, Duration - at));
        int track = 0;
        while (clips.Any(c => c.Track == track && c.Start < at + duration && at < c.Start + c.Duration)) track++;
        clips.Add(new AudioClip
        {
            Kind = AudioKind.Voice, Name = "Voice line", File = Relative(file),
            Start = at, Duration = duration, SourceDuration = seconds, Volume = 1, Track = track,
        });
        // This joins the previous history step, so a whole plan lands as one undo. ApplyActions
        // writes its own step instead.
        Model.Editor.ReplaceDocument(doc, joinPrevious: true);
        return GenerateOutcome.Made(at, at + duration);
    }

    // A screen from the library, made and put on the cut with the placement asked for (or the screen's own).
    async Task<GenerateOutcome> MakeScreenAsync(JsonObject a, CopilotNote note, Action<string> progress, CancellationToken cancel)
    {
        string id = a["id"] is JsonValue iv && iv.TryGetValue<string>(out var s) ? s : "";
        var screen = ScreenLibrary.Find(id);
        if (screen is null) return GenerateOutcome.Failed("there's no “" + (id.Length == 0 ? "?" : id) + "” screen in the library");
        double start = Num(a, "start") ?? note.Time;
        // The asked-for length (or the screen's own), kept between 1.5 and 30 seconds.
        double duration = Math.Min(30, Math.Max(1.5, Num(a, "duration") ?? screen.Duration));
        var data = a["data"] is JsonObject d ? (JsonObject)d.DeepClone() : new JsonObject();
        // Screens that show the recording get their stills taken from the source at the asked-for moments (or a fallback),
        // handed over by file name and named in the screen's data.
        var images = new Dictionary<string, byte[]>();
        async Task TakeAsync(string key, string file, string field, double? fallback)
        {
            // With neither an asked-for time nor a fallback, no still is taken for that field.
            if ((Num(data, key) ?? fallback) is not { } t) return;
            // The time is clamped into the cut and stays 0.05 s short of its end before being
            // mapped to the source.
            if (await RawFrameAsync(Map.ToSource(Math.Min(Math.Max(0, t), Math.Max(0, Duration - 0.05))), 1920) is { } raw
                && await Film.ScreenImage.JpegAsync("", 1920, raw.Rgba, raw.W, raw.H) is { } jpeg)
            { images[file] = jpeg; data[field] = file; }
        }
        if (id == "hero") await TakeAsync("imageAt", "frame.jpg", "image", start);
        if (id == "transition")
        {
            await TakeAsync("fromAt", "from.jpg", "from", Math.Max(0, start - 0.05));
            await TakeAsync("toAt", "to.jpg", "to", start + duration + 0.05);
            // Both stills are needed; if either source frame fails, nothing is made.
            if (images.Count != 2) return GenerateOutcome.Failed("a transition needs the moments either side of the cut");
        }
        if (id == "beforeafter")
        {
            await TakeAsync("beforeAt", "before.jpg", "before", null);   // no fallback: a comparison of one instant is a mistake
            await TakeAsync("afterAt", "after.jpg", "after", null);
            if (images.Count != 2) return GenerateOutcome.Failed("before/after needs two moments (beforeAt and afterAt)");
        }
        progress($"Making the {screen.Name.ToLowerInvariant()}…");
        var made = await Alletra.App.Render.Motion.MotionClips.MakeAsync(id, data, duration, Model.Brand, AiFolder,
            f => progress($"Making the {screen.Name.ToLowerInvariant()} — {(int)(f * 100)}%"), cancel, images);

        string placement = a["placement"] is JsonValue pv && pv.TryGetValue<string>(out var pl) ? pl : screen.Placement;
        double[]? box = CopilotActions.Numbers(a, "box", 4);
        // "over" without a box gets a centred frame 60% of the screen wide.
        if (placement == "over" && box is null) box = [0.5, 0.5, 0.6, 0.6];
        // A screen clip carries no backdrop of its own.
        var clip = Alletra.Core.ProjectEditor.ScreenClip(
            id, Relative(made.Folder), made.Duration, Model.Editor.CanvasAspect,
            backdrop: null, backdropRect: null, backdropAccent: null);
        return Place(clip, placement, box, start, duration);
    }

    // An animation the model designs from the prompt: legibility rules and, for a full-frame placement, an opaque background are
    // added to the brief, and the timed steps become beats. attachmentPaths[0], if any, is handed over as a reference picture.
    async Task<GenerateOutcome> MakeAnimationAsync(JsonObject a, CopilotNote note, string prompt, IReadOnlyList<string> attachmentPaths, Action<string> progress, CancellationToken cancel)
    {
        double start = Num(a, "start") ?? note.Time;
        double duration = Math.Min(20, Math.Max(2, Num(a, "duration") ?? 6));
        string placement = a["placement"] is JsonValue pv && pv.TryGetValue<string>(out var pl) ? pl : "over";
        var steps = a["steps"] as JsonArray ?? [];
        // Steps without text are dropped; a step without a time counts as 0. The time is written
        // with the invariant culture, so it always has a decimal point, as in "1.5s: …".
        var beats = steps.OfType<JsonObject>().Select(s => (At: Num(s, "at") ?? 0, Text: s["text"] is JsonValue sv && sv.TryGetValue<string>(out var x) ? x : null))
            .Where(s => s.Text != null).Select(s => s.At.ToString("0.0", CultureInfo.InvariantCulture) + "s: " + s.Text).ToList();
        // A full-screen placement asks for the whole frame to be covered edge to edge.
        bool fullscreen = placement == "fullscreen";
        string ask = prompt + "\n" + (fullscreen
            ? "FULL FRAME: this covers the ENTIRE video frame edge to edge — paint an opaque, designed brand background over the whole canvas (nothing behind may show through), and lay the story out for the full 16:9 frame.\n" : "") +
            "LEGIBILITY: this plays on top of a screen recording, often at a third to half of the frame — design for that: a solid glass card\nbehind everything (dark or light to match the brand), large type (headline ≥ 7% of the frame height, labels ≥ 4.5%), thick\nstrokes, brand accent colour, high contrast, at most 4 steps, generous spacing. Nothing thin, tiny or low-contrast.";
        if (beats.Count > 0) ask += "\nBEATS — each step appears exactly at its time (seconds from the animation's start), timed to the narration:\n"
            + string.Join("\n", beats) + "\nHold the final state to the end.";
        // Only the first attachment is used; any others are ignored here.
        byte[]? attachment = attachmentPaths.Count > 0 ? await Film.ScreenImage.JpegAsync(attachmentPaths[0], 1280) : null;
        var request = new MotionRequest(ask, AiComponentKind.Graphic, attachment, IsSketch: false,
            Model.Brand, Duration: duration, ProjectFolder: Folder);
        // The first finished candidate is enough: keep it and stop the rest.
        MotionComponent? made = null;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        try
        {
            await AiMotionMaker.Current.MakeAsync(request, step => progress(CopilotBrain.AnimationStep(step)),
                (_, c) => { made ??= c; linked.Cancel(); }, linked.Token);
        }
        catch (OperationCanceledException) when (made is not null && !cancel.IsCancellationRequested) { /* candidate one was enough — keep it */ }
        if (made is null) return GenerateOutcome.Failed("the animation came back empty");

        return PlaceMotion(made, a, start, duration, ask);
    }

    // Revise an AI animation already in the cut: the maker refines it from the clip and the instruction, the result lands in the
    // project's ai folder and the clip is re-pointed at it — one history step (undo puts the old version back).
    async Task<GenerateOutcome> ReviseGeneratedAsync(JsonObject a, CopilotNote note, Action<string> progress, CancellationToken cancel)

    {
        string key = (a["id"] is JsonValue iv && iv.TryGetValue<string>(out var idv) ? idv : "").ToLowerInvariant();
        string? instruction = a["instruction"] is JsonValue tv && tv.TryGetValue<string>(out var t) ? t : null;
        var clip = (Model.Document.Overlays ?? []).FirstOrDefault(o =>
            CopilotSettings.Matches(o.Id, key));
        if (instruction is null || clip?.Media?.AiFolder is null) return GenerateOutcome.Failed("there's no AI animation with that id to revise");
        progress("Revising the animation…");
        var revised = await AiMotionMaker.Current.RefineFromClipAsync(Folder, clip, instruction, AiComponentKind.Graphic, Model.Brand,
            step => progress(CopilotBrain.AnimationStep(step)), cancel);
        // Bring the result into the project's ai folder unless it's already there.
        string dest = Path.Combine(AiFolder, Path.GetFileName(revised.Folder.TrimEnd('\\', '/')));
        // The full paths are compared case-insensitively so a result already in the ai folder
        // isn't copied onto itself.
        if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(revised.Folder), StringComparison.OrdinalIgnoreCase))
            await Task.Run(() => CopyFolder(revised.Folder, dest), cancel);
        // The animation is accepted only when its description reads back with a positive second
        // field and the other three non-null.
        if (Render.Motion.MotionClips.Describe(dest) is not ({ } _, > 0, { } _, { } _))
            return GenerateOutcome.Failed("the revised animation couldn't be read");
        // Re-point the clip: Track/Start/Duration untouched, KenBurns off, muted, and the prompt swapped for the new one so a
        // second revision works from what's there now.
        var doc = CopilotActions.Clone(Model.Document);
        // The clip was found in the live document, and the clone keeps its ids, so this lookup
        // finds the same overlay.
        var target = doc.Overlays!.First(o => o.Id == clip.Id);
        // The media is copied rather than edited in place, so the undo step keeps the old version
        // untouched.
        var media = target.Media!.Copy();
        media.AiFolder = Relative(dest);
        // File is rebuilt from the new folder, so the clip plays the revised render.
        media.File = media.AiFolder + "/component.mov";
        media.AiPrompt = revised.Prompt;
        media.KenBurns = false;
        media.Volume = 0;
        target.Content = OverlayContent.Of(media);
        Model.Editor.ReplaceDocument(doc, joinPrevious: true);
        return GenerateOutcome.Made(clip.Start, clip.End);
    }

    // A generated image. The background placement makes it the project background (an image behind everything); any other
    // placement adds an overlay clip over the footage. Portrait is allowed for either.
    async Task<GenerateOutcome> MakeImageAsync(JsonObject a, CopilotNote note, string prompt, Action<string> progress, CancellationToken cancel)
    {
        progress("Generating an image…");
        string folder = Path.Combine(Folder, "media");
        Directory.CreateDirectory(folder);
        bool portrait = a["portrait"] is JsonValue bv && bv.TryGetValue<bool>(out var pt0) && pt0;
        byte[] bytes = await Alletra.App.Claude.AiServices.Images.GenerateAsync(prompt, Alletra.App.Claude.AiServices.Integrations.PreferredImage, portrait, cancel);
        if (bytes.Length == 0) return GenerateOutcome.Failed("the image came back empty");
        // Bytes that start with 0x89 0x50 are saved as .png; anything else is saved as .jpg.
        string ext = bytes.Length > 1 && bytes[0] == 0x89 && bytes[1] == 0x50 ? "png" : "jpg";   // PNG magic vs JPEG/other → jpg
        string path = Path.Combine(folder, "ai-image-" + Guid.NewGuid().ToString("N")[..6] + "." + ext);
        await File.WriteAllBytesAsync(path, bytes, cancel);

        string placement = a["placement"] is JsonValue pv && pv.TryGetValue<string>(out var pl) ? pl : "over";
        var doc = CopilotActions.Clone(Model.Document);
        if (placement == "background")
        {
            string backdrop = "background-" + Guid.NewGuid().ToString("N")[..6] + "." + ext;
            // The background is copied to the project folder root under its own name, and the
            // style refers to it by that bare name.
            File.Copy(path, Path.Combine(Folder, backdrop), overwrite: true);
            doc.Style.Background = BackgroundKind.Image;
            doc.Style.BackgroundImage = backdrop;
            Model.Editor.ReplaceDocument(doc, joinPrevious: true);
            // A background spans the whole cut.
            return GenerateOutcome.Made(0, Duration);
        }

        var media = await Editor.MediaImport.ProbeAsync(path, Folder);
        if (media is null) return GenerateOutcome.Failed("the image couldn't be read");
        double start = Num(a, "start") ?? note.Time;
        double duration = Math.Min(30, Math.Max(1, Num(a, "duration") ?? 4));

        bool fullscreen = placement == "fullscreen";
        media.Placement = fullscreen ? MediaPlacement.Fullscreen : MediaPlacement.Custom;
        var all = doc.Overlays ??= [];
        var clip = new OverlayClip
        {
            Track = CopilotActions.TopTrack(all, start, start + duration), Start = start, Duration = duration,
            Content = OverlayContent.Of(media),
        };
        // The Max(1, …) keeps a zero-height probe from dividing by zero.
        double aspect = media.NaturalSize.Width / Math.Max(1, media.NaturalSize.Height);
        if (!fullscreen)
        {
            // The box's fourth number sets the height; the width follows the image's aspect, and
            // box[2] is not used.
            if (CopilotActions.Numbers(a, "box", 4) is { } box) { clip.Center = new(box[0], box[1]); clip.Size = new(box[3] * aspect, box[3]); }
            else { clip.Size = new(0.5 * aspect, 0.5); }
        }
        all.Add(clip);
        Model.Editor.ReplaceDocument(doc, joinPrevious: true);
        return GenerateOutcome.Made(start, start + duration);
    }

    // The design plan tool: the designer makes an overlay from the prompt (and the first attached picture, if any); its clip
    // lands on the top free track at the note's moment.
    async Task<GenerateOutcome> MakeDesignAsync(JsonObject a, CopilotNote note, string prompt, IReadOnlyList<string> attachmentPaths, Action<string> progress, CancellationToken cancel)
    {
        // Long prompts are cut to 40 characters for the progress text.
        progress("Designing " + (prompt.Length > 40 ? prompt.Substring(0, 40) : prompt) + "…");
        double start = Num(a, "start") ?? note.Time;
        double length = Math.Min(30, Math.Max(1.5, Num(a, "duration") ?? 4));
        string kindRaw = a["kind"] is JsonValue kv && kv.TryGetValue<string>(out var rawK) ? rawK : "";
        // A kind that matches nothing gives the enum's default value.
        var kind = Enum.GetValues<AiComponentKind>().FirstOrDefault(v =>
            string.Equals(CopilotSettings.Raw(v), kindRaw, StringComparison.OrdinalIgnoreCase));
        byte[]? grounding = attachmentPaths.Count > 0 ? await Film.ScreenImage.JpegAsync(attachmentPaths[0], 1280) : null;
        var results = await new AiDesigner(Alletra.App.Claude.AiServices.Claude, Model.DesignPreviewer)
            .MakeAsync(prompt, kind, grounding, grounding is not null, Model.Brand, count: 1, cancel: cancel);
        if (results.Count == 0) return GenerateOutcome.Failed("the design came back empty");
        var doc = CopilotActions.Clone(Model.Document);
        var all = doc.Overlays ??= [];
        // The template's clip is placed on the topmost free track over its run, and the length
        // asked for replaces its own.
        var clip = results[0].Template.Clip(start, CopilotActions.TopTrack(all, start, start + length));
        clip.Duration = length;
        all.Add(clip);
        Model.Editor.ReplaceDocument(doc, joinPrevious: true);
        return GenerateOutcome.Made(start, start + length);
    }

    // Finish an animation clip at [start, start+duration] on top of the cut, placed over the footage by default or taking the whole
    // screen for a freeze.
    GenerateOutcome PlaceMotion(MotionComponent made, JsonObject a, double start, double duration, string prompt)
    {
        string dest = Path.Combine(AiFolder, Path.GetFileName(made.Folder.TrimEnd('\\', '/')));
        if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(made.Folder), StringComparison.OrdinalIgnoreCase)) CopyFolder(made.Folder, dest);
        if (Render.Motion.MotionClips.Describe(dest) is not ({ } _, > 0, { } _, { } _)) return GenerateOutcome.Failed("the animation file couldn't be read");

        var clip = Alletra.Core.ProjectEditor.ScreenClip("animation", Relative(dest), made.Duration, Model.Editor.CanvasAspect,
            made.Backdrop, made.BackdropRect, made.BackdropAccent);
        // Keep the brief and the kind on the media so the animation can be revised later.
        var media = clip.Media!.Copy();
        media.AiPrompt = prompt;
        media.AiKind = AiComponentKinds.Raw(AiComponentKind.Graphic);
        clip.Content = OverlayContent.Of(media);
        string placement = a["placement"] is JsonValue pv && pv.TryGetValue<string>(out var pl) ? pl : "over";
        return Place(clip, placement, CopilotActions.Numbers(a, "box", 4), start, duration);
    }

    // Put a prepared overlay clip in the cut: "fullscreen" hides the camera under it for its run, "freeze" inserts a hold first and
    // retimes the rest; "over" with a box (centre x, centre y, width, height as fractions) fits the clip there at its own aspect,
    // anything else fills the frame. The clip fades in and out on the top free track.
    GenerateOutcome Place(OverlayClip clip, string placement, double[]? box, double start, double duration)
    {
        var doc = CopilotActions.Clone(Model.Document);
        // A document with no slices is treated as the whole source played once, so the mapping
        // below still works.
        var map = new TimeMap(doc.Slices is { Count: > 0 } c ? c : TimeMap.Full(SourceDuration));
        if (placement == "fullscreen")
        {
            // The end is taken a millisecond early so the last instant maps inside the run rather
            // than onto the next slice's start.
            double ss = map.ToSource(start), se = map.ToSource(Math.Min(Duration, start + duration) - 0.001);
            // Any layout that overlaps the run is dropped, so only the new Hide range governs it.
            // A layout that merely touches its edges is kept.
            doc.Layouts = (doc.Layouts ?? [])
                .Where(l => l.End <= ss || l.Start >= se).Append(new LayoutRange { Start = ss, End = se, Kind = LayoutKind.Hide }).ToList();
        }
        if (placement == "freeze")
        {
            // The hold goes in first, and then everything is retimed from the old map to the one
            // built from the new slices. Reversing the order would retime against slices that
            // don't yet contain the hold.
            CopilotActions.InsertHold(doc, start, duration, map, SourceDuration);
            CopilotActions.Retime(doc, map, new TimeMap(doc.Slices ?? []), holdAt: start, holdLength: duration);
        }
        double canvasAspect = Model.Editor.CanvasAspect;
        var media = clip.Media!.Copy();
        double aspect = media.NaturalSize.Width / Math.Max(1, media.NaturalSize.Height);
        // The clip never outlasts what was actually rendered, even when a longer run was asked
        // for.
        clip.Start = start; clip.Duration = Math.Min(duration, clip.Duration);
        // The track is picked after the duration is final, so the free-track test covers the
        // clip's real span.
        clip.Track = CopilotActions.TopTrack(doc.Overlays ?? [], start, start + clip.Duration);
        clip.Enter = OverlayAnimation.Fade; clip.Exit = OverlayAnimation.Fade;
        if (placement == "over" && box is { Length: 4 })
        {
            // The asked-for frame: width kept between 45% and 90% of the screen, height from the clip's own aspect but no taller
            // than asked, and the centre pulled in so the clip stays 2% clear of the edges.
            double w = Math.Max(0.45, Math.Min(0.9, box[2])), h = Math.Min(w * canvasAspect / aspect, box[3]);
            // These are half the width and half the height as screen fractions. For the 4:3
            // example, hw = 1.333 × 0.8 / 1.778 / 2 = 0.3 and hh = 0.4, so the centre x is held to
            // [0.32, 0.68] and the centre y to [0.42, 0.58].
            double hw = aspect * h / canvasAspect / 2, hh = h / 2;
            media.Placement = MediaPlacement.Custom;
            clip.Center = new Point(Math.Min(Math.Max(box[0], hw + 0.02), 0.98 - hw), Math.Min(Math.Max(box[1], hh + 0.02), 0.98 - hh));
            // Size is measured in screen heights, so a full-width clip is canvasAspect wide,
            // matching the fill branch below.
            clip.Size = new Size(aspect * h, h);
        }
        else
        {
            media.Placement = MediaPlacement.Fullscreen;                               // the whole screen, full size
            clip.Center = new Point(0.5, 0.5); clip.Size = new Size(canvasAspect, 1);
        }
        clip.Content = OverlayContent.Of(media);
        (doc.Overlays ??= []).Add(clip);
        Model.Editor.ReplaceDocument(doc, joinPrevious: true);
        return GenerateOutcome.Made(start, start + clip.Duration);
    }

    // Copy a folder's files and subfolders, overwriting what's there.
    static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Existing files at the destination are overwritten; extra files already there are left
        // alone.
        foreach (string file in Directory.EnumerateFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        foreach (string dir in Directory.EnumerateDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }
}
