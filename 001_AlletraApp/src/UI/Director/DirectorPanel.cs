using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace Alletra.App.UI.Director;
using UI = Alletra.App.Theme.UI;

/// <summary>The inspector's Director tab: the review, the ideas, every note with its replies, and the composer.</summary>
internal static class DirectorPanel
{
    public static FrameworkElement Build(EditorModel model)
    {
        var root = new Grid { RowSpacing = 10 };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var notes = UI.VStack(8);
        var content = UI.VStack(12, new DirectorReview(model), new IdeasCard(model), notes);
        content.Padding = new Thickness(14, 12, 14, 12);
        root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var composer = new Composer(model);
        Grid.SetRow(composer.View, 1);
        root.Children.Add(composer.View);

        void Fill()
        {
            notes.Children.Clear();
            if (model.ImportableComments.Count is > 0 and var comments)
                notes.Children.Add(TextLink($"Bring in {comments} comment{(comments == 1 ? "" : "s")} from the share", () => model.ImportComments()));
            if (model.Copilot.Notes.Count == 0)
                notes.Children.Add(new DirectorSays(CoachMood.Expectant, "Tell me what to change — I'll work on the moment under the playhead.", 24));
            if (model.Copilot.Notes.Count(n => n.Status == NoteStatus.Review) > 1)
                notes.Children.Add(TextLink("Keep all", model.Copilot.AcceptAll, DirectorLook.Blue));
            foreach (var note in model.Copilot.Notes) notes.Children.Add(Note(model, note));
        }
        Fill();
        // The model folds the copilot's changes into one DirectorChanged per pass, raised on the UI thread.
        root.Loaded += (_, _) => model.DirectorChanged += Fill;
        root.Unloaded += (_, _) => model.DirectorChanged -= Fill;
        return root;
    }

    /// <summary>One note: its moment and state, what was asked, the director's replies and what can be done with it.</summary>
    private static UIElement Note(EditorModel model, CopilotNote note)
    {
        var state = note.Status switch
        {
            NoteStatus.Working => model.Copilot.Phase ?? "Working…",
            NoteStatus.Review => "Ready to review",
            NoteStatus.Question => "Has a question",
            NoteStatus.Accepted => "Done",
            NoteStatus.Failed => "Didn't work",
            NoteStatus.Dismissed => "Dismissed",
            _ => "Waiting",
        };
        if (model.Copilot.WorkedFor(note.Id) is { } worked) state += $" · {worked.TotalSeconds:0}s";
        var head = UI.Row(TextLink(CoDirectorCoach.Clock(note.Time), () => model.Seek(note.Time)),
            UI.Text(state, 11, UI.Medium, Tokens.SecondaryText));
        var body = UI.VStack(6, head, Wrapped(note.Text, 12.5, null));
        // A reply is also kept as the summary, so it is shown once.
        if (note.Summary is { Length: > 0 } summary && note.Thread.All(r => r.Text != summary))
            body.Children.Add(Wrapped(summary, 12, Tokens.SecondaryText));
        foreach (var reply in note.Thread.Where(r => !r.FromPerson))
            body.Children.Add(Wrapped(reply.Text, 12, Tokens.SecondaryText));
        if (model.Copilot.FramesOf(note.Id) is { } frames)
            body.Children.Add(UI.HStack(8, Frame("Before", frames.Before), Frame("After", frames.After)));
        var actions = UI.HStack(12);
        if (note.Status == NoteStatus.Review)
        {
            actions.Children.Add(TextLink("Keep", () => model.Copilot.Accept(note.Id), DirectorLook.Blue));
            actions.Children.Add(TextLink("Undo", () => model.Copilot.Undo(note.Id)));
        }
        else if (note.Status != NoteStatus.Working) actions.Children.Add(TextLink("Remove", () => model.Copilot.Remove(note.Id)));
        // The composer sends what is typed next as this note's reply (Copilot.Reply).
        if (note.Status != NoteStatus.Working)
            actions.Children.Add(TextLink("Reply", () => { model.Copilot.ReplyingTo = note.Id; model.DirectorPrefilled(); }));
        body.Children.Add(actions);
        return new Border
        {
            Child = body, Padding = new Thickness(12), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(48, 41, 133, 255)),
        };
    }

    /// <summary>One of a note's before and after frames (JPEG bytes), captioned.</summary>
    private static UIElement Frame(string caption, byte[] jpeg)
    {
        var image = new Image { Width = 120, Stretch = Stretch.Uniform };
        image.Loaded += async (_, _) => image.Source = await FrameGrab.ToImageAsync(jpeg);
        return UI.VStack(4, UI.Text(caption, 10.5, UI.Medium, Tokens.SecondaryText), image);
    }

    /// <summary>A line of text that acts as a link: tapping runs <paramref name="onTap"/>.</summary>
    public static FrameworkElement TextLink(string text, Action onTap, Windows.UI.Color? color = null)
    {
        var link = new Border
        {
            Background = Tokens.Clear,
            Child = UI.Text(text, 11.5, UI.Medium, color is { } c ? new SolidColorBrush(c) : Tokens.AccentText),
        };
        link.Tapped += (_, e) => { e.Handled = true; onTap(); };
        return link;
    }

    /// <summary>Text that wraps to the panel's width.</summary>
    public static TextBlock Wrapped(string text, double size, Brush? foreground, FontWeight? weight = null) =>
        UI.Wrap(UI.Text(text, size, weight, foreground));
}
