using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// Encoded pure rules over film source.
/// Every method is pure: directionJson / ownMoves / carried arrive as
/// arguments — nothing reads machine state. Each returns findings; a
/// caller maps those to (field, message) however it presents them.
public static class FilmRulesCore
{
    static string Inv(double v, string f = "0") => v.ToString(f, CultureInfo.InvariantCulture);

    static readonly HashSet<string> DefaultBackgrounds =
        new() { "aurora", "horizon", "spotlight", "beam", "mesh", "light" };
    static readonly string[] HouseMoves = { "stomp", "build", "words", "apple", "lines", "highlight", "bars", "slam" };
    static readonly string[] BannedVocabulary = { "stomp", "word build", "word-build", "blur rise", "blur-rise",
        "highlight bar", "masked line" };
    static readonly HashSet<string> ContinuityKinds = new() { "whip", "through", "reveal" };

    /// The direction JSON parsed as an object, or an empty object when
    /// the text holds no braces, is unparseable, or is not an object.
    /// Slice from the first "{" to the last "}" before parsing, so a
    /// fenced block or prose around the JSON is tolerated.
    public static JsonObject Language(string directionJson)
    {
        // The last "}" may lie beyond the first object, so trailing text holding a brace makes the
        // parse fail and return an empty object.
        var a = directionJson.IndexOf('{');
        var b = directionJson.LastIndexOf('}');
        if (a < 0 || b <= a) return new JsonObject();
        try
        {
            return JsonNode.Parse(directionJson[a..(b + 1)]) as JsonObject ?? new JsonObject();
        }
        catch (JsonException) { return new JsonObject(); }
    }

    /// Names declared under stage.backgrounds, lower-cased —
    /// what a type-beat scene's stage tag must name. Empty when the
    /// language declares no stage.
    public static List<string> StageNames(JsonObject lang)
        => (((lang["stage"] as JsonObject)?["backgrounds"]) as JsonArray)?
               .OfType<JsonObject>()
               .Select(o => o["name"]?.ToString()?.ToLowerInvariant())
               .OfType<string>()
               .ToList()
           ?? new List<string>();

    /// Type-beat backgrounds come out of the motion language — the
    /// runtime aliases none of them to anything. `all` is the film's
    /// scenes (each: Id/Dur/Bg/Stage/Board/Skip); `stageNames` the
    /// names under stage.backgrounds (StageNames of the parsed language).
    public static List<string> TypeBeatRules(IReadOnlyList<RuleScene> all, string direction,
        IReadOnlyList<string> stageNames)
    {
        var issues = new List<string>();
        var dir = direction.ToLowerInvariant();
        // Less than ~0.6s cannot be read, and a board scene carries the picture.
        var beats = all.Where(s => !RuleScene.IsSkip(s.Id) && !s.Board && s.Dur >= 0.6).ToList();
        // A default background is excused when the direction text mentions it; the match is a
        // plain substring test on the lower-cased direction.
        var defaults = beats.Where(b => DefaultBackgrounds.Contains(b.Bg) && b.Stage.Length == 0
                                        && !dir.Contains(b.Bg, StringComparison.Ordinal)).ToList();
        if (defaults.Count > 0)
            issues.Add("type beats on the runtime's default backgrounds ("
                + string.Join(", ", defaults.Select(b => $"{b.Id}: bg {b.Bg}"))
                + ") — this film's backgrounds come from its motion language (boards/direction.json \"stage\"): bg: \"none\" and build the named background yourself, tagged stage: \"<name>\"");
        // Untagged beats already reported as default backgrounds are left out here, so each scene
        // is named in only one of these two findings.
        var untagged = beats.Where(b => b.Stage.Length == 0 && !DefaultBackgrounds.Contains(b.Bg)).ToList();
        if (untagged.Count > 0)
            issues.Add("type-beat scenes without a stage tag: "
                + string.Join(", ", untagged.Select(b => b.Id))
                + " — add stage: \"<background name from direction.json stage.backgrounds>\" to each M.scene({ … })");
        // With no declared stage names, every stage tag is accepted rather than flagged as
        // unknown.
        if (stageNames.Count > 0)
        {
            var bad = beats.Where(b => b.Stage.Length > 0
                                       && !stageNames.Contains(b.Stage.ToLowerInvariant())).ToList();
            if (bad.Count > 0)
                issues.Add("stage tags not in the motion language ("
                    + string.Join(", ", bad.Select(b => $"{b.Id}: {b.Stage}"))
                    + ") — use: " + string.Join(", ", stageNames));
        }
        // Fewer than three beats never trigger the variety check, since one or two beats cannot
        // spread across families.
        if (beats.Count >= 3)
        {
            var counts = new Dictionary<string, int>();
            foreach (var b in beats)
            {
                // An untagged beat counts under its raw bg with a "bg " prefix, so it never merges
                // with a stage tag of the same name.
                var key = b.Stage.Length == 0 ? "bg " + b.Bg : b.Stage.ToLowerInvariant();
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
            // Ties between equally common backgrounds resolve by ordinal key order, so the same
            // scenes always report the same family.
            var top = counts.OrderByDescending(f => f.Value).ThenBy(f => f.Key, StringComparer.Ordinal).First();
            // The check is strictly more than 40%: with 5 beats, 2 on one family (0.4 × 5 = 2)
            // passes and 3 is flagged.
            if (top.Value > 0.4 * beats.Count)
                issues.Add($"“{top.Key}” is the background of {top.Value} of {beats.Count} type beats — no single background family on more than 40% of them; vary across the motion language's stage backgrounds");
        }
        return issues;
    }

    /// The signature move — "signature" names one motion beat
    /// this film builds — happens exactly once, in a scene carrying a
    /// signature tag. `all` is the film's scenes (Id/Skip/Signature);
    /// `testCut` = the deliberately broken preview cut, which yields no
    /// findings. A missing or nameless signature yields no findings.
    public static List<string> SignatureRule(IReadOnlyList<RuleScene> all, JsonObject lang, bool testCut)
    {
        var name = ((lang["signature"] as JsonObject)?["name"])?.ToString();
        // The test cut returns before tagged scenes are counted, so it never reports on the
        // signature.
        if (testCut || string.IsNullOrEmpty(name)) return new();
        var tagged = all.Where(s => !RuleScene.IsSkip(s.Id) && s.Signature.Length > 0).ToList();
        return tagged.Count == 1
            ? new()
            : new()
            {
                $"the signature move “{name}” must happen exactly once, in a scene tagged signature: \"{name}\" (now {tagged.Count} tagged: {string.Join(", ", tagged.Select(s => s.Id))})",
            };
    }

    /// Side claims — at least half the plan's claims must be real
    /// lockups (beside >= 1.2). The reported list is the non-lockup ids.
    public static List<string> ClaimRule(JsonArray? places)
    {
        if (places == null || places.Count == 0) return new();
        var lockups = places.Where(p => Beside(p) >= 1.2).ToList();
        // Exactly half counts as enough: 2 lockups out of 4 claims passes, and 1 out of 3 fails.
        if (lockups.Count * 2 >= places.Count) return new();
        // Claims without an id still count against the total but are left out of the list of ids
        // to move.
        var bad = places.Where(p => Beside(p) < 1.2).Select(p => (p as JsonObject)?["id"]?.ToString()).OfType<string>();
        return new()
        {
            $"only {lockups.Count} of {places.Count} feature claims sit beside their UI — at least half must be lockups beside the board on its planned side while the UI plays (not separate title cards); move these: " + string.Join(", ", bad),
        };
    }

    /// <summary>
    /// A missing, non-numeric or non-object beside value reads as 0, which makes that claim a
    /// non-lockup.
    /// </summary>
    internal static double Beside(JsonNode? p) => p is JsonObject o && o["beside"] is JsonValue v && v.TryGetValue(out double d) ? d : 0;

    /// House type-move reuse, brand-language gate, and cross-run repeat
    /// detection. `code` is the film source;
    /// `languageFileHasContent` whether direction.json exists with text;
    /// `ownMoves` the brand's sanctioned stock exceptions; `stompFlag`
    /// whether stomp is pinned as allowed; `history` the last films'
    /// typeMotion blocks in order (empty in tests).
    public static List<string> TypeMotionRules(string code, JsonObject lang, bool languageFileHasContent,
        IReadOnlySet<string> ownMoves, bool stompFlag, IReadOnlyList<(string Name, JsonObject Motion)> history)
    {
        var issues = new List<string>();
        // Only a call form is matched, meaning M.fx.name followed by optional whitespace and "(",
        // so a bare mention of a move does not count.
        var used = HouseMoves.Where(h => !ownMoves.Contains(h))
            .Where(h => Regex.IsMatch(code, @"M\.fx\." + h + @"\s*\(")).ToList();
        if (used.Count > 0)
            issues.Add("stock house type moves in film.js (" + string.Join(", ", used.Select(u => "M.fx." + u))
                + ") — every film shares them (stomp, word builds, blur rises, masked lines, highlight bars); author THIS film's type animations from direction.json's typeMotion system (its own entries, exits, emphasis and rhythm) instead");
        if (lang["typeMotion"] is JsonObject tm)
        {
            var vocab = ((tm["vocabulary"] as JsonArray)?.Select(x => x?.ToString()?.ToLowerInvariant() ?? "")
                .Where(x => x.Length > 0)) ?? Array.Empty<string>();
            var vocabSet = vocab.ToHashSet();
            // A vocabulary entry counts when it contains a banned phrase anywhere, so "big stomp
            // drop" matches "stomp"; a pinned stomp flag excuses only entries that contain stomp.
            var reused = vocabSet.Where(v => BannedVocabulary.Any(b => v.Contains(b, StringComparison.Ordinal))
                && !Owns(v, ownMoves) && (!stompFlag || !v.Contains("stomp", StringComparison.Ordinal))).ToList();
            if (reused.Count > 0)
                issues.Add("the typeMotion vocabulary reuses the house moves ("
                    + string.Join(", ", reused.OrderBy(x => x, StringComparer.Ordinal))
                    + ") — invent this brand's own");
            // Any of the last three films sharing half or more of the
            // combined vocabulary counts as a repeat.
            foreach (var (name, motion) in history.TakeLast(3))
            {
                var prev = ((motion["vocabulary"] as JsonArray)?.Select(x => x?.ToString()?.ToLowerInvariant() ?? "")
                    .Where(x => x.Length > 0)) ?? Array.Empty<string>();
                var prevSet = prev.ToHashSet();
                // An empty vocabulary on either side skips the comparison, which also avoids
                // dividing by an empty union.
                if (prevSet.Count == 0 || vocabSet.Count == 0) continue;
                // This is the Jaccard share: 3 shared out of 6 distinct entries gives 0.5, which
                // is flagged.
                var overlap = (double)vocabSet.Intersect(prevSet).Count() / vocabSet.Union(prevSet).Count();
                if (overlap >= 0.5)
                    issues.Add($"the type motion repeats {(name.Length == 0 ? "another" : name)}'s film ({Inv(overlap * 100, "0")}% the same vocabulary) — vary it");
            }
        }
        else if (languageFileHasContent)
            issues.Add("boards/direction.json has no typeMotion system — the film's kinetic type must come from one (entries, exits, emphasis, rhythm, easing, scale range, vocabulary)");
        return issues;
    }

    /// Is a vocabulary move one of the brand's sanctioned stock
    /// exceptions?
    public static bool Owns(string vocabulary, IReadOnlySet<string> moves)
        => BrandLock.Owns(vocabulary, new HashSet<string>(moves));

    /// Concept shots the plan promises must appear in the film
    /// (plan is null when there is no plan).
    public static List<string> ConceptRule(DesignPlan? plan, string code)
    {
        if (plan == null) return new();
        var missing = plan.Shots
            .Where(s => (s.Kind ?? "") == "concept").Select(s => s.Id)
            .Where(id => !code.Contains("\"" + id + "\"", StringComparison.Ordinal)
                         && !code.Contains("'" + id + "'", StringComparison.Ordinal))
            .ToList();
        return missing.Count == 0
            ? new()
            : new()
            {
                "concept visuals planned but not in the film: " + string.Join(", ", missing)
                + " — animate them (M.board) with real motion on their lines",
            };
    }

    /// Continuity rules — most scene changes carry something across
    /// (a shared element flies, an object becomes the next scene), and
    /// no more than three plain cuts in a row. `transitions` is the
    /// film's per-change kinds (index i is the change into scene i);
    /// `carried` holds the scene indexes entered with a carry;
    /// `testCut` = the deliberately broken test cut.
    public static List<string> ContinuityRules(IReadOnlyList<RuleScene> all,
        IReadOnlyList<string> transitions, ISet<int> carried, bool testCut)
    {
        // (scene id, carried?, plain cut?) for each scene entered by a change.
        var changes = new List<(string Id, bool Carried, bool Cut)>();
        // Scene 0 is entered by no change, so the walk starts at 1; index i of transitions
        // describes the change into scene i.
        for (var i = 1; i < Math.Max(1, all.Count); i++)
        {
            // A transitions list shorter than the scene list ends the walk early, and the
            // remaining scenes are not judged.
            if (i >= transitions.Count) break;
            // A change touching a skip scene on either side is left out of both the carry count
            // and the cut runs.
            if (RuleScene.IsSkip(all[i].Id) || RuleScene.IsSkip(all[i - 1].Id)) continue;
            // A carry into scene i counts even when its transition kind is a plain cut.
            var entered = carried.Contains(i) || ContinuityKinds.Contains(transitions[i]);
            // Only an uncarried change whose kind is exactly "cut" counts as plain; other unknown
            // kinds neither carry nor extend a run.
            changes.Add((all[i].Id, entered, !entered && transitions[i] == "cut"));
        }
        if (changes.Count == 0) return new();
        var issues = new List<string>();
        var carriedCount = changes.Count(c => c.Carried);
        // The required carries are capped at the change count, so a film with one change needs
        // only one. Example: 8 or more changes need 3, fewer need 2, and the test cut needs 1.
        var required = Math.Min(changes.Count, testCut ? 1 : changes.Count >= 8 ? 3 : 2);
        if (carriedCount < required)
            issues.Add($"only {carriedCount} of {changes.Count} scene changes carry anything across the cut — make ≥ {required} continuity transitions: M.carry({{ fromScene, from, toScene: s, to }}) (a shared element flies and morphs into its place in the next scene — e.g. a card growing into its page, a menu choice becoming the next screen), M.cut.reveal / M.cut.through / M.cut.whip");
        var run = new List<string>();
        var longest = new List<string>();
        foreach (var c in changes)
        {
            // Any non-plain change resets the run; a fresh list is made so that longest, which
            // holds a copy, is never altered by later appends.
            if (!c.Cut) { run = new(); continue; }
            run.Add(c.Id);
            if (run.Count > longest.Count) longest = run.ToList();
        }
        // Four plain cuts in a row are flagged; three are allowed.
        if (longest.Count > 3)
            issues.Add($"{longest.Count} plain cuts in a row (into {string.Join(", ", longest)}) — no more than 3: carry an object across one of them (M.carry / M.cut.reveal / M.cut.through / M.cut.whip)");
        return issues;
    }
}
