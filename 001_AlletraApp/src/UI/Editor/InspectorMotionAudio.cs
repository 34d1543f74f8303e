/*
 * Builds the audio panel: microphone mute and volume, system-audio volume, noise removal, and then
 * the audio library from `InspectorAudio`. Which sections appear depends on the recording's
 * `AudioChannels` list. A null list shows the microphone and noise-removal sections but not system
 * audio. An empty list shows only the library. The noise-removal section swaps between a strength
 * slider and a progress readout driven by `model.NoiseStatus`.
 */
using Alletra.App.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.Theme;
using Alletra.App.UI.Library;
using Alletra.Core;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

internal static partial class InspectorMotion
{
    public static UIElement BuildAudio(EditorModel model, Binder b)
    {
        var mics = model.Bundle.Input.AudioChannels;
        var stack = UI.VStack();

        // A recording without any audio channel gets no volume controls.
        if (mics == null || mics.Count > 0)
        {
            // The volume slider sits in a region keyed on `MuteMicrophone` whose builder returns
            // null while muted, so no slider is shown then.
            stack.Children.Add(UI.Section("Microphone", UI.VStack(12,
                UI.ToggleRow(b, "Mute microphone", () => model.Style.MuteMicrophone,
                    v => model.EditStyle(s => s.MuteMicrophone = v)),
                InspectorParts.Region(b,
                    () => model.Style.MuteMicrophone,
                    inner => model.Style.MuteMicrophone ? null :
                        UI.SliderRow(inner, "Volume", () => model.Style.Volume, v => model.EditStyle(s => s.Volume = v), 0, 2, d.Volume)))));

            // Shown only when the recording has a separate system-audio channel.
            if (mics?.Contains("system") == true)
                stack.Children.Add(UI.Section("System audio", UI.SliderRow(
                    b, "Volume", () => model.Style.SystemVolume,
                    v => model.EditStyle(s => s.SystemVolume = v), 0, 2, d.SystemVolume)));
        }

        // Noise removal is offered only when there is a microphone channel to clean.
        if (mics?.Contains("microphone") ?? true)
            stack.Children.Add(NoiseRemovalSection(model, b));

        // The library section is added whatever channels the recording has.
        stack.Children.Add(InspectorAudio.Library(model, b));
        return stack;
    }

    static UIElement NoiseRemovalSection(EditorModel model, Binder b)
    {
        // Converts the model size to mebibytes for the hint. For example, 52,428,800 bytes gives
        // 50, and the `0` format rounds to a whole number.
        double mb = NoiseRemoval.Model.Bytes / 1_048_576d;
        // The icon and an empty text block are created first. The text is then filled in through
        // the second child and chosen once, at build time, from `IsInstalled`.
        var hint = UI.HStack(6,
            UI.Icon("lock.fill", 11, Tokens.SecondaryText),
            UI.Text("", 11, foreground: Tokens.SecondaryText));
        ((TextBlock)hint.Children[1]).Text = NoiseRemoval.Model.IsInstalled
            ? "Runs on your PC. Nothing is uploaded."
            : $"Runs on your PC · one-time {mb:0} MB download";

        // The key combines the toggle, the stage and the progress truncated to whole percent. For
        // example, progress 0.427 gives percent 42 and a null status gives stage null and percent
        // 0.
        var region = InspectorParts.Region(b,
            () => (
                on: model.Style.RemoveNoise,
                stage: model.NoiseStatus?.Stage,
                percent: (int)((model.NoiseStatus?.Progress ?? 0) * 100)),
            inner =>
            {
                // With noise removal switched off, the builder returns null and nothing is shown
                // under the toggle.
                if (!model.Style.RemoveNoise) return null;
                // A non-null `NoiseStatus` is deconstructed into stage and progress fraction, and
                // the progress readout then replaces the slider. With no status, the strength
                // slider shows.
                if (model.NoiseStatus is (var stage, var f))
                {
                    // The bar's 0 to 1 range matches the fraction, so it needs no scaling.
                    var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = f, Height = 4,
                        Foreground = Tokens.AccentText };
                    // Any stage other than `Downloading` is labelled as cleaning. The percent
                    // truncates, so 0.999 reads 99%.
                    var label = stage == EditorModel.NoiseStage.Downloading
                        ? $"Downloading the noise-removal model {(int)(f * 100)}%"
                        : $"Cleaning your voice {(int)(f * 100)}%";
                    return UI.VStack(6, bar, UI.Text(label, 11, null, Tokens.SecondaryText, true));
                }
                // The last argument is the `NoiseStrength` of a newly constructed `StyleConfig`,
                // as `d` supplies elsewhere.
                return UI.SliderRow(inner, "Strength", () => model.Style.NoiseStrength,
                    v => model.EditStyle(s => s.NoiseStrength = v), 0, 1, new StyleConfig().NoiseStrength);
            });

        return UI.Section("Noise removal", UI.VStack(12,
            UI.ToggleRow(b, "Remove background noise", () => model.Style.RemoveNoise,
                v => model.EditStyle(s => s.RemoveNoise = v),
                "Takes out fans, hum, keyboard and room echo from your mic. Your voice stays crisp."),
            region, hint));
    }
}
