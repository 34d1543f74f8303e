using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Launch;
using Alletra.App.UI.Share;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Numerics;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>
/// The editor command bar - grey-on-glass, no brand mark, with
/// <i>Launch Film</i> next to record.
///
/// Three bands - commands pinned left, the project title centred
/// between the clusters, recording, adding and publishing pinned
/// right - so the name never shifts as wide labels appear or go. The
/// bar sits in the extended title bar and registers its own controls,
/// the title included, as passthrough regions
/// (InputNonClientPointerSource), so the rest of the bar stays
/// draggable while a click on the title opens its menu.
/// </summary>
sealed class TopBar : Microsoft.UI.Xaml.Controls.Grid
{
    private const double CaptionButtonsWidth = 140;

    private readonly EditorModel model;
    private readonly Microsoft.UI.Xaml.Window window;

    public TopBar(EditorModel model, Microsoft.UI.Xaml.Window window)
    {
        this.model = model;
        this.window = window;
        Height = 52;
        // Right padding covers the OS caption buttons
        // (ExtendsContentIntoTitleBar): the bar never draws under
        // min/max/close, and the system still owns those hit regions.
        Padding = new Thickness(10, 0, CaptionButtonsWidth + 10, 0);
        Background = Tokens.Clear;

        undoButton = Track(UI.BarButton("arrow.uturn.backward", "Undo  Ctrl+Z", model.Undo));
        redoButton = Track(UI.BarButton("arrow.uturn.forward", "Redo  Ctrl+Shift+Z", model.Redo));

        var left = UI.HStack(2, Track(UI.BarButton("sidebar.left", "Toggle panel  Ctrl+Alt+I", () => ToggleInspector?.Invoke(), () => InspectorVisible?.Invoke() ?? false, model.Binder)), Track(UI.BarButton("square.grid.2x2", "Projects  Ctrl+Alt+O", Shell.ShowLibrary)),
            new Border { Width = 1, Height = 18, Background = Tokens.Hairline, Margin = new Thickness(8, 0, 8, 0) }, undoButton, redoButton);
        left.HorizontalAlignment = HorizontalAlignment.Left;
        left.VerticalAlignment = VerticalAlignment.Center;

        var dot = new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(Tokens.RecordRed) };
        var ring = new Ellipse { Width = 9, Height = 9, Stroke = Tokens.Fixed(Tokens.RecordRed, 0.35), StrokeThickness = 2, Opacity = 0 };
        var dotRow = new Grid { Width = 18, Height = 18, Children = { ring, dot } };
        recordLabel = UI.Text("Record", 12, UI.Semibold);
        recordButton = Track(UI.Button(UI.HStack(6, dotRow, recordLabel), Shell.StartRecorder, Tokens.Clear,
            Tokens.PrimaryAt(0.07), 8, 28, new Thickness(11, 0, 11, 0), 0.96, "New recording  " + HotKeys.RecordLabel));
        // The ring breathes out while the cursor is on record.
        Motion.Hover(recordButton,
            () =>
            {
                // The centre point is half of the 9 px ellipse, so the ring scales around the
                // dot's centre rather than its corner.
                ring.CenterPoint = new Vector3(4.5f, 4.5f, 0);
                Motion.Fade(ring, 1, 0.15);
                Motion.Spring(ring, "Scale", new Vector3(1.9f, 1.9f, 1), 0.3, 0.7);
            },
            () =>
            {
                Motion.Fade(ring, 0, 0.15);
                Motion.Spring(ring, "Scale", Vector3.One, 0.3, 0.9);
            });

        // Launch Film sits beside Record; in the narrow width band both
        // drop their labels and keep their marks.
        launchLabel = UI.Text("Launch Film", 12, UI.Semibold);
        launchButton = Track(UI.Button(
            UI.HStack(6, UI.Icon("sparkles.tv", 12, Tokens.AccentBrush), launchLabel),
            () => { }, Tokens.Clear, Tokens.PrimaryAt(0.07), 8, 28, new Thickness(11, 0, 11, 0), 0.96,
            "Make a launch video with AI  Ctrl+Shift+L"));
        // The button's own action is left empty, and the press runs OpenLaunchFilm instead, which
        // needs the button as the flyout anchor.
        UI.Press(launchButton, OpenLaunchFilm);

        // Add - the one menu for putting anything into the project, so
        // the inspector's tabs can stay on the inspector's own work.
        var add = UI.Text("Add", 12, UI.Semibold);
        var insert = Track(UI.Button(UI.HStack(5, UI.Icon("plus", 11), add), () => { }, Tokens.Clear,
            Tokens.PrimaryAt(0.07), 8, 28, new Thickness(10, 0, 11, 0), 0.96, "Add a title, media, music or a layer"));
        var toAdd = new System.Action(() =>
        {
            // The anchor is set before the menu opens. Media and music pickers started from it
            // look to this field for their owner window and placement.
            anchor = insert;
            InsertMenu().ShowAt(insert, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
        });
        UI.Press(insert, toAdd);

        var palette = Track(UI.BarButton("magnifyingglass", "Search commands  Ctrl+K", () => OpenPalette?.Invoke()));

        exportContent = UI.HStack(6, UI.Text("Export", 12.5, UI.Semibold, Tokens.White));
        exportButton = Track(UI.Button(exportContent, () => OpenExport?.Invoke(), Tokens.AccentBrush,
            new SolidColorBrush(UI.Blend(Tokens.Accent, Colors.White, 0.1)), 8, 28, new Thickness(16, 0, 16, 0), 0.97, "Export  Ctrl+E"));
        exportButton.Margin = new Thickness(8, 0, 12, 0);
        exportButton.Shadow = new ThemeShadow();
        exportButton.Translation = new Vector3(0, 0, 6);

        // The update dot leads the right cluster: it is ambient,
        // out of the way of the editing commands.
        var update = Track(new UpdateBarButton(false));
        update.Margin = new Thickness(0, 0, 8, 0);

        // Publishing - one cluster; each of its interactive parts is
        // kept out of the drag region.
        share = new ShareBar(model);
        // Each interactive part of the share cluster is tracked on its own, so the gaps between
        // them can still drag the window.
        foreach (var element in share.Interactive)
        {
            Track(element);
        }

        var right = UI.HStack(2, update, launchButton, recordButton, insert, palette,
            new Border { Width = 1, Height = 18, Background = Tokens.Hairline, Margin = new Thickness(6, 0, 6, 0) },
            share, exportButton);
        right.HorizontalAlignment = HorizontalAlignment.Right;
        right.VerticalAlignment = VerticalAlignment.Center;

        // Title: the live project name plus its state, pinned dead
        // centre by canvas maths over both clusters' measured widths.
        titleText = UI.Text(model.Document.Name, 13, UI.Semibold, null, false);
        titleText.HorizontalAlignment = HorizontalAlignment.Center;
        titleText.MaxWidth = 420;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitleText = UI.Text("", 10.5, null, Tokens.TertiaryText, true);
        subtitleText.HorizontalAlignment = HorizontalAlignment.Center;
        var titleStack = UI.VStack(1, titleText, subtitleText);
        titleStack.VerticalAlignment = VerticalAlignment.Center;
        titleHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Tokens.Clear,
            Children = { titleStack },
        };
        Track(titleHost);
        // Rename and the project options on one entry point: the title
        // is the rename affordance, not a second icon. The menu is built
        // fresh and shown at the title on every press.
        UI.Press(titleHost, () =>
            TitleMenu().ShowAt(titleHost, new FlyoutShowOptions { Placement = FlyoutPlacementMode.Bottom }));
        UI.Accessible(titleHost, "Project: rename, show in folder, versions", () => { });

        Children.Add(left);
        Children.Add(titleHost);
        Children.Add(right);

        // Widths: drop the labels before anything collides.
        SizeChanged += (_, e) => recordLabel.Visibility = launchLabel.Visibility = e.NewSize.Width < 1280 ? Visibility.Collapsed : Visibility.Visible;

        // Every width that feeds PlaceTitle re-runs it: the bar, both clusters and the title text.
        // Any one of them changing moves the centre.
        SizeChanged += (_, _) => PlaceTitle();
        left.SizeChanged += (_, _) => PlaceTitle();
        right.SizeChanged += (_, _) => PlaceTitle();
        titleStack.SizeChanged += (_, _) => PlaceTitle();
        leftCluster = left;
        rightCluster = right;

        LayoutUpdated += (_, _) => UpdateRegions();
        // Refresh is registered with the model binder, so the name, duration, save state and undo
        // state follow every model change.
        model.Binder.Add(Refresh);
    }

    private FrameworkElement? leftCluster;
    private FrameworkElement? rightCluster;

    private void PlaceTitle()
    {
        if (leftCluster == null || rightCluster == null || ActualWidth <= 0)
        {
            return;
        }

        // The title may use only the gap between the two clusters, with 16 px kept clear on each
        // side. For example, at ActualWidth 1400 with a left cluster 200 wide and a right cluster
        // 600 wide, the gap runs from 10+200+16=226 to 1400-150-600-16=634, so roomW is 408.
        var left = Padding.Left + leftCluster.ActualWidth + 16;
        var right = ActualWidth - Padding.Right - rightCluster.ActualWidth - 16;
        var roomW = Math.Max(0, right - left);
        // Never past the space left between the clusters, and never
        // past the 420px cap: the clusters are sovereign widths.
        var cap = Math.Min(420, roomW);
        // The same 0.5 px tolerance applies here. Rewriting MaxWidth on every call would
        // re-measure the text and fire the title stack's SizeChanged once more.
        if (Math.Abs(titleText.MaxWidth - cap) > 0.5)
        {
            titleText.MaxWidth = cap;
            subtitleText.MaxWidth = cap;
        }
        // Too little room to even show a name: the title hides. No fixed
        // floor, so the right cluster is never pushed off-screen.
        titleHost.Visibility = roomW < 80 ? Visibility.Collapsed : Visibility.Visible;
        // Before the title host has been measured, its width is taken to be the cap, so the first
        // placement still lands inside the gap.
        var w = Math.Min(titleHost.ActualWidth > 0 ? titleHost.ActualWidth : cap, cap);
        var ideal = ActualWidth / 2 - w / 2;
        // The title centres on the whole bar, then is clamped into the gap so it never overlaps a
        // cluster. Margin is measured from the content box, so Padding.Left is subtracted. With
        // w=300 in the example above, ideal is 550, which clamps to 334 and gives a margin of 324.
        var x = Math.Clamp(ideal, left, Math.Max(left, right - w)) - Padding.Left;
        // The 0.5 px tolerance stops this from looping. Setting the margin triggers layout and
        // SizeChanged, which call PlaceTitle again.
        if (Math.Abs(titleHost.Margin.Left - x) > 0.5)
        {
            titleHost.Margin = new Thickness(x, 0, 0, 0);
        }
    }

    /// <summary>
    /// Only elements passed through here become passthrough regions. Anything clickable that is not
    /// tracked gets swallowed by the title bar's drag.
    /// </summary>
    private T Track<T>(T element) where T : FrameworkElement
    {
        interactive.Add(element);
        return element;
    }

    public void Refresh()
    {
        titleText.Text = model.Document.Name;
        subtitleText.Text = UI.Time(model.Duration, false) + " · " + model.SaveState;
        // The buttons are dimmed and also made hit-test invisible. A disabled undo or redo
        // therefore ignores clicks, and the area it covers stays draggable.
        undoButton.Opacity = model.Editor.CanUndo ? 1 : 0.3;
        redoButton.Opacity = model.Editor.CanRedo ? 1 : 0.3;
        undoButton.IsHitTestVisible = model.Editor.CanUndo;
        redoButton.IsHitTestVisible = model.Editor.CanRedo;
    }

    // ------------------------------------------------ drag regions

    private readonly List<FrameworkElement> interactive = [];
    private Windows.Graphics.RectInt32[] lastRects = [];

    private void UpdateRegions()
    {
        if (XamlRoot == null)
        {
            return;
        }
        // SetRegionRects works in physical pixels, while layout is in DIPs. For example, at 150 %
        // scaling a button at x=100, 32 wide becomes x=150, 48 wide.
        var scale = XamlRoot.RasterizationScale;
        var rects = new List<Windows.Graphics.RectInt32>();
        foreach (var element in interactive)
        {
            // Collapsed or unmeasured controls, such as hidden labels or a hidden title, are left
            // out. Otherwise their old area would stay clickable and could not be dragged.
            if (element.Visibility != Visibility.Visible || element.ActualWidth <= 0)
            {
                continue;
            }
            var point = element.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
            rects.Add(new Windows.Graphics.RectInt32(
                (int)(point.X * scale), (int)(point.Y * scale),
                (int)(element.ActualWidth * scale), (int)(element.ActualHeight * scale)));
        }
        // Only push the regions when they actually moved.
        if (rects.SequenceEqual(lastRects))
        {
            return;
        }
        // The list is copied into a new array so that the next comparison sees exactly what was
        // pushed.
        Windows.Graphics.RectInt32[] pushed = [.. rects];
        try
        {
            InputNonClientPointerSource.GetForWindowId(window.AppWindow.Id)
                .SetRegionRects(NonClientRegionKind.Passthrough, pushed);
            lastRects = pushed;
        }
        catch (Exception)
        {
            // The window may be mid-lifecycle; the next layout pass
            // tries again.
        }
    }

    // ------------------------------------------------------ menus

    /// <summary>
    /// Launch Film: with no brief for this project the Creator opens
    /// fresh, prefilled from the recording (LaunchEntry); with one, a menu offers to remix it or start a new film.
    /// </summary>
    private void OpenLaunchFilm()
    {
        // A brief saved in the project folder takes precedence over the one stored on the
        // document.
        var brief = LaunchBrief.Load(model.Bundle.Folder) ?? model.Document.Launch;
        if (brief == null)
        {
            LaunchEntry.FromRecording(model.Bundle.Folder);
            return;
        }
        var flyout = new MenuFlyout { Items = { new MenuFlyoutItem { Text = "Remix This Film…" } } };
        ((MenuFlyoutItem)flyout.Items[0]).Click += (_, _) => LaunchCreatorWindow.Show(brief);
        flyout.Items.Add(new MenuFlyoutItem { Text = "New Launch Film…" });
        ((MenuFlyoutItem)flyout.Items[1]).Click += (_, _) => LaunchCreatorWindow.Show();
        flyout.ShowAt(launchButton, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight });
    }

    public System.Action? ToggleInspector;

    public System.Action? OpenPalette;
    /// <summary>Export is a decision, not a command: it shows its
    /// preflight and backgrounds into this button's badge.</summary>
    public System.Action? OpenExport;
    public System.Action? OpenShortcuts;
    public Func<bool>? InspectorVisible;

    /// <summary>The Add menu - one place for putting things in the
    /// project, so the tabs keep their own work. Time things go in at
    /// the playhead, media opens its picker anchored here.</summary>
    private MenuFlyout InsertMenu()
    {
        var menu = new MenuFlyout();
        menu.Items.Add(Item("Text", "T", model.AddText));
        menu.Items.Add(Item("Template or Slide…", null, model.ShowLayerPanel));
        menu.Items.Add(Item("Shape, Sticker or Effect…", null, () => model.ShowLibraryPage(1)));
        menu.Items.Add(Item("Video or Image…", null, () => InspectorMedia.Choose(model, anchor)));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Zoom", "Z", model.AddZoomAtPlayhead));
        menu.Items.Add(Item("Blur Sensitive Data", "M", () => model.AddMaskAtPlayhead(MaskKind.Blur)));
        menu.Items.Add(Item("Highlight Area", "H", () => model.AddMaskAtPlayhead(MaskKind.Highlight)));
        menu.Items.Add(Item("Split Clip", "C", model.SplitAtPlayhead));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Intro and outro first, then the main track and the playhead
        // actions.
        menu.Items.Add(BookendMenu(model, true));
        menu.Items.Add(BookendMenu(model, false));
        menu.Items.Add(Item("Video or Image into the Main Track…", null, () => ChooseForMain()));
        menu.Items.Add(Item("Marker at Playhead", "Shift+M", () => model.Editor.AddMarker(model.Playhead)));
        menu.Items.Add(Item("Freeze Frame at Playhead", "Shift+F", model.FreezeFrameAtPlayhead));
        if (model.HasCamera)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // One submenu for the whole camera layout family.
            var add = new MenuFlyoutSubItem { Text = "Camera Layout" };
            // One entry is made per LayoutKind value, so adding a layout kind adds it to the menu.
            foreach (var kind in Enum.GetValues<LayoutKind>())
            {
                add.Items.Add(Item(LayoutKindInfo.Title(kind), null, () => model.AddLayoutAtPlayhead(kind)));
            }
            menu.Items.Add(add);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Zooms on Every Click", null, () => model.Editor.RegenerateAutoZooms(Settings.AutoZoomLevel)));
        menu.Items.Add(Item("Background Music…", null, () => InspectorAudio.ChooseAudio(model, anchor)));
        menu.Items.Add(Item("Captions", null, () => model.ShowTab(InspectorTab.Captions)));
        return menu;
    }

    private FrameworkElement? anchor;

    private async Task ChooseForMain()
    {
        var pick = new Windows.Storage.Pickers.FileOpenPicker { SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary };
        foreach (var type in MediaImport.VideoExtensions.Concat(MediaImport.ImageExtensions))
        {
            pick.FileTypeFilter.Add(type);
        }
        // Without a window handle the picker has no owner. The anchor's XamlRoot supplies one only
        // once Add has been pressed.
        if (anchor?.XamlRoot is { } xamlRoot)
        {
            WinRT.Interop.InitializeWithWindow.Initialize(pick, InspectorWindow.Handle(xamlRoot));
        }
        if (await pick.PickSingleFileAsync() is { } file)
        {
            await model.InsertClip(file.Path);
        }
    }

    public static MenuFlyoutSubItem BookendMenu(EditorModel model, bool before)
    {
        var item = new MenuFlyoutSubItem { Text = before ? "Intro Before Video" : "Outro After Video" };
        FillBookend(item.Items, model, before);
        return item;
    }

    /// <summary>The bookend choices into an arbitrary item collection,
    /// so the inspector reuses the exact same contents.</summary>
    public static void FillBookend(IList<MenuFlyoutItemBase> items, EditorModel model, bool before)
    {
        foreach (var template in ProjectEditor.BookendTemplates(before))
        {
            items.Add(Item(template.Name, null, () => model.AddBookend(before, template)));
        }
        items.Add(new MenuFlyoutSeparator());
        items.Add(Item("Browse All Templates…", null, model.ShowLayerPanel));
    }

    /// <summary>Rename and the other projects, on the one entry point
    /// the title itself is. Built fresh on every open so it never aims
    /// at a detached old parent.</summary>
    private MenuFlyout TitleMenu() => new()
    {
        Items =
        {
            Item("Rename…", null, BeginRename),
            Item("Show in Explorer", null, () =>
            {
                try
                {
                    // The /select switch opens Explorer with the bundle folder highlighted.
                    // Failure to start Explorer is ignored, so the menu never throws.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        "explorer.exe", $"/select,\"{model.Bundle.Folder}\"") { UseShellExecute = true });
                }
                catch (Exception) { }
            }),
            new MenuFlyoutSeparator(),
            // Managing the project you have open is reachable from the
            // title's own menu.
            Item("Open…", "Ctrl+O", () => Shell.OpenProjectFileAsync(window)),
            Item("All Projects", "Ctrl+Alt+O", Shell.ShowLibrary),
        },
    };

    public static MenuFlyoutItem Item(string text, string? shortcut, Action run)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (shortcut != null)
        {
            // This only sets the text shown beside the item. The shortcut itself is handled
            // elsewhere.
            item.KeyboardAcceleratorTextOverride = shortcut;
        }
        item.Click += (_, _) => run();
        return item;
    }

    // ------------------------------------------------ rename in place

    /// <summary>
    /// Rename in place: the title swaps for a text box, sized from the
    /// title's current width cap. Enter and a click outside commit,
    /// Escape throws it away.
    /// </summary>
    public void BeginRename()
    {
        var box = new TextBox
        {
            Text = model.Document.Name,
            Width = Math.Clamp(double.IsFinite(titleText.MaxWidth) ? titleText.MaxWidth : 300, 120, 300),
            Height = 26,
            MinHeight = 26,
            FontSize = 13,
            FontWeight = UI.Semibold,
            FontFamily = Tokens.Font,
            TextAlignment = TextAlignment.Center,
            Padding = new Thickness(6, 3, 6, 3),
            Background = Tokens.Field,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(7),
        };
        // The title stack is held here before Clear so that finish can put the same element back.
        // The new box is then the only child, and it is what the passthrough rect covers.
        var original = titleHost.Children[0];
        titleHost.Children.Clear();
        titleHost.Children.Add(box);
        // The box can be a different width from the title. Re-placing the title on resize keeps
        // the box centred and inside the gap.
        box.SizeChanged += (_, _) => PlaceTitle();
        var done = false;

        void finish(bool commit)
        {
            // Finishing one rename can set off another. Enter or Escape removes the box from the
            // tree, which raises LostFocus. Without this guard, Escape would be followed by a
            // commit, and Enter would rename twice.
            if (done)
            {
                return;
            }
            done = true;
            var name = box.Text.Trim();
            // A name that is empty after trimming, or that has not changed, is dropped without an
            // edit. The title then reverts to the stored name.
            if (commit && name.Length > 0 && name != model.Document.Name)
            {
                model.Edit(d => d.Name = name);
            }
            titleHost.Children.Clear();
            titleHost.Children.Add(original);
            Refresh();
        }

        box.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                finish(true);
                e.Handled = true;
            }
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                finish(false);
                e.Handled = true;
            }
        };
        // Click-outside commits (a vanished box must not lose a name).
        box.LostFocus += (_, _) => finish(true);
        // Focus only takes effect once the box is in the live tree, so it is requested on Loaded
        // rather than straight away.
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            box.SelectAll();
        };
    }

    // ------------------------------------------------ export state

    /// <summary>
    /// Export state on the button itself: a thin ring sweeping around
    /// with the percentage while it renders, a check when it lands and
    /// an exclamation mark when it fails.
    /// </summary>
    public void SetExportProgress(ExportBadge state, double progress = 0)
    {
        // The content is rebuilt on every call. The ring parts are made once (??=) and re-added,
        // so progress updates only move the arc.
        exportContent.Children.Clear();

        switch (state)
        {
            case ExportBadge.Idle:
                exportContent.Children.Add(UI.Text("Export", 12.5, UI.Semibold, Tokens.White));
                break;

            case ExportBadge.Running:
                ringTrack ??= new Ellipse { Width = 15, Height = 15, Stroke = Tokens.WhiteAt(0.2), StrokeThickness = 2.5 };
                ringArc ??= new Microsoft.UI.Xaml.Shapes.Path
                {
                    Stroke = Tokens.White, StrokeThickness = 2.5,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                };
                // The arc's radius sits half a stroke (2.5 / 2) inside the 15 px box, so the round
                // caps are not clipped. Progress is capped just under 1 because an arc whose end
                // point equals its start point draws nothing.
                ringArc.Data = Arc(7.5, 6.25, Math.Clamp(progress, 0, 0.999));
                exportLabel ??= UI.Text("", 12, UI.Semibold, Tokens.White, true);
                // Progress is a fraction from 0 to 1 and is shown rounded. For example, 0.456
                // shows as 46%.
                exportLabel.Text = $"{Math.Round(progress * 100)}%";
                ringHost ??= new Grid { Width = 15, Height = 15, Children = { ringTrack, ringArc } };
                exportContent.Children.Add(ringHost);
                exportContent.Children.Add(exportLabel);
                break;

            case ExportBadge.Done:
            case ExportBadge.Failed:
                exportIcon = UI.Icon(state == ExportBadge.Done ? "checkmark.circle.fill" : "exclamationmark.circle", 13, Tokens.White);
                exportContent.Children.Add(exportIcon);
                exportContent.Children.Add(UI.Text(state == ExportBadge.Done ? "Exported" : "Export", 12.5, UI.Semibold, Tokens.White));
                break;
        }

        // Only the running state tints the button lighter; the idle, done and failed states share
        // the accent colour.
        exportButton.Background = state == ExportBadge.Running ? Tokens.AccentAt(0.85) : Tokens.AccentBrush;
    }

    /// <summary>A ring arc: 0..1 of the circle, starting at twelve
    /// o'clock, sweeping clockwise.</summary>
    private static Microsoft.UI.Xaml.Media.Geometry Arc(double c, double r, double p)
    {
        // Angles start at -π/2, which is twelve o'clock in screen coordinates where y points down.
        // For example, p=0.25 with c=7.5 and r=6.25 runs from (7.5, 1.25) to (13.75, 7.5).
        var angle = -Math.PI / 2 + p * 2 * Math.PI;
        var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Windows.Foundation.Point(c, c - r), IsClosed = false };
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
        {
            Point = new Windows.Foundation.Point(c + r * Math.Cos(angle), c + r * Math.Sin(angle)),
            Size = new Windows.Foundation.Size(r, r), SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
            IsLargeArc = p > 0.5,
        });
        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>Dim while previewing during play; hover brings it
    /// back.</summary>
    public void SetDimmed(bool dim)
    {
        dimmed = dim;
        Apply();
    }

    public void TrackHover()
    {
        PointerEntered += (_, _) => { hovering = true; Apply(); };
        PointerExited += (_, _) => { hovering = false; Apply(); };
    }

    private bool dimmed, hovering;

    /// <summary>
    /// Hover always wins over dimming. The bar returns to full opacity under the cursor even while
    /// previewing.
    /// </summary>
    private void Apply() => Motion.Fade(this, dimmed && !hovering ? 0.32 : 1, 0.6);

    private readonly Microsoft.UI.Xaml.Controls.TextBlock titleText;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock subtitleText;
    private readonly Microsoft.UI.Xaml.Controls.Border undoButton;
    private readonly Microsoft.UI.Xaml.Controls.Border redoButton;
    private readonly Microsoft.UI.Xaml.Controls.Border recordButton;
    private readonly Microsoft.UI.Xaml.Controls.Border exportButton;
    private readonly Microsoft.UI.Xaml.Controls.Border launchButton;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock launchLabel;
    // Created on the first Running state only, never at construction.
#pragma warning disable CS8618
    private Microsoft.UI.Xaml.Controls.Grid ringHost;
    private Microsoft.UI.Xaml.Shapes.Ellipse ringTrack;
    private Microsoft.UI.Xaml.Shapes.Path ringArc;
    private Microsoft.UI.Xaml.Controls.TextBlock exportLabel;
    private VectorIcon exportIcon;
#pragma warning restore CS8618
    /// <summary>The publishing cluster, so the shell's busy state can
    /// travel up to it.</summary>
    public ShareBar ShareBar => share;
    private readonly ShareBar share;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock recordLabel;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel exportContent;
    private readonly Microsoft.UI.Xaml.Controls.Grid titleHost = null!;
}
