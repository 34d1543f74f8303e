using System.IO;
using Alletra.App.Editor;
using Alletra.App.Render;
using Alletra.App.Theme;
using static Alletra.App.Theme.Tokens;
using static Alletra.App.Theme.UI;
using Alletra.App.Transcription;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// <summary>The Captions inspector, in two pages.
///
/// <para>Page 0 is the captions themselves: the style picker, position and size.
/// A document with no transcript yet shows Generator instead, because
/// transcribing is what creates captions in the first place. Page 1 is the
/// editable transcript — the same words as page 0's cues, flowed into a
/// paragraph where cutting a word removes that part of the video.</para></summary>
internal static class InspectorCaptions
{
    static readonly string[] Locales =
        ["en-US", "en-GB", "en-IN", "es-ES", "fr-FR", "de-DE", "it-IT", "pt-BR",
         "nl-NL", "ru-RU", "ja-JP", "ko-KR", "zh-CN", "hi-IN", "ar-SA", "tr-TR", "pl-PL", "uk-UA", "sv-SE"];

    // Captioners colour the word being spoken. These are the usual choices,
    // and a ColorWell beside them covers everything else.
    static readonly string[] Highlights =
        ["#FFD60A", "#34D399", "#38BDF8", "#FF5FA2", "#A78BFA", "#FF7A45"];

    static readonly Color Green = Color.FromArgb(255, 52, 199, 89);

    // ----------------------------------------------------------- captions page

    public static UIElement Build(EditorModel model, Binder b, int page) =>
        // Rebuilt only when whether there are any words at all, or the page, changes.
        InspectorParts.Region(b, () => (model.Words.Count == 0, page),
            inner => model.Words.Count == 0
                ? Generator(model, inner)
                : page == 0 ? CaptionsPage(model, inner) : TranscriptPage(model, inner));

    /// <summary>Locale ids are short and unreadable, so a picker shows what
    /// the language actually is.</summary>
    private static string LanguageName(string id)
    {
        // Ids that .NET does not recognise throw CultureNotFoundException, and the raw id is shown
        // instead.
        try { return System.Globalization.CultureInfo.GetCultureInfo(id).DisplayName; }
        catch (System.Globalization.CultureNotFoundException) { return id; }
    }

    private static UIElement CaptionsPage(EditorModel model, Binder b)
    {
        var stack = UI.VStack(12);
        stack.Children.Add(UI.ToggleRow(b, "Show captions", () => model.Style.ShowCaptions, v => model.EditStyle(s => s.ShowCaptions = v),
            subtitle: "Word-by-word, timed to your voice."));
        // This key includes Follows, so toggling the brand adds or removes the Highlight row,
        // which is built only once.
        stack.Children.Add(InspectorParts.Region(b, () =>
                (model.Style.ShowCaptions, Follows(model), model.Brand.BrandId),
            inner => model.Style.ShowCaptions ? CaptionOptions(model, inner) : null));

        var styled = UI.VStack(0, UI.Section("Captions", stack));

        var edit = UI.WideButton("Edit by transcript", () => model.ShowCaptionsPage(1), "text.quote", prominent: true);
        Microsoft.UI.Xaml.Controls.Border export = null;
        // The lambda reads export when it is clicked, after the assignment, so the menu is
        // anchored to this button.
        export = UI.WideButton("Export subtitles", () => SubtitleMenu(model, export).ShowAt(export), "square.and.arrow.up");
        var delete = UI.WideButton("Delete", model.DeleteCaptions, "trash");

        styled.Children.Add(UI.Section("Transcript", UI.VStack(8,
            edit,
            InspectorParts.EqualRow(6, export, delete))));
        return styled;
    }

    /// <summary>A caption card for each style, each with a small live preview.</summary>
    private static UIElement StylePicker(EditorModel model, Binder b) => UI.Columns(2, 8,
        System.Enum.GetValues<CaptionStyle>().Select(style => StyleCard(model, b, style)));

    /// <summary>Rendered previews, keyed by everything the picture depends on,
    /// so identical cards aren't drawn twice.</summary>
    private static readonly Dictionary<string, Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap> previews = new();

    private static Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap? PreviewOf(
        CaptionStyle style, string highlight, int active, string? family)
    {
        // The key covers every input to Preview. A null family leaves its segment empty, so
        // "Bold|#FFD60A|1|" is a different entry from one with a font.
        var key = $"{style}|{highlight}|{active}|{family}";
        if (previews.TryGetValue(key, out var cached)) return cached;
        var picture = CaptionPainter.Preview(["Ship", "it", "today"], active, style, highlight, family);
        if (picture is null) return null;
        // Once more than 160 entries are stored, the cache is cleared rather than trimmed. The
        // next previews are simply painted again.
        if (previews.Count > 160) previews.Clear(); // this is only a cache
        return previews[key] = picture;
    }

    /// <summary>One style card: a preview that cycles through three words
    /// while the pointer is over it, the style's name, and the selection frame.</summary>
    private static FrameworkElement StyleCard(EditorModel model, Binder b, CaptionStyle style)
    {
        // The stage is a dark gradient, which lights the caption glyphs
        // better than a flat fill.
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Margin = new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0) };
        var stage = new Microsoft.UI.Xaml.Controls.Grid { Height = 58, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(9), BorderThickness = new Microsoft.UI.Xaml.Thickness(1) };
        stage.Background = new Microsoft.UI.Xaml.Media.LinearGradientBrush
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x33, 0x3D, 0x66), Offset = 0 },
                new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 0x5C, 0x33, 0x5C), Offset = 1 },
            },
        };
        stage.Children.Add(image);

        var title = Text(CaptionStyleInfo.Title(style), 11, Medium);
        title.HorizontalAlignment = HorizontalAlignment.Center;

        int active = 1; // open on the middle word
        var hover = false;
        UiTimer timer = null;

        void Preview()
        {
            // Decided at paint time, so the card shows the captions a finished
            // take would get: the brand's heading font and its accent on the
            // spoken word, resolved the way the renderer resolves them.
            var follows = Follows(model);
            var brand = model.Brand;
            image.Source = PreviewOf(style,
                follows ? brand.Accent : model.Style.CaptionHighlight,
                active,
                follows ? BrandFonts.Family(brand, heading: true) ?? OverlayFonts.Family(brand.HeadingFont ?? brand.Font) : null);
        }

        void Repaint()
        {
            var selected = CaptionStyleInfo.Parse(model.Style.CaptionStyle) == style;
            stage.BorderBrush = selected ? AccentBrush : PrimaryAt(hover ? 0.30 : 0.08);
            stage.BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 1);
            title.Foreground = selected ? Primary : SecondaryText;
            Preview();
        }

        void Advance(UiTimer sender, object args)
        {
            // The preview cycles through words 0, 1 and 2, then starts again.
            active = (active + 1) % 3;
            Preview();
        }

        void Start()
        {
            hover = true;
            // Each Start adds one Advance handler, and each Stop or unload removes one. Start and
            // Stop must stay paired, or the word would advance more than once per tick. The timer
            // itself is created on the first hover and reused after that.
            timer ??= UiTimers.CreateWeakTimer(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            timer.Interval = TimeSpan.FromMilliseconds(380);
            timer.Tick += Advance;
            timer.Start();
            Repaint();
        }

        void Stop()
        {
            hover = false;
            if (timer is not null)
            {
                timer.Stop();
                timer.Tick -= Advance;
            }
            // Word 1 is the middle of the three words, so a card at rest always shows the same
            // picture.
            active = 1; // back to the representative word
            Repaint();
        }

        var card = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Clear,
            Child = VStack(6, stage, title),
        };
        // Hover cycles the preview word; the timer is created on hover, so it
        // must stop and release when the card leaves the tree — scrolling the
        // inspector away otherwise leaks a running timer.
        Motion.Hover(card, Start, Stop);
        // Hover may never report an exit when the card leaves the tree. Stopping here keeps a
        // running timer from outliving the card.
        card.Unloaded += (_, _) =>
        {
            if (timer is null) return;
            timer.Stop();
            timer.Tick -= Advance;
        };

        Motion.Pressable(card);
        card.Tapped += (_, _) =>
        {
            // Refresh reruns every bound Repaint, so the previous card loses its selection frame
            // as well.
            model.EditStyle(s => s.CaptionStyle = CaptionStyleInfo.RawValue(style));
            b.Refresh();
        };

        b.Add(Repaint);
        return card;
    }

    /// <summary>Shown while there's no transcript yet: picks the language and
    /// the speech model, then transcribes — downloading the model first if needed.</summary>
    private static UIElement Generator(EditorModel model, Binder b)
    {
        if (!model.HasAudio)
        {
            return InspectorParts.EmptyState("mic.slash",
                "No audio in this recording",
                "Choose a microphone in the recording toolbar to get captions and a transcript.");
        }

        // Download progress is reported off the UI thread; refreshes hop back to it.
        var ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        var stack = UI.VStack(16);
        stack.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(UI.VStack(4,
            UI.Text("Captions and a transcript", 14, Semibold),
            UI.Wrap(UI.Text("Every word, timed to your voice — then edit the video by editing the text.", 12,
                foreground: SecondaryText))));

        stack.Children.Add(UI.PropertyRow("Language", LanguagePicker(model)));

        var precise = SpeechModel.For(true);
        var faster = SpeechModel.For(false);
        var choices = UI.VStack(8,
            Choice(b, "Precise", "Recommended",
                "Best accuracy and exact word timing, for editing by transcript.",
                precise, () => model.PreciseSpeech, () => model.PreciseSpeech = true),
            Choice(b, "Standard", null,
                "Lighter and faster. Good for clear speech in a quiet recording.",
                faster, () => !model.PreciseSpeech, () => model.PreciseSpeech = false));
        stack.Children.Add(choices);

        // The model currently selected, by quality — read live, since the
        // choice above changes which download this generates.
        SpeechModel Active() => SpeechModel.For(model.PreciseSpeech);

        // The button's label, with a spinner placed before it.
        var generate = UI.WideButton("Generate Transcript", () => model.GenerateCaptions(model.TranscriptLanguage), prominent: true);
        // This relies on WideButton's child being a StackPanel whose last child is the label text.
        // The spinner is inserted at index 0 so that it sits before the label.
        var labelPanel = (StackPanel)generate.Child;
        var label = (TextBlock)labelPanel.Children[^1];
        var spinner = new ProgressRing { Width = 12, Height = 12, IsActive = true, Foreground = White, Visibility = Visibility.Collapsed };
        labelPanel.Children.Insert(0, spinner);

        // Cancel aborts the model download. Beside the bar rather than inside
        // the button, so it can be pressed while the download is going on.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Foreground = AccentText,
            Background = PrimaryAt(0.12),
            MinHeight = 3,
        };
        var cancel = UI.Text("Cancel", 10.5, Medium, SecondaryText);
        Motion.Pressable(cancel);
        // Cancel acts on the model selected now, which is the one whose progress the bar shows.
        cancel.Tapped += (_, _) => SpeechModels.Cancel(Active());
        var caption = new Microsoft.UI.Xaml.Controls.Grid();
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        caption.Children.Add(UI.Text("Downloading once — next time it's instant", 10.5, foreground: SecondaryText));
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(cancel, 1);
        caption.Children.Add(cancel);
        var downloadInfo = UI.VStack(4, progress, caption);
        downloadInfo.Visibility = Visibility.Collapsed;

        // Generate is disabled while a transcription runs. It is also disabled while the selected
        // model is downloading, whichever document started that download.
        InspectorParts.EnabledWhen(b, generate, () => !model.Transcribing && SpeechModels.Progress(Active()) is null);

        stack.Children.Add(generate);
        stack.Children.Add(downloadInfo);
        stack.Children.Add(UI.HStack(6, UI.Icon("lock.fill", 11, SecondaryText), UI.Text("Runs on your PC. Nothing is uploaded.", 11, foreground: SecondaryText)));

        // Label, spinner and bar follow the transcription and any download.
        b.Add(() =>
        {
            var downloading = SpeechModels.Progress(Active());

            spinner.Visibility = (model.Transcribing || downloading is not null) ? Visibility.Visible : Visibility.Collapsed;
            // A download takes precedence over transcription in the label. For example, progress
            // 0.427 shows "Downloading… 42%". Transcription at zero or with unknown progress shows
            // "Preparing…".
            label.Text = downloading is double d ? $"Downloading… {(int)(d * 100)}%"
                : model.Transcribing
                    ? model.TranscribeProgress is double t and > 0 ? $"Transcribing… {(int)(t * 100)}%" : "Preparing…"
                    : Active().IsInstalled ? "Generate Transcript" : "Download & Generate";
            // A transfer is visible whether or not THIS document started it.
            downloadInfo.Visibility = downloading is null ? Visibility.Collapsed : Visibility.Visible;
            if (downloading is double f) progress.Value = f;
        });

        // Changed can fire off the UI thread, so the refresh is queued onto the UI dispatcher.
        void Changed() => ui.TryEnqueue(() => b.Refresh());
        // SpeechModels.Changed outlives this panel. Subscribing on Loaded and unsubscribing on
        // Unloaded keeps the event from holding on to a panel that is no longer shown.
        stack.Loaded += (_, _) => SpeechModels.Changed += Changed;
        stack.Unloaded += (_, _) => SpeechModels.Changed -= Changed;

        return stack;
    }

    /// <summary>The language the transcript is generated in, shown by its name.</summary>
    private static FrameworkElement LanguagePicker(EditorModel model)
    {
        var label = UI.Text(LanguageName(model.TranscriptLanguage), 12);
        var chev = UI.Icon("chevron.down", 9, SecondaryText);
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(label);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(chev, 1);
        row.Children.Add(chev);

        var field = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = Field,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(7),
            Padding = new Microsoft.UI.Xaml.Thickness(10, 5, 10, 5),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var menu = new Microsoft.UI.Xaml.Controls.MenuFlyout();
        foreach (var locale in Locales)
        {
            menu.Items.Add(TopBar.Item(LanguageName(locale), null, () => { model.TranscriptLanguage = locale; label.Text = LanguageName(locale); }));
        }
        // Same control treatment as every other dropdown in the inspector:
        // rest Field → hover at 9% primary → pressed scale 0.96, with the
        // menu opening straight off Press.
        Motion.Hover(field,
            () => field.Background = PrimaryAt(0.09),
            () => field.Background = Field);
        Motion.Pressable(field);
        Press(field, () => menu.ShowAt(field));
        UI.Accessible(field, "Transcript language", () => { });
        return field;
    }

    /// <summary>A radio row for one of the two speech models, showing whether
    /// it is ready or still needs a one-time download.</summary>
    private static FrameworkElement Choice(Binder b, string title, string? badge,
        string detail, SpeechModel speech, Func<bool> selected, Action choose)
    {
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7.5, Height = 7.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var ring = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 15, Height = 15, StrokeThickness = 1.4, Fill = Clear };
        var ringSlot = new Microsoft.UI.Xaml.Controls.Grid { Width = 15, Height = 15, Children = { ring, dot }, VerticalAlignment = VerticalAlignment.Top, Margin = new Microsoft.UI.Xaml.Thickness(0, 1, 0, 0) };

        var heading = UI.HStack(6, UI.Text(title, 12.5, Semibold));
        if (badge is not null)
            heading.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background = AccentAt(0.14),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                Padding = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2),
                Child = UI.Text(badge, 9.5, Semibold, AccentText),
            });
        var status = UI.Text("", 10.5, Medium);
        var text = UI.VStack(3, heading, UI.Wrap(UI.Text(detail, 11, foreground: SecondaryText)), status);

        var row = new Microsoft.UI.Xaml.Controls.Grid
        {
            ColumnSpacing = 10,
            Padding = new Microsoft.UI.Xaml.Thickness(12),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(11),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1.2),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(ringSlot);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        row.Children.Add(text);

        Motion.Pressable(row);
        row.Tapped += (_, _) => { choose(); b.Refresh(); };

        b.Add(() =>
        {
            var on = selected();
            row.Background = on ? AccentAt(0.08) : Field;
            row.BorderBrush = on ? AccentAt(0.6) : Clear;
            ring.Stroke = on ? AccentBrush : SecondaryText;
            dot.Fill = on ? AccentBrush : Clear;
            if (speech.IsInstalled)
            {
                status.Text = "Ready";
                status.Foreground = new SolidColorBrush(Green);
            }
            else
            {
                // Integer division truncates the size. For example, 1,550,900,000 bytes shows as
                // "1550 MB".
                status.Text = $"One-time download · {speech.Bytes / 1_000_000} MB";
                status.Foreground = SecondaryText;
            }
        });
        return row;
    }

    // --------------------------------------------------------- captions: page 1

    /// <summary>The transcript, editable: click a word to jump to it, Shift- or
    /// Ctrl-click to select words, then cut them out of the video.</summary>
    private static UIElement TranscriptPage(EditorModel model, Binder b)
    {
        var stack = UI.VStack(14);
        stack.Margin = new Thickness(0, 16, 0, 0);
        stack.Children.Add(UI.Wrap(UI.Text(
            "Edit your video by editing its text: select words and cut them, or clean up filler words and long pauses in one click.",
            12, foreground: SecondaryText)));

        stack.Children.Add(InspectorParts.EqualRow(8,
            UI.WideButton("Filler words", model.RemoveFillerWords, "wand.and.stars"),
            UI.WideButton("Long pauses", model.RemoveLongPauses, "pause.fill")));

        // The selection is created outside the rebuilt region below, so it survives when the word
        // flow is redrawn.
        var selection = new HashSet<Guid>();
        var cutHost = new Microsoft.UI.Xaml.Controls.Border();
        void UpdateCutButton()
        {
            cutHost.Child = selection.Count == 0
                ? null
                : UI.WideButton($"Cut {selection.Count} selected word{(selection.Count == 1 ? "" : "s")}", () =>
                {
                    // The ids are copied before the selection is cleared, so CutWords gets the
                    // list the button showed. The selection is emptied first because the cut
                    // rebuilds the word flow, and the rebuilt flow should paint no stale
                    // selection.
                    var ids = selection.ToList();
                    selection.Clear();
                    UpdateCutButton();
                    model.CutWords(ids);
                }, "scissors", prominent: true);
        }
        stack.Children.Add(cutHost);

        // The flow is rebuilt when the word count, the first word or any kept slice changes. Slice
        // bounds are rounded to three decimals, so a change smaller than a millisecond does not
        // trigger a rebuild.
        stack.Children.Add(InspectorParts.Region(b, () => (model.Words.Count, model.Words.FirstOrDefault()?.Id,
                string.Join(',', model.Editor.Slices.Select(s => $"{s.Start:0.###}-{s.End:0.###}"))),
            _ => Flow(model, selection, UpdateCutButton)));

        stack.Children.Add(UI.Text("Click a word to jump to it · Shift-click to select words", 11, foreground: TertiaryText));
        return stack;
    }

    /// <summary>Words flow as paragraphs, faded and struck through where a cut
    /// removed them, with the word under the playhead highlighted.</summary>
    private static UIElement Flow(EditorModel model, HashSet<Guid> selection, Action selectionChanged)
    {
        var words = model.Words;
        // Kept tells, for each word index, whether that word survives the current slices. Paint
        // reads it to fade and strike through words that were cut.
        var index = new Core.Transcript.Index(words, model.Editor.Slices);
        var boxes = new Microsoft.UI.Xaml.Controls.Border[words.Count];
        var labels = new TextBlock[words.Count];
        int? active = null;

        void Paint(int i)
        {
            var kept = index.Kept[i];
            var playing = active == i;
            labels[i].Foreground = kept
                ? (playing ? Primary : PrimaryAt(0.78))
                : PrimaryAt(0.30);
            labels[i].TextDecorations = kept ? Windows.UI.Text.TextDecorations.None : Windows.UI.Text.TextDecorations.Strikethrough;
            boxes[i].Background = selection.Contains(words[i].Id) ? AccentAt(0.50)
                : playing ? PrimaryAt(0.14) : Clear;
        }

        // Paragraphs come from the transcript index; they only wrap words and
        // leave caption timing alone.
        var column = UI.VStack(6);
        foreach (var (start, end) in index.Paragraphs)
        {
            var flow = new WrapPanel(3, 3);
            for (var i = start; i < end; i++)
            {
                var k = i;
                var label = UI.Text(words[k].Text, 13);
                labels[k] = label;
                var box = new Microsoft.UI.Xaml.Controls.Border { Padding = new Microsoft.UI.Xaml.Thickness(3, 2, 3, 2), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4), Child = label, Background = Clear };
                boxes[k] = box;
                box.Tapped += (_, _) =>
                {
                    // Shift or Ctrl toggles the word in the selection; a plain
                    // click seeks to it.
                    if (Down(Windows.System.VirtualKey.Shift) || Down(Windows.System.VirtualKey.Control))
                    {
                        // Remove returns false when the id was absent. That lets one call toggle
                        // the word: a selected word is dropped, an unselected one is added.
                        if (!selection.Remove(words[k].Id)) selection.Add(words[k].Id);
                        Paint(k);
                        selectionChanged();
                    }
                    else if (model.Map.ToOutput(words[k].T) is double output) model.Seek(output);
                };
                Paint(k);
                flow.Children.Add(box);
            }
            column.Children.Add(flow);
        }

        var timer = UiTimers.CreateWeakTimer(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
        timer.Interval = TimeSpan.FromMilliseconds(80);
        timer.Tick += (_, _) =>
        {
            // The playhead is polled every 80 ms and mapped back to source time, because word
            // times are in source time. Only the previous and the new active word are repainted,
            // not the whole flow.
            var here = index.WordAt(model.Map.ToSource(model.Playhead));
            if (here == active) return;
            var previous = active;
            active = here;
            // A null here means the playhead is not on any word, so there is nothing new to
            // highlight.
            if (previous is int was) Paint(was);
            if (here is int now) Paint(now);
        };
        column.Loaded += (_, _) => timer.Start();
        // The timer is stopped when the flow leaves the tree and started again when it is loaded.
        column.Unloaded += (_, _) => timer.Stop();
        return column;
    }

    private static bool Down(Windows.System.VirtualKey k) =>
        (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(k) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    /// <summary>The caption style, position, brand, highlight and size controls.</summary>
    private static UIElement CaptionOptions(EditorModel model, Binder b)
    {
        var stack = UI.VStack(12);

        stack.Children.Add(StylePicker(model, b));

        // Where the captions sit in the frame.
        stack.Children.Add(PropertyRow("Position", ChipPicker(b,
            [CaptionPosition.Top, CaptionPosition.Center, CaptionPosition.Bottom],
            p => CaptionStyleInfo.Title(p),
            () => CaptionStyleInfo.ParsePosition(model.Style.CaptionPosition),
            p => model.EditStyle(s => s.CaptionPosition = CaptionStyleInfo.RawValue(p)))));

        // Only offered when a brand is actually chosen: following an unchosen
        // brand would decide the captions' look from a palette the person never selected.
        var brand = Brands.Get(model.Brand.BrandId);
        // A brand id that Brands cannot resolve shows no follow toggle.
        if (brand is not null)
        {
            stack.Children.Add(UI.ToggleRow(b,
                $"Follow {brand.Name}",
                () => model.Style.CaptionFollowsBrand,
                v => model.EditStyle(s => s.CaptionFollowsBrand = v),
                subtitle: "Its heading font, with its accent on the spoken word."));
        }

        // While the captions follow a brand, its accent decides the highlight, so the swatches are
        // hidden.
        if (!Follows(model))
        {
            stack.Children.Add(PropertyRow("Highlight", HighlightRow(model, b)));
        }

        stack.Children.Add(UI.SliderRow(b, "Size", () => model.Style.CaptionSize, v => model.EditStyle(s => s.CaptionSize = v),
            0.6, 1.8, 1.0, v => $"{v:0.0}×"));

        return stack;
    }

    /// <summary>Brand style replaces the caption style with the brand's fonts and accent.
    /// Highlight swatches are brand-agnostic; the well beside them covers the rest.</summary>
    private static FrameworkElement HighlightRow(EditorModel model, Binder b)
    {
        var row = UI.HStack(7);
        var dots = new List<(string Hex, Microsoft.UI.Xaml.Shapes.Ellipse Ellipse)>();

        foreach (var hex in Highlights)
        {
            var ellipse = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 20, Height = 20, Fill = new SolidColorBrush(Tokens.Parse(hex)), StrokeThickness = 2, Stroke = Clear };
            var item = new Microsoft.UI.Xaml.Controls.Border { Child = ellipse, Background = Clear };
            // A pressed swatch shrinks, like any other button.
            Motion.Pressable(item, 0.96);
            item.Tapped += (_, _) =>
            {
                model.EditStyle(s => s.CaptionHighlight = hex);
                b.Refresh();
            };
            dots.Add((hex, ellipse));
            row.Children.Add(item);
        }

        row.Children.Add(new ColorWell(b, () => model.Style.CaptionHighlight, hex => model.EditStyle(s => s.CaptionHighlight = hex)));

        b.Add(() =>
        {
            foreach (var (hex, ellipse) in dots)
                ellipse.Stroke = string.Equals(hex, model.Style.CaptionHighlight, StringComparison.OrdinalIgnoreCase) ? Primary : Clear;
        });
        row.VerticalAlignment = VerticalAlignment.Center;
        return row;
    }

    // -------------------------------------------------------------- subtitles

    /// <summary>One item per subtitle format; picking one saves the file.</summary>
    private static MenuFlyout SubtitleMenu(EditorModel model, FrameworkElement anchor)
    {
        var menu = new MenuFlyout();
        foreach (var format in System.Enum.GetValues<SubtitleFormat>())
            menu.Items.Add(TopBar.Item(
                $"{SubtitleFormatInfo.Title(format)} (.{SubtitleFormatInfo.Extension(format)})", null,
                () => ExportSubtitles(model, format, anchor)));
        return menu;
    }

    private static async Task ExportSubtitles(EditorModel model, SubtitleFormat format, FrameworkElement anchor)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary,
            SuggestedFileName = ExportSheet.SafeName(model.Document.Name),
        };
        picker.FileTypeChoices.Add(SubtitleFormatInfo.Title(format), [$".{SubtitleFormatInfo.Extension(format)}"]);
        var root = anchor.XamlRoot;
        // A desktop WinUI window has no core window, so the picker must be given an owner window
        // handle before it can open.
        if (root is not null)
            WinRT.Interop.InitializeWithWindow.Initialize(picker, InspectorWindow.Handle(root));

        var file = await picker.PickSaveFileAsync();
        // The result is null when the person cancels the picker.
        if (file is null) return;
        try
        {
            // Only IOException is reported in a toast. Other exceptions propagate from this async
            // method.
            await File.WriteAllTextAsync(file.Path, model.Subtitles(format, 0), default);
            model.ShowToast("Saved " + SubtitleFormatInfo.Title(format) + " subtitles");
        }
        catch (IOException e)
        {
            model.ShowToast("Couldn't save the subtitles: " + e.Message);
        }
    }

    /// <summary>True when the captions take the chosen brand's heading font and accent.</summary>
    private static bool Follows(EditorModel model) =>
        model.Style.CaptionFollowsBrand && model.Brand.BrandId is not null;
}
