/*
 * Builds the AI section of the add-component menu. It shows an entry card that opens the create
 * window, then a region of saved templates. Build gives InspectorParts.Region a key string made
 * from the item count and ids, with Saved as its builder, and calls b.Refresh whenever the store
 * raises Changed. Saved lays out design tiles and motion tiles in two columns. Both tile kinds
 * send right-clicks to Remove, whose flyout deletes the entry from the store by id.
 */
namespace Alletra.App.AiCreate;

using Core;
using Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Render.Motion;
using Theme;
using UI.Editor;
using static Theme.UI;

/// <summary>Create shortcut in the add-component menu; saved designs show as tiles.</summary>
internal static class AiCreateCard
{
    /// <summary>The card in the add-component menu: create action, then the saved templates.</summary>
    public static UIElement Build(EditorModel model, Binder b)
    {
        var root = VStack(12);
        // The null argument to AiCreateWindow.Show is passed as is; this card supplies no template
        // or other starting value.
        root.Children.Add(AiEntryCard.Build("Create with AI", "Describe a slide, title or lower third",
            () => AiCreateWindow.Show(model, null)));
        // Adding, removing or reordering items changes this key. For example, two items a and b
        // give "2|a,b", and removing b gives "1|a".
        root.Children.Add(InspectorParts.Region(b,
            () => $"{AiTemplates.Store.Items.Count}|{string.Join(",", AiTemplates.Store.Items.Select(i => i.Id))}",
            _ => Saved(model)));
        // Every Build call subscribes one more handler, which runs b.Refresh on each store change.
        AiTemplates.Store.Changed += () => b.Refresh();
        return root;
    }

    static UIElement? Saved(EditorModel model)
    {
        var store = AiTemplates.Store;
        // An empty store returns null, so no header with an empty grid is shown.
        if (store.Items.Count == 0) return null;
        var cards = new List<UIElement>();
        foreach (var template in store.Designs)
        {
            var tile = new TemplateTile(model, template, 16.0 / 9, true, false, false);
            // Remove via right-click.
            tile.RightTapped += (_, e) => Remove(tile, template.Id, e);
            cards.Add(tile);
        }
        foreach (var motion in store.Motions) cards.Add(new SavedMotionTile(model, motion));
        var heading = Text("My templates", 12.5, Semibold);
        // The count is store.Items.Count, so it covers every item, not only the designs shown
        // above it.
        var count = Text(store.Items.Count.ToString(), 11, color: Tokens.TertiaryText);
        var header = Row(heading, count, 8);
        // Two columns with 10 spacing; tiles fill the grid in order, designs first and then
        // motions.
        return VStack(10, header, Columns(2, 10, cards));
    }

    /// <summary>Offers removing the entry from My templates at the pointer.</summary>
    internal static void Remove(FrameworkElement anchor, string id, RightTappedRoutedEventArgs e)
    {
        var flyout = new MenuFlyout();
        var item = new MenuFlyoutItem { Text = "Remove from My templates" };
        // Removal goes by id, and the store's Changed event then reaches the Refresh handler that
        // Build subscribed.
        item.Click += (_, _) => AiTemplates.Store.Remove(id);
        flyout.Items.Add(item);
        // The flyout opens at the pointer position, measured relative to the anchor tile.
        flyout.ShowAt(anchor, e.GetPosition(anchor));
        // Marking the event handled keeps the right-tap from bubbling to parent elements.
        e.Handled = true;
    }
}

/// <summary>A saved motion's poster frame tile; click adds it to the timeline.</summary>
sealed class SavedMotionTile : StackPanel
{
    public SavedMotionTile(EditorModel model, UserTemplateItem item)
    {
        Spacing = 6;
        Background = Tokens.Clear;
        var well = new Grid { CornerRadius = new(9), Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 41, 41, 41)) };
        // Keeps the well at 16:9; for example, a width of 320 gives a height of 180.
        well.SizeChanged += (_, e) => well.Height = e.NewSize.Width * 9 / 16;
        var dims = item.Folder is { } folder ? MotionClips.Describe(folder) : null;
        // A poster is tried only when the folder has at least one frame; otherwise a wand icon
        // fills the well.
        if (dims is { count: > 0 } && item.Folder is { } motionFolder)
        {
            // Picks the frame about 45% of the way in, clamped to the last frame. A count of 10
            // gives (int)4.5 = 4, and a count of 1 gives 0.
            var index = Math.Min(dims.Value.count - 1, (int)(dims.Value.count * 0.45));
            var path = MotionClips.FramePath(motionFolder, index);
            // If the frame file is missing, the well gets no image and no icon.
            if (File.Exists(path))
            {
                // DecodePixelWidth 320 decodes the bitmap at a reduced width instead of full size.
                var thumb = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(path)) { DecodePixelWidth = 320 } };
                well.Children.Add(thumb);
            }
        }
        else well.Children.Add(Icon("wand.and.rays", 18, Tokens.SecondaryText));
        var outline = new Border
        {
            CornerRadius = new(9),
            BorderThickness = new(1),
            BorderBrush = Tokens.PrimaryAt(0.08),
            IsHitTestVisible = false
        };
        // The outline is added last so it draws over the thumbnail. It is not hit-testable, so
        // taps pass through to the tile.
        well.Children.Add(outline);
        Children.Add(well);
        Children.Add(Text(item.Name, 11, Medium, Tokens.SecondaryText));
        ToolTipService.SetToolTip(this, $"{item.Name} — click to add at the playhead");

        // On hover the outline becomes a 2px accent border, and on exit it goes back to the faint
        // 1px border.
        Motion.Hover(this, () =>
        {
            outline.BorderBrush = Tokens.AccentBrush;
            outline.BorderThickness = new(2);
        }, () =>
        {
            outline.BorderBrush = Tokens.PrimaryAt(0.08);
            outline.BorderThickness = new(1);
        });
        Motion.Pressable(this, 0.96);
        // A tap does nothing without a folder. A missing duration defaults to 4.
        Tapped += async (_, _) =>
        {
            if (item.Folder is { } folder)
                await model.AddAiMotion(new MotionComponent(folder, item.Name, item.Duration ?? 4, item.Prompt),
                    item.KindValue, null);
        };
        // Right-tap reuses the same removal flyout as the design tiles.
        RightTapped += (_, e) => AiCreateCard.Remove(this, item.Id, e);
    }
}
