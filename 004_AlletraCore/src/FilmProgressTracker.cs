namespace Alletra.Core;

/// <summary>Remembers how long each stage takes to make, as seconds per phase.
/// The persistence belongs to the app — this only reads and writes seconds per phase.</summary>
public interface IFilmHistory
{
    Dictionary<string, double> Read();
    void Write(Dictionary<string, double> seconds);
}

/// <summary>What the page shows while a film is being made: which stage of the
/// work, how far through it, time remaining where a remaining time can honestly
/// be offered, and what was said a moment ago.</summary>
public sealed class FilmProgressTracker
{
    /// <summary>Raised whenever the shown state may have changed.</summary>
    public event Action? Changed;

    // Several film runs can be in flight at once.
    static readonly HashSet<FilmProgressTracker> running = new();
    /// <summary>
    /// Shared across all instances, so it is locked; it tracks runs between Begin and Finish.
    /// </summary>
    public static bool AnyRunning { get { lock (running) return running.Count > 0; } }

    readonly IFilmHistory history;
    readonly Func<DateTime> now;
    double? known;                       // within the phase, when stated
    DateTime phaseStart;
    DateTime paused;
    bool isPaused;
    readonly Dictionary<FilmPhase, double> phaseSeconds = new();

    public FilmProgressTracker(IFilmHistory history, Func<DateTime>? clock = null, bool filmAgent = false)
    {
        this.history = history;
        // The clock can be injected so tests control elapsed time.
        now = clock ?? (() => DateTime.UtcNow);
        FilmAgent = filmAgent;
    }

    public FilmPhase? Phase { get; private set; }
    public string? Detail { get; private set; }      // "shot 1 of 12"
    public string? Message { get; private set; }
    public DateTime? Started { get; private set; }
    public HashSet<FilmPhase> Skipped { get; private set; } = new();
    public bool FilmAgent { get; set; }

    public void Begin(IEnumerable<FilmPhase> skipping)
    {
        lock (running) running.Add(this);
        Skipped = skipping.ToHashSet();
        Started = phaseStart = now();
        // Started and phaseStart share one reading, so the first phase counts from Begin.
        Phase = null; Detail = null; known = null; Message = null;
        phaseSeconds.Clear();
        isPaused = false;
        Changed?.Invoke();
    }

    public void Update(string message)
    {
        Message = message;
        // Messages that match no phase still update Message and notify, but leave the phase and
        // fraction alone.
        if (FilmPhases.Classify(message) is not var (phase, within, detail)) { Changed?.Invoke(); return; }
        // Progress never walks backwards (re-planning a shot repeats its words).
        if (Phase is { } cur && phase.Rank() < cur.Rank()) { Changed?.Invoke(); return; }
        if (phase != Phase)
        {
            // The phase being left keeps its active seconds for the history written by Finish.
            if (Phase is { } done) phaseSeconds[done] = ActiveSeconds(phaseStart);
            phaseStart = isPaused ? paused : now();
            Phase = phase;
        }
        // Cleared to null when the new message states no fraction, so Within returns to estimating
        // from time.
        known = within;
        Detail = detail;
        Changed?.Invoke();
    }

    /// <summary>A hold isn't making progress — its seconds stop counting toward
    /// the current phase, so resuming continues rather than distorting the estimate.</summary>
    public void Pause()
    {
        if (isPaused) return;
        isPaused = true;
        paused = now();
    }

    public void Resume()
    {
        if (!isPaused) return;
        // Shifting the start forward by the paused span removes it from ActiveSeconds; 30s paused
        // adds 30s to phaseStart.
        phaseStart += now() - paused;
        isPaused = false;
    }

    public void Finish(bool success)
    {
        lock (running) running.Remove(this);
        // Failed runs write no timings, so the history only learns from finished films.
        if (!success) { Changed?.Invoke(); return; }
        if (Phase is { } current) phaseSeconds[current] = ActiveSeconds(phaseStart);
        var updated = history.Read();
        foreach (var (phase, seconds) in phaseSeconds)
        {
            // Near-instant phases say nothing about how long the stage takes.
            if (seconds <= 0.5) continue;
            var key = ((int)phase).ToString();
            // Moving average weighting old and new equally: 100s stored and 60s now gives 80s.
            updated[key] = updated.TryGetValue(key, out var old) ? old * 0.5 + seconds * 0.5 : seconds;
        }
        history.Write(updated);
        Changed?.Invoke();
    }

    /// <summary>
    /// While paused, time stops at the pause moment; never negative.
    /// </summary>
    double ActiveSeconds(DateTime start) => Math.Max(0, ((isPaused ? paused : now()) - start).TotalSeconds);

    // ── Estimates ─────────────────────────────────────────────────────────

    double Expected(FilmPhase p) => history.Read().TryGetValue(((int)p).ToString(), out var s) ? s : p.DefaultSeconds(FilmAgent);

    public List<FilmPhase> Phases => FilmPhases.Order.Where(p => !Skipped.Contains(p)).ToList();

    public FilmPhaseState StateOf(FilmPhase p)
    {
        if (Phase is not { } cur) return FilmPhaseState.Pending;
        if (p.Rank() < cur.Rank()) return FilmPhaseState.Done;
        return p == cur ? FilmPhaseState.Active : FilmPhaseState.Pending;
    }

    /// <summary>Within the current stage: the stated fraction, or elapsed time against the expected, capped at 0.92.</summary>
    public double Within => Phase is { } p ? known ?? Math.Min(0.92, ActiveSeconds(phaseStart) / Expected(p)) : 0;

    /// <summary>The film as a whole, 0..0.99, weighted by each stage's expected length.</summary>
    public double Overall
    {
        get
        {
            var active = Phases;
            var total = active.Sum(Expected);
            // Returns zero before any phase is known or when every expected time is zero.
            if (total <= 0 || Phase is not { } cur) return 0;
            var done = active.Where(p => p.Rank() < cur.Rank()).Sum(Expected);
            // Capped below 1 so only Finish ends the bar.
            return Math.Min(0.99, (done + Expected(cur) * Within) / total);
        }
    }

    /// <summary>Seconds left — only from numbers that are real: a stage's own
    /// stated fraction, or the typical time this stage has taken before.</summary>
    public double? Remaining
    {
        get
        {
            if (Phase is not { } cur) return null;
            var after = Phases.Where(p => p.Rank() > cur.Rank()).Sum(Expected);
            // Rendering with a stated fraction projects from its own rate: 30s at 0.25 gives 90s
            // left. The 0.03 floor avoids wild guesses from tiny fractions.
            if (cur == FilmPhase.Render && known is > 0.03)
                after += (ActiveSeconds(phaseStart) / known.Value) * (1 - known.Value);
            else
                after += Expected(cur) * (1 - Within);
            return after;
        }
    }

    public string RemainingText
    {
        get
        {
            if (Remaining is not { } r) return "Getting started…";
            // Under 45 seconds no count is shown; 61s rounds up to "About 2 min left".
            if (r < 45) return "Almost done";
            var minutes = (int)Math.Ceiling(r / 60);
            return minutes > 1 ? $"About {minutes} min left" : "About a minute left";
        }
    }
}

public enum FilmPhaseState { Pending, Active, Done }

public sealed class MemoryFilmHistory : IFilmHistory
{
    Dictionary<string, double> data = new();
    /// <summary>
    /// Both Read and Write copy, so callers can change their dictionary without touching what is
    /// stored.
    /// </summary>
    public Dictionary<string, double> Read() => new(data);
    public void Write(Dictionary<string, double> seconds) => data = new(seconds);
}
