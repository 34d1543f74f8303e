/*
 * Turns a recording's transcript, clicks, key presses and mouse moves into a merged, time-sorted
 * list of suggested edits that the user can apply through a Copilot or skip. Refresh rebuilds the
 * instant local ideas from captions mapped onto the output clock, then starts a background pass
 * that reads the screen for spoken names and adds highlight boxes as they are found. FindMore
 * sends the current sentences, clicks, typing times and local ideas to Claude and parses up to
 * five AI ideas from its JSON reply. Publish merges the local, highlight and AI lists under a
 * single lock and raises Changed. The AI ideas, the sentence count they answer and the used and
 * skipped ids are persisted so they survive a reopened project.
 */
namespace Alletra.Core;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// What Co-Director notices in a recording, in two layers. The local layer is transcript heuristics (a spoken number,
/// steps, a link, your shortcuts, a retake, a quiet stretch, a title) and zooms pinned to real clicks, plus a highlight
/// pass that asks the host to read the screen for names you say. The dream layer, on request, has Claude suggest
/// editing moves a top editor would make, which ride the same list. Used and skipped ideas, and the last AI ideas, are
/// saved to copilot/ideas.json, so a reopened project doesn't repeat itself.
/// </summary>
public sealed partial class CoDirectorIdeas
{
    /// <summary>
    /// Supplies the project folder, document, time map, input log, duration, screen reading and the
    /// Claude client that every pass reads from.
    /// </summary>
    private readonly IIdeasHost host;
    /// <summary>
    /// Guards every list and set below, since Refresh, the highlight pass and the Claude task run
    /// on different threads.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The three idea layers Publish merges: transcript rules from Refresh, screen-matched names
    /// from FindHighlightsAsync, and Claude's reply from Dream.
    /// </summary>
    private List<Idea> local = [], highlights = [], ai = [];
    /// <summary>
    /// Keys of name text plus source time already sent to ReadScreenTextAsync, kept across
    /// highlight passes.
    /// </summary>
    private readonly HashSet<string> readCandidates = [];
    /// <summary>
    /// Idea ids the user has applied or dismissed; ids are built from times so a rebuilt idea keeps
    /// its id and stays hidden from Open.
    /// </summary>
    private readonly HashSet<string> used = [], skipped = [];
    /// <summary>
    /// Sentence count, as a string, that the stored AI ideas were made from; DreamAllowed compares
    /// it with the current count.
    /// </summary>
    private string? aiFor;
    /// <summary>
    /// The merged, time-sorted list last built by Publish; the public getters return copies of it.
    /// </summary>
    private List<Idea> ideas = [];
    /// <summary>
    /// Sentences from the last Refresh that found at least five words; FindMore and CanDream read
    /// them.
    /// </summary>
    private List<Sentence> sentences = [];
    /// <summary>
    /// Tokens for the running highlight pass and Claude request, so a newer pass or Stop can cancel
    /// them.
    /// </summary>
    private CancellationTokenSource? highlightRun, dreamRun;

    public bool Dreaming { get; private set; }
    /// <summary>
    /// True only when no request is in flight and DreamAllowed accepts the stored sentences.
    /// </summary>
    public bool CanDream { get { lock (gate) return !Dreaming && DreamAllowed(sentences); } }
    public event Action? Changed;

    private string FilePath => Path.Combine(host.ProjectFolder, "copilot", "ideas.json");

    /// <summary>
    /// Restores the saved ledger; an unreadable, missing or malformed file leaves everything empty.
    /// The loaded AI ideas only reach Ideas once Publish next runs.
    /// </summary>
    public CoDirectorIdeas(IIdeasHost host)
    {
        this.host = host;
        try
        {
            if (File.Exists(FilePath))
            {
                var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), AlletraJson.Compact);
                if (saved != null)
                {
                    ai = saved.Ai;
                    aiFor = saved.AiFor;
                    foreach (var id in saved.Used) used.Add(id);
                    foreach (var id in saved.Skipped) skipped.Add(id);
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns a copy so callers can enumerate while other threads republish.
    /// </summary>
    public IReadOnlyList<Idea> Ideas { get { lock (gate) return ideas.ToList(); } }

    /// <summary>
    /// Ideas the user has neither used nor skipped; the copy lets UseAll mark ideas used while it
    /// loops.
    /// </summary>
    public IReadOnlyList<Idea> Open { get { lock (gate) return ideas.Where(i => !used.Contains(i.Id) && !skipped.Contains(i.Id)).ToList(); } }

    public bool IsUsed(string id) { lock (gate) return used.Contains(id); }

    /// <summary>
    /// Concatenates the three layers and sorts by start time under the lock, then raises Changed
    /// outside it so handlers can call back into the getters.
    /// </summary>
    private void Publish()
    {
        lock (gate) ideas = local.Concat(highlights).Concat(ai).OrderBy(i => i.At).ToList();
        Changed?.Invoke();
    }

    /// <summary>Add it to the plan and render it — the take, the sound, the zoom, whatever it is — so the preview on screen changes.</summary>
    public Guid? Use(Idea idea, Copilot copilot)
    {
        // When Copilot.Add returns no id the idea is not marked used and the caller gets null;
        // otherwise the new plan entry is applied at once so the preview updates.
        if (copilot.Add(idea.At, idea.End, idea.Request ?? idea.Title, null, idea.ActionList, idea.Why) is not { } id) return null;
        copilot.Apply(id);
        lock (gate) used.Add(idea.Id);
        Save();
        Changed?.Invoke();
        return id;
    }

    /// <summary>
    /// Each idea goes through Use, so each is added, applied and saved one at a time; ones Copilot
    /// rejects stay open.
    /// </summary>
    public void UseAll(Copilot copilot)
    {
        foreach (var idea in Open) Use(idea, copilot);
    }

    /// <summary>
    /// Records the id, persists the ledger and notifies listeners; the idea stays in Ideas but
    /// drops out of Open.
    /// </summary>
    public void Skip(Idea idea) { lock (gate) skipped.Add(idea.Id); Save(); Changed?.Invoke(); }

    // ====== Local layer: the transcript, taken seriously ======
    private sealed record Word(string Text, string Clean, double Start, double End, double Source);

    /// <summary>
    /// Built only with at least one word, so Words[0] and Words[^1] are always valid.
    /// </summary>
    private sealed record Sentence(List<Word> Words)
    {
        public double Start => Words[0].Start;
        public double End => Words[^1].End;
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    private static string Clock(double t) => CoDirectorCoach.Clock(t);
    /// <summary>
    /// Formats with the invariant culture so prompt times always use a dot, e.g. 12.5 rather than
    /// 12,5.
    /// </summary>
    private static string F(double v, string format = "0.0") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Matches a lone spoken amount with an optional leading $ and unit suffix, such as "$100k",
    /// "3x", "40%" or "1,200".
    /// </summary>
    private static readonly Regex UnitRe = new(@"^\$?\d[\d,.]*\s*(x|×|%|k|m|b|bn)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unit words that, when spoken right after a bare number such as "20 minutes", make it count
    /// as a stat.
    /// </summary>
    private static readonly HashSet<string> UnitWords = ["x", "times", "percent", "%", "hours", "minutes", "seconds", "days", "weeks", "k", "thousand", "million", "billion", "dollars"];
    // An @handle or a bare domain, the way people read one out.
    private static readonly Regex LinkRe = new(@"^(@[a-z0-9_]{2,}|[a-z0-9-]+\.(com|io|ai|app|dev|co|org|so|xyz)(/\S*)?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Rebuilds the local layer from scratch: maps captions to the output clock, splits sentences,
    /// runs each rule into one list, swaps it in, publishes, then starts the highlight pass.
    /// </summary>
    public void Refresh()
    {
        // Caption, click and key times are on the input clock; map.ToOutput converts them and
        // returns null for moments not in the output.
        var map = host.Map;
        var d = host.Document;
        // A caption is kept only if both its start and end land in the output; Clean is
        // lower-cased and trimmed of edge punctuation except % and $.
        var words = (d.Captions ?? [])
            .Select(w => map.ToOutput(w.T) is { } s && map.ToOutput(w.T + w.D) is { } e
                ? new Word(w.Text.Trim(), TrimPunctuation(w.Text.ToLowerInvariant().Trim(), keepPercentAndDollar: true), s, e, w.T)
                : null)
            .Where(w => w != null).Select(w => w!).OrderBy(w => w.Start).ToList();
        // Fewer than five words clears only the local layer; highlight and AI ideas and the stored
        // sentences stay as they were.
        if (words.Count < 5)
        {
            lock (gate) local = [];
            Publish();
            return;
        }
        var sentences = new List<Sentence>();
        var cur = new List<Word>();
        // A sentence closes on a word ending in . ? or !, on a gap over 0.7 s before the next
        // word, or at the last word.
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            cur.Add(w);
            var next = i + 1 < words.Count ? words[i + 1] : null;
            var ends = w.Text.Length > 0 && ".?!".Contains(w.Text[^1]);
            if (ends || next == null || next.Start - w.End > 0.7)
            {
                sentences.Add(new Sentence(cur));
                cur = [];
            }
        }
        var found = new List<Idea>();
        var dur = host.Duration;
        // Zooms composed by hand and the clicks on the output clock — the rules below pin their ideas to them.
        var handZooms = d.Zooms.Where(z => z.IsEnabled).ToList();
        // Each surviving click as a pair of its output time and the click itself, for the zoom and
        // quiet-stretch rules.
        var touches = host.Input.Clicks.Select(c => map.ToOutput(c.T) is { } t ? ((double t, ClickEvent c)?)(t, c) : null).Where(c => c.HasValue).Select(c => c!.Value).ToList();
        var (areaW, areaH) = (host.Input.AreaWidth, host.Input.AreaHeight);

        // A spoken number, with what it measures — the kind of sentence top YouTube editors turn into a stat counter.
        for (int i = 0, made = 0; i < words.Count && made < 3; i++)
        {
            var w = words[i];
            // The regex allows some strings without digits, so the digit check follows it.
            if (!UnitRe.IsMatch(w.Clean)) continue;
            if (!w.Clean.Any(char.IsDigit)) continue;
            // Up to the next four words after the number, fewer near the end of the transcript.
            var rest = words.Skip(i + 1).Take(Math.Min(words.Count, i + 5) - (i + 1)).ToList();
            // A plain number needs a unit symbol in itself or a unit word right after it; "20
            // minutes" passes, "20 people" does not.
            if (!(w.Clean.Any(c => "x×%$kmb".Contains(c)) || (rest.Count > 0 && UnitWords.Contains(rest[0].Clean)))) continue;
            if (w.Clean == "1") { continue; }
            // "2 of the users" counts people, it isn't a headline stat.
            if (w.Clean == "2" && rest.FirstOrDefault()?.Clean == "of") continue;
            // {amount} {unit}: the number (and any spoken multiplier after it — "$1 million") leads, then the thing it measures.
            var amount = TrimPunctuation(w.Text, keepPercentAndDollar: true).Replace("x", "×").Replace("X", "×");
            // A "$100k" reads "$100K".
            if (amount.Length > 0 && "kmb".Contains(amount[^1])) amount = amount[..^1] + char.ToUpperInvariant(amount[^1]);
            // Spoken multipliers after the number fold into the amount, so "$1 million plus"
            // becomes "$1M+".
            var suffix = new Dictionary<string, string> { ["k"] = "K", ["thousand"] = "K", ["m"] = "M", ["million"] = "M", ["b"] = "B", ["bn"] = "B", ["billion"] = "B" };
            // Consumes multiplier words from the front; what is left becomes the label.
            var tail = new List<Word>(rest);
            while (tail.Count > 0)
            {
                var t = tail[0];
                if (suffix.TryGetValue(t.Clean, out var abbr)) { amount += abbr; }
                else if (t.Clean == "plus" || t.Clean == "+") { amount += "+"; }
                else if (t.Clean == "x" || t.Clean == "times") { amount += "×"; }
                else if (t.Clean == "percent") { amount += "%"; }
                else break;
                tail.RemoveAt(0);
            }
            // Words that end the label, so "3x and then" gives an empty label rather than "and
            // then".
            var follow = new HashSet<string> { "right", "so", "like", "um", "uh", "and", "okay", "ok", "basically", "actually" };
            var label = new List<string>();
            // The label takes up to three words and stops after a word ending in punctuation; for
            // "3x faster builds." it is "faster builds".
            foreach (var lw in tail.Take(4))
            {
                if (follow.Contains(lw.Clean)) break;
                label.Add(lw.Clean);
                if (lw.Text.Length > 0 && char.IsPunctuation(lw.Text[^1])) break;
                if (label.Count == 3) break;
            }
            var labelText = string.Join(" ", label);
            // The quote in Why is the number plus up to three raw words, multipliers included.
            var phrase = string.Join(" ", new[] { w }.Concat(rest.Take(3)).Select(x => x.Text));
            // Split into what leads the figure ("$"), the figure itself, and everything after it ("K+", "%").
            var amountPrefix = new string(amount.TakeWhile(c => !char.IsDigit(c)).ToArray());
            var rem = amount[amountPrefix.Length..];
            var amountMain = new string(rem.TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray());
            var amountSuffix = rem[amountMain.Length..];
            // Commas are removed before parsing, so "1,200" gives 1200; an unparsable figure
            // becomes 0.
            var value = double.TryParse(amountMain.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            found.Add(new Idea
            {
                Id = $"stat-{(int)(w.Source * 10)}",
                At = w.Start,
                End = w.Start + 3.2,
                Kind = IdeaKind.Stat,
                Title = $"Stat counter: {amount} {labelText}",
                Why = $"You say “{phrase}” — let's make that number land.",
                Actions = Json([
                    new JsonObject { ["type"] = "screen", ["id"] = "stat", ["start"] = Math.Max(0, w.Start - 0.15), ["duration"] = 3.2, ["placement"] = "over", ["box"] = new JsonArray(0.5, 0.5, 0.7, 0.7),
                        ["data"] = new JsonObject { ["value"] = value, ["prefix"] = amountPrefix, ["suffix"] = amountSuffix, ["decimals"] = amountMain.Contains('.') ? 1 : 0, ["label"] = labelText } },
                    new JsonObject { ["type"] = "sound", ["at"] = Math.Max(0, w.Start + 1.0), ["id"] = "pop", ["volume"] = 0.5 },
                ]),
            });
            // Counts only ideas actually added, so skipped numbers don't use up the three slots.
            made++;
        }

        // "Step one… step two…" — the steps, one beat each, and a tracker for the whole walk.
        var ordinals = new Dictionary<string, int>
        {
            ["first"] = 1, ["firstly"] = 1, ["second"] = 2, ["secondly"] = 2, ["third"] = 3, ["thirdly"] = 3, ["fourth"] = 4, ["fifth"] = 5,
        };
        // Number words for "step one" to "step four"; digits are parsed separately.
        var numbers = new Dictionary<string, int> { ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4 };
        var stepStarts = new List<(int N, Sentence Sentence)>();
        // A sentence starts a step when an ordinal appears in its first three words, or "step" is
        // followed there by a digit or known number word.
        foreach (var sentence in sentences)
        {
            var opening = sentence.Words.Take(3).Select(w => w.Clean).ToList();
            // Takes the first ordinal found among the opening words.
            int? n = opening.Select(l => ordinals.TryGetValue(l, out var o) ? (int?)o : null).FirstOrDefault(x => x != null);
            if (n != null) { stepStarts.Add((n.Value, sentence)); continue; }
            var j = opening.IndexOf("step");
            // An unknown word after "step" maps to 0 and is rejected by the v > 0 test.
            if (j >= 0 && j + 1 < opening.Count && (int.TryParse(opening[j + 1], out var num) ? num : numbers.GetValueOrDefault(opening[j + 1], 0)) is var v && v > 0)
                stepStarts.Add((v, sentence));
        }
        // A single step is not a walkthrough, so at least two are needed.
        if (stepStarts.Count >= 2)
        {
            // The tracker opens 0.6 s before the first step, clamped at zero.
            var begin = Math.Max(0, stepStarts[0].Sentence.Start - 0.6);
            var filler = new HashSet<string> { "first", "firstly", "second", "secondly", "third", "thirdly", "fourth", "fifth", "so", "and", "then", "step", "one", "two", "three", "four" };
            // Each row drops leading filler such as "so first step one", keeps six words,
            // capitalises the first letter, and sets its time relative to begin.
            JsonNode StepItem((int N, Sentence Sentence) s) =>
                new JsonObject
                {
                    ["text"] = TrimPunctuation(string.Join(" ", s.Sentence.Words.Select(w => w.Text).SkipWhile(w => filler.Contains(TrimPunctuation(w.ToLowerInvariant(), keepPercentAndDollar: false))).Take(6)))
                        is { Length: > 0 } t ? char.ToUpperInvariant(t[0]) + t[1..] : "",
                    ["at"] = s.Sentence.Start - begin,
                };
            // The tracker lasts until 2 s after the last step, capped at 30 s; steps at 10.0 s and
            // ending 25.0 s give begin 9.4 and 17.6 s.
            var walkDuration = Math.Min(30, stepStarts[^1].Sentence.End - begin + 2);
            found.Add(new Idea
            {
                Id = $"steps-{(int)(stepStarts[0].Sentence.Words[0].Source * 10)}",
                At = stepStarts[0].Sentence.Start,
                End = begin + walkDuration,
                Kind = IdeaKind.Steps,
                Title = $"A step tracker for your {stepStarts.Count} steps",
                Why = $"You walk through {stepStarts.Count} steps — a tracker that lights up as you speak keeps people with you.",
                Actions = Json([
                    new JsonObject { ["type"] = "screen", ["id"] = "steps", ["start"] = begin, ["duration"] = walkDuration, ["placement"] = "over", ["box"] = new JsonArray(0.66, 0.5, 0.62, 0.62),
                        ["data"] = new JsonObject { ["title"] = "Steps", ["items"] = new JsonArray(stepStarts.Take(6).Select(StepItem).ToArray()) } },
                ]),
            });
        }

        // A link or @handle said aloud — put it on screen so the people who need it can find it.
        if (words.FirstOrDefault(w => LinkRe.IsMatch(w.Clean)) is { } link)
            found.Add(new Idea
            {
                Id = $"link-{(int)(link.Source * 10)}",
                At = link.Start,
                End = link.Start + 4,
                Kind = IdeaKind.Link,
                Title = $"Show “{link.Clean}” on screen",
                Why = $"You mention {link.Clean} — put it on screen so people can find it.",
                Actions = Json([new JsonObject { ["type"] = "screen", ["id"] = "lowerthird", ["start"] = Math.Max(0, link.Start - 0.1), ["duration"] = 4, ["placement"] = "full", ["data"] = new JsonObject { ["name"] = link.Clean, ["role"] = "Link in the description" } }]),
            });

        // The shortcuts you lean on — each one once, up to four.
        var shown = new HashSet<string>();
        // Output time paired with the key stroke, up to four distinct labels.
        var shortcuts = new List<(double, KeyStroke)>();
        foreach (var k in (host.Input.Keys ?? []).Where(k => k.HasModifier))
        {
            if (shortcuts.Count >= 4) break;
            // Strokes outside the output are skipped; the joined label string dedupes, so pressing
            // the same shortcut twice shows it once.
            if (map.ToOutput(k.T) is { } t && shown.Add(string.Concat(k.Label))) shortcuts.Add((t, k));
        }
        // One idea holds all shortcuts, one key overlay each, 0.3 s before each press.
        if (shortcuts.Count > 0)
            found.Add(new Idea
            {
                Id = $"keys-{(int)(shortcuts[0].Item2.T * 10)}",
                At = shortcuts[0].Item1,
                End = shortcuts[^1].Item1 + 2,
                Kind = IdeaKind.Keys,
                Title = "Show your " + (shortcuts.Count == 1 ? "shortcut" : $"{shortcuts.Count} shortcuts") + " on screen",
                Why = "You use " + string.Join(", ", shortcuts.Select(s => string.Join("+", s.Item2.Label))) + " — viewers can't see keys you press.",
                Actions = Json(shortcuts.Select(s => new JsonObject
                {
                    ["type"] = "screen",
                    ["id"] = "keys",
                    ["start"] = Math.Max(0, s.Item1 - 0.3),
                    ["duration"] = 2.4,
                    ["placement"] = "over",
                    ["box"] = new JsonArray(0.5, 0.78, 0.46, 0.46),
                    ["data"] = new JsonObject { ["keys"] = new JsonArray(s.Item2.Label.Select(l => JsonValue.Create(l)).ToArray()), ["label"] = "" },
                })),
            });

        // "Right here…" / "click this…" with a real touch of the mouse nearby.
        var pointers = new HashSet<string> { "here", "this", "click", "button", "tap", "select", "hit", "press" };
        // At most three zoom ideas.
        var zoomReels = 0;
        // Input times of clicks already zoomed, so two pointer words near one click give one zoom.
        var zoomOnTouch = new HashSet<double>();
        foreach (var w in words.Where(w => pointers.Contains(w.Clean)))
        {
            if (zoomReels >= 3) break;
            // Takes the first click within 0.4 s before to 1.6 s after the pointer word on the
            // output clock.
            if (touches.Select(c => ((double t, ClickEvent c)?)c).FirstOrDefault(c => c!.Value.t >= w.Start - 0.4 && c.Value.t <= w.End + 1.6) is not { } hit) continue;
            // A click inside an enabled hand-made zoom, widened by 0.3 s at its start, is left
            // alone; the check uses the click's own time c.T.
            if (handZooms.Any(z => z.Start - 0.3 <= hit.c.T && hit.c.T <= z.End)) continue;
            // Without a capture size the click can't be turned into a 0–1 focus point.
            if (areaW <= 0 || areaH <= 0) continue;
            if (zoomOnTouch.Add(hit.c.T))
            {
                // Focus is the click position over the capture size, clamped to 0–1; a click at x
                // 960 in a 1920-wide area gives 0.5.
                found.Add(new Idea
                {
                    Id = $"zoom-{(int)(hit.c.T * 10)}",
                    At = Math.Max(0, hit.t - 0.5),
                    End = Math.Min(dur, hit.t + 2.6),
                    Kind = IdeaKind.Zoom,
                    Title = $"Zoom in on your click at {Clock(hit.t)}",
                    Why = $"You say “{w.Text}” and click — let's get close so people see it.",
                    Actions = Json([new JsonObject { ["type"] = "zoom", ["start"] = Math.Max(0, hit.t - 0.5), ["end"] = Math.Min(dur, hit.t + 2.6), ["scale"] = 2.2, ["focus"] = new JsonArray(Math.Min(1.0, Math.Max(0.0, hit.c.X / areaW)), Math.Min(1.0, Math.Max(0.0, hit.c.Y / areaH))) }]),
                });
                zoomReels++;
            }
        }

        // A big word ("magic", "important", "wow") — a little pop as you say it.
        var emphasis = new HashSet<string> { "important", "key", "magic", "boom", "secret", "powerful", "crucial", "huge", "insane", "wow" };
        // At most two pop sounds, on the first emphasis words spoken.
        var punches = 0;
        foreach (var w in words.Where(w => emphasis.Contains(w.Clean)))
        {
            if (punches >= 2) break;
            found.Add(new Idea
            {
                Id = $"punch-{(int)(w.Source * 10)}",
                At = w.Start,
                End = w.Start + 0.6,
                Kind = IdeaKind.Punch,
                Title = $"A pop on “{w.Clean}” at {Clock(w.Start)}",
                Why = "That's a big word — a little pop makes it land.",
                Actions = Json([new JsonObject { ["type"] = "sound", ["at"] = Math.Max(0, w.Start - 0.05), ["id"] = "pop", ["volume"] = 0.7 }]),
            });
            punches++;
        }

        // The same line said twice in a row — cut the first take.
        for (var i = 0; i + 1 < sentences.Count; i++)
        {
            var first = sentences[i];
            var second = sentences[i + 1];
            var firstWords = first.Words.Select(w => w.Clean).ToHashSet();
            var secondWords = second.Words.Select(w => w.Clean).ToHashSet();
            // Both sentences need four or more words and the second must start under 6 s after the
            // first ends.
            if (first.Words.Count < 4 || second.Words.Count < 4 || second.Start - first.End >= 6) continue;
            // Overlap is shared distinct words over all distinct words; 5 shared of 7 distinct
            // gives 0.71 and counts, 4 of 8 gives 0.5 and does not.
            if ((double)firstWords.Intersect(secondWords).Count() / firstWords.Union(secondWords).Count() < 0.6) continue;
            // The cut runs from 0.1 s before the first take to 0.15 s before the second, and never
            // ends less than 0.2 s after the first take starts.
            found.Add(new Idea
            {
                Id = $"retake-{(int)(first.Words[0].Source * 10)}",
                At = first.Start,
                End = second.Start,
                Kind = IdeaKind.Retake,
                Title = $"Cut the retake at {Clock(first.Start)}",
                Why = "You say it twice — “" + string.Join(" ", first.Words.Take(5).Select(w => w.Text)) + "…”. Keep the better take.",
                Actions = Json([new JsonObject { ["type"] = "cut", ["start"] = Math.Max(0, first.Start - 0.1), ["end"] = Math.Max(first.Start + 0.2, second.Start - 0.15) }]),
            });
        }

        // A long silence with no clicks or typing, only the mouse wandering — speed through it.
        var moves = host.Input.Moves.Select(m => map.ToOutput(m.T)).Where(t => t is not null).Select(t => t!.Value).ToList();
        // Output times of clicks and key presses, which rule a quiet stretch out.
        var busy = touches.Select(c => c.t).Concat(host.Input.Keys?.Select(k => map.ToOutput(k.T)).Where(t => t is not null).Select(t => t!.Value) ?? []).Order().ToList();
        // Looks at every gap between consecutive words rather than sentences.
        for (var i = 0; i + 1 < words.Count; i++)
        {
            var (before, next) = (words[i], words[i + 1]);
            // Only silences of 4 s or more qualify.
            if (next.Start - before.End < 4) continue;
            // The window is inset 0.4 s after speech and 0.3 s before it; words ending at 10.0 and
            // resuming at 16.0 give 10.4–15.7, reported as 5 seconds.
            var s = before.End + 0.4;
            var en = next.Start - 0.3;
            // Any click or key press inside the window means something is happening, so it is kept
            // at normal speed.
            if (busy.Any(t => t > s && t < en)) continue;
            // More than 30 mouse moves are required, so a still screen during silence is not sped
            // up.
            if (moves.Count(t => t > s && t < en) <= 30) continue;
            found.Add(new Idea
            {
                Id = $"speed-{(int)(before.Source * 10)}",
                At = s,
                End = en,
                Kind = IdeaKind.Speed,
                Title = $"Speed up {Clock(s)}–{Clock(en)} 3×",
                Why = $"Nothing's said while the mouse moves around for {(int)(en - s)} seconds — let's zip through it.",
                Actions = Json([new JsonObject { ["type"] = "speed", ["start"] = s, ["end"] = en, ["speed"] = 3.0 }]),
            });
        }

        // A named project with nothing on screen in its first seconds — open with its title on a freeze.
        var name = d.Name.Trim();
        // Suggested only when no overlay starts in the first 3 s and the project has a name not
        // starting with "Recording ".
        if (!(d.Overlays ?? []).Any(o => o.Start < 3) && name.Length > 0 && !name.StartsWith("Recording ", StringComparison.Ordinal))
        {
            // The subtitle is the first seven words of the first sentence, or empty if there is
            // none.
            var env = sentences.Count > 0 ? string.Join(" ", sentences[0].Words.Select(w => w.Text).Take(7)) : "";
            found.Add(new Idea
            {
                Id = "title", At = 0, End = 3.5, Kind = IdeaKind.Title, Title = $"Open with a title: “{name}”",
                Why = "A title in the first seconds tells people what they're about to see.",
                Actions = Json([new JsonObject { ["type"] = "screen", ["id"] = "title", ["start"] = 0, ["duration"] = 3.5, ["placement"] = "freeze",
                    ["data"] = new JsonObject { ["kicker"] = "In this video", ["title"] = name, ["sub"] = TrimPunctuation(env) } }]),
            });
        }

        // Local ideas and sentences are swapped together so FindMore never sees sentences from one
        // pass with ideas from another.
        lock (gate)
        {
            local = found;
            this.sentences = sentences;
        }
        Publish();
        // After the instant part: the names said aloud, looked for on screen — a newer pass cancels this one.
        _ = FindHighlightsAsync(words, sentences);
    }

    /// <summary>
    /// Serialises the action objects as a compact JSON array string for Idea.Actions.
    /// </summary>
    private static string Json(IEnumerable<JsonObject> actions) => new JsonArray(actions.Select(a => (JsonNode)a).ToArray()).ToJsonString();

    // Trims punctuation (including curly quotes, brackets, etc.) from both ends,
    // without stripping anything between — e.g. "“$1,000,000”," → "$1,000,000".
    // With keepPercentAndDollar, "%" and "$" stay where they are.
    private static string TrimPunctuation(string s, bool keepPercentAndDollar = false)
    {
        // Removes characters char.IsPunctuation accepts; with keepPercentAndDollar, % and $ are
        // spared.
        bool strip(char c) => char.IsPunctuation(c) && (!keepPercentAndDollar || (c != '%' && c != '$'));
        var a = 0;
        var b = s.Length;
        while (a < b && strip(s[a])) a++;
        while (b > a && strip(s[b - 1])) b--;
        // Only the ends are trimmed; an all-punctuation string returns empty.
        return s[a..b];
    }

    /// <summary>
    /// Finds capitalised names in speech, asks the host to read the screen at each one's time, and
    /// adds an outline idea for each name found on screen.
    /// </summary>
    private async Task FindHighlightsAsync(List<Word> words, List<Sentence> sentences)
    {
        // Sentence openings aren't proper names, unless they carry on a run of capitalised words.
        var openers = sentences.Select(s => s.Words[0].Source).ToHashSet();
        // Capitalised words that are never names on their own.
        var common = new HashSet<string> { "I", "I'm", "I'll", "OK", "Okay", "So", "And", "The", "This", "That", "Now", "Then", "Here", "We", "You" };
        var candidates = new List<Word>();
        var names = new HashSet<string>();
        var phrase = new List<Word>();
        // Closes the current run and keeps it as a candidate unless under four characters, a
        // common word, or a repeat in any case.
        void Flush()
        {
            var current = phrase;
            phrase = [];
            if (current.Count == 0) return;
            var text = string.Join(" ", current.Select(w => TrimPunctuation(w.Text)));
            if (text.Length < 4 || common.Contains(text) || !names.Add(text.ToLowerInvariant())) return;
            // The candidate keeps the first word's timing with the whole run as text, so "Visual
            // Studio Code" is timed at "Visual".
            candidates.Add(current[0] with { Text = text });
        }
        foreach (var w in words)
        {
            var txt = TrimPunctuation(w.Text);
            var isCaps = txt.Length > 0 && char.IsUpper(txt[0]) && !common.Contains(txt);
            // A capitalised word joins a run already open, or starts one when it doesn't open a
            // sentence.
            if (isCaps && (phrase.Count > 0 || !openers.Contains(w.Source)))
            {
                // Words joined by a gap under 0.5 s stay one name; a word ending in punctuation
                // closes the run right after it.
                if (phrase.Count == 0 || w.Start - phrase[^1].End < 0.5)
                {
                    phrase.Add(w);
                    if (w.Text.Length > 0 && char.IsPunctuation(w.Text[^1])) Flush();
                    continue;
                }
            }
            // A lowercase word or long gap ends the run; a non-opening capital can start a new one
            // at once.
            Flush();
            if (isCaps && !openers.Contains(w.Source)) phrase = [w];
        }
        Flush();
        // At most six names are read per pass. readCandidates remembers a name with its time
        // across passes once it has been read, so a spot already read is not read again.
        var asked = candidates.Take(6)
            .Where(c => { lock (gate) return !readCandidates.Contains(c.Text + c.Source.ToString(CultureInfo.InvariantCulture)); })
            .ToList();
        // Nothing new to read keeps the previous pass running.
        if (asked.Count == 0) return;
        // Cancels any earlier pass so only the newest sentences are looked up.
        var cts = new CancellationTokenSource();
        lock (gate) { highlightRun?.Cancel(); highlightRun = cts; }
        try
        {
            foreach (var w in asked)
            {
                // Stops between reads once a newer pass or Stop has cancelled this one.
                cts.Token.ThrowIfCancellationRequested();
                var target = TrimPunctuation(w.Text).ToLowerInvariant();
                // The screen is read at the name's source time on the input clock.
                var read = await host.ReadScreenTextAsync(w.Source, cts.Token);
                // Marked read even when no match comes back, so that spot is not asked about
                // again.
                lock (gate) readCandidates.Add(w.Text + w.Source.ToString(CultureInfo.InvariantCulture));
                // A box matches when it contains the name and is at most 24 characters longer, so
                // a long paragraph mentioning it does not.
                if (read
                        .Where(b => b.Text.ToLowerInvariant().Contains(target) && b.Text.Length <= target.Length + 24)
                        .Cast<ScreenText?>().FirstOrDefault() is not { } hit) continue;
                // Negative insets grow the box slightly around the text.
                var href = hit.Box.Inset(-0.008, -0.008);
                var idea = new Idea
                {
                    Id = $"box-{(int)(w.Source * 10)}",
                    At = Math.Max(0, w.Start - 0.15),
                    End = w.Start + 2.6,
                    Kind = IdeaKind.Highlight,
                    Title = $"Box “{TrimPunctuation(w.Text)}” on screen as you say it",
                    Why = $"You say “{TrimPunctuation(w.Text)}” and it's right there on screen — let's point at it.",
                    Actions = Json([new JsonObject { ["type"] = "outline", ["start"] = Math.Max(0, w.Start - 0.15), ["end"] = w.Start + 2.6, ["rect"] = new JsonArray(href.MinX, href.MinY, href.Width, href.Height) }]),
                };
                // Replaces any idea with the same id so a repeated name at one time shows one box.
                lock (gate)
                {
                    highlights.RemoveAll(h => h.Id == idea.Id);
                    highlights.Add(idea);
                }
                // Publishes after each hit so boxes appear one by one.
                Publish();
            }
        }
        catch (OperationCanceledException) { }
    }

    // ====== Dream layer: Claude, when you ask ======

    /// <summary>Has Claude suggest editing moves for what's been said so far.</summary>
    public void FindMore()
    {
        List<Sentence> snapshot;
        // Takes the sentences under the lock; Refresh replaces the list rather than changing it,
        // so the snapshot stays stable.
        lock (gate) snapshot = sentences;
        Dream(snapshot);
    }

    /// <summary>
    /// Detaches the Claude run before cancelling it so the Dream task's finally won't clear a newer
    /// run; the highlight pass is cancelled too.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? run;
        lock (gate) (run, dreamRun) = (dreamRun, null);
        run?.Cancel();
        highlightRun?.Cancel();
    }

    private bool DreamAllowed(List<Sentence> sentences)
    {
        // Needs at least four sentences and a host that allows AI.
        if (sentences.Count < 4 || !host.CanDream) return false;
        // Ask again only once the transcript has changed noticeably since the last answer.
        return aiFor == null || !int.TryParse(aiFor, out var prior) || Math.Abs(prior - sentences.Count) > Math.Max(2, prior / 5);
    }

    /// <summary>
    /// The persisted shape of ideas.json.
    /// </summary>
    private sealed class Saved
    {
        public List<Idea> Ai { get; set; } = [];
        public string? AiFor { get; set; }
        public List<string> Used { get; set; } = [];
        public List<string> Skipped { get; set; } = [];
    }

    /// <summary>
    /// Returns the value only when it is a JSON string; numbers or missing keys give null.
    /// </summary>
    private static string? Str(JsonObject o, string key) => (o[key] as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null;

    /// <summary>
    /// Builds a prompt from sentences, clicks, typing and local ideas, sends it on a background
    /// task, and replaces the AI layer with the parsed reply.
    /// </summary>
    private void Dream(List<Sentence> sentences)
    {
        if (Dreaming || !DreamAllowed(sentences)) return;
        var map = host.Map;
        var said = string.Join("\n", sentences.Select(s => "[" + F(s.Start, "0.0") + "s] " + s.Text));
        // The sentence count this reply answers, stored as aiFor.
        var key = sentences.Count.ToString(CultureInfo.InvariantCulture);
        string prior;
        // Local idea titles go into the prompt so Claude avoids repeating them.
        lock (gate) prior = string.Join("\n", local.Select(i => "- " + Clock(i.At) + " " + i.Title));
        var clicks = string.Join(", ", host.Input.Clicks.Select(c => map.ToOutput(c.T)).Where(t => t != null).Select(t => F(t!.Value, "0.0")));
        // Typing times are rounded to whole seconds, deduplicated and sorted numerically.
        var typing = string.Join(", ", (host.Input.Keys ?? []).Select(k => map.ToOutput(k.T)).Where(t => t != null).Select(t => F(t!.Value, "0")).Distinct().OrderBy(t => double.Parse(t, CultureInfo.InvariantCulture)));
        var prompt = $"A screen recording, {(int)host.Duration} seconds long. What's said, with output times:\r\n{said}\r\n\r\nClicks at: {(clicks.Length == 0 ? "none" : clicks)}\r\nTyping around: {typing}\r\nIdeas already suggested (don't repeat these):\r\n{(prior.Length == 0 ? "none" : prior)}\r\n\r\nSuggest 3 to 5 edits that would make this video badass — what a top editor would do to make it feel cut by a pro. Think in\r\nediting craft, not decoration: a hook in the first 3 seconds, pacing (speed through the waiting, cut the hesitation), the\r\naha moment landing with a coordinated punch-in + sound + words on screen, an explainer animation where a process is walked\r\nthrough (one composed panel whose rows appear on their words), chapter beats for a long walkthrough, an ending that lands.\r\nEach must be tied to a specific moment in what's said.\r\nReply with JSON only: [{{\"at\": seconds, \"end\": seconds, \"title\": \"what you'll make, max 8 words\", \"why\": \"one friendly sentence to\r\nthe creator quoting their words, max 22 words\", \"request\": \"a precise instruction for the editing copilot to make it at that moment\"}}]";

        // Set before the task starts so CanDream turns false and a second FindMore returns early.
        Dreaming = true;
        var run = new CancellationTokenSource();
        lock (gate) dreamRun = run;
        Changed?.Invoke();

        Task.Run(async () =>
        {
            try
            {
                var text = await AiFeature.WithValueAsync("ideas", () => host.Claude.SendAsync(
                                 "You are Director, a brilliant video editor working alongside the creator inside Alletra. You suggest edits.",
                                 [ClaudeContent.Text(prompt)], "claude-sonnet-5-5", 2000, "mazoIdeas", run.Token));
                // A reply that arrives after Stop is dropped.
                if (run.IsCancellationRequested) return;
                // Takes the text from the first [ to the last ], so prose around the JSON is
                // ignored.
                var start = text.IndexOf('[');
                var end = text.LastIndexOf(']');
                if (start < 0 || end < start || JsonNode.Parse(text[start..(end + 1)]) is not JsonArray array) return;
                var made = new List<Idea>();
                // At most five ideas; an entry without a numeric at, a title or a request is
                // skipped.
                foreach (var node in array.OfType<JsonObject>().Take(5))
                {
                    if (CopilotActions.Num(node, "at") is not { } at) continue;
                    if (Str(node, "title") is not { } title || Str(node, "request") is not { } request) continue;
                    // A stable numeric id: string.GetHashCode is randomized per process, so the used/skipped ledger
                    // would never match the same reply across sessions.
                    var stableKey = title.EnumerateRunes().Aggregate(0, (acc, r) => acc * 31 + r.Value & 0xffff);
                    made.Add(new Idea { Id = $"ai-{(int)(at * 10)}-{stableKey}", At = at, End = CopilotActions.Num(node, "end"),
                        Kind = IdeaKind.Ai, Title = title, Why = Str(node, "why") ?? "", Request = request });
                }
                // A new reply replaces all earlier AI ideas.
                lock (gate) { ai = made; aiFor = key; }
                Save();
                Publish();
            }
            catch (Exception e) when (e is not OutOfMemoryException) { }
            finally
            {
                lock (gate)
                {
                    // Clears dreamRun only if it still holds this run.
                    if (dreamRun == run) dreamRun = null;
                }
                run.Dispose();
                // Cleared in finally so the flag resets on success, failure or cancellation, then
                // listeners are told.
                Dreaming = false;
                Changed?.Invoke();
            }
        });
    }
}
