/*
 * Builds the template-specific part of an overlay layer's inspector: the scene type and look, the
 * text lines, a per-template repeating list, button fields and image pickers. Add decides which
 * sections appear from the template it reads once at build time. Every getter calls scene(), which
 * looks the layer up again by id, so the controls show current values. Every edit goes through
 * model.EditScene. After structural changes such as adding, removing, switching or picking, the
 * code calls b.Refresh so that the binder-driven labels and regions pick up the new state.
 * Screenshot picking copies the file into the project bundle, stores its relative path and can
 * then run UI analysis, which updates the scene after the await.
 */
using System.IO;
using Alletra.App.Editor;
using Alletra.App.Film;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The layout editor "inspector" layout of an overlay — everything that varies by scene template:
/// the headline and secondary text, the per-template item list (rows, cards, stats) and the button.
/// </summary>
internal static class SceneSections
{
    public static void Add(EditorModel model, Binder b, StackPanel page, Guid id)
    {
        // The layer is looked up again on every call, so no closure holds a stale scene. If the
        // layer is gone or isn't a launch clip, a HeroWord sample is returned instead, so getters
        // still get a scene to read.
        LaunchScene scene() => (model.Editor.Layers.FirstOrDefault(o => o.Id == id) is { } layer ? LaunchClips.Launch(layer) : null)
            ?? LaunchTemplateInfo.Sample(LaunchTemplate.HeroWord);
        void change(Action<LaunchScene> edit) => model.EditScene(id, edit);
        void switchTemplate(LaunchTemplate t) => Switch(model, id, t);

        // The template is read once, so the set of sections below reflects the template at build
        // time. The values inside those sections are still read live through scene().
        var template = scene().Template;

        page.Children.Add(UI.Section("Scene",
            UI.VStack(12,
                UI.PropertyRow("Type", TypeMenu(b, scene, switchTemplate)),
                UI.PropertyRow("Look", UI.ChipPicker(b, Enum.GetValues<LaunchLook>(),
                    Alletra.Core.LaunchLookInfo.Title, () => scene().Look, l => change(s => s.Look = l))))));

        // The lines rebuild whenever their count changes, so adding or removing one redraws the list.
        var copy = InspectorParts.Region(b, () => scene().Lines.Count, inner =>
        {
            var items = UI.VStack(12);
            var lines = scene().Lines;
            for (int i = 0; i < lines.Count; i++)
            {
                // The for variable is shared across iterations, so each closure needs its own
                // copy. Without it, every field would read and write the index after the loop
                // ends.
                var index = i;
                var field = Labeled(i == 0 ? "Headline" : $"Line {i + 1}",
                    LibraryParts.InputField(inner, () => Line(scene(), index), v =>
                        change(s => { if (index < s.Lines.Count) s.Lines[index] = v; })));
                // Remove buttons appear only when there are at least two lines, so the headline
                // row alone can never be removed.
                items.Children.Add(lines.Count > 1
                    ? ScreenSection.Removable(field, () => { change(s => { if (index < s.Lines.Count) s.Lines.RemoveAt(index); }); b.Refresh(); })
                    : field);
            }
            // At most three lines are allowed. With two lines the Add row shows, and adding a
            // third makes the count 3, which rebuilds the region without it.
            if (lines.Count < 3)
                items.Children.Add(ScreenSection.AddRow("Add line", () =>
                {
                    change(s => s.Lines.Add(""));
                    b.Refresh();
                }));
            return items;
        });
        var copyPanel = UI.VStack(12, copy);
        // Only these templates have a secondary text. The logo reveal labels it a tagline, and the rest call
        // it a subtitle.
        var hasSecondary = template is LaunchTemplate.KineticStatement or LaunchTemplate.HeroWord or LaunchTemplate.TypedPrompt or LaunchTemplate.LogoReveal;
        if (hasSecondary)
            copyPanel.Children.Add(Labeled(
                template == LaunchTemplate.LogoReveal ? "Tagline" : "Subtitle",
                LibraryParts.InputField(b, () => scene().Subtitle, v => change(s => s.Subtitle = v))));

        page.Children.Add(UI.Section("Words", copyPanel,
            "Put [brackets] around words to make them pop in your brand colour."));

        // A null result means the template has no repeating list, so no section is added.
        if (ItemsLabel(template) is { } copyLabel)
            page.Children.Add(UI.Section(copyLabel.section, List(b, scene().Items.Count,
                () => scene().Items.Count,
                i => scene().Items.ElementAtOrDefault(i) ?? "",
                (i, v) => change(s => { if (i < s.Items.Count) s.Items[i] = v; }),
                i => { change(s => { if (i < s.Items.Count) s.Items.RemoveAt(i); }); b.Refresh(); },
                () => { change(s => s.Items.Add(copyLabel.newItem)); b.Refresh(); },
                "Add"), copyLabel.caption));

        // Only WordSlot edits the alternates, and new entries start as "word".
        if (template == LaunchTemplate.WordSlot)
            page.Children.Add(UI.Section("Rolling words",
                List(b, scene().Alternates.Count,
                    () => scene().Alternates.Count,
                    i => scene().Alternates.ElementAtOrDefault(i) ?? "",
                    (i, v) => change(s => { if (i < s.Alternates.Count) s.Alternates[i] = v; }),
                    i => { change(s => { if (i < s.Alternates.Count) s.Alternates.RemoveAt(i); }); b.Refresh(); },
                    () => { change(s => s.Alternates.Add("word")); b.Refresh(); },
                    "Add word"),
                "The last one is where it lands."));

        // CursorDemo gets only the button label. CtaEndCard also gets a link field, and its
        // section is titled "Call to action".
        if (template is LaunchTemplate.CursorDemo or LaunchTemplate.CtaEndCard)
        {
            var calls = UI.VStack(12,
                Labeled("Button", LibraryParts.InputField(b, () => scene().Cta, v => change(s => s.Cta = v))));
            if (template == LaunchTemplate.CtaEndCard)
                calls.Children.Add(Labeled("Link", LibraryParts.InputField(b, () => scene().Url, v => change(s => s.Url = v))));
            page.Children.Add(UI.Section(template == LaunchTemplate.CtaEndCard ? "Call to action" : "Button", calls));
        }

        // These templates use the screenshot box, which runs UI analysis when a picture is picked.
        if (template is LaunchTemplate.UiDecompose or LaunchTemplate.UiAssemble or LaunchTemplate.UiTour)
            page.Children.Add(UI.Section("Product screenshot",
                ScreenshotBox(model, b, id, scene),
                "Alletra finds the cards, lists, inputs and buttons in it and animates each one."));

        // These templates take a plain image with no analysis, and their wording depends on
        // whether it is a logo or a screenshot.
        if (template is LaunchTemplate.UiFlyover or LaunchTemplate.LogoReveal)
            page.Children.Add(UI.Section(
                template == LaunchTemplate.LogoReveal ? "Logo" : "Screenshot",
                ImageBox(model, b, id, scene, "Choose image…", "Replace…"),
                template == LaunchTemplate.LogoReveal
                    ? "Use your logo file, or keep the generated mark."
                    : "Use a screenshot of your product, or keep the generated app window."));
    }

    /// <summary>The scene's line at an index, or empty once it's gone.</summary>
    private static string Line(LaunchScene s, int i)
        => i < s.Lines.Count ? s.Lines[i] : "";

    /// <summary>A labelled property-style text field, for the copy and the button label.</summary>
    private static UIElement Labeled(string label, UIElement field)
        => label.Length == 0 ? field
            : UI.VStack(6,
                UI.Text(label, 11, Alletra.App.Theme.UI.Medium, Tokens.SecondaryText),
                field);

    /// <summary>An ordered, removable list of inputs, rebuilt from the binder so the rows track
    /// additions and removals.</summary>
    private static UIElement List(Binder b, int initial, Func<int> count, Func<int, string> get,
        Action<int, string> set, Action<int> remove, Action add, string addTitle)
        => InspectorParts.Region(b, () => count(), inner =>
        {
            // The region is keyed on the count, so typing into a row keeps the same controls and
            // only adding or removing rebuilds the rows.
            var items = UI.VStack(6);
            for (int i = 0; i < count(); i++)
            {
                // Each row needs its own copy of the loop index for the same capture reason as in
                // the lines list.
                var index = i;
                items.Children.Add(ScreenSection.Removable(
                    LibraryParts.InputField(inner, () => get(index), v => set(index, v)),
                    () => remove(index)));
            }
            // The Add row always comes last. Unlike the lines, these lists have no cap here.
            items.Children.Add(ScreenSection.AddRow(addTitle, add));
            return items;
        });

    /// <summary>What to call a template's repeating list, a hint for it, and what a new entry reads
    /// as — or nothing for templates whose layout has no such list (the headline does the work).</summary>
    private static (string section, string caption, string newItem)? ItemsLabel(LaunchTemplate t) => t switch
    {
        LaunchTemplate.UiFlyover => ("Inbox rows", "Shown in the generated app window.", "New conversation"),
        LaunchTemplate.CardStack => ("Cards", "Write “Title: value”.", "Tasks: 12 open"),
        LaunchTemplate.CursorDemo => ("Form fields", "Write “Label: what gets typed”.", "Email: team@acme.com"),
        LaunchTemplate.AiStream => ("Answer", "The reply that streams in.", "Here's how…"),
        LaunchTemplate.FeatureGrid => ("Icons", "Symbol names, e.g. bolt.fill.", "star.fill"),
        LaunchTemplate.StatCounter => ("Stats", "Write “62%: what it means”. Numbers count up.", "10×: faster"),
        _ => null,
    };

    /// <summary>Switch template, carrying over the look and the lines. Screenshots and found UI parts
    /// are dropped — a different composition needs them redone, and would otherwise misapply.</summary>
    private static void Switch(EditorModel model, Guid id, LaunchTemplate t)
    {
        model.EditScene(id, s =>
        {
            // A fresh sample of the new template supplies every field that isn't carried over.
            var sample = LaunchTemplateInfo.Sample(t);
            sample.Look = s.Look;
            // Lines are kept only when the scene has some, copied into a new list. For example,
            // ["Ship faster"] survives a switch to CardStack, while an empty list takes the
            // sample's lines.
            if (s.Lines.Count > 0) sample.Lines = [.. s.Lines];
            s.Template = sample.Template;
            s.Lines = sample.Lines;
            s.Subtitle = sample.Subtitle;
            s.Items = sample.Items;
            // The images and found parts are cleared because they belong to the old composition.
            s.Images = [];
            s.Cta = sample.Cta;
            s.Url = sample.Url;
            s.Alternates = sample.Alternates;
            s.Parts = null;
        });
        // The preview is asked for only after the edit has been applied.
        model.PreviewOverlay(id);
    }

    /// <summary>A labelled menu of scene templates, shaped like the look menu beside it. Changing it
    /// fills the scene with that composition's sample copy, keeping the look and the lines.</summary>
    private static UIElement TypeMenu(Binder b, Func<LaunchScene> scene, Action<LaunchTemplate> pick)
    {
        var shape = UI.Icon("textformat", 12, Tokens.Primary);
        var name = UI.Text("", 12.5, Alletra.App.Theme.UI.Semibold);
        var button = new Border
        {
            Padding = new Thickness(9, 6, 9, 6), CornerRadius = new CornerRadius(8),
            Background = Tokens.Field, HorizontalAlignment = HorizontalAlignment.Left,
            Child = UI.HStack(7, shape, name, UI.Icon("chevron.down", 8, Tokens.SecondaryText)),
        };
        // Hovering tints the button with the primary colour, and leaving restores the field
        // background.
        Motion.Hover(button, () => button.Background = Tokens.PrimaryAt(0.08), () => button.Background = Tokens.Field);
        Motion.Pressable(button);
        button.Tapped += (_, _) =>
        {
            // The flyout is rebuilt on every tap and lists every LaunchTemplate value.
            var flyout = new MenuFlyout();
            foreach (var t in Enum.GetValues<LaunchTemplate>())
            {
                var item = new MenuFlyoutItem { Text = LaunchTemplateInfo.Title(t) };
                // Refreshing after the pick lets the callback registered below update the icon and
                // title.
                item.Click += (_, _) => { pick(t); b.Refresh(); };
                flyout.Items.Add(item);
            }
            flyout.ShowAt(button);
        };
        // Registered with the binder, this sets the button's symbol and title from the live
        // scene's template.
        b.Add(() => { var t = scene().Template; shape.Symbol = LaunchTemplateInfo.Symbol(t); name.Text = LaunchTemplateInfo.Title(t); });
        return button;
    }

    /// <summary>
    /// The screenshot picker for screenshot-led scenes: the file, the in-scene UI it's guessed to
    /// hold (rebuilt from the binder after an analysis, since that lands a moment later), and a
    /// Find-again. New pictures are analysed on arrival.
    /// </summary>
    private static UIElement ScreenshotBox(EditorModel model, Binder b, Guid id, Func<LaunchScene> scene)
    {
        // This flag is shared by the find button's busy callback, the region key and the binder
        // callback, so all three see the same analysis state.
        var analyzing = false;
        var chooseLabel = UI.Text("", 12, Alletra.App.Theme.UI.Medium);
        var pick = UI.Button(UI.HStack(6, UI.Icon("photo", 12), chooseLabel),
            () => _ = Pick(model, id, b, analyze: true));
        var findLabel = UI.Text("", 12, Alletra.App.Theme.UI.Medium);
        var find = UI.Button(UI.HStack(6, UI.Icon("viewfinder", 12), findLabel),
            () => _ = Analyze(model, id, b, scene, v => analyzing = v));
        var remove = UI.Button(UI.HStack(6, UI.Icon("xmark", 11), UI.Text("Remove", 12, Alletra.App.Theme.UI.Medium)), () =>
        {
            model.EditScene(id, s => { s.Images = []; s.Parts = null; });
            b.Refresh();
        });

        // Keyed on the found parts' names and the busy flag, so a finished analysis or a rescan
        // starting rebuilds the chips.
        var found = InspectorParts.Region(b, () => string.Join("|", scene().Parts?.Select(p => p.Name) ?? [])
            + analyzing, inner =>
        {
            var parts = scene().Parts;
            // With no parts found, the region gets null instead of an empty chip panel.
            if (parts is not { Count: > 0 }) return null;
            var chips = new WrapPanel(6, 6);
            foreach (var p in parts)
                chips.Children.Add(new Border
                {
                    Height = 24, CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 0, 9, 0),
                    Background = Tokens.AccentAt(0.18),
                    Child = UI.Text(p.Name, 11, Alletra.App.Theme.UI.Medium),
                });
            // Each chip has a fixed height of 24, so its text is centred vertically inside it.
            foreach (var chip in chips.Children.OfType<Border>())
                ((TextBlock)chip.Child).VerticalAlignment = VerticalAlignment.Center;
            return chips;
        });

        b.Add(() =>
        {
            // With no image, the pick button is accent-coloured and reads "Choose screenshot…",
            // and the find and remove buttons are hidden.
            var has = scene().Images.Count > 0;
            chooseLabel.Text = has ? "Replace…" : "Choose screenshot…";
            pick.Background = has ? Tokens.Field : Tokens.AccentBrush;
            find.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            remove.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // While analysis runs, the find button is dimmed to half opacity and reads "Finding…".
            findLabel.Text = analyzing ? "Finding…" : "Find UI again";
            find.Opacity = analyzing ? 0.5 : 1;
        });

        return UI.VStack(10, UI.HStack(6, pick, find, remove), found);
    }

    /// <summary>
    /// Re-run the screenshot's UI analysis and store what comes back — even an empty list. A failure
    /// is logged and reported rather than left silent.
    /// </summary>
    private static async Task Analyze(EditorModel model, Guid id, Binder b, Func<LaunchScene> scene, Action<bool> busy)
    {
        // Only the first image is analysed.
        var relative = scene().Images.FirstOrDefault();
        if (relative is null) return;   // no screenshot → nothing to find in it
        // The busy flag is set and the UI refreshed before the await, so "Finding…" shows while
        // the analysis runs.
        busy(true);
        b.Refresh();
        try
        {
            try
            {
                var parts = await ScreenshotAnalyzer.AnalyzeAsync(Path.Combine(model.Bundle.Folder, relative));
                // The result is stored even when it is empty, so parts from an earlier run are
                // replaced.
                model.EditScene(id, x => x.Parts = parts);
                model.ShowToast(parts.Count == 0 ? "No UI components found" : $"Found {parts.Count} UI components");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                CrashLog.Write("finding the UI in a screenshot", ex, relative);
                model.ShowToast("Couldn't look at that screenshot. Try again.");
            }
        }
        finally { busy(false); b.Refresh(); }
    }

    /// <summary>
    /// This is the same pick-and-remove pair as the screenshot box but without analysis. The caller
    /// supplies the button text shown with and without an image.
    /// </summary>
    private static UIElement ImageBox(EditorModel model, Binder b, Guid id, Func<LaunchScene> scene, string choose, string replace)
    {
        var chooseLabel = UI.Text("", 12, Alletra.App.Theme.UI.Medium);
        var pick = UI.Button(UI.HStack(6, UI.Icon("photo", 12), chooseLabel),
            () => _ = Pick(model, id, b));
        var remove = UI.Button(UI.HStack(6, UI.Icon("xmark", 11), UI.Text("Remove", 12, Alletra.App.Theme.UI.Medium)), () =>
        {
            // Parts are cleared along with the images here as well, so no found parts outlive
            // their picture.
            model.EditScene(id, s => { s.Images = []; s.Parts = null; });
            b.Refresh();
        });
        b.Add(() =>
        {
            var has = scene().Images.Count > 0;
            chooseLabel.Text = has ? replace : choose;
            remove.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        });
        return UI.HStack(6, pick, remove);
    }

    private static async Task Pick(EditorModel model, Guid id, Binder b, bool analyze = false)
    {
        // The flow is: choose a file, copy it into the project, store its relative path, and
        // optionally analyse the copy.
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
        };
        foreach (var ext in MediaImport.ImageExtensions) picker.FileTypeFilter.Add(ext);
        // WinUI desktop pickers need an owner window handle. When no editor window is recorded,
        // the picker is shown uninitialised.
        if (EditorWindow.Last is { } win)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, win.WindowHandle);

        var chosen = await picker.PickSingleFileAsync();
        // If the picker is dismissed, nothing is copied and the scene is left as it was.
        if (chosen is null) return;
        var copied = await MediaImport.CopyIntoProjectAsync(chosen.Path, model.Bundle.Folder);
        // The path is stored relative to the project folder with forward slashes. For example,
        // folder C:\P and copy C:\P\media\shot.png give "media/shot.png".
        var relative = Path.GetRelativePath(model.Bundle.Folder, copied).Replace('\\', '/');
        // The new picture replaces any previous one, and the old parts are dropped because they
        // describe the old picture.
        model.EditScene(id, s => { s.Images = [relative]; s.Parts = null; });
        b.Refresh();

        // After the awaits the layer is looked up again, and analysis runs only if it still exists
        // and is still a launch clip.
        if (analyze && model.Editor.Layers.FirstOrDefault(o => o.Id == id) is { } layer
            && LaunchClips.Launch(layer) is not null)
        {
            try
            {
                // The absolute path of the copied file is analysed, not the original the user
                // picked.
                var areas = await ScreenshotAnalyzer.AnalyzeAsync(copied);
                model.EditScene(id, x => x.Parts = areas);
                model.ShowToast(areas.Count == 0 ? "No UI components found" : $"Found {areas.Count} UI components");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Here a failure is only logged, and no toast is shown, unlike in Analyze.
                CrashLog.Write("finding the UI in a screenshot", ex, copied);
            }
            // This refresh runs after a success or a logged failure, so the chips show the stored
            // parts.
            b.Refresh();
        }
    }
}
