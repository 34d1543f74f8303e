using Alletra.App.AiCreate;
using Alletra.App.Film;
using Alletra.App.Render.Launch;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App.Tests;

/// <summary>Launch films, their revision and Create with AI: the parts that run without the Windows runtime,
/// through the App's own classes.</summary>
public class FilmTests
{
    static string Scratch() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "alletra-film-" + Guid.NewGuid().ToString("N"))).FullName;

    // 25 Create with AI: a prompt that asks for stomp takes its names from the stomp directions, clamped to the last.
    [Fact]
    public void StompPromptsAreNamedFromTheStompDirections()
    {
        var maker = new AiMotion();
        Assert.Equal("Signature", maker.DirectionName("A calm title", 0));
        Assert.Equal("Slam", maker.DirectionName("Make it STOMP", 0));
        Assert.Equal("Build", maker.DirectionName("stomp the launch line", 9));
    }

    // 26 Make a launch film: the black look keeps the brand accent and pairs it with a hue about 40° on, bright.
    [Fact]
    public void BlackLookPairsTheAccentWithAShiftedHue()
    {
        var p = new LaunchPalette(LaunchLook.Cb, new BrandKit { Accent = "#FF0000" });
        Assert.True(p.Dark);
        Assert.Equal((byte)0, p.Background.R);
        Assert.Equal((255, 0, 0), (p.Accent.R, p.Accent.G, p.Accent.B));
        Assert.Equal(255, p.Accent2.R);
        Assert.InRange(p.Accent2.G, 160, 175);
        Assert.Equal(0, p.Accent2.B);
    }

    // 26: typed-in text holds once every character has been typed at its pace.
    [Fact]
    public void TypewriterTextSettlesAfterTheLastCharacter()
    {
        var white = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        var text = new KineticText(["Ship [faster]"], 0.1, white, white) { Motion = TextMotion.Typewriter, Start = 1, Cps = 11 };
        Assert.Equal(2.0, text.Settled, 3);
    }

    // 26: a board passes the critic only with every item at 2 or more and a mean of 2.6; a reply it can't read fails.
    [Fact]
    public void BoardCriticGateNeedsEveryItemAndTheMean()
    {
        var (_, mean, pass, fixes, verdict) = BoardCritic.Parse("""Sure: {"scores":{"focal":3,"craft":3,"gold":2},"fixes":["lift the card"],"verdict":"close"}""");
        Assert.True(pass);
        Assert.Equal(8 / 3.0, mean, 3);
        Assert.Equal(["lift the card"], fixes);
        Assert.Equal("close", verdict);
        Assert.False(BoardCritic.Parse("""{"scores":{"focal":3,"craft":3,"gold":1}}""").Item3);
        Assert.False(BoardCritic.Parse("no json here").Item3);
    }

    // 26: a look whose swatch is light (MacLight) makes a light film, one with a dark swatch a dark film; the site's own second colour stays only beside its own accent.
    [Fact]
    public void FilmBriefTakesTheLookAndKeepsTheSiteSecondOnlyWithItsAccent()
    {
        var site = new SiteBrand { Accent = "#1D4ED8", Accent2 = "#F97316" };
        var own = LaunchStudio.FilmBriefFor(new LaunchBrief { Accent = "#1D4ED8", Look = LaunchLook.MacLight }, site, "Acme");
        Assert.True(own.Light);
        Assert.Equal("#F97316", own.Accent2);
        var picked = LaunchStudio.FilmBriefFor(new LaunchBrief { Accent = "#FF0000", Look = LaunchLook.Light }, site, "Acme");
        Assert.False(picked.Light);
        Assert.NotEqual("#F97316", picked.Accent2);
    }

    // 26: the design pass leaves the board list that the film agent's brief and a revision read.
    [Fact]
    public void SavedDesignLeavesTheBoardList()
    {
        var folder = Scratch();
        DesignStore.Save(new DesignOutcome { Boards = [new DesignBoard { Shot = new DesignShot { Id = "auto-zoom" } }] }, folder);
        Assert.Contains("\"auto-zoom\"", File.ReadAllText(Path.Combine(folder, "boards", "list.txt")));
    }

    // 27: the revision's render progress reads as the Rendering step with its fraction; other lines don't.
    [Fact]
    public void RevisionRenderProgressIsReadAsRendering()
    {
        Assert.Equal(ChangeStep.Rendering, ChangeSteps.Of("Rendering… 40%"));
        Assert.Equal(0.4, ChangeSteps.RenderFraction("Rendering… 40%"));
        Assert.Null(ChangeSteps.Of("Updating the voiceover… 40%"));
    }

    // 27 Revise a finished film: the newest kept version is the highest numbered folder; none kept is 0.
    [Fact]
    public void VersionCountIsTheNewestNumberedFolder()
    {
        var project = Scratch();
        Assert.Equal(0, MotionDirector.VersionCount(project));
        foreach (var name in new[] { "1", "4", "notes" }) Directory.CreateDirectory(Path.Combine(MotionDirector.VersionsFolder(project), name));
        Assert.Equal(4, MotionDirector.VersionCount(project));
    }
}
