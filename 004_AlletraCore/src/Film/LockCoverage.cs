/*
 * Decides, for one film brief against a resolved brand lock, which parts reuse approved material
 * and which must be designed. Compute compares each placed screenshot's thumbnail with the lock's
 * approved screenshots and marks it approved, changed or new. It links screens to approved product
 * boards and components by shared words, derives the outdated and reused board lists, then
 * classifies each brief feature as board, live, changed or new. The computed properties read only
 * Features and Screens, so a freshly computed object and one loaded by Saved give the same
 * answers. DesignText, PerformText and Report turn the result into authoring blocks and log lines,
 * and Save stores it as JSON after refreshing the Perform and Summary snapshots.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Alletra.Core.Film;

/// <summary>
/// The coverage map for the Brand Lock: is a feature already shown somewhere we can
/// reuse, or must a new board be designed? A board claims the feature if it proves the same
/// need; a screen shows it if it is the same application surface, or changed but proves the
/// same moment. A changed screen is new evidence and overrides an older approved board.
/// The approved boards that prove a changed screen are outdated.
/// </summary>
public sealed class LockCoverage
{
    public const double SamePictureMax = 0.012;   // 1.2 % of pixels differing by more than 16

    public const string FileName = "lock-coverage.json";

    [JsonPropertyName("brand")] public string Brand { get; set; } = "";
    [JsonPropertyName("lockedComponents")] public int LockedComponents { get; set; }
    /// <summary>
    /// Ids of every approved board except the outdated ones, so boards of any kind are counted
    /// here, not only product boards.
    /// </summary>
    [JsonPropertyName("reused")]           public List<string> Reused { get; set; } = new();
    /// <summary>
    /// Sorted, distinct ids of the boards linked to a changed screen; Compute fills it before the
    /// feature loop, which reads it.
    /// </summary>
    [JsonPropertyName("outdated")]         public List<string> Outdated { get; set; } = new();
    /// <summary>
    /// Stored snapshot of Perform; the code itself reads the Perform property, and Compute and Save
    /// refresh this list before it is serialized.
    /// </summary>
    [JsonPropertyName("perform")]          public List<string> PerformIds { get; set; } = new();
    [JsonPropertyName("features")]         public List<FeatureCover> Features { get; set; } = new();
    [JsonPropertyName("screens")]          public List<ScreenCover> Screens { get; set; } = new();
    /// <summary>
    /// Stored snapshot of Summary, refreshed at the same points as PerformIds.
    /// </summary>
    [JsonPropertyName("summary")]          public string SummaryText { get; set; } = "";

    /// <summary>
    /// Features that still need design work; board and live features are already covered.
    /// </summary>
    [JsonIgnore]
    public List<FeatureCover> NewFeatures =>
        Features.Where(f => f.Status is "new" or "changed").ToList();
    /// <summary>new material no feature names (a free screenshot)</summary>
    [JsonIgnore]
    public List<ScreenCover> LooseScreens
    {
        get
        {
            // A new or changed feature claims its screens, so only unclaimed screens are loose; an
            // approved screen is never loose, even when no feature claims it.
            var used = new HashSet<string>(NewFeatures.SelectMany(f => f.Screens));
            return Screens.Where(s => s.Status != "approved" && !used.Contains(s.File)).ToList();
        }
    }
    /// <summary>how many designed shots this film plans (the job, in the brief)</summary>
    [JsonIgnore]
    public int DesignCount => NewFeatures.Count + LooseScreens.Count;
    /// <summary>the screens the film actually designs and performs: new material, plus the product's changed UI</summary>
    [JsonIgnore]
    public List<string> Perform
    {
        get
        {
            var used = new HashSet<string>(NewFeatures.SelectMany(f => f.Screens));
            // A screen is performed when it is not approved, or when a new or changed feature
            // names it. Example: approved a.png named by a new feature, plus new b.png named by
            // none, gives both ids.
            return Screens.Where(s => s.Status != "approved" || used.Contains(s.File)).Select(s => s.Id).ToList();
        }
    }
    /// <summary>
    /// Reused counts every non-outdated board, not only product boards.
    /// </summary>
    [JsonIgnore]
    public string Summary => $"Reusing {Reused.Count} approved screens, designing {DesignCount} new";

    /// <summary>the COVERAGE block for the authoring (all roles): exactly what the script adds</summary>
    public string DesignText
    {
        get
        {
            var lines = new List<string>
            {
                "# COVERAGE — what the approved look already shows, and what this film designs (decided before this pass)"
            };
            // Features covered by fresh boards follow the reused ids, so the author sees which
            // need each board answers.
            var boardsUsed = Features.Where(f => f.Status == "board").ToList();
            lines.Add("REUSED — already in the film as approved boards (never plan, copy or re-design them): "
                      + (Reused.Count == 0 ? "none" : string.Join(", ", Reused))
                      + (boardsUsed.Count == 0 ? "" : ". Features they cover: " + string.Join("; ",
                          boardsUsed.Select(f => $"{f.Title} → {string.Join(", ", f.Boards)}"))) + ".");
            var live = Features.Where(f => f.Status == "live").ToList();
            if (live.Count > 0)
                lines.Add("SHOWN AS APPROVED LIVE UI (no new board): " + string.Join("; ",
                    live.Select(f => $"{f.Title} → {string.Join(", ", f.Live.Take(4))}")) + ".");
            if (Outdated.Count > 0)
                lines.Add($"OUTDATED — the product's UI changed ({string.Join(", ", Screens.Where(s => s.Status == "changed").Select(s => s.File))}): the NEW screenshot wins; these approved boards are left out of this film: {string.Join(", ", Outdated)}.");
            // With nothing to design, the block ends here without the numbered DESIGN NEW list.
            if (DesignCount == 0)
            {
                lines.Add("DESIGN NEW: nothing — the approved boards and live UI cover every feature and screen of this film.");
                return string.Join("\n", lines);
            }
            lines.Add($"DESIGN NEW — exactly these {DesignCount} shot{(DesignCount == 1 ? "" : "s")}, and nothing else: plan.json lists them, each a designed board in the LOCKED look (the locked type system, stage, palette, window material and signature moves from direction.json / system.css; never a banned colour), with the real labels and data of its screenshot:");
            // One counter numbers the features first and the loose screens after them, so two new
            // features and one loose screen are listed as 1, 2, 3.
            var i = 0;
            foreach (var f in NewFeatures)
            {
                i++;
                // Each file is looked up in Screens to annotate it: a changed screen names the
                // boards it replaces, any other found screen is marked as a new screenshot, and a
                // file not found gets no note.
                var src = f.Screens.Count == 0
                    ? "no screenshot shows it — design it in the locked system from the brief (the UI kit, or a concept board)"
                    : string.Join(", ", f.Screens.Select(s =>
                        $"src/{s}" + (Screens.FirstOrDefault(x => x.File == s) is { } prev
                            ? (prev.Status == "changed" ? " (CHANGED UI — replaces " + string.Join(", ", prev.Boards) + ")" : " (new screenshot)")
                            : "")));
                // Feature text longer than 300 characters is cut to its first 300.
                lines.Add($"{i}. {f.Title} — {(f.Text.Length > 300 ? f.Text[..300] : f.Text)} — from {src}");
            }
            foreach (var s in LooseScreens)
            {
                i++;
                lines.Add($"{i}. The screen src/{s.File}" + (s.Label.Length == 0 ? "" : $" (“{s.Label}”)")
                    + $" — {(s.Status == "changed" ? "its UI changed" : "a new screenshot")} no feature names; design the shot it proves");
            }
            return string.Join("\n", lines);
        }
    }

    public List<string> Report
    {
        get
        {
            var l = new List<string> { $"COVERAGE: {Summary} ({LockedComponents} approved live components)" };
            foreach (var f in Features)
            {
                // Status picks the wording; any status other than board, live or changed,
                // including new, falls to the default arm.
                var did = f.Status switch
                {
                    "board" => "REUSED approved board " + string.Join(", ", f.Boards),
                    "live" => "REUSED approved live UI " + string.Join(", ", f.Live.Take(4)),
                    "changed" => "DESIGN NEW (UI changed) from " + string.Join(", ", f.Screens),
                    _ => "DESIGN NEW" + (f.Screens.Count > 0 ? " from " + string.Join(", ", f.Screens) : " (no screenshot — locked system)"),
                };
                l.Add($"  feature “{f.Title}”: {did}{(f.Why.Length == 0 ? "" : " — " + f.Why)}");
            }
            foreach (var s in Screens)
                l.Add($"  screen {s.File}: {s.Status}{(s.Match.Length == 0 || s.Match == s.File ? "" : " (= approved " + s.Match + ")")}"
                      + (s.Boards.Count == 0 ? "" : " · boards " + string.Join(", ", s.Boards))
                      + (s.Components.Count == 0 ? "" : $" · {s.Components.Count} approved components"));
            foreach (var s in LooseScreens)
                l.Add($"  DESIGN NEW: screen {s.File} ({s.Status}, no feature names it)");
            if (Outdated.Count > 0)
                l.Add("  OUTDATED approved boards (left out of the film): " + string.Join(", ", Outdated));
            return l;
        }
    }

    // ------------------------------------------------------------ words

    static readonly HashSet<string> StopWords = new()
    {
        "the", "and", "for", "you", "your", "yours", "with", "that", "this", "its", "it's", "are", "was",
        "were", "has", "have", "had", "into", "onto", "from", "out", "off", "all", "any", "every", "each",
        "one", "two", "ten", "not", "but", "can", "will", "just", "now", "ever", "plus", "more", "most",
        "than", "then", "them", "they", "their", "what", "when", "where", "who", "how", "why", "our",
        "ours", "via", "per", "like", "about", "over", "under", "also", "only", "own", "get", "got", "let",
        "lets", "use", "using", "product", "app", "screen", "new", "feature", "real", "make", "made",
        "ready", "show", "shows", "shown", "window", "panel", "png", "jpg",
    };

    /// <summary>
    /// Matches a heading such as "FEATURE 2 — Export: Send the deck", where an em dash or hyphen
    /// may follow the number. The title runs up to the first colon and is trimmed later; the rest
    /// of the line is the text.
    /// </summary>
    static readonly Regex FeatureHeading = new(@"^FEATURE \d+\s*[—-]\s*([^:]+):\s*(.*)$");

    /// <summary>
    /// The meaningful words of a phrase, in one canonical form: lowercase, digits gone, common
    /// and dropped words gone, endings trimmed.
    /// </summary>
    public static HashSet<string> Words(string s, ISet<string>? drop = null)
    {
        var set = new HashSet<string>();
        // Splits on any run of characters that are neither letters nor digits, so "auto-save"
        // yields "auto" and "save".
        foreach (var raw in Regex.Split(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+"))
        {
            // Tokens under three characters, digit-only tokens, stop words and dropped words are
            // skipped before any ending is trimmed.
            if (raw.Length < 3 || raw.All(char.IsDigit) || StopWords.Contains(raw)) continue;
            if (drop is not null && drop.Contains(raw)) continue;
            var w = raw;
            // Only the first matching ending is trimmed, each with a length floor: "libraries"
            // becomes "library", "loading" becomes "load", "exported" becomes "export" and
            // "charts" becomes "chart", while "class" keeps its double s.
            if (w.EndsWith("ies", StringComparison.Ordinal) && w.Length > 4) w = w[..^3] + "y";
            else if (w.EndsWith("ing", StringComparison.Ordinal) && w.Length > 5) w = w[..^3];
            else if (w.EndsWith("ed", StringComparison.Ordinal) && w.Length > 4) w = w[..^2];
            else if (w.EndsWith('s') && !w.EndsWith("ss", StringComparison.Ordinal) && w.Length > 3) w = w[..^1];
            // The trimmed form is checked again, so "features" becomes "feature", which is a stop
            // word and is dropped.
            if (StopWords.Contains(w) || (drop is not null && drop.Contains(w))) continue;
            set.Add(w);
        }
        return set;
    }

    /// <summary>FEATURE 1 — Title: text</summary>
    public static List<(string title, string text)> BriefFeatures(FilmBrief b)
    {
        var features = new List<(string, string)>();
        (string, string)? cur = null;
        var onScreen = false;
        // A heading starts a feature and adds any feature still open to the list.
        foreach (var line in b.Script.Split('\n'))
        {
            if (FeatureHeading.Match(line) is { Success: true } m)
            {
                if (cur is not null) features.Add(cur.Value);
                cur = (m.Groups[1].Value.Trim(), m.Groups[2].Value);
                onScreen = false;
                continue;
            }
            if (cur is null) continue;
            var t = line.Trim();
            // A blank line, or a line that upper-casing leaves unchanged and that holds a colon (a
            // section heading in capitals), closes the open feature.
            if (t.Length == 0 || (t.ToUpperInvariant() == t && t.Contains(':') && !t.StartsWith("On-screen", StringComparison.Ordinal)))
            {
                features.Add(cur.Value);
                cur = null;
                continue;
            }
            // The On-screen line itself is not appended. Only the lines after it are joined with a
            // space, until the feature closes, and lines before it are ignored.
            if (t.StartsWith("On-screen", StringComparison.Ordinal)) onScreen = true;
            else if (onScreen)            // the On-screen line overflowing
                cur = (cur.Value.Item1, cur.Value.Item2 + " " + t);
        }
        // A feature still open when the script ends is kept.
        if (cur is not null) features.Add(cur.Value);
        // the brief wins — anything it lists that the script never named becomes its own feature
        var drop = Words(b.Product);
        foreach (var wanted in b.Features.Where(f => f.Trim().Length > 0))
        {
            var w = Words(wanted, drop);
            if (features.Any(f =>
            {
                var fw = Words(f.Item1 + " " + f.Item2, drop);
                var tw = Words(f.Item1, drop);
                // && binds tighter than ||. A brief item is covered when all of a script title's
                // words appear in it, or when it shares at least two words with that title plus
                // its text. Example: "Export to PDF" gives {export, pdf}, which covers the script
                // title "Export".
                return tw.Count > 0 && tw.IsSubsetOf(w) || fw.Intersect(w).Count() >= 2;
            })) continue;
            // An uncovered brief item becomes a feature whose title and text are both the item.
            features.Add((wanted, wanted));
        }
        return features;
    }

    // ------------------------------------------------------------ pictures

    /// <summary>fraction of sampled pixels differing by more than 16</summary>
    public static double PictureDistance(PictureThumb a, PictureThumb b)
    {
        // Aspect ratios 0.03 or more apart, different sample counts or no samples all count as
        // fully different, 1.
        if (Math.Abs(a.Aspect - b.Aspect) >= 0.03 || a.Pixels.Length != b.Pixels.Length || a.Pixels.Length == 0) return 1;
        var far = 0;
        for (var i = 0; i < a.Pixels.Length; i++)
            if (Math.Abs(a.Pixels[i] - b.Pixels[i]) > 16) far++;
        // Example: 1000 samples with 10 far apart give 0.01, which is within SamePictureMax and
        // counts as the same picture.
        return (double)far / a.Pixels.Length;
    }

    /// <summary>
    /// The approved screenshots: the PNG and JPEG images in the lock's film/assets folder,
    /// logos left out, ordered by file name.
    /// </summary>
    public static List<string> ApprovedScreens(ResolvedLock r)
    {
        var dir = Path.Combine(r.Folder, "film", "assets");
        // A missing folder gives an empty list. Ordinal name order makes later ties in Compute
        // resolve the same way on every run, because LINQ ordering is stable.
        if (!Directory.Exists(dir)) return new();
        return Directory.GetFiles(dir)
            .Where(f => new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Where(f => !Path.GetFileName(f).StartsWith("logo", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
    }

    // ------------------------------------------------------------ classification

    public static LockCoverage Compute(FilmBrief b, ResolvedLock r, Func<string, PictureThumb?> thumbnail)
    {
        var drop = Words(b.Product);                               // the product's own name: every beat is about it
        // The brand's words are dropped as well as the product's.
        drop.UnionWith(Words(r.Lock.Brand));

        var boards = BrandLock.ApprovedBoards(r);
        // Only product boards are matched against screens and features; every board still counts
        // toward Reused.
        var pictures = boards.Where(x => x.Kind == "product").ToList();
        // Each component's id string is read, and components without one are left out.
        var components = BrandLock.Components(r)
            .Select(c => (c["id"] as JsonValue)?.TryGetValue<string>(out var id) == true ? id : "")
            .Where(id => id.Length > 0).ToList();

        var cov = new LockCoverage { Brand = r.Lock.Brand, LockedComponents = components.Count };
        // Approved screenshots without a thumbnail are left out, so they can neither match a
        // screen nor make one changed.
        var approved = ApprovedScreens(r).Select(u => (name: Path.GetFileName(u), img: thumbnail(u))).Where(o => o.img != null).ToList();

        foreach (var asset in DesignPassRules.Screenshots(b))     // exactly the shots the film places
        {
            var s = new ScreenCover
            {
                File = Path.GetFileName(asset), Id = BrandLock.AssetId(asset),
                Label = b.AssetNotes.GetValueOrDefault(asset, ""),
            };
            // Without a thumbnail the screen stays new.
            var t = thumbnail(asset);
            if (t is not null)
            {
                // exact UI match: smallest difference, ties go to the approved file of the same name
                var best = approved.Select(o => (o.name, d: PictureDistance(o.img!, t)))
                                   .OrderBy(x => x.d).ThenBy(x => x.name == s.File ? 0 : 1)
                                   .Select(x => ((string name, double d)?)x).FirstOrDefault();
                // The nullable cast makes FirstOrDefault over no approved images give null, not a
                // default tuple with distance 0 that would pass the threshold. The closest picture
                // within SamePictureMax marks the screen approved; otherwise an approved file of
                // the same name marks it changed; otherwise it stays new.
                if (best is { } hit && hit.d <= SamePictureMax) { s.Status = "approved"; s.Match = hit.name; }
                else if (approved.Any(o => o.name == s.File)) { s.Status = "changed"; s.Match = s.File; }
            }

            // The screen's id with hyphens as spaces, plus its label.
            var any = Words($"{s.Id.Replace('-', ' ')} {s.Label}", drop);

            // which approved product boards and components prove THIS screen
            if (s.Status != "new")
            {
                // For a changed screen Match is its own file name, so this is the screen's own
                // asset id.
                var matchId = BrandLock.AssetId(s.Match);
                var mw = Words(matchId.Replace('-', ' '), drop);
                mw.UnionWith(any);
                // A product board proves the screen when all of its title words lie in the screen
                // words, when it shares two words with title and claim, or when it shares three
                // with title, claim and why.
                s.Boards = pictures.Where(x =>
                        { var tw = Words(x.Title, drop); if (tw.Count > 0 && tw.IsSubsetOf(mw)) return true;
                          if (mw.Intersect(Words($"{x.Title} {x.Claim}", drop)).Count() >= 2) return true;
                          return mw.Intersect(Words($"{x.Title} {x.Claim} {x.Why}", drop)).Count() >= 3; })
                    .Select(x => x.Id).ToList();
                // Components belong to the screen when their id is the matched asset id followed
                // by a hyphen and more.
                s.Components = components.Where(c => c.StartsWith(matchId + "-", StringComparison.Ordinal)).ToList();
            }
            cov.Screens.Add(s);
        }
        // Outdated is built before Reused and before the feature loop, since both read it.
        cov.Outdated = cov.Screens.Where(s => s.Status == "changed").SelectMany(s => s.Boards)
            .Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        cov.Reused = boards.Select(x => x.Id).Where(x => !cov.Outdated.Contains(x)).ToList();

        foreach (var (title, text) in BriefFeatures(b))
        {
            var f = new FeatureCover { Title = title, Text = text };
            var fw = Words(title + " " + text, drop);
            // Boards use the same title-subset or two-shared-words rule as brief items, but
            // without the three-word rule that screens get.
            var used = pictures.Where(x =>
                { var tw = Words(x.Title, drop); return tw.Count > 0 && tw.IsSubsetOf(fw) || fw.Intersect(Words($"{x.Title} {x.Claim}", drop)).Count() >= 2; })
                .Select(x => x.Id).ToList();
            // A screen belongs to the feature when its id words all lie in the feature's words, or
            // when its label shares two words with them.
            var featureScreens = cov.Screens.Where(s =>
            {
                var tw = Words(s.Id.Replace('-', ' '), drop);
                return tw.Count > 0 && tw.IsSubsetOf(fw) || fw.Intersect(Words(s.Label, drop)).Count() >= 2;
            }).ToList();
            var fresh = used.Where(x => !cov.Outdated.Contains(x)).ToList();
            // Any non-outdated board makes the feature a board feature, even if other matched
            // boards are outdated.
            if (fresh.Count > 0) { f.Status = "board"; f.Boards = fresh; }
            else if (used.Count > 0)
            {
                // All matched boards are outdated, so the feature is designed from its changed
                // screens only; the approved or new screens it names are not listed.
                f.Status = "changed";
                f.Screens = featureScreens.Where(s => s.Status == "changed").Select(s => s.File).ToList();
                f.Why = string.Join(", ", used) + " outdated";
            }
            else if (featureScreens.FirstOrDefault(s => s.Status == "approved" && s.Components.Count > 0 &&
                fw.Intersect(Words(BrandLock.AssetId(s.Match).Replace('-', ' '), drop)).Any()) is { } live)
            {
                // Live uses the first of the feature's approved screens that has components and
                // whose matched asset id shares a word with the feature.
                f.Status = "live";
                f.Live = live.Components;
                f.Screens = new() { live.File };
            }
            else
            {
                f.Status = "new";
                // A new feature keeps every screen it names, whatever their status.
                f.Screens = featureScreens.Select(s => s.File).ToList();
                f.Why = "no approved board or live component shows it";
            }
            cov.Features.Add(f);
        }
        // The snapshots are filled last, once Features and Screens are complete.
        cov.PerformIds = cov.Perform;
        cov.SummaryText = cov.Summary;
        return cov;
    }

    /// <summary>Persist the lock's current-product coverage so every display reads one answer.</summary>
    public static void Save(LockCoverage c, string dir)
    {
        c.PerformIds = c.Perform;
        c.SummaryText = c.Summary;
        // IO and access errors are ignored, so the caller gets no signal when the file is not
        // written.
        try { File.WriteAllText(Path.Combine(dir, FileName), JsonSerializer.Serialize(c, BrandLock.Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Last-computed coverage from the lock folder, or null when none — never recomputes.</summary>
    public static LockCoverage? Saved(string dir)
    {
        try
        {
            var p = Path.Combine(dir, FileName);
            if (!File.Exists(p)) return null;
            // A missing file, IO, access or JSON errors, or a document holding only JSON null all
            // give null.
            return JsonSerializer.Deserialize<LockCoverage>(File.ReadAllText(p), BrandLock.Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>the PERFORM block for the authoring (all roles): the only product screenshots to fly around</summary>
    public static string PerformText(LockCoverage c)
    {
        // Reads the Perform property rather than PerformIds, so a loaded object answers from its
        // own Features and Screens.
        var perform = new HashSet<string>(c.Perform);
        var shots = c.Screens.Where(s => perform.Contains(s.Id)).ToList();
        // With nothing to perform, the block is an empty string.
        if (shots.Count == 0) return "";
        return "# PERFORM THE NEW SCREENS (new material this film adds — no approved board or live component shows it)\n"
               + string.Join("\n", shots.Select(s => $"- \"{s.Id}\" ({s.File}{(s.Status == "changed" ? ", the product's CHANGED UI" : "")}" + (s.Label.Length == 0 ? "" : $" — “{s.Label}”") + ")"))
               + "\nThese are the ONLY real screenshots you may put on screen under the locked look (every other product scene stays a designed board or the live UI). Perform them, never show them still: the regions mapped on each (ids under the asset in the brief) are what the camera and cursor aim at. Set the screen on the locked stage in the locked window material, big (≥ 70 % of the frame width, or focused in on the region that proves the line), with a click or a state change on the beat.\n"
               + "  const scr = M.screen(s, \"<id>\", { width, radius }); M.centered(s.world, scr.el)\n"
               + "  scr.focus(regionId, at, dur, { fill, hold }) — frame the region big · scr.overview(at, dur) — back to the whole screen\n"
               + "  scr.click(regionId, at, { punch, glow }) — cursor arc, press, ripple, sfx · scr.type(regionId, \"text\", at, { cps })\n"
               + "  scr.spotlight(regionId, at, dur) · scr.lift(regionId, at, { until, scale }) — the element pops toward the camera\n"
               + "  scr.zoomDemo(canvasRegion, at, { zoom, hold }) — the recording zooms inside the canvas toward the click\n"
               + "  scr.dragTo(fromRegion, toRegion, at, { dur }) — pick up a real element and drop it onto another region\n"
               + "  scr.clickAt(px, py, at, { zoom }) — a click at an exact image point · scr.cascade(region, at) — rows resolve top-down";
    }

    /// <summary>
    /// One feature's verdict: Boards is filled for board, Live and a single screen for live,
    /// Screens for changed and new, and Why for changed and new.
    /// </summary>
    public sealed class FeatureCover
    {
        [JsonPropertyName("title")]   public string Title { get; set; } = "";
        [JsonPropertyName("text")]    public string Text { get; set; } = "";
        [JsonPropertyName("status")]  public string Status { get; set; } = "new";   // board, live, new, changed
        [JsonPropertyName("boards")]  public List<string> Boards { get; set; } = new();
        [JsonPropertyName("screens")] public List<string> Screens { get; set; } = new();
        [JsonPropertyName("live")]    public List<string> Live { get; set; } = new();
        [JsonPropertyName("why")]     public string Why { get; set; } = "";
    }
    /// <summary>
    /// Match holds the approved file the screen matched, or its own name when it is changed; Boards
    /// and Components are filled only when the screen is not new.
    /// </summary>
    public sealed class ScreenCover
    {
        [JsonPropertyName("file")]       public string File { get; set; } = "";
        [JsonPropertyName("id")]         public string Id { get; set; } = "";
        [JsonPropertyName("label")]      public string Label { get; set; } = "";
        [JsonPropertyName("status")]     public string Status { get; set; } = "new";   // approved, changed, new
        [JsonPropertyName("match")]      public string Match { get; set; } = "";
        [JsonPropertyName("boards")]     public List<string> Boards { get; set; } = new();
        [JsonPropertyName("components")] public List<string> Components { get; set; } = new();
    }
}
