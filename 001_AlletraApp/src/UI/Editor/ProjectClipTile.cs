/*
 * Tile for another project: a 16:10 thumbnail frame carrying a duration badge, a plus badge that
 * shows on hover, and an outline, above the project name. Hovering thickens and recolours the
 * outline and fades the plus in. Tapping looks for the project's recording file and hands it to
 * `model.ImportMedia`, ignoring further taps until that call completes. The thumbnail is set on
 * `Loaded`, not in the constructor.
 */
using Alletra.App.UI;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Alletra.App;
using static Alletra.App.UI.Dialogs;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Library;
using Alletra.Core;
using System.IO;
using System.Linq;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>One of your other recordings; tapping it adds its video to the edit.</summary>
internal sealed class ProjectClipTile : StackPanel
{
    public ProjectClipTile(EditorModel model, ProjectSummary project)
    {
        Spacing = 6;
        Background = Tokens.Clear;
        var image = new Image { Stretch = Stretch.UniformToFill };
        var frame = new Grid
        {
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Tokens.Hex(0x242424)),
        };
        // Keeps the frame at 16:10 whatever width layout gives it; a 320-wide frame becomes 200
        // tall.
        frame.SizeChanged += (_, e) => frame.Height = e.NewSize.Width * 10.0 / 16.0;
        frame.Children.Add(image);
        // The duration badge appears only for a positive duration; zero or negative shows none.
        if (project.Duration > 0)
        {
            frame.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = Tokens.BlackAt(0.6),
                Padding = new Thickness(5, 2, 5, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(5),
                IsHitTestVisible = false,
                Child = Theme.UI.Text(Theme.UI.Time(project.Duration), 9.5, Theme.UI.Semibold, Tokens.White, mono: true),
            });
        }
        // Starts fully transparent and fades in on hover. Like the other overlays, it is not
        // hit-testable, so pointer input reaches the tile beneath.
        var plus = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Tokens.AccentBrush, Opacity = 0, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(5), Child = Theme.UI.Icon("plus", 10, Tokens.White),
        };
        frame.Children.Add(plus);
        // Added after the image and badges, so the outline is drawn on top of them.
        var outline = new Border
        {
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = Tokens.PrimaryAt(0.08), IsHitTestVisible = false,
        };
        frame.Children.Add(outline);
        Children.Add(frame);
        Children.Add(UI.Text(project.Name, 11, UI.Medium, Tokens.SecondaryText));

        ToolTipService.SetToolTip(this, "Add “" + project.Name + "” at the playhead");
        Motion.Hover(this, () =>
        {
            outline.BorderBrush = Tokens.AccentBrush;
            outline.BorderThickness = new Thickness(2);
            Motion.Fade(plus, 1, 0.15);
        }, () =>
        {
            outline.BorderBrush = Tokens.PrimaryAt(0.08);
            outline.BorderThickness = new Thickness(1);
            Motion.Fade(plus, 0, 0.15);
        });
        Motion.Pressable(this, 0.96);

        // Guards against repeated taps while an import is awaited; the tile is dimmed to 0.6
        // opacity meanwhile.
        bool adding = false;
        Tapped += async (_, _) =>
        {
            if (adding) return;
            adding = true;
            Opacity = 0.6;
            // Takes the first file named `recording.*` that `MediaImport.IsVideo` accepts. If
            // there is none, nothing is imported and the tile just returns to full opacity.
            string? video = Directory.EnumerateFiles(project.Folder, "recording.*").FirstOrDefault(MediaImport.IsVideo);
            if (video != null) await model.ImportMedia([video]);
            Opacity = 1;
            adding = false;
        };
        Loaded += (_, _) =>
        {
            // Decoding at 320 pixels wide limits the bitmap's size in memory. A project without a
            // thumbnail keeps the dark frame background.
            if (project.HasThumbnail) image.Source = new BitmapImage(new Uri(project.ThumbnailPath)) { DecodePixelWidth = 320 };
        };
    }
}
