/*
 * Builds the animated-text panel: one clickable tile per entry in TextLook.All, each showing a
 * sample headline in that look's font, weight, colour and optional background pill, with the
 * look's name beneath. Tapping a tile asks the editor model to add a "type" screen at the
 * playhead, carrying the look's id and animation. All tiles share one busy flag and one progress
 * ring, so only one add runs at a time across the whole panel, and the other tiles are dimmed
 * until it finishes.
 */
namespace Alletra.App.UI.Editor;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Windows.UI.Text;
using FontWeights = Microsoft.UI.Text.FontWeights;
using T = Alletra.App.Theme.Tokens;
using U = Alletra.App.Theme.UI;

/// <summary>Animated-text panel: each look renders as its own text on a
/// stage tile with its name beneath; one click adds a headline styled that way.</summary>
internal static class AnimatedTextGallery {
  /// <summary>
  /// Maps a look's weight keyword to a font weight; "bold" and any unrecognised or misspelled
  /// keyword both fall through to Bold.
  /// </summary>
  static FontWeight Weight(string w) => w switch {
    "regular" => FontWeights.Normal, "medium" => FontWeights.Medium,
    "semibold" => FontWeights.SemiBold, "heavy" => FontWeights.ExtraBold,
    "black" => FontWeights.Black, _ => FontWeights.Bold,
  };

  public static UIElement Build(EditorModel model) {
    var ring = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
    var tiles = new List<Border>();
    // Captured by every tile's tap handler, so it blocks a second add from any tile, not just the
    // one already tapped.
    bool busy = false;

    var panel = U.VStack(10, U.Row(U.Text("Animated text", 12.5, U.Semibold), ring), U.Columns(2, 8,
      TextLook.All.Select(look => {
        var text = new TextBlock {
          Text = look.Upper ? "HEADLINE" : "Headline",
          FontFamily = new FontFamily(look.Font), FontSize = 19,
          FontWeight = Weight(look.Weight), FontStyle = look.Italic ? FontStyle.Italic : FontStyle.Normal,
          Foreground = new SolidColorBrush(T.Parse(look.Color)),
          TextTrimming = TextTrimming.CharacterEllipsis,
          HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A look with a background colour gets its sample text wrapped in a rounded pill;
        // otherwise the bare text sits directly on the stage.
        UIElement display = look.Background is { } bg
          ? new Border {
              CornerRadius = new(6), Padding = new(9, 3, 9, 3),
              Background = new SolidColorBrush(T.Parse(bg)), Child = text,
              HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            }
          : text;
        // Each tile gets its own brush so the hover handlers can change this tile's colour without
        // touching the others.
        var stage = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x17, 0x17, 0x1A));
        var tile = new Border {
          Height = 44, CornerRadius = new(8),
          Background = stage,
          BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
          BorderThickness = new(1), Padding = new(6, 0, 6, 0), Child = display,
        };
        var wrapper = new Border {
          Background = T.Clear,
          Child = U.VStack(6, tile, U.Text(look.Name, 10.5, U.Medium, T.SecondaryText)),
        };
        ToolTipService.SetToolTip(wrapper, $"Add {look.Name} text at the playhead");
        // Hover recolours the shared stage brush in place rather than swapping brushes; the leave
        // colour must match the initial stage colour.
        Motion.Hover(wrapper, () => stage.Color = Windows.UI.Color.FromArgb(0xFF, 0x26, 0x26, 0x2B), () => stage.Color = Windows.UI.Color.FromArgb(0xFF, 0x17, 0x17, 0x1A));
        Motion.Pressable(wrapper, 0.96);
        wrapper.Tapped += async (_, _) => {
          if (busy) return;
          busy = true; ring.Visibility = Visibility.Visible; ring.IsActive = true;
          // Keeps the tapped tile fully opaque and dims every other tile to half while the add
          // runs.
          foreach (var t in tiles) t.Opacity = t == wrapper ? 1 : 0.5;
          try {
            var payload = new System.Text.Json.Nodes.JsonObject {
              ["text"] = "Your headline here", ["sub"] = "",
              ["look"] = look.Id, ["style"] = look.Animation,
              ["kicker"] = look.Id == "kicker" ? "New" : "",
            };
            await model.AddScreen("type", payload, model.Playhead);
          } finally {
            busy = false; ring.IsActive = false; ring.Visibility = Visibility.Collapsed;
            foreach (var t in tiles) t.Opacity = 1;
          }
        };
        // The list is read by every tap handler, so it must hold all wrappers before any tap
        // arrives.
        tiles.Add(wrapper);
        return (UIElement)wrapper;
      })));
    return panel;
  }
}
