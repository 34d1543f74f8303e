using System.Numerics;
using Alletra.App.Accounts;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>The editor's left column: the rail of inspector sections and the inspector panel, hidden, widened or dragged.</summary>
internal sealed class Sidebar : Grid
{
    private static readonly (InspectorTab Tab, string Symbol, string Tip)[] Sections =
    [
        (InspectorTab.Copilot, "sparkles", "Director  Ctrl+1"), (InspectorTab.Library, "square.stack", "Library  Ctrl+2"),
        (InspectorTab.Brand, "swatchpalette", "Brand  Ctrl+3"), (InspectorTab.Style, "paintpalette", "Style  Ctrl+4"),
        (InspectorTab.Cursor, "cursorarrow.rays", "Cursor  Ctrl+5"), (InspectorTab.Camera, "person.crop.square", "Camera  Ctrl+6"),
        (InspectorTab.Motion, "point.topleft.down.to.point.bottomright.curvepath", "Motion  Ctrl+7"),
        (InspectorTab.Captions, "captions.bubble", "Captions  Ctrl+8"), (InspectorTab.Audio, "speaker.wave.2", "Audio  Ctrl+9"),
    ];
    private const double WideWidth = 480, NarrowWidth = 280, WidestDrag = 560;

    private readonly EditorModel model;
    private readonly Binder railBinder = new();
    private readonly StackPanel rail;
    private readonly Border panel;
    private readonly ResizeGrip grip = new() { Width = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, -8, 0) };
    private bool dimmed, hovering;

    /// <summary>The shortcuts sheet, which the window owns.</summary>
    public Action? OpenShortcuts { get; set; }

    public Sidebar(EditorModel model)
    {
        this.model = model;
        ColumnSpacing = 8;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        rail = UI.VStack(4, Sections.Select(s => (UIElement)Badged(s.Tab, UI.BarButton(s.Symbol, s.Tip, () => Select(s.Tab),
            () => model.InspectorVisible && model.Tab == s.Tab && model.Selection.Kind == SelectionKind.None, railBinder))).ToArray());
        var tools = UI.VStack(4,
            UI.BarButton("questionmark.circle", "Help  F1", OpenHelpSite),
            UI.BarButton("keyboard", "Keyboard shortcuts  Ctrl+/", () => OpenShortcuts?.Invoke()));
        tools.VerticalAlignment = VerticalAlignment.Bottom;
        var railHost = new Grid { Padding = new Thickness(0, 8, 0, 8), Children = { rail, tools } };
        // A press in the rail hands the arrow keys to it; the window takes them back on a press elsewhere.
        railHost.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => model.RailFocused = true), true);
        Children.Add(railHost);

        panel = UI.Card(new Border(), 14);
        var panelHost = new Grid { Children = { panel, grip } };
        SetColumn(panelHost, 1);
        Children.Add(panelHost);
        Resizable();

        // The events are shared by every editor window; each acts only on its own model's requests.
        void Wide(EditorModel from) { if (from != model) return; InspectorView.IsWide = !InspectorView.IsWide; Fit(); Rebuild(false); }
        void Hide(EditorModel from) { if (from == model) SetInspectorVisible(false); }
        Loaded += (_, _) => { InspectorView.WidthToggleRequested += Wide; InspectorView.HideRequested += Hide; };
        Unloaded += (_, _) => { InspectorView.WidthToggleRequested -= Wide; InspectorView.HideRequested -= Hide; };
        PointerEntered += (_, _) => { hovering = true; Apply(); };
        PointerExited += (_, _) => { hovering = false; Apply(); };

        SetInspectorVisible(model.InspectorVisible);
        Rebuild(false);
    }

    /// <summary>Builds the inspector again for the model's tab and selection.</summary>
    public void Rebuild(bool animate)
    {
        railBinder.Refresh();
        if (!model.InspectorVisible) return;
        var content = InspectorView.Build(model);
        panel.Child = content;
        if (animate) Motion.Enter(content, new Vector3(0, 6, 0));
    }

    /// <summary>A section's rail button with a dot while What's New points at it, until it is opened.</summary>
    private Grid Badged(InspectorTab tab, Border button)
    {
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 6, Height = 6, Fill = Tokens.AccentBrush, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 3, 0) };
        railBinder.Add(() => dot.Visibility = NewBadges.All.Contains(tab.ToString().ToLowerInvariant()) ? Visibility.Visible : Visibility.Collapsed);
        return new Grid { Children = { button, dot } };
    }

    /// <summary>Shows a section, clearing any selection so its own panel shows.</summary>
    public void Select(InspectorTab tab)
    {
        NewBadges.Seen(tab.ToString().ToLowerInvariant());
        model.Tab = tab;
        if (model.Selection.Kind != SelectionKind.None) model.Select(Selection.None);
        SetInspectorVisible(true);
        Rebuild(animate: true);
    }

    /// <summary>Moves to the next (1) or previous (-1) section, wrapping around.</summary>
    public void OpenSection(int step)
    {
        int at = Array.FindIndex(Sections, s => s.Tab == model.Tab);
        Select(Sections[((at + step) % Sections.Length + Sections.Length) % Sections.Length].Tab);
    }

    public void ToggleInspector() => SetInspectorVisible(!model.InspectorVisible);

    public void SetInspectorVisible(bool visible)
    {
        bool was = model.InspectorVisible;
        model.InspectorVisible = visible;
        ((FrameworkElement)panel.Parent).Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        Fit();
        // A panel hidden while things changed is stale when it comes back.
        if (visible && !was) Rebuild(false);
        else railBinder.Refresh();
        model.Binder.Refresh();
    }

    /// <summary>Fades the column while the video plays; the pointer over it brings it back.</summary>
    public void SetDimmed(bool dim)
    {
        dimmed = dim;
        Apply();
    }

    public bool IsInRail(DependencyObject? element)
    {
        for (var e = element; e != null; e = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(e))
            if (ReferenceEquals(e, rail.Parent)) return true;
        return false;
    }

    /// <summary>Opens the help pages on the website.</summary>
    public static void OpenHelpSite() => _ = ExternalLinks.LaunchAsync(new Uri(CloudConfig.WebUrl, "/help"));

    /// <summary>Opens a new mail to support with the subject and, when given, the body filled in.</summary>
    public static void EmailSupport(string subject, string? body) =>
        _ = ExternalLinks.LaunchAsync(new Uri($"mailto:support@{CloudConfig.WebUrl.Host}?subject={Uri.EscapeDataString(subject)}"
            + (body is null ? "" : "&body=" + Uri.EscapeDataString(body))));

    private void Apply() => Motion.Fade(this, dimmed && !hovering ? 0.32 : 1, 0.6);

    private void Fit() => panel.Width = InspectorView.IsWide ? WideWidth : Math.Clamp(Settings.SidebarWidth, NarrowWidth, WidestDrag);

    /// <summary>Dragging the grip sets the panel's width, kept for the next editor.</summary>
    private void Resizable()
    {
        double startX = 0, startWidth = 0;
        bool dragging = false;
        grip.PointerPressed += (_, e) =>
        {
            dragging = grip.CapturePointer(e.Pointer);
            startX = e.GetCurrentPoint(this).Position.X;
            startWidth = panel.ActualWidth;
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            InspectorView.IsWide = false;
            panel.Width = Math.Clamp(startWidth + e.GetCurrentPoint(this).Position.X - startX, NarrowWidth, WidestDrag);
        };
        void End()
        {
            if (!dragging) return;
            dragging = false;
            Settings.SidebarWidth = panel.Width;
        }
        grip.PointerReleased += (_, e) => { End(); grip.ReleasePointerCapture(e.Pointer); };
        grip.PointerCaptureLost += (_, _) => End();
    }
}
