using System.Text.Json.Serialization;

namespace Alletra.Core;

/// <summary>One plan's limits as the server defines them. Every number comes
/// from the server's catalog rather than from this codebase, so a price change
/// or a new allowance appears without a new desktop build. Null means unlimited,
/// which is a different statement from zero.</summary>
public sealed class PlanNumbers
{
    [JsonPropertyName("credits")] public int Credits { get; set; }
    [JsonPropertyName("included_seats")] public int IncludedSeats { get; set; }
    [JsonPropertyName("seat_credits")] public int SeatCredits { get; set; }
    [JsonPropertyName("welcome_credits")] public int WelcomeCredits { get; set; }
    [JsonPropertyName("recording_seconds")] public int? RecordingSeconds { get; set; }
    [JsonPropertyName("brand_kits")] public int? BrandKits { get; set; }
    [JsonPropertyName("films")] public int Films { get; set; }
    [JsonPropertyName("storage_gb")] public int? StorageGB { get; set; }
    [JsonPropertyName("export_height")] public int? ExportHeight { get; set; }
    [JsonPropertyName("own_keys")] public bool OwnKeys { get; set; }
    [JsonPropertyName("extra_seats")] public bool ExtraSeats { get; set; }
    [JsonPropertyName("price_month")] public int PriceMonth { get; set; }
    [JsonPropertyName("price_year")] public int PriceYear { get; set; }
    [JsonPropertyName("seat_month")] public int SeatMonth { get; set; }
    [JsonPropertyName("seat_year")] public int SeatYear { get; set; }

    /// <summary>Trials a new Free account gets, keyed by the raw feature
    /// name so a feature added to the server is handled without an app release.</summary>
    [JsonPropertyName("trials")] public Dictionary<string, int> Trials { get; set; } = new();
}

/// <summary>The plans this build knows about, and any that arrived since.
///
/// The server's catalog replaces the bundled one when it arrives, and is kept
/// so the next launch starts from it. A plan the server's catalog does not
/// cover falls back to the bundled numbers.
///
/// The server is the authority on all of it. These numbers only decide what a
/// founder is shown; an over-allowance still fails in the cloud.</summary>
public static class PlanCatalog
{
    static readonly object gate = new();
    static Dictionary<Plan, PlanNumbers> current = new();
    static IPreferenceStore? store;
    const string Key = "planCatalog.v2";

    /// <summary>The catalog this build ships with, used for any plan the
    /// server's catalog does not cover.</summary>
    public static readonly IReadOnlyDictionary<Plan, PlanNumbers> BuiltIn =
        new Dictionary<Plan, PlanNumbers>
        {
            [Plan.Free] = new()
            {
                Credits = 0,
                IncludedSeats = 1,
                WelcomeCredits = 50,
                RecordingSeconds = 300,
                Trials = new() { ["launch_film"] = 1, ["motion_graphic"] = 3 },
                StorageGB = 2,
                ExportHeight = 1080,
            },
            [Plan.Creator] = new()
            {
                Credits = 50, IncludedSeats = 1, Films = 1,
                StorageGB = 15, ExportHeight = 1440,
                PriceMonth = 4900, PriceYear = 49000,
            },
            [Plan.Pro] = new()
            {
                Credits = 150, IncludedSeats = 2, Films = 3,
                StorageGB = 100, ExportHeight = 2160, OwnKeys = true,
                PriceMonth = 9900, PriceYear = 99000,
            },
            [Plan.Team] = new()
            {
                Credits = 400, IncludedSeats = 5, Films = 5,
                StorageGB = 250, ExportHeight = 2160, OwnKeys = true, ExtraSeats = true,
                PriceMonth = 19900, PriceYear = 199000,
                SeatMonth = 4900, SeatYear = 49000,
            },
        };

    /// <summary>Read the catalog kept from the last time the server answered, if
    /// there is one.</summary>
    public static void Load(IPreferenceStore? preferences)
    {
        // The store is swapped under the same lock Update uses, so a catalog written during Load
        // goes to the store just set.
        lock (gate)
        {
            store = preferences;
            current = new();
            // A missing, empty or unparsable saved catalog leaves current empty, so every plan
            // reads from BuiltIn until Update succeeds.
            if (preferences?.Get(Key) is { Length: > 0 } saved &&
                Parse(saved) is { } parsed) current = parsed;
        }
    }

    public static PlanNumbers Numbers(Plan plan)
    {
        // A plan absent from the server's catalog falls back to BuiltIn per plan, so a partial
        // catalog still answers every plan BuiltIn lists.
        lock (gate) return current.TryGetValue(plan, out var n) ? n : BuiltIn[plan];
    }

    public static void Reset()
    {
        // Dropping the store means a later Update changes memory only and persists nothing until
        // Load runs again.
        lock (gate) { current = new(); store = null; }
    }

    static Dictionary<Plan, PlanNumbers>? Parse(string json)
    {
        try
        {
            var raw = System.Text.Json.JsonSerializer.Deserialize<
                Dictionary<string, PlanNumbers>>(json);
            // A JSON body of "null" deserializes to null and is treated like a parse failure.
            if (raw is null) return null;
            var parsed = new Dictionary<Plan, PlanNumbers>();
            // Names that match no Plan are skipped rather than failing the parse, so a plan added
            // on the server is ignored by this build.
            foreach (var (name, n) in raw)
                if (PlanInfo.FromRaw(name) is Plan plan) parsed[plan] = n;
            return parsed;
        }
        catch (System.Text.Json.JsonException _) { return null; }
    }

    /// <summary>Accept the server's catalog body. An answer that does not parse or
    /// lacks the Creator plan is left alone, so a malformed answer degrades to the
    /// numbers already held rather than to nothing at all.</summary>
    public static void Update(string json)
    {
        // Parsing happens outside the lock; only the swap and the save are guarded, so a slow
        // parse never blocks Numbers.
        if (Parse(json) is not { } parsed || !parsed.ContainsKey(Plan.Creator)) return;
        lock (gate)
        {
            // The whole dictionary is replaced, never merged, so a plan dropped from the server's
            // catalog falls back to BuiltIn on its next read.
            current = parsed;
            // Keep the body the server sent rather than a re-serialization of it,
            // so an allowance added there is available next launch too.
            store?.Set(Key, json);
        }
    }
}

/// <summary>How every surface describes a plan: its name, what it grants,
/// and what it's worth paid up front versus by month.
///
/// Everything is written from the plan catalog, so the words and the numbers
/// cannot drift apart.</summary>
public static class PlanInfo
{
    /// <summary>The plan's display name.</summary>
    public static string Title(this Plan p) => p switch
    {
        Plan.Free => "Free",
        Plan.Creator => "Creator",
        Plan.Pro => "Pro",
        _ => "Team",
    };

    /// <summary>The server's name for a plan, as it appears on the account.</summary>
    public static string Raw(this Plan p) => p.ToString().ToLowerInvariant();

    /// <summary>The plan a server-supplied name refers to.</summary>
    public static Plan? FromRaw(string? s) =>
        s is not null && Enum.TryParse(s, true, out Plan p) && Enum.IsDefined(p) ? p : null;

    public static string Tagline(this Plan p) => p switch
    {
        Plan.Free => "Try Alletra and make your first Launch Film.",
        Plan.Creator => "For makers shipping a launch every month.",
        Plan.Pro => "For founders and small teams of two.",
        _ => "For teams making videos together.",
    };

    public static bool IsPaid(this Plan p) => p != Plan.Free;

    public static PlanNumbers Numbers(this Plan p) => PlanCatalog.Numbers(p);

    public static int Credits(this Plan p) => p.Numbers().Credits;
    public static int Films(this Plan p) => p.Numbers().Films;

    public static int Seats(this Plan p) => p.Numbers().IncludedSeats;

    /// <summary>Whole dollars, the way every surface presents prices.</summary>
    public static int Monthly(this Plan p) => p.Numbers().PriceMonth / 100;
    /// <summary>
    /// Integer division truncates cents: 49000 becomes 490, and 4950 would show as 49.
    /// </summary>
    public static int Yearly(this Plan p) => p.Numbers().PriceYear / 100;
    /// <summary>
    /// Prices are in cents, so a year divided by 1200 is whole dollars a month: 49000 / 1200 =
    /// 40.83, shown as 41; 99000 gives 82.5, which rounds away from zero to 83.
    /// </summary>
    public static int YearlyPerMonth(this Plan p) =>
        (int)Math.Round(p.Numbers().PriceYear / 1200.0, MidpointRounding.AwayFromZero);
    public static int SeatMonthly(this Plan p) => p.Numbers().SeatMonth / 100;
    public static int SeatYearly(this Plan p) => p.Numbers().SeatYear / 100;

    public static int? BrandLimit(this Plan p) => p.Numbers().BrandKits;
    public static int? ExportHeight(this Plan p) => p.Numbers().ExportHeight;
    public static bool OwnKeys(this Plan p) => p.Numbers().OwnKeys;
    public static int? StorageGB(this Plan p) => p.Numbers().StorageGB;

    /// <summary>The numeric rows for the plan picker, in the order the picker
    /// shows them. Both wordings of each figure live here rather than in the
    /// picker, because Free is the only plan that is not counted in a month.</summary>
    public static IReadOnlyList<(string Label, string Value)> Facts(this Plan p)
    {
        var n = p.Numbers();
        // Pro and Team share films and credits across seats; only Team shares storage, which the
        // storage row checks separately.
        var shared = p is Plan.Team or Plan.Pro ? ", shared" : "";
        return new (string, string)[]
        {
            ("Videos", "Unlimited"),
            ("Launch Films", p == Plan.Free
                ? $"{(n.Trials.TryGetValue("launch_film", out var trial) ? trial : 1)} to try"
                : $"{n.Films} a month{shared}"),
            ("AI credits", p == Plan.Free
                ? $"{n.WelcomeCredits} one-time"
                : $"{n.Credits} a month{shared}"),
            ("Cloud storage", n.StorageGB is int gb
                ? $"{Gb(gb)}{(p == Plan.Team ? ", shared" : "")}"
                : "Unlimited"),
        };
    }

    /// <summary>What the plan buys, one line per bullet, written from the same
    /// numbers the server enforces. Export sizes come from <see cref="Resolution"/>,
    /// so the word here is the word everywhere else.</summary>
    public static IReadOnlyList<string> Highlights(this Plan p)
    {
        var n = p.Numbers();
        return p switch
        {
            Plan.Free => new[]
            {
                n.RecordingSeconds is int limit
                    ? $"Recordings up to {limit / 60} minutes"
                    : "Unlimited recording length",
                "Director motion graphics to try",
                "Editor, captions and transcript editing",
                $"{Resolution(n.ExportHeight)} exports with “Made with Alletra”",
            },
            Plan.Creator => new[]
            {
                "Unlimited recording length",
                $"No branding, {Resolution(n.ExportHeight)} exports",
                "AI voiceover, images and design layers",
                "Unlimited brand kits",
            },
            Plan.Pro => new[]
            {
                $"{Resolution(n.ExportHeight)} exports",
                $"{n.IncludedSeats} seats in a shared workspace",
                "Use your own AI keys: unlimited Launch Films and AI on them",
            },
            _ => new[]
            {
                $"{n.IncludedSeats} seats, then ${p.SeatMonthly()} a month each",
                "Shared media library",
                "Workspace AI keys, free viewers",
            },
        };
    }

    /// <summary>Said before a plan's own highlights, so a Creator card does not
    /// read as though Free's limitations are still in force. None for Free,
    /// which has no plan below it.</summary>
    public static string? IncludesLine(this Plan p) => p switch
    {
        Plan.Free => null,
        Plan.Creator => "Everything in Free, plus:",
        Plan.Pro => "Everything in Creator, plus:",
        _ => "Everything in Pro, plus:",
    };

    /// <summary>"2K", "4K" or whatever the height is, the way this surface writes
    /// resolution. Single source for the vocabulary every screen repeats.</summary>
    public static string Resolution(int? height) => height switch
    {
        { } v when v >= 2160 => "4K",
        { } v when v >= 1440 => "2K",
        { } v => $"{v}p",
        _ => "4K",
    };

    /// <summary>How this client writes cloud storage: GB below a thousand, TB
    /// above. One rule for the picker, credits and bundles so no surface shows 500 GB where another shows 0.5 TB.</summary>
    public static string Gb(int gb) =>
        gb >= 1000 && gb % 1000 == 0 ? $"{gb / 1000} TB" : $"{gb} GB";

    /// <summary>The cheapest plan a founder has to pick to get exports of that
    /// size. An unlimited export height counts as reaching any size.</summary>
    public static Plan Exporting(int height) =>
        Enum.GetValues<Plan>().FirstOrDefault(
            p => (p.ExportHeight() ?? int.MaxValue) >= height,
            Plan.Pro);

    /// <summary>The free account's recording allowance as text. Every record
    /// button caps at it, so this is the sentence that explains why it stopped.</summary>
    public static string FreeRecordingLimit
    {
        get
        {
            const int fallback = 300;
            // A null allowance, meaning unlimited, still falls back to 300 seconds here, so this
            // text always names a limit.
            var limit = PlanCatalog.Numbers(Plan.Free).RecordingSeconds ?? fallback;
            // 300 reads "5 minutes", 60 reads "1 minute", and 90 reads "90 seconds" because it is
            // not whole minutes.
            return limit % 60 == 0 ? $"{limit / 60} minute{(limit == 60 ? "" : "s")}" : $"{limit} seconds";
        }
    }
}

/// <summary>How each thing the upgrade picker offers is written, in one place.</summary>
public static class FeatureInfo
{
    /// <summary>The server's key for a feature.</summary>
    public static string Raw(this Feature f) => f switch
    {
        Feature.LaunchFilm => "launch_film",
        Feature.MotionGraphic => "motion_graphic",
        Feature.FilmRevision => "film_revision",
        Feature.Voice => "voice",
        Feature.Images => "images",
        Feature.DesignLayers => "design",
        Feature.Master4K => "master_4k",
        Feature.Export2K => "export_2k",
        Feature.Export4K => "export_4k",
        Feature.OwnKeys => "own_keys",
        Feature.Recording => "recording",
        Feature.Branding => "branding",
        Feature.Brands => "brands",
        Feature.Seats => "seats",
        Feature.Downloads => "downloads",
        _ => "storage",
    };

    /// <summary>
    /// Casting to nullable makes FirstOrDefault return null, not the first enum value, for an
    /// unknown key. Raw maps every unlisted feature to "storage", so "storage" resolves to the
    /// first such feature in enum order.
    /// </summary>
    public static Feature? FromRaw(string raw) =>
        Enum.GetValues<Feature>().Cast<Feature?>().FirstOrDefault(f => f!.Value.Raw() == raw);

    /// <summary>How many times a Free account gets to use each one of these.</summary>
    public static int? FreeTries(this Feature f) => f switch
    {
        Feature.LaunchFilm => PlanCatalog.Numbers(Plan.Free).Trials.TryGetValue("launch_film", out var n) ? n : 1,
        Feature.MotionGraphic => PlanCatalog.Numbers(Plan.Free).Trials.TryGetValue("motion_graphic", out var n) ? n : 3,
        _ => null,
    };

    /// <summary>The cheapest plan that gives a founder this, so a locked
    /// control can say what unlocks it.</summary>
    public static Plan Unlocks(this Feature f) => f switch
    {
        // The cheapest plan whose own export height reaches each size, so these
        // follow the catalog rather than the plan names used today.
        Feature.Master4K or Feature.Export4K => PlanInfo.Exporting(2160),
        Feature.Export2K => PlanInfo.Exporting(1440),
        Feature.OwnKeys => Enum.GetValues<Plan>()
            .FirstOrDefault(p => p.OwnKeys(), Plan.Pro),
        Feature.Seats => Plan.Pro,
        _ => Plan.Creator,
    };

    /// <summary>Short and affirmative: what the feature gives.</summary>
    public static string Title(this Feature f) => f switch
    {
        Feature.LaunchFilm => "Launch Films every month",
        Feature.MotionGraphic => "Motion graphics with monthly credits",
        Feature.FilmRevision => "Change any scene of a Launch Film",
        Feature.Voice => "AI voiceover",
        Feature.Images => "AI images",
        Feature.DesignLayers => "AI design layers",
        Feature.Master4K => "4K masters",
        Feature.Export2K => "2K exports",
        Feature.Export4K => "4K exports",
        Feature.OwnKeys => "Your own AI keys",
        Feature.Recording => "Record as long as you like",
        Feature.Branding => "Export without Alletra branding",
        Feature.Brands => "More brand kits",
        Feature.Seats => "Work together",
        Feature.Downloads => "Downloads from your links",
        _ => "More cloud storage",
    };

    /// <summary>What the feature is, for a founder who has produced nothing yet.</summary>
    public static string Pitch(this Feature f) => f switch
    {
        Feature.LaunchFilm => "A complete launch video every month, made by Director from your product and your brand.",
        Feature.MotionGraphic => "Director designs and animates graphics over your video, timed to what you say.",
        Feature.FilmRevision => "Ask Director for a different take on any scene. It re-cuts just that part and keeps the rest.",
        Feature.Voice => "Natural narration in dozens of voices, timed to your edit.",
        Feature.Images => "Generate images and backgrounds in your brand's style, right on the timeline.",
        Feature.DesignLayers => "Slides, lower thirds and callouts designed for your video in one sentence.",
        Feature.Master4K => "Re-render a Launch Film sharp at 4K for big screens and product pages.",
        Feature.Export2K => "Export sharper 2K video with no Alletra branding. Pro and Team export in 4K.",
        Feature.Export4K => "Export in full 4K for big screens and product pages.",
        Feature.OwnKeys => "Use your own Claude, OpenAI, Gemini or ElevenLabs keys: unlimited Launch Films and AI on them, no credits used.",
        Feature.Recording => "Free recordings stop at " + PlanInfo.FreeRecordingLimit + ". Every paid plan records as long as you need.",
        Feature.Branding => "Paid plans export with no opening, no badge and no ending. Just your video.",
        Feature.Brands => "Keep a brand kit for every product, client and campaign.",
        Feature.Seats => "Shared projects, review links, comments and one brand for everyone.",
        Feature.Downloads => "Let the people you share a link with download the video.",
        _ => "Shared projects, the media library and review videos live in the cloud. Recordings stay on your PC.",
    };

    /// <summary>An SF Symbol name, the app's glyph for the feature.</summary>
    public static string Symbol(this Feature f) => f switch
    {
        Feature.LaunchFilm => "sparkles.tv",
        Feature.MotionGraphic => "wand.and.stars",
        Feature.FilmRevision => "film.stack",
        Feature.Voice => "waveform",
        Feature.Images => "photo.on.rectangle.angled",
        Feature.DesignLayers => "square.on.square.dashed",
        Feature.Master4K or Feature.Export4K => "4k.tv",
        Feature.Export2K => "tv",
        Feature.OwnKeys => "key.horizontal",
        Feature.Recording => "record.circle",
        Feature.Branding => "seal",
        Feature.Brands => "paintpalette",
        Feature.Seats => "person.2",
        Feature.Downloads => "arrow.down.circle",
        _ => "externaldrive.badge.icloud",
    };

    /// <summary>What a plan buys in the same four terms everywhere, most
    /// specific feature first.</summary>
    public static IReadOnlyList<string> Offer(this Feature f, Plan plan)
    {
        var n = PlanInfo.Numbers(plan);
        // A plan with 0 films, such as Free, reads "0 Launch Films a month".
        var films = $"{n.Films} Launch Film{(n.Films == 1 ? "" : "s")} a month";
        var credits = $"{n.Credits} AI credits a month";
        var export = $"No branding, {PlanInfo.Resolution(n.ExportHeight)} exports";
        return f switch
        {
            Feature.Recording => new[] { $"Record as long as you need, no {PlanInfo.FreeRecordingLimit} limit", export, films, credits },
            Feature.Branding => new[] { export, "Unlimited recording length", films, credits },
            Feature.Master4K or Feature.Export2K or Feature.Export4K => new[] { $"{PlanInfo.Resolution(n.ExportHeight)} exports, no branding", films, credits, "Unlimited recording length" },
            Feature.LaunchFilm or Feature.MotionGraphic or Feature.FilmRevision => new[] { films, credits, "AI voiceover, images and design layers", export },
            Feature.Voice or Feature.Images or Feature.DesignLayers => new[] { "AI voiceover, images and design layers", credits, films, export },
            Feature.OwnKeys => new[] { "Use your own AI keys: unlimited Launch Films and AI on them", films, credits, "4K exports" },
            _ => new[] { films, credits, export, "Unlimited recording length" },
        };
    }

    /// <summary>What an action typically costs in credits, so a button
    /// can state the cost of the click it is about to make. Null where the
    /// amount depends on what the founder picks next.</summary>
    public static int? TypicalCredits(this Feature f) => f switch
    {
        Feature.MotionGraphic => 15,
        Feature.FilmRevision => 20,
        Feature.Voice => 3,
        Feature.Images => 3,
        Feature.DesignLayers => 5,
        _ => null,
    };
}
