using Alletra.App.Theme;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI;

/// <summary>Who an AI step goes through: a provider on the user's own key, or Alletra's own AI.</summary>
internal enum AiBrand { Claude, Alletra, ElevenLabs, Gemini, OpenAi }

/// <summary>A provider's square mark: its colour with its initial, or Alletra's accent with a sparkle.</summary>
internal sealed class BrandTile : Grid
{
    public BrandTile(AiBrand brand, double size)
    {
        Width = Height = size;
        CornerRadius = new CornerRadius(size * 0.24);
        var (color, letter) = brand switch
        {
            AiBrand.Claude => (Tokens.Hex(0xD97757), "C"),
            AiBrand.ElevenLabs => (Tokens.Hex(0x111111), "11"),
            AiBrand.Gemini => (Tokens.Hex(0x4285F4), "G"),
            AiBrand.OpenAi => (Tokens.Hex(0x10A37F), "O"),
            _ => (Tokens.Accent, ""),
        };
        Background = new SolidColorBrush(color);
        UIElement mark = letter.Length > 0
            ? Theme.UI.Text(letter, size * (letter.Length > 1 ? 0.36 : 0.48), Theme.UI.Semibold, Tokens.White)
            : Theme.UI.Icon("sparkles", size * 0.5, Tokens.White);
        if (mark is FrameworkElement fe) { fe.HorizontalAlignment = HorizontalAlignment.Center; fe.VerticalAlignment = VerticalAlignment.Center; }
        Children.Add(mark);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, brand == AiBrand.OpenAi ? "OpenAI" : brand.ToString());
    }
}
