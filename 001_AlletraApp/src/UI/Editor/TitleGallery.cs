/*
 * Builds the titles library from the given styles, grouped under labels in the order of
 * TitleStyle.Groups, with each group laid out as a two-column grid of TitleTile controls. Each
 * tile shows a 16:9 thumbnail loaded from the app's Assets/titles folder, or the style name if
 * that file is absent. Hovering a tile highlights its outline, grows the frame slightly and
 * reveals a plus badge. Tapping a tile adds a "titles" screen at the playhead, built from the
 * style's screen data and lasting the style's duration.
 */
namespace Alletra.App.UI.Editor;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Windows.UI.Text;
using T = Alletra.App.Theme.Tokens;
using U = Alletra.App.Theme.UI;

/// <summary>Title library: frame thumbnails with the style name, two
/// columns grouped, hover shows a plus, click places it at the playhead.</summary>
internal static class TitleGallery {
  public static UIElement Build(EditorModel model, IReadOnlyList<TitleStyle> styles) {
    var panel = U.VStack(10, U.Row(U.Text("Titles", 12.5, U.Semibold), U.Text(styles.Count.ToString(), 11, color: T.TertiaryText)));
    // Only groups listed in TitleStyle.Groups are visited, so a style whose group is not in that
    // list never appears, although it still counts in the header total.
    foreach (var group in TitleStyle.Groups) {
      var items = styles.Where(s => s.Group == group).ToList();
      // Skips empty groups so no label is shown without tiles beneath it.
      if (items.Count == 0) continue;
      var label = U.Text(group, 10.5, U.Medium, T.TertiaryText);
      label.Margin = new(0, 2, 0, 0);
      panel.Children.Add(label);
      panel.Children.Add(U.Columns(2, 10, items.Select(s => (UIElement)new TitleTile(model, s))));
    }
    panel.Margin = new(0, 6, 0, 0);
    return panel;
  }
}

sealed class TitleTile : StackPanel {
  readonly EditorModel model;
  readonly TitleStyle style;
  readonly Grid framed;
  readonly Border outline, plus;
  readonly ProgressRing ring = new() { Width = 20, Height = 20, IsActive = false, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
  /// <summary>
  /// Guards against overlapping adds from repeated taps and keeps the hover handler from re-showing
  /// the plus badge while an add is running.
  /// </summary>
  bool adding;

  public TitleTile(EditorModel model, TitleStyle style) {
    this.model = model;
    this.style = style;
    Spacing = 6; Background = T.Clear;

    framed = new Grid { CornerRadius = new(9), Background = new SolidColorBrush(T.Hex(0x242424, 1.0)) };
    // Ties height to width at 16:9, so a frame 160 wide becomes 90 tall.
    framed.SizeChanged += (_, e) => framed.Height = e.NewSize.Width * 9 / 16;
    var path = Path.Combine(AppContext.BaseDirectory, "Assets", "titles", $"{style.Id}.png");
    if (File.Exists(path))
      framed.Children.Add(new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 360 } });
    else
      framed.Children.Add(U.Text(style.Name, 15, U.Semibold, T.White));

    // Not hit-testable so that taps and hover pass through to the tile itself.
    outline = new Border { CornerRadius = new(9), BorderThickness = new(1), BorderBrush = T.PrimaryAt(0.08), IsHitTestVisible = false };
    framed.Children.Add(outline);

    // Starts hidden at half scale; CenterPoint 11,11 is the middle of the 22×22 badge, so the
    // spring grows it from its centre.
    plus = new Border {
      Width = 22, Height = 22, CornerRadius = new(11),
      Background = T.AccentBrush, Opacity = 0, IsHitTestVisible = false,
      HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
      Margin = new(0, 0, 6, 6),
      Child = U.Icon("plus", 10, T.White),
      CenterPoint = new System.Numerics.Vector3(11, 11, 0), Scale = new(0.5f, 0.5f, 1f),
    };
    ((VectorIcon)plus.Child).FontWeight = U.Bold;
    framed.Children.Add(plus);
    framed.Children.Add(ring);
    Children.Add(framed);
    Children.Add(U.Text(style.Name, 11, U.Medium, T.SecondaryText));
    ToolTipService.SetToolTip(this, $"{style.Name} — click to add at the playhead");

    Motion.Hover(this,
      () => {
        outline.BorderBrush = T.AccentBrush; outline.BorderThickness = new(2);
        // While an add is running the badge stays hidden, but the outline and scale still react to
        // hover.
        if (!adding) { Motion.Fade(plus, 1.0); Motion.Spring(plus, "Scale", System.Numerics.Vector3.One, 0.3, 0.7); }
        Motion.Scale(framed, 1.025);
      },
      () => {
        outline.BorderBrush = T.PrimaryAt(0.08); outline.BorderThickness = new(1);
        Motion.Fade(plus, 0); Motion.Spring(plus, "Scale", new System.Numerics.Vector3(0.5f, 0.5f, 1f), 0.3, 0.9);
        Motion.Scale(framed, 1);
      });
    Motion.Pressable(this, 0.96);
    Tapped += async (_, _) => await Add();
  }

  async Task Add() {
    if (adding) return;
    adding = true;
    Opacity = 0.6; plus.Opacity = 0; ring.Visibility = Visibility.Visible; ring.IsActive = true;
    try {
      // Parses the style's screen data into a JSON object; the null-forgiving operator assumes
      // ScreenData returns valid, non-null JSON.
      var json = System.Text.Json.Nodes.JsonNode.Parse(style.ScreenData(null, "#FFFFFF", ""))!.AsObject();
      await model.AddScreen("titles", json, model.Playhead, style.Duration);
    } finally {
      adding = false;
      Opacity = 1; ring.IsActive = false; ring.Visibility = Visibility.Collapsed;
    }
  }
}
