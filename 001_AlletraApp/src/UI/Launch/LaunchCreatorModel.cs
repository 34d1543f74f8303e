using System.Text;
using Alletra.App.Claude;
using Alletra.App.Editor;
using Alletra.App.Film;
using Alletra.Core;
using Alletra.Core.Film;
using Microsoft.UI.Dispatching;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI.ViewManagement;
using MediaSource = Windows.Media.Core.MediaSource;

namespace Alletra.App.UI.Launch;

/// <summary>The Launch Film creator's brain — the square canvas's twin: speed to a first result.</summary>
internal sealed class LaunchCreatorModel
{
    /// <summary>
    /// The queue is captured from the constructing thread, so the model must be built on the UI
    /// thread; Notify and Fetch rely on it to reach that thread from background work.
    /// </summary>
    readonly DispatcherQueue ui = DispatcherQueue.GetForCurrentThread();

    public event Action? Changed;

    public LaunchBrief Brief { get; set; } = new();
    public string Accent { get; set; } = "#2F7BFF";
    public bool UseScript { get; set; } = true;
    public int FeatureCount { get; set; } = 2;

    /// <summary>The label a film format shows.</summary>
    public static string FormatTitle(string f) => f switch
    {
        "vertical" => "9:16 Vertical",
        "feed" => "4:5 Portrait",
        "square" => "1:1 Square",
        _ => "16:9 Wide",
    };

    // The AI write is short — but never silent, so it plays out: a reading/drafting line up top,
    // then each field fills in as it lands, framed body copy and on-screen text alike.
    public enum DraftPhase { Reading, Writing, Filling, Done, Failed }
    public DraftPhase? Phase { get; private set; }
    public HashSet<string> Pending { get; private set; } = [];
    /// <summary>Why a draft failed, for friends who never saw a log.</summary>
    public string? DraftError { get; private set; }
    public bool Working => Phase is DraftPhase.Reading or DraftPhase.Writing or DraftPhase.Filling;

    /// <summary>The site's name, bare — for friendly errors.</summary>
    public string SiteName => LaunchScript.SiteName(Brief.Website);

    public void RemoveFeature(int i)
    {
        // Removing and then appending a blank keeps the Features list the same length, so the
        // fixed indices that TypeIn and the form use stay in range. FeatureCount never drops below
        // one.
        Brief.Aida.Features.RemoveAt(i);
        Brief.Aida.Features.Add(new AIDASheet.Feature());
        FeatureCount = Math.Max(1, FeatureCount - 1);
        Notify();
    }

    CancellationTokenSource? draftCancel;

    public void DraftFromWebsite()
    {
        var site = Brief.Website.Trim();
        if (site.Length == 0 || Working) return;
        Error = null;
        UseScript = true;
        // The background draft works on a snapshot, so the user's edits while it runs don't change
        // what is sent to the AI.
        var current = Brief.Copy();
        Phase = DraftPhase.Reading;
        // At least two features' keys show as pending, even when the form shows only one.
        Pending = LaunchScript.StoryKeys(Math.Max(FeatureCount, 2)).ToHashSet();
        Notify();
        // Any earlier draft is cancelled first. The lambda captures its own local token, so a
        // later draft replacing draftCancel can't cancel or un-cancel this one.
        draftCancel?.Cancel();
        var cancel = draftCancel = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                var text = await LaunchStudio.SiteTextAsync(site, cancel.Token);
                // An empty read is turned into a FilmFailure, which the catch below shows as-is
                // without a crash-log entry.
                if (text.Length == 0) throw new FilmFailure($"Couldn't read {SiteName}. Check the address, or write the story yourself.");
                cancel.Token.ThrowIfCancellationRequested();
                Phase = DraftPhase.Writing;
                Notify();
                var w = await AiFeature.WithValueAsync("launch_film_script",
                    () => LaunchStudio.DraftScriptFromSiteAsync(text, site, current, cancel.Token));
                cancel.Token.ThrowIfCancellationRequested();
                Phase = DraftPhase.Filling;
                Notify();
                await TypeIn(w, cancel.Token);
                if (cancel.IsCancellationRequested) return;
                Phase = DraftPhase.Done;
                Pending = [];
                Notify();
            }
            catch (OperationCanceledException)
            {
                Phase = null;
                Pending = [];
                Notify();
            }
            catch (Exception e)
            {
                // FilmFailure messages are already meant for the user, so only unexpected
                // exceptions are logged.
                if (e is not FilmFailure) CrashLog.Write("writing the story from the website", e);
                Phase = DraftPhase.Failed;
                DraftError = FriendlyError(e);
                Pending = [];
                Notify();
            }
        });
    }

    /// <summary>Save the filmmaker's words, then let the AIDA writer draft the story into the form.
    /// Same field-by-field type-in as the site path, minus only the reading. A failure keeps the
    /// words and says so.</summary>
    public void DraftFromRecording(IReadOnlyList<string> words, IReadOnlyList<string> moments)
    {
        // With AI unavailable this does nothing; the recording's words are not touched here.
        if (Working || !LaunchStudio.AiReady) return;
        Error = null;
        UseScript = true;
        var current = Brief.Copy();
        Phase = DraftPhase.Writing;
        Pending = LaunchScript.StoryKeys(Math.Max(FeatureCount, 2)).ToHashSet();
        Notify();
        draftCancel?.Cancel();
        var cancel = draftCancel = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                var w = await AiFeature.WithValueAsync("launch_film_script",
                    () => LaunchStudio.DraftScriptFromRecordingAsync(words, moments,
                        current.Website, "", current, cancel.Token));
                cancel.Token.ThrowIfCancellationRequested();
                Phase = DraftPhase.Filling;
                Notify();
                await TypeIn(w, cancel.Token);
                if (cancel.IsCancellationRequested) return;
                Phase = DraftPhase.Done;
                Pending = [];
                Notify();
            }
            catch (OperationCanceledException)
            {
                Phase = null;
                Pending = [];
                Notify();
            }
            catch (Exception e)
            {
                if (e is not FilmFailure) CrashLog.Write("writing the story from a recording", e);
                Phase = DraftPhase.Failed;
                DraftError = FriendlyError(e);
                Pending = [];
                Notify();
            }
        });
    }

    /// <summary>Cancel the in-flight reading/drafting step.</summary>
    public void StopDrafting()
    {
        // Phase is cleared here at once, not in the task's cancel handler. The task may still be
        // between awaits when Working turns false.
        draftCancel?.Cancel();
        Phase = null;
        Pending = [];
        Notify();
    }

    /// <summary>The drafted story lands in the form: clears once, then types each field in turn.</summary>
    async Task TypeIn(LaunchBrief w, CancellationToken cancel)
    {
        // At least one feature is typed in even when the draft filled none, so the form never
        // shows zero features.
        int count = Math.Max(1, w.Aida.FilledFeatures);
        var sets = new List<(string Key, Action<LaunchBrief, string> Set, string Text)>
        {
            ("product", (b, v) => b.Product = v, w.Product),
            ("hook", (b, v) => b.Aida.Hook = v, w.Aida.Hook),
            ("oneLiner", (b, v) => b.Aida.OneLiner = v, w.Aida.OneLiner),
        };
        for (int i = 0; i < count; i++)
        {
            // The for-loop variable is shared by every lambda made in the loop, so each setter
            // needs its own copy of the index.
            int n = i;
            sets.Add(($"f{n}t", (b, v) => b.Aida.Features[n].Title = v, w.Aida.Features[n].Title));
            sets.Add(($"f{n}d", (b, v) => b.Aida.Features[n].Description = v, w.Aida.Features[n].Description));
        }
        sets.Add(("closing", (b, v) => b.Aida.Closing = v, w.Aida.Closing));
        sets.Add(("cta", (b, v) => b.Aida.Cta = v, w.Aida.Cta));
        sets.Add(("url", (b, v) => b.Aida.Url = v, w.Aida.Url));

        // Every field is blanked on a copy, which is then swapped in whole. The form empties in
        // one step instead of briefly showing the finished draft before the typing starts.
        var live = w.Copy();
        foreach (var (_, set, _) in sets) set(live, "");
        Brief = live;
        FeatureCount = count;
        Pending = sets.Select(t => t.Key).ToHashSet();
        Notify();

        // When system animations are off, each field is set in one go with no delays.
        bool instant = !new UISettings().AnimationsEnabled;
        foreach (var (key, set, text) in sets)
        {
            if (cancel.IsCancellationRequested) return;
            if (!instant && text.Length > 0)
            {
                // Each field takes about 18 visible steps whatever its length. For example, 90
                // characters gives a step of 5, so 18 updates at 16 ms is about 0.3 s. A
                // 10-character field gets a step of 1, so 10 updates.
                int step = Math.Max(1, text.Length / 18);
                for (int i = 0; i < text.Length && !cancel.IsCancellationRequested;)
                {
                    i = Math.Min(text.Length, i + step);
                    set(Brief, text[..i]);
                    Notify();
                    // The delay ignores the token, so cancelling never throws halfway through a
                    // field. The loop condition stops the typing, and the line below still writes
                    // the full text before the next check returns.
                    await Task.Delay(16, CancellationToken.None);
                }
            }
            set(Brief, text);
            Pending.Remove(key);
            Notify();
            // This short pause between fields makes each one land separately.
            if (!instant) await Task.Delay(70, CancellationToken.None);
        }
    }

    /// <summary>Polish the typed draft with AI, or write one from the typed idea if none.</summary>
    public void PolishWithAI()
    {
        // This path is guarded by Drafting, not Working, so it can run alongside a website or
        // recording draft.
        if (Drafting) return;
        Error = null;
        Drafting = true;
        Notify();
        var current = Brief.Copy();
        _ = Task.Run(async () =>
        {
            try
            {
                var updated = await AiFeature.WithValueAsync("launch_film_script",
                    () => LaunchStudio.DraftScriptRawAsync(current));
                Brief = updated;
                UseScript = true;
                Drafting = false;
                Notify();
            }
            catch (OperationCanceledException) { Drafting = false; Notify(); }
            catch (Exception e) { Error = FriendlyError(e); Drafting = false; Notify(); }
        });
    }

    /// <summary>A brand the Launch reads forward with. Null goes back to a fresh site.</summary>
    public void UseBrand(BrandProfile? b)
    {
        Brief.BrandId = b?.Id;
        if (b is not null)
        {
            if (b.Website.Length > 0) Brief.Website = b.Website;
            Brief.Product = b.Name;
            if (Brief.Launch.Length == 0) Brief.Launch = b.Tagline;
            // Only an explicit brand CTA is taken over.
            if (b.Voice.Cta.Length > 0) Brief.Cta = b.Voice.Cta;
            // The brand's accent and look always win here. Fetch below skips its own accent and
            // look while the brand stays bound.
            Accent = b.Colors.Accent;                       // the frame takes the brand color at once
            Brief.Look = b.Colors.IsLight ? LaunchLook.Light : LaunchLook.Dark;
        }
        Notify();
        // The null-conditional makes a null brand compare false, so clearing the brand never
        // triggers a fetch.
        if (b?.Website.Length > 0) Fetch();                 // re-reads the now-pinned brand
    }

    CancellationTokenSource? fetchCancel;

    // Filling from a site reads the brand's real color and logo before the AI frame is drawn.
    public void Fetch()
    {
        var site = Brief.Website.Trim();
        if (site.Length == 0) return;

        // A hand-typed website the library doesn't agree with is a NEW source — un-bind the old
        // brand, so its accent and look can't bleed into what's being built here. The picker's own
        // picks (which write a URL that matches) keep their brand.
        var bound = Brands.Get(Brief.BrandId);
        // A match either way counts as the same source: an exact match ignoring case, or a typed
        // URL that contains the brand's address, such as the brand site plus a path.
        if (bound is not null
            && !bound.Website.Equals(site, StringComparison.OrdinalIgnoreCase)
            && !site.Contains(bound.Website, StringComparison.OrdinalIgnoreCase))
            Brief.BrandId = null;

        // This is captured before the await, so the result is applied according to the binding at
        // the moment of the request.
        var branded = Brief.BrandId is not null;
        fetchCancel?.Cancel();
        var cancel = fetchCancel = new CancellationTokenSource();
        Fetching = true;
        Notify();
        _ = Task.Run(async () =>
        {
            SiteRead? found = null;
            // Any failure other than cancellation is logged and leaves found null. Site is then
            // cleared to null, and Fetching still resets.
            try { found = await LaunchStudio.FetchBrandAsync(site, cancel.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception e) { CrashLog.Write("reading a site's brand", e); }
            // A newer Fetch cancels this one, so a stale result never overwrites the newer one.
            if (cancel.IsCancellationRequested) return;

            ui.TryEnqueue(() =>
            {
                Site = found;
                if (found is not null)
                {
                    // Only empty fields are filled, so text the user typed is never replaced.
                    if (Brief.Product.Length == 0) Brief.Product = found.Brand.Name;
                    if (Brief.Launch.Length == 0) Brief.Launch = found.Brand.Description;
                    if (!branded && found.Brand.Accent is { } c) Accent = c;
                    // A light site only switches a Dark look to Light; it never turns Light into
                    // Dark.
                    if (!branded && found.Brand.IsLight is true && Brief.Look == LaunchLook.Dark) Brief.Look = LaunchLook.Light;
                }
                Fetching = false;
                Notify();
            });
        });
    }

    Task? job;
    CancellationTokenSource? jobCancel;
    Guid? film;

    public Action? Dismiss { get; set; }
    public Action<ProjectBundle>? Open { get; set; }

    public LaunchCreatorModel()
    {
        // The tracker's phase timings persist through SettingsHistory. Its changes are forwarded
        // as this model's Changed.
        Tracker = new FilmProgressTracker(new SettingsHistory(), null, MotionDirector.UsesFilmAgent);
        Tracker.Changed += Notify;
    }

    /// <summary>The soundtrack that fits this make: stomps for the On-Screen-Text Launch,
    /// beds for the Launch Film.</summary>
    public IReadOnlyList<MusicTrack> MusicTracks => MusicCatalog.Tracks(Brief.IsTextOnly);

    /// <summary>Keep the soundtrack matched to the make: a stomp never rides a normal film, and
    /// the text-only launch gets a stomp when one is offered.</summary>
    public void FixMusicForFilmType()
    {
        var tracks = MusicTracks;
        if (!Brief.IsTextOnly && IsStomp(Brief.Music))
            Brief.Music = tracks.FirstOrDefault(t => !t.Stomp)?.Id ?? "bed-launch";
        if (Brief.IsTextOnly && !IsStomp(Brief.Music))
        {
            var stomp = tracks.FirstOrDefault(t => t.Stomp);
            // If no stomp is offered, the current music stays.
            if (stomp is not null) Brief.Music = stomp.Id;
        }
    }

    /// <summary>
    /// A track counts as a stomp purely by its file name containing "stomp", in any case.
    /// </summary>
    public static bool IsStomp(string path) => Path.GetFileName(path).Contains("stomp", StringComparison.OrdinalIgnoreCase);

    // Audition one voice on the script we have, so the filmmaker judges BY EAR. Called from the
    // picker's play button only — the draft itself stays silent.
    MediaPlayer? samplePlayer;
    CancellationTokenSource? sampleCancel;

    /// <summary>Which voice is auditioning now (so its card shows "listening"), null at rest.</summary>
    public string? Sampling { get; private set; }

    /// <summary>Hear one voice on this script; the same button again stops it.</summary>
    public async Task PlaySample(Alletra.Core.Film.NarrationVoice voice)
    {
        // The previous sample is cancelled first. Because Sampling still holds the old id here,
        // pressing the same voice again just stops it.
        sampleCancel?.Cancel();
        StopSample();
        if (Sampling == voice.Id) { Sampling = null; Notify(); return; }
        Sampling = voice.Id;
        Notify();
        var cancel = sampleCancel = new CancellationTokenSource();
        try
        {
            var audio = await VoiceoverMaker.Sample(voice, cancel.Token);
            // A newer press may have changed Sampling while the audio was made; if so, the result
            // is dropped unplayed.
            if (cancel.IsCancellationRequested || Sampling != voice.Id) return;
            var done = new TaskCompletionSource();
            var p = samplePlayer = new MediaPlayer { Source = MediaSource.CreateFromUri(new Uri(audio)) };
            p.MediaEnded += (_, _) => done.TrySetResult();
            p.MediaFailed += (_, _) => done.TrySetResult();
            p.Play();
            // Playback waits for its end, a failure, or 15 s. Cancelling makes the delay throw,
            // which the catch below swallows.
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(15), cancel.Token));
        }
        catch (OperationCanceledException) { }          // the next sample or a script change superseded it
        catch (Exception e) { Error = e.Message; }
        finally
        {
            // Only the sample that still OWNS the marker clears it.
            if (Sampling == voice.Id) { Sampling = null; StopSample(); Notify(); }
        }
    }

    void StopSample()
    {
        // Errors from pausing or disposing an already-failed player are ignored, so stopping never
        // throws.
        try { samplePlayer?.Pause(); samplePlayer?.Dispose(); } catch { }
        samplePlayer = null;
    }

    /// <summary>Silence any in-flight sample.</summary>
    public void StopSamples()
    {
        sampleCancel?.Cancel();
        StopSample();
        Sampling = null;
    }

    /// <summary>Ask view models to re-read shared on-disk state (the saved voice).</summary>
    public void Touch() => Notify();

    public SiteRead? Site { get; private set; }
    public bool Fetching { get; private set; }
    public string? Progress { get; private set; }
    public string? ScriptReview { get; set; }     // the AI's draft script, until it's approved
    public (string Page, string Music, double Offset)? Preview { get; private set; }
    public string? Error { get; set; }
    public string? ShotList { get; private set; }
    public bool Drafting { get; private set; }
    public bool FromRecording { get; set; }
    public FilmProgressTracker Tracker { get; }

    void Notify()
    {
        // Changed always fires on the UI thread. From a background thread it is queued rather than
        // run inline.
        if (ui.HasThreadAccess) Changed?.Invoke();
        else ui.TryEnqueue(() => Changed?.Invoke());
    }

    /// <summary>The key the film's start is billed under.</summary>
    public static string FilmKey(LaunchBrief b) =>
        FilmResume.Digest(Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(b, AlletraJson.Compact))) + "|" + DirectorFlags.Summary;

    /// <summary>On OUR key, usage is bought credits; on their own key, the Launch Film is monthly.</summary>
    public static bool OnOwnKeys
    {
        // No router or no routes counts as the user's own keys. Only a first route of Alletra
        // counts as ours.
        get { var r = AiServices.Router?.Routes(); return r is not { Count: > 0 } || r[0] != ClaudeRoute.Alletra; }
    }

    /// <summary>Start a make: without a written script (or without AI) it goes straight to the film;
    /// otherwise the script is drafted first and waits for approval.</summary>
    public void Create()
    {
        // Nothing starts unless billing allows the Launch feature and a film is available for the
        // current key mode.
        if (!Billing.Shared.Allows(Feature.LaunchFilm) || !Billing.Shared.HasFilm(OnOwnKeys)) return;
        ClaudeLedger.Shared.Begin();
        // The fallback goes straight to Generate, which checks Allows again and begins the ledger
        // a second time.
        if (!UseScript || !LaunchStudio.AiReady)
        {
            Generate();
            return;
        }
        Error = null;
        Drafting = true;
        Notify();
        var current = Brief.Copy();
        _ = Task.Run(async () =>
        {
            try
            {
                var drafted = await AiFeature.WithValueAsync("launch_film_script",
                    () => LaunchStudio.DraftScriptRawAsync(current));
                Brief = drafted;
                Drafting = false;
                // The drafted script waits in ScriptReview; nothing is generated until
                // ApproveScript.
                ScriptReview = drafted.Aida.Text;
                Notify();
            }
            catch (OperationCanceledException) { Drafting = false; Notify(); }
            catch (Exception e) { Error = FriendlyError(e); Drafting = false; Notify(); }
        });
    }

    /// <summary>The reviewed script becomes the film's story; then the film is made.</summary>
    public void ApproveScript(string text)
    {
        Brief.ScriptOverride = text;
        ScriptReview = null;
        Generate();
    }

    public void Generate()
    {
        if (!Billing.Shared.Allows(Feature.LaunchFilm)) return;
        Error = null;
        // The accent shown in the frame is copied into the brief here, so the film uses it.
        Brief.Accent = Accent;
        var brief = Brief.Copy();
        var site = Site;
        ShotList = null;

        ClaudeLedger.Shared.Begin();

        // The React pass runs whenever the Film agent is on and AI is ready.
        bool react = LaunchStudio.AiReady && MotionDirector.UsesFilmAgent;
        bool motionPlan = LaunchStudio.AiReady && DirectorFlags.ShowcaseKit && DirectorFlags.ShowcaseDesignPass;
        var filmOnlySteps = new HashSet<FilmPhase>();
        // This set goes to Tracker.Begin. A text-only film, or one with no screenshots, gets
        // Render added; the film agent's path adds Polish (it reviews its own cut at the desk); Design
        // joins when no motion plan runs.
        if (brief.IsTextOnly || brief.Screenshots.Count == 0) filmOnlySteps.Add(FilmPhase.Render);
        if (react) filmOnlySteps.Add(FilmPhase.Polish);
        if (!motionPlan) filmOnlySteps.Add(FilmPhase.Design);
        Tracker.FilmAgent = react;
        Tracker.Begin(filmOnlySteps);

        Progress = "Starting…";
        Notify();
        var cancel = jobCancel = new CancellationTokenSource();
        job = Task.Run(async () =>
        {
            void Update(string s)
            {
                // Once cancelled, late progress reports are ignored, so they can't revive a
                // stopped view.
                if (cancel.IsCancellationRequested) return;
                Progress = s;
                Tracker.Update(s);
                Notify();
            }
            try
            {
                // Only the job's copy loses its AIDA sheet; the form's brief keeps it.
                if (!UseScript) brief.Aida = new AIDASheet();   // template draft — the screenshots carry it
                var start = await Billing.Shared.StartFilmAsync(OnOwnKeys, FilmKey(brief));
                Guid? id = start is Billing.FilmStart.Started fs ? fs.Film : null;
                // Starting on the user's own keys gives no film id but still goes ahead. Every
                // other non-started result ends in Failed with a message.
                if (id is null && start is not Billing.FilmStart.OwnKeys)
                {
                    Failed(start switch
                    {
                        Billing.FilmStart.SignIn => "Sign in to Alletra to make a Launch Film.",
                        Billing.FilmStart.Failed f => f.Message,
                        _ => Billing.Shared.Plan == Plan.Free
                            ? "Your free Launch Film is used. Upgrade to make one every month."
                            : "No Launch Films left this month. Buy one, or they refresh with your plan.",
                    });
                }
                else
                {
                    // The film id is remembered so that SettleFilm can report the outcome once.
                    film = id;
                    var bundle = LaunchStudio.AiReady
                        ? await AiFeature.WithFilmAsync(id, () => AiFeature.WithValueAsync("launch_film",
                            () => LaunchStudio.DirectAsync(
                                brief, site,
                                // The draft IS the shot list — stream it into the view as it lands, and keep it.
                                s => { ShotList = s; Notify(); return Task.FromResult(s); },
                                // When each page's music resolves — so the window shows ITS sound, on the right page.
                                (page, music, offset) => { Preview = (page, music, offset); Notify(); },
                                Update, cancel.Token)))
                        : await LaunchStudio.BuildAsync(brief, site, Update, cancel.Token);
                    // A run cancelled at the very end is neither saved nor reported as finished.
                    if (!cancel.IsCancellationRequested)
                    {
                        // The script is the FILM's — persist the film's own copy; the user's saved form is never touched.
                        LaunchBrief.Save(brief, bundle.Folder);
                        Finished(bundle);
                    }
                }
            }
            catch (OperationCanceledException) { if (jobCancel == cancel) Stop(); }
            catch (Exception e)
            {
                // After a cancel, Stop has already settled billing and the tracker, so the late
                // exception is dropped.
                if (cancel.IsCancellationRequested) return;
                if (e is not FilmFailure) CrashLog.Write("making a launch film", e);
                Failed(FriendlyError(e));
            }
        });
    }

    void SettleFilm(bool ok)
    {
        // Clearing film before the call makes settling happen only once, whichever of Finished,
        // Failed or Stop comes first.
        if (film is not { } inflight) return;
        film = null;
        _ = Billing.Shared.FinishFilmAsync(inflight, ok);
    }

    void Finished(ProjectBundle bundle)
    {
        SettleFilm(true);
        Progress = "Done";
        Tracker.Finish(true);
        ClaudeLedger.Shared.Finish(bundle.Folder, "cost.json");
        MiniPill.Hide();
        Notify();
        // In the creator, open the finished film in the editor; wherever else the work finished,
        // it lands in the notification instead.
        ui.TryEnqueue(() =>
        {
            // The target is chosen on the UI thread: the editor if the creator window is active,
            // otherwise a notification and the creator is dismissed.
            if (LaunchCreatorWindow.IsActive) Open?.Invoke(bundle);
            else { FilmNotifier.Ready(bundle.Folder, bundle.Document.Name); Dismiss?.Invoke(); }
        });
    }

    void Failed(string message)
    {
        SettleFilm(false);
        Tracker.Finish(false);
        ClaudeLedger.Shared.Finish(null, "cost.json");
        MiniPill.Hide();
        Error = message;
        Progress = null;
        Preview = null;
        ui.TryEnqueue(() =>
        {
            LaunchCreatorWindow.Bring();
            if (!LaunchCreatorWindow.IsActive) FilmNotifier.Failed(message);
            Notify();
        });
    }

    public void Stop()
    {
        jobCancel?.Cancel();
        // Dropping job does not wait for it; the task ends on its own through the cancelled token.
        job = null;
        SettleFilm(false);
        Tracker.Finish(false);                               // Cancel keeps the estimate; no guess for a partial run.
        ClaudeLedger.Shared.Finish(null, "cost.json");
        MiniPill.Hide();
        Progress = null;
        Preview = null;
        ShotList = null;
        Notify();
    }

    /// <summary>The window gives way and a tiny corner pill takes over; the work goes on.</summary>
    public void KeepWorking() { LaunchCreatorWindow.Tuck(); MiniPill.Show(this, Reopen); }

    public void Reopen()
    {
        MiniPill.Hide();
        LaunchCreatorWindow.Bring();
    }

    /// <summary>A plain message for a failure.</summary>
    public static string FriendlyError(Exception e) => e switch
    {
        FilmFailure f => f.Message,
        TimeoutException => "That took too long and was stopped. Try again in a moment.",
        HttpRequestException => "Couldn't reach the internet. Check your connection and try again.",
        _ => e.Message.Length > 0 ? e.Message : "Something went wrong.",
    };

    /// <summary>Demo mode: walk the animated timeline bar.</summary>
    public void DemoProgress()
    {
        Brief.Product = "Antigravity";
        Tracker.Begin([FilmPhase.Render, FilmPhase.Design]);
        Tracker.Finish(false);
        foreach (var step in new[]
        {
            "Reading antigravity.google…",
            "Listening to the music…",
            "Directing the film…",
            "Writing the shot list…",
        })
        {
            Tracker.Update(step);
        }

        Progress = "Writing the shot list…";
        ShotList =
"""
| # | Start (s) | Beats | On-screen text | Text animation | Motion idea | Asset | In | SFX |
|---|---|---|---|---|---|---|---|---|
| 1 | 0.00 | 8 | Your code. / Your commits. / Your model? | `M.fx.stomp`, one hit per beat | Frame ping-pongs white/black and punches on each hit; caret tick | type only | cut | pop |
| 2 | 3.99 | 6 | Meet **Antigravity**. | `M.fx.reveal` mask | Brand-gradient field floods in on the drop | aurora | flash | riser |
| 3 | 6.92 | 8 | Every agent, one workspace. | masked lines | A thin gradient hairline splits the frame (side by side) | panel | cut | — |

""";
        Notify();
    }

    /// <summary>Phase timings kept in the app's settings.</summary>
    sealed class SettingsHistory : IFilmHistory
    {
        public Dictionary<string, double> Read()
        {
            try
            {
                // Timings are kept as one JSON string in settings. A missing value reads as "{}",
                // and malformed JSON reads as an empty map.
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(Settings.Get<string>("filmPhaseSeconds", "{}")) ?? new();
            }
            catch (System.Text.Json.JsonException)
            {
                return new();
            }
        }

        public void Write(Dictionary<string, double> seconds) =>
            Settings.Set<string>("filmPhaseSeconds", System.Text.Json.JsonSerializer.Serialize(seconds));
    }
}
