using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.Transcription;
using Alletra.App.UI.Editor;
using Alletra.Core;

namespace Alletra.App.Tests;

/// <summary>The editor, rendering and export: the parts that run without the Windows runtime,
/// through the App's own classes.</summary>
public class EditorTests
{
    static string Scratch() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "alletra-editor-" + Guid.NewGuid().ToString("N"))).FullName;

    static EditorTests()
    {
        // Settings are process-wide; point them at a scratch file before first use.
        if (Environment.GetEnvironmentVariable("ALLETRA_SETTINGS") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("ALLETRA_SETTINGS", Path.Combine(Scratch(), "settings.json"));
    }

    // 4 Bring a video in: video files are told from images and sound by extension, in any case.
    [Fact]
    public void VideoFilesAreRecognisedWhateverTheCase()
    {
        Assert.True(MediaImport.IsVideo(@"C:\clips\Demo.MOV"));
        Assert.False(MediaImport.IsVideo("song.mp3"));
        Assert.True(MediaImport.IsMedia("still.PNG"));
    }

    // 4 Bring a video in: the video is copied into a new bundle that opens at its size; a kind not listed is refused.
    [Fact]
    public void ABroughtInVideoBecomesABundleThatOpens()
    {
        var video = Path.Combine(Scratch(), "Demo.MOV");
        File.WriteAllBytes(video, [1, 2, 3]);
        var made = ProjectFactory.FromVideo(video, Scratch(), 1280, 720);
        var opened = ProjectBundle.Load(made.Folder);
        Assert.Equal(("Demo", 1280), (opened.Document.Name, opened.Input.AreaWidth));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(opened.VideoPath));
        Assert.Throws<NotSupportedException>(() => ProjectFactory.FromVideo(Path.ChangeExtension(video, ".webm"), Scratch(), 1, 1));
    }

    // 11 Edit on the timeline: the go-to-time box takes seconds, m:ss, h:mm:ss and relative jumps.
    [Fact]
    public void TimecodeBoxParsesAbsoluteAndRelativeTimes()
    {
        Assert.Equal(90.0, TransportBar.Parse("1:30", 0));
        Assert.Equal(3723.0, TransportBar.Parse("1:02:03", 0));
        Assert.Equal(17.0, TransportBar.Parse("+5", 12));
        Assert.Equal(10.0, TransportBar.Parse("-1:30", 100));
        Assert.Null(TransportBar.Parse("1.5:00", 0));
        Assert.Null(TransportBar.Parse("  ", 4));
    }

    // 11 Edit on the timeline: minutes too many for a whole number leave the playhead where it is.
    [Fact]
    public void TimecodeBoxRefusesMinutesPastIntRange()
    {
        Assert.Null(TransportBar.Parse("99999999999:00", 0));
    }

    // 13 Click sounds: the synthesized click becomes 16-bit little-endian PCM, clipped at full scale.
    [Fact]
    public void ClickSoundIsSixteenBitPcm()
    {
        var wave = ClickSounds.Synthesize(ClickSound.Snap);
        var pcm = ClickSoundPlayer.Synthesize(ClickSound.Snap);
        Assert.Equal(wave.Length * 2, pcm.Length);
        int loudest = Array.IndexOf(wave, wave.MaxBy(Math.Abs));
        short sample = (short)(pcm[loudest * 2] | pcm[loudest * 2 + 1] << 8);
        Assert.Equal((short)Math.Round(Math.Clamp(wave[loudest], -1f, 1f) * 32767f), sample);
    }

    // 15 Wallpaper: a file that still exists is used as it is; a saved name no artwork owns resolves to nothing.
    [Fact]
    public void SavedWallpapersResolveToFilesOrNothing()
    {
        var file = Path.Combine(Scratch(), "beach.jpg");
        File.WriteAllBytes(file, [1, 2, 3]);
        Assert.Equal(file, WallpaperArt.ResolveExisting(file));
        Assert.Null(WallpaperArt.ResolveExisting(@"D:\Other PC\Wallpapers\no-such-art-v1.jpg"));
        Assert.Null(WallpaperArt.ResolveExisting(null));
    }

    // 16 Camera layout: hiding the camera in silences needs both the style's switch and a camera.
    [Fact]
    public void CameraHidesInSilenceOnlyWithACamera()
    {
        var folder = Scratch();
        var style = new StyleConfig { HideCameraDuringSilence = true };
        var bundle = new ProjectBundle(folder, new ProjectDocument(), new InputLog { CameraOffset = 0 });
        Assert.False(VoiceEnvelope.Wanted(bundle, style));
        File.WriteAllBytes(Path.Combine(folder, "camera.mov"), [0]);
        Assert.True(VoiceEnvelope.Wanted(bundle, style));
        Assert.False(VoiceEnvelope.Wanted(bundle, new StyleConfig()));
    }

    // 17 Templates: a template's preview frame is taken once everything has come in, before it ends.
    [Fact]
    public void TemplatePreviewSettlesAfterItsEntrance()
    {
        foreach (var t in TemplateLibrary.All.Take(20))
        {
            var at = TemplatePreviews.SettledAt(t);
            Assert.True(at <= t.Duration - 0.1 + 1e-9);
            Assert.True(at >= Math.Min(t.Duration - 0.1, t.Design.Layers.Select(l => l.Delay).DefaultIfEmpty(0).Max()));
        }
    }

    // 17 Shapes: path data keeps the figures after a lowercase close and reads numbers written with an exponent.
    [Fact]
    public void SvgPathKeepsLaterFiguresAndReadsExponents()
    {
        var device = Microsoft.Graphics.Canvas.CanvasDevice.GetSharedDevice();
        Assert.Equal(new Windows.Foundation.Rect(0, 0, 60, 50), SvgPath.Build(device, "M0 0 L10 0 z M50 50 H60").ComputeBounds());
        Assert.Equal(new Windows.Foundation.Rect(0, 0, 10, 20), SvgPath.Build(device, "M0 0 L1e1 2E1").ComputeBounds());
    }

    // 18 Import media: the project's media library lists its images and videos, newest first, without hidden files or sound.
    [Fact]
    public void MediaLibraryListsVisualMediaNewestFirst()
    {
        var project = Scratch();
        Assert.Empty(MediaImport.Library(project));
        var media = Directory.CreateDirectory(MediaImport.MediaFolder(project)).FullName;
        void Make(string name, int minutesAgo)
        {
            var path = Path.Combine(media, name);
            File.WriteAllBytes(path, [0]);
            File.SetCreationTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        }
        Make("old.png", 10); Make("new.mp4", 1); Make(".hidden.png", 0); Make("music.mp3", 0);
        Assert.Equal(new[] { "new.mp4", "old.png" }, MediaImport.Library(project).Select(p => Path.GetFileName(p)));
    }

    // 19 Captions: long audio is cut for transcription at the quietest moment between 15 and 25 seconds.
    [Fact]
    public void TranscriptionCutsAtTheQuietestMoment()
    {
        const int rate = LocalTranscriber.SampleRate;
        var samples = Enumerable.Repeat(0.5f, rate * 30).ToArray();
        Array.Clear(samples, rate * 21, rate / 2);
        var cut = LocalTranscriber.Cut(samples);
        Assert.InRange(cut, rate * 21, rate * 21 + rate / 2);
    }

    // 20 Noise removal: the cleaned copy is named by the take's size and date and is found only once made.
    [Fact]
    public void CleanedVoiceIsCachedUnderTheTakesIdentity()
    {
        var project = Scratch();
        var take = Path.Combine(project, "recording.mp4");
        File.WriteAllBytes(take, new byte[1234]);
        var path = NoiseRemoval.PathFor(take, 0, project)!;
        Assert.StartsWith(Path.Combine(project, "cleaned", "recording-0-1234-"), path);
        Assert.Null(NoiseRemoval.Cached(take, 0, project));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0]);
        Assert.Equal(path, NoiseRemoval.Cached(take, 0, project));
        Assert.Null(NoiseRemoval.PathFor(Path.Combine(project, "missing.mp4"), 0, project));
    }

    // 20 Music ducking: an enabled music clip that ducks has the speech envelope loaded; a ducking voice or muted music does not.
    [Fact]
    public void DuckingMusicLoadsTheSpeechEnvelope()
    {
        Assert.True(VoiceEnvelope.Ducks([new AudioClip { Kind = AudioKind.Music }]));
        Assert.False(VoiceEnvelope.Ducks([new AudioClip { Kind = AudioKind.Voice }]));
        Assert.False(VoiceEnvelope.Ducks([new AudioClip { Kind = AudioKind.Music, Disabled = true }]));
    }

    // 21 Export: a remembered size above the plan's limit is brought down to it; a GIF keeps its own.
    [Fact]
    public void ExportSizeFitsThePlan()
    {
        var big = new ExportOptions { Format = ExportOptions.FormatKind.Mp4, Height = 2160 };
        var fitted = ExportSheet.FitPlan(big);
        Assert.Equal(Billing.ExportHeightLimit is { } max && max < 2160 ? max : 2160, fitted.Height);
        var gif = big with { Format = ExportOptions.FormatKind.Gif };
        Assert.Equal(2160, ExportSheet.FitPlan(gif).Height);
    }

    // The sheet opens with the last choices; a stored name it no longer knows reads as the default.
    [Fact]
    public void ExportChoicesCarryOverAndAnUnknownNameReadsAsTheDefault()
    {
        ExportSheet.SaveOptions(new ExportOptions
        {
            Format = ExportOptions.FormatKind.Gif, Quality = ExportOptions.QualityKind.Web, Height = 720, GifFps = 15,
        });
        var back = ExportSheet.LoadOptions();
        Assert.Equal((ExportOptions.FormatKind.Gif, ExportOptions.QualityKind.Web, 720, 15), (back.Format, back.Quality, back.Height, back.GifFps));
        Settings.Set("export.quality", "Balanced");
        Assert.Equal(new ExportOptions().Quality, ExportSheet.LoadOptions().Quality);
    }

    // An export is named after the project, with characters a file name can't hold turned into dashes.
    [Fact]
    public void ExportFileNamesAreSafe()
    {
        Assert.Equal("Q3 - demo-take", ExportSheet.SafeName(" Q3 - demo/take "));
        Assert.Equal("Alletra export", ExportSheet.SafeName("  "));
    }
}
