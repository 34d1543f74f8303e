/*
 * Builds the settings card for the showcase rendering flags and connects persisted per-flag
 * settings to DirectorFlags. Each switch writes a bool under the "flag." prefix. Install gives
 * DirectorFlags a lookup that returns the stored value, or null when nothing is stored. Rebuild
 * regenerates the whole card and TestHooks when the master switch or the Advanced disclosure
 * changes. Flipping the master switch also clears every per-part override.
 */
using Alletra.Core.Film;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static Alletra.App.Theme.UI;
using static Alletra.App.UI.SettingsChrome;

namespace Alletra.App.UI;

/// <summary>
/// The studio: per-render overrides of <see cref="DirectorFlags"/>. Stored under <c>flag.&lt;key&gt;</c>; an absent key
/// means "use the built-in default", so shipping a new default moves everyone and pinning a value is explicit.
/// </summary>
internal static class ShowcaseSettings
{
    private const string Prefix = "flag.";

    /// <summary>Installed once at launch so building a Director never reaches into app code.</summary>
    public static void Install() => DirectorFlags.Overrides = key => Settings.Has(Prefix + key) ? Settings.Get<bool>(Prefix + key) : null;

    /// <summary>
    /// Every write stores an explicit value. A part key goes back to its default only through the
    /// Remove in the master toggle.
    /// </summary>
    private static void Set(string key, bool on) => Settings.Set(Prefix + key, on);

    /// <summary>
    /// Whether Advanced is expanded. It is static, so it survives rebuilds and later Build calls
    /// within the process.
    /// </summary>
    private static bool advanced;

    public static UIElement Build()
    {
        // The Border stays as a stable host while Rebuild swaps its Child, so the element returned
        // to the caller remains valid across rebuilds.
        var host = new Border();
        Rebuild(host);
        return host;
    }

    private static void Rebuild(Border host)
    {
        // Hooks are cleared first, so part keys from a now-collapsed Advanced section do not
        // linger.
        TestHooks.Clear();
        var rows = new List<UIElement>();

        // master is read once per build. The part rows use it for dimming, which is why flipping
        // the master triggers a full rebuild.
        bool master = DirectorFlags.Showcase;
        Action flip = () =>
        {
            // Reads the effective value (override or default) and pins its opposite.
            bool next = !DirectorFlags.Showcase;
            Set("director.showcase", next);
            // Removing every part key makes each part fall back to its built-in default. The
            // master key "director.showcase" is not in Parts, so the value just stored survives.
            // Example: with showcase.hq pinned, any master flip deletes flag.showcase.hq.
            foreach (var p in Parts) Settings.Remove(Prefix + p.Key);
            Rebuild(host);
        };
        TestHooks["master"] = flip;
        // The switch's getter reads the live flag. Its setter ignores the value it is given and
        // calls flip.
        rows.Add(Row("Studio showcase",
            Switch(() => DirectorFlags.Showcase, _ => flip()),
            "Designed product screens, real depth & light, 60 fps.",
            "sparkles.rectangle.stack", true));

        var caret = Icon("chevron.right", 10, Theme.Tokens.TertiaryText);
        caret.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        // Expanded rotates the caret 90 degrees about its centre. It is set once per rebuild, not
        // animated.
        caret.RenderTransform = new RotateTransform { Angle = advanced ? 90 : 0 };
        // The last argument matches what part rows pass (true for all but the final part), so it
        // is true exactly when rows follow.
        var disclosure = Row("Advanced", caret, null, "slider.horizontal.3", advanced);
        Action toggle = () => { advanced = !advanced; Rebuild(host); };
        TestHooks["advanced"] = toggle;
        // A clear background makes the whole row hit-testable, so a tap anywhere on it toggles the
        // disclosure.
        var head = new Border { Background = Theme.Tokens.Clear, Child = disclosure };
        head.Tapped += (_, _) => toggle();
        rows.Add(head);

        if (advanced)
        {
            for (int i = 0; i < Parts.Length; i++)
            {
                // The element is copied into a local so each lambda captures this entry rather
                // than the shared loop index.
                var part = Parts[i];
                var s = Switch(() => part.Current(), on => Set(part.Key, on));
                var r = Row(part.Title, s, part.Help, part.Icon, i < Parts.Length - 1);
                // With the master off, part rows show at 45% opacity and ignore taps, but their
                // stored values are kept.
                r.Opacity = master ? 1 : 0.45;
                r.IsHitTestVisible = master;
                // The hook flips the part from its effective value and persists it, without
                // rebuilding the card.
                TestHooks[part.Key] = () => Set(part.Key, !part.Current());
                rows.Add(r);
            }
        }

        host.Child = Card("Showcase engine",
            "Applies to the next launch video you make. Off makes launch videos exactly the classic way.",
            rows.ToArray());
    }

    /// <summary>
    /// Each entry pairs a settings key, stored as "flag." plus the key, with its label, help text,
    /// icon and a getter for the effective flag. Array order is display order, and the master
    /// toggle clears every key listed here.
    /// </summary>
    private static readonly (string Key, string Title, string Help, string Icon, Func<bool> Current)[] Parts =
    {
        ("showcase.kit", "Designed screens", "Product screens rebuilt from your brand's real fonts, colours and copy, plus the shot library.", "rectangle.3.group", () => DirectorFlags.ShowcaseKit),
        ("showcase.optics", "Depth & light", "Real 3D layers, depth of field, bloom, glass and motion blur on everything that moves.", "camera.aperture", () => DirectorFlags.ShowcaseOptics),
        ("showcase.hq", "Studio output", "60 fps, HEVC 10-bit, motion blur on everything. Renders at 1080p; make a 4K master from Export.", "4k.tv", () => DirectorFlags.ShowcaseHQ),
        ("showcase.master4k", "Always render 4K", "Every new film renders straight at 4K. About four times slower.", "rectangle.expand.vertical", () => DirectorFlags.ShowcaseMaster4K),
        ("showcase.critic", "Design critic", "Scores every film on a 10-point design rubric and fixes what falls short.", "checkmark.seal", () => DirectorFlags.ShowcaseCritic),
        ("showcase.designer", "Design anything", "When no ready-made screen fits, the Director designs a bespoke one in your brand and refines it until it passes.", "wand.and.stars", () => DirectorFlags.ShowcaseDesigner),
        ("showcase.designPass", "Design pass", "Understands your product and designs every shot's screens before animating.", "square.on.square.dashed", () => DirectorFlags.ShowcaseDesignPass),
        ("showcase.liveUI", "Live product UI", "Your real screens rebuilt as live, animatable UI, so rows appear, numbers tick and toggles flip in the film.", "rectangle.and.hand.point.up.left", () => DirectorFlags.ShowcaseLiveUI),
        ("showcase.brandLock", "Keep approved looks", "Once you keep a film's look, new films for that brand reuse its stage, type, moves and screens and are checked against it.", "checkmark.seal", () => DirectorFlags.ShowcaseBrandLock),
        ("showcase.frameQA", "Every frame checked", "Checks every frame in motion, not just the settled ones: no collisions, half-cut cards, pops or clipped labels.", "film.stack", () => DirectorFlags.ShowcaseFrameQA),
        ("showcase.sceneFill", "No empty scenes", "The product fills the frame, nothing holds too long, and every scene shows or says something.", "rectangle.dashed", () => DirectorFlags.ShowcaseSceneFill),
        ("showcase.wow3d", "3D wow", "The showpiece's depth reads at a glance: a big bright hero, soft deep planes, parallax and a punch on the drop.", "cube.transparent", () => DirectorFlags.ShowcaseWow3D),
        ("showcase.continuity", "Continuity transitions", "Objects carry across cuts: shared-element morphs, reveals, zoom-throughs and whips.", "arrow.triangle.turn.up.right.diamond", () => DirectorFlags.ShowcaseContinuity),
        ("showcase.stomp", "Stomp", "Kinetic type slams on the big beats in your brand's own style, scaled with the music.", "textformat.size", () => DirectorFlags.ShowcaseStomp),
    };

    /// <summary>Named so a test can find every switch and poke it without walking the tree on pixels.</summary>
    public static readonly Dictionary<string, Action> TestHooks = new();
}
