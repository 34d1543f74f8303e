using Alletra.App.Editor;
using Alletra.App.Film;
using Alletra.Core;
using Microsoft.UI.Dispatching;

namespace Alletra.App.UI.Launch;

/// <summary>
/// Changing a learned film. The creator asks for the change, optionally about a
/// range or a moment of the film, and may replace or add screens; the revision
/// runs in the background and reports its steps.
/// </summary>
internal sealed class FilmChangeSession
{
    public enum Stage { Asking, Working, Done, Failed }

    /// <summary>The project this is changing the film of.</summary>
    public string Project { get; }

    /// <summary>The piece a referenced sentence is about, in seconds.</summary>
    public (double Start, double End)? Range { get; }

    /// <summary>The moment a referenced sentence is about.</summary>
    public double? Moment { get; }

    public string Request { get; set; } = "";

    /// <summary>What the reviser changed each picked screen to, keyed by where it stood.</summary>
    public Dictionary<string, string> Replacements { get; } = new();

    /// <summary>Screens the reviser should add, one line each.</summary>
    public List<string> Additions { get; } = new();

    /// <summary>The screens the film has.</summary>
    public List<string> Screens { get; }

    public Stage Current { get; private set; }
    public string? Failure { get; private set; }
    public ChangeStep? Step { get; private set; }
    public double? RenderFraction { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Taken from the creating thread, so the session must be constructed on the UI thread.
    /// </summary>
    private readonly DispatcherQueue ui = DispatcherQueue.GetForCurrentThread();
    private readonly EditorModel editor;
    private CancellationTokenSource? cancel;

    public FilmChangeSession(string project, (double S, double E)? range, double? moment, EditorModel editor)
    {
        Project = project;
        Range = range;
        Moment = moment;
        this.editor = editor;
        Screens = MotionDirector.FilmScreens(project);
    }

    /// <summary>Whether any screen is replaced or added.</summary>
    public bool HasScreenUpdates => Replacements.Count > 0 || Additions.Count > 0;

    public bool CanStart => Request.Trim().Length > 0 || HasScreenUpdates;

    /// <summary>"1:05-1:09", said plain.</summary>
    public string RangeText => ChangeSteps.RangeText(Range);

    public string? PreviousMovie
    {
        get
        {
            // Versions count from 1; the newest version folder holds the film as it was before the
            // last change.
            int n = MotionDirector.VersionCount(Project);
            if (n <= 0) return null;
            string folder = MotionDirector.VersionFolder(Project, n);
            return new[] { "recording.mp4", "recording.mov" }
                .Select(f1 => Path.Combine(folder, f1))
                .FirstOrDefault(File.Exists);
        }
    }

    public string CurrentMovie =>
        new[] { "recording.mp4", "recording.mov" }.Select(f => Path.Combine(Project, f)).FirstOrDefault(File.Exists)
        ?? Path.Combine(Project, "recording.mp4");

    private void Notify()
    {
        // Changed listeners touch the UI, so calls from the background revision are moved onto the
        // thread that created the session.
        if (ui.HasThreadAccess) Changed?.Invoke();
        else ui.TryEnqueue(() => Changed?.Invoke());
    }

    public void Start()
    {
        if (!CanStart || Current == Stage.Working) return;
        if (!Billing.Shared.Allows(Feature.FilmRevision)) return;
        string ask = Request.Trim();
        // A request left blank is only allowed when screens are replaced or added, so a default
        // ask stands in.
        if (ask.Length == 0) ask = ChangeSteps.DefaultAsk(Additions.Count > 0);
        var updates = Replacements.Select(r => new MotionDirector.ScreenUpdate(r.Key, r.Value))
            .Concat(Additions.Select(a => new MotionDirector.ScreenUpdate("", a)))
            .ToList();

        Current = Stage.Working;
        // With no screen updates the first reported step is Looking; with any, reading the new Screens.
        Step = updates.Count == 0 ? ChangeStep.Looking : ChangeStep.Screens;
        RenderFraction = null;
        Failure = null;
        ClaudeLedger.Shared.Begin();
        Notify();

        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await AiFeature.WithValueAsync("film_revision", async () =>
                {
                    await MotionDirector.Revise(Project, ask, Range, Moment, updates, Update, token);
                    return 0;
                });
                // A stop after the revision ends but before this check still leaves Done unset, so
                // the form Stop restored stays put.
                if (token.IsCancellationRequested) return;
                ClaudeLedger.Shared.Finish(MotionDirector.VersionsFolder(Project),
                    $"cost-{MotionDirector.VersionCount(Project)}.json");
                Current = Stage.Done;
                Notify();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Costs are closed even on failure so the ledger opened in Start never stays open;
                // with no versions folder they go to a plain cost.json.
                ClaudeLedger.Shared.Finish(null, "cost.json");
                // After Stop the session is already back at Asking; reporting a failure here would
                // overwrite that.
                if (token.IsCancellationRequested) return;
                if (ex is not FilmFailure) CrashLog.Write("changing a film", ex, Project);
                Failure = LaunchCreatorModel.FriendlyError(ex);
                Current = Stage.Failed;
                Notify();
            }
        });
    }

    private void Update(string message)
    {
        if (ChangeSteps.Of(message) is not { } step) return;
        // The fraction is kept from the last message that had one, so a rendering message without
        // it leaves the bar where it was.
        if (step == ChangeStep.Rendering && ChangeSteps.RenderFraction(message) is { } f) RenderFraction = f;
        Step = step;
        Notify();
    }

    /// <summary>
    /// Abandon the revision and keep the film as it is: the token is cancelled and
    /// the form comes back with the request kept.
    /// </summary>
    public void Stop()
    {
        cancel?.Cancel();
        cancel = null;
        Current = Stage.Asking;
        Step = null;
        Notify();
    }

    public void Retry()
    {
        Current = Stage.Asking;
        Notify();
    }

    public void Undo()
    {
        // A locked file gets up to ten retries 150 ms apart, about 1.5 s in all; after that the
        // error is logged and the undo gives up.
        for (int tries = 0; ; tries++)
        {
            try { MotionDirector.UndoLastChange(Project); return; }
            catch (IOException) when (tries < 10) { Thread.Sleep(150); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            { CrashLog.Write("undoing a film change", ex, Project); return; }
        }
    }
}
