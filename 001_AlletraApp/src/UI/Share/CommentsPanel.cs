/*
 * Shows the review comments of a cloud-synced project as threads, with a composer for new comments
 * and replies. The constructor lays out a header, a body and a composer, then subscribes Refresh
 * to the model's sync notifications. Refresh filters and orders the top-level comments, builds one
 * card per thread with its replies, and rebuilds the composer unless the user is typing in it. The
 * draft text, the reply target, the pin-to-playhead choice and the last send error live in fields,
 * so the composer can be rebuilt at any time without losing input. Send clears the composer at
 * once and puts the draft back if the upload fails.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.App.UI.Editor;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Alletra.App.UI.Share;

using UI = Alletra.App.Theme.UI;

/// <summary>The review-comments side panel on the right of the layout,
/// swapped in place rather than opening a separate window.</summary>
internal sealed class CommentsPanel : Grid
{
    private readonly EditorModel model;
    private readonly Border body = new();
    private readonly StackPanel composer = new() { Spacing = 8 };
    /// <summary>
    /// Filter state for the header chip; false hides resolved threads.
    /// </summary>
    private bool showResolved;
    /// <summary>
    /// Whether a new top-level comment is pinned to the playhead time; replies ignore it.
    /// </summary>
    private bool atPlayhead = true;
    /// <summary>
    /// The thread being replied to, or null for a new top-level comment.
    /// </summary>
    private Comment? replyTo;
    /// <summary>
    /// Kept apart from the TextBox because the box is recreated on every composer rebuild.
    /// </summary>
    private string draft = "";
    private string? error;
    /// <summary>
    /// The current composer box and Send button, replaced by each BuildComposer call.
    /// </summary>
    private TextBox? box;
    private Border? send;

    public CommentsPanel(EditorModel model)
    {
        this.model = model;
        Width = 300;
        Margin = new(8);
        HorizontalAlignment = HorizontalAlignment.Right;
        CornerRadius = new(14); // panel-radius
        Background = Tokens.Panel;
        Shadow = new ThemeShadow();
        Translation = new(0, 0, 24);
        Visibility = Visibility.Collapsed;

        Grid column = new();
        // Rows: header, hairline, scrolling body, hairline, and the composer sized to its content.
        column.RowDefinitions.Add(new() { Height = new(44) });
        column.RowDefinitions.Add(new() { Height = new(1) });
        column.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        column.RowDefinitions.Add(new() { Height = new(1) });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.Children.Add(Header());
        Border headerHairline = new() { Background = Tokens.Hairline };
        Grid.SetRow(headerHairline, 1);
        column.Children.Add(headerHairline);
        Grid.SetRow(body, 2);
        column.Children.Add(body);
        Border composerHairline = new() { Background = Tokens.Hairline };
        Grid.SetRow(composerHairline, 3);
        column.Children.Add(composerHairline);
        composer.Margin = new(12);
        Grid.SetRow(composer, 4);
        column.Children.Add(composer);
        Children.Add(column);
        // The hairline border, drawn above the content.
        Children.Add(new Border
        {
            CornerRadius = new(14),
            BorderBrush = Tokens.Hairline,
            BorderThickness = new(1),
            IsHitTestVisible = false
        });

        // Refresh is unsubscribed on Unloaded so the long-lived model stops holding this panel.
        model.SyncChanged += Refresh;
        Unloaded += (_, _) => model.SyncChanged -= Refresh;
        // Run once so the initial visibility matches ShowComments and Sync.
        Refresh();
    }

    private UIElement Header()
    {
        TextBlock title = UI.Text("Comments", 13, UI.Semibold);
        Border? host = new() { VerticalAlignment = VerticalAlignment.Center };
        // The resolve filter, as a chip.
        void Fill() =>
            host.Child = WorkspaceKit.Chip(
                "Resolved",
                "checkmark.circle",
                Tokens.Accent,
                showResolved,
                () =>
                {
                    showResolved = !showResolved;
                    Fill();
                    Refresh();
                }
            );
        Fill();
        VectorIcon close = UI.Icon("xmark", 10, Tokens.Primary);
        Border closeButton = new()
        {
            Width = 24,
            Height = 24,
            Background = Tokens.Clear,
            Child = close
        };
        ToolTipService.SetToolTip(closeButton, "Close");
        // Only the model flag changes here; raising SyncChanged runs Refresh, which collapses the
        // panel.
        closeButton.Tapped += (_, _) =>
        {
            model.ShowComments = false;
            model.RaiseSyncChanged();
        };
        Grid row = new()
        {
            Padding = new(14, 0, 10, 0),
            ColumnSpacing = 10,
        };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        title.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(title);
        Grid.SetColumn(host, 1);
        row.Children.Add(host);
        Grid.SetColumn(closeButton, 2);
        row.Children.Add(closeButton);
        return row;
    }

    // MARK: Threads

    private void Refresh()
    {
        // SyncChanged may fire off the UI thread, so the call is re-queued onto this element's
        // dispatcher before any UI is touched.
        if (DispatcherQueue is { HasThreadAccess: false } queue)
        {
            queue.TryEnqueue(Refresh);
            return;
        }
        ProjectSync? sync = model.Sync;
        // Cloud-only — without a sync service there are no comments to carry.
        bool shown = model.ShowComments && sync is not null;
        // The reveal animation plays only on the hidden-to-visible transition, so refreshes while
        // already open do not replay it.
        if (shown && Visibility != Visibility.Visible)
        {
            // The panel reveals with a fade and a spring from the right.
            Visibility = Visibility.Visible;
            Opacity = 0;
            Translation = new(24, 0, 0);
            Motion.Fade(this, 1, 0.2);
            Motion.Spring(this, nameof(Translation), System.Numerics.Vector3.Zero,
                0.35, 0.86);
        }
        else if (!shown)
            Visibility = Visibility.Collapsed;
        if (!shown || sync is null) return;
        // Top-level comments only; unpinned ones sort as -1, so a general comment comes before one
        // pinned at 0 s, and equal times fall back to creation order.
        List<Comment> roots =
        [
            .. sync.Comments
                .Where(c => c.ParentId is null && (showResolved || !c.IsResolved))
                .OrderBy(c => c.TimeSec ?? -1)
                .ThenBy(c => c.CreatedAt)
        ];
        if (roots.Count == 0)
        {
            VectorIcon icon = UI.Icon("text.bubble", 22, Tokens.TertiaryText);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            // With resolved comments shown, an empty list means there are none at all; otherwise
            // resolved ones may merely be hidden.
            TextBlock heading = UI.Text(showResolved ? "No comments yet" : "No open comments", 12,
                color: Tokens.SecondaryText);
            heading.HorizontalAlignment = HorizontalAlignment.Center;
            TextBlock hint = UI.Text("Comments from teammates and review links show up here and on the timeline.",
                11, color: Tokens.TertiaryText);
            hint.TextWrapping = TextWrapping.Wrap;
            hint.TextAlignment = TextAlignment.Center;
            body.Child = new Border
            {
                Padding = new(24),
                VerticalAlignment = VerticalAlignment.Center,
                Child = UI.VStack(6, icon, heading, hint)
            };
        }
        else
        {
            StackPanel threads = UI.VStack(10);
            foreach (Comment comment in roots)
            {
                // Replies are gathered per root from the full list, so they are shown even when
                // resolved and the filter hides resolved comments.
                List<Comment> replies =
                [
                    .. sync.Comments
                        .Where(r => r.ParentId == comment.Id)
                        .OrderBy(r => r.CreatedAt)
                ];
                threads.Children.Add(Thread(comment, replies));
            }
            threads.Margin = new(12);
            body.Child = new ScrollViewer
            {
                Content = threads,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }
        // The composer is left alone while its box has focus, so a sync arriving mid-typing does
        // not replace the box under the caret.
        if (!Typing)
            BuildComposer();
    }

    // MARK: The composer

    /// <summary>Whether the draft is being typed into — the comments re-sync
    /// rebuilds only between keystrokes, never under a caret.</summary>
    private bool Typing =>
        box is not null && XamlRoot is { } root && FocusManager.GetFocusedElement(root) == box;

    private UIElement Thread(Comment comment, List<Comment> replies)
    {
        // Each action marks the tap handled so it does not also reach the card's seek handler.
        UIElement? Action(string text, Action act)
        {
            Border item = new()
            {
                Background = Tokens.Clear,
                Child = UI.Text(text, 11, UI.Medium, Tokens.AccentText)
            };
            item.Tapped += (_, e) => { e.Handled = true; act(); };
            return item;
        }

        StackPanel column = UI.VStack(8, Body(comment));
        foreach (Comment reply in replies)
        {
            FrameworkElement row = (FrameworkElement)Body(reply, compact: true);
            row.Margin = new(30, 0, 0, 0);
            column.Children.Add(row);
        }
        StackPanel actions = UI.HStack(12,
            Action("Reply", () => { replyTo = comment; BuildComposer(); box?.Focus(FocusState.Programmatic); }),
            Action(comment.IsResolved ? "Reopen" : "Resolve",
                () => _ = model.Sync?.SetResolvedAsync(comment, !comment.IsResolved)));
        actions.Margin = new(30, 0, 0, 0);
        column.Children.Add(actions);

        Border card = new()
        {
            Padding = new(10),
            CornerRadius = new(10),
            Background = Tokens.PrimaryAt(0.03),
            Opacity = comment.IsResolved ? 0.55 : 1,
            Child = column
        };
        Motion.Hover(card,
            () => card.Background = Tokens.PrimaryAt(0.05),
            () => card.Background = Tokens.PrimaryAt(0.03));
        // Tapping anywhere on an unpinned thread does nothing; a pinned one seeks to its time.
        card.Tapped += (_, _) => { if (comment.TimeSec is { } t) model.Seek(t); };
        return card;
    }

    private UIElement Body(Comment c, bool compact = false)
    {
        // Replies use a smaller avatar and, below, omit the timestamp, since a reply carries its
        // parent's time.
        FrameworkElement avatar = SettingsChrome.Avatar(Initials(c.AuthorName), c.AuthorColor,
            compact ? 18 : 22);
        avatar.VerticalAlignment = VerticalAlignment.Top;
        TextBlock name = UI.Text(c.AuthorName, 11.5, UI.Semibold);
        StackPanel head = UI.HStack(6, name);
        if (c.IsGuest)
        {
            TextBlock mark = UI.Text("guest", 9, UI.Medium);
            head.Children.Add(new Border
            {
                Padding = new(4, 1, 4, 1),
                CornerRadius = new(7),
                Background = Tokens.Field,
                Child = mark
            });
        }
        if (c.TimeSec is { } t && !compact)
        {
            TextBlock stamp = UI.Text(UI.Time(t), 10.5, UI.Semibold, Tokens.AccentText, true);
            // The timestamp doubles as seek-to-comment.
            Border item = new() { Background = Tokens.Clear, Child = stamp };
            // Handled so the tap does not also bubble up to the card, which would seek a second
            // time.
            item.Tapped += (_, e) => { e.Handled = true; model.Seek(t); };
            head.Children.Add(item);
        }
        TextBlock date = UI.Text(LinkText.Relative(c.CreatedAt, DateTimeOffset.UtcNow), 10,
            color: Tokens.TertiaryText);
        date.HorizontalAlignment = HorizontalAlignment.Right;
        Grid top = new();
        top.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        top.Children.Add(head);
        Grid.SetColumn(date, 1);
        top.Children.Add(date);
        // Your own comments get a delete affordance.
        if (c.AuthorId == Cloud.Shared.UserId)
        {
            VectorIcon dots = UI.Icon("ellipsis", 10, Tokens.SecondaryText);
            Border more = new()
            {
                Width = 20,
                Height = 20,
                Background = Tokens.Clear,
                Child = dots,
                Margin = new(2, 0, 0, 0)
            };
            more.Tapped += (_, e) =>
            {
                e.Handled = true;
                MenuFlyout menu = new();
                MenuFlyoutItem remove = new()
                {
                    Text = "Delete",
                    Foreground = new SolidColorBrush(Tokens.Hex(0xFF453A, 1))
                };
                // The delete is started without awaiting, in the same way as resolve.
                remove.Click += (_, _) => _ = model.Sync?.DeleteCommentAsync(c);
                menu.Items.Add(remove);
                menu.ShowAt(more);
            };
            Grid.SetColumn(more, 2);
            top.Children.Add(more);
        }

        TextBlock text = UI.Text(c.Body, 12);
        text.TextWrapping = TextWrapping.Wrap;
        // Selectable so a comment's text can be copied.
        text.IsTextSelectionEnabled = true;
        StackPanel texts = UI.VStack(3, top, text);

        Grid content = new() { ColumnSpacing = 8 };
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.Children.Add(avatar);
        Grid.SetColumn(texts, 1);
        content.Children.Add(texts);
        return content;
    }

    /// <summary>
    /// A throwaway Collaborator is built only to reuse its initials logic for the author name.
    /// </summary>
    private static string Initials(string name) => new Collaborator(Guid.Empty, name, "", null).Initials;

    private void BuildComposer()
    {
        ProjectSync? sync = model.Sync;
        // Everything is rebuilt from the fields; the box's text comes back from draft.
        composer.Children.Clear();
        if (replyTo is { } reply)
        {
            VectorIcon close = UI.Icon("xmark.circle.fill", 12, Tokens.TertiaryText);
            Border dismiss = new() { Background = Tokens.Clear, Child = close };
            dismiss.Tapped += (_, _) => { replyTo = null; BuildComposer(); };
            composer.Children.Add(UI.Row(
                UI.Text("Replying to " + reply.AuthorName, 11, color: Tokens.SecondaryText),
                dismiss));
        }
        // Without a sync service or comment permission, the box is disabled and its placeholder
        // says why.
        bool canComment = sync?.CanComment == true;
        box = LibraryParts.PlainTextBox(canComment ? "Add a comment…" : "Share the project to comment",
            12.5);
        box.AcceptsReturn = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.MaxHeight = 100;
        box.Text = draft;
        box.IsEnabled = canComment;
        // Every keystroke copies the text into draft, so the next rebuild or a failed send can
        // restore it.
        box.TextChanged += (_, _) => { draft = box.Text; SendState(); };
        // Ctrl-Return sends, through the same path the Send button takes;
        // a plain Return adds a new line.
        box.KeyDown += (_, e) =>
        {
            // Enter only sends when Control is held at that moment; otherwise the TextBox inserts
            // the newline itself.
            if (e.Key == Windows.System.VirtualKey.Enter &&
                Microsoft.UI.Input.InputKeyboardSource
                    .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            {
                e.Handled = true;
                Send();
            }
        };
        composer.Children.Add(new Border
        {
            CornerRadius = new(8),
            Padding = new(8),
            Background = Tokens.Field,
            Child = box
        });
        Grid foot = new();
        foot.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The pin chip appears only for new threads, because a reply takes its parent's time.
        if (replyTo is null)
        {
            // Pin-to-playhead, as a chip beside the send.
            Border at = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            void FillAt() =>
                at.Child = WorkspaceKit.Chip(
                    "At " + UI.Time(model.Playhead),
                    "mappin.and.ellipse",
                    Tokens.Accent,
                    atPlayhead,
                    () => { atPlayhead = !atPlayhead; FillAt(); }
                );
            FillAt();
            ToolTipService.SetToolTip(at, "Pin this comment to the playhead, so it shows on the timeline");
            foot.Children.Add(at);
        }
        send = UI.SecondaryButton("Send", Send);
        Grid.SetColumn(send, 1);
        foot.Children.Add(send);
        composer.Children.Add(foot);
        // The last send failure stays under the composer until the next Send clears it.
        if (error is not null)
            composer.Children.Add(SettingsChrome.ErrorLine(error));
        // Applied after the new button is created so it starts in the right enabled look.
        SendState();
    }

    private void SendState()
    {
        if (send is null) return;
        // Whitespace-only drafts count as empty; the button is dimmed and stops taking taps rather
        // than being disabled.
        bool canSend = draft.Trim().Length > 0 && model.Sync?.CanComment == true;
        send.Opacity = canSend ? 1 : 0.4;
        send.IsHitTestVisible = canSend;
    }

    private void Send()
    {
        ProjectSync? sync = model.Sync;
        string text = draft;
        // Repeats the SendState checks because Ctrl-Enter reaches here without the button.
        if (sync is null || text.Trim().Length == 0 || !sync.CanComment) return;
        // A reply to a comment pinned at 12.5 s gets 12.5 s; a new comment with the pin on at
        // playhead 30 s gets 30 s, and with the pin off gets no time.
        double? time = replyTo is { } target ? target.TimeSec : (atPlayhead ? model.Playhead : null);
        // Target, time and text are captured before the fields are cleared below.
        Guid? parent = replyTo?.Id;
        draft = "";
        replyTo = null;
        error = null;
        // The composer empties at once, before the upload finishes, so the user can keep working.
        BuildComposer();
        _ = Task.Run(async () =>
        {
            try { await sync.AddCommentAsync(text, time, parent); }
            catch (Exception e)
            {
                // The failure arrives on a pool thread, so restoring the draft and showing the
                // error are sent back to the UI thread.
                DispatcherQueue.TryEnqueue(() =>
                {
                    draft = text;
                    error = CloudMessages.Describe(e);
                    BuildComposer();
                });
            }
        });
    }
}
