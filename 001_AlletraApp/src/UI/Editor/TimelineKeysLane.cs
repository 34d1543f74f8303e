/*
 * Draws the timeline lane of recorded keyboard shortcuts as clickable pills, each placed at its
 * key's output time, and Rebuild throws away and redraws the whole lane from the view's model.
 * Keys without a modifier appear only when the style allows single-key shortcuts. Shortcuts listed
 * as hidden in the document are drawn faded and struck through, and tapping any pill toggles it
 * through the editor.
 */
using System;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Linq;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

internal sealed class TimelineKeysLane : Canvas
{
    private readonly TimelineView view;
    private readonly Border background = new()
    {
        CornerRadius = new CornerRadius(7),
        Height = TimelineView.LaneHeight
    };

    public TimelineKeysLane(TimelineView view)
    {
        this.view = view;
        Height = TimelineView.LaneHeight;
        this.background.Background = Tokens.PrimaryAt(0.025);
    }

    public void Rebuild()
    {
        Children.Clear();
        Width = view.ContentWidth;
        this.background.Width = Math.Max(0, view.LaneWidth);
        SetLeft(this.background, 30);
        Children.Add(this.background);
        var model = view.Model;
        // Hidden times and key times are both compared as hundredths rounded to an int, so 12.344
        // s and 12.336 s both become 1234 and match despite floating-point drift.
        var hidden = (model.Document.HiddenShortcuts ?? [])
            .Select(t => (int)Math.Round(t * 100))
            .ToHashSet();
        var single = model.Style.SingleKeyShortcuts;
        // The hint appears only when no key would pass the same modifier-or-single filter the loop
        // below applies.
        if (!(model.Bundle.Input.Keys ?? []).Any(k => k.HasModifier || single))
        {
            var empty = UI.Text("Keyboard shortcuts you press while recording show here", 10.5, foreground: Tokens.TertiaryText);
            empty.IsHitTestVisible = false;
            Canvas.SetLeft(empty, 42);
            Canvas.SetTop(empty, 9);
            Children.Add(empty);
        }
        foreach (var key in model.Bundle.Input.Keys ?? [])
        {
            if (!key.HasModifier && !single) continue;
            var outTime = model.Map.ToOutput(key.T);
            // A null mapping means the key's source time has no place in the output, so that key
            // gets no pill.
            if (outTime is null) continue;
            var isHidden = hidden.Contains((int)Math.Round(key.T * 100));
            var label = UI.Text(
                string.Join("+", key.Label),
                10,
                weight: UI.Semibold,
                foreground: isHidden ? Tokens.PrimaryAt(0.3) : Tokens.Primary);
            if (isHidden) label.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
            var pill = new Border
            {
                Padding = new Thickness(6, 3, 6, 3),
                CornerRadius = new CornerRadius(10),
                Child = label,
                Background = Tokens.PrimaryAt(isHidden ? 0.05 : 0.15),
                Height = 20
            };
            ToolTipService.SetToolTip(pill, isHidden ? "Hidden — click to show" : "Click to hide this shortcut");
            Motion.Pressable(pill);
            var sourceTime = key.T;
            pill.Tapped += (_, e) =>
            {
                // Marking the tap handled keeps it from also reaching the lane's parent.
                e.Handled = true;
                // The source time is passed, not the output time, so the toggle matches the hidden
                // list, which holds source times.
                model.Editor.ToggleShortcut(sourceTime);
            };
            SetLeft(pill, view.X(outTime.Value));
            SetTop(pill, 6);
            Children.Add(pill);
        }
    }
}
