using Alletra.App.Editor;
using Alletra.App.Theme;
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
            if (model.Copilot.Notes.Count == 0)
                notes.Children.Add(new DirectorSays(CoachMood.Expectant, "Tell me what to change — I'll work on the moment under the playhead.", 24));
            foreach (var note in model.Copilot.Notes) notes.Children.Add(Note(model, note));
        }
        Fill();
        // The copilot can change from its worker, so the list is rebuilt on the panel's own thread.
        Action changed = () => root.DispatcherQueue?.TryEnqueue(Fill);
        root.Loaded += (_, _) => model.Copilot.Changed += changed;
        root.Unloaded += (_, _) => model.Copilot.Changed -= changed;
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
        var head = UI.Row(TextLink(CoDirectorCoach.Clock(note.Time), () => model.Seek(note.Time)),
            UI.Text(state, 11, UI.Medium, Tokens.SecondaryText));
        var body = UI.VStack(6, head, Wrapped(note.Text, 12.5, null));
        foreach (var reply in note.Thread.Where(r => !r.FromPerson))
            body.Children.Add(Wrapped(reply.Text, 12, Tokens.SecondaryText));
        var actions = UI.HStack(12);
        if (note.Status == NoteStatus.Review)
        {
            actions.Children.Add(TextLink("Keep", () => model.Copilot.Accept(note.Id), DirectorLook.Blue));
            actions.Children.Add(TextLink("Undo", () => model.Copilot.Undo(note.Id)));
        }
        else if (note.Status != NoteStatus.Working) actions.Children.Add(TextLink("Remove", () => model.Copilot.Remove(note.Id)));
        body.Children.Add(actions);
        return new Border
        {
            Child = body, Padding = new Thickness(12), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(48, 41, 133, 255)),
        };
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
