/*
 * Resolves on/off feature switches for the director and showcase pipelines. Each property calls
 * Value, which checks an environment variable first, then the host-installed Overrides reader,
 * then a fallback. That fallback is often another property, so the flags form a dependency tree
 * rooted at Smart, Showcase and constants. Nothing is cached: every read queries the environment
 * and Overrides again, so a change takes effect on the next access. Summary renders the keys in
 * All as one line of text.
 */
namespace Alletra.Core.Film;

/// <summary>
/// Tri-state resolution for Director and showcase features. Precedence is:
/// explicit environment override -> persisted settings.json -> fallback/default.
/// </summary>
public static class DirectorFlags
{
    /// <summary>
    /// Keys reported by Summary, in this order. Every entry must also appear in Summary's
    /// dictionary, or the lookup there throws KeyNotFoundException. Keys that properties read but
    /// that are not listed here, such as director.pictureInPicture and brand.teamSharing, still
    /// resolve but are not reported.
    /// </summary>
    public static readonly string[] All =
    {
        "director.smart", "director.patchFixes", "director.autoFixes",
        "director.readingAudit", "director.audioReactive", "director.keepVisuals",
        "director.posterAndCaption", "director.privacyScrub", "director.tones",
        "director.showcase", "showcase.kit", "showcase.optics", "showcase.hq",
        "showcase.critic", "showcase.designer", "showcase.designPass",
        "showcase.filmAgent", "showcase.liveUI", "showcase.master4k",
        "showcase.frameQA", "showcase.sceneFill", "showcase.energy",
        "showcase.wow3d", "showcase.continuity", "showcase.stomp",
        "showcase.brandLock", "showcase.motionQA", "showcase.storyboardReview",
        "showcase.finishToBar", "brand.variety",
    };

    /// <summary>
    /// Store-backed reader installed by the host. A null answer falls through
    /// to the fallback/default.
    /// </summary>
    public static Func<string, bool?> Overrides { get; set; } = _ => null;

    /// <summary>
    /// Returns the first answer among environment, Overrides and fallback. Because the fallback
    /// argument is evaluated before the call, Value("showcase.frameQA", ShowcaseFilmAgent) resolves
    /// the whole parent chain even when the environment already decides the result.
    /// </summary>
    private static bool Value(string key, bool fallback)
    {
        // The key maps to a variable name by dots to underscores and upper case, e.g.
        // "showcase.master4k" reads ALLETRA_FLAG_SHOWCASE_MASTER4K.
        var env = Environment.GetEnvironmentVariable("ALLETRA_FLAG_" + key.Replace('.', '_').ToUpperInvariant());
        // An empty variable counts as unset. Any other value is false unless it is exactly 1,
        // true, yes or on. The match is case-sensitive, so both "TRUE" and "0" switch the flag
        // off.
        if (env is { Length: > 0 })
            return env is "1" or "true" or "yes" or "on";
        // Overrides is consulted only when the environment is silent. The default reader returns
        // null for every key, so fallbacks apply until the host installs its own reader.
        return Overrides(key) ?? fallback;
    }

    /// <summary>
    /// Smart is the parent of the four director features below, so turning director.smart on
    /// enables them unless each is set individually.
    /// </summary>
    public static bool Smart => Value("director.smart", false);
    public static bool PatchFixes => Value("director.patchFixes", Smart);
    public static bool AutoFixes => Value("director.autoFixes", Smart);
    public static bool ReadingAudit => Value("director.readingAudit", Smart);
    public static bool AudioReactive => Value("director.audioReactive", Smart);
    public static bool KeepVisuals => Value("director.keepVisuals", true);
    public static bool PosterAndCaption => Value("director.posterAndCaption", true);
    public static bool PrivacyScrub => Value("director.privacyScrub", true);
    public static bool Tones => Value("director.tones", false);
    /// <summary>Revisions may play a different screen in a corner window.</summary>
    public static bool PictureInPicture => Value("director.pictureInPicture", false);
    /// <summary>
    /// Showcase defaults on and feeds the showcase chain. Example: with only
    /// ALLETRA_FLAG_SHOWCASE_KIT=0 set, ShowcaseKit is false. Designer, DesignPass and FilmAgent
    /// then fall back to false, and so do FrameQA, SceneFill, FinishToBar and Energy. Optics and HQ
    /// still follow Showcase and stay true.
    /// </summary>
    public static bool Showcase => Value("director.showcase", true);
    public static bool ShowcaseKit => Value("showcase.kit", Showcase);
    public static bool ShowcaseOptics => Value("showcase.optics", Showcase);
    public static bool ShowcaseHQ => Value("showcase.hq", Showcase);
    /// <summary>
    /// Master4K, StoryboardReview and MotionQA fall back to the constant false rather than to a
    /// parent, so turning Showcase on never enables them.
    /// </summary>
    public static bool ShowcaseMaster4K => Value("showcase.master4k", false);
    public static bool ShowcaseCritic => Value("showcase.critic", Showcase);
    public static bool ShowcaseDesigner => Value("showcase.designer", ShowcaseKit);
    public static bool ShowcaseDesignPass => Value("showcase.designPass", ShowcaseKit);
    public static bool ShowcaseFilmAgent => Value("showcase.filmAgent", ShowcaseDesignPass);
    public static bool ShowcaseLiveUI => Value("showcase.liveUI", ShowcaseKit);
    public static bool ShowcaseFrameQA => Value("showcase.frameQA", ShowcaseFilmAgent);
    public static bool ShowcaseSceneFill => Value("showcase.sceneFill", ShowcaseFilmAgent);
    public static bool ShowcaseWow3D => Value("showcase.wow3d", ShowcaseKit);
    public static bool ShowcaseContinuity => Value("showcase.continuity", ShowcaseKit);
    public static bool ShowcaseStomp => Value("showcase.stomp", ShowcaseKit);
    public static bool ShowcaseBrandLock => Value("showcase.brandLock", ShowcaseKit);
    public static bool ShowcaseStoryboardReview => Value("showcase.storyboardReview", false);
    public static bool ShowcaseFinishToBar => Value("showcase.finishToBar", ShowcaseFilmAgent);
    public static bool ShowcaseEnergy => Value("showcase.energy", ShowcaseFilmAgent);
    /// <summary>
    /// Per-beat motion review. Defaults off; opt in with showcase.motionQA.
    /// </summary>
    public static bool ShowcaseMotionQA => Value("showcase.motionQA", false);
    /// <summary>
    /// Internal tuning controls are compiled into the app, but hidden unless a
    /// trusted launch/environment explicitly enables them. This keeps the
    /// proven/internal showcase state reachable without exposing it in the
    /// ordinary product settings.
    /// </summary>
    public static bool ShowsInternalSettings =>
        Environment.GetEnvironmentVariable("ALLETRA_INTERNAL_SETTINGS") == "1" || Overrides("internal.settings") == true;
    public static bool BrandTeamSharing => Value("brand.teamSharing", false);
    /// <summary>
    /// BrandVariety follows ShowcaseKit, so through Showcase it is on by default.
    /// </summary>
    public static bool BrandVariety => Value("brand.variety", ShowcaseKit);

    public static string Summary
    {
        get
        {
            // Each entry invokes its property, so building the summary resolves every flag again
            // on each call.
            var state = new Dictionary<string, bool>
            {
                ["director.smart"] = Smart,
                ["director.patchFixes"] = PatchFixes,
                ["director.autoFixes"] = AutoFixes,
                ["director.readingAudit"] = ReadingAudit,
                ["director.audioReactive"] = AudioReactive,
                ["director.keepVisuals"] = KeepVisuals,
                ["director.posterAndCaption"] = PosterAndCaption,
                ["director.privacyScrub"] = PrivacyScrub,
                ["director.tones"] = Tones,
                ["director.showcase"] = Showcase,
                ["showcase.kit"] = ShowcaseKit,
                ["showcase.optics"] = ShowcaseOptics,
                ["showcase.hq"] = ShowcaseHQ,
                ["showcase.critic"] = ShowcaseCritic,
                ["showcase.designer"] = ShowcaseDesigner,
                ["showcase.designPass"] = ShowcaseDesignPass,
                ["showcase.filmAgent"] = ShowcaseFilmAgent,
                ["showcase.liveUI"] = ShowcaseLiveUI,
                ["showcase.master4k"] = ShowcaseMaster4K,
                ["showcase.frameQA"] = ShowcaseFrameQA,
                ["showcase.sceneFill"] = ShowcaseSceneFill,
                ["showcase.wow3d"] = ShowcaseWow3D,
                ["showcase.continuity"] = ShowcaseContinuity,
                ["showcase.stomp"] = ShowcaseStomp,
                ["showcase.brandLock"] = ShowcaseBrandLock,
                ["showcase.motionQA"] = ShowcaseMotionQA,
                ["showcase.energy"] = ShowcaseEnergy,
                ["showcase.storyboardReview"] = ShowcaseStoryboardReview,
                ["showcase.finishToBar"] = ShowcaseFinishToBar,
                ["brand.variety"] = BrandVariety,
            };
            // Produces comma-separated "key on" or "key off" pairs with "director." removed, e.g.
            // "smart off, patchFixes off, …, showcase on, showcase.kit on". Keys from the showcase
            // and brand groups keep their prefix.
            return string.Join(", ", All.Select(k => $"{k.Replace("director.", "")} {(state[k] ? "on" : "off")}"));
        }
    }
}
