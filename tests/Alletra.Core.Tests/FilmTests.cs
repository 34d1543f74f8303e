/*
 * Tests for brand storage and variety, site parsing, starter kits, launch-script replies, film
 * progress tracking, recording moments, resumable film steps, synthesis, beat detection and audio
 * mixing. Tests that touch the disk share one temporary folder per class instance, and Dispose
 * deletes it with everything inside. Level is an in-memory stereo source holding a constant value.
 * The mixing tests use it so every expected sample can be worked out by hand from the gains.
 */
using Alletra.Core.Film;

namespace Alletra.Core.Tests;

/// <summary>Brand kits (job 14), film planning (job 15), music, synth and mixing (job 16).</summary>
public class FilmTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty folder of its own.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("film").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Interleaved stereo at one level for a number of frames.</summary>
    sealed class Level(float value, int frames) : IAudioSource
    {
        /// <summary>
        /// Position is counted in frames, not samples. Seek converts seconds at 48000 frames per
        /// second, so Seek(0.5) sets it to 24000.
        /// </summary>
        long at;
        public void Seek(double seconds) => at = (long)(seconds * 48000);
        public int Read(Span<float> dest)
        {
            // n is the number of frames left, capped by what fits in dest at two floats per frame
            // and never negative. With 48000 frames, at = 47950 and 200 floats, n = min(50, 100) =
            // 50. Once past the end, Read returns 0 and writes nothing.
            int n = (int)Math.Clamp(frames - at, 0, dest.Length / 2);
            // Both channels of each frame get the same value.
            dest[..(n * 2)].Fill(value);
            at += n;
            // The count returned is in frames, which is half the number of floats written.
            return n;
        }
    }

    // ---- 14: brand kits

    [Fact]
    public void BrandStore_SavesAndLoadsABrand()
    {
        var store = new BrandStore(dir);
        var brand = new BrandProfile { Name = "Acme Rocket", Variety = 0.3 };
        brand.Colors.Extras.Add(new BrandNamedColor { Name = "Biome", Hex = "#22AA55" });
        brand.Screens.Add(new BrandScreen { File = "screens/home.png", Title = "Home" });
        brand.Ranges[BrandVariety.Axis.Energy] = ["Calm"];
        store.Save(brand);

        // The brand is loaded back by its Id from what Save wrote into the folder.
        var back = store.Load(brand.Id)!;
        Assert.Equal("Acme Rocket", back.Name);
        Assert.Equal("#22AA55", back.Colors.Extras.Single().Hex);
        Assert.Equal("Home", back.Screens.Single().Title);
        // Energy was given a range, so only Calm is allowed on that axis.
        Assert.Equal(["Calm"], BrandVariety.Allowed(BrandVariety.Axis.Energy, back));
        // Stage was never given a range, so the whole catalog for that axis is allowed.
        Assert.Equal(BrandVariety.Catalog[BrandVariety.Axis.Stage], BrandVariety.Allowed(BrandVariety.Axis.Stage, back));
        Assert.Equal(brand.Id, store.All().Single().Id);
        // The expected monogram is the initials of "Acme Rocket".
        Assert.Equal("AR", back.Monogram);
    }

    [Fact]
    public void SiteParse_ReadsTheBrandOfAPage()
    {
        const string html = """
            <html><head><title>Acme | Support that runs itself</title>
            <meta property="og:description" content="The self-running desk">
            <link rel="icon" href="/favicon.png">
            <style>
            body { background: #FFFFFF; color: #111111; font-family: "Manrope", sans-serif; }
            :root { --primary: #635BFF; } .tag { color: #00D4FF; }</style></head>
            <body><header><img src="/img/acme.svg"></header></body></html>
            """;
        // Relative links in the page are resolved against the page address, as the logo and icon
        // checks show.
        var b = SiteParse.Read(html, "", new Uri("https://acme.com/"));
        // The expected name is the title text before " | ".
        Assert.Equal("Acme", b.Name);
        Assert.Equal("The self-running desk", b.Description);
        Assert.Equal("#FFFFFF", b.Background);
        // The accent is expected from the --primary custom property and the second accent from the
        // .tag colour. IsLight follows from the white background.
        Assert.Equal("#635BFF", b.Accent);
        Assert.Equal("#00D4FF", b.Accent2);
        Assert.True(b.IsLight);
        Assert.Equal("Manrope", b.BodyFont);
        Assert.Equal("https://acme.com/img/acme.svg", b.LogoUrl!.ToString());
        Assert.Equal("https://acme.com/favicon.png", b.IconUrls.Single().ToString());
    }

    [Fact]
    public void BrandStarters_GiveACompleteKit()
    {
        var midnight = BrandStarters.ById("midnight")!;
        var kit = midnight.Profile.Kit();
        Assert.Equal("#5E6AD2", kit.Accent);
        Assert.Equal("Inter", kit.DisplayFamily);
        Assert.All(midnight.Profile.Display.Files, f => Assert.StartsWith("fonts/", f.File));
        // Starters are looked up by their bare id, so the prefixed form finds nothing.
        Assert.Null(BrandStarters.ById("starter-midnight"));
    }

    [Fact]
    public void BrandStore_PathOfRefusesFilesOutsideTheBrand()
    {
        var store = new BrandStore(dir);
        var brand = new BrandProfile();
        store.Save(brand);
        File.WriteAllText(Path.Combine(dir, "secret.txt"), "x");
        // A relative path that climbs out of the brand folder gives null even though the file
        // exists. A file inside the brand gives a path.
        Assert.Null(store.PathOf(brand, "../secret.txt"));
        Assert.NotNull(store.PathOf(brand, "brand.json"));
    }

    [Fact]
    public void BrandStore_DuplicateLeavesHistoryAndLockBehind()
    {
        var store = new BrandStore(dir);
        var brand = new BrandProfile { Name = "Ink", LockKey = "k" };
        store.Save(brand);
        // VarietyPlan returns a plan and a fingerprint. Recording the fingerprint adds exactly one
        // history entry for the brand.
        var (_, print) = store.VarietyPlan(brand, "graphic", [BrandVariety.Axis.Energy]);
        store.Record(print, brand);
        Assert.Single(store.History(brand));

        // The copy is expected to get " copy" added to its name, no lock key and a history of its
        // own that starts empty.
        var copy = store.Duplicate(brand.Id)!;
        Assert.Equal("Ink copy", copy.Name);
        Assert.Null(copy.LockKey);
        Assert.Empty(store.History(copy));
    }

    [Fact]
    public void VarietyPlan_HighVarietyMovesAwayFromRecentPicks()
    {
        var brand = new BrandProfile();
        brand.Ranges[BrandVariety.Axis.Energy] = ["Calm", "Punchy"];
        // Four recent graphic fingerprints all picked Calm for energy.
        var history = Enumerable.Range(0, 4)
            .Select(_ => new BrandFingerprint { Kind = "graphic", Picks = { ["energy"] = "Calm" } }).ToList();
        BrandVariety.Axis[] axes = [BrandVariety.Axis.Energy];

        brand.Variety = 1;
        // The random source always returns 0, so only Variety decides the outcome. At 1 the plan
        // moves to Punchy, away from the repeated Calm. At 0 it stays with Calm.
        Assert.Equal("Punchy", BrandVariety.Plan(brand, axes, history, () => 0)[BrandVariety.Axis.Energy]);
        brand.Variety = 0;
        Assert.Equal("Calm", BrandVariety.Plan(brand, axes, history, () => 0)[BrandVariety.Axis.Energy]);
    }

    // ---- 15: film planning

    [Fact]
    public void LaunchScript_AppliesAReplyAndTheBriefIsSaved()
    {
        var brief = new LaunchBrief { Product = "Acme", Look = LaunchLook.Light, Format = "vertical" };
        const string reply = """
            Here it is:
            ```json
            {"product":"Acme Desk","cta":"Try it","aida":{"hook":"Tickets, gone.","features":[{"title":"Auto replies","description":"Answers itself"}]}}
            ```
            """;
        // The reply wraps a fenced json block in prose, and Apply is expected to read only the
        // block. The site string passed in becomes Aida.Url.
        var b = LaunchScript.Apply(reply, brief, "acme.com");
        // The brief passed in keeps its product, and Apply returns a separate brief carrying the
        // reply's values.
        Assert.Equal("Acme", brief.Product);
        Assert.Equal("Acme Desk", b.Product);
        Assert.Equal("Tickets, gone.", b.Aida.Hook);
        Assert.Equal("Try it", b.Aida.Cta);
        Assert.Equal("acme.com", b.Aida.Url);
        // The reply gives one feature. The expected result is four Aida feature slots and three
        // entries in Features, with the missing titles left empty.
        Assert.Equal(4, b.Aida.Features.Count);
        Assert.Equal(["Auto replies", "", ""], b.Features);

        LaunchBrief.Save(b, dir);
        var back = LaunchBrief.Load(dir)!;
        Assert.Equal(LaunchLook.Light, back.Look);
        // The vertical format gives a 1080 × 1920 canvas, and Look survives the save and load.
        Assert.Equal((1080, 1920), back.Canvas);
        // Only the one feature that has text counts as filled.
        Assert.Equal(1, back.Aida.FilledFeatures);
    }

    [Fact]
    public void LaunchScript_RefusesAReplyWithoutJson()
    {
        // Prose with no JSON and a JSON array instead of an object are both refused.
        Assert.Throws<ScriptFormatException>(() => LaunchScript.Apply("Sorry, I can't.", new LaunchBrief(), ""));
        Assert.Throws<ScriptFormatException>(() => LaunchScript.Apply("[1, 2]", new LaunchBrief(), ""));
        // Nothing was saved to the folder, so Load returns null.
        Assert.Null(LaunchBrief.Load(dir));
    }

    [Fact]
    public void FilmProgress_FollowsThePhasesAndLearnsTheirLength()
    {
        // The lambda reads clock each time it runs, so reassigning clock moves the tracker's time
        // forward.
        var clock = new DateTime(2025, 1, 1);
        var history = new MemoryFilmHistory();
        var film = new FilmProgressTracker(history, () => clock);
        // Music is handed to Begin and is expected to be missing from Phases afterwards.
        film.Begin([FilmPhase.Music]);
        // AnyRunning is static and reflects any tracker, not just this one.
        Assert.True(FilmProgressTracker.AnyRunning);

        // Phases are chosen by classifying progress messages, and this message maps to Brand.
        film.Update("Reading your website…");
        Assert.Equal(FilmPhase.Brand, film.Phase);
        clock = clock.AddSeconds(20);
        // The detail is the part of the message after the word that chose the phase.
        film.Update("Designing shot 3 of 4");
        Assert.Equal(FilmPhase.Design, film.Phase);
        Assert.Equal("shot 3 of 4", film.Detail);
        // Product lies between the two reported phases and counts as Done once Design is reached.
        Assert.Equal(FilmPhaseState.Done, film.StateOf(FilmPhase.Product));
        Assert.DoesNotContain(FilmPhase.Music, film.Phases);

        // A repeated earlier message never moves the bar back.
        film.Update("Reading your website…");
        Assert.Equal(FilmPhase.Design, film.Phase);

        clock = clock.AddSeconds(10);
        film.Finish(success: true);
        var learnt = history.Read();
        // Learnt lengths are keyed by the phase's number as text. Brand ran from 0 s to 20 s, and
        // Design ran from 20 s until Finish at 30 s.
        Assert.Equal(20, learnt[((int)FilmPhase.Brand).ToString()]);
        Assert.Equal(10, learnt[((int)FilmPhase.Design).ToString()]);
    }

    [Fact]
    public void FilmProgress_AFailedRunTeachesNothing()
    {
        var clock = new DateTime(2025, 1, 1);
        var history = new MemoryFilmHistory();
        var film = new FilmProgressTracker(history, () => clock);
        film.Begin([]);
        film.Update("Reading your website…");
        clock = clock.AddSeconds(30);
        film.Finish(success: false);
        // After a failed run no phase length is stored, even though Brand ran for 30 s.
        Assert.Empty(history.Read());
        // Text that matches no phase classifies as null.
        Assert.Null(FilmPhases.Classify("Something unrelated"));
    }

    [Fact]
    public void FilmProgress_APhaseReachedWhilePausedCountsFromTheResume()
    {
        var clock = new DateTime(2025, 1, 1);
        var history = new MemoryFilmHistory();
        var film = new FilmProgressTracker(history, () => clock);
        film.Begin([]);
        film.Update("Reading your website…");
        film.Pause();
        clock = clock.AddSeconds(30);
        film.Update("Designing shot 3 of 4");
        clock = clock.AddSeconds(30);
        film.Resume();
        clock = clock.AddSeconds(10);
        film.Finish(success: true);
        // Design was reached at 30 s while paused and resumed at 60 s, and the run finished at 70
        // s. The learnt length is therefore 10 s, not 40 s.
        Assert.Equal(10, history.Read()[((int)FilmPhase.Design).ToString()]);
    }

    [Fact]
    public void RecordingMoments_PickClicksAndBuildABrief()
    {
        // Five clicks in a 10 s recording. Only 1.0 and 1.8 are expected as moments, so the clicks
        // at 0.1 and 9.9 near the ends are dropped, and so is the one at 1.4.
        ClickEvent[] clicks = [new(0.1, 0, 0, 0), new(1.0, 10, 20, 0), new(1.4, 0, 0, 0), new(1.8, 30, 40, 0), new(9.9, 0, 0, 0)];
        var times = RecordingMoments.Times(clicks, 10);
        Assert.Equal([1.0, 1.8], times.Select(t => t.t));
        // For the first moment, the expected before frame is 0.25 s ahead of its click. The
        // expected after frame is 0.15 s ahead of the next chosen click at 1.8.
        var (before, after) = RecordingMoments.FrameTimes(times, 0, 10)!.Value;
        Assert.Equal(0.75, before, 6);
        Assert.Equal(1.65, after, 6);

        var moments = new List<RecordingMoment>
        {
            new() { Time = 1.0, Before = "m1a.png", After = "m1b.png", ClickX = 10, ClickY = 20, Selected = true },
            new() { Time = 1.8, Before = "m2a.png", After = "m2b.png", Selected = false },
        };
        // Labels are read from fenced JSON. The empty second label gives the second moment no
        // label text.
        var labels = RecordingMoments.ParseLabels("```json\n{\"labels\":[\"Turns on Auto zoom\",\"\"]}\n```")!;
        RecordingMoments.ApplyLabels(moments, labels);
        Assert.Equal("Turns on Auto zoom", moments[0].Label);
        // Text without JSON gives null rather than an empty list.
        Assert.Null(RecordingMoments.ParseLabels("no labels here"));

        // Only the selected first moment reaches the brief, so only its two screenshots appear.
        // Its click position shows up in the label.
        var brief = RecordingMoments.Brief(moments, [], new LaunchBrief());
        Assert.Equal("product", brief.FilmType);
        Assert.Equal(["m1a.png", "m1b.png"], brief.Screenshots);
        Assert.Contains("x=10, y=20", brief.ScreenshotLabels["m1a.png"]);
    }

    [Fact]
    public void FilmResume_SkipsAFinishedStepUntilItsFileChanges()
    {
        File.WriteAllText(Path.Combine(dir, "voice.wav"), "take 1");
        var run = new FilmResume(dir, "brief-1");
        // The step stores voice.wav with it, and later runs check that file to see whether the
        // step is still valid.
        run.Finish("voiceover", ["voice.wav"], new() { ["length"] = "12" });
        run.Finish("design", []);
        // Resuming is tied to the brief key the steps were saved under.
        Assert.True(FilmResume.CanResume(dir, "brief-1"));
        Assert.False(FilmResume.CanResume(dir, "brief-2"));

        var next = new FilmResume(dir, "brief-1");
        // A fresh instance on the same folder finds the saved values.
        Assert.Equal("12", next.Valid("voiceover")!["length"]);
        // After Valid was asked only about voiceover, Resumed lists just that step.
        Assert.Equal(["voiceover"], next.Resumed);

        File.WriteAllText(Path.Combine(dir, "voice.wav"), "take 2");
        // Changing the file's content makes the stored voiceover step invalid.
        Assert.Null(new FilmResume(dir, "brief-1").Valid("voiceover"));
    }

    [Fact]
    public void FilmResume_InvalidateDropsEveryLaterStep()
    {
        var run = new FilmResume(dir, "k");
        foreach (var step in FilmResume.Order) run.Finish(step, []);
        // Every step in Order was finished first. Invalidating film leaves only design and
        // voiceover, which come before it. Order() sorts the keys alphabetically for the
        // comparison.
        run.Invalidate("film");
        Assert.Equal(["design", "voiceover"], run.Current.Steps.Keys.Order());
    }

    // ---- 16: music, synth and mixing

    [Fact]
    public void Synth_MakesSoundAndWav()
    {
        var whoosh = Synth.Effect("whoosh", 0.5);
        // Half a second gives 22050 samples, so the synth runs at 44100 samples per second.
        Assert.Equal(22050, whoosh.L.Length);
        Assert.Contains(whoosh.L, s => Math.Abs(s) > 0.01);
        var bed = Synth.Music("bed-launch", 4);
        Assert.Contains(bed.R, s => Math.Abs(s) > 0.01);

        byte[] wav = Synth.Wav(bed);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The expected size is a 44-byte header plus four bytes for each left-channel sample.
        Assert.Equal(44 + bed.L.Length * 4, wav.Length);
    }

    [Fact]
    public void BeatDetector_FindsTheTempoOfTheLaunchMusic()
    {
        var music = MusicSynth.LaunchDrive(122);
        var grid = BeatDetector.Analyze(music.L, Synth.Rate)!;
        // The analysis must land within 2 BPM of the 122 the music was made at.
        Assert.InRange(grid.Bpm, 120, 124);
        Assert.NotEmpty(grid.Downbeats);
        // Three seconds of silence has no beat and gives null.
        Assert.Null(BeatDetector.Analyze(new float[44100 * 3], Synth.Rate));
    }

    [Fact]
    public void AudioMixer_MixesMicrophoneAndSystemAtTheirVolumes()
    {
        var map = new TimeMap(TimeMap.Full(1));
        var style = new StyleConfig { Volume = 1, SystemVolume = 0.5 };
        // Microphone and system both sit at 0.4 for one second (48000 frames).
        var mixer = new AudioMixer(map, style, [(new Level(0.4f, 48000), "mic"), (new Level(0.4f, 48000), "system")]);
        var dest = new float[200];
        mixer.Mix(1000, dest);
        // 0.4 × 1 + 0.4 × 0.5 = 0.6 at frame 1000. The 200 floats hold 100 stereo frames.
        Assert.All(dest, s => Assert.Equal(0.6f, s, 3));

        style.MuteMicrophone = true;
        mixer.Mix(2000, dest);
        // With the microphone muted, only the system track at 0.4 × 0.5 = 0.2 remains.
        Assert.All(dest, s => Assert.Equal(0.2f, s, 3));
        mixer.Mix(48000, dest);
        // Frame 48000 is past the end of both sources, so the mix is silent.
        Assert.All(dest, s => Assert.Equal(0f, s));
    }

    [Fact]
    public void FilmMix_DucksTheMusicUnderTheVoice()
    {
        // The 0.5 source is the music and the 0.1 source the voice, both lasting 480000 frames (10
        // s). One voice word starts at 3 s and lasts 1 s.
        using var mix = new FilmMix(10, new Level(0.5f, 480000), 0, 10, new Level(0.1f, 480000), 10, [new VoiceWord(3, 1)]);
        var dest = new float[2];
        // Two floats hold one stereo frame. At 0.5 s the music plays at 0.9 gain under the voice.
        mix.Mix(48000 / 2, dest);
        Assert.Equal(0.5f * 0.9f + 0.1f, dest[0], 3);
        mix.Mix(48000 * 3, dest);
        // At 3 s the word is sounding, so the music is ducked to 0.22 gain.
        Assert.Equal(0.5f * 0.22f + 0.1f, dest[0], 3);
        // At 10 s, the end of the film, the music gain is expected to be 0.
        Assert.Equal(0, mix.MusicGainAt(10));
    }

    [Fact]
    public void Voiceover_JoinsLinesAndAsksForAShorterScript()
    {
        var drafts = Voiceover.ParseDrafts("{\"lines\":[{\"text\":\"Meet Acme.\",\"pause\":0.5},{\"text\":\" \"},{\"text\":\"Ship faster.\"}]}");
        // The line holding only a space is dropped, leaving two drafts.
        Assert.Equal(2, drafts.Count);

        // Two 2 s lines fit in 10 s. The first starts at its 0.5 s pause, and the second is
        // expected at 4.1 s.
        var (starts, retry) = Voiceover.Layout(drafts, [2, 2], 10, lastAttempt: false);
        Assert.Null(retry);
        Assert.Equal(0.5, starts[0]);
        Assert.Equal(4.1, starts[1], 6);
        // Two 6 s lines cannot fit in 10 s. No starts come back, and the retry message asks for a
        // cut.
        var (none, shorter) = Voiceover.Layout(drafts, [6, 6], 10, lastAttempt: false);
        Assert.Empty(none);
        Assert.Contains("Cut", shorter);

        // One second of 0.05 placed at 0.5 s and a short silent clip at 1 s, in a 2 s track. That
        // gives 96000 samples at 48000 per second.
        var track = Voiceover.Join([(Enumerable.Repeat(0.05f, 48000).ToArray(), 0.5), (new float[100], 1.0)], 2);
        Assert.Equal(96000, track.Length);
        Assert.Equal(0, track[0]);
        // Sample 30000 lies at 0.625 s, inside the first clip. The expected value there is 0.2,
        // four times the clip's 0.05.
        Assert.Equal(0.2f, track[30000], 3);
        // A reply with no lines at all is refused.
        Assert.Throws<ClaudeFailure>(() => Voiceover.ParseDrafts("{\"lines\":[]}"));
    }
}
