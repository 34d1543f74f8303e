/*
 * TrackToggles shows two toggle chips for one track key. Each chip reads the key's TrackState from
 * the document and, when tapped, passes Editor.SetTrackState an action that flips one flag. Build
 * clears and recreates both chips on every hover change. The row stays visible while the pointer
 * is over it or while either of its flags is on.
 */
namespace Alletra.App.UI.Editor;

using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// Video row: eye (hide) and lock. Audio row: speaker (mute) and solo. Appear on row hover.
internal sealed class TrackToggles : Grid
{
    private readonly EditorModel model;
    private readonly string key;
    private readonly bool audio;
    private bool hover;
    private readonly StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new(2, 0, 2, 0) };

    public TrackToggles(EditorModel model, string key, bool audio = false)
    {
        this.model = model;
        this.key = key;
        this.audio = audio;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(row);
        PointerEntered += (_, _) => { hover = true; Build(); };
        PointerExited += (_, _) => { hover = false; Build(); };
        Build();
    }

    private void Build()
    {
        var state = model.Document.Track(key);
        // forced is true when either flag shown in this row is on, which keeps the row visible
        // without hover.
        var forced = audio ? (state.Muted || state.Solo) : (state.Hidden || state.Locked);
        row.Children.Clear();
        if (audio)
        {
            row.Children.Add(Toggle(state.Muted ? "speaker.slash.fill" : "speaker.wave.2",
                state.Muted, state.Muted ? "Unmute" : "Mute", s => s.Muted = !s.Muted));
            row.Children.Add(Toggle(state.Solo ? "s.circle.fill" : "s.circle",
                state.Solo, state.Solo ? "Unsolo" : "Solo — hear only this track", s => s.Solo = !s.Solo));
        }
        else
        {
            row.Children.Add(Toggle(state.Hidden ? "eye.slash.fill" : "eye",
                state.Hidden, state.Hidden ? "Show track" : "Hide track", s => s.Hidden = !s.Hidden));
            row.Children.Add(Toggle(state.Locked ? "lock.fill" : "lock.open",
                state.Locked, state.Locked ? "Unlock" : "Lock — nothing on it moves", s => s.Locked = !s.Locked));
        }
        CornerRadius = new(12);
        Background = (hover || forced) ? Tokens.Window : Tokens.Clear;
        // With no hover and no flag on, a near-zero opacity makes the chips all but invisible
        // while they stay in place.
        Opacity = (hover || forced) ? 1 : 0.0001;
    }

    private Border Toggle(string symbol, bool on, string tip, Action<TrackState> change)
    {
        var icon = UI.Icon(symbol, 10, on ? Tokens.AccentBrush : Tokens.SecondaryText);
        icon.FontWeight = UI.Semibold;
        var chip = new Border
        {
            Width = 20, Height = 20, CornerRadius = new(5),
            Background = on ? Tokens.AccentAt(0.16) : Tokens.Clear,
            Child = icon,
        };
        ToolTipService.SetToolTip(chip, tip);
        // Marking the tap handled keeps it from reaching elements under the chip.
        chip.Tapped += (_, e) => { e.Handled = true; model.Editor.SetTrackState(key, change); };
        return chip;
    }
}
