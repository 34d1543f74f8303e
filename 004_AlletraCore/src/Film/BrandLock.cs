/*
 * Manages per-brand locks, each kept as a folder under Root. Derive turns facts measured from an
 * approved film into a BrandLockData plus direction JSON and markdown; those facts come from its
 * code via ReadCode, its rendered page via PageJs and ParsePageFacts, and its frames via Pixels.
 * All, Find and ForComposition locate locks by folder key or brand name, and Mark writes
 * brand-lock.json into a composition so later calls find the lock it used. PrepareDesk,
 * PrepareFilmDesk and InstallApprovedBoards copy a lock's files into a composition and return
 * brief text built by BriefText and ApprovedBoardsText. FilmRules checks a film's code against the
 * lock, while MatchBeats, GoldVerdict and CompareGold compare a new film with the approved one.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// <summary>
/// The brand's locked look — built from a kept cut, then reused by every later film for that brand, so the next
/// film starts from the approved film as its target.
///
/// A lock is a folder with <c>lock.json</c>, <c>direction.json/.md</c>, the approved film's stills and its source — facts
/// read off the approved cut (fonts, colours, stage, the effects it uses, and the colour families of its frames) stated as rules.
/// </summary>
public static class BrandLock
{
    /// <summary>
    /// Set through the Root setter; when non-null it wins over the environment variable and the
    /// default folder.
    /// </summary>
    private static string? rootOverride;

    /// <summary>
    /// Gates Find and ForComposition: with the flag off both return null, so no brief or
    /// composition ever gets a lock.
    /// </summary>
    public static bool On => DirectorFlags.ShowcaseBrandLock;

    /// <summary>Where brand locks live: the override if set, else ALLETRA_BRAND_LOCKS, else the local application data
    /// folder (Alletra/brand-locks).</summary>
    public static string Root
    {
        // Each read resolves the folder again and tries to create it, so a changed environment
        // variable or override takes effect on the next access.
        get
        {
            var env = Environment.GetEnvironmentVariable("ALLETRA_BRAND_LOCKS");
            // An empty environment variable counts as unset and falls through to the default
            // folder.
            var dir = rootOverride ?? (string.IsNullOrEmpty(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alletra", "brand-locks")
                : env);
            // Creation failures are swallowed and the path is returned anyway; callers such as All
            // then simply see no folder.
            try { Directory.CreateDirectory(dir); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return dir;
        }
        set => rootOverride = value;
    }

    public static string Norm(string s)
    {
        var d = s.ToLowerInvariant().Trim();
        // The regex runs after lower-casing, so an upper-case scheme is removed too.
        d = Regex.Replace(d, "^https?://", "");
        d = Regex.Replace(d, "^www\\.", "");
        var slash = d.IndexOf('/');
        if (slash >= 0) d = d[..slash];
        return new string(d.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.').ToArray());
    }

    /// <summary>
    /// Folder-name form of a brand: dots become hyphens, so a normalised site "site.io" keys as
    /// "site-io".
    /// </summary>
    public static string Key(string brand) => Norm(brand).Replace('.', '-');

    /// <summary>
    /// Loads every lock under Root. A lock is any subfolder whose lock.json deserialises, and its
    /// key is the folder name, not the stored brand.
    /// </summary>
    public static List<ResolvedLock> All()
    {
        var list = new List<ResolvedLock>();
        if (!Directory.Exists(Root)) return list;
        foreach (var d in Directory.GetDirectories(Root))
        {
            // Folders whose name starts with a dot are skipped, so hidden working folders never
            // count as locks.
            if (Path.GetFileName(d).StartsWith('.')) continue;
            // A folder with a missing, unreadable or malformed lock.json is skipped rather than
            // failing the whole listing.
            try
            {
                var data = JsonSerializer.Deserialize<BrandLockData>(File.ReadAllText(Path.Combine(d, "lock.json")), Json);
                if (data != null) list.Add(new ResolvedLock(data, d, Path.GetFileName(d)));
            }
            catch (IOException) { }
            catch (JsonException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Ordinal key order makes the listing, and so the first match in Find, the same on every
        // machine.
        return list.OrderBy(r => r.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>Find the brand's lock by name or website (normalised, aliases included).</summary>
    public static ResolvedLock? Find(string product, string website = "")
    {
        if (!On) return null;
        // The wanted names are the normalised product, the normalised website and the website's
        // first dot-separated label. Anything of one character or less, including an empty
        // website, is dropped so it cannot match by accident.
        var wanted = new HashSet<string>(new[] { Norm(product), Norm(website), Norm(website).Split('.')[0] }.Where(n => n.Length > 1));
        foreach (var r in All())
        {
            // Each lock offers its brand, aliases, website and the website's first label, all
            // normalised the same way. So a brief naming "site.io" or just "site" finds a lock
            // whose website is "site.io".
            var site = Norm(r.Lock.Website);
            var names = new HashSet<string>(
                new[] { r.Lock.Brand }.Concat(r.Lock.Aliases).Select(Norm)
                    .Concat(new[] { site, site.Split('.')[0] }).Where(n => n.Length > 1));
            // The first lock in key order that shares any name wins; later matches are not
            // considered.
            if (names.Overlaps(wanted)) return r;
        }
        return null;
    }

    /// <summary>The lock this film should reuse: none for a fresh look, whose own direction replaces the brand's.</summary>
    public static ResolvedLock? Find(FilmBrief b) => b.FreshLook ? null : Find(b.Product, b.Url);

    /// <summary>
    /// Resolves the lock recorded on a composition by Mark: it reads the key from brand-lock.json
    /// and looks it up among the current locks, so a lock folder removed by Clear makes this return
    /// null.
    /// </summary>
    public static ResolvedLock? ForComposition(string dir)
    {
        if (!On) return null;
        try
        {
            // A missing "key" property gives null, and a file that can't be read or parsed is
            // treated as having no lock.
            var k = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "brand-lock.json")))?["key"]?.GetValue<string>();
            return k == null ? null : All().FirstOrDefault(r => r.Key == k);
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Record on the composition that it used a lock.</summary>
    public static void Mark(string dir, ResolvedLock r)
    {
        // The key is what ForComposition reads back; brand and source are stored alongside it.
        var doc = new JsonObject { ["brand"] = r.Lock.Brand, ["key"] = r.Key, ["source"] = r.Lock.Source };
        // Write failures are swallowed, so a composition can stay unmarked without any error
        // reaching the caller.
        try { File.WriteAllText(Path.Combine(dir, "brand-lock.json"), doc.ToJsonString(Json)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Removes the lock's whole folder recursively; on failure it stays in place and no error is
    /// raised.
    /// </summary>
    public static void Clear(ResolvedLock r)
    {
        try { Directory.Delete(r.Folder, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the file's text, or an empty string when it can't be read, so callers cannot tell a
    /// missing file from an empty one.
    /// </summary>
    public static string Read(ResolvedLock r, string file)
    {
        try { return File.ReadAllText(Path.Combine(r.Folder, file)); }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Lists the names of png, jpg and jpeg files in one subfolder of the lock, with the extension
    /// matched in any case and the names sorted ordinally. A missing subfolder yields an empty
    /// list.
    /// </summary>
    public static List<string> Files(ResolvedLock r, string sub)
    {
        var dir = Path.Combine(r.Folder, sub);
        if (!Directory.Exists(dir)) return new List<string>();
        return Directory.GetFiles(dir).Where(f => new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(f => Path.GetFileName(f)).OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    private static string Names(IEnumerable<string> paths, string prefix) =>
        string.Join(", ", paths.Select(p => $"{prefix}{Path.GetFileName(p)}"));

    /// <summary>The brief block for the Makers — the locked look, its rules, and the lock's files to match.
    /// <paramref name="desk"/> is the folder the desk docs are read from.</summary>
    public static string BriefText(ResolvedLock r, string desk)
    {
        // Paths in the text are built from desk, the folder the Makers read, rather than from the
        // lock's own folder. That keeps the brief valid after PrepareDesk or PrepareFilmDesk has
        // copied the files there.
        var b = r.Lock;
        var boardStills = Files(r, "boards").Select(f => desk + "/boards/" + Path.GetFileName(f)).ToList();
        var stills = Files(r, "stills").Select(f => desk + "/stills/" + Path.GetFileName(f)).ToList();
        // The source folder's entries, files and subfolders alike, are listed by name only.
        var sources = Directory.Exists(Path.Combine(r.Folder, "source"))
            ? Directory.GetFileSystemEntries(Path.Combine(r.Folder, "source")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList()!
            : new List<string>();
        // Board contract scripts sit at the lock's top level as shot-*.js and are named in the
        // brief as desk-relative paths.
        var manifested = Directory.GetFiles(r.Folder).Select(Path.GetFileName)
            .Where(n => n!.StartsWith("shot-", StringComparison.Ordinal) && n!.EndsWith(".js", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        // approved and comps come back empty when their files are absent, and their lines are then
        // left out of the brief.
        var approved = ApprovedBoards(r);
        var comps = Components(r);
        var sb = new StringBuilder();
        // The header and instructions always appear; each later line is added only when its list
        // is non-empty or its file exists.
        sb.Append($"# LOCKED BRAND LOOK — {b.Brand} (approved; locked from {b.Source})\n");
        sb.Append($"This brand has an APPROVED look. REUSE it — do not invent a new motion language, type system, stage or palette, and do not \"vary from the previous film\": the approved film IS the target, and the new film is compared with it side by side (gold check: branding, type energy, screens, composition, wow — it must be at least as good on every one). Approved boards are THE screens: never re-design an approved screen; new boards only where none fits, and then in the locked system.\n");
        sb.Append($"LOOK: {b.Look}\nTYPE SYSTEM: {b.TypeSystem}\nSTAGE: {b.Stage}\nPALETTE: {b.Palette}\nLOGO: {b.Logo}\n");
        if (b.HouseMoves.Count > 0) sb.Append("THIS BRAND'S OWN TYPE MOVES (the approved film uses them — allowed, and the stock-effects ban does NOT apply to them): " + string.Join(", ", b.HouseMoves.Select(m => "M.fx." + m)) + "\n");
        if (b.Expect.Count > 0) sb.Append("SIGNATURE (must appear, as the approved film uses it): " + string.Join("; ", b.Expect) + "\n");
        if (b.BannedColors.Count > 0) sb.Append("NEVER USE THESE COLOURS (the approved film never does) — type, highlights, captions, glows, boards: " + string.Join(", ", b.BannedColors) + "\n");
        // The rules heading is always written, even when the lock holds no rules.
        sb.Append("RULES:\n" + string.Join("\n", b.Rules.Select(x => "- " + x)) + "\n");
        sb.Append($"The locked motion language is {desk}/direction.json (+ direction.md).");
        if (manifested.Count > 0) sb.Append(" Approved boards (board contract code): " + string.Join(", ", manifested.Select(s => $"{desk}/{s}")) + ".");
        sb.Append('\n');
        if (boardStills.Count > 0) sb.Append("Approved board key frames: " + string.Join(", ", boardStills) + "\n");
        if (stills.Count > 0) sb.Append("Approved film frames (the look to match): " + string.Join(", ", stills) + "\n");
        if (approved.Count > 0)
            sb.Append("Approved boards compiled as board definitions (already in every film of this brand — animate them with M.board, never re-design them; new boards only for what none of them shows): " + string.Join(", ", approved.Select(b => $"{b.Id} ({b.Title}: {string.Join(" → ", b.States)})")) + ".\n");
        // Component ids come from each object's "id" string. Objects without one are left out of
        // the names but still counted in the total.
        if (comps.Count > 0) sb.Append($"Approved live product UI ({comps.Count} components from the approved film — its real screens rebuilt as exact, animatable HTML; {desk}/ui.js; in the film as M.component(id)): " + string.Join(", ", comps.Select(c => c["id"] is JsonValue v && v.TryGetValue<string>(out var id) ? id : "").Where(id => id.Length > 0)) + ".\n");
        if (sources.Count > 0) sb.Append("Approved board sources (HTML/CSS/JS of approved boards — rebuild them as they are): " + string.Join(", ", sources.Select(s => $"{desk}/source/{s}")) + "\n");
        if (File.Exists(Path.Combine(r.Folder, "approved-film.js"))) sb.Append($"The approved film's code (its type helpers, stage builders and timing): {desk}/approved-film.js\n");
        // Only trailing newlines are trimmed, so the block ends on its last line.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Copies every top-level entry of the lock into to, except lock.json and the film folder.
    /// </summary>
    private static void CopyLock(ResolvedLock r, string to)
    {
        // Replace the previous lock's set wholesale — a stale file from an earlier lock must not survive
        // into a later film's desk.
        try { if (Directory.Exists(to)) Directory.Delete(to, true); }
        catch (IOException) { }
        // CreateDirectory also creates missing parents, such as boards/inputs.
        Directory.CreateDirectory(to);
        foreach (var p in Directory.GetFileSystemEntries(r.Folder))
        {
            var name = Path.GetFileName(p);
            if (name == "lock.json" || name == "film") continue;
            CopyEntry(p, Path.Combine(to, name));
        }
    }

    /// <summary>
    /// Copies a file, or a whole folder tree, overwriting existing files. Each recursive call has
    /// its own try, so a failing entry is skipped while its siblings still copy.
    /// </summary>
    public static void CopyEntry(string from, string to)
    {
        try
        {
            if (Directory.Exists(from))
            {
                Directory.CreateDirectory(to);
                foreach (var p in Directory.GetFileSystemEntries(from)) CopyEntry(p, Path.Combine(to, Path.GetFileName(p)));
            }
            else File.Copy(from, to, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies a single file only when the source exists, deleting the destination first so the copy
    /// replaces it. A missing source leaves any existing destination untouched.
    /// </summary>
    private static void CopyFile(string from, string to)
    {
        try { if (File.Exists(from)) { if (File.Exists(to)) File.Delete(to); File.Copy(from, to); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Copy the lock's desk docs and references into a composition's boards desk, mark the composition, and
    /// return the brief block for it.</summary>
    public static string PrepareDesk(ResolvedLock r, string boards, string composition)
    {
        // The whole lock goes under boards/inputs/lock, replacing what was there. The direction
        // docs and the system CSS, JS and font files are then copied to the desk root, overwriting
        // the desk's own copies.
        CopyLock(r, Path.Combine(boards, "inputs", "lock"));
        foreach (var f in new[] { "direction.json", "direction.md" }.Concat(SystemFiles))
            CopyFile(Path.Combine(r.Folder, f), Path.Combine(boards, f));
        // Marking lets later ForComposition, FilmRules and ApprovedFilm calls on this composition
        // find the same lock.
        Mark(composition, r);
        // The brief refers to files as inputs/lock/…, relative to the boards desk.
        return BriefText(r, "inputs/lock");
    }

    /// <summary>Put the lock's direction.json/.md back at the root desk, after a step that rewrote them for its own look.</summary>
    public static void RestoreDirection(ResolvedLock r, string boards)
    {
        // Only the two direction files are copied back; a file absent from the lock leaves the
        // desk's copy as it is.
        foreach (var f in new[] { "direction.json", "direction.md" })
            CopyFile(Path.Combine(r.Folder, f), Path.Combine(boards, f));
    }

    /// <summary>A film composition's Makers read the lock from the composition's own desk. Docs go in only where missing.</summary>
    public static string PrepareFilmDesk(ResolvedLock r, string composition)
    {
        // The lock copy is made only when its direction.json is absent, so an existing desk copy,
        // edits included, is kept across repeated calls.
        var directionIn = Path.Combine(composition, "boards", "inputs", "lock");
        if (!File.Exists(Path.Combine(directionIn, "direction.json"))) CopyLock(r, directionIn);
        var boards = Path.Combine(composition, "boards");
        // The root direction docs are likewise written only when the desk has no direction.json,
        // whereas PrepareDesk always overwrites them.
        if (!File.Exists(Path.Combine(boards, "direction.json")))
        {
            Directory.CreateDirectory(boards);
            foreach (var f in new[] { "direction.json", "direction.md" })
                if (File.Exists(Path.Combine(r.Folder, f))) CopyFile(Path.Combine(r.Folder, f), Path.Combine(boards, f));
        }
        Mark(composition, r);
        // Paths in this brief are relative to the composition, hence boards/inputs/lock rather
        // than inputs/lock.
        return BriefText(r, "boards/inputs/lock");
    }

    /// <summary>The approved boards' manifest: one definition per approved board.</summary>
    public static List<ApprovedBoard> ApprovedBoards(ResolvedLock r)
    {
        // A missing, unreadable or malformed approved-boards.json, or a JSON null, each give an
        // empty list.
        try { return JsonSerializer.Deserialize<List<ApprovedBoard>>(File.ReadAllText(Path.Combine(r.Folder, "approved-boards.json")), Json) ?? new(); }
        catch (IOException) { return new(); }
        catch (JsonException) { return new(); }
        catch (UnauthorizedAccessException) { return new(); }
    }

    /// <summary>The approved film's live product UI — its real screens rebuilt as animatable HTML. Each becomes
    /// <c>M.component("id")</c> in a film of the brand.</summary>
    public static List<JsonObject> Components(ResolvedLock r) => ReadUi(r.Folder);

    /// <summary>
    /// The default returns an empty list for any folder, so Components stays empty unless a reader
    /// is assigned.
    /// </summary>
    public static Func<string, List<JsonObject>> ReadUi { get; set; } = _ => new();

    /// <summary>
    /// Shared runtime files that PrepareDesk copies from the lock to the desk root, beside the
    /// direction docs.
    /// </summary>
    public static readonly string[] SystemFiles = new[] { "system.css", "system.js", "fonts.css" };

    /// <summary>
    /// Matches names like "03 Pricing table - open.png". Group 1 is the number, group 2 the title
    /// (greedy, so it may hold spaces and hyphens) and group 3 a lower-case state word; only png or
    /// jpg extensions match.
    /// </summary>
    private static readonly Regex BoardStillName = new(@"^(\d+) (.+) - ([a-z]+)\.(png|jpg)$");
    /// <summary>
    /// Matches an r command. Group 1 is the .html file, group 2 a quoted title or group 3 a bare
    /// one, and group 4 the quoted still name.
    /// </summary>
    private static readonly Regex ManifestLine = new(@"\br\s+(\S+\.html)\s+(?:""([^""]*)""|(\S+))\s+""([^""]+)""");
    /// <summary>
    /// Matches a one-line loop "for v in a b; do body; done". Group 1 is the variable, group 2 the
    /// items and group 3 the body without a trailing semicolon.
    /// </summary>
    private static readonly Regex ManifestLoop = new(@"^\s*for\s+(\w+)\s+in\s+([^;]+);\s*do\s+(.*?);?\s*done");

    /// <summary>A board still's number, title and state, read off its file name ("NN Title - state.png").</summary>
    public static (int Number, string Title, string State)? BoardStill(string name)
    {
        // Example: "12 Team view - empty.png" gives (12, "Team view", "empty"), while "12 Team
        // view.png" has no state and gives null. Because the title group is greedy, "1 A - b -
        // c.png" gives title "A - b" and state "c".
        var m = BoardStillName.Match(name);
        if (!m.Success) return null;
        // The pattern guarantees digits, so int.Parse fails only if the number does not fit an
        // int.
        return (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Groups[2].Value, m.Groups[3].Value);
    }

    /// <summary>Render manifests of the approved film: every `r file.html "Title" "still.png"` line of its shell scripts —
    /// inside one-line `for` loops too — mapped from the still's name to the block file and the title. A later line
    /// for the same still wins.</summary>
    public static Dictionary<string, (string Path, string State)> RenderManifest(string source)
    {
        // Keys are still file names. Each value holds the HTML file and the title argument, taken
        // from group 2 when quoted and from group 3 otherwise.
        var byStill = new Dictionary<string, (string Path, string State)>();
        if (!Directory.Exists(source)) return byStill;
        // Only *.sh files at the top level of source are read, and an unreadable script is
        // skipped.
        foreach (var script in Directory.GetFiles(source, "*.sh"))
        {
            string[] lines;
            try { lines = File.ReadAllLines(script); }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            foreach (var line0 in lines)
            {
                // A plain line is scanned as it is; a loop line is replaced by one copy of its
                // body per item.
                var hits = new List<string> { line0 };
                var loop = ManifestLoop.Match(line0);
                if (loop.Success)
                {
                    var v = loop.Groups[1].Value;
                    var body = loop.Groups[3].Value;
                    // Each item replaces "$v" by plain text substitution. So `for s in a b; do r
                    // $s.html "T" "$s.png"; done` yields two lines, one for a.html/a.png and one
                    // for b.html/b.png.
                    hits = loop.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => body.Replace("$" + v, x)).ToList();
                }
                // Assignment by key means a later line or script for the same still overwrites the
                // earlier entry, with script order as Directory.GetFiles returns it.
                foreach (var line in hits)
                    foreach (Match m in ManifestLine.Matches(line))
                        byStill[m.Groups[4].Value] = (m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            }
        }
        return byStill;
    }

    /// <summary>Board cards from the approved film's plan: each shot's claim, motion and why-this-design by
    /// number (## NN).</summary>
    public static Dictionary<int, (string? Claim, string? Motion, string? Why)> ShotCards(string md)
    {
        // Returns the rest of the line after "**Label:**", trimmed, or null when that marker is
        // not on the line. The 5 added to the label length covers the two asterisk pairs and the
        // colon.
        static string? Kv(string label, ref (string line, int i) a)
        {
            var at = a.line.IndexOf("**" + label + ":**", StringComparison.Ordinal);
            if (at < 0) return null;
            var l = a.line;
            var start = at + label.Length + 5;
            return l[start..].Trim();
        }
        var cards = new Dictionary<int, (string?, string?, string?)>();
        int? current = null;
        var lines = md.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var y = (line: lines[i], i: i);
            // A "## " heading starts a card when its text begins with digits. "## 07 Checkout"
            // selects card 7 and resets it to empty strings, so a repeated number discards the
            // earlier card's fields.
            if (y.line.StartsWith("## ", StringComparison.Ordinal))
            {
                // A heading without leading digits sets current to null, and the lines under it
                // are ignored until the next numbered heading.
                current = int.TryParse(new string(y.line[3..].TakeWhile(char.IsDigit).ToArray()), out var n) ? n : null;
                if (current is { } c) cards[c] = ("", "", "");
            }
            else if (current is { } sc && cards.ContainsKey(sc))
            {
                // A field found on a later line replaces the earlier value, and one line may set
                // several fields.
                var (claim, motion, why) = cards[sc];
                var a = Kv("Claim", ref y); if (a != null) claim = a;
                var b = Kv("Motion", ref y); if (b != null) motion = b;
                var c2 = Kv("Why this design", ref y); if (c2 != null) why = c2;
                cards[sc] = (claim, motion, why);
            }
        }
        return cards;
    }

    /// <summary>The approved boards' definitions as a maker table: id, what it is, its state flow and which node ids
    /// to move. Empty when the lock has no compiled boards. <paramref name="except"/>: boards left out of the table.</summary>
    public static string ApprovedBoardsText(ResolvedLock r, string stills, ISet<string>? except = null)
    {
        // Each listed board shows its id, title, kind and state flow; claim, motion and node lines
        // are added only when non-empty. stills is the folder prefix printed for key-frame paths.
        var boards = ApprovedBoards(r).Where(b => except == null || !except.Contains(b.Id)).ToList();
        if (boards.Count == 0) return "";
        return $"APPROVED BOARDS — {r.Lock.Brand}'s own designed screens from its approved look, already in this film (boards.js): animate " +
            $"them with M.board(s, \"<id>\", {{ at, times, dur }}); never re-design, restyle or rebuild them. Their key frames: {stills}/<id>-<state>.png.\n" +
            string.Join("\n", boards.Select(b => $"- \"{b.Id}\" — {b.Title} ({b.Kind}) · states: {string.Join(" → ", b.States)}" +
                (b.Claim.Length == 0 ? "" : $"\n    claim: {b.Claim}") + (b.Motion.Length == 0 ? "" : $"\n    motion: {b.Motion}") +
                (b.Nodes.Count == 0 ? "" : $"\n    nodes (in every state): {string.Join(", ", b.Nodes)}")));
    }

    /// <summary>Install the approved-board definitions into a film composition's boards.js (once — skipped when the file
    /// already holds <see cref="ApprovedMarker"/>) and copy their stills beside it. Boards in <paramref name="except"/>
    /// are left out.</summary>
    public static string InstallApprovedBoards(ResolvedLock r, string composition, ISet<string>? except = null)
    {
        except ??= new HashSet<string>();
        string js;
        // Without approved-boards.js there is nothing to install, and the composition is left
        // unmarked.
        try { js = File.ReadAllText(Path.Combine(r.Folder, "approved-boards.js")); }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
        // When every board in the manifest is excluded, or the manifest is empty or unreadable,
        // nothing is installed.
        if (ApprovedBoards(r).All(b => except.Contains(b.Id))) return "";
        if (except.Count > 0)
        {
            // The script is cut at each "\nM.board.define(", and a piece is dropped when it starts
            // with a quoted excluded id. The piece before the first define is always kept, so each
            // define must start on its own line with the id as its first argument.
            var parts = js.Split("\nM.board.define(", StringSplitOptions.None);
            js = parts[0] + string.Concat(parts.Skip(1).Where(p => !except.Any(id => p.StartsWith("\"" + id + "\"", StringComparison.Ordinal))).Select(p => "\nM.board.define(" + p));
        }
        var dir = Path.Combine(composition, "boards");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "boards.js");
        var existing = File.Exists(path) ? File.ReadAllText(path) : "";
        // Once the file holds the marker, the script is not appended again, but the stills are
        // still copied and the composition still marked.
        if (!existing.Contains(ApprovedMarker, StringComparison.Ordinal))
        {
            // A new boards.js gets a short header with an empty M.board.css call. An existing one
            // keeps the composition's own boards ahead of the appended approved ones.
            var head = existing.Length == 0 ? "// Boards for this film. Animate with M.board(s, id, { at, times, dur }).\nM.board.css(\"\");\n" : existing;
            File.WriteAllText(path, head + "\n" + js);
        }
        // Each state's still is copied from the lock's boards folder and renamed <id>-<state>.png,
        // the name ApprovedBoardsText points the Makers to.
        foreach (var b in ApprovedBoards(r).Where(b => !except.Contains(b.Id))) foreach (var (state, file) in b.Stills)
            CopyFile(Path.Combine(r.Folder, "boards", file), Path.Combine(dir, $"{b.Id}-{state}.png"));
        Mark(composition, r);
        // The table uses "boards" as the stills prefix, which matches where the stills were just
        // copied inside the composition.
        return ApprovedBoardsText(r, "boards", except);
    }

    /// <summary>Hue family of an RGB triple, or null for the dark or weakly saturated range.</summary>
    public static string? Family(double r, double g, double b)
    {
        // Channels are in 0..1. A colour stays unclassed when its brightest channel is 0.45 or
        // below, or its saturation (range over max) is 0.45 or below, so greys, near-blacks and
        // pastels give null.
        var mx = Math.Max(r, Math.Max(g, b)); var mn = Math.Min(r, Math.Min(g, b)); var d = mx - mn;
        if (mx <= 0.45 || d / Math.Max(mx, 0.001) <= 0.45) return null;
        // This is the HSV hue, taken from whichever channel is largest. Example: (1, 0.5, 0) has
        // red as max and d = 1, so hue = 60 × 0.5 = 30, which falls in orange (13–41).
        var h = mx == r ? 60 * ((g - b) / d % 6) : mx == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
        // The % in the red branch leaves a negative result when blue exceeds green, so it is
        // wrapped into 0–360.
        if (h < 0) h += 360;
        // The table is searched in order and the first range containing the hue wins; both 0–12
        // and 346–360 map to red.
        foreach (var (fam, lo, hi) in Hues) if (h >= lo && h <= hi) return fam;
        return null;
    }

    public static string? Family(string hex)
    {
        // Accepts "#rrggbb", "rrggbb" or three-digit shorthand, which doubles each digit. "#f80"
        // becomes "ff8800", giving (1, 0.53, 0) with hue about 32, which is orange. Only the first
        // six hex digits are read; anything shorter or non-hex gives null.
        var h = hex.Trim('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (h.Length < 6 || !uint.TryParse(h[..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
        return Family((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0);
    }

    /// <summary>
    /// Hue ranges in degrees, inclusive at both ends.
    /// </summary>
    private static readonly (string Family, double Lo, double Hi)[] Hues =
    {
        ("red", 0, 12), ("orange", 13, 41), ("yellow", 42, 68), ("green", 69, 165), ("cyan", 166, 195),
        ("blue", 196, 250), ("purple", 251, 290), ("pink", 291, 345), ("red", 346, 360),
    };

    /// <summary>
    /// The six-digit form is tried first, and \b stops a match inside a longer hex run, so
    /// "#1234567" yields neither form.
    /// </summary>
    private static readonly Regex HexColour = new("#[0-9A-Fa-f]{6}\\b|#[0-9A-Fa-f]{3}\\b");

    /// <summary>
    /// Returns matches in text order, duplicates included.
    /// </summary>
    public static List<string> Hexes(string s) => HexColour.Matches(s).Select(m => m.Value).ToList();

    /// <summary>
    /// Output of Pixels. It holds the largest share of each hue family in any single frame, the
    /// stage colour with its luminance, and the number of frames used.
    /// </summary>
    public sealed class PixelFacts
    {
        public Dictionary<string, double> Families { get; set; } = new();
        public double[] Stage { get; set; } = new double[3];
        public double StageLuma { get; set; }
        public int N { get; set; }
    }

    /// <summary>Pixel facts of the approved film's key frames, sampled on a 96×54 grid: each frame's hue families, and
    /// the median (by luminance) of the frames' average edge colour as the stage.</summary>
    public static PixelFacts Pixels(IEnumerable<(byte[] Rgb, int W, int H)> frames)
    {
        var p = new PixelFacts();
        var families = new Dictionary<string, double>();
        var stages = new List<double[]>();
        const int bw = 96, bh = 54;
        foreach (var (rgb, w, h) in frames)
        {
            // Frames smaller than 2×2, or with fewer than four bytes per pixel, are skipped and
            // not counted in N. The buffer is read as 4-byte pixels with red, green and blue
            // first.
            if (w < 2 || h < 2 || rgb.Length < w * h * 4) continue;
            var acc = new double[3]; var stageSamples = 0.0; var local = new Dictionary<string, double>();
            for (var yy = 0; yy < bh; yy++) for (var xx = 0; xx < bw; xx++)
            {
                // Each of the 96×54 cells is sampled at its centre, mapped to pixel coordinates
                // and clamped inside the frame.
                var x = Math.Min(w - 1, (int)((xx + 0.5) * w / bw)); var y = Math.Min(h - 1, (int)((yy + 0.5) * h / bh));
                var i = (y * w + x) * 4;
                var r = rgb[i] / 255.0; var g = rgb[i + 1] / 255.0; var b = rgb[i + 2] / 255.0;
                if (Family(r, g, b) is { } fam) local[fam] = local.GetValueOrDefault(fam) + 1;
                // The stage is the frame's border: 6 columns on each side and 4 rows at top and
                // bottom. That is 1320 of the 5184 samples, averaged per channel.
                if (xx < 6 || xx >= 90 || yy < 4 || yy >= 50) { acc[0] += r; acc[1] += g; acc[2] += b; stageSamples++; }
            }
            if (stageSamples > 0) stages.Add(acc.Select(v => v / stageSamples).ToArray());
            // A family's share is its count over 5184 samples. Across frames the largest share is
            // kept, so a colour filling one frame counts as much as one seen in every frame.
            foreach (var (fam, n) in local) families[fam] = Math.Max(families.GetValueOrDefault(fam), n / (bw * bh));
            p.N++;
        }
        // Families below 0.4% are dropped, which is about 21 samples in the best frame.
        p.Families = families.Where(kv => kv.Value >= 0.004).ToDictionary(kv => kv.Key, kv => kv.Value);
        double Luma(double[] c) => 0.2126 * c[0] + 0.7152 * c[1] + 0.0722 * c[2];
        // The stage is the middle border colour once frames are sorted by Rec. 709 luminance; with
        // an even count the upper middle is taken. With no frames, Stage stays black and StageLuma
        // zero.
        if (stages.Count > 0) { p.Stage = stages.OrderBy(Luma).ToList()[stages.Count / 2]; p.StageLuma = Luma(p.Stage); }
        return p;
    }

    /// <summary>
    /// Converts 0..1 channels to "#RRGGBB" by truncation: 0.5 × 255 = 127.5 becomes 7F.
    /// </summary>
    public static string Hex(double[] c) => $"#{(int)(c[0] * 255):X2}{(int)(c[1] * 255):X2}{(int)(c[2] * 255):X2}";

    /// <summary>The lock's rules checked against a film's code: banned colours (in film.js and the composition's own
    /// boards), the missing signature move, and raw screenshots next to designed boards.</summary>
    public static List<string> FilmRules(string dir, string code)
    {
        // Rules come from the lock recorded on the composition; without one the list is empty.
        var problems = new List<string>();
        var r = ForComposition(dir);
        if (r == null) return problems;
        var b = r.Lock;
        if (b.BannedColors.Count > 0)
        {
            // Hex colours are checked in film.js and in the composition's own part of boards.js,
            // the text before the approved marker, so approved boards' colours are not counted.
            var sources = new List<(string Name, string Text)> { ("film.js", code) };
            var own = OwnBoardsJs(dir);
            if (own.Length > 0) sources.Add(("boards/boards.js", own));
            var found = new List<string>();
            foreach (var (name, text) in sources)
            {
                foreach (var hex in Hexes(text))
                    if (Family(hex) is { } fam && b.BannedColors.Contains(fam)) found.Add($"{hex} ({fam}, {name})");
                // Colour words such as "red" are searched for only in film.js, as whole words in
                // any case.
                if (name == "film.js")
                    foreach (var colour in b.BannedColors)
                        if (Regex.IsMatch(text, "\\b" + Regex.Escape(colour) + "\\b", RegexOptions.IgnoreCase))
                            found.Add("the word “" + colour + "” in film.js");
            }
            // Findings are deduplicated, sorted and cut to six, and the palette text quoted in the
            // message is cut to 160 characters.
            if (found.Count > 0)
                problems.Add($"{b.Brand}'s approved look never uses {string.Join("/", b.BannedColors)} — found {string.Join(", ", found.Distinct().OrderBy(x => x, StringComparer.Ordinal).Take(6))}; use the brand's own palette ({(b.Palette.Length > 160 ? b.Palette[..160] : b.Palette)})");
        }
        foreach (var sig in b.Expect)
        {
            // A signature entry's first word is the call to look for, so an entry "M.fx.stomp (…)"
            // requires the code to contain "M.fx.stomp(".
            var call = sig.Split(' ')[0];
            if (!code.Contains(call + "(", StringComparison.Ordinal))
                problems.Add(b.Brand + "'s locked signature is missing: " + sig + " — the approved film's type IS this move; use it where the approved film does (hook, feature lines, close)");
        }
        // The raw-screen check runs only when the composition has a boards.js.
        if (File.Exists(Path.Combine(dir, "boards", "boards.js")))
        {
            // With live UI on, the screens listed as Perform in the saved coverage may appear as
            // real screens; otherwise none may.
            var allowed = DirectorFlags.ShowcaseLiveUI ? new HashSet<string>(LockCoverage.Saved(dir)?.Perform ?? new List<string>()) : new HashSet<string>();
            // An empty id, from a non-literal M.asset or M.screen argument, is always reported
            // because it can't be matched to an allowed screen.
            var raw = RawScreens(code).Where(s => s.Length == 0 || !allowed.Contains(s)).ToList();
            if (raw.Count > 0)
            {
                // Only named ids are listed, but unnamed ones still trigger the problem.
                var named = raw.Where(s => s.Length > 0).Distinct().OrderBy(s => s, StringComparer.Ordinal).ToList();
                problems.Add($"raw screenshots are on screen (M.asset / M.screen / assets/…{(named.Count == 0 ? "" : ": " + string.Join(", ", named))}) next to designed boards — under {b.Brand}'s locked look every product scene is a designed board in the locked system (M.board) or the product's live UI (M.component), and every type beat sits on the locked stage; never mix in raw screenshots" +
                    (allowed.Count == 0 ? "" : " (only the NEW screens this film adds may be performed as real screens: " + string.Join(", ", allowed.OrderBy(s => s, StringComparer.Ordinal)) + ")"));
            }
        }
        return problems;
    }

    /// <summary>
    /// Each pattern captures one argument in group 1. They match the first argument of M.asset, the
    /// argument after s in M.screen, and an assets/ path in a src attribute or property whose text
    /// holds none of logo, mark or icon.
    /// </summary>
    private static readonly string[] RawScreenPatterns =
    {
        @"M\.asset\(\s*([^,)]*)",
        @"M\.screen\(\s*s\s*,\s*([^,)]*)",
        @"src\s*[:=]\s*[""']assets/((?![^""']*(?:logo|mark|icon))[^""']*)",
    };

    /// <summary>Raw screenshots the code brings on screen: asset ids in M.asset/M.screen calls ("" when the argument is
    /// not a literal) and asset paths in src attributes. Logos, marks and icons don't count.</summary>
    public static List<string> RawScreens(string code)
    {
        var ids = new List<string>();
        foreach (var p in RawScreenPatterns)
            foreach (Match m in Regex.Matches(code, p))
            {
                var arg = m.Groups[1].Value.Trim();
                // src paths become ids through AssetId. Call arguments are kept only when wrapped
                // in matching quotes or backticks: M.asset("hero") gives "hero", M.asset(pick)
                // gives "".
                if (p.StartsWith("src", StringComparison.Ordinal)) ids.Add(AssetId(arg));
                else ids.Add(arg.Length >= 2 && "\"'`".Contains(arg[0]) && arg[^1] == arg[0] ? arg[1..^1] : "");
            }
        return ids;
    }

    /// <summary>
    /// Keeps the file name without folder or extension, lower-cased, with spaces as hyphens:
    /// "assets/Home Screen.png" gives "home-screen".
    /// </summary>
    public static string AssetId(string path) => Path.GetFileNameWithoutExtension(path).ToLowerInvariant().Replace(' ', '-');

    /// <summary>Marks where the approved boards start in a composition's boards.js.</summary>
    public const string ApprovedMarker = "// Approved boards of this brand's locked look";

    /// <summary>
    /// Browser script run in the film page; for each given time it seeks the film and scans the
    /// visible scenes. It tallies each element that has its own text longer than one character, is
    /// at least half opaque through its ancestors and lies within M.W×M.H (1920×1080 by default).
    /// Font face, weight and colour are weighted by text length capped at 80, and each text box
    /// height is recorded, in the JSON shape ParsePageFacts reads.
    /// </summary>
    public const string PageJs = "(function (times) {\r\n  const out = { faces: {}, weights: {}, colors: {}, sizes: [] };\r\n  for (const t of times) {\r\n    M.seek(t);\r\n    for (const sc of M.scenes) {\r\n      if (sc.root.style.visibility === \"hidden\") continue;\r\n      sc.root.querySelectorAll(\"*\").forEach((el) => {\r\n        if (!Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.data.trim().length > 1)) return;\r\n        const cs = getComputedStyle(el);\r\n        if (cs.visibility === \"hidden\" || cs.display === \"none\") return;\r\n        let o = 1; for (let n = el; n && n !== document.body; n = n.parentElement) o *= parseFloat(getComputedStyle(n).opacity);\r\n        if (o < 0.5) return;\r\n        const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();\r\n        if (r.width < 4 || r.height < 8 || r.right < 0 || r.left > (M.W || 1920) || r.bottom < 0 || r.top > (M.H || 1080)) return;\r\n        const n = Math.min(80, el.textContent.trim().length);\r\n        const face = cs.fontFamily.split(\",\")[0].replace(/[\"']/g, \"\").trim();\r\n        out.faces[face] = (out.faces[face] || 0) + n;\r\n        out.weights[cs.fontWeight] = (out.weights[cs.fontWeight] || 0) + n;\r\n        out.colors[cs.color] = (out.colors[cs.color] || 0) + n;\r\n        out.sizes.push(Math.round(r.height));\r\n      });\r\n    }\r\n  }\r\n  return JSON.stringify(out);\r\n})";

    /// <summary>
    /// Instruction text asking for the "gold" object GoldVerdict reads: one worse/equal/better
    /// value per axis, plus a "worse" list of notes.
    /// </summary>
    public const string GoldQuestion = "Compare the NEW film with the APPROVED one, axis by axis: BRANDING (stage, palette, logo, the brand's own look), TYPE (type system and energy — e.g. the stomp's hits, sizes and rhythm), SCREENS (design quality, size and readability of the product, and RICHNESS: live product UI or designed screens that perform vs flat screenshots that just sit there), COMPOSITION (balance, air, alignment, nothing cramped or empty), WOW (the showpiece / biggest moment). The film FAILS unless it is equal or better on every axis. Add to your JSON: \"gold\": {\"branding\": \"worse|equal|better\", \"type\": …, \"screens\": …, \"composition\": …, \"wow\": …, \"worse\": [\"<axis>: what is worse (beat + time) and exactly how to fix it\"]}.";

    /// <summary>
    /// Browser script that samples each scene of at least one second at 35%, 60% and 85% of its
    /// length. It notes what is visible over more than 4% of the frame: live UI, a board with
    /// content, a kit element, or a flat screen or asset. A scene with any of these counts as
    /// product; it is rich with live UI, a board, a kit element or a screen with logged focus,
    /// click or type actions, and flat otherwise.
    /// </summary>
    public const string ScreensJs = "(function () {\r\n  const W = M.W || 1920, H = M.H || 1080;\r\n  const scenes = M.scenes.filter((s) => !String(s.id).startsWith(\"skip-\") && s.duration >= 1);\r\n  const out = { product: 0, rich: 0, flat: 0, live: 0, boards: 0 };\r\n  const vis = (el) => {\r\n    for (let n = el; n && n !== document.body; n = n.parentElement) { const cs = getComputedStyle(n); if (cs.display === \"none\" || cs.visibility === \"hidden\" || parseFloat(cs.opacity) < 0.3) return false; }\r\n    const r = el.getBoundingClientRect();\r\n    const w = Math.min(W, r.right) - Math.max(0, r.left), h = Math.min(H, r.bottom) - Math.max(0, r.top);\r\n    return w > 0 && h > 0 && w * h > W * H * 0.04;\r\n  };\r\n  for (const sc of scenes) {\r\n    let live = false, board = false, kit = false, flat = false;\r\n    for (const f of [0.35, 0.6, 0.85]) {\r\n      M.seek(sc.start + sc.duration * f);\r\n      sc.root.querySelectorAll(\".mz-ui\").forEach((el) => { if (!live && vis(el)) live = true; });\r\n      sc.root.querySelectorAll(\".bd .b-world\").forEach((el) => { if (!board && el.children.length && vis(el)) board = true; });\r\n      sc.root.querySelectorAll(\"[data-sc]\").forEach((el) => { if (!kit && vis(el)) kit = true; });\r\n      sc.root.querySelectorAll(\".mz-screen, .mz-asset, .mz-fragment\").forEach((el) => { if (!flat && vis(el)) flat = true; });\r\n    }\r\n    const performed = (M.screens || []).some((scr) => scr && scr.log && (scr.s === sc || (scr.s && scr.s.id === sc.id)) &&\r\n      (scr.log.focus.length + scr.log.click.length + scr.log.type.length) > 0);\r\n    if (!(live || board || kit || flat)) continue;\r\n    out.product++;\r\n    if (live) out.live++;\r\n    if (board) out.boards++;\r\n    if (live || board || kit || performed) out.rich++; else out.flat++;\r\n  }\r\n  return JSON.stringify(out);\r\n})()";

    /// <summary>
    /// Browser script stepping through the film every 0.2 s. It records the tallest visible text
    /// box and counts distinct texts (first 30 characters) in the first and last scenes as hook and
    /// close. It reports as ui the median height of text boxes under 48 px, or 0 when there are
    /// none.
    /// </summary>
    public const string TypeJs = "(function () {\r\n  const scenes = M.scenes.filter((s) => !String(s.id).startsWith(\"skip-\") && s.duration >= 0.5);\r\n  const first = scenes[0], last = scenes[scenes.length - 1];\r\n  const out = { peak: 0, hook: 0, close: 0, ui: [] };\r\n  const seen = { hook: new Set(), close: new Set() };\r\n  for (let t = 0.05; t < M.duration - 0.02; t += 0.2) {\r\n    M.seek(t);\r\n    for (const sc of scenes) {\r\n      if (sc.root.style.visibility === \"hidden\" || t < sc.start || t > sc.start + sc.duration) continue;\r\n      sc.root.querySelectorAll(\"*\").forEach((el) => {\r\n        if (!Array.from(el.childNodes).some((n) => n.nodeType === 3 && n.data.trim().length > 0)) return;\r\n        let o = 1; for (let n = el; n && n !== document.body; n = n.parentElement) { const cs = getComputedStyle(n); if (cs.visibility === \"hidden\" || cs.display === \"none\") { o = 0; break; } o *= parseFloat(cs.opacity); }\r\n        if (o < 0.5) return;\r\n        const rg = document.createRange(); rg.selectNodeContents(el); const r = rg.getBoundingClientRect();\r\n        if (r.width < 4 || r.height < 8 || r.right < 0 || r.left > (M.W || 1920) || r.bottom < 0 || r.top > (M.H || 1080)) return;\r\n        out.peak = Math.max(out.peak, r.height);\r\n        if (r.height < 48) out.ui.push(r.height);\r\n        const key = el.textContent.trim().slice(0, 30);\r\n        if (sc === first) seen.hook.add(key);\r\n        if (sc === last && last !== first) seen.close.add(key);\r\n      });\r\n    }\r\n  }\r\n  out.hook = seen.hook.size; out.close = seen.close.size;\r\n  out.ui.sort((a, b) => a - b);\r\n  out.ui = out.ui.length ? out.ui[Math.floor(out.ui.length / 2)] : 0;\r\n  return JSON.stringify(out);\r\n})()";

    /// <summary>The composition's own boards.js — everything before the approved boards' marker.</summary>
    public static string OwnBoardsJs(string dir)
    {
        string boards;
        try { boards = File.ReadAllText(Path.Combine(dir, "boards", "boards.js")); }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
        // Everything before the first marker is the composition's own code; with no marker the
        // whole file counts as its own.
        var cut = boards.IndexOf(ApprovedMarker, StringComparison.Ordinal);
        return cut < 0 ? boards : boards[..cut];
    }

    /// <summary>
    /// Tells whether an entry names one of the moves by lower-cased substring. "lines", "highlight"
    /// and "words" also match their stems, so "underline words" is owned when moves holds "lines"
    /// or "words".
    /// </summary>
    public static bool Owns(string entry, ISet<string> moves)
    {
        var low = entry.ToLowerInvariant();
        return moves.Any(m => low.Contains(m, StringComparison.Ordinal) ||
            (m == "lines" && low.Contains("line")) || (m == "highlight" && low.Contains("highlight")) || (m == "words" && low.Contains("word")));
    }

    /// <summary>Brand name of the composition whose desk this is — its lock's brand, else the brandkit's (lowercased).</summary>
    public static string BrandName(string dir)
    {
        // The lock's brand wins; otherwise the first name: "…" in brandkit.js is used, and "" when
        // neither exists.
        var r = ForComposition(dir);
        if (r != null) return r.Lock.Brand.ToLowerInvariant();
        try
        {
            var m = Regex.Match(File.ReadAllText(Path.Combine(dir, "brandkit.js")), "name:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
        }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// The moves the composition's lock allows; empty with no lock or with the flag off.
    /// </summary>
    public static HashSet<string> AllowedHouseMoves(string dir) => new(ForComposition(dir)?.Lock.HouseMoves ?? new());

    /// <summary>
    /// Tallies how often each captured name appears in film code, one dictionary per construct.
    /// </summary>
    public static CodeFacts ReadCode(string code)
    {
        void count(string d, string pattern, Dictionary<string, int> into)
        {
            // Each match adds one to its captured group's count.
            foreach (Match m in Regex.Matches(d, pattern)) into[m.Groups[1].Value] = into.GetValueOrDefault(m.Groups[1].Value) + 1;
        }
        var f = new CodeFacts();
        count(code, @"M\.fx\.([A-Za-z0-9_]+)\s*\(", f.Fx);
        // Any lower-case style: "…" value counts here, which is why the check after the counts
        // clears them when no stomp call exists.
        count(code, @"style:\s*[""']([a-z0-9]+)[""']", f.Stomp);
        count(code, @"\bbg:\s*[""']([a-z-]+)[""']", f.Bgs);
        count(code, @"\bstage:\s*[""']([A-Za-z0-9 _-]+)[""']", f.Stages);
        count(code, @"\btransition:\s*[""']([a-z]+)[""']", f.Transitions);
        // Hex colours are counted in upper case, so "#ff8800" and "#FF8800" share one entry; a
        // three-digit form stays separate from its six-digit equivalent.
        foreach (var h in Hexes(code)) f.Hexes[h.ToUpperInvariant()] = f.Hexes.GetValueOrDefault(h.ToUpperInvariant()) + 1;
        f.Logo = Regex.IsMatch(code, @"M\.logo|logoImg|logo3d|wordmark|logo\.(png|svg)");
        // Counts "M.scene(" calls by splitting: text with three calls splits into four pieces.
        f.Scenes = code.Split("M.scene(", StringSplitOptions.None).Length - 1;
        // Stomp styles only count beside M.fx.stomp: a style default named "stomp" alone is no signature.
        if (f.Stomp.Count > 0 && f.Fx.GetValueOrDefault("stomp") == 0) f.Stomp = new();
        return f;
    }

    /// <summary>
    /// Counts per name filled by ReadCode; Logo is true when any logo pattern appears.
    /// </summary>
    public sealed class CodeFacts
    {
        public Dictionary<string, int> Fx { get; set; } = new();
        public Dictionary<string, int> Stomp { get; set; } = new();
        public Dictionary<string, int> Bgs { get; set; } = new();
        public Dictionary<string, int> Stages { get; set; } = new();
        public Dictionary<string, int> Transitions { get; set; } = new();
        public Dictionary<string, int> Hexes { get; set; } = new();
        public bool Logo { get; set; }
        public int Scenes { get; set; }
    }

    /// <summary>
    /// Parsed form of PageJs output: text-length weights per face, weight and colour, and every
    /// text box height.
    /// </summary>
    public sealed class PageFacts
    {
        public Dictionary<string, int> Faces { get; set; } = new();
        public Dictionary<string, int> Weights { get; set; } = new();
        public Dictionary<string, int> Colors { get; set; } = new();
        public List<double> Sizes { get; set; } = new();
    }

    public static PageFacts ParsePageFacts(string json)
    {
        var p = new PageFacts();
        // Invalid JSON, or a value GetValue can't read as a double, stops parsing; fields filled
        // before that keep their values and the rest stay empty.
        try
        {
            if (JsonNode.Parse(json) is JsonObject o)
            {
                // Only scalar entries are kept, each rounded to an int; a key whose value is not
                // an object gives an empty map.
                Dictionary<string, int> Dict(string k) => o[k] is JsonObject d
                    ? d.Where(f => f.Value is JsonValue).ToDictionary(l => l.Key, m => (int)Math.Round(m.Value!.GetValue<double>())) : new();
                p.Faces = Dict("faces"); p.Weights = Dict("weights"); p.Colors = Dict("colors");
                // Null array items become 0.
                if (o["sizes"] is JsonArray a) p.Sizes = a.Select(x => x?.GetValue<double>() ?? 0).ToList();
            }
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        return p;
    }

    /// <summary>
    /// Everything Derive needs about one approved film. Derive reads Fx, Transitions and Scenes
    /// from Own, and backgrounds, stages, stomp styles, hexes and the logo flag from All.
    /// </summary>
    public sealed class FilmFacts
    {
        public string Name { get; set; } = "";
        public string Website { get; set; } = "";
        public string Source { get; set; } = "";
        public CodeFacts All { get; set; } = new();
        public CodeFacts Own { get; set; } = new();
        public PageFacts Page { get; set; } = new();
        public PixelFacts Frames { get; set; } = new();
        public Dictionary<string, double> BoardFamilies { get; set; } = new();
        public string Accent { get; set; } = "";
        public bool HasLogoFile { get; set; }
    }

    /// <summary>
    /// Scene timing for MatchBeats: a non-empty Showpiece marks the showpiece scene, and Board
    /// marks a scene with a designed board.
    /// </summary>
    public sealed record BeatScene(string Id, double Start, double Duration, string Showpiece, bool Board);

    /// <summary>
    /// Turns a CSS rgb() or rgba() string into "#RRGGBB" from its first three numbers: "rgb(255,
    /// 128, 0)" gives "#FF8000", and the alpha of "rgba(0,0,0,0.5)" is ignored. Input with fewer
    /// than three numbers, such as a colour name, comes back unchanged.
    /// </summary>
    public static string CssHex(string c)
    {
        var nums = Regex.Replace(c, "[^0-9.,]", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN)
            .Where(v => !double.IsNaN(v)).ToList();
        return nums.Count >= 3 ? $"#{(int)nums[0]:X2}{(int)nums[1]:X2}{(int)nums[2]:X2}" : c;
    }

    /// <summary>
    /// The moves a lock may allow as house moves; Derive keeps those the film's own code calls at
    /// least twice.
    /// </summary>
    public static readonly string[] HouseMoves = { "stomp", "build", "words", "apple", "lines", "highlight", "bars", "slam" };

    /// <summary>
    /// Builds the lock, its direction JSON and its markdown from one film's facts; lockedAt is
    /// stored as given.
    /// </summary>
    public static (BrandLockData Lock, JsonObject Json, string Md) Derive(FilmFacts facts, string lockedAt)
    {
        var name = facts.Name;
        var px = facts.Frames;
        var l = new BrandLockData { Brand = name, Website = facts.Website, Source = facts.Source, LockedAt = lockedAt };
        // The website is kept as an alias only when it normalises differently from the brand name,
        // so Find can match either.
        if (facts.Website.Length > 0 && Norm(facts.Website) != Norm(name)) l.Aliases = new() { Norm(facts.Website) };

        var faces = Top(facts.Page.Faces, 2);
        var weights = Top(facts.Page.Weights, 3);
        var sizes = facts.Page.Sizes.OrderBy(v => v).ToList();
        // The size range runs from about the 10th to about the 98th percentile of text heights, so
        // 100 sizes use indexes 10 and 97. No sizes gives an empty range.
        var sizeRange = sizes.Count == 0 ? "" : $"{sizes[sizes.Count / 10].ToString("0", CultureInfo.InvariantCulture)} → {sizes[Math.Max(0, sizes.Count - 1 - sizes.Count / 50)].ToString("0", CultureInfo.InvariantCulture)} px on screen";
        var weightText = string.Join("/", weights.OrderBy(w => w, StringComparer.Ordinal));
        var fontText = faces.Count == 0 ? "the film's display face" : string.Join(" / ", faces);
        var colorText = string.Join(", ", Top(facts.Page.Colors, 3).Select(CssHex));

        // A family counts as present when it covers 0.4% or more of the frames or of the boards,
        // or appears as any hex in the film code.
        var present = new HashSet<string>(facts.Frames.Families.Where(kv => kv.Value >= 0.004).Select(kv => kv.Key));
        present.UnionWith(facts.All.Hexes.Keys.Select(Family).Where(f => f != null)!);
        present.UnionWith(facts.BoardFamilies.Where(kv => kv.Value >= 0.004).Select(kv => kv.Key));

        var bgs = Top(facts.All.Bgs.Where(p => p.Key != "none").ToDictionary(p => p.Key, p => p.Value), 4);
        var stages = Top(facts.All.Stages, 4);
        var moves = Top(facts.Own.Fx, 10);
        var stomps = Top(facts.All.Stomp, 8);
        // The signature is the most used M.fx move in the film's own code, kept only when called
        // four times or more. Ties go to the ordinally first name.
        var signature = moves.FirstOrDefault();
        var expect = signature != null && facts.Own.Fx[signature] >= 4 ? signature : null;

        l.TypeSystem = $"{fontText}, weights {weightText}, {sizeRange}; text colours {colorText}" +
            (expect == "stomp" ? "; stomp hits in M.fx.stomp's styles (" + string.Join(", ", stomps) + ")" : "");
        // Stage luminance is printed to two places, and each background is listed with its scene
        // count.
        l.Stage = $"stage colour ≈ {Hex(facts.Frames.Stage)} (luminance {facts.Frames.StageLuma.ToString("0.00", CultureInfo.InvariantCulture)})" +
            (bgs.Count == 0 ? "" : "; backgrounds: " + string.Join(", ", bgs.Select(b => $"{b} ({facts.All.Bgs[b]} scenes)"))) +
            (stages.Count == 0 ? "" : "; stage system: " + string.Join(", ", stages));
        l.Palette = "accent " + (facts.Accent.Length == 0 ? "-" : facts.Accent) + "; colour families on screen: " +
            string.Join(", ", facts.Frames.Families.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => $"{p.Key} {(p.Value * 100).ToString("0.0", CultureInfo.InvariantCulture)}%"));
        // Only these six families can be banned, and only when the film never showed them; blue
        // and cyan are never banned.
        l.BannedColors = new[] { "yellow", "orange", "red", "green", "purple", "pink" }.Where(c => !present.Contains(c)).ToList();
        l.HouseMoves = HouseMoves.Where(m => facts.Own.Fx.GetValueOrDefault(m) >= 2).ToList();
        if (expect != null)
            l.Expect = new() { $"M.fx.{expect} (the approved film's signature: ×{facts.Own.Fx[expect]}{(expect == "stomp" ? ", one word/phrase per beat in its styles" : "")})" };
        // The logo rule depends on whether a logo file was found; the end-card note is added only
        // when the code also shows a logo.
        l.Logo = facts.HasLogoFile ? "the brand's own mark (logo file in this lock), as big as the approved film shows it" + (facts.All.Logo ? " (it does, on the end card)" : "") + " — never a drawn or invented mark" :
            "the product name set in the display face — never a drawn mark";
        var transitions = string.Join(", ", Top(facts.Own.Transitions, 3).Select(t => $"{t} ×{facts.Own.Transitions[t]}"));
        // The look sentence calls the stage dark below luminance 0.25, light above 0.7, and
        // mid-tone in between.
        l.Look = $"The approved {name} film: {(facts.Frames.StageLuma < 0.25 ? "a dark" : facts.Frames.StageLuma > 0.7 ? "a light" : "a mid-tone")} stage ({Hex(facts.Frames.Stage)}{(bgs.Count == 0 ? "" : ", " + string.Join(" / ", bgs))}), {(faces.Count == 0 ? "its" : fontText)} type at {weightText}{(expect == null ? "" : ", signature move M.fx." + expect)}, transitions {(transitions.Length == 0 ? "-" : transitions)}, accent {(facts.Accent.Length == 0 ? "-" : facts.Accent)}.";

        // Three rules are always present. The signature and banned-colour rules are added when
        // they apply, and the product-scene rule always ends the list.
        var rules = new List<string>
        {
            "Match the approved film's frames (stills) for stage, type, colour, logo and energy; a new frame that wouldn't sit in the approved film is wrong.",
            $"Type: {l.TypeSystem}.",
            $"Stage: {l.Stage}.",
        };
        if (expect != null) rules.Add($"Signature: M.fx.{expect} exactly as the approved film uses it (approved-film.js).");
        if (l.BannedColors.Count > 0) rules.Add($"Never {string.Join(", ", l.BannedColors)} — the approved film has none.");
        rules.Add("Every product scene is a designed board in the locked system (approved boards are THE screens) or the product's live UI (M.component — the approved film's real screens rebuilt as live HTML); never raw screenshots mixed with designed scenes.");
        l.Rules = rules;

        // Backgrounds come from the film's named backgrounds and stages. When it has neither, one
        // flat stage in the measured colour is used for every beat.
        var backgrounds = new JsonArray();
        foreach (var bgName in bgs)
            backgrounds.Add(new JsonObject { ["name"] = bgName, ["look"] = $"the runtime '{bgName}' background as the approved film uses it", ["use"] = "as in the approved film" });
        foreach (var stage in stages)
            backgrounds.Add(new JsonObject { ["name"] = stage, ["look"] = $"the approved film's '{stage}' stage", ["use"] = "as in the approved film" });
        if (backgrounds.Count == 0)
            backgrounds.Add(new JsonObject { ["name"] = "approved-stage", ["look"] = $"flat {Hex(facts.Frames.Stage)} as the approved film", ["use"] = "every beat" });

        // Lists the top ten own M.fx moves with their counts; it is written under the "palette"
        // key of the direction JSON.
        var kitVocabulary = new JsonArray();
        foreach (var move in moves)
            kitVocabulary.Add(new JsonObject() { ["name"] =move, ["source"] =$"M.fx.{move}",
                ["use"] = $"the approved film uses it ×{facts.Own.Fx[move]}" });
        var vocabulary = new JsonArray();
        // The vocabulary names the allowed house moves and up to five stomp styles.
        foreach (var move in l.HouseMoves) vocabulary.Add($"{move} (M.fx.{move})");
        foreach (var style in stomps.Take(5)) vocabulary.Add("stomp style " + style);
        var usage = expect != null ? $"as the approved film uses M.fx.{expect} (×{facts.Own.Fx[expect]})" : "";
        var typeMotion = new JsonObject
        {
            ["entries"] = expect == "stomp" ? "stomp hits (M.fx.stomp): one word/phrase per beat in the approved styles" : "as the approved film's type helpers (approved-film.js)",
            ["exits"] = "as the approved film",
            ["emphasis"] = "as the approved film",
            ["rhythm"] = "on the beat, as the approved film",
            ["easing"] = "as the approved film",
            ["scaleRange"] = sizeRange,
            ["vocabulary"] = vocabulary,
        };

        // The direction JSON repeats the lock's look and type text, so direction.json and
        // lock.json describe the same film.
        var json = new JsonObject
        {
            ["character"] = l.Look,
            ["type"] = l.TypeSystem,
            ["pacing"] = $"as the approved film: {facts.Own.Scenes} scenes; cut rhythm and holds from approved-film.js",
            ["transitions"] = new JsonObject { ["family"] = transitions.Length == 0 ? "cut" : transitions, ["special"] = "" },
            ["palette"] = kitVocabulary,
            ["banned"] =
                new JsonArray(l.BannedColors.Select(c => (JsonNode)(c + " anywhere (the approved film never uses it)")).ToArray()),
            ["signature"] = new JsonObject { ["name"] = expect ?? "", ["where"] = usage },
            ["stage"] = new JsonObject
            {
                ["source"] = "the approved film's frames",
                ["backgrounds"] = backgrounds,
                ["typeSurfaces"] = new JsonArray(),
                ["accentMoments"] = new JsonArray(new[] { (JsonNode)"the approved film's accent moments (stills)" }),
            },
            ["typeMotion"] = typeMotion,
        };

        // The markdown is the look sentence followed by the rules as bullets.
        var md = $"# {name} — locked look (from the approved film)\n\n{l.Look}\n\n" +
            string.Join("\n", l.Rules.Select(x => "- " + x)) + "\n";
        return (l, json, md);
    }

    /// <summary>
    /// Returns the n keys with the largest values. Equal values are ordered by ordinal key, so the
    /// result does not depend on dictionary order.
    /// </summary>
    private static List<string> Top(Dictionary<string, int> d, int n) =>
        d.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Take(n).Select(p => p.Key).ToList();

    // ---------- Gold standard ----------

    public static string? ApprovedFilm(string dir)
    {
        // Returns the lock's film folder when it holds film.js. CopyLock never copies that folder
        // to a desk, so the approved film is read from the lock itself.
        var r = ForComposition(dir);
        if (r == null) return null;
        var film = Path.Combine(r.Folder, "film");
        return File.Exists(Path.Combine(film, "film.js")) ? film : null;
    }

    /// <summary>The review's gold verdict: passes only when no axis is worse; each worse axis without a note of its own
    /// gets one.</summary>
    public static (bool Pass, List<string> Problems) GoldVerdict(JsonObject review)
    {
        // Without a "gold" object the verdict fails with a single problem asking for it.
        if (review["gold"] is not JsonObject gold)
            return (false, new List<string> { "gold check missing: compare the cut with the approved film axis by axis (branding, type, screens, composition, wow)" });
        // An axis is worse when its value is a string starting with "worse" in any case, so
        // "Worse, slightly" counts.
        var worseAxes = new[] { "branding", "type", "screens", "composition", "wow" }
            .Where(axis => gold[axis] is JsonValue v && v.TryGetValue<string>(out var s) && s.ToLowerInvariant().StartsWith("worse", StringComparison.Ordinal)).ToList();
        // Non-string and empty notes are dropped.
        var notes = gold["worse"] is JsonArray arr
            ? arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Where(s => s.Length > 0).ToList()
            : new List<string>();
        // A worse axis gets a generic note unless some note already starts with its name. With
        // type marked worse and notes only about screens, "type: worse than the approved film" is
        // added.
        foreach (var axis in worseAxes)
            if (!notes.Any(n => n.ToLowerInvariant().StartsWith(axis, StringComparison.Ordinal)))
                notes.Add(axis + ": worse than the approved film");
        // Any note fails the verdict, even when no axis is marked worse, and every problem is
        // prefixed "GOLD — ".
        return (worseAxes.Count == 0 && notes.Count == 0, notes.Select(n => "GOLD — " + n).ToList());
    }

    public static string GoldIntro(ResolvedLock r) =>
        $"THE GOLD CHECK — {r.Lock.Brand} has an APPROVED film ({r.Lock.Source}); this film must be AT LEAST AS GOOD on every axis. " +
        "Each pair: APPROVED (left) vs NEW (right), at matched beats.";

    /// <summary>Match the approved film's beats to the new film's, for the gold comparison: hook, showpiece, up to three
    /// features (spread evenly over the approved film's boards, else its longer scenes), and close.</summary>
    public static List<(string Why, double NewT, double ApprovedT)> MatchBeats(IReadOnlyList<BeatScene> newScenes, IReadOnlyList<BeatScene> approvedScenes, Func<string, bool> isSkip)
    {
        double At(BeatScene s, double l) => s.Start + s.Duration * l;
        // Skipped scenes and scenes under half a second are ignored in both films; if either film
        // has none left, no pairs are returned.
        var n = newScenes.Where(s => !isSkip(s.Id) && s.Duration >= 0.5).ToList();
        var a = approvedScenes.Where(s => !isSkip(s.Id) && s.Duration >= 0.5).ToList();
        if (n.Count == 0 || a.Count == 0) return new();
        // The hook pairs the first scene of each film at 60% of its length.
        var pairs = new List<(string, double, double)> { ("hook", At(n[0], 0.6), At(a[0], 0.6)) };
        var nsp = n.FirstOrDefault(s => s.Showpiece.Length > 0);
        var asp = a.FirstOrDefault(s => s.Showpiece.Length > 0);
        double nEnd = n[^1].Start + n[^1].Duration, aEnd = a[^1].Start + a[^1].Duration;
        // Finds the approved scene at the same relative position: t is scaled by the approved
        // length over the new length, the latter at least 1. The longest scene whose midpoint lies
        // within 15% of the approved length of that point is taken, else the middle scene.
        // Example: new 30 s, approved 40 s, t = 15 gives 20, so midpoints from 14 to 26 s qualify.
        BeatScene ApprovedSceneAt(double t)
        {
            var x = t / Math.Max(1, nEnd) * aEnd;
            return a.Where(s => Math.Abs(s.Start + s.Duration / 2 - x) < aEnd * 0.15).OrderByDescending(s => s.Duration).FirstOrDefault() ?? a[a.Count / 2];
        }
        // Without an approved showpiece, the new showpiece is paired with the approved scene at
        // the same relative time.
        if (nsp != null) pairs.Add(("showpiece", At(nsp, 0.62), asp != null ? At(asp, 0.62) : At(ApprovedSceneAt(nsp.Start + nsp.Duration / 2), 0.6)));
        var nf = n.Where(s => s.Board && s.Id != nsp?.Id).ToList();
        var af = a.Where(s => s.Board && s.Id != asp?.Id).ToList();
        // If the approved film has no board scenes, its features fall back to scenes of two
        // seconds or more, other than its showpiece and first scene.
        if (af.Count == 0) af = a.Where(s => s.Duration >= 2 && s.Id != asp?.Id && s.Id != a[0].Id).ToList();
        for (var k = 0; k < Math.Min(3, nf.Count) && af.Count > 0; k++)
        {
            // Approved features are spread evenly. Six approved against three new picks indexes 0,
            // 2 and 4; two approved against three new picks 0, 0 and 1.
            var feature = af[Math.Min(af.Count - 1, (int)(k * (double)af.Count / Math.Max(1, Math.Min(3, nf.Count))))];
            pairs.Add(($"feature {k + 1}", At(nf[k], 0.7), At(feature, 0.7)));
        }
        var nLast = n[^1]; var aLast = a[^1];
        // The close is added only when the new film's last scene has a different id from its
        // first.
        if (nLast.Id != n[0].Id) pairs.Add(("close", At(nLast, 0.55), At(aLast, 0.55)));
        return pairs;
    }

    /// <summary>
    /// Measurements of one film for CompareGold; ShowpieceSubject stays -1 when the film has no
    /// showpiece.
    /// </summary>
    public sealed class Profile
    {
        public double StageLuma { get; set; }
        public HashSet<string> Families { get; set; } = new();
        public double[] Stage { get; set; } = new double[3];
        public bool Logo { get; set; }
        public int Stomps { get; set; }
        public double PeakType { get; set; }
        public int HookHits { get; set; }
        public int CloseHits { get; set; }
        public double Subject { get; set; }
        public double UiText { get; set; }
        public double ProblemsPer30 { get; set; }
        public double PeakSubject { get; set; }
        public double ShowpieceSubject { get; set; } = -1;
        // Product-screen evidence, measured over whole scenes: a scene is RICH when it shows live product UI, a
        // designed board, a kit element, or a screen that performed (focus, click or type); a scene with only a
        // screenshot is FLAT.
        public int ProductScenes { get; set; }
        public int RichScenes { get; set; }
        public int FlatScenes { get; set; }
        public int LiveScenes { get; set; }
        public int BoardScenes { get; set; }
        /// <summary>
        /// Share of product scenes that are rich, and 0 when there are none.
        /// </summary>
        public double RichShare => ProductScenes == 0 ? 0 : (double)RichScenes / ProductScenes;
    }

    /// <summary>Pure comparison of the new film's profile with the approved one; <c>testCut</c> spares a test cut the
    /// "no product screen" finding.</summary>
    public static List<string> CompareGold(Profile n, Profile a, bool testCut)
    {
        // Each axis collects its findings and adds one "worse on …" problem when it has any; an
        // axis without findings adds nothing.
        var problems = new List<string>();
        var inv = CultureInfo.InvariantCulture;
        // New families the approved film lacks; blue is excused only when the approved film
        // recorded no families at all.
        var extra = n.Families.Except(a.Families)
            .Where(f => f != "blue" || a.Families.Count > 0).ToList();
        // Euclidean RGB distance in 0..1 units: stages (0.1, 0.1, 0.1) and (0.2, 0.2, 0.2) are
        // about 0.17 apart, beyond the 0.12 limit.
        var stageDist = Math.Sqrt(n.Stage.Zip(a.Stage, (x, y) => (x - y) * (x - y)).Sum());
        var branding = new List<string>();
        if (extra.Count > 0) branding.Add($"uses {string.Join(", ", extra.OrderBy(x => x, StringComparer.Ordinal))}, which the approved film never does");
        if (stageDist > 0.12 || Math.Abs(n.StageLuma - a.StageLuma) > 0.08) branding.Add($"stage colour {Hex(n.Stage)} (luminance {n.StageLuma.ToString("0.00", inv)}) vs the approved {Hex(a.Stage)} ({a.StageLuma.ToString("0.00", inv)})");
        if (a.Logo && !n.Logo) branding.Add("no logo / wordmark, the approved film shows the brand's mark");
        if (branding.Count > 0) problems.Add("worse on branding: " + string.Join("; ", branding));

        var type = new List<string>();
        // Stomps are judged only when the approved film has three or more. With 10 approved, the
        // new film needs at least 4, so 3 is flagged.
        if (a.Stomps >= 3 && n.Stomps < a.Stomps * 0.4) type.Add($"{n.Stomps} stomp runs vs {a.Stomps} in the approved film — the brand's type energy is missing");
        // Peak type may fall to 75% of the approved peak, and hook and close hits to 60%.
        if (a.PeakType > 0 && n.PeakType < a.PeakType * 0.75) type.Add($"peak type {n.PeakType.ToString("0", inv)} px vs {a.PeakType.ToString("0", inv)} px");
        if (a.HookHits > 0 && n.HookHits < a.HookHits * 0.6) type.Add($"{n.HookHits} type hits in the hook vs {a.HookHits}");
        if (a.CloseHits > 0 && n.CloseHits < a.CloseHits * 0.6) type.Add($"{n.CloseHits} type hits in the close vs {a.CloseHits}");
        if (type.Count > 0) problems.Add("worse on type: " + string.Join("; ", type));

        var screens = new List<string>();
        // Subject is a fraction of frame width, and the new film may fall up to 8 points short: an
        // approved 0.50 flags anything below 0.42.
        if (a.Subject > 0 && n.Subject < a.Subject - 0.08) screens.Add($"product shown at {(n.Subject * 100).ToString("0", inv)}% of the frame width on average vs {(a.Subject * 100).ToString("0", inv)}%");
        if (a.UiText > 0 && n.UiText < a.UiText * 0.8) screens.Add($"UI text {n.UiText.ToString("0", inv)} px tall (median) vs {a.UiText.ToString("0", inv)} px — smaller, harder to read");
        // Rich share may fall up to 15 points below the approved share. A new film with no product
        // scenes at all is reported separately, unless it is a test cut.
        if (a.ProductScenes > 0 && n.ProductScenes > 0 && n.RichShare < a.RichShare - 0.15)
            screens.Add($"{n.FlatScenes} of {n.ProductScenes} product scenes are flat screenshots ({(n.RichShare * 100).ToString("0", inv)}% live or designed vs {(a.RichShare * 100).ToString("0", inv)}% in the approved film) — show the product as live UI (M.component, animated states) or a designed board");
        else if (a.ProductScenes > 0 && n.ProductScenes == 0 && !testCut) screens.Add($"no product screen anywhere — the approved film shows the product in {a.ProductScenes} scenes");
        if (screens.Count > 0) problems.Add("worse on screens: " + string.Join("; ", screens));

        // Composition fails when problems per 30 s exceed 1.5 times the approved rate plus 2, so
        // an approved 2.0 allows up to 5.0.
        if (n.ProblemsPer30 > a.ProblemsPer30 * 1.5 + 2)
            problems.Add($"worse on composition: {n.ProblemsPer30.ToString("0.0", inv)} in-motion / scene-fill problems per 30 s vs {a.ProblemsPer30.ToString("0.0", inv)} in the approved film");

        // The approved film's biggest moment is its showpiece subject when it has one, else its
        // peak subject.
        var aShow = a.ShowpieceSubject >= 0 ? a.ShowpieceSubject : a.PeakSubject;
        // A new showpiece more than 10 points of frame width smaller is flagged. A missing one is
        // flagged only when the approved film had a showpiece.
        if (n.ShowpieceSubject >= 0 && aShow > 0 && n.ShowpieceSubject < aShow - 0.1)
            problems.Add($"worse on wow: the showpiece's subject peaks at {(n.ShowpieceSubject * 100).ToString("0", inv)}% of the frame width vs {(aShow * 100).ToString("0", inv)}% at the approved film's biggest moment");
        else if (n.ShowpieceSubject < 0 && a.ShowpieceSubject >= 0)
            problems.Add("worse on wow: no showpiece, the approved film has one");

        return problems;
    }

    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
