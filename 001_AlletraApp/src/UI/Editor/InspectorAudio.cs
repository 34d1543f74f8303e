/*
 * Builds the two audio panels of the editor inspector. The first is a library page with a
 * voiceover record button, music rows, an import button fed by a file picker or by drag and drop,
 * and sound effect tiles. The second is a page that edits the selected audio clip. Rows and tiles
 * subscribe to a shared change event, the recorder's or SoundPreview's, when they load and
 * unsubscribe when they unload. Clip edits go to the model's Editor by clip id, and readouts are
 * registered with the Binder so they re-read the clip from the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alletra.App.Editor;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Editor;

/// <summary>
/// Audio tab. The Library shows voiceover, background music and sound effects, each a
/// click away. The Sound page holds the selected audio clip.
/// </summary>
static class InspectorAudio
{
	/// <summary>
	/// One static recorder serves every voiceover button this class builds, so a recording in
	/// progress keeps the same recorder when the Library page is rebuilt.
	/// </summary>
	static readonly VoiceoverRecorderHolder Voice = new();

	sealed class VoiceoverRecorderHolder
	{
		public readonly VoiceoverRecorder Recorder = new();
	}

	// ── Library ─────────────────────────────────────────────────────────────────────

	public static UIElement Library(EditorModel model, Binder b)
	{
		// The page also serves as the anchor for ChooseAudio, which takes the picker's owning
		// window from its XamlRoot.
		var page = VStack(0);

		page.Children.Add(Theme.UI.Section(
			"Voiceover",
			VoiceoverButton(model, b),
			"Talk over your video as it plays. Your recording lands on its own track."));

		var music = VStack(12);
		var musicList = VStack(6);
		foreach (var item in SoundLibrary.Music)
			musicList.Children.Add(SoundRow(model, b, item));
		music.Children.Add(musicList);
		// The click starts the picker without awaiting it, so the button returns at once and the
		// import happens when the user confirms.
		var import = Theme.UI.WideButton("Import audio", () => _ = ChooseAudio(model, page), "square.and.arrow.down.on.square");
		import.AllowDrop = true;
		import.DragOver += (_, e) =>
		{
			// The drag is accepted as a copy only when it carries storage items; otherwise no
			// operation is set and the drop is refused.
			if (e.DataView.Contains(StandardDataFormats.StorageItems))
				e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
		};
		import.Drop += async (_, e) =>
		{
			var files = new List<string>();
			// Folders are not StorageFile and are skipped, as is any file MediaImport rejects as
			// non-audio, so a mixed drop imports only its audio files.
			foreach (var item in await e.DataView.GetStorageItemsAsync())
				if (item is StorageFile file && MediaImport.IsAudio(file.Path)) files.Add(file.Path);
			// When nothing usable was dropped, ImportAudio is not called at all.
			if (files.Count > 0) await model.ImportAudio(files);
		};
		music.Children.Add(import);
		page.Children.Add(Theme.UI.Section("Music", music, "Loops under the video, fades in and out, and dips while you talk."));

		page.Children.Add(Theme.UI.Section("Sound effects", Columns(3, 6,
			SoundLibrary.Effects.Select(item => EffectTile(model, b, item))
		)));

		// Stop any preview still playing when the page goes away.
		page.Unloaded += (_, _) => SoundPreview.Stop();

		return page;
	}

	/// <summary>Let the user pick audio files and import them.</summary>
	public static async Task ChooseAudio(EditorModel model, FrameworkElement anchor)
	{
		// The filter is built from MediaImport's audio extension list, so the picker and the
		// drag-drop check accept the same kinds of files.
		var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.MusicLibrary };
		foreach (var ext in MediaImport.AudioExtensions) picker.FileTypeFilter.Add(ext);
		var root = anchor.XamlRoot;
		// A desktop WinUI picker needs an owner window handle; if the anchor is not in a visual
		// tree yet, its XamlRoot is null and this step is skipped.
		if (root is not null) InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(root));
		var files = await picker.PickMultipleFilesAsync();
		// The pattern covers both a null result and an empty list, so cancelling the picker
		// imports nothing.
		if (files is { Count: > 0 })
			await model.ImportAudio(files.Select(f => f.Path));
	}

	/// <summary>Click to start recording a voiceover from the playhead; click again
	/// to stop. A countdown runs before the recording begins.</summary>
	static UIElement VoiceoverButton(EditorModel model, Binder b)
	{
		var recorder = Voice.Recorder;
		var red = Windows.UI.Color.FromArgb(255, 255, 59, 48);

		var disc = new Ellipse { Width = 30, Height = 30 };
		var glyph = Icon("mic.fill", 12, new SolidColorBrush(red));
		glyph.FontWeight = Bold;
		glyph.HorizontalAlignment = HorizontalAlignment.Center;
		glyph.VerticalAlignment = VerticalAlignment.Center;
		// This text holds the countdown number and replaces the mic glyph while a countdown is
		// running.
		var count = Text("", 14, Bold, null, tabular: true);
		count.HorizontalAlignment = HorizontalAlignment.Center;
		count.VerticalAlignment = VerticalAlignment.Center;
		var mark = new Grid { Width = 30, Height = 30, Children = { disc, glyph, count } };

		var title = Text("Record voiceover", 12.5, Semibold);
		var subtitle = Text("", 10.5, null, Tokens.SecondaryText);
		var levelTrack = new Border { Height = 3, CornerRadius = new(1.5), Background = Tokens.PrimaryAt(0.12), Visibility = Visibility.Collapsed };
		var levelFill = new Border { Height = 3, CornerRadius = new(1.5), Background = new SolidColorBrush(red), HorizontalAlignment = HorizontalAlignment.Left, Width = 3 };
		levelTrack.Child = levelFill;
		var labels = VStack(3, [title, subtitle, levelTrack]);
		labels.VerticalAlignment = VerticalAlignment.Center;

		var row = new Grid
		{
			ColumnSpacing = 10, Padding = new(10), CornerRadius = new(12), BorderThickness = new(1),
			ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new(1, GridUnitType.Star) } },
		};
		row.Children.Add(mark);
		Grid.SetColumn(labels, 1); row.Children.Add(labels);

		// A meter ticks while recording; a countdown number replaces the glyph.
		Action changed = () =>
		{
			// The row has three states, all derived from the recorder: idle, countdown (Countdown
			// is non-null, so the glyph hides and the title reads "Get ready") and recording (red
			// disc, stop glyph, level meter shown).
			var active = recorder.Recording;
			disc.Fill = new SolidColorBrush(active ? red : Windows.UI.Color.FromArgb(46, 255, 59, 48));
			glyph.Symbol = active ? "stop.fill" : "mic.fill";
			glyph.Foreground = active ? Tokens.White : new SolidColorBrush(red);
			glyph.Visibility = recorder.Countdown is null ? Visibility.Visible : Visibility.Collapsed;
			count.Text = recorder.Countdown?.ToString() ?? "";
			count.Foreground = Tokens.Primary;
			title.Text = active ? "Recording… click to stop" : recorder.Countdown is null ? "Record voiceover" : "Get ready";
			subtitle.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
			// The subtitle shows model.Playhead, which the recorder's own events do not report.
			subtitle.Text = $"Starts at the playhead · {Time(model.Playhead, fraction: true)}";
			levelTrack.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
			// The meter width scales the row's free width by Level and never drops below 3. For
			// example, with a 370-wide row and Level 0.5, the width is (370 − 70) × 0.5 = 150.
			// Before layout, ActualWidth is 0, the product is negative, and the width clamps to 3.
			levelFill.Width = Math.Max(3, (row.ActualWidth - 70) * recorder.Level);
			row.Background = active ? new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 59, 48)) : Tokens.PrimaryAt(0.045);
			row.BorderBrush = active ? new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 59, 48)) : Tokens.Clear;
		};
		// The same refresh is also handed to the Binder, so changes to model state such as the
		// playhead can redraw the row, not just the recorder's events.
		b.Add(changed);

		// The row subscribes on load and redraws at once to match the current state. It
		// unsubscribes on unload because the static recorder outlives the row and would otherwise
		// keep calling into a discarded control.
		row.Loaded += (_, _) => { recorder.Changed += changed; changed(); };
		row.Unloaded += (_, _) => recorder.Changed -= changed;

		Motion.Pressable(row);
		// Tapping anywhere on the row toggles the recorder, which either starts the countdown or
		// stops the recording.
		row.Tapped += (_, _) => recorder.Toggle(model);
		return row;
	}

	/// <summary>A song or ambience entry — click the play ring to preview it, or use
	/// the + button at its right edge to add it under the video.</summary>
	static UIElement SoundRow(EditorModel model, Binder b, SoundLibrary.Item item)
	{
		var play = new Border { Width = 32, Height = 32, CornerRadius = new(16), Background = Tokens.PrimaryAt(0.1) };
		var playGlyph = Icon("play.fill", 11, Tokens.Primary);
		playGlyph.FontWeight = Bold;
		playGlyph.HorizontalAlignment = HorizontalAlignment.Center;
		play.Child = playGlyph;
		Motion.Pressable(play);
		// The ring stops propagation so preview and add are independent gestures.
		play.Tapped += (_, e) => { e.Handled = true; SoundPreview.Toggle(item.Id); };

		var add = new Border { Width = 26, Height = 26, CornerRadius = new(13), Background = Tokens.PrimaryAt(0.08) };
		var plusGlyph = Icon("plus", 11, Tokens.Primary);
		plusGlyph.FontWeight = Bold;
		plusGlyph.HorizontalAlignment = HorizontalAlignment.Center;
		add.Child = plusGlyph;
		ToolTipService.SetToolTip(add, "Add under the video");
		Motion.Pressable(add);
		// The tap is marked handled so it does not bubble past the + button, and the add task is
		// not awaited.
		add.Tapped += (_, e) => { e.Handled = true; _ = model.AddSound(item); };

		var labels = VStack(1, [
			Text(item.Name, 12.5, Semibold),
			Text(item.Detail, 10.5, null, Tokens.SecondaryText)
		]);
		labels.VerticalAlignment = VerticalAlignment.Center;

		var row = new Grid
		{
			ColumnSpacing = 10, Padding = new(8), CornerRadius = new(10),
			Background = Tokens.PrimaryAt(0.035),
			ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new(1, GridUnitType.Star) }, new() { Width = GridLength.Auto } },
		};
		row.Children.Add(play);
		Grid.SetColumn(labels, 1); row.Children.Add(labels);
		Grid.SetColumn(add, 2); row.Children.Add(add);

		// The un-hover values must match the construction values, 0.035 and 0.08, or the row would
		// not return to its resting look.
		Motion.Hover(row, () =>
		{
			row.Background = Tokens.PrimaryAt(0.06);
			add.Background = Tokens.AccentBrush;
			plusGlyph.Foreground = Tokens.White;
		}, () =>
		{
			row.Background = Tokens.PrimaryAt(0.035);
			add.Background = Tokens.PrimaryAt(0.08);
			plusGlyph.Foreground = Tokens.Primary;
		});

		// Reflect this row's play state whenever any preview changes hands.
		void Refresh()
		{
			// A row shows pause only when its own id is the one SoundPreview is playing, so at
			// most one row appears active at a time.
			var playing = SoundPreview.Playing == item.Id;
			play.Background = playing ? Tokens.AccentBrush : Tokens.PrimaryAt(0.1);
			playGlyph.Symbol = playing ? "pause.fill" : "play.fill";
			playGlyph.Foreground = playing ? Tokens.White : Tokens.Primary;
		}
		// Refresh runs once on load, so a row rebuilt while its preview is still playing shows
		// pause straight away.
		row.Loaded += (_, _) => { SoundPreview.Changed += Refresh; Refresh(); };
		row.Unloaded += (_, _) => SoundPreview.Changed -= Refresh;
		return row;
	}

	/// <summary>An effect swatch: a soft square showing its glyph, with a + that appears on
	/// hover to add it at the playhead. Clicking the square plays a sample.</summary>
	static UIElement EffectTile(EditorModel model, Binder b, SoundLibrary.Item item)
	{
		var icon = Icon(item.Symbol, 15, Tokens.PrimaryAt(0.8));
		icon.FontWeight = Medium;
		icon.HorizontalAlignment = HorizontalAlignment.Center;
		var label = Theme.UI.Text(item.Name, 10.5, Medium, Tokens.PrimaryAt(0.8));
		label.HorizontalAlignment = HorizontalAlignment.Center;
		var content = VStack(5, [
			new Border { Height = 18, Child = icon },
			label,
		]);
		content.VerticalAlignment = VerticalAlignment.Center;

		var plusGlyph = Icon("plus", 9, Tokens.White);
		plusGlyph.FontWeight = Bold;
		plusGlyph.HorizontalAlignment = HorizontalAlignment.Center;
		// The + badge starts at opacity 0 and fades to 1 over 0.15 on hover, then back out when
		// the pointer leaves.
		var plus = new Border
		{
			Width = 18, Height = 18, CornerRadius = new(9),
			Background = Tokens.AccentBrush, Opacity = 0,
			Margin = new(4), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
			Child = plusGlyph
		};
		ToolTipService.SetToolTip(plus, "Add at the playhead");
		Motion.Pressable(plus);
		// Marking the tap handled keeps the + from also toggling the tile's preview, which is
		// wired to the tile's own Tapped event.
		plus.Tapped += (_, e) => { e.Handled = true; _ = model.AddSound(item); };

		var tile = new Grid
		{
			Height = 58, CornerRadius = new(10),
			Children = { content, plus },
		};
		ToolTipService.SetToolTip(tile, "Click to listen");

		// The hover flag is captured so that a refresh triggered by SoundPreview.Changed keeps the
		// hover tint. Playing takes precedence, for example a hovered tile that is playing still
		// shows the 0.35 accent.
		bool hover = false;
		Action refresh = () =>
		{
			var playing = SoundPreview.Playing == item.Id;
			tile.Background = playing ? Tokens.AccentAt(0.35) : Tokens.PrimaryAt(hover ? 0.08 : 0.045);
			label.Foreground = playing ? Tokens.Primary : Tokens.PrimaryAt(0.8);
			icon.Foreground = playing ? Tokens.Primary : Tokens.PrimaryAt(0.8);
		};
		Motion.Hover(tile, () => { hover = true; refresh(); Motion.Fade(plus, 1, 0.15); }, () => { hover = false; refresh(); Motion.Fade(plus, 0, 0.15); });
		Motion.Pressable(tile, 0.96);

		tile.Tapped += (_, _) => SoundPreview.Toggle(item.Id);
		tile.Loaded += (_, _) => { SoundPreview.Changed += refresh; refresh(); };
		tile.Unloaded += (_, _) => SoundPreview.Changed -= refresh;
		return tile;
	}

	// ── Sound ───────────────────────────────────────────────────────────────────────

	public static UIElement Sound(EditorModel model, Binder b)
	{
		var selected = model.SelectedAudio;
		// With no selected audio, the page is only an empty-state message and none of the editing
		// controls are built.
		if (selected is null) return InspectorParts.EmptyState("waveform", "No sound selected", "Select a sound on the timeline to edit it.");
		var id = selected.Id;

		// The clip is looked up by id on every read, so controls see edits made elsewhere. If the
		// clip is no longer found, for example after Delete, the snapshot taken at build time is
		// used instead of null.
		Alletra.Core.AudioClip current() => model.Editor.Sounds.FirstOrDefault(a => a.Id == id) ?? selected;
		// Every edit goes through the Editor by id rather than mutating the snapshot, so the
		// stored clip is the one that changes.
		void Patch(Action<Alletra.Core.AudioClip> change) => model.Editor.UpdateAudio(id, change);

		var (tint, glyphTint) = AudioBlock.Tone(selected.Kind);
		var icon = new Border
		{
			Width = 34, Height = 34, CornerRadius = new(9),
			Background = Tokens.Fixed(glyphTint, 0.16),
			Child = Icon(AudioKindInfo.Symbol(selected.Kind), 14, new SolidColorBrush(glyphTint))
		};
		// This re-reads the kind so the icon's tint and symbol follow later changes made with the
		// Type picker.
		b.Add(() => { var a = current(); icon.Background = Tokens.Fixed(AudioBlock.Tone(a.Kind).Item2, 0.16); ((VectorIcon)icon.Child).Symbol = AudioKindInfo.Symbol(a.Kind); ((VectorIcon)icon.Child).Foreground = new SolidColorBrush(AudioBlock.Tone(a.Kind).Item2); });

		var name = LibraryParts.PlainTextBox("Name", 13);
		name.FontWeight = Semibold;
		name.Text = selected.Name;
		// A patch is sent only when the text differs from the stored name, so change events that
		// carry the same text write nothing.
		name.TextChanged += (_, _) => { if (name.Text != current().Name) Patch(a => a.Name = name.Text); };

		var time = Theme.UI.Text("", 11, null, Tokens.SecondaryText, tabular: true);
		b.Add(() => time.Text = $"{Theme.UI.Time(current().Start, fraction: true)} – {Theme.UI.Time(current().End, fraction: true)}");

		var delete = new Border
		{
			Width = 28, Height = 28, CornerRadius = new(14), Background = Tokens.Field,
			Child = Icon("trash", 12),
		};
		ToolTipService.SetToolTip(delete, "Delete  ⌫");
		Motion.Pressable(delete, 0.96);
		// After removal, the model is re-pointed at the Editor's current selection so that it
		// stops referring to the deleted clip.
		delete.Tapped += (_, _) => { model.Editor.RemoveAudio(id); model.Select(model.Editor.Selection); };

		var headerGrid = new Grid { ColumnSpacing = 10, Margin = new(0, 14, 0, 14) };
		headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		headerGrid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		headerGrid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		headerGrid.Children.Add(icon);
		var labels = VStack(2, [name, time]);
		labels.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(labels, 1);
		headerGrid.Children.Add(labels);
		Grid.SetColumn(delete, 2);
		headerGrid.Children.Add(delete);

		var header = VStack(0, [headerGrid]);

		// Volume runs from 0 to 2. Its trailing argument is picked once from the kind at build
		// time, 0.45 for music and 1 otherwise, and is not recomputed if Type changes later. Both
		// fades run from 0 to 5 and read like "1.5s".
		var sound = Theme.UI.Section("Sound", VStack(12,
			Theme.UI.PropertyRow("Type", ChipPicker(b, System.Enum.GetValues<AudioKind>(),
				k => AudioKindInfo.Short(k),
				() => current().Kind,
				k => Patch(a => a.Kind = k)), 70),
			Theme.UI.SliderRow(b, "Volume", () => current().Volume, v => Patch(a => a.Volume = v), 0, 2, selected.Kind == AudioKind.Music ? 0.45 : 1),
			Theme.UI.SliderRow(b, "Fade in", () => current().FadeIn, v => Patch(a => a.FadeIn = v), 0, 5, format: v => $"{v:0.0}s"),
			Theme.UI.SliderRow(b, "Fade out", () => current().FadeOut, v => Patch(a => a.FadeOut = v), 0, 5, format: v => $"{v:0.0}s")));

		var behaviorCards = VStack(12);
		behaviorCards.Children.Add(ToggleRow(b, "Loop", () => current().Loop, v => Patch(a => a.Loop = v), "Repeat to fill the clip's length."));
		// The duck toggle exists only while the clip's kind is Music. For any other kind the
		// builder returns null and the region shows nothing.
		behaviorCards.Children.Add(InspectorParts.Region(b, () => current().Kind == AudioKind.Music, _ => current().Kind == AudioKind.Music
			? ToggleRow(b, "Duck under voice", () => current().Duck, v => Patch(a => a.Duck = v), "Dips the music whenever you speak, then brings it back.")
			: null));
		var behaviorActions = new Grid { ColumnSpacing = 6 };
		behaviorActions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		behaviorActions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		// The clip's start is kept and its end is stretched or cut to the model's full duration.
		behaviorActions.Children.Add(WideButton("Until end",
			() => model.Editor.TrimAudio(id, current().Start, model.Duration),
			"arrow.forward.to.line"));
		var splitButton = WideButton("Split here",
			() => model.Editor.SplitAudio(id, model.Playhead),
			"scissors");
		Grid.SetColumn(splitButton, 1);
		behaviorActions.Children.Add(splitButton);
		behaviorCards.Children.Add(behaviorActions);

		var behavior = Theme.UI.Section("Behavior", behaviorCards);

		// Both sections go into the header stack under the title row, so the whole page is
		// returned as one vertical stack.
		header.Children.Add(sound);
		header.Children.Add(behavior);
		return header;
	}
}
