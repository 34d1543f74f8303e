namespace Alletra.App.UI.Library
{
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Controls.Primitives;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Media.Imaging;
    using Alletra.App.Theme;

    /// <summary>The thumbnail card, visited from both tabs. Rounded thumb (not a sharp square), an
    /// accent checkmark, a zoom on hover over a soft shadow, name plus creation time below.</summary>
    internal sealed class ProjectCard : StackPanel
    {
        // The image sits over a faint placeholder that shows until the first frame decodes; the badge
        // holds the duration.
        private readonly Image image = new() { Stretch = Stretch.UniformToFill };
        private readonly Grid thumbContent;
        private readonly Border placeholder, badge, check;
        private readonly Border more;
        private readonly TextBlock badgeText;
        private readonly Border ring, thumb;
        private readonly StackPanel texts;
        private bool hover, selected;

        public ProjectSummary Project { get; private set; }
        public event Action<ProjectCard>? Clicked;
        public event Action<ProjectCard>? Opened;

        /// <summary>Asked for a card's menu on the thumbnail's ⋯ - the left page builds it, the same
        /// menu right-click uses.</summary>
        public Func<ProjectCard, MenuFlyout?>? MenuFor { get; set; }

        public ProjectCard(ProjectSummary project, string query)
        {
            Project = project;
            Spacing = 8;
            Background = Tokens.Clear;

            placeholder = new Border
            {
                Background = Tokens.PrimaryAt(0.05),
                Child = UI.Icon("film", 22, Tokens.TertiaryText),
            };

            badgeText = UI.Text("", 10, UI.Semibold, Tokens.White);
            badge = new Border
            {
                Background = Tokens.BlackAt(0.6), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 3, 6, 3), Child = badgeText,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8),
            };

            var tick = Theme.UI.Icon("checkmark", 9, Tokens.White);
            tick.FontWeight = UI.Bold;
            check = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = Tokens.AccentBrush, BorderBrush = Tokens.White, BorderThickness = new Thickness(1.5),
                Child = tick, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8), Visibility = Visibility.Collapsed,
            };

            var dots = UI.Icon("ellipsis", 12, Tokens.White);
            more = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Tokens.BlackAt(0.55), Child = dots,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8), Opacity = 0,
            };
            ToolTipService.SetToolTip(more, "More");
            more.Tapped += (_, e) =>
            {
                // Marked handled so the card's own Tapped does not also select it when the menu
                // opens.
                e.Handled = true;
                var fly = MenuFor?.Invoke(this);
                fly?.ShowAt(more, new FlyoutShowOptions { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight });
            };
            more.PointerEntered += (_, _) => more.Background = Tokens.BlackAt(0.75);
            more.PointerExited += (_, _) => more.Background = Tokens.BlackAt(0.55);

            // The ring goes on top of every other child and ignores hit tests, so it outlines the
            // image while taps still reach the card and the ⋯ button.
            ring = new Border { CornerRadius = new CornerRadius(10), IsHitTestVisible = false };

            thumbContent = new Grid();
            thumbContent.Children.Add(placeholder);
            thumbContent.Children.Add(image);
            thumbContent.Children.Add(badge);
            thumbContent.Children.Add(check);
            thumbContent.Children.Add(more);
            thumbContent.Children.Add(ring);

            // 16:10, like a video thumbnail, over a soft shadow.
            thumb = new Border { CornerRadius = new CornerRadius(10), Child = thumbContent, Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow() };

            texts = new StackPanel { Spacing = 2 };
            Children.Add(thumb);
            Children.Add(texts);

            // Height follows width at 16:10, so a 320-wide card is 200 tall.
            SizeChanged += (_, e) => thumb.Height = Math.Round(e.NewSize.Width * 10.0 / 16.0);

            // The hover flag is set before Paint, which reads it. The ⋯ button only fades and
            // stays hit-testable while transparent.
            Motion.Hover(this, () => { hover = true; Paint(true); Motion.Fade(more, 1, 0.1); }, () => { hover = false; Paint(true); Motion.Fade(more, 0, 0.1); });
            Tapped += (_, e) => { e.Handled = true; Clicked?.Invoke(this); };
            DoubleTapped += (_, e) => { e.Handled = true; Opened?.Invoke(this); };
            UI.Accessible(this, project.Name, () => Opened?.Invoke(this));
            // The left page builds the right-click menu; the card only asks.
            ContextRequested += (_, e) =>
            {
                var fly = MenuFor?.Invoke(this);
                if (fly == null) return;
                // Keyboard or other non-pointer requests have no position, so the menu opens near
                // the top centre of the card.
                fly.ShowAt(this, new Windows.Foundation.Point(ActualWidth / 2, 40));
                e.Handled = true;
            };
            RightTapped += (_, e) =>
            {
                var fly = MenuFor?.Invoke(this);
                fly?.ShowAt(this, e.GetPosition(this));
                e.Handled = true;
            };
            Update(project, query);
            Paint(false);
        }

        /// <summary>Turns the name into a text box in place, for a rename from the ⋯ menu.</summary>
        public void BeginRename(Action<string> commit)
        {
            // With no title shown there is nothing to swap for a text box, so the rename does
            // nothing.
            if (texts.Children.Count == 0) return;
            var title = texts.Children[0];
            TextBox? box = null;
            // Removing the box at line 138 takes its focus away and raises LostFocus after Enter
            // or Escape has already committed; this flag keeps that second call from running the
            // commit again.
            bool done = false;
            void Commit(bool save)
            {
                if (done) return;
                done = true;
                // A name that trims to empty or matches the current one is dropped without calling
                // commit, so the callback only ever sees a real change.
                var name = box!.Text.Trim();
                texts.Children.Remove(box);
                // The title element put back is the same one taken out, so any highlight it
                // carried stays.
                texts.Children.Insert(0, title);
                if (save && name.Length > 0 && name != Project.Name) commit(name);
            }
            box = new TextBox
            {
                Text = Project.Name, FontSize = 13, FontWeight = UI.Semibold, FontFamily = Tokens.Font,
                MinHeight = 26, Height = 26, Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(6),
            };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; Commit(true); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; Commit(false); }
            };
            box.LostFocus += (_, __) => Commit(true);
            // The box swallows taps and double-taps so clicking into it neither selects the card
            // nor opens the project.
            box.Tapped += (_, e) => e.Handled = true;
            box.DoubleTapped += (_, e) => e.Handled = true;
            texts.Children.RemoveAt(0);
            texts.Children.Insert(0, box);
            // Focus and SelectAll wait for Loaded because the box cannot take focus before it is
            // in the live tree.
            box.Loaded += (_, __) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        }

        // The card's date reads relative to today: today, yesterday, the weekday within a week,
        // otherwise the date itself.
        private static string When(DateTime at)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            string time = at.ToString("t", culture);
            // Counts whole calendar days from the date parts, so 23:50 yesterday is 1 day ago, not
            // a few minutes. Three days back shows the weekday. A future date gives a negative
            // count and falls through to the plain date.
            double ago = (DateTime.Today - at.Date).TotalDays;
            if (ago >= 0 && ago < 1) return "Today, " + time;
            if (ago >= 1 && ago < 2) return "Yesterday, " + time;
            if (ago >= 2 && ago < 7) return at.ToString("ddd", culture) + ", " + time;
            // The year is only written for dates outside the current year.
            return at.ToString(at.Year == DateTime.Today.Year ? "MMM d" : "MMM d, yyyy", culture);
        }

        /// <summary>Points the card at another project, rebuilding its texts and badge and loading
        /// the thumbnail if none is shown yet.</summary>
        public void Update(ProjectSummary project, string query)
        {
            Project = project;
            // The thumb's accessible name follows the project - it's set once in the constructor,
            // so without this an async rename would announce the stale name.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, project.Name);
            texts.Children.Clear();
            var title = LibraryUI.HighlightedName(project.Name, query);
            if (project.CloudProjectId != null)
            {
                // A team project carries a small mark beside its name.
                var mark = Theme.UI.Icon("person.2.fill", 10, Tokens.AccentBrush);
                ToolTipService.SetToolTip(mark, "Synced with a team");
                mark.VerticalAlignment = VerticalAlignment.Center;
                texts.Children.Add(Theme.UI.HStack(5, mark, title));
            }
            else texts.Children.Add(title);
            texts.Children.Add(Theme.UI.Text(When(project.CreatedAt), 11, null, Tokens.SecondaryText));
            badgeText.Text = LibraryUI.Duration(project.Duration);
            // The badge hides only for a project that has video but a zero duration. A project
            // without video still shows it, whatever Duration formats to.
            badge.Visibility = project.Duration > 0 || !project.HasVideo ? Visibility.Visible : Visibility.Collapsed;
            // Skipped once an image is shown, so repointing a card keeps its current frame instead
            // of decoding again.
            if (image.Source == null && project.HasThumbnail) _ = LoadThumbnail();
        }

        /// <summary>Shows the project's one thumbnail frame - decoded small, since the card is a few
        /// hundred pixels - fading the image in over the placeholder.</summary>
        public async Task LoadThumbnail()
        {
            if (!Project.HasThumbnail) return;
            try
            {
                var bitmap = new BitmapImage { DecodePixelWidth = 320, DecodePixelType = DecodePixelType.Logical };
                using var stream = File.OpenRead(Project.ThumbnailPath).AsRandomAccessStream();
                await bitmap.SetSourceAsync(stream);
                image.Source = bitmap;
                // Opacity is zeroed only after the decode succeeds, so a failed load leaves the
                // placeholder alone rather than a blank cell.
                image.Opacity = 0;
                Motion.Fade(image, 1, 0.2);
            }
            catch (Exception) { } // A missing or corrupt thumbnail is no reason to error the card.
        }

        public bool IsSelected
        {
            get => selected;
            set { selected = value; Paint(true); }
        }

        private void Paint(bool animate)
        {
            ring.BorderBrush = selected || hover ? Tokens.AccentBrush : Tokens.PrimaryAt(0.08);
            ring.BorderThickness = new Thickness(selected ? 3 : hover ? 2 : 1);
            check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            // A 320-pixel-wide thumb grows by about 4.8 pixels at 1.015.
            double target = hover ? 1.015 : 1.0;
            // Raising the thumb 18 units in Z deepens the ThemeShadow under it, which gives the
            // hover lift.
            float lift = hover ? 18 : 0;
            if (animate)
            {
                // The scale pivot is reset on every animated paint so the zoom grows from the
                // thumb's centre at its current size, not from the top-left corner.
                thumb.CenterPoint = new System.Numerics.Vector3((float)thumb.ActualWidth / 2, (float)thumb.ActualHeight / 2, 0);
                Motion.Snappy(thumb, "Scale", new System.Numerics.Vector3((float)target, (float)target, 1), 0.2);
                Motion.Snappy(thumb, "Translation", new System.Numerics.Vector3(0, 0, lift), 0.2);
            }
            else
            {
                // The constructor paints without animation because the card has no size yet and
                // nothing should visibly move in.
                thumb.Scale = new System.Numerics.Vector3((float)target, (float)target, 1);
                thumb.Translation = new System.Numerics.Vector3(0, 0, lift);
            }
        }

        /// <summary>The thumbnail card's place on screen in device pixels, for the library's exit
        /// animation to fly a screenshot out from.</summary>
        public Windows.Foundation.Rect ThumbnailScreenRect(Window window)
        {
            // TransformToVisual gives logical pixels within the window's content, while
            // AppWindow.Position is in device pixels. At scale 1.5 an origin of (100, 40) adds 150
            // and 60 pixels to the window position.
            double scale = XamlRoot?.RasterizationScale ?? 1;
            var origin = thumb.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
            var window_origin = window.AppWindow.Position;
            return new Windows.Foundation.Rect(
                window_origin.X + origin.X * scale, window_origin.Y + origin.Y * scale,
                thumb.ActualWidth * scale, thumb.ActualHeight * scale);
        }
    }
}
