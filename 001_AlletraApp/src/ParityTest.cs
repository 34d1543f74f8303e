using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.UI;
using Alletra.App.UI.Editor;
using System.Linq;
using Alletra.App.UI.Library;
using Alletra.Core;
using Alletra.Core.Film;

namespace Alletra.App;

/// <summary>
/// The smoke test is the source's eyes — and until this it looked only at Settings, so
/// an editor page or a library page could ship a raw key with nothing watching.
///
/// This reads the LIVE visual tree of a real page and asserts strings. A catalogue key has
/// a dot (<c>lib.findMedia</c>) and reaches the face formatted ("Find media"); a raw key
/// has no dot and DOES reach the face ("lib.findMedia"). So "no label contains a dot" is
/// exactly "every page speaks the catalogue" — no wording list to keep in step.
/// </summary>
internal static class ParityTest
{
    public static Task Run(string arg, Action<string> say)
    {
        // Splits once on the first space, so cmd is the first word and rest keeps any further
        // spaces; a bare command gets rest "" rather than an index error.
        var (cmd, rest) = arg.Split(' ', 2, StringSplitOptions.TrimEntries) is var p
            ? (p[0], p.Length > 1 ? p[1] : "") : ("", "");

        switch (cmd)
        {
            case "texts":
                // "which page ships raw keys" is answerable in one call — run it per page.
                var root = rest switch
                {
                    "settings" => SettingsWindow.TestRoot,
                    "library"  => LibraryWindow.Test?.TestRoot,
                    "editor"   => EditorWindow.Last?.TestRoot,
                    "upgrade"  => UI.PlanViews.UpgradeWindow.TestView,
                    _          => null,
                };
                say("texts " + rest + ": " + (root == null ? "no window" : string.Join(" ¦ ", Texts(root))));
                return Task.CompletedTask;
            case "account":
                // Both forms, so a label that wraps by ONE character can be measured:
                // the countdown is only meaningful at the width it actually ships at.
                var header = new AccountButton(AccountButton.Style.Header);
                var rail = new AccountButton(AccountButton.Style.Rail);
                say("account header: " + header.Describe() + " · rail: " + rail.Describe());
                return Task.CompletedTask;
            case "banner":
                // The cap resolves from the project's real pixels, so this is the call
                // that measures it apart from the simulated chip. "banner set" first foils
                // the resolver — useful off a plan that genuinely caps.
                var ed = EditorWindow.Last ?? throw new InvalidOperationException("no editor is open");
                // Setting CappedRecording to the open project's folder before Refresh makes the
                // banner treat this project as capped regardless of what the resolver would
                // decide.
                if (rest == "set")
                    Billing.Shared.CappedRecording = ed.Model.Bundle.Folder;
                var banner = ed.CapBanner;
                var tcs = new TaskCompletionSource();
                // Refresh and the read of IsUp run on the banner's own dispatcher, and the
                // returned task completes only after that runs, so the caller sees the refreshed
                // state rather than racing the UI thread.
                banner.DispatcherQueue.TryEnqueue(() =>
                {
                    banner.Refresh();
                    say($"banner up={banner.IsUp} capped={Billing.Shared.CappedRecording != null} paid={Billing.Shared.IsPaid}");
                    tcs.SetResult();
                });
                return tcs.Task;
            case "bannerdismiss":
                EditorWindow.Last?.CapBanner?.Dismiss();
                say($"banner dismissed up={EditorWindow.Last?.CapBanner?.IsUp} capped={Billing.Shared.CappedRecording != null}");
                return Task.CompletedTask;
            case "showcase":
                // Toggle a showcase part from code, and say what is now switched on.
                // "showcase part kit" flips a part, which applies to the next launch video;
                // "showcase master" or "showcase advanced" works the card's own switches.
                var (what, name) = rest.Split(' ', 2, StringSplitOptions.TrimEntries) is var s
                    ? (s[0], s.Length > 1 ? s[1] : "") : ("", "");
                // "part X" looks up the part's hook, "showcase.X", while any other first word is the
                // hook name; an unknown name is reported but the flags line still follows.
                if (ShowcaseSettings.TestHooks.TryGetValue(what == "part" ? "showcase." + name : what, out var toggle)) toggle();
                else say("showcase: no such control " + rest);
                // The 300 ms pause gives the toggle time to land before the flags are read back.
                return Task.Delay(300).ContinueWith(_ => say($"showcase {rest} → {Flags()}"));
            case "mediapage":
                // The Media page, by API — for the page that the library sample window employs.
                InspectorView.LibraryPage = Array.IndexOf(InspectorLibrary.Pages, "Media");
                say("library page = Media");
                return Task.CompletedTask;
            case "flags":
                say(Flags());
                return Task.CompletedTask;
            case "wskey":
                // Drive the workspace-keys rail headlessly: "wskey add anthropic sk-…", "wskey remove X"
                // or "wskey edit X" (which opens the drawer the way its row does). Then it says
                // the cloud record and names any error — the thing you can't otherwise read.
                var f = rest.Split(' ', 3, StringSplitOptions.TrimEntries);
                // f[1] must name an IntegrationProvider (case-insensitive); a missing or unknown
                // provider throws here, before the Task.Run and outside its catch, so the caller
                // gets the exception instead of a "wskey" line.
                var provider = Enum.Parse<IntegrationProvider>(f[1], ignoreCase: true);
                var cloud = Cloud.Shared;
                var ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
                // The cloud calls run on the thread pool (the drawer opens back on the UI thread);
                // say is therefore called off the UI thread, and any failure is reported through
                // CloudMessages.Describe instead of faulting the returned task.
                return Task.Run(async () =>
                {
                    try
                    {
                        switch (f[0])
                        {
                            // "add" needs a third word as the key; without it f[2] is out of range
                            // and that is reported through the catch below.
                            case "add": await cloud.SetWorkspaceKeyAsync(f[2], IntegrationProviders.Id(provider)); break;
                            case "remove": await cloud.RemoveWorkspaceKeyAsync(IntegrationProviders.Id(provider)); break;
                            case "edit": ui.TryEnqueue(UI.Integrations.WorkspaceKeys.TestHooks[provider].Invoke); break;
                        }
                        say($"wskey {rest.Split(' ')[0]} {provider}: keys=[{string.Join(", ", cloud.WorkspaceKeys.Select(k => k.Provider + " ••••" + k.Last4))}]");
                    }
                    catch (Exception ex) { say($"wskey {f[0]}: {Alletra.Core.CloudMessages.Describe(ex)}"); }
                });
            case "wsmedia":
                // The Media rail: "wsmedia add" opens its Add-from-URL dialog, "wsmedia use"
                // stages the first library item and says what happened. (Upload needs a picker.)
                var editor = EditorWindow.Last?.TestRoot;
                var media = editor == null ? null : FindType<WorkspaceMedia>(editor);
                if (media == null) { say("wsmedia: no section"); return Task.CompletedTask; }
                if (rest.StartsWith("add", StringComparison.Ordinal))
                {
                    media.TestAdd([rest.Length > 4 ? rest[4..] : "__none__"]);
                    say("wsmedia add asked");
                    // The returned delay keeps the caller waiting 1.5 s so the dialog is up before
                    // the next command.
                    return Task.Delay(1500);
                }
                // "use" always stages the first library item; any other word after wsmedia also
                // falls through to here.
                var lib = Cloud.Shared.Library.FirstOrDefault();
                if (lib == null) { say("wsmedia: library is empty"); return Task.CompletedTask; }
                // A faulted task reports its base exception message, and a failure the section shows
                // its error line; otherwise, cancelled included, it reports "done".
                return media.TestUse(lib).ContinueWith(t =>
                    say("wsmedia use: " + (t.IsFaulted ? t.Exception!.GetBaseException().Message : media.TestError ?? "done")));
            default:
                // Reports only the first word, so a long argument does not flood the output.
                say("parity: unknown command " + arg.Split(' ')[0]);
                return Task.CompletedTask;
        }
    }
    /// The switches a Build reads — so "the Apply button does nothing" is one screenshot +
    /// one call, and never a guess at what was wrong.
    private static string Flags() => string.Join(" ", new[]
    {
        ("showcase", DirectorFlags.Showcase), ("kit", DirectorFlags.ShowcaseKit),
        ("optics", DirectorFlags.ShowcaseOptics), ("hq", DirectorFlags.ShowcaseHQ),
        ("master4k", DirectorFlags.ShowcaseMaster4K), ("critic", DirectorFlags.ShowcaseCritic),
        ("designer", DirectorFlags.ShowcaseDesigner), ("designPass", DirectorFlags.ShowcaseDesignPass),
        ("liveUI", DirectorFlags.ShowcaseLiveUI), ("brandLock", DirectorFlags.ShowcaseBrandLock),
        ("frameQA", DirectorFlags.ShowcaseFrameQA), ("sceneFill", DirectorFlags.ShowcaseSceneFill),
        ("wow3d", DirectorFlags.ShowcaseWow3D), ("continuity", DirectorFlags.ShowcaseContinuity),
        ("stomp", DirectorFlags.ShowcaseStomp),
    }.Select(x => x.Item1 + "=" + (x.Item2 ? 1 : 0)));

    /// <summary>Every word the user can read under a page — so parity is checked not by
    /// looking but by finding out whether raw keys are on the page.</summary>
    public static List<string> Texts(DependencyObject root)
    {
        var seen = new List<string>();
        void Walk(DependencyObject d)
        {
            // Only what is on screen — a collapsed panel keeps its raw keys in the tree, and
            // flagging them is exactly the false alarm this exists to prevent.
            if (d is UIElement u && u.Visibility == Visibility.Collapsed) return;
            // A TextBlock's text is stored trimmed and de-duplicated, so the report lists each
            // distinct label once in tree order; Contains makes this quadratic in the number of
            // labels, which stays small for one page.
            if (d is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text) && !seen.Contains(tb.Text.Trim()))
                seen.Add(tb.Text.Trim());
            else if (d is TextBox box && !string.IsNullOrWhiteSpace(box.PlaceholderText)
                                      && !seen.Contains("[" + box.PlaceholderText + "]"))
                seen.Add("[" + box.PlaceholderText + "]");
            // Children are walked even under a TextBlock or TextBox, since the checks above only
            // gate what gets recorded, not the descent; only a Collapsed element stops the walk.
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        }
        Walk(root);
        return seen;
    }

    /// <summary>
    /// Depth-first, returning the first match in child order, including root itself; null when
    /// nothing under root is a T.
    /// </summary>
    static T? FindType<T>(DependencyObject root) where T : class
    {
        if (root is T hit) return hit;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            if (FindType<T>(VisualTreeHelper.GetChild(root, i)) is T found) return found;
        return null;
    }
}
