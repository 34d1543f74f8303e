/*
 * Builds the document top bar's people-and-sharing strip: up to four overlapping collaborator
 * avatars, a comments toggle with an open-comment badge, and a Share button whose small glyph
 * reflects the sync state. Refresh drives all of it. It runs once in the constructor and again on
 * every model SyncChanged event, and the comments toggle raises that event itself so the button
 * repaints. Avatars are rebuilt only when a summary key changes, while the status glyph, badge and
 * tooltips are redone on every call. Toggle opens a fresh SharePanel in a Flyout, and the hover
 * and open flags together decide the Share button's tint.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Alletra.App.UI.Share;

using UI = Alletra.App.Theme.UI;
using Control = Microsoft.UI.Xaml.Controls.Control;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;

// The collaborator avatars, the comments toggle and the "Share" button of the
// document top bar. The share button shows the sync state and opens the panel.
internal sealed class ShareBar : StackPanel
{
    private readonly EditorModel model;
    private readonly StackPanel avatars = new() { Orientation = Orientation.Horizontal };
    // Comments, the project's main collaboration affordance. Visible only once it
    // is shared, or once someone else has already commented.
    private readonly Border commentsButton;
    private readonly VectorIcon commentsIcon;
    private readonly Border commentsBadge;
    private readonly TextBlock commentsCount;
    private readonly Border shareButton;
    private readonly Grid status = new() { Width = 14, Height = 14 };
    /// <summary>
    /// Hover and open are tracked separately so the Share button stays tinted while its flyout is
    /// open, even after the pointer leaves.
    /// </summary>
    private bool hover;
    private bool open;
    /// <summary>
    /// This is the last avatar key drawn. A built key always contains "/", so it never equals this
    /// starting value, and the first Refresh always builds the avatars.
    /// </summary>
    private string shown = "";
    /// <summary>
    /// This stays null until the first Toggle and is replaced with a new Flyout on each opening.
    /// </summary>
    private Flyout? flyout;

    public ShareBar(EditorModel model)
    {
        this.model = model;
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        VerticalAlignment = VerticalAlignment.Center;
        commentsIcon = UI.Icon("text.bubble", 14);
        commentsCount = UI.Text("", 8.5, UI.Bold, Tokens.White);
        commentsCount.HorizontalAlignment = HorizontalAlignment.Center;
        commentsBadge = new Border
        {
            MinWidth = 14, Height = 14, CornerRadius = new CornerRadius(7),
            Padding = new Thickness(4, 0, 4, 0),
            Background = new SolidColorBrush(Tokens.Hex(0xFF3B30, 1)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = commentsCount, IsHitTestVisible = false
        };
        var commentPlate = new Border { Child = commentsIcon, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        commentsButton = new Border { Width = 32, Height = 30, CornerRadius = new CornerRadius(8), Background = Tokens.Clear };
        commentsButton.Child = new Grid { Children = { commentPlate, commentsBadge } };
        ToolTipService.SetToolTip(commentsButton, "Comments");
        Motion.Hover(commentsButton, () => PaintComments(true), () => PaintComments(false));
        Motion.Pressable(commentsButton);
        // Marking the tap handled stops it from routing on to parent elements. Raising SyncChanged
        // makes Refresh repaint the button for the new ShowComments value, though Refresh paints
        // it as not hovered.
        commentsButton.Tapped += (_, e) => { e.Handled = true; model.ShowComments = !model.ShowComments; model.RaiseSyncChanged(); };
        UI.Accessible(commentsButton, "Comments", () => { model.ShowComments = !model.ShowComments; model.RaiseSyncChanged(); });
        shareButton = new Border
        {
            Height = 28, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(8),
            Background = Tokens.PrimaryAt(0.07), Margin = new Thickness(6, 0, 0, 0),
            Child = UI.HStack(5, status, UI.Text("Share", 12.5, UI.Semibold))
        };
        Motion.Hover(shareButton, () => { hover = true; PaintShare(); },
            () => { hover = false; PaintShare(); });
        Motion.Pressable(shareButton);
        shareButton.Tapped += (_, e) => { e.Handled = true; Toggle(); };
        UI.Accessible(shareButton, "Share", Toggle);
        Children.Add(avatars);
        Children.Add(commentsButton);
        Children.Add(shareButton);
        model.SyncChanged += Refresh;
        // Unsubscribing on Unloaded stops the model from calling Refresh on a bar that is no
        // longer in the tree.
        Unloaded += (_, _) => model.SyncChanged -= Refresh;
        Refresh();
    }

    public IEnumerable<FrameworkElement> Interactive => [commentsButton, shareButton];

    private void PaintComments(bool hovered)
    {
        // The active state wins over hover, so an open comments pane keeps the accent tint
        // whatever the pointer does.
        var active = model.ShowComments;
        commentsButton.Background = active ? Tokens.AccentAt(0.15)
            : hovered ? Tokens.PrimaryAt(0.08) : (Brush)Tokens.Clear;
        commentsIcon.Foreground = active ? Tokens.AccentText : Tokens.Primary;
    }

    private void PaintShare()
        => shareButton.Background = Tokens.PrimaryAt(hover || open ? 0.12 : 0.07);

    public void Refresh()
    {
        var sync = model.Sync;
        var people = sync?.Collaborators ?? Array.Empty<Collaborator>();
        // The key joins each collaborator's Id, Name and Color, the state's type name, and the
        // upload percent truncated to an integer. For example, Uploading at 0.437 ends in
        // "/Uploading/43". During an upload, the avatars are therefore rebuilt once per whole
        // percent.
        var key = string.Join("|", people.Select(p => p.Id + p.Name + p.Color)) + "/"
            + sync?.State.GetType().Name + "/" + ((sync?.State as SyncState.Uploading) is { } up ? (int)(up.Progress * 100) : 0);
        if (key != shown)
        {
            shown = key;
            avatars.Children.Clear();
            // Each plate after the first gets a -9 left margin, so the avatars overlap.
            for (var i = 0; i < Math.Min(4, people.Count); i++)
            {
                var p = people[i];
                var plate = new Border
                {
                    Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    BorderBrush = Tokens.Window, BorderThickness = new Thickness(2),
                    Child = SettingsChrome.Avatar(p.Initials, p.Color, 24),
                    Margin = new Thickness(i == 0 ? 0 : -9, 0, 0, 0)
                };
                ToolTipService.SetToolTip(plate, p.Name + " is here");
                avatars.Children.Add(plate);
            }
            // With six people, four plates are drawn and this adds a "+2" chip.
            if (people.Count > 4)
            {
                var more = UI.Text($"+{people.Count - 4}", 9.5, UI.Semibold);
                more.HorizontalAlignment = HorizontalAlignment.Center;
                more.VerticalAlignment = VerticalAlignment.Center;
                avatars.Children.Add(new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                    Background = Tokens.Field, Margin = new Thickness(-9, 0, 0, 0), Child = more
                });
            }
            // The gap before the comments button appears only when at least one avatar is shown.
            avatars.Margin = new Thickness(0, 0, people.Count == 0 ? 0 : 6, 0);
        }

        // Shown once the project is shared, or once it already has comments.
        commentsButton.Visibility = sync is not null && (sync.IsShared || sync.Comments.Count > 0)
            ? Visibility.Visible : Visibility.Collapsed;
        // This local holds the open-comment count and hides the field of the same name for the
        // rest of Refresh. A missing Sync counts as zero, which collapses the badge.
        var open = sync?.OpenComments.Count() ?? 0;
        commentsIcon.Symbol = open == 0 ? "text.bubble" : "text.bubble.fill";
        commentsBadge.Visibility = open == 0 ? Visibility.Collapsed : Visibility.Visible;
        commentsCount.Text = open.ToString();
        PaintComments(false);
        // Unlike the avatars, the status glyph is rebuilt on every Refresh.
        status.Children.Clear();
        // A null Sync or an unlisted state falls to the default people glyph.
        switch (sync?.State)
        {
            case SyncState.Preparing or SyncState.Syncing:
                status.Children.Add(new ProgressRing { Width = 12, Height = 12, IsActive = true }); break;
            case SyncState.Uploading u:
                status.Children.Add(Ring(u.Progress)); break;
            case SyncState.Synced:
                status.Children.Add(Glyph("checkmark.icloud", Tokens.SecondaryText)); break;
            case SyncState.ViewOnly:
                status.Children.Add(Glyph("eye", Tokens.Primary)); break;
            case SyncState.Failed:
                status.Children.Add(Glyph("exclamationmark.icloud", new SolidColorBrush(Tokens.Hex(0xFF9F0A, 1)))); break;
            default:
                status.Children.Add(Glyph("person.2", Tokens.Primary)); break;
        }
        ToolTipService.SetToolTip(shareButton, Help());
    }

    private static VectorIcon Glyph(string symbol, Brush brush)
    {
        var icon = UI.Icon(symbol, 12, brush);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    /// <summary>
    /// This draws an arc on a radius-5 circle centred at (6,6) in a 12×12 box. The arc starts at
    /// the top, (6,1), and ends at angle -π/2 + p·2π. For p=0.25 it ends at (11,6) as a quarter
    /// arc, and for p=0.75 it ends at (1,6) with IsLargeArc set.
    /// </summary>
    private static UIElement Ring(double progress)
    {
        var grid = new Grid { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Ellipse { Stroke = Tokens.PrimaryAt(0.15), StrokeThickness = 2 });
        var arc = new Microsoft.UI.Xaml.Shapes.Path { Stroke = Tokens.AccentBrush, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // The clamp keeps the end point apart from the start point. An arc whose two ends coincide
        // draws nothing, so at 0 or 1 the ring would look empty.
        var p = Math.Clamp(progress, 0.02, 0.999);
        var sweep = -Math.PI / 2 + p * 2 * Math.PI;
        var figure = new PathFigure { StartPoint = new Point(6, 1), IsClosed = false };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(6 + 5 * Math.Cos(sweep), 6 + 5 * Math.Sin(sweep)),
            Size = new Size(5, 5), SweepDirection = SweepDirection.Clockwise, IsLargeArc = p > 0.5
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        arc.Data = geometry;
        grid.Children.Add(arc);
        return grid;
    }

    /// <summary>
    /// Texts follow the same state cases as the Refresh switch. In the Synced arm, the
    /// null-forgiving Sync holds because a non-null State means Sync was non-null.
    /// </summary>
    private string Help() => model.Sync?.State switch
    {
        SyncState.Preparing p => p.Message,
        SyncState.Uploading u => $"Uploading {(int)(u.Progress * 100)}%",
        SyncState.Syncing => "Syncing…",
        SyncState.Synced => "Synced with " + (model.Sync!.Team?.DisplayName ?? "your team"),
        SyncState.ViewOnly => "You can view this project; your changes stay on this PC",
        SyncState.Failed f => f.Message,
        _ => "Share with your team or get a review link"
    };

    /// <summary>
    /// A second call while the flyout is showing closes it instead of stacking another one.
    /// </summary>
    public void Toggle()
    {
        if (flyout is { IsOpen: true })
        {
            flyout.Hide();
            return;
        }
        // Every opening builds a new SharePanel, and the Closed handler disposes it, so each panel
        // serves one showing only.
        var panel = new SharePanel(model);
        flyout = new Flyout
        {
            Placement = FlyoutPlacementMode.Bottom, ShouldConstrainToRootBounds = true,
            Content = panel,
            FlyoutPresenterStyle = PanelStyle()
        };
        // These flags feed PaintShare so the button tint tracks the flyout's real open state,
        // including when it is dismissed from outside.
        flyout.Opened += (_, _) => { open = true; PaintShare(); };
        flyout.Closed += (_, _) => { open = false; PaintShare(); panel.Dispose(); };
        flyout.ShowAt(shareButton);
    }

    public bool IsOpen => flyout?.IsOpen == true;

    /// <summary>
    /// This style is built on each Toggle, so the background follows Tokens.IsDark as it stands
    /// when the panel opens. The width is kept between 360 and 400.
    /// </summary>
    private static Style PanelStyle()
    {
        var style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.BackgroundProperty,
            new SolidColorBrush(Tokens.IsDark ? Tokens.Hex(0x262626, 1) : Tokens.Hex(0xFFFFFF, 1))));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(12)));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 400d));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 360d));
        return style;
    }
}
