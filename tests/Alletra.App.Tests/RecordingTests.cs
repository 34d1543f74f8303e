using System.Text.RegularExpressions;
using Alletra.App.Recording;
using Alletra.App.Transcription;
using Alletra.App.UI.Recorder;
using Alletra.Core;
using static Alletra.App.Interop.Native;

namespace Alletra.App.Tests;

/// <summary>Recording, flags, live captions, the ready card and moments for a film: the parts that
/// run without the Windows runtime, through the App's own classes.</summary>
public class RecordingTests
{
    // A second display to the right of a 1920-wide primary.
    static readonly Display Right = new(2, "Display 2",
        new RECT { Left = 1920, Top = 0, Right = 3840, Bottom = 1080 },
        new RECT { Left = 1920, Top = 0, Right = 3840, Bottom = 1040 }, 1, false);

    static string Scratch() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "alletra-rec-" + Guid.NewGuid().ToString("N"))).FullName;

    static InputRecorder Recorder(CaptureTarget target, bool keys, PauseClock clock) =>
        new(target, Path.Combine(Scratch(), "cursors"), keys) { Clock = clock };

    static POINT At(int x, int y) => new() { X = x, Y = y };

    // 5: an area of the second display; the pointer is logged in the video's pixels, from its first frame.
    [Fact]
    public void AnAreaTakeLogsThePointerInTheVideosPixels()
    {
        var area = new CaptureTarget(SourceKind.Area, Right, null, new RECT { Left = 100, Top = 100, Right = 1100, Bottom = 600 });
        Assert.Equal(2020, area.ScreenRect.Left);
        var input = Recorder(area, false, new PauseClock());

        input.Moved(8, At(2020, 100), 0);                // before the first frame: becomes the place at zero
        input.Moved(10, At(2520, 350), 0);
        input.Pressed(10.5, At(2520, 350), 0, true);
        input.Pressed(10.6, At(2520, 350), 0, false);
        var log = input.Stop(9, 2000, 1000);

        Assert.Equal(2000, log.AreaWidth);
        Assert.Equal([(0.0, 0.0, 0.0), (1.0, 1000.0, 500.0)], log.Moves.Select(m => (m.T, m.X, m.Y)));
        Assert.Equal(1.5, Assert.Single(log.Clicks).T, 6);
        Assert.Equal(1.6, Assert.Single(log.Releases!).T, 6);
    }

    // 6: while the take is paused nothing is logged, and later events close the gap.
    [Fact]
    public void PausedInputIsLeftOutOfTheTake()
    {
        var clock = new PauseClock();
        var input = Recorder(new CaptureTarget(SourceKind.Display, Right), false, clock);
        clock.Pause(5);
        input.Pressed(6, At(2000, 10), 1, true);
        clock.Resume(8);
        input.Pressed(9, At(2000, 10), 1, true);

        var click = Assert.Single(input.Stop(0, 1920, 1080).Clicks);
        Assert.Equal(6, click.T, 6);
        Assert.Equal(1, click.Button);
    }

    [Fact]
    public async Task ATakeThatNeverStartedFinishesAsNothing()
    {
        var session = new RecordingSession(new CaptureTarget(SourceKind.Display, Right), new RecordingOptions(null, false, false));
        Assert.Null(await session.FinishAsync());
        Assert.False(Directory.Exists(session.Folder));
    }

    // 7: flags are kept on the take's timeline; one before the first frame is dropped, none gives null.
    [Fact]
    public void FlagsAreTimedFromTheFirstFrame()
    {
        var clock = new PauseClock();
        var input = Recorder(new CaptureTarget(SourceKind.Display, Right), false, clock);
        Assert.Null(input.Stop(0, 1, 1).Flags);

        input.AddFlag();
        var now = clock.MapClamped(Now());
        var flag = Assert.Single(input.Stop(now - 2, 1, 1).Flags!);
        Assert.InRange(flag, 1.9, 2.1);
        Assert.Null(input.Stop(now + 1, 1, 1).Flags);
    }

    [Fact]
    public void AFlagWhilePausedLandsAtThePause()
    {
        var clock = new PauseClock();
        var input = Recorder(new CaptureTarget(SourceKind.Display, Right), false, clock);
        var paused = Now() - 5;
        clock.Pause(paused);
        input.AddFlag();
        Assert.Equal(1, Assert.Single(input.Stop(paused - 1, 1, 1).Flags!), 6);
    }

    // 8: live captions run on the quick model when both are installed, and stay off without one.
    [Fact]
    public void LiveCaptionsUseTheQuickModelWhenBothAreInstalled()
    {
        var before = Environment.GetEnvironmentVariable("ALLETRA_MODELS");
        Environment.SetEnvironmentVariable("ALLETRA_MODELS", Scratch());
        try
        {
            Assert.Null(LocalTranscriber.InstalledForLive());
            foreach (var model in SpeechModel.Catalog)
            {
                using var file = File.Create(model.FilePath);
                file.SetLength(model.Bytes);
            }
            Assert.False(LocalTranscriber.InstalledForLive()!.Precise);
        }
        finally { Environment.SetEnvironmentVariable("ALLETRA_MODELS", before); }
    }

    [Fact]
    public void LiveCaptionsKeepCaptionsMadeMeanwhile()
    {
        var folder = Scratch();
        new ProjectBundle(folder, new ProjectDocument { Name = "Recording" }, new InputLog()).Save();
        LiveCaptions.Save(folder, [new CaptionWord { Text = "hello", T = 0.5, D = 0.3 }]);
        Assert.Equal("hello", Assert.Single(ProjectBundle.Load(folder).Document.Captions!).Text);

        LiveCaptions.Save(folder, [new CaptionWord { Text = "later", T = 1, D = 0.3 }]);
        Assert.Equal("hello", Assert.Single(ProjectBundle.Load(folder).Document.Captions!).Text);
    }

    // 9: the ready card shows a take saved as "Recording <time>.alletra" in the projects folder.
    [Fact]
    public void TakesAreSavedUnderTheProjectsFolderByTheirTime()
    {
        var session = new RecordingSession(new CaptureTarget(SourceKind.Display, Right), new RecordingOptions(null, true, true));
        Assert.Equal(RecordingSession.ProjectsFolder, Path.GetDirectoryName(session.Folder));
        Assert.Matches(new Regex(@"^Recording [A-Z][a-z]{2} \d{1,2}, \d{1,2}\.\d{2}\.\d{2} (AM|PM)( \d+)?\.alletra$"),
            Path.GetFileName(session.Folder));
    }

    // 10: the moments kept become the film's brief; a project named by the user names the product.
    [Fact]
    public void KeptMomentsBecomeABriefForTheFilm()
    {
        var bundle = new ProjectBundle(Scratch(), new ProjectDocument { Name = "Acme Boards" }, new InputLog());
        var model = new RecordingLaunchModel(bundle, null!) { OwnWords = "  Plan together.  " };
        model.Moments.AddRange([
            new RecordingMoment { Before = "b1", After = "a1", Label = "Opens a board" },
            new RecordingMoment { Before = "b2", After = "a2", Label = "Adds a card" },
        ]);

        model.Toggle(model.Moments[1]);            // left out
        var brief = model.Continue();
        Assert.Equal(RecordingLaunchModel.Stage.Writing, model.Phase);
        Assert.Equal("Acme Boards", brief.Product);
        Assert.Equal("Plan together.", brief.Launch);
        Assert.Equal(["b1", "a1"], brief.Screenshots);
        Assert.Equal("", new RecordingLaunchModel(new ProjectBundle(Scratch(), new ProjectDocument { Name = "Recording Jan 2" }, new InputLog()), null!).Product);
    }

    [Fact]
    public void KeysAreLoggedOnlyWhenAskedAndModifiersOnlyQualify()
    {
        Assert.Null(InputRecorder.KeyName(0x11));          // Ctrl alone
        Assert.Equal("S", InputRecorder.KeyName(0x53));
        Assert.Equal("F5", InputRecorder.KeyName(0x74));

        var clock = new PauseClock();
        var target = new CaptureTarget(SourceKind.Display, Right);
        var keys = Recorder(target, true, clock);
        keys.Typed(3, "S", true, false, false);
        var stroke = Assert.Single(keys.Stop(1, 1, 1).Keys!);
        Assert.Equal((2.0, "S", true), (stroke.T, stroke.Key, stroke.HasModifier));

        var none = Recorder(target, false, clock);
        none.Typed(3, "S", true, false, false);
        Assert.Null(none.Stop(1, 1, 1).Keys);
    }
}
