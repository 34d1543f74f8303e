/*
 * Edits one brand profile in place. Each section builder makes controls that write straight into
 * the shared BrandProfile instance and then call Changed. Changed refreshes the cover, calls
 * BrandFonts.Forget and restarts a one-shot 350 ms save timer, so a burst of edits ends in one
 * save. FlushSave writes a pending save at once; it runs on unload, before a share, and from the
 * tagline test hook. The team line, the share and unshare actions and the overflow menu share the
 * sharing flag and the rebuildTeam delegate, and copy back only TeamId and SharedAt from the store
 * after the team host answers. Several public members expose menu text and actions so tests can
 * drive them without the pointer.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Alletra.App.Accounts;
using Alletra.App.Render;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.Core;

namespace Alletra.App.UI.BrandViews;

using UI = global::Alletra.App.Theme.UI;
using Editor = global::Alletra.App.Editor;

/// <summary>
/// One brand, edited like a document. Every field writes straight to the brand file,
/// and the only lever that decides what Director feels is the copy it reads.
/// </summary>
internal sealed class BrandDetail : Grid
{
    /// <summary>
    /// Red marks the share error text, the Never use and Never sounds like chips, and the Must
    /// card. Green tints the Free heading icon and, at alpha 41, the allowed variety chips.
    /// </summary>
    static readonly global::Windows.UI.Color Red = Color.FromArgb(255, 255, 69, 58);
    static readonly global::Windows.UI.Color Green = Color.FromArgb(255, 52, 199, 89);

    /// <summary>
    /// Filters handed to both the file picker and the drop handler. Logos also take vector and icon
    /// files; screenshots take only the five raster types listed.
    /// </summary>
    static readonly string[] LogoTypes = { ".png", ".jpg", ".jpeg", ".svg", ".bmp", ".gif", ".webp", ".ico" };
    static readonly string[] FontTypes = { ".ttf", ".otf", ".woff", ".woff2" };
    static readonly string[] ScreenTypes = { ".png", ".jpg", ".jpeg", ".bmp", ".webp" };

    /// <summary>
    /// The one mutable profile that every editor on the page writes into. Saves persist this same
    /// instance, so edits made in any section are already in memory before a save runs.
    /// </summary>
    readonly BrandProfile brand;
    readonly ScrollViewer scroller;
    readonly Theme.Binder b = new();
    readonly BrandCover hero;
    /// <summary>
    /// Receives a short kind string ("pdf" or "figma") from the overflow menu. It is a no-op when
    /// the host passes no handler, so those items can always be pressed.
    /// </summary>
    readonly Action<string> imports;
    /// <summary>
    /// Created on the first Changed and reused after that. While it is running, an edit has not
    /// been written yet.
    /// </summary>
    UiTimer? saveTimer;

    public BrandDetail(BrandProfile brand, bool justBuilt, Action closeWindow, Action deleted, Action<string>? openImport = null)
    {
        this.brand = brand;
        // Falls back to a handler that ignores the kind.
        imports = openImport ?? (_ => { });

        scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Children.Add(scroller);

        hero = new BrandCover(brand, BrandCover.Look.Hero);
        var frame = new Grid { Children = { hero } };
        // Keeps the cover at 16:9 of the frame width. For example, a 960 px wide frame gives a 540
        // px tall cover.
        frame.SizeChanged += (_, e) => hero.Height = e.NewSize.Width * 9.0 / 16.0;

        var page = UI.VStack(34);
        page.Padding = new Thickness(36, 8, 36, 48);
        // Caps the content column at 972 px; the outer grid centres it in wider windows.
        page.MaxWidth = 972;
        page.HorizontalAlignment = HorizontalAlignment.Stretch;

        var head = UI.VStack(18, frame, Header(closeWindow, deleted));
        // ReadyNote also makes this brand the default when none is set, so this has a side effect
        // beyond the note.
        if (justBuilt) head.Children.Add(ReadyNote());
        page.Children.Add(head);

        page.Children.Add(Section("Identity", "Who you are, the way you show it.", "person.crop.square", Identity()));
        page.Children.Add(Section("Colour", "Colours by role. Director uses these, and only these.", "paintpalette", Colour()));
        page.Children.Add(Section("Type", "Your real fonts, in every graphic and film.", "textformat", TypeEditor()));
        page.Children.Add(Section("Product", "What Director knows about your product.", "macwindow", Product()));
        page.Children.Add(Section("Voice", "How you talk, so on-screen words sound like you.", "quote.bubble", Voice()));
        page.Children.Add(Section("Rules", "What never changes, what usually does, and what's free.", "checklist", Rules()));
        page.Children.Add(Section("Variety", "Recognisably yours, never a copy of the last video.", "square.stack.3d.up", Variety()));
        scroller.Content = new Grid { Children = { page }, HorizontalAlignment = HorizontalAlignment.Center };

        // Leaving the brand does not drop what was typed half a second ago.
        Unloaded += (_, _) => FlushSave();
    }

    /// <summary>
    /// Jumps to vertical offset y with no animation; the horizontal offset and zoom are left
    /// unchanged.
    /// </summary>
    public void ScrollTo(double y) => scroller.ChangeView(null, y, null, disableAnimation: true);

    /// <summary>
    /// Called after every edit. The cover is updated first so it shows the change at once, while
    /// the file write waits for the timer.
    /// </summary>
    void Changed()
    {
        hero.Update(brand);
        BrandFonts.Forget();

        saveTimer ??= UiTimers.CreateWeakTimer(DispatcherQueue);
        // Debounce: the timer is stopped and started again on each call, so the save runs 350 ms
        // after the last edit. Three edits 100 ms apart give one save, 350 ms after the third.
        saveTimer.Interval = TimeSpan.FromMilliseconds(350);
        saveTimer.IsRepeating = false;
        // Removing the handler before adding it keeps exactly one OnSave attached, however many
        // times Changed runs.
        saveTimer.Tick -= OnSave; saveTimer.Tick += OnSave;
        saveTimer.Stop(); saveTimer.Start();
    }

    /// <summary>
    /// Writes the whole brand, not just the field that changed.
    /// </summary>
    void OnSave(UiTimer t, object? e) => Editor.Brands.Save(brand);

    void FlushSave()
    {
        // Saves only when a timer tick is still pending. If nothing was edited since the last
        // save, nothing is written.
        if (saveTimer is { IsRunning: true })
        {
            // Stops the timer first so the pending tick can't write the same data a second time.
            saveTimer.Stop();
            Editor.Brands.Save(brand);
        }
    }

    // Header

    UIElement Header(Action closeWindow, Action deleted)
    {
        var name = UI.Text(brand.Name, 26, UI.Bold);
        // Hands a refresh to b so the title follows the name field. The website line below is read
        // once, when the header is built.
        b.Add(() => name.Text = brand.Name);

        var text = UI.VStack(3, name);
        if (brand.Website.Length > 0)
            text.Children.Add(UI.Text(brand.Website, 12.5, color: Tokens.SecondaryText));

        var actions = UI.HStack(12);
        actions.VerticalAlignment = VerticalAlignment.Center;
        actions.Children.Add(TeamControl());
        // Which badge appears is decided when the header is built: a star label for the default
        // brand, otherwise a button that sets DefaultId to this brand.
        if (Editor.Brands.DefaultId == brand.Id)
            actions.Children.Add(UI.HStack(6, UI.Icon("star.fill", 11, Tokens.AccentBrush),
                UI.Text("Default for new projects", 11.5, UI.Medium, Tokens.AccentText)));
        else
        {
            actions.Children.Add(UI.SecondaryButton("Make default",
                () => Editor.Brands.DefaultId = brand.Id));
        }

        // A 28 px circle (radius 14) holding the ellipsis icon; hover tints its background.
        var more = new Border
        {
            Width = 28, Height = 28, Background = Tokens.Clear, CornerRadius = new CornerRadius(14),
            Child = UI.Icon("ellipsis.circle", 16),
        };
        Motion.Hover(more,
            () => more.Background = Tokens.PrimaryAt(0.08),
            () => more.Background = Tokens.Clear);
        Motion.Pressable(more, pressed: 0.96);
        // A new menu is built on every press, so the share or stop-sharing item follows the
        // current TeamId and team.
        UI.Press(more, () => Menu(deleted).ShowAt(more, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight }));
        UI.Accessible(more, "More", () => { });
        actions.Children.Add(more);

        // Two columns: the name and website take the remaining width, and the actions stay at
        // their natural width on the right.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return row;
    }

    #region The brand's place in the team

    /// <summary>
    /// Holds whichever team control Rebuild last chose: a spinner, an update button, a shared
    /// label, or nothing.
    /// </summary>
    readonly Border teamHost = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Hidden until ShowError gets a message; tapping it clears it.
    /// </summary>
    readonly TextBlock shareError = UI.Text("", 11, color: new SolidColorBrush(Red));
    /// <summary>
    /// True only while ShareAsync is awaiting the team host. It blocks a second share and makes
    /// Rebuild show the spinner.
    /// </summary>
    bool sharing;
    /// <summary>
    /// The team line as the owner sees it, in words — for the test that pins it down without
    /// driving the mouse through the menu. Empty while there is nothing to say.
    /// </summary>
    public string TeamState => teamText + (errorText.Length > 0 ? " | error: " + errorText : "");
    string teamText = "";
    string errorText = "";

    /// <summary>
    /// Starts as a no-op and is replaced by the local Rebuild once TeamControl runs. The share,
    /// unshare and test paths call it this way.
    /// </summary>
    Action rebuildTeam = () => { };

    UIElement TeamControl()
    {
        // Wraps the error to at most two lines, 260 px wide.
        shareError.MaxWidth = 260; shareError.MaxLines = 2; shareError.TextWrapping = TextWrapping.Wrap;
        shareError.Visibility = Visibility.Collapsed;
        shareError.Tapped += (_, _) => ShowError(null);
        // Runs once now so the control has content before any change event arrives.
        Rebuild();

        // Queues Rebuild on this element's dispatcher instead of running it inside the event; the
        // null-conditional skips it when there is no queue.
        Action changed = () => DispatcherQueue?.TryEnqueue(Rebuild);
        // Subscribes on Loaded and unsubscribes on Unloaded, so the shared cloud and brand store
        // stop calling into a page that is no longer shown. Loaded and Unloaded may both fire more
        // than once.
        Loaded += (_, _) => { Cloud.Shared.Changed += changed; Editor.Brands.Changed += changed; };
        Unloaded += (_, _) => { Cloud.Shared.Changed -= changed; Editor.Brands.Changed -= changed; };

        void Rebuild()
        {
            var cloud = Cloud.Shared;
            // A team line appears only when team brands are enabled and a team is signed in.
            if (TeamBrands.Enabled && cloud.Team is { } team)
            {
                // The stored TeamId is the team id as a lowercase string, so it is compared in
                // that form.
                if (brand.TeamId == team.Id.ToString().ToLowerInvariant())
                {
                    if (sharing)
                    {
                        teamText = "sharing";
                        teamHost.Child = new ProgressRing { Width = 16, Height = 16, IsActive = true };
                    }
                    else if (brand.SharedAt is { } at && brand.Updated > at.AddSeconds(1) && BrandTeamHost.MayUpdate(brand))
                    {
                        teamText = $"Update for {team.DisplayName}";
                        teamHost.Child = UI.SecondaryButton(teamText, () => Share());
                    }
                    else
                    {
                        teamText = $"Shared with {team.DisplayName}";
                        teamHost.Child = UI.HStack(6, UI.Icon("person.2.fill", 11, Tokens.SecondaryText),
                            UI.Text(teamText, 11.5, UI.Medium, Tokens.SecondaryText));
                    }
                    // Skips the fallback below, which would clear the control.
                    return;
                }
            }
            // Off the team again (signed out, left, moved away, or the brand stopped being ours).
            teamText = sharing ? "sharing" : "";
            teamHost.Child = sharing ? new ProgressRing { Width = 16, Height = 16, IsActive = true } : null;
        }
        rebuildTeam = Rebuild;
        return UI.VStack(4, teamHost, shareError);
    }

    /// <summary>
    /// null clears and hides the message; any other string, even an empty one, makes the line
    /// visible.
    /// </summary>
    void ShowError(string? message)
    {
        // A visible failure on the window it belongs to, never a dialog.
        errorText = message ?? "";
        shareError.Text = message ?? "";
        shareError.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Take the server's values without losing the copy being typed right now: only the fields
    /// the sharing actually changed (id, shared_at).
    /// </summary>
    void TakeSharing()
    {
        // Only TeamId and SharedAt come from the stored copy, so in-memory edits to other fields
        // survive. If the store returns nothing, the brand is left as it is.
        if (Editor.Brands.Store.Load(brand.Id) is { } fresh)
        {
            brand.TeamId = fresh.TeamId;
            brand.SharedAt = fresh.SharedAt;
        }
    }

    public void Share()
    {
        // Starts the share without awaiting it; failures are shown through ShowError inside
        // ShareAsync.
        _ = ShareAsync();
    }

    /// <summary>
    /// Share with the selected team. The menu item and the control beside the default button both
    /// go through here; while a share is going, another one does nothing.
    /// </summary>
    public async System.Threading.Tasks.Task ShareAsync()
    {
        // Does nothing while a share is already running or when the team host is unavailable.
        if (sharing || !BrandTeamHost.Available) return;
        // The team half reads what the file holds, so what is typed now has to be there first.
        FlushSave();
        // The flag, the cleared error and the rebuilt spinner are all in place before the first
        // await, so the user sees progress at once.
        sharing = true; ShowError(null); rebuildTeam();
        try
        {
            // Relies on Available meaning Team is set, hence the null-forgiving operator.
            await BrandTeamHost.Team!.ShareAsync(brand);
            TakeSharing();
        }
        catch (Exception e) when (e is not OperationCanceledException) { ShowError(CloudMessages.Describe(e)); }
        finally { sharing = false; rebuildTeam(); }
    }

    /// <summary>
    /// Clears any old error, asks the team host to unshare, then takes the store's team fields. The
    /// rebuild follows the try block, so it runs after both success and a caught failure.
    /// </summary>
    async System.Threading.Tasks.Task Unshare()
    {
        ShowError(null);
        try
        {
            await BrandTeamHost.Team!.UnshareAsync(brand);
            TakeSharing();
        }
        catch (Exception e) when (e is not OperationCanceledException) { ShowError(CloudMessages.Describe(e)); }
        rebuildTeam();
    }

    /// <summary>
    /// The menu as text — what a user would be shown, held where a test can ask without
    /// clicking through the flyout's popup.
    /// </summary>
    public string TestMenuTitles() =>
        string.Join(" | ", Menu(() => { }).Items.OfType<MenuFlyoutItem>().Select(i => i.Text));

    /// <summary>Awaited by the owner's test.</summary>
    public global::System.Threading.Tasks.Task TestUnshare() => Unshare();

    /// <summary>
    /// An edit plus the save, as one act — for the test, which cannot type into the field.
    /// </summary>
    public void TestEditTagline(string text)
    {
        // Sets the field, schedules the save, forces it at once through FlushSave, then rebuilds
        // the team line so an "Update for" state can appear.
        brand.Tagline = text;
        Changed();
        FlushSave();
        rebuildTeam();
    }

    /// <summary>
    /// The share items appear only when the host is available and a team is signed in. A brand with
    /// no TeamId is offered sharing; any other is offered stop sharing.
    /// </summary>
    MenuFlyout Menu(Action deleted)
    {
        var menu = new MenuFlyout();
        if (BrandTeamHost.Available && Cloud.Shared.Team is { } team)
        {
            if (brand.TeamId == null)
                menu.Items.Add(TopBar.Item($"Share with {team.DisplayName}", null, () => Share()));
            else
                menu.Items.Add(TopBar.Item($"Stop sharing with {team.DisplayName}", null, () => { _ = Unshare(); }));
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        // Imports into these same pages: a brand guide or a Figma file.
        menu.Items.Add(TopBar.Item("Import brand guide (PDF)…", null, () => imports("pdf")));
        menu.Items.Add(TopBar.Item("Import from Figma…", null, () => imports("figma")));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(TopBar.Item("Duplicate", null, () => Editor.Brands.Duplicate(brand.Id)));
        menu.Items.Add(TopBar.Item("Show in Explorer", null, () =>
        {
            // Opens the brand's folder in the Windows file explorer. Any exception from starting
            // the process is swallowed, so the menu never throws.
            try { global::System.Diagnostics.Process.Start("explorer.exe", new[] { Editor.Brands.Store.Folder(brand.Id) }); }
            catch (global::System.Exception) { }
        }));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The dialog task is started and not awaited.
        menu.Items.Add(TopBar.Item("Delete…", null, () => _ = ConfirmDelete(deleted)));
        return menu;
    }

    async Task ConfirmDelete(Action deleted)
    {
        // A dialog needs the XamlRoot; with no root, nothing happens.
        if (XamlRoot is not { } root) return;
        // Close is the default button, so pressing Enter cancels. Only the Primary result deletes.
        if (await new ContentDialog
        {
            Title = $"Delete “{brand.Name}”?",
            Content = "The brand is deleted from this PC. Projects that use it keep their colours.",
            PrimaryButtonText = "Delete", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close, XamlRoot = root,
            RequestedTheme = Tokens.ElementTheme,
        }.ShowAsync() == ContentDialogResult.Primary)
        {
            // Stops the pending save so it does not run after the brand is removed from the store.
            saveTimer?.Stop();
            Editor.Brands.Delete(brand.Id);
            // The host is told only after the store has deleted the brand.
            deleted();
        }
    }

    UIElement ReadyNote()
    {
        // A brand built in a couple of minutes is the one you mean by default.
        Editor.Brands.DefaultId ??= brand.Id;
        var note = new Border
        {
            Padding = new Thickness(14, 11, 14, 11),
            CornerRadius = new CornerRadius(12),
            Background = Tokens.AccentAt(0.1),
            BorderThickness = new Thickness(1),
            BorderBrush = Tokens.AccentAt(0.25),
            Child = UI.HStack(10,
                UI.Icon("checkmark.seal", 15, Tokens.AccentBrush),
                UI.Wrap(UI.Text($"{brand.Name} is ready, and it's your default. Record from the top right; everything follows it.",
                    12.5, UI.Medium)))
        };
        return note;
    }

    #endregion

    #region Sections

    /// <summary>
    /// Static: it only lays out a heading, a subtitle and a card around the given content.
    /// </summary>
    static UIElement Section(string title, string subtitle, string symbol, UIElement content)
    {
        var heading = UI.HStack(8, UI.Icon(symbol, 14, Tokens.AccentBrush), UI.Text(title, 16, UI.Bold));
        // Centres the icon and title on one line.
        foreach (var el in heading.Children.OfType<FrameworkElement>()) el.VerticalAlignment = VerticalAlignment.Center;
        var sub = UI.Text(subtitle, 12.5, color: Tokens.SecondaryText);
        // 22 px lines the subtitle up with the title text: the 14 px icon plus the 8 px spacing.
        sub.Margin = new Thickness(22, 0, 0, 0);
        var head = UI.VStack(3, heading, sub);

        var card = new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(14),
            Background = Tokens.Panel,
            BorderBrush = Tokens.Hairline,
            BorderThickness = new Thickness(1),
            Child = content
        };
        return UI.VStack(12, head, card);
    }

    UIElement Identity()
    {
        // Each field's setter assigns the value and then calls Changed, so typing schedules a
        // save.
        var rows = UI.VStack(12,
            BrandEditors.Labeled("Name", BrandEditors.Field(b, () => brand.Name, v => { brand.Name = v; Changed(); }, "Your brand")),
            BrandEditors.Labeled("Website", BrandEditors.Field(b, () => brand.Website, v => { brand.Website = v; Changed(); }, "yourcompany.com")),
            BrandEditors.Labeled("What it does", BrandEditors.Field(b, () => brand.Tagline, v => { brand.Tagline = v; Changed(); }, "One line, in your words")));

        // Side by side: one logo for any ground is the exception, not the rule.
        var grid = new Grid { ColumnSpacing = 20 };
        // Two auto-width logo wells side by side, with the text fields filling the rest.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var logo = LogoWell(false);
        var logoOnDark = LogoWell(true);
        Grid.SetColumn(logoOnDark, 1);
        Grid.SetColumn(rows, 2);
        grid.Children.Add(logo);
        grid.Children.Add(logoOnDark);
        grid.Children.Add(rows);
        return grid;
    }

    /// <summary>
    /// A logo box: drop a file, or click to choose one. Inverse is the same logo for the
    /// other ground.
    /// </summary>
    FrameworkElement LogoWell(bool inverse)
    {
        // The plain logo sits on the brand's background colour. The inverse logo sits on
        // near-black when the palette is light, and on white otherwise.
        string? GroundHex() => !inverse ? brand.Colors.Background
            : brand.Colors.IsLight ? "#0B0B0D" : "#FFFFFF";

        string? LogoFile() => inverse ? brand.LogoInverse : brand.Logo;

        var box = new Grid
        {
            Width = 150, Height = 100, CornerRadius = new CornerRadius(12), AllowDrop = true,
        };
        // The 18 px margin leaves a 114 x 64 area for the logo inside the 150 x 100 box.
        var image = new Image { Margin = new Thickness(18), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        var hint = UI.VStack(5, UI.Icon("arrow.down.to.line", 15), UI.Text("Drop or choose", 10.5, UI.Medium));
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.VerticalAlignment = VerticalAlignment.Center;
        // Drawn on top of the image, but with hit testing off so taps and drops reach the box.
        var dash = new Rectangle { RadiusX = 12, RadiusY = 12, StrokeThickness = 1, IsHitTestVisible = false };

        box.Children.Add(image);
        box.Children.Add(hint);
        box.Children.Add(dash);

        // True while a drag is over the box; it switches the outline to the accent colour.
        bool targeted = false;

        void Refresh()
        {
            var ground = GroundHex();
            box.Background = new SolidColorBrush(Tokens.Parse(ground));
            // Decoded at 300 px wide. When the image source is null the drop hint shows instead.
            var src = BrandEditors.ImageOf(brand, LogoFile(), decodeWidth: 300);
            image.Source = src;
            hint.Visibility = src == null ? Visibility.Visible : Visibility.Collapsed;

            // The hint has to read on the ground it's standing on.
            var dark = BrandKit.Luminance(ground) > 0.5;
            var ink = dark ? Tokens.BlackAt(0.45) : Tokens.WhiteAt(0.55);
            foreach (var icon in hint.Children.OfType<VectorIcon>()) icon.Foreground = ink;
            foreach (var text in hint.Children.OfType<TextBlock>()) text.Foreground = ink;

            // The outline is accent and 2 px while targeted, 1 px otherwise. It is dashed 4/3
            // while the box is empty and solid once a logo is set.
            dash.Stroke = targeted ? Tokens.AccentBrush : Tokens.PrimaryAt(0.12);
            dash.StrokeThickness = targeted ? 2 : 1;
            dash.StrokeDashArray = LogoFile() != null ? new DoubleCollection() : new DoubleCollection { 4, 3 };
        }

        // Passing null removes the logo; either way the save is scheduled and the box redrawn.
        void Set(string? file)
        {
            if (inverse) brand.LogoInverse = file;
            else brand.Logo = file;
            Changed();
            Refresh();
        }

        void Import(string path)
        {
            // The store gets the path and a name of "logo" or "logo-inverse". A null result leaves
            // the current logo untouched.
            if (Editor.Brands.Store.ImportFile(path, brand, null, inverse ? "logo-inverse" : "logo") is { } file)
                Set(file);
        }

        Motion.Pressable(box);
        box.Tapped += async (_, _) =>
        {
            // Only the first chosen file is used.
            var files = await BrandEditors.Pick(box, false, LogoTypes);
            if (files.Count > 0) Import(files[0]);
        };
        // Any drag is accepted as a copy; the type filter applies on drop through Dropped.
        box.DragOver += (_, e) => { e.AcceptedOperation = DataPackageOperation.Copy; targeted = true; Refresh(); };
        box.DragLeave += (_, _) => { targeted = false; Refresh(); };
        box.Drop += async (_, e) =>
        {
            targeted = false;
            var files = await BrandEditors.Dropped(e.DataView, LogoTypes);
            if (files.Count > 0) Import(files[0]);
            // Refreshes even when no file came through, so the drag highlight is cleared.
            Refresh();
        };

        var menu = new MenuFlyout();
        menu.Items.Add(TopBar.Item("Remove", null, () => Set(null)));
        box.ContextFlyout = menu;

        // Hands the redraw to b along with the other refreshes.
        b.Add(Refresh);
        return UI.VStack(6, BrandEditors.FieldLabel(inverse ? "Logo on the other ground" : "Logo"), box);
    }

    UIElement Colour()
    {
        // c is the same colour object the brand holds, so the role setters write into the brand
        // directly.
        var c = brand.Colors;
        var grid = new Theme.WrapPanel(12, 12);

        // Recreates every swatch, because adding or removing Accent 2 or an extra changes which
        // roles exist.
        void Rebuild()
        {
            grid.Children.Clear();
            grid.Children.Add(Role("Background", () => c.Background, v => c.Background = v));
            grid.Children.Add(Role("Surface", () => c.Surface, v => c.Surface = v));
            grid.Children.Add(Role("Text", () => c.Text, v => c.Text = v));
            grid.Children.Add(Role("Muted text", () => c.Muted, v => c.Muted = v));
            grid.Children.Add(Role("Accent", () => c.Accent, v => c.Accent = v));
            // Accent 2 shows only once it is set, and its getter falls back to Accent.
            if (c.Accent2 != null)
                grid.Children.Add(Role("Accent 2", () => c.Accent2 ?? c.Accent, v => c.Accent2 = v,
                    remove: () => { c.Accent2 = null; Changed(); Rebuild(); }));
            // Iterates a copy, and each remove closure captures its own extra.
            foreach (var extra in c.Extras.ToList())
                grid.Children.Add(Role(extra.Name, () => extra.Hex, v => extra.Hex = v,
                    remove: () => { c.Extras.Remove(extra); Changed(); Rebuild(); }));
            // The first add fills Accent 2 with SiteParse.Mix of Accent and white at 0.35. Later
            // adds append an extra named "Colour n" starting from Accent; with two extras, the
            // next is "Colour 3".
            var add = BrandEditors.DashedButton("plus", "Add colour", null, 116, () =>
            {
                // One beyond the built-ins; "Accent 2" is the job it was built for.
                if (c.Accent2 == null) c.Accent2 = SiteParse.Mix(c.Accent, "#FFFFFF", 0.35);
                else c.Extras.Add(new BrandNamedColor { Name = $"Colour {c.Extras.Count + 1}", Hex = c.Accent });
                Changed(); Rebuild();
            });
            add.Width = 128;
            grid.Children.Add(add);
        }

        FrameworkElement Role(string title, Func<string> get, Action<string> set, Action? remove = null)
        {
            // Wraps the role setter so every colour change also schedules a save.
            var edit = BrandEditors.RoleSwatch(b, title, get, v => { set(v); Changed(); }, remove);
            edit.Width = 128;
            return edit;
        }

        Rebuild();

        // Never use is carried by the review now, so what is listed fails one.
        var never = UI.VStack(6,
            BrandEditors.FieldLabel("Never use"),
            BrandEditors.ChipEditor(brand.Banned, "A colour or family, e.g. yellow", Changed, Red),
            UI.Wrap(UI.Text("Director won't put these anywhere, and the brand check rejects a piece that does.", 11, color: Tokens.SecondaryText)));

        return UI.VStack(18, grid, never);
    }

    /// <summary>
    /// Heading and body font cards in two equal columns.
    /// </summary>
    UIElement TypeEditor()
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var heading = FontCard("Headings", brand.Display, heading: true);
        var body = FontCard("Text", brand.Body, heading: false);
        Grid.SetColumn(body, 1);
        grid.Children.Add(heading);
        grid.Children.Add(body);
        return grid;
    }

    FrameworkElement FontCard(string title, BrandFont font, bool heading)
    {
        // Maps the numeric weight to a named weight. For example 300 gives Light, 500 Normal, 600
        // SemiBold, 700 Bold, and 800 or more Black.
        global::Windows.UI.Text.FontWeight Weight() => font.Weight switch
        {
            < 350 => FontWeights.Light, < 550 => FontWeights.Normal, < 650 => FontWeights.SemiBold,
            < 800 => FontWeights.Bold, _ => FontWeights.Black,
        };

        var specimen = new Border();
        var status = UI.Text("", 10.5, UI.Medium);
        var weightValue = UI.Text("", 11, mono: true);
        var trackValue = UI.Text("", 11, mono: true);

        void Refresh()
        {
            var kit = brand.Kit();
            // The drawn specimen needs native bytes — the name path can't render "MyFont, system-ui".
            // The overlay-font family is the same query for a custom name (and the only one given
            // when there are no files at all).
            var family = BrandFonts.Family(kit, heading)
                ?? Alletra.App.UI.Editor.OverlayFonts.Family(heading ? (kit.HeadingFont ?? kit.Font) : kit.Font);
            // Only the heading specimen uses the chosen weight and tracking; body text is always
            // drawn Normal with no tracking.
            var weight = heading ? Weight() : FontWeights.Normal;
            // Headings preview the brand name. Body text previews the tagline, or a pangram while
            // the tagline is empty.
            var copy = heading ? brand.Name : (brand.Tagline.Length == 0 ? "The quick brown fox jumps over the lazy dog." : brand.Tagline);
            specimen.Child = UI.VStack(12,
                BrandEditors.Specimen("Aa", family, 54, weight, heading ? font.Tracking : 0,
                    Tokens.Parse(Tokens.IsDark ? "#FFFFFF" : "#111111"), maxWidth: 240),
                BrandEditors.Specimen(copy, family, heading ? 22 : 14, weight, heading ? font.Tracking : 0,
                    Tokens.Parse(Tokens.IsDark ? "#FFFFFF" : "#111111"), maxWidth: 300));
            // native means files are attached; opens means at least one of them resolves to a path
            // whose family can be read.
            var native = font.Files.Count > 0;
            var opens = native && font.Files.Any(f =>
                Editor.Brands.Store.PathOf(brand, f.File) is { } p && BrandFonts.FamilyOf(p) != null);
            // Examples: "1 file", "3 files", a warning when no attached file can be read, or the
            // fallback name when there are none.
            status.Text = native
                ? (opens ? $"{font.Files.Count} file{(font.Files.Count == 1 ? "" : "s")}"
                         : "Windows can't read these files — using the closest match")
                : $"Closest match: {font.Fallback}";
            // Orange flags both the no-file and the unreadable-file cases.
            status.Foreground = !native || !opens ? new SolidColorBrush(Color.FromArgb(255, 255, 159, 10)) : Tokens.SecondaryText;
            weightValue.Text = font.Weight.ToString();
            // The third format section covers zero, so 0 shows "+0.00" and -0.04 shows "-0.04".
            trackValue.Text = $"{font.Tracking:+0.00;-0.00;+0.00}";
        }

        // The chosen files replace the font's current file list rather than adding to it. If the
        // pick is cancelled, or nothing imports, the old files stay.
        async void Add()
        {
            if (await BrandEditors.Pick(specimen, multiple: true, FontTypes) is not { Count: > 0 } files) return;
            var imported = new List<BrandFontFile>();
            foreach (var path in files)
            {
                if (Editor.Brands.Store.ImportFile(path, brand, "fonts") is not { } file) continue;
                var n = global::System.IO.Path.GetFileName(path).ToLowerInvariant();
                // Weight is guessed from the lowercase file name. The order matters: semibold,
                // demi, extrabold, black and heavy are tested before plain bold.
                // "Brand-SemiBoldItalic.otf" gives "600" italic, "Brand-ExtraLight.ttf" gives
                // "300", and a name containing "var" gives the range "100 900".
                var weight = n.Contains("thin") ? "100" : n.Contains("light") ? "300" : n.Contains("medium") ? "500"
                    : n.Contains("semibold") || n.Contains("demi") ? "600" : n.Contains("extrabold") ? "800"
                    : n.Contains("black") || n.Contains("heavy") ? "900" : n.Contains("bold") ? "700"
                    : n.Contains("var") ? "100 900" : "400";
                imported.Add(new BrandFontFile
                {
                    File = file, Weight = weight, Style = n.Contains("italic") ? "italic" : "normal",
                });
            }
            // Nothing imported means nothing changes.
            if (imported.Count == 0) return;

            // The family these files say they are, so the specimen and the render use it.
            var path0 = Editor.Brands.Store.PathOf(brand, imported[0].File);
            // The family is read from the first imported file only. Family is overwritten only
            // when a name was found, while NativeFamily is set even when it is null.
            var detected = path0 != null ? BrandFonts.FamilyOf(path0) : null;
            font.Files = imported;
            font.NativeFamily = detected;
            if (detected != null) font.Family = detected;
            Changed();
            Refresh();
        }

        var head = new Grid();
        head.Children.Add(BrandEditors.FieldLabel(title));
        status.HorizontalAlignment = HorizontalAlignment.Right;
        head.Children.Add(status);

        var chooser = UI.SecondaryButton("Font files…", () => Add(), null);
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(BrandEditors.Field(b, () => font.Family, v => { font.Family = v; Changed(); }, "Family"));
        Grid.SetColumn(chooser, 1);
        row.Children.Add(chooser);

        var stack = UI.VStack(12, head, specimen, row);

        // Only the heading card gets weight and tracking sliders.
        if (heading)
        {
            var weight = new MiniSlider(300, 900) { Value = font.Weight };
            // Snaps the weight to hundreds, so 560 stores 600; the slider runs from 300 to 900.
            weight.ValueChanging += v => { font.Weight = (int)(Math.Round(v / 100) * 100); Changed(); Refresh(); };
            var track = new MiniSlider(-0.08, 0.05) { Value = font.Tracking };
            // Tracking runs from -0.08 to 0.05 and is stored to three decimals.
            track.ValueChanging += v => { font.Tracking = Math.Round(v, 3); Changed(); Refresh(); };
            stack.Children.Add(SliderRow("Weight", weight, weightValue, 30));
            stack.Children.Add(SliderRow("Tracking", track, trackValue, 38));
        }

        Refresh();
        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            Background = Tokens.Field,
            Child = stack
        };
    }

    /// <summary>
    /// A 60 px label column, a stretching slider, and a value column 30 or 38 px wide.
    /// </summary>
    static UIElement SliderRow(string label, MiniSlider slider, TextBlock value, double valueWidth)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(valueWidth) });
        row.Children.Add(BrandEditors.FieldLabel(label));
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);
        Grid.SetColumn(value, 2);
        row.Children.Add(value);
        return row;
    }

    // Product

    UIElement Product()
    {
        var tiles = new Theme.WrapPanel(12, 12);

        void Rebuild()
        {
            tiles.Children.Clear();
            // Iterates a copy; each tile's remove closure deletes its own screen, schedules a save
            // and redraws the tiles.
            foreach (var screen in brand.Screens.ToList()) tiles.Children.Add(ScreenTile(screen, () =>
            {
                brand.Screens.Remove(screen);
                Changed();
                Rebuild();
            }));

            var add = BrandEditors.DashedButton("photo", "Add screenshots", "Drop images of your product", 128, async () =>
            {
                var files = await BrandEditors.Pick(tiles, multiple: true, ScreenTypes);
                Import(files);
            });
            add.Width = 180;
            // Screenshots belong in the grid as much as the button says they do.
                add.AllowDrop = true;
                add.DragOver += (_, e) => e.AcceptedOperation = DataPackageOperation.Copy;
                add.Drop += async (_, e) => Import(await BrandEditors.Dropped(e.DataView, ScreenTypes));
            tiles.Children.Add(add);
        }

        // Each path goes to the store under "screens", and paths it rejects are skipped. The title
        // starts as the file name without its extension, so "pricing-page.png" becomes
        // "pricing-page". The save and redraw run even when nothing was added.
        void Import(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var file = Editor.Brands.Store.ImportFile(path, brand, "screens");
                if (file == null) continue;
                brand.Screens.Add(new BrandScreen
                {
                    File = file,
                    Title = global::System.IO.Path.GetFileNameWithoutExtension(path),
                });
            }
            Changed();
            Rebuild();
        }

        Rebuild();

        return UI.VStack(16,
            UI.VStack(8,
                UI.VStack(3, BrandEditors.FieldLabel("Screens"),
                    UI.Wrap(UI.Text("Director uses these as your real UI: rebuilt live in launch films, and as the look for designed screens.",
                        11.5, color: Tokens.TertiaryText))),
                tiles),
            // Product and feature names, spelled exactly as the company spells them.
            UI.VStack(6, BrandEditors.FieldLabel("Product and feature names"),
                BrandEditors.ChipEditor(brand.Glossary, "Spelled exactly as you spell it", Changed)),
            UI.VStack(6, BrandEditors.FieldLabel("Integrations"),
                BrandEditors.ChipEditor(brand.Integrations, "Slack, Notion…", Changed)));
    }

    UIElement ScreenTile(BrandScreen screen, Action remove)
    {
        // Decoded at 360 px wide and cropped to fill the 180 x 100 frame.
        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            Source = BrandEditors.ImageOf(brand, screen.File, decodeWidth: 360),
        };

        var frame = new Border
        {
            Height = 100, Width = 180, CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1), BorderBrush = Tokens.PrimaryAt(0.1),
            Background = Tokens.PrimaryAt(0.06), Child = image
        };

        // An 18 px remove badge in the top-right corner, shown only while the pointer is over the
        // tile.
        var x = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = Tokens.BlackAt(0.5), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6),
            Child = UI.Icon("xmark", 8, Tokens.White), Visibility = Visibility.Collapsed
        };
        Motion.Pressable(x);
        x.Tapped += (_, _) => remove();

        var title = LibraryParts.PlainTextBox("What it shows", 11.5);
        title.Text = screen.Title;
        // Every keystroke writes the title into the screen and restarts the save timer.
        title.TextChanged += (_, _) => { screen.Title = title.Text; Changed(); };

        var stack = UI.VStack(6, new Grid { Children = { frame, x } }, title);
        stack.Width = 180;
        stack.Background = Tokens.Clear;
        Motion.Hover(stack,
            () => x.Visibility = Visibility.Visible,
            () => x.Visibility = Visibility.Collapsed);
        return stack;
    }

    // Voice

    UIElement Voice()
    {
        // v is the brand's voice object, so the tone and call-to-action setters write into the
        // brand.
        var v = brand.Voice;
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tone = BrandEditors.Labeled("Tone", BrandEditors.Field(b, () => v.Tone, t => { v.Tone = t; Changed(); }, "Plain, confident, a little playful"));
        var cta = BrandEditors.Labeled("Call to action", BrandEditors.Field(b, () => v.Cta, t => { v.Cta = t; Changed(); }, "Start free"));
        Grid.SetColumn(cta, 1);
        grid.Children.Add(tone);
        grid.Children.Add(cta);

        var lists = UI.VStack(14,
            UI.VStack(6, BrandEditors.FieldLabel("Sounds like us"), BrandEditors.ChipEditor(v.Say, "A phrase or habit", Changed)),
            UI.VStack(6, BrandEditors.FieldLabel("Never sounds like"), BrandEditors.ChipEditor(v.Avoid, "Jargon, hype, exclamation marks…", Changed, Red)));

        return UI.VStack(14, grid, lists);
    }

    // Rules

    UIElement Rules()
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Both cards edit the brand's own lists. The House card also edits the Signature list
        // above its habits.
        var must = RuleCard("Must", "Never broken. Your colours, fonts, logo and names are already here.",
            "lock.fill", Red, brand.Must, "Never put the logo on a photo");
        var house = RuleCard("House style", "Strong defaults. Director may skip one, and says why.",
            "house.fill", Tokens.Accent, brand.House, "Product shots float on soft shadows", extra: brand.Signature);
        Grid.SetColumn(house, 1);
        grid.Children.Add(must);
        grid.Children.Add(house);

        var free = UI.VStack(10,
            UI.HStack(6, UI.Icon("sparkles", 11, new SolidColorBrush(Green)), UI.Text("Free", 13, UI.Bold),
                UI.Text("Picked fresh for each piece, from what you allow here.", 11.5, color: Tokens.SecondaryText)));
        // One chip row for each value of the Axis enum, in enum order.
        foreach (var axis in global::System.Enum.GetValues<BrandVariety.Axis>())
            free.Children.Add(AxisChips(axis));

        return UI.VStack(18, grid, free);
    }

    UIElement AxisChips(BrandVariety.Axis axis)
    {
        // The full catalog for this axis; chips are drawn in catalog order.
        var all = BrandVariety.Catalog[axis];
        var chips = new Theme.WrapPanel(6, 6);

        void Rebuild()
        {
            chips.Children.Clear();
            var allowed = BrandVariety.Allowed(axis, brand).ToHashSet();
            foreach (var o in all)
            {
                var on = allowed.Contains(o);
                // Options that are not allowed are drawn struck through in secondary text.
                var label = UI.Text(o, 11, UI.Medium, on ? Tokens.Primary : Tokens.SecondaryText);
                if (!on) label.TextDecorations = global::Windows.UI.Text.TextDecorations.Strikethrough;
                var chip = new Border
                {
                    Height = 24, CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 0, 9, 0),
                    Child = label,
                    Background = on ? new SolidColorBrush(Color.FromArgb(41, Green.R, Green.G, Green.B))
                        : Tokens.PrimaryAt(0.05)
                };
                Motion.Pressable(chip);
                chip.Tapped += (_, _) =>
                {
                    // Works on a copy of the current allowed set. The last allowed option can't be
                    // switched off.
                    var set = allowed.ToHashSet();
                    if (set.Contains(o)) { if (set.Count <= 1) return; set.Remove(o); } // never all off
                    else set.Add(o);
                    // "All of them" is stored as absence, so the tilt still reaches new ideas.
                    brand.Ranges[axis] = set.Count == all.Length ? new() : all.Where(set.Contains).ToList();
                    Changed();
                    Rebuild();
                };
                chips.Children.Add(chip);
            }
        }

        Rebuild();
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // An 82 px column for the axis title, with the chips wrapping beside it.
        row.Children.Add(UI.Text(BrandVariety.Title(axis), 11.5, UI.Semibold));
        Grid.SetColumn(chips, 1);
        row.Children.Add(chips);
        return row;
    }

    // Variety

    UIElement Variety()
    {
        var explanation = UI.Wrap(UI.Text("", 12.5, color: Tokens.SecondaryText));
        // Three bands: below 0.34, below 0.67, and the rest. A value of 0.5 gives the middle
        // sentence.
        string Explain()
        {
            var d = brand.Variety;
            return d < 0.34
                ? $"Like episodes of one series: new pieces stay close to what {brand.Name} has made before."
                : d < 0.67
                    ? $"Recognisably {brand.Name}, never a repeat: each piece picks a different look within your rules."
                    : "Every piece explores your whole range and steers clear of what the last ones did.";
        }

        var familiar = UI.Text("Familiar", 12, UI.Semibold);
        var fresh = UI.Text("Fresh", 12, UI.Semibold);

        // Variety runs from 0 to 1 and starts at the stored value.
        var slider = new MiniSlider(0, 1) { Value = brand.Variety };

        // "Another" changes the walk here only — it never writes Variety, so the schedule's
        // next graphic still plans the same way it would have.
        var seed = 0;
        var plan = new Theme.WrapPanel(6, 6);
        var history = new StackPanel { Spacing = 8 };

        void RefreshPlan()
        {
            explanation.Text = Explain();
            // Below 0.4 Familiar is emphasised, above 0.6 Fresh is; between them, neither is.
            familiar.Foreground = brand.Variety < 0.4 ? Tokens.Primary : Tokens.SecondaryText;
            fresh.Foreground = brand.Variety > 0.6 ? Tokens.Primary : Tokens.SecondaryText;

            // Seeded from the seed, so the same seed always draws the same plan: seed 0 uses 17
            // and seed 1 uses 7936.
            var rng = new global::System.Random(seed * 7919 + 17);
            // Plan sees only fingerprints of kind "graphic", while the Recent pieces list below
            // shows every kind.
            var fingerprints = Editor.Brands.Store.History(brand);
            // Four axes are planned. The loop below walks the whole enum and skips axes without a
            // pick, so the chips follow enum order.
            var picks = BrandVariety.Plan(brand,
                new[] { BrandVariety.Axis.Composition, BrandVariety.Axis.Entrance, BrandVariety.Axis.Surface, BrandVariety.Axis.Energy },
                fingerprints.Where(f => f.Kind == "graphic").ToList(), rng.NextDouble);
            plan.Children.Clear();
            foreach (var axis in global::System.Enum.GetValues<BrandVariety.Axis>())
            {
                if (!picks.ContainsKey(axis)) continue;
                plan.Children.Add(new Border
                {
                    Height = 28, CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 0, 10, 0),
                    Background = Tokens.AccentAt(0.12),
                    BorderThickness = new Thickness(1), BorderBrush = Tokens.AccentAt(0.25),
                    Child = UI.HStack(5,
                        UI.Text(BrandVariety.Title(axis), 10, UI.Semibold, Tokens.SecondaryText),
                        UI.Text(picks[axis], 11.5, UI.Semibold)),
                });
            }

            history.Children.Clear();
            // An empty history shows a note instead of rows.
            if (fingerprints.Count == 0)
                history.Children.Add(UI.Wrap(UI.Text(
                    $"Nothing made yet. Each piece Director makes for {brand.Name} shows up here, so the next one can be different.",
                    12, color: Tokens.SecondaryText)));
            // The last five fingerprints, in reverse of the store's order.
            foreach (var f in fingerprints.TakeLast(5).Reverse())
            {
                var stack = new Theme.WrapPanel(4, 4);
                // Pick keys are sorted ordinally so each row lists its chips in a stable order.
                foreach (var axis in f.Picks.Keys.OrderBy(k => k, StringComparer.Ordinal))
                    stack.Children.Add(new Border
                    {
                        Height = 20, CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 0, 7, 0),
                        Background = Tokens.PrimaryAt(0.06), Child = UI.Text(f.Picks[axis], 10.5, UI.Medium)
                    });
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // An untitled piece shows its kind with the first letter capitalised, so "graphic"
                // becomes "Graphic".
                var title = UI.Text(f.Title.Length > 0 ? f.Title : char.ToUpperInvariant(f.Kind[0]) + f.Kind[1..],
                    12, UI.Semibold);
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                row.Children.Add(title);
                Grid.SetColumn(stack, 1);
                row.Children.Add(stack);
                var date = UI.Text(Ago(f.Date), 10.5, color: Tokens.SecondaryText);
                Grid.SetColumn(date, 2);
                row.Children.Add(date);
                history.Children.Add(row);
            }
        }

        // Stored to two decimals, and the plan is redrawn with the new value.
        slider.ValueChanging += v => { brand.Variety = Math.Round(v, 2); Changed(); RefreshPlan(); };
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(familiar);
        Grid.SetColumn(slider, 1);
        head.Children.Add(slider);
        Grid.SetColumn(fresh, 2);
        head.Children.Add(fresh);

        // Only the local seed changes; Changed is not called, so nothing is saved.
        var roll = UI.SecondaryButton("Another", () => { seed++; RefreshPlan(); }, "shuffle");
        var planHead = new Grid();
        planHead.Children.Add(BrandEditors.FieldLabel("Director's plan for the next graphic"));
        roll.HorizontalAlignment = HorizontalAlignment.Right;
        planHead.Children.Add(roll);
        // Draws the plan once before the section is shown.
        RefreshPlan();

        return UI.VStack(18,
            UI.VStack(8, head, explanation),
            UI.VStack(8, planHead, plan),
            UI.VStack(8, BrandEditors.FieldLabel("Recent pieces"), history));
    }

    /// <summary>
    /// The tint fills the background at alpha 15 and the border at alpha 46. With extra, a
    /// Signature moves list comes before the items, which are then labelled Habits.
    /// </summary>
    FrameworkElement RuleCard(string title, string help, string symbol, global::Windows.UI.Color tint,
        List<string> items, string placeholder, List<string>? extra = null)
    {
        var stack = UI.VStack(10,
            UI.HStack(6, UI.Icon(symbol, 11, new SolidColorBrush(tint)), UI.Text(title, 13, UI.Bold)),
            UI.Wrap(UI.Text(help, 11.5, color: Tokens.SecondaryText)));

        if (extra != null)
        {
            stack.Children.Add(BrandEditors.FieldLabel("Signature moves"));
            stack.Children.Add(BrandEditors.ListEditor(b, extra, "Kinetic type that stomps on the beat", Changed));
            stack.Children.Add(BrandEditors.FieldLabel("Habits"));
        }
        stack.Children.Add(BrandEditors.ListEditor(b, items, placeholder, Changed));

        return new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
            Background = new SolidColorBrush(Color.FromArgb(15, tint.R, tint.G, tint.B)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(46, tint.R, tint.G, tint.B))
        };
    }

    /// <summary>
    /// Expects a UTC time. 45 s gives "just now", 90 min gives "1 h ago", and 30 h gives "1 d ago";
    /// each count is truncated.
    /// </summary>
    static string Ago(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        return age.TotalMinutes < 1 ? "just now" : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago" : $"{(int)age.TotalDays} d ago";
    }

    #endregion
}
