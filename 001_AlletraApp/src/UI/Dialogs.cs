/*
 * Builds the app's modal sheets (a one-field prompt, a confirmation, and the create-workspace and
 * join-workspace flows) and shows each on a SheetLayer. Every builder wires its primary button,
 * the Enter key and LastSubmit to one Runner. The Runner ignores repeat presses while the task
 * runs, dims the button, closes the sheet on success and shows the exception's description on
 * failure. Each call overwrites LastBox and LastSubmit, so both refer to the dialog shown most
 * recently.
 */
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using static Alletra.App.Theme.UI;
using static Alletra.App.UI.SettingsChrome;

namespace Alletra.App.UI;

/// <summary>One-field prompt, confirmation, and the two workspace flows. Callers never block: async work returns a task and the button shows busy while it runs.</summary>
internal static class Dialogs
{
    /// <summary>
    /// The text field of the dialog shown last. Confirm sets it to null because it has no field.
    /// </summary>
    public static TextBox? LastBox { get; private set; }
    /// <summary>
    /// Submits the last dialog the same way its button and Enter key do, with the same empty-input
    /// or incomplete-code check.
    /// </summary>
    public static Action? LastSubmit { get; private set; }

    /// <summary>
    /// Non-destructive actions use the accent button. Destructive ones build a button from two
    /// fixed brushes, the second passed to Theme.UI.Button alongside the first.
    /// </summary>
    private static Border Primary(string title, Action tap, bool destructive = false)
    {
        if (!destructive) return AccentButton(title, tap);
        var red = new SolidColorBrush(Theme.Tokens.Hex(0xD7373F));
        var deepen = new SolidColorBrush(Theme.Tokens.Hex(0xE5535A));
        return Theme.UI.Button(Text(title, 12.5, Semibold, Theme.Tokens.White), tap, red, deepen, 8, 32, padding: new Thickness(14, 0, 14, 0));
    }

    /// <summary>
    /// Callers pass Cancel first, so the primary action sits at the right edge of the right-aligned
    /// row.
    /// </summary>
    private static StackPanel Buttons(Border cancel, Border go)
    {
        var row = HStack(8, cancel, go);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return row;
    }

    /// <summary>Collects one name.</summary>
    public static void Prompt(SheetLayer layer, string title, string message, string value, Func<string, Task> ok, string button = "OK")
    {
        var (field, box) = TextField("", value, 13, false);
        var error = ErrorLine("");
        error.Visibility = Visibility.Collapsed;
        // The button and the Runner need each other: the tap lambda captures act, and the Runner
        // needs go to dim. So both are declared first, and act is assigned before any tap can run.
        Border go = null!;
        Runner act = null!;
        // The value is trimmed, and an empty result does nothing, so ok never receives a blank or
        // padded string.
        go = Primary(button, () => { var v = box.Text.Trim(); if (v.Length > 0) act.Run(() => ok(v)); });
        act = new Runner(layer, go, error);

        var body = VStack(12, Text(title, 16, Bold));
        if (message.Length > 0)
        {
            var note = Text(message, 12, null, Theme.Tokens.SecondaryText);
            note.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(note);
        }
        body.Children.Add(field);
        body.Children.Add(error);
        body.Children.Add(Buttons(SecondaryButton("Cancel", layer.Close), go));

        // Enter submits like the button. Marking it handled keeps the key from bubbling on to
        // parent handlers such as the sheet's.
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; var v = box.Text.Trim(); if (v.Length > 0) act.Run(() => ok(v)); } };
        LastBox = box;
        LastSubmit = () => { var v = box.Text.Trim(); if (v.Length > 0) act.Run(() => ok(v)); };
        layer.Show(body, 380);
    }

    public static void Confirm(SheetLayer layer, string title, string message, string button, Func<Task> ok, bool destructive = true)
    {
        var error = ErrorLine("");
        error.Visibility = Visibility.Collapsed;
        Border go = null!;
        Runner act = null!;
        // destructive defaults to true here, so Confirm uses the red button unless the caller
        // passes false.
        go = Primary(button, () => act.Run(ok), destructive);
        act = new Runner(layer, go, error);
        var copy = Text(message, 12, null, Theme.Tokens.SecondaryText);
        copy.TextWrapping = TextWrapping.Wrap;
        // This dialog has no field, so LastBox is cleared rather than left pointing at an earlier
        // dialog's box.
        LastBox = null;
        LastSubmit = () => act.Run(ok);
        layer.Show(VStack(12, Text(title, 16, Bold), copy, error, Buttons(SecondaryButton("Cancel", layer.Close), go)), 380);
    }

    public static void NewTeam(SheetLayer layer, Cloud cloud)
    {
        var (field, box) = TextField("Workspace name", "");
        var error = ErrorLine("");
        error.Visibility = Visibility.Collapsed;
        Border go = null!;
        Runner act = null!;
        go = Primary("Create Workspace", () =>
        {
            var name = box.Text.Trim();
            // The name is read at tap time. If the create fails, the sheet stays open with the
            // error shown and the name still in the box.
            if (name.Length > 0) act.Run(async () => await cloud.CreateTeamAsync(name));
        });
        act = new Runner(layer, go, error);

        var body = VStack(12, Text("New workspace", 16, Bold),
            Text("Projects, links, the media library, brand kits and API keys here are shared with everyone in the workspace.", 12, null, Theme.Tokens.SecondaryText));
        ((TextBlock)body.Children[1]).TextWrapping = TextWrapping.Wrap;
        body.Children.Add(field);
        body.Children.Add(error);
        body.Children.Add(Buttons(SecondaryButton("Cancel", layer.Close), go));

        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; var name = box.Text.Trim(); if (name.Length > 0) act.Run(async () => await cloud.CreateTeamAsync(name)); } };
        LastBox = box;
        LastSubmit = () => { var name = box.Text.Trim(); if (name.Length > 0) act.Run(async () => await cloud.CreateTeamAsync(name)); };
        layer.Show(body, 400);
    }

    public static void Join(SheetLayer layer, Cloud cloud, string initialCode = "")
    {
        var (field, box) = TextField("ABCD-EFGH-JKMN", initialCode, size: 16, mono: true);
        var error = ErrorLine("");
        error.Visibility = Visibility.Collapsed;
        Border go = null!;
        Runner act = null!;
        // A join plays the intro once, the first time and again after Settings › Play Again.
        async Task Accept(string c) { await cloud.AcceptInviteAsync(c); Onboarding.AlletraIdent.PlayOnce("teams"); }
        go = Primary("Join", () =>
        {
            // The raw, untrimmed text goes to Cloud.InviteCodeLooksComplete. If it reports
            // incomplete, the tap does nothing and shows no error.
            var code = box.Text;
            if (Cloud.InviteCodeLooksComplete(code)) act.Run(() => Accept(code));
        });
        act = new Runner(layer, go, error);
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; var c = box.Text; if (Cloud.InviteCodeLooksComplete(c)) act.Run(() => Accept(c)); } };
        LastBox = box;
        LastSubmit = () => { var c = box.Text; if (Cloud.InviteCodeLooksComplete(c)) act.Run(() => Accept(c)); };
        layer.Show(VStack(12, Text("Join a workspace", 16, Bold),
            Text("Enter the invite code a teammate sent you.", 12, null, Theme.Tokens.SecondaryText),
            field, error, Buttons(SecondaryButton("Cancel", layer.Close), go)), 380);
    }

    /// <summary>One path for every dialog's action, so busy and errors are decided in one place.</summary>
    private sealed class Runner
    {
        private readonly SheetLayer layer;
        private readonly Border go;
        private readonly TextBlock error;
        /// <summary>
        /// Set for the duration of one run, so a second tap or Enter press during the await is
        /// dropped instead of starting the work again.
        /// </summary>
        private bool busy;

        public Runner(SheetLayer layer, Border go, TextBlock error)
        {
            this.layer = layer; this.go = go; this.error = error;
        }

        /// <summary>
        /// The error line is hidden first, then the work is awaited. On failure,
        /// CloudMessages.Describe turns the exception into text in the error line. Example: a
        /// double Enter press runs the work once, because the second call returns at the busy
        /// check.
        /// </summary>
        public async void Run(Func<Task> work)
        {
            if (busy) return;
            busy = true;
            go.Opacity = 0.55;
            error.Visibility = Visibility.Collapsed;
            // Close runs only after the work completes, so a failure keeps the sheet and its input
            // for a retry.
            try { await work(); layer.Close(); }
            catch (Exception e) { error.Text = CloudMessages.Describe(e); error.Visibility = Visibility.Visible; }
            finally { busy = false; go.Opacity = 1; }
        }
    }
}
