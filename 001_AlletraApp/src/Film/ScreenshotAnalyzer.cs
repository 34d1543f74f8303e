using System.Text.Json.Nodes;
using Alletra.App.Claude;
using Alletra.Core;

namespace Alletra.App.Film;

/// <summary>
/// Breaks a product screenshot into the named components the launch film is
/// actually made of — ideally from a Claude vision pass, with the generic
/// OCR-driven segmentation as the fallback if Claude can't see or answer.
/// Fractions in the returned parts are relative to the full screenshot.
/// </summary>
internal static class ScreenshotAnalyzer
{
    /// <summary>Which Claude reaches the model; null → AiServices.</summary>
    public static IClaude? Claude { get; set; }
    /// <summary>
    /// An assigned Claude wins over the shared AiServices one, so a test or caller can swap the
    /// model without touching global state.
    /// </summary>
    private static IClaude Ai => Claude ?? AiServices.Claude;

    /// <summary>
    /// Returns an empty list only when the image cannot be loaded; otherwise Claude's parts or the
    /// OCR fallback.
    /// </summary>
    public static async Task<List<UIPart>> AnalyzeAsync(string path, CancellationToken cancel = default)
    {
        var image = await ScreenImage.LoadAsync(path);
        if (image == null) return new List<UIPart>();

        var aiParts = await ClaudePartsAsync(path, cancel);
        // A single part (or none) is treated as a failed answer, so the OCR segmentation runs
        // instead.
        if (aiParts is { Count: >= 2 }) return aiParts;

        // OCR boxes come back in pixels of the loaded image, hence the division by its width and
        // height below.
        var lines = await ScreenImage.OcrAsync(image.Value.Rgba, image.Value.Width, image.Value.Height);
        // Express OCR boxes in the same fraction space Claude uses.
        var frac = lines
            .Select(l => new Rect(
                l.Box.X / image.Value.Width, l.Box.Y / image.Value.Height,
                l.Box.Width / image.Value.Width, l.Box.Height / image.Value.Height));
        return ScreenParts.FromTextLines(frac);
    }

    /// <summary>Ask Claude vision for the film's components. Null on any failure
    /// so the caller can fall back to OCR.</summary>
    private static async Task<List<UIPart>?> ClaudePartsAsync(string path, CancellationToken cancel)
    {
        try
        {
            // The JPEG is capped at 1568 pixels, so only fractions from Claude map back onto the
            // full screenshot.
            var jpeg = await ScreenImage.JpegAsync(path, 1568);
            if (jpeg == null) return null;
            // Runs under the "screenshot_analyzer" feature name; a null reply flows into Parse,
            // which decides what an empty answer means.
            var json = await AiFeature.WithValueAsync<string?>("screenshot_analyzer", () =>
                Ai.SendAsync("",
                    [ClaudeContent.Image(jpeg, "image/jpeg"),
                    ClaudeContent.Text(
                        "This is a screenshot of a software product. Identify the 4–8 most visually meaningful UI components " +
                        "that a motion designer would animate separately in a launch video: e.g. sidebar, list, a specific card, " +
                        "chart, input/composer, primary button, modal, header, detail panel. Prefer self-contained rectangles " +
                        "with their own background or border. Boxes must be tight to the component's visible edges and must not " +
                        "cover the whole screenshot.\n" +
                        "Reply with JSON only: {\"parts\":[{\"name\":\"Inbox list\",\"role\":\"list\",\"box\":[x,y,width,height]}]} " +
                        "where box values are fractions 0–1 of the image width/height, origin top-left. " +
                        "Roles: sidebar, list, card, chart, input, button, panel, header, modal, toolbar.")],
                    model: "claude-sonnet-5-5", maxTokens: 1500, purpose: "screenshotAnalyzer", cancel: cancel));
            return ScreenParts.Parse(json);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { CrashLog.Write("screenshot analysis by Claude", e); return null; }
    }
}
