/*
 * Keeps a three-column row in step with the shared Updates state: an icon disc, a title over a
 * detail line, and the What's New, Later and action buttons. While the strip is loaded, every
 * Changed event from Updates reruns Refresh, which reads the (version, required) pair in
 * RecorderUpdate and sets the glyph, texts, Later visibility and action label. Later stores the
 * waiting version in LaterInRecorder and raises Changed, so every subscriber re-reads the state.
 * The action button starts Install only when none is running.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Alletra.App.Theme;
using Alletra.App.UI.Recorder;
using static Alletra.App.Theme.Tokens;
using static Alletra.App.Theme.UI;
using static Alletra.App.Theme.Motion;

namespace Alletra.App.UI;

/// <summary>
/// A quiet row above the transport while an update waits, so a recording can finish first. Optional updates
/// may be left waiting with Later; a required one offers only Update: <see cref="Updates.RecorderUpdate"/>.
/// </summary>
internal sealed class RecorderUpdateStrip : Grid
{
    /// <summary>
    /// The single shared instance, so this strip reads the same state as the other update views.
    /// </summary>
    private readonly Updates updates = Updates.Shared;
    private readonly TextBlock title = HudChrome.Text("", 14, Semibold, 1),
        detail = HudChrome.Text("", 12, null, 0.6),
        actionLabel = HudChrome.Text("", 12.5, Semibold, 1);
    private readonly VectorIcon glyph = HudChrome.Vector("arrow.down.circle.fill", 26, 1);
    private readonly Border later, notes, action;

    public RecorderUpdateStrip()
    {
        Margin = new Thickness(10, 0, 10, 0);
        ColumnSpacing = 14;
        // Columns 0 and 2 size to their content and column 1 takes the remaining width, which
        // keeps the buttons pinned to the right edge.
        for (var i = 0; i < 3; i++)
            ColumnDefinitions.Add(new() { Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        // The glyph sits centred over a tinted 40×40 ellipse.
        var wing = new Grid { Width = 40, Height = 40, Children = { new Ellipse { Fill = AccentAt(0.22) }, glyph } };
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.Foreground = AccentText;
        wing.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(wing);

        var words = VStack(2, title, detail);
        words.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(words, 1);
        Children.Add(words);

        // RecorderUpdate is a (version, required) pair; ?.Item1 passes null when nothing is
        // waiting.
        notes = Link("What's New", () => updates.ShowReleaseNotes(updates.RecorderUpdate?.Item1));
        // Setting the property alone notifies no one, so RaiseChanged makes subscribers, this
        // strip included, refresh.
        later = Link("Later", () => { updates.LaterInRecorder = updates.RecorderUpdate?.Item1; updates.RaiseChanged(); });
        ToolTipService.SetToolTip(later, "Record now; Alletra still updates when it quits");

        action = new()
        {
            Padding = new Thickness(16, 0, 16, 0), Height = 30, CornerRadius = new CornerRadius(8),
            Background = AccentBrush, Child = actionLabel, VerticalAlignment = VerticalAlignment.Center,
        };
        actionLabel.Foreground = White;
        actionLabel.VerticalAlignment = VerticalAlignment.Center;
        Pressable(action, 0.96);
        // The guard stops a second Install from starting while one is already running.
        action.Tapped += (_, _) => { if (!updates.Installing) updates.Install(); };

        var buttons = HStack(4, notes, later, action);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(buttons, 2);
        Children.Add(buttons);

        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared Updates from
        // holding a detached strip, and the immediate Refresh catches up on changes missed while
        // the strip was unloaded.
        Loaded += (_, _) => { updates.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => updates.Changed -= Refresh;
    }

    /// <summary>A plain text link: dim, brightening while hovered.</summary>
    private static Border Link(string text, Action tap)
    {
        var label = HudChrome.Text(text, 12.5, Medium, 0.75);
        var border = new Border { Padding = new Thickness(8, 4, 8, 4), Background = Clear, Child = label, VerticalAlignment = VerticalAlignment.Center };
        // Hover brightens the label to full white and returns it to the same 0.75 it was created
        // with.
        Hover(border, () => label.Foreground = WhiteAt(1), () => label.Foreground = WhiteAt(0.75));
        border.Tapped += (_, _) => tap();
        return border;
    }

    /// <summary>Shows the waiting update; with none waiting it leaves the strip as it is.</summary>
    public void Refresh()
    {
        // When RecorderUpdate is null, the strip keeps whatever the last Refresh set.
        if (updates.RecorderUpdate is not (var version, var required)) return;
        var ready = UpdateText.Ready(updates, version);
        glyph.Symbol = ready ? "arrow.clockwise.circle.fill" : "arrow.down.circle.fill";
        // Required is checked before ready: a required update reads "Update required" even when it
        // is ready; otherwise ready picks "is ready" over "is available".
        title.Text = required ? "Update required" : ready ? $"Alletra {version} is ready" : $"Alletra {version} is available";
        detail.Text = required
            ? "Update to keep recording. It takes a few seconds."
            : "Restarting takes a few seconds. Your projects stay just as they are.";
        // A required update hides Later, leaving What's New and the action.
        later.Visibility = required ? Visibility.Collapsed : Visibility.Visible;
        // While installing, the label follows readiness: ready shows "Restarting…", not ready
        // shows "Downloading…"; when idle it is "Restart to Update" or "Update Now".
        actionLabel.Text = updates.Installing ? (ready ? "Restarting…" : "Downloading…") : ready ? "Restart to Update" : "Update Now";
        // This only dims the button; the Installing check in the Tapped handler is what blocks a
        // repeat install.
        action.Opacity = updates.Installing ? 0.6 : 1;
    }
}
