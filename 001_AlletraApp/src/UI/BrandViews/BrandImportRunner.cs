/*
 * Runs a brand import from the UI. Start picks the path, and the Figma path asks for a file link
 * and a token in a dialog. Run then reads the styles through BrandImport.FromFigma, applies them
 * to the stored brand, saves it and reports the brand's id through done. Banner is one shared
 * element whose content Show rebuilds for each state: a spinner while reading, then the result or
 * error text with a close control. Any other kind only opens an informational dialog, and nothing
 * is read.
 */
using System.Text.Json;
using Alletra.App.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.BrandViews;

using Alletra.App.Theme;
using UI = Alletra.App.Theme.UI;

/// <summary>
/// Brand import in the UI: Figma runs here, in place, then hands the result to the editor.
/// A brand guide is not read here; the user is told that reading one needs Claude.
/// </summary>
internal sealed class BrandImportRunner
{
    private readonly Grid host;
    /// <summary>
    /// Receives the saved brand's id after a successful import; it is not called when reading
    /// throws.
    /// </summary>
    private readonly Action<string?> done;

    public BrandImportRunner(Grid host, Action<string?> done) { this.host = host; this.done = done; }

    /// <summary>
    /// Starts collapsed and stays empty until Show fills and reveals it.
    /// </summary>
    public Border Banner { get; } = new()
    {
        Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 0, 18),
    };

    public void Start(string kind, string brandId)
    {
        // The tasks are discarded, so Start returns without waiting; errors while reading are
        // caught in Run and shown in Banner.
        if (kind == "figma") _ = AskFigma(brandId);
        else _ = Notice("Brand guides are read by Claude",
            "Reading a brand guide (PDF) uses Claude. Connect Claude in Settings once account features arrive, or import from Figma, or enter your colours and fonts by hand.");
    }

    // MARK: - Figma

    private async Task AskFigma(string brandId)
    {
        // A ContentDialog needs a XamlRoot, so without one the import quietly does nothing.
        if (host.XamlRoot is not { } root) return;
        var link = new TextBox { PlaceholderText = "https://www.figma.com/design/…", MinWidth = 380 };
        var token = new PasswordBox { PlaceholderText = "figd_…", MinWidth = 380 };
        var scroll = UI.VStack(14,
            UI.Wrap(UI.Text(
                "Alletra reads the file's published colour and text styles. " +
                "Use a personal access token with read access (Figma → Settings → Security). " +
                "It's used for this import only and never saved.",
                12, null, Tokens.SecondaryText)),
            UI.VStack(5, BrandEditors.FieldLabel("File link"), link),
            UI.VStack(5, BrandEditors.FieldLabel("Personal access token"), token));

        var dialog = new ContentDialog
        {
            Title = "Import from Figma", Content = scroll,
            PrimaryButtonText = "Import", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = root,
            RequestedTheme = Tokens.ElementTheme,
            IsPrimaryButtonEnabled = false,
        };
        // This is a loose gate: the link must contain figma.com and the token must have at least
        // ten characters. FromFigma still rejects links without a file or design key.
        void reCheck() => dialog.IsPrimaryButtonEnabled = link.Text.Contains("figma.com") && token.Password.Length >= 10;
        link.TextChanged += (_, _) => reCheck();
        token.PasswordChanged += (_, _) => reCheck();
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Copied out of the controls so the read works on plain strings once the dialog has
        // closed.
        string url = link.Text, secret = token.Password;
        await Run(brandId, "Reading your Figma styles…", () => BrandImport.FromFigma(url, secret));
    }

    // MARK: - Apply

    private async Task Run(string brandId, string label, Func<Task<BrandImport.Found>> read)
    {
        Show(label, working: true);
        try
        {
            var found = await read();
            // A missing brand becomes a fresh profile named "New brand", which Apply is allowed to
            // rename. The brand is saved even when nothing was taken.
            var brand = Brands.Get(brandId) ?? new BrandProfile { Name = "New brand" };
            var taken = BrandImport.Apply(found, brand);
            Brands.Save(brand);
            // Nothing found is a real answer. Say so rather than claiming progress that isn't there.
            Show(taken.Count == 0 ? "Nothing new found in it." : "Imported " + string.Join(", ", taken) + ".", working: false);
            done(brand.Id);
        }
        catch (Exception e) { Show(e.Message, working: false); }
    }

    /// <summary>
    /// Each call builds a new row and replaces Banner's child, so the spinner disappears once the
    /// result is shown.
    /// </summary>
    private void Show(string text, bool working)
    {
        var row = UI.HStack(10);
        row.Children.Add(working
            ? (FrameworkElement)new ProgressRing { Width = 14, Height = 14, IsActive = true }
            : UI.Icon("checkmark.circle.fill", 14, Tokens.AccentBrush));
        row.Children.Add(UI.Text(text, 12.5, UI.Medium, null));
        if (!working)
        {
            var close = new Border
            {
                Background = Tokens.Clear, Padding = new Thickness(2),
                Child = UI.Icon("xmark", 9, Tokens.SecondaryText),
            };
            // Closing only hides the banner; the next Show makes it visible again.
            close.Tapped += (_, _) => Banner.Visibility = Visibility.Collapsed;
            row.Children.Add(close);
        }
        Banner.Child = row;
        Banner.Height = 38;
        Banner.Padding = new Thickness(14, 0, 14, 0);
        Banner.CornerRadius = new CornerRadius(19);
        Banner.Background = Tokens.Panel;
        Banner.BorderBrush = Tokens.Hairline;
        Banner.BorderThickness = new Thickness(1);
        Banner.Visibility = Visibility.Visible;
    }

    private async Task Notice(string title, string message)
    {
        // Same guard as in AskFigma: with no XamlRoot, no dialog is shown.
        if (host.XamlRoot is not { } root) return;
        await new ContentDialog { Title = title, Content = UI.Wrap(UI.Text(message, 13)), CloseButtonText = "OK", XamlRoot = root, RequestedTheme = Tokens.ElementTheme }.ShowAsync();
    }

}
