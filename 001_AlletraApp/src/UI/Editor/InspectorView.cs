/*
 * Builds the editor's right-hand inspector panel for an EditorModel as a four-row grid: header, an
 * optional segment picker, a divider and a scrolling content area. When the selection is a zoom,
 * clip, mask, overlay or audio item, the title and content follow that selection; otherwise they
 * follow the current tab. Segment choices for the Cursor, Library and Captions tabs live in static
 * properties, so they survive each rebuild, and changing one redraws only the content area. Width
 * and hide requests go out through static events, and the Looks chip reads and saves presets
 * through Preset and the model.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Alletra.Core;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Director;
using Windows.Foundation;
using Windows.UI.Text;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>Right inspector: a real panel (not a floating card) with a header and sectioned
/// rows.</summary>
internal static class InspectorView
{
    /// <summary>Wide, Screen Studio-style view of the current section.</summary>
    public static bool IsWide { get; set; }

    /// <summary>
    /// Raised with the model when the header's width button is tapped; this class only raises these
    /// events and leaves resizing and hiding to subscribers.
    /// </summary>
    public static event Action<EditorModel>? WidthToggleRequested;
    public static event Action<EditorModel>? HideRequested;

    /// <summary>Remembered segment per section — switching away and back keeps the choice.</summary>
    public static int LibraryPage { get; set; }
    public static int CaptionsPage { get; set; }
    /// <summary>
    /// Kept private, unlike the other two pages: 0 shows cursor settings and 1 shows keystrokes,
    /// and because it is static the choice is kept across Build calls.
    /// </summary>
    private static int cursorPage;

    public static FrameworkElement Build(EditorModel model)
    {
        var binder = InspectorParts.ScopedBinder(model, out Grid root);
        // Contextual mode wins over the tab. For example, a selected Clip with the Style tab open
        // gives the title "Clip" and InspectorClip content.
        bool ctx = model.Selection.Kind is SelectionKind.Zoom or SelectionKind.Clip
            or SelectionKind.Mask or SelectionKind.Overlay or SelectionKind.Audio;
        // In the contextual branch the default arm can only be reached by Clip, because ctx admits
        // just these five kinds; in the tab branch any tab not listed is titled "Audio".
        var title = ctx ? model.Selection.Kind switch
        {
            SelectionKind.Zoom => "Zoom", SelectionKind.Mask => "Mask", SelectionKind.Overlay => "Layer",
            SelectionKind.Audio => "Sound", _ => "Clip",
        } : model.Tab switch
        {
            InspectorTab.Copilot => "Director", InspectorTab.Library => "Library", InspectorTab.Brand => "Brand",
            InspectorTab.Style => "Style", InspectorTab.Cursor => "Cursor",
            InspectorTab.Camera => "Camera Layout", InspectorTab.Motion => "Motion",
            InspectorTab.Captions => "Captions", _ => "Audio",
        };
        // Rows are 0 header, 1 segment picker (auto height, so it takes no space when no picker is
        // added), 2 divider, and 3 content, which takes the remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The header has no Grid.SetRow call, so it sits in row 0 by default.
        root.Children.Add(Header(model, title, ctx));

        // This border stays inside the scroll host for the panel's whole life, and Redraw swaps
        // only its child, so the scroll host and its fades never have to be rebuilt.
        var content = new Border();
        void Redraw(bool animate = false)
        {
            var scroll = new StackPanel { Padding = new Thickness(20, 0, 20, 24) };
            // Each redraw builds a new stack panel and a binder scoped to it under the panel-wide
            // binder, and hands that binder to the section builder.
            var b = InspectorParts.ChildBinder(binder, scroll);
            scroll.Children.Add(Content(model, b, ctx));
            content.Child = scroll;
        }

        var scrollHost = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        };
        Grid.SetRow(scrollHost, 3);

        // Each setter returns early when the chosen segment is already active. Otherwise it stores
        // the page before redrawing, because Content reads the static value to pick the builder.
        void CursorPage(int i) { if (cursorPage == i) return; cursorPage = i; Redraw(animate: true); }
        void LibraryPageSet(int i) { if (LibraryPage == i) return; LibraryPage = i; Redraw(animate: true); }
        void CaptionPage(int i) { if (CaptionsPage == i) return; CaptionsPage = i; Redraw(animate: true); }

        if (!ctx && model.Tab == InspectorTab.Cursor)
        {
            var pick = UI.ChipPicker(binder, new[] { 0, 1 }, i => i == 0 ? "Cursor" : "Keystrokes",
                () => cursorPage, CursorPage);
            var holder = new Border { Padding = new Thickness(16, 0, 16, 12), Child = pick };
            Grid.SetRow(holder, 1);
            root.Children.Add(holder);
        }
        if (!ctx && model.Tab == InspectorTab.Library)
        {
            // Labels are looked up in InspectorLibrary.Pages at indexes 0 to 2, so that list must
            // hold at least three entries.
            var pick = UI.ChipPicker(binder, new[] { 0, 1, 2 }, i => InspectorLibrary.Pages[i],
                () => LibraryPage, LibraryPageSet);
            var holder = new Border { Padding = new Thickness(16, 0, 16, 12), Child = pick };
            Grid.SetRow(holder, 1);
            root.Children.Add(holder);
        }
        if (!ctx && model.Tab == InspectorTab.Captions)
        {
            var pick = UI.ChipPicker(binder, new[] { 0, 1 }, i => i == 0 ? "Captions" : "Transcript",
                () => CaptionsPage, CaptionPage);
            var holder = new Border { Padding = new Thickness(16, 0, 16, 12), Child = pick };
            // The visibility rule goes to the binder instead of being applied once here, so the
            // Captions/Transcript picker depends on whether the model has any words.
            binder.Add(() => holder.Visibility = model.Words.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
            Grid.SetRow(holder, 1);
            root.Children.Add(holder);
        }

        var divider = UI.Divider();
        Grid.SetRow(divider, 2);
        root.Children.Add(divider);

        // The Director tab puts DirectorPanel straight into row 3 and skips the scroll host, the
        // fades and Redraw.
        if (!ctx && model.Tab == InspectorTab.Copilot)
        {
            var copilot = Alletra.App.UI.Director.DirectorPanel.Build(model);
            Grid.SetRow(copilot, 3);
            root.Children.Add(copilot);
        }
        else
        {
            root.Children.Add(scrollHost);
            ScrollFades.Attach(root, scrollHost);
            // The first draw runs only after the scroll host and fades are in place; picker taps
            // redraw later.
            Redraw();
        }
        return root;
    }

    /// <summary>
    /// There are four columns to start with: back button, title (star), width toggle and hide.
    /// Without the Looks chip the back column stays empty outside contextual mode.
    /// </summary>
    private static FrameworkElement Header(EditorModel model, string title, bool contextual)
    {
        var g = new Grid { Height = 52, Padding = new Thickness(20, 0, 12, 0), ColumnSpacing = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (contextual)
        {
            var back = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Tokens.Field,
                Margin = new Thickness(0, 0, 2, 0), Child = UI.Icon("chevron.left", 11)! };
            ((Alletra.App.Theme.VectorIcon)back.Child).FontWeight = UI.Semibold;
            ToolTipService.SetToolTip(back, "Back  Esc");
            Motion.Pressable(back);
            // Marking the tap handled keeps it from reaching parent elements, and clearing the
            // selection takes the model out of contextual mode.
            back.Tapped += (_, e) => { e.Handled = true; model.Select(Selection.None); };
            g.Children.Add(back);
        }
        var heading = UI.Text(title, 15, UI.Semibold);
        Grid.SetColumn(heading, 1);
        g.Children.Add(heading);

        // The Looks chip appears only on the Style tab and never while a selection is being
        // inspected.
        var looks = contextual || model.Tab != InspectorTab.Style ? null : LooksButton(model);
        // The icon is chosen from IsWide when the header is built. Tapping only raises
        // WidthToggleRequested, so the new width and IsWide are up to subscribers.
        var width = HeaderButton(IsWide ? "arrow.down.right.and.arrow.up.left" : "arrow.up.left.and.arrow.down.right",
            "Expand or narrow the panel", () => WidthToggleRequested?.Invoke(model));
        if (looks != null)
        {
            // Inserting a column shifts the later ones: with Looks the columns are back, title,
            // looks, width, hide (0–4); without it width is 2 and hide is 3.
            g.ColumnDefinitions.Insert(2, new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(looks, 2);
            g.Children.Add(looks);
        }
        Grid.SetColumn(width, looks != null ? 3 : 2);
        g.Children.Add(width);
        var close = HeaderButton("sidebar.left", "Hide panel  Ctrl+Alt+I", () => HideRequested?.Invoke(model));
        Grid.SetColumn(close, looks != null ? 4 : 3);
        g.Children.Add(close);
        return g;
    }

    private static Border LooksButton(EditorModel model)
    {
        var label = UI.Text("Looks", 11, UI.Medium, Tokens.PrimaryAt(0.68));
        var chip = new Border
        {
            Height = 28, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(7),
            Background = Tokens.PrimaryAt(0.04),
            Child = UI.HStack(5, UI.Icon("square.stack.3d.up", 11, Tokens.PrimaryAt(0.68))!, label),
        };
        ToolTipService.SetToolTip(chip, "Looks — save or apply background, cursor, camera and motion settings together");
        Motion.Hover(chip, () => { chip.Background = Tokens.PrimaryAt(0.09); label.Foreground = Tokens.PrimaryAt(0.92); },
            () => { chip.Background = Tokens.PrimaryAt(0.04); label.Foreground = Tokens.PrimaryAt(0.68); });
        Motion.Pressable(chip);
        // The menu is rebuilt on every tap, so it lists whatever Preset.All returns at that
        // moment, including looks saved since the last tap.
        chip.Tapped += (_, _) =>
        {
            var menu = new MenuFlyout();
            var presets = Preset.All();
            // A disabled first item works as the menu's heading.
            menu.Items.Add(new MenuFlyoutItem { Text = "Looks", IsEnabled = false });
            if (presets.Count == 0) menu.Items.Add(new MenuFlyoutItem { Text = "No saved looks yet", IsEnabled = false });
            foreach (var p in presets) menu.Items.Add(TopBar.Item(p.Name, null, () => model.ApplyPreset(p)));
            menu.Items.Add(new MenuFlyoutSeparator());
            // SaveLook's task is discarded, so the menu callback returns at once while the dialog
            // stays open.
            menu.Items.Add(TopBar.Item("Save Current Look…", null, () => _ = SaveLook(model, chip)));
            menu.Items.Add(TopBar.Item("Show Looks in File Explorer", null, () =>
            {
                // Any failure to open the presets folder is swallowed, and the menu item then does
                // nothing.
                try { Process.Start(new ProcessStartInfo(Preset.Folder) { UseShellExecute = true }); } catch (Exception) { }
            }));
            menu.ShowAt(chip);
        };
        return chip;
    }

    private static async Task SaveLook(EditorModel model, FrameworkElement anchor)
    {
        var name = new TextBox { PlaceholderText = "Look name", Width = 240 };
        // WinUI needs a XamlRoot before a ContentDialog can be shown, so it is taken from the chip
        // that opened the menu; the theme is matched to the app's.
        var dialog = new ContentDialog
        {
            Title = "Save this look",
            Content = UI.VStack(10,
                UI.Text("Background, cursor, camera and motion settings are saved together.", 12, null, Tokens.SecondaryText), name),
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = anchor.XamlRoot,
            RequestedTheme = Tokens.ElementTheme,
        };
        // Cancel, or closing the dialog any other way, returns without saving.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var trimmed = name.Text.Trim();
        // The name is trimmed first, so "  Dark  " is saved as "Dark", and an empty or
        // whitespace-only name saves nothing.
        if (!string.IsNullOrEmpty(trimmed)) model.SavePreset(trimmed);
    }

    /// <summary>
    /// Shared by the width and hide buttons: on hover the icon brightens and a faint fill appears,
    /// and when the pointer leaves both go back to their resting colours.
    /// </summary>
    private static Border HeaderButton(string symbol, string tooltip, Action onTap)
    {
        var icon = UI.Icon(symbol, 12, Tokens.PrimaryAt(0.5))!;
        var b = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
            Background = Tokens.Clear, Child = icon };
        ToolTipService.SetToolTip(b, tooltip);
        Motion.Hover(b, () => { icon.Foreground = Tokens.PrimaryAt(0.9); b.Background = Tokens.PrimaryAt(0.07); },
            () => { icon.Foreground = Tokens.PrimaryAt(0.5); b.Background = Tokens.Clear; });
        Motion.Pressable(b);
        // The tap is marked handled before the action runs, so it does not bubble to the header
        // grid.
        b.Tapped += (_, e) => { e.Handled = true; onTap(); };
        return b;
    }

    /// <summary>
    /// This dispatch must match the title choices in Build: contextual selections go to their own
    /// inspector with Clip as the default, and any unlisted tab falls through to the audio builder.
    /// </summary>
    private static UIElement Content(EditorModel model, Binder b, bool contextual)
    {
        if (contextual) return model.Selection.Kind switch
        {
            SelectionKind.Zoom => InspectorZoom.Build(model, b),
            SelectionKind.Mask => InspectorMask.Build(model, b),
            SelectionKind.Overlay => InspectorLayer.Build(model, b),
            SelectionKind.Audio => InspectorAudio.Sound(model, b),
            _ => InspectorClip.Build(model, b),
        };
        // The Cursor tab picks its builder from cursorPage, while Library and Captions pass their
        // stored page index to a single builder.
        return model.Tab switch
        {
            InspectorTab.Library => InspectorLibrary.Build(model, b, LibraryPage),
            InspectorTab.Brand => InspectorBrand.Build(model, b),
            InspectorTab.Style => InspectorStyle.Build(model, b),
            InspectorTab.Cursor => cursorPage == 0 ? InspectorCursor.Build(model, b) : InspectorCursor.BuildKeystrokes(model, b),
            InspectorTab.Camera => InspectorCamera.Build(model, b),
            InspectorTab.Motion => InspectorMotion.Build(model, b),
            InspectorTab.Captions => InspectorCaptions.Build(model, b, CaptionsPage),
            _ => InspectorMotion.BuildAudio(model, b),
        };
    }
}
