using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// The companion's job: once you stop asking for things, he looks at the video for you. He
/// scans — what he can see in the numbers and the words — shows the one best thing, and
/// lets you accept or wave it off. "Never" remembers, per recording, that you meant it.
/// </summary>
public sealed class CoDirectorCoach
{
    public const string QuietKey = "mazo.quiet";

    private readonly ICoachHost host;
    private readonly IPreferenceStore prefs;
    private readonly Func<DateTime> now;
    private readonly HashSet<string> dismissed;
    private readonly HashSet<string> notNow = [];
    private readonly string dismissedKey;
    private DateTime lastActivity;
    private DateTime lastShown;
    private string? testTip;

    public CoachTip? Current { get; private set; }
    public bool Sleepy { get; private set; }

    public static bool IsQuiet(IPreferenceStore prefs) => prefs.Get(QuietKey) == "true";
    public static void SetQuiet(IPreferenceStore prefs, bool quiet) =>
        prefs.Set(QuietKey, quiet ? "true" : null);
    public bool Quiet => IsQuiet(prefs);
    public event Action? Changed;

    public CoDirectorCoach(ICoachHost host, IPreferenceStore prefs, Func<DateTime>? clock = null)
    {
        this.host = host;
        this.prefs = prefs;
        now = clock ?? (() => DateTime.UtcNow);
        lastActivity = now();
        // Starts the clock 125 seconds into the 150-second gap, so the first tip can come about 25
        // seconds later rather than after the full gap.
        lastShown = now() - Gap + TimeSpan.FromSeconds(25);   // first look after a minute of use
        dismissedKey = "mazo.dismissed." + host.ProjectKey;
        // The dismissed set belongs to this project only, keyed by host.ProjectKey. Unreadable or
        // missing JSON gives an empty set, so every tip can show again.
        dismissed = ReadSet(prefs.Get(dismissedKey));
    }

    private static HashSet<string> ReadSet(string? json)
    {
        // A JSON null literal deserializes to null and becomes an empty set. Only JsonException is
        // caught here.
        try { return json == null ? [] : (JsonSerializer.Deserialize<List<string>>(json) ?? []).ToHashSet(); }
        catch (JsonException) { return []; }
    }

    /// <summary>Any activity — the companion says hi again when you're back.</summary>
    public void Touched()
    {
        lastActivity = now();
        if (Sleepy)
        {
            Sleepy = false;
            Changed?.Invoke();
        }
    }

    // ───── The loop ─────

    public void Tick()
    {
        var idle = (now() - lastActivity).TotalSeconds;
        // Sleep needs all three: not playing, more than 180 idle seconds, and no card showing. A
        // visible tip keeps the companion awake.
        var snooze = !host.IsPlaying && idle > 180 && Current == null;
        if (snooze != Sleepy) { Sleepy = snooze; Changed?.Invoke(); }

        // A tip whose moment is gone (a zoom removed undo-style, the ideas since handled) steps
        // aside — but never one mid-demo, or when the card was shown by hand. Ideas stay until
        // accepted or dismissed: the count already tells you they're there.
        if (Current is { Fix: not CoachFix.Ideas } tip && tip.Id != testTip
            && !Findings().Any(f => f.Id == tip.Id))
        {
            Current = null;
            Changed?.Invoke();
        }

        if (Quiet || Current != null || host.IsPlaying || host.IsExporting || host.CopilotWorking) return;
        // This only speaks when idle time is between 6 and 600 seconds, both ends exclusive.
        if (idle <= 6 || idle >= 600) return;                 // you're busy, or you walked away
        if (now() - lastShown <= Gap) return;                 // he spoke recently; give it air

        var announcedKey = "mazo.announced." + host.ProjectKey;
        var open = host.OpenIdeas;
        // The ideas announcement fires once per project. The flag is stored before the card shows,
        // so dismissing it does not bring it back.
        if (open >= 2 && prefs.Get(announcedKey) != "true")
        {
            prefs.Set(announcedKey, "true");
            Current = new CoachTip("ideas", $"I found {open} ideas for this video 👀 Want to see them?", "",
                CoachMood.Proud, host.Playhead, new CoachFix.Ideas(), "Show me");
            lastShown = now();
            Changed?.Invoke();
            return;
        }

        // Later only hides a tip for this session, because notNow lives in memory. Never persists
        // across sessions.
        var next = Findings().FirstOrDefault(f => !dismissed.Contains(f.Id) && !notNow.Contains(f.Id));
        if (next == null) return;
        Current = next;
        lastShown = now();
        Changed?.Invoke();
    }

    /// <summary>Settings → Test shows it now.</summary>
    public void Preview()
    {
        // This skips the dismissed, later and quiet filters, so a tip marked Never can still show
        // here.
        Current = Findings().FirstOrDefault();
        Changed?.Invoke();
    }

    public void ShowForTest(CoachTip tip)
    {
        testTip = tip.Id;
        Current = tip;
        Changed?.Invoke();
    }

    public void Accept(CoachTip tip)
    {
        JsonObject? action = tip.Fix switch
        {
            CoachFix.Cut c => new()
            {
                ["type"] = "cut", ["start"] = c.Start, ["end"] = c.End,
            },
            CoachFix.Zoom z => new()
            {
                ["type"] = "zoom", ["start"] = z.Start, ["end"] = z.End,
                ["scale"] = 2.0, ["mode"] = "followClicks",
            },
            _ => null,
        };
        // Any fix other than Cut or Zoom opens the director view instead of applying an action,
        // and always clears the card.
        if (action == null) { host.ShowDirector(); Current = null; Changed?.Invoke(); return; }
        host.ApplyActions(new[] { action });
        host.Toast(tip.Fix is CoachFix.Cut ? $"Director cut {Seconds(tip.Fix)} of dead air" : "Director added a zoom");
        // The card is cleared only when the accepted tip is the one showing. Accepting from a list
        // leaves a different Current alone.
        if (Current?.Id == tip.Id) { Current = null; Changed?.Invoke(); }
    }

    public void ShowMe(CoachTip tip)
    {
        if (tip.Fix is CoachFix.Ideas) { Accept(tip); return; }     // same thing: open the list
        // The seek lands one second before the tip, floored at zero.
        host.Seek(Math.Max(0, tip.At - 1));
    }

    public void Later(CoachTip tip)
    {
        notNow.Add(tip.Id);
        Current = null;
        Changed?.Invoke();
    }

    public void Never(CoachTip tip)
    {
        dismissed.Add(tip.Id);
        // The set is written sorted, so the same set always produces the same stored JSON.
        prefs.Set(dismissedKey, JsonSerializer.Serialize(dismissed.Order().ToList()));
        Current = null;
        Changed?.Invoke();
    }

    public void GoQuiet()
    {
        SetQuiet(prefs, true);
        Current = null;
        host.Toast("Director will keep quiet. Turn tips back on in Settings → General.");
        Changed?.Invoke();
    }

    // ───── The looking ─────

    /// <summary>Everything the director's quietly watching for, best first. "Look again" and
    /// undoing a fix both recompute — the tip is the work, not a stored suggestion.</summary>
    public List<CoachTip> Findings()
    {
        var map = host.Map;
        var input = host.Input;
        var length = host.Duration;
        // Clicks and keystrokes are mapped to output time. Ones that land in cut material map to
        // null and are dropped.
        var busy = input.Clicks.Select(c => c.T).Concat((input.Keys ?? []).Select(k => k.T))
            .Select(t => map.ToOutput(t)).OfType<double>().Order().ToList();
        // A span counts as quiet only if no input event falls strictly inside it. Events exactly
        // on an edge are allowed.
        bool Quiet(double a, double b) => busy.All(t => t <= a || t >= b);

        var found = new List<CoachTip>();

        // Dead air through the captions: speech plus what the cuts already take out.
        var words = (host.Document.Captions ?? [])
            .Select(w => { var a = map.ToOutput(w.T); var b = map.ToOutput(w.T + w.D); return a.HasValue && b.HasValue ? (a.Value, b.Value) : ((double, double)?)null; })
            .OfType<(double A, double B)>().OrderBy(w => w.A).ToList();
        // With fewer than three caption words, no start, gap or ending tips are made.
        if (words.Count >= 3)
        {
            if (words[0].A >= 3 && Quiet(0, words[0].A))
            {
                // The trim stops 0.4 seconds before the first word, so speech isn't clipped.
                var cutTo = words[0].A - 0.4;
                found.Add(new("start", $"It takes {(int)words[0].A} seconds before anything happens. Viewers leave fast — trim the start?",
                    $"Slow start ({(int)words[0].A}s)", CoachMood.Surprised, 0, new CoachFix.Cut(0, cutTo), "Trim it"));
            }
            for (var i = 0; i + 1 < words.Count; i++)
            {
                var prev = words[i];
                var next = words[i + 1];
                var gap = next.A - prev.B;
                if (gap < 3.5 || !Quiet(prev.B, next.A)) continue;
                var rounded = (int)Math.Round(gap, MidpointRounding.AwayFromZero);
                // The gap Id is built from source time in tenths, so it stays stable when other
                // cuts shift the output. For example, source 12.34 gives "gap-123".
                found.Add(new($"gap-{(int)(map.ToSource(prev.B) * 10)}",
                    $"There's {rounded} seconds of dead air at {Clock(prev.B)} — cut it?",
                    $"{rounded}s of dead air at {Clock(prev.B)}", CoachMood.Surprised, prev.B,
                    new CoachFix.Cut(prev.B + 0.35, next.A - 0.25), "Cut it"));
            }
            if (length - words[^1].B >= 3.5 && Quiet(words[^1].B, length))
            {
                found.Add(new("end", $"The video keeps going {(int)(length - words[^1].B)} seconds after you stop talking. End it sooner?",
                    $"Long ending ({(int)(length - words[^1].B)}s)", CoachMood.Idle, words[^1].B,
                    new CoachFix.Cut(words[^1].B + 0.6, length), "Trim it"));
            }
        }

        // Clicks at the output, where unzoomed.
        var zooms = host.Document.Zooms.Where(z => z.IsEnabled).ToList();
        // Click tips appear only when the project already has at least one enabled zoom.
        if (zooms.Count > 0)
        {
            double lastAt = -10;
            var made = 0;
            // A click counts as zoomed if it falls in any enabled zoom, or up to 0.3 seconds
            // before one starts.
            foreach (var click in input.Clicks.Where(c => !zooms.Any(z => z.Start - 0.3 <= c.T && c.T <= z.End)))
            {
                if (map.ToOutput(click.T) is not { } t || t <= 0.5 || t >= length - 1.5) continue;   // inside the video
                // Clicks within 4 seconds of the last suggested one are skipped, and at most 3
                // click tips are made.
                if (t - lastAt <= 4 || made >= 3) continue;
                lastAt = t; made++;
                found.Add(new($"click-{(int)(click.T * 10)}", $"You click something at {Clock(t)}, but it isn't zoomed in. Want a closer look?",
                    $"Click at {Clock(t)} without a zoom", CoachMood.Listening, t,
                    new CoachFix.Zoom(Math.Max(0, t - 0.6), Math.Min(length, t + 2.4)), "Zoom in"));
            }
        }

        // Despite "best first", tips are ordered by position in the video, and the first one in
        // time wins.
        return found.OrderBy(t => t.At).ToList();
    }

    /// <summary>"Look again": a 0-100 and the companion's notes, best first.</summary>
    public (int Score, List<CoachTip> Notes) Review()
    {
        var notes = Findings();
        // The score drops 7 per note but never goes below 55. For example, 3 notes give 79.
        return (Math.Max(55, 100 - notes.Count * 7), notes);
    }

    /// <summary>
    /// The seconds are truncated, not rounded, so 125.9 shows as 2:05.
    /// </summary>
    public static string Clock(double t) => string.Create(CultureInfo.InvariantCulture, $"{(int)t / 60}:{(int)t % 60:00}");
    private static string Seconds(CoachFix fix) => fix is CoachFix.Cut c ? $"{(int)Math.Round(c.End - c.Start, MidpointRounding.AwayFromZero)}s" : "";
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(150);
}
