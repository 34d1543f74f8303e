/*
 * Shows the coach's current tip as a DirectorSays bubble beside the preview picture, with buttons
 * that hand the choice back to the coach. Update runs on load and on the model's director and
 * play-state events: it clears everything when there is no tip or playback is running, and
 * otherwise builds a bubble for a new tip id. Place positions the bubble through its margin, using
 * the picture rectangle from the optional callback. It runs again whenever this grid or the bubble
 * changes size, so the bubble follows both the layout and its own typing. Release unhooks all of
 * this for good.
 */
using System.Numerics;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Alletra.App.UI.Director;
using UI = Alletra.App.Theme.UI;

/// Sits in the preview's side gutter rather than covering the picture.
internal sealed class DirectorTip : Grid
{
    private readonly EditorModel model;
    private Func<Windows.Foundation.Rect>? picture;   // set by the constructor; Release clears it.
    /// <summary>
    /// Id of the tip the current bubble was built for; Update uses it to avoid rebuilding for the
    /// same tip.
    /// </summary>
    private string? shownId;
    private FrameworkElement? says;

    public DirectorTip(EditorModel model, Func<Windows.Foundation.Rect>? picture = null)
    {
        this.model = model;
        this.picture = picture;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSized;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        model.DirectorChanged += Update;
        model.PlayStateChanged += Update;      // hide it the instant playback begins
        Update();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        model.DirectorChanged -= Update;
        model.PlayStateChanged -= Update;
    }

    private void OnSized(object sender, SizeChangedEventArgs e) => Place();

    public void Release()
    {
        // Detach every handler so a retained element no longer reacts to Loaded/Unloaded or model events.
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        SizeChanged -= OnSized;
        model.DirectorChanged -= Update;
        model.PlayStateChanged -= Update;
        if (says != null) says.SizeChanged -= OnSized;
        picture = null;
        says = null;
        shownId = null;
        Children.Clear();
    }

    /// Positions the bubble by its own margin: in a side strip beside the picture when one is wide enough,
    /// else below the picture, else in the stage's lower-right corner.
    private void Place()
    {
        // Nothing to place before a bubble exists or before the first layout gives this grid a
        // width.
        if (says == null || ActualWidth <= 0) return;
        double width = ActualWidth, height = ActualHeight;
        // With no callback, or an empty or zero-width rectangle, only the corner placement is
        // used.
        var picture = this.picture?.Invoke() ?? Windows.Foundation.Rect.Empty;
        bool havePicture = !picture.IsEmpty && picture.Width > 0;

        // Size the bubble to the side it's going on, so a side wider than the bubble costs it nothing.
        double room = havePicture ? width - picture.Right - 12 : 0;
        double roomLeft = havePicture ? picture.Left - 12 : 0;
        double usable = Math.Max(room, roomLeft);
        // A side of 240 or more caps the bubble at that side's width, up to 320: for example 300
        // gives 300 and 500 gives 320. Narrower sides fall back to 320, because the bubble will
        // then go below the picture or into the corner.
        says.MaxWidth = usable >= 240 ? Math.Min(320, usable) : 320;
        says.Measure(new Windows.Foundation.Size(says.MaxWidth + says.Margin.Left + says.Margin.Right, double.PositiveInfinity));
        // DesiredSize includes the element's margin: take it off and round up.
        double bubbleWidth = Math.Ceiling(says.DesiredSize.Width - says.Margin.Left - says.Margin.Right);
        double bubbleHeight = Math.Ceiling(says.DesiredSize.Height - says.Margin.Top - says.Margin.Bottom);

        // Default: the stage's lower-right corner.
        double left = width - bubbleWidth - 6;
        double top = height - bubbleHeight - 6;
        if (havePicture)
        {
            // Align with the picture's bottom edge, kept inside the stage.
            double bottom = Math.Min(height - 6, picture.Bottom);
            // Worked case: width 1000 and picture.Right 700 give a room of 288, so a 280-wide
            // bubble lands at left 706 + (288 - 280) / 2 = 710, centred in the strip.
            if (room >= 240)             // right strip
            {
                left = picture.Right + 6 + (room - bubbleWidth) / 2;
                top = bottom - bubbleHeight;
            }
            else if (roomLeft >= 240)    // left strip
            {
                left = 6 + (roomLeft - bubbleWidth) / 2;
                top = bottom - bubbleHeight;
            }
            else if (height - picture.Bottom >= bubbleHeight + 12) // full-width below
            {
                // The bubble's right edge lines up with the picture's but stays at least 6 inside
                // the stage's right edge; top centres it in the space below the picture.
                left = Math.Min(width - bubbleWidth - 6, picture.Right - bubbleWidth);
                top = picture.Bottom + (height - picture.Bottom - bubbleHeight) / 2;
            }
        }
        says.HorizontalAlignment = HorizontalAlignment.Left;
        says.VerticalAlignment = VerticalAlignment.Top;
        // Rounded to whole pixels and clamped at zero, so a bubble larger than the stage starts at
        // its top-left.
        says.Margin = new Thickness(Math.Max(0, Math.Round(left)), Math.Max(0, Math.Round(top)), 0, 0);
    }

    private void Update()
    {
        CoachTip? tip = model.Coach.Current;
        if (tip == null || model.IsPlaying)
        {
            // Unhook before dropping the bubble, so a removed bubble can no longer trigger Place.
            if (says != null) says.SizeChanged -= OnSized;
            Children.Clear();
            shownId = null;
            says = null;
            Visibility = Visibility.Collapsed;
            return;
        }
        // The same tip is still shown: keep the bubble, so its typing and entrance don't restart
        // on every model event.
        if (tip.Id == shownId && Children.Count > 0) return;
        shownId = tip.Id;
        Visibility = Visibility.Visible;
        Children.Clear();

        CoDirectorCoach coach = model.Coach;
        // Five columns: accept, an optional Show me, a star spacer, then the menu and close glyphs
        // pushed to the right.
        Grid actions = new() { ColumnSpacing = 6 };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.Children.Add(UI.AccentButton(tip.FixTitle, () => coach.Accept(tip)));
        // Tips whose fix is Ideas offer only the accept button.
        if (tip.Fix is not CoachFix.Ideas)
        {
            Border show = UI.SecondaryButton("Show me", () => coach.ShowMe(tip));
            Grid.SetColumn(show, 1);
            actions.Children.Add(show);
        }
        Border more = new() { Width = 22, Height = 22, Background = Tokens.Clear,
            Child = UI.Icon("ellipsis", 11, Tokens.SecondaryText) };
        more.Tapped += (_, _) =>
        {
            // The menu is built fresh on every tap, and each item acts on the tip captured when
            // the bubble was built.
            MenuFlyout menu = new();
            MenuFlyoutItem not = new() { Text = "Not now" };
            not.Click += (_, _) => coach.Later(tip);
            MenuFlyoutItem never = new() { Text = "Don't suggest this again" };
            never.Click += (_, _) => coach.Never(tip);
            MenuFlyoutItem off = new() { Text = "Turn off Director's tips" };
            off.Click += (_, _) => coach.GoQuiet();
            menu.Items.Add(not);
            menu.Items.Add(never);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(off);
            menu.ShowAt(more);
        };
        Grid.SetColumn(more, 3);
        actions.Children.Add(more);
        Border close = new() { Width = 20, Height = 20, Background = Tokens.Clear,
            Child = UI.Icon("xmark", 9, Tokens.SecondaryText) };
        ToolTipService.SetToolTip(close, "Not now");
        close.Tapped += (_, _) => coach.Later(tip);
        Grid.SetColumn(close, 4);
        actions.Children.Add(close);

        // With growWithText the bubble starts small and grows as its text is typed, so its size
        // keeps changing; the SizeChanged hook below re-places it each time.
        DirectorSays bubble = new(tip.Mood, tip.Text, size: 40, actions: actions, growWithText: true);
        says = bubble;
        Children.Add(bubble);
        // Placed once straight away so it doesn't first appear at a default position; Place
        // measures the bubble itself.
        Place();
        bubble.SizeChanged += OnSized;
        bubble.Opacity = 0;
        bubble.Loaded += (_, _) =>
        {
            // Grow from the bubble's bottom edge.
            bubble.CenterPoint = new Vector3(0, (float)bubble.ActualHeight, 0);
            bubble.Scale = new Vector3(0.9f, 0.9f, 1);
            Motion.Spring(bubble, "Scale", Vector3.One, 0.45, 0.78);
        };
        Motion.Fade(bubble, 1, 0.25);
        // Fades in while rising from 24 below its placed position.
        Motion.Enter(bubble, new Vector3(0, 24, 0), 0.45, 0.78, 0, 1);
    }
}
