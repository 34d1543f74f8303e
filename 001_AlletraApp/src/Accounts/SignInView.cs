/*
 * Builds all three stage panels once: the email form, the inbox confirmation and the new password.
 * It then switches between them through the mode and stage fields, with Apply recomputing every
 * label, visibility and button state from mode, stage, busy, done and googleWaiting, so each
 * handler changes those fields and then calls Apply. Submit, Forgot, Resend and Google each mark
 * work in flight, call the cloud, then show a notice or shake an error and restore the flags.
 * Cloud and deep-link events are attached on Loaded and detached on Unloaded, and Reveal fades in
 * the elements registered through Arrive on first load.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Theme;
using Alletra.App.UI.Onboarding;

namespace Alletra.App.Accounts;

// The sign-in screen: an animated room behind a form. Email first, a switch between signing in and
// creating an account, Google through the browser, then either a check-your-inbox step or, after a
// reset link, a new password.
internal sealed class SignInView : Grid
{
    /// <summary>
    /// Mode chooses between signing in and creating an account inside the form stage, while Stage
    /// chooses which panel is visible. Start is the public entry choice that the constructor maps
    /// onto these two.
    /// </summary>
    private enum Mode { SignIn, Create }
    private enum Stage { Form, Confirm, NewPassword }
    public enum Start { SignIn, Create, NewPassword }

    private readonly Alletra.Core.Cloud cloud;
    private readonly string? reason;
    private Mode mode = Mode.SignIn;
    private Stage stage = Stage.Form;
    /// <summary>
    /// busy marks a cloud call in flight and blocks Submit, Forgot and Resend. done marks a
    /// successful call and is shown on the buttons. googleWaiting marks a launched browser awaiting
    /// a link or the timeout. formArrived stays false until the form has faded in.
    /// </summary>
    private bool busy, done, revealed, googleWaiting, formArrived;
    private string confirmAddress = "";
    /// <summary>
    /// Seconds left before Resend is allowed again; zero means the button is armed.
    /// </summary>
    private int resendWait;

    private readonly StageView scene;
    private readonly StackPanel form = new()
    {
        Width = 344, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 64, 0, 0),
    };
    private readonly TextBlock headline = Theme.UI.Text("", 28, Theme.UI.Bold),
        subline = Theme.UI.Text("", 13.5, color: Tokens.SecondaryText);
    private readonly StackPanel signInParts = new() { Spacing = 0 },
        confirmParts = new() { Spacing = 14 },
        passwordParts = new() { Spacing = 10 };
    /// <summary>
    /// errorLine and noticeLine belong to the form stage, confirmError and confirmNotice to the
    /// confirm stage, passwordError and passwordSaved to the new-password stage; Shake picks the
    /// error line by the current stage.
    /// </summary>
    private readonly TextBlock errorLine = MessageLine(Kit.C(1, 0.42, 0.44, 1), 10),
        noticeLine = MessageLine(Kit.C(0.30, 0.82, 0.55, 1), 10);
    private readonly GlowField nameField = new("person", "Your name", false),
        emailField = new("envelope", "Email", false),
        passwordField = new("lock", "Password", true),
        newPasswordField = new("lock", "New password (6+ characters)", true);
    private readonly ActionButton primary = new("Sign In"), savePassword = new("Save Password");
    private readonly TextBlock footerLeft = Theme.UI.Text("", 11.5, color: Tokens.TertiaryText);
    private readonly Border forgot = new() { Background = Tokens.Clear }, googleButton;
    private readonly Border modeSignIn, modeCreate;
    private readonly TextBlock modeSignInText = Theme.UI.Text("Sign in", 12.5, Theme.UI.Semibold),
        modeCreateText = Theme.UI.Text("Create account", 12.5, Theme.UI.Semibold);
    private readonly TextBlock resendLabel = Theme.UI.Text("Send again", 12.5, Theme.UI.Semibold);
    private readonly Border resendButton = new();
    private readonly TextBlock confirmError = MessageLine(Kit.C(1, 0.42, 0.44, 1)),
        confirmNotice = MessageLine(Kit.C(0.30, 0.82, 0.55, 1)),
        passwordSaved = MessageLine(Kit.C(0.30, 0.82, 0.55, 1), text: "Password saved. Use it next time you sign in."),
        passwordError = MessageLine(Kit.C(1, 0.42, 0.44, 1));
    /// <summary>
    /// Elements hidden at opacity 0 by Arrive, faded in by Reveal in the order they were added,
    /// which sets their stagger.
    /// </summary>
    private readonly List<FrameworkElement> arrivals = [];
    /// <summary>
    /// Applied to the whole form as its render transform in BuildForm; Shake drives its X offset.
    /// </summary>
    private readonly TranslateTransform shake = new();
    /// <summary>
    /// Handlers are kept in fields so Unloaded removes the same delegate instances Loaded added; a
    /// fresh lambda there would not match and the subscription would stay.
    /// </summary>
    private readonly Action<bool> signedIn;
    private readonly Action<bool> linkSignedIn;
    private readonly Action<string> linkFailed;

    public event Action? Finished;

    /// <summary>True on the new-password step, which stays until the password is saved.</summary>
    public bool SettingPassword => stage == Stage.NewPassword;

    /// <summary>
    /// A non-null reason replaces the form-stage subline in both modes; start only presets mode or
    /// stage before the first Apply.
    /// </summary>
    public SignInView(Alletra.Core.Cloud cloud, string? reason = null, Start start = Start.SignIn)
    {
        this.cloud = cloud;
        this.reason = reason;
        Background = Tokens.Window;
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(454) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The scene spans both columns so the room fills the whole window behind the form, and it
        // ignores hit testing so taps pass through to the form in the star column.
        scene = new StageView((ds, w, h, t) => SignInShowcase.Draw(ds, w, h, t, Kit.ReduceMotion), 60) { IsHitTestVisible = false };
        Grid.SetColumnSpan(scene, 2);
        Children.Add(scene);

        googleButton = GoogleButton();
        modeSignIn = ModeButton(modeSignInText, Mode.SignIn);
        modeCreate = ModeButton(modeCreateText, Mode.Create);

        BuildForm();
        Grid.SetColumn(form, 1);
        Children.Add(form);

        // Start.SignIn keeps the field defaults; the first Apply runs without animation so the
        // initial headline does not play its change animation.
        if (start == Start.Create) mode = Mode.Create;
        if (start == Start.NewPassword) stage = Stage.NewPassword;
        Apply(animate: false);

        // signedIn ignores a false signal. linkSignedIn moves to the new-password stage only for a
        // reset link. linkFailed clears both busy and googleWaiting before shaking the message.
        signedIn = now => { if (now) Done(); };
        linkSignedIn = reset => { googleWaiting = false; if (reset) { stage = Stage.NewPassword; Apply(animate: true); } };
        linkFailed = message => { googleWaiting = false; busy = false; Shake(message); Apply(animate: false); };
        // Loaded can fire again if the view is reattached; the subscriptions are added each time,
        // while Reveal returns early after its first run.
        Loaded += (_, _) =>
        {
            cloud.SignInChanged += signedIn;
            DeepLinks.SignedInByLink += linkSignedIn;
            DeepLinks.LinkFailed += linkFailed;
            Reveal();
        };
        Unloaded += (_, _) =>
        {
            cloud.SignInChanged -= signedIn;
            DeepLinks.SignedInByLink -= linkSignedIn;
            DeepLinks.LinkFailed -= linkFailed;
        };
    }

    /// <summary>
    /// Message lines start collapsed; they only show once a handler or Shake sets text and makes
    /// them visible.
    /// </summary>
    private static TextBlock MessageLine(Windows.UI.Color color, double top = 0, string text = "") => new()
    {
        FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(color),
        FontFamily = Tokens.Font, Visibility = Visibility.Collapsed, Margin = new(0, top, 0, 0), Text = text,
    };

    // The room plays first and the form arrives over it a moment later, one element at a time. On the
    // test clock, and under reduced motion, everything appears at once.
    private void Reveal()
    {
        // Reveal plays only once, even though Loaded may fire more than once.
        if (revealed) return;
        revealed = true;
        if (Kit.ReduceMotion || Kit.TestClock is not null)
        {
            formArrived = true;
            foreach (var element in arrivals) element.Opacity = 1;
            form.Opacity = 1;
            FocusFirst();
            return;
        }
        // The form waits 2750 ms so the room plays alone first. Element i gets a fade delay of i ×
        // 0.025 and a slide delay of i × 0.05, so the fourth element (i = 3) waits 0.075 and 0.15.
        // Focus follows 400 ms later, after the early elements are in place.
        Kit.After(DispatcherQueue, 2750, () =>
        {
            formArrived = true;
            form.Opacity = 1;
            for (var i = 0; i < arrivals.Count; i++)
            {
                var element = arrivals[i];
                Theme.Motion.Fade(element, 1, 0.15, i * 0.025);
                Theme.Motion.Enter(element, new(0, 10, 0), 0.60, 0.85, i * 0.05);
            }
            Kit.After(DispatcherQueue, 400, FocusFirst);
        });
    }

    /// <summary>
    /// Returns the element so a control can be registered for the arrival fade inline while it is
    /// being added.
    /// </summary>
    private T Arrive<T>(T element) where T : FrameworkElement { element.Opacity = 0; arrivals.Add(element); return element; }

    /// <summary>
    /// The confirm stage has no field, so nothing takes focus there; in the form stage focus goes
    /// to the first visible field of the mode.
    /// </summary>
    private void FocusFirst()
    {
        if (stage == Stage.NewPassword) { newPasswordField.Focus(); return; }
        if (stage != Stage.Form) return;
        (mode == Mode.Create ? nameField : emailField).Focus();
    }

    // ---- Building ----

    private void BuildForm()
    {
        // Setting the transform on the form makes Shake move every panel together, whichever stage
        // is showing.
        form.RenderTransform = shake;
        form.Children.Add(Arrive(new Border
        {
            Height = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 22), Child = Lockup(),
        }));

        headline.Margin = new(0);                    // the icon above already separates them
        form.Children.Add(Arrive(headline));
        subline.TextWrapping = TextWrapping.Wrap;
        subline.Margin = new(0, 6, 0, 0);
        form.Children.Add(Arrive(subline));

        // Two equal columns give both mode buttons the same width; modeCreate is placed in column
        // 1 after construction because the attached column cannot be set inside the initializer.
        var modes = new Border { CornerRadius = new(11), Padding = new(3), Background = Tokens.Field, Margin = new(0, 24, 0, 0),
            Child = new Grid { ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() }, Children = { modeSignIn } } };
        Grid.SetColumn(modeCreate, 1);
        ((Grid)modes.Child).Children.Add(modeCreate);
        // The mode switch, Google button and divider live inside signInParts, so they hide with
        // the rest of the form on the other stages.
        signInParts.Children.Add(Arrive(modes));

        googleButton.Margin = new(0, 16, 0, 0);
        signInParts.Children.Add(Arrive(googleButton));

        var divider = new Grid { Margin = new(0, 18, 0, 18), ColumnSpacing = 10, ColumnDefinitions =
        {
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            new ColumnDefinition { Width = GridLength.Auto },
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
        } };
        divider.Children.Add(new Border { Height = 1, Background = Tokens.Hairline, VerticalAlignment = VerticalAlignment.Center });
        var or = Theme.UI.Text("or with email", 11.5, color: Tokens.TertiaryText);
        Grid.SetColumn(or, 1);
        divider.Children.Add(or);
        var rightRule = new Border { Height = 1, Background = Tokens.Hairline, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(rightRule, 2);
        divider.Children.Add(rightRule);
        signInParts.Children.Add(Arrive(divider));

        // The name field is always in the stack; Apply collapses it in sign-in mode.
        var fields = Theme.UI.VStack(10, nameField, emailField, passwordField);
        signInParts.Children.Add(Arrive(fields));
        // The message lines skip Arrive; they stay collapsed until a message appears, so they need
        // no fade.
        signInParts.Children.Add(errorLine);
        signInParts.Children.Add(noticeLine);

        primary.Margin = new(0, 16, 0, 0);
        primary.Invoked += Submit;
        signInParts.Children.Add(Arrive(primary));
        // forgot and footerLeft share one grid cell; Apply shows only the one that suits the
        // current mode.
        var underButton = new Grid { Margin = new(0, 12, 0, 0) };
        var forgotLabel = Theme.UI.Text("Forgot password?", 11.5, color: Tokens.AccentText);
        forgot.Child = forgotLabel;
        forgot.HorizontalAlignment = HorizontalAlignment.Left;
        forgot.Tapped += (_, _) => Forgot();
        footerLeft.HorizontalAlignment = HorizontalAlignment.Left;
        underButton.Children.Add(forgot);
        underButton.Children.Add(footerLeft);
        signInParts.Children.Add(Arrive(underButton));
        form.Children.Add(signInParts);

        // Confirm: waiting for the link in the email.
        var mark = new Border { Width = 64, Height = 64, CornerRadius = new(32), Background = Tokens.AccentAt(0.14),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 22, 0, 0),
            Child = Theme.UI.Icon("envelope.badge", 26, Tokens.AccentBrush) };
        ((Alletra.App.Theme.VectorIcon)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
        ((Alletra.App.Theme.VectorIcon)mark.Child).VerticalAlignment = VerticalAlignment.Center;
        confirmParts.Children.Add(mark);
        confirmParts.Children.Add(Theme.UI.Text("No email? Check spam, or send it again.", 12.5, color: Tokens.SecondaryText));
        resendButton.Child = resendLabel;
        resendButton.CornerRadius = new(10);
        resendButton.Padding = new(18, 0, 18, 0);
        resendButton.Height = 36;
        resendLabel.VerticalAlignment = VerticalAlignment.Center;
        Theme.Motion.Pressable(resendButton, 0.96);
        resendButton.Tapped += (_, _) => Resend();
        // A bare mailto: URI with no recipient asks the system to open the default mail app.
        var openMail = Theme.UI.AccentButton("Open Mail", () => ExternalLinks.LaunchAsync(new Uri("mailto:")), 36);
        confirmParts.Children.Add(Theme.UI.HStack(10, openMail, resendButton));
        confirmParts.Children.Add(confirmNotice);
        confirmParts.Children.Add(confirmError);
        var different = Theme.UI.Text("Use a different email", 12, color: Tokens.AccentText);
        // Going back keeps the typed email, and confirmAddress stays as it was until the next
        // account creation.
        different.Tapped += (_, _) => { stage = Stage.Form; ClearMessages(); Apply(animate: true); emailField.Focus(); };
        confirmParts.Children.Add(different);
        confirmParts.Children.Add(Theme.UI.Text(
            "Opened the link already? Sign in with your email and password.", 11.5, color: Tokens.TertiaryText));
        form.Children.Add(confirmParts);

        // New password, after a reset link was opened.
        newPasswordField.Margin = new(0, 24, 0, 0);
        passwordParts.Children.Add(newPasswordField);
        passwordParts.Children.Add(passwordError);
        passwordParts.Children.Add(passwordSaved);
        // Both buttons and every field's Submitted event go through Submit, which branches on the
        // stage.
        savePassword.Invoked += Submit;
        savePassword.Margin = new(0, 6, 0, 0);
        passwordParts.Children.Add(savePassword);
        form.Children.Add(passwordParts);

        foreach (var field in new[] { nameField, emailField, passwordField, newPasswordField })
        {
            // Each edit recomputes whether the buttons are enabled and hides a visible error, so
            // an old message does not outlive the input it was about; notices are left as they
            // are.
            field.Changed += () =>
            {
                primary.Enabled = savePassword.Enabled = CanSubmit;
                foreach (var message in new[] { errorLine, passwordError })
                    if (message.Visibility == Visibility.Visible) { message.Visibility = Visibility.Collapsed; message.Text = ""; }
            };
            field.Submitted += Submit;
        }
    }

    /// <summary>
    /// The ink colour depends on Tokens.IsDark, so the lockup redraws on every token change and
    /// unsubscribes on Unloaded. With m = 26 the word starts at x = 35 and centres on y = 12.
    /// </summary>
    private static FrameworkElement Lockup()
    {
        var host = new StageView((ds, w, _, _) =>
        {
            const float m = 26;
            var ink = Tokens.IsDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
            AlletraLogo.Draw(ds, new(0, 0, m, m), ink, Tokens.IsDark ? Microsoft.UI.Colors.Black : Microsoft.UI.Colors.White);
            using var format = new Microsoft.Graphics.Canvas.Text.CanvasTextFormat
            {
                FontFamily = "Segoe UI Variable Display", FontSize = m * 0.98f, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                VerticalAlignment = Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Center,
                WordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap,
            };
            ds.DrawText("alletra", m + 9, m / 2 - 1, ink, format);
        }, 0) { Width = 120, Height = 26 };
        Tokens.Changed += host.Redraw;
        host.Unloaded += (_, _) => Tokens.Changed -= host.Redraw;
        return host;
    }

    /// <summary>
    /// Tapping the mode already active returns early, so messages and focus are left alone.
    /// </summary>
    private Border ModeButton(TextBlock label, Mode m)
    {
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        var button = new Border
        {
            Height = 30, CornerRadius = new(8), Background = Tokens.Clear, Child = label,
        };
        button.Tapped += (_, _) =>
        {
            // A real switch clears messages before Apply, so an error from one mode does not show
            // in the other.
            if (mode == m) return;
            mode = m;
            ClearMessages();
            Apply(animate: true);
            (m == Mode.Create ? nameField : emailField).Focus();
        };
        return button;
    }

    // The company's brand mark drawn by hand. Nothing about sign-in is ours to recolour, and the
    // brand mark is made of the brand's own colours on a white card.
    private Border GoogleButton()
    {
        // The mark is drawn in a 16 × 16 grid around the centre (8, 8) with radius 6.4 from
        // ArcPoint. Each Segment draws a clockwise arc between two angles, and the rectangle forms
        // the bar on the right at mid height.
        var g = new Grid { Width = 16, Height = 16 };
        void Segment(double from, double to, Windows.UI.Color color)
        {
            var a = ArcPoint(from);
            var b = ArcPoint(to);
            g.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(color), StrokeThickness = 3.2,
                Data = new Microsoft.UI.Xaml.Media.PathGeometry { Figures =
                {
                    new Microsoft.UI.Xaml.Media.PathFigure
                    {
                        StartPoint = a,
                        Segments = { new Microsoft.UI.Xaml.Media.ArcSegment
                        {
                            // IsLargeArc is true only for spans over 180°. For -40 to 45 the span
                            // is (85 + 360) % 360 = 85, so the small arc is drawn; the modulo
                            // keeps spans that cross zero positive.
                            Point = b, Size = new(6.4, 6.4), SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
                            IsLargeArc = ((to - from + 360) % 360) > 180,
                        } },
                    },
                } },
            });
        }
        Segment(-40, 45, Kit.C(0.26, 0.52, 0.96, 1));
        Segment(45, 140, Kit.C(0.20, 0.66, 0.33, 1));
        Segment(140, 215, Kit.C(0.98, 0.74, 0.02, 1));
        Segment(215, 320, Kit.C(0.92, 0.26, 0.21, 1));
        g.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 7.5, Height = 3.2, Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Kit.C(0.26, 0.52, 0.96, 1)),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 0.8, 0) });

        var label = new TextBlock
        {
            Text = "Continue with Google", FontSize = 13.5, FontWeight = Theme.UI.Semibold,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Kit.Gray(0.10)), FontFamily = Alletra.App.Theme.Tokens.Font,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var content = Theme.UI.HStack(10, g, label);
        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        var fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(Kit.A(Microsoft.UI.Colors.White, 0.94));
        var button = new Border
        {
            Height = 42, CornerRadius = new(11), Background = fill,
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Kit.A(Microsoft.UI.Colors.Black, 0.08)),
            BorderThickness = new(1), Child = content,
        };
        // Hovering raises the fill to full white, and leaving restores the 0.94 alpha fill.
        Theme.Motion.Hover(button, () => fill.Color = Microsoft.UI.Colors.White, () => fill.Color = Kit.A(Microsoft.UI.Colors.White, 0.94));
        Theme.Motion.Pressable(button, 0.98);
        button.Tapped += (_, _) => Google();
        return button;
    }

    /// <summary>
    /// Angles are counted from the +x axis, and screen y grows downward, so rising angles turn
    /// clockwise. 0° gives (14.4, 8) and 90° gives (8, 14.4), below the centre.
    /// </summary>
    private static Windows.Foundation.Point ArcPoint(double deg) => new(8 + 6.4 * Math.Cos(deg * Math.PI / 180), 8 + 6.4 * Math.Sin(deg * Math.PI / 180));

    // ---- State ----

    private string Email => emailField.Text.Trim();
    private static readonly System.Text.RegularExpressions.Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private bool EmailLooksRight => EmailPattern.IsMatch(Email);
    /// <summary>
    /// The new-password stage checks only a length of at least 6, counted untrimmed. Every other
    /// stage needs a valid email and a password of at least 6, plus a non-blank trimmed name in
    /// Create mode.
    /// </summary>
    private bool CanSubmit
    {
        get
        {
            if (stage == Stage.NewPassword) return newPasswordField.Text.Length >= 6;
            return EmailLooksRight && passwordField.Text.Length >= 6 && (mode == Mode.SignIn || nameField.Text.Trim().Length > 0);
        }
    }

    /// <summary>
    /// passwordSaved is not in this list; Submit hides and shows it itself around the save.
    /// </summary>
    private void ClearMessages()
    {
        foreach (var line in new[] { errorLine, noticeLine, confirmError, confirmNotice, passwordError })
        { line.Text = ""; line.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Apply sets every piece from scratch, so callers can change any flag and call it again. The
    /// headline animates only when animate is true and its text actually changes.
    /// </summary>
    private void Apply(bool animate)
    {
        var title = stage switch { Stage.Confirm => "Check your inbox", Stage.NewPassword => "Choose a new password", _ => mode == Mode.SignIn ? "Welcome back" : "Create your free account" };
        // The create-mode lede reads the welcome credits from the Free plan's catalog numbers, so
        // it follows that value rather than a fixed count.
        var lede = stage switch
        {
            Stage.Confirm => "We sent a link to " + confirmAddress + ". Open it on this PC and you're in.",
            Stage.NewPassword => "You're signed in. Pick a new password for next time.",
            _ => reason ?? (mode == Mode.SignIn ? "Pick up where you left off. Your projects stay on your PC."
                : $"Unlimited videos, a Launch Film to try and {Alletra.Core.PlanCatalog.Numbers(Alletra.Core.Plan.Free).WelcomeCredits} AI credits. Free, no card."),
        };
        if (headline.Text != title && animate)
        {
            headline.Opacity = 0;
            Theme.Motion.Fade(headline, 1, 0.25);
            Theme.Motion.Enter(headline, new(0, 12, 0), 0.50, 0.85);
        }
        headline.Text = title;
        subline.Text = lede;

        signInParts.Visibility = stage == Stage.Form ? Visibility.Visible : Visibility.Collapsed;
        confirmParts.Visibility = stage == Stage.Confirm ? Visibility.Visible : Visibility.Collapsed;
        passwordParts.Visibility = stage == Stage.NewPassword ? Visibility.Visible : Visibility.Collapsed;
        nameField.Visibility = mode == Mode.Create ? Visibility.Visible : Visibility.Collapsed;
        passwordField.SetPlaceholder(mode == Mode.Create ? "Password (6+ characters)" : "Password");
        primary.Title = mode == Mode.SignIn ? "Sign In" : "Create Free Account";
        forgot.Visibility = mode == Mode.SignIn ? Visibility.Visible : Visibility.Collapsed;
        footerLeft.Text = mode == Mode.SignIn ? "" : "Free forever. No card needed.";
        footerLeft.Visibility = mode == Mode.Create ? Visibility.Visible : Visibility.Collapsed;

        PaintMode(modeSignIn, modeSignInText, mode == Mode.SignIn);
        PaintMode(modeCreate, modeCreateText, mode == Mode.Create);
        primary.Enabled = savePassword.Enabled = CanSubmit;
        primary.Busy = savePassword.Busy = busy;
        primary.Done = savePassword.Done = done;
        // Until the form has arrived, opacity is left to the arrival fade; setting it here earlier
        // would show the Google button before the others.
        if (formArrived) googleButton.Opacity = busy || googleWaiting ? 0.6 : 1;
        googleButton.IsHitTestVisible = !busy && !googleWaiting;
        PaintResend();
    }

    private static void PaintMode(Border b, TextBlock label, bool on)
    {
        b.Background = on ? Tokens.Raised : Tokens.Clear;
        label.Foreground = on ? Tokens.Primary : Tokens.SecondaryText;
    }

    /// <summary>
    /// Resend is armed only when the countdown is at zero and no call is running; otherwise it dims
    /// and ignores taps.
    /// </summary>
    private void PaintResend()
    {
        resendLabel.Text = resendWait > 0 ? $"Send again in {resendWait}s" : "Send again";
        var armed = resendWait == 0 && !busy;
        resendButton.Background = Tokens.PrimaryAt(armed ? 0.09 : 0.05);
        resendLabel.Foreground = armed ? Tokens.Primary : Tokens.SecondaryText;
        resendButton.IsHitTestVisible = armed;
    }

    /// <summary>
    /// A null message only shakes the form. The offset is 7 · sin(4πt) · (1 − 0.4t) over 0.42 s,
    /// two full swings decaying to 4.2 px. At t = 0.125 the offset is 7 × 1 × 0.95 = 6.65. The
    /// callback returns false once t reaches 1, after setting X back to 0.
    /// </summary>
    private void Shake(string? message)
    {
        if (message is not null)
        {
            var target = stage == Stage.Confirm ? confirmError : stage == Stage.NewPassword ? passwordError : errorLine;
            target.Text = message; target.Visibility = Visibility.Visible;
            noticeLine.Visibility = Visibility.Collapsed;
        }
        var started = DateTime.UtcNow;
        Kit.Every(DispatcherQueue, 16, () =>
        {
            var t = (DateTime.UtcNow - started).TotalSeconds / 0.42;
            if (t >= 1) { shake.X = 0; return false; }
            shake.X = 7 * Math.Sin(t * Math.PI * 4) * (1 - t * 0.4);
            return true;
        });
    }

    // ---- The form ----

    private async void Submit()
    {
        // The busy guard stops a second press or Enter from starting another call while one is in
        // flight.
        if (busy) return;
        if (!CanSubmit)
        {
            // A malformed email in the form stage is reported first, then a short password; any
            // other failure just shakes.
            if (stage == Stage.Form && emailField.Text.Length > 0 && !EmailLooksRight) { emailField.Invalid = true; Shake("That email doesn't look right."); }
            else if (passwordField.Text.Length is > 0 and < 6) { passwordField.Invalid = true; Shake("Passwords need at least 6 characters."); }
            else Shake(null);
            return;
        }
        // The done check keeps a saved password from being sent again. RunAsync sets done only on
        // success, and then the saved line shows and Finished is raised.
        if (stage == Stage.NewPassword)
        {
            if (done) return;
            passwordSaved.Visibility = Visibility.Collapsed;
            await RunAsync(() => cloud.SetPasswordAsync(newPasswordField.Text));
            if (done) { passwordSaved.Visibility = Visibility.Visible; Finished?.Invoke(); }
            return;
        }
        // The trimmed address is captured before any await, so confirmAddress records what was
        // actually sent even if the field is edited meanwhile.
        var address = Email;
        busy = true;
        ClearMessages();
        Apply(animate: false);
        try
        {
            if (mode == Mode.Create)
            {
                // SignUpAsync reports whether a session began at once; if not, the account waits
                // on the emailed link.
                var signedInNow = await cloud.SignUpAsync(nameField.Text, address, passwordField.Text);
                if (signedInNow) { done = true; Apply(animate: false); return; }
                // Not signed in yet: show where the confirmation link went.
                confirmAddress = address;
                stage = Stage.Confirm;
                Apply(animate: true);
                // Starting the countdown here holds Resend for 30 seconds after the first email.
                StartResendCountdown();
            }
            else
            {
                await cloud.SignInAsync(address, passwordField.Text);
                done = true; Apply(animate: false);
            }
        }
        catch (Exception ex)
        {
            var message = Alletra.Core.CloudMessages.Describe(ex);
            Shake(message);
            // When the described error contains "Sign in instead", the view flips to sign-in mode
            // and keeps the typed email and password so the user can press again.
            if (mode == Mode.Create && message.Contains("Sign in instead"))
            { mode = Mode.SignIn; Apply(animate: true); passwordField.Focus(); }
        }
        finally { busy = false; Apply(animate: false); }
    }

    /// <summary>
    /// Shared wrapper for a single cloud call: it marks busy, sets done only when the work
    /// finishes, and shakes the described error otherwise.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        busy = true;
        ClearMessages();
        Apply(animate: false);
        try { await work(); done = true; Apply(animate: false); }
        catch (Exception ex) { Shake(Alletra.Core.CloudMessages.Describe(ex)); }
        finally { busy = false; Apply(animate: false); }
    }

    /// <summary>
    /// The reset needs a valid email already typed in the form; the same trimmed Email is sent and
    /// shown in the notice.
    /// </summary>
    private async void Forgot()
    {
        if (busy) return;
        if (!EmailLooksRight)
        {
            emailField.Focus();
            Shake("Type your email above first, then choose Forgot password.");
            return;
        }
        busy = true;
        ClearMessages();
        Apply(animate: false);
        try
        {
            await cloud.SendPasswordResetAsync(Email);
            noticeLine.Text = "We sent a reset link to " + Email + ". Open it on this PC to choose a new password.";
            noticeLine.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Shake(Alletra.Core.CloudMessages.Describe(ex)); }
        finally { busy = false; Apply(animate: false); }
    }

    /// <summary>
    /// Resends to confirmAddress, not the current field text, and restarts the 30-second countdown
    /// only on success.
    /// </summary>
    private async void Resend()
    {
        if (busy || resendWait > 0) return;
        busy = true;
        ClearMessages();
        Apply(animate: false);
        try
        {
            await cloud.ResendConfirmationAsync(confirmAddress);
            confirmNotice.Text = "Sent again.";
            confirmNotice.Visibility = Visibility.Visible;
            StartResendCountdown();
        }
        catch (Exception ex)
        {
            confirmError.Text = Alletra.Core.CloudMessages.Describe(ex);
            confirmError.Visibility = Visibility.Visible;
        }
        finally { busy = false; Apply(animate: false); }
    }

    /// <summary>
    /// Each tick lowers resendWait by one, never below 0, and repaints; ticking stops at zero or
    /// once the view is no longer loaded.
    /// </summary>
    private void StartResendCountdown()
    {
        resendWait = 30;
        PaintResend();
        Kit.Every(DispatcherQueue, 1000, () =>
        {
            resendWait = Math.Max(0, resendWait - 1);
            PaintResend();
            return resendWait > 0 && IsLoaded;
        });
    }

    /// <summary>
    /// Opening the browser only starts the flow; completion arrives through the SignInChanged or
    /// deep-link events. A 180000 ms (3 minute) timer restores the button if still waiting, and
    /// does nothing if an event has already cleared googleWaiting.
    /// </summary>
    private async void Google()
    {
        if (busy || googleWaiting) return;
        googleWaiting = true;
        ClearMessages();
        Apply(animate: false);
        try
        {
            if (!await ExternalLinks.LaunchAsync(cloud.GoogleSignInUrl()))
            { googleWaiting = false; Shake("Couldn't open your browser. Try again."); Apply(animate: false); return; }
            noticeLine.Text = "Finish signing in with Google in your browser. Alletra carries on from there.";
            noticeLine.Visibility = Visibility.Visible;
            Kit.After(DispatcherQueue, 180000, () =>
            { if (googleWaiting) { googleWaiting = false; noticeLine.Visibility = Visibility.Collapsed; Apply(animate: false); } });
        }
        catch (Exception ex)
        { googleWaiting = false; Shake(Alletra.Core.CloudMessages.Describe(ex)); }
        Apply(animate: false);
    }

    /// <summary>
    /// Called from SignInChanged(true) and clears googleWaiting, so the Google timeout later finds
    /// nothing to undo.
    /// </summary>
    private void Done()
    {
        googleWaiting = false;
        if (stage == Stage.NewPassword) return;             // they stay to set a password
        done = true;
        Apply(animate: false);
    }

    // ---- Deterministic for tests ----

    public void TestFill(string? name, string? email, string? password)
    {
        // Each non-null argument overwrites its field; the password goes to whichever password
        // field the current stage uses.
        if (name is not null) nameField.Text = name;
        if (email is not null) emailField.Text = email;
        if (password is not null)
        { if (stage == Stage.NewPassword) newPasswordField.Text = password; else passwordField.Text = password; }
        Apply(animate: false);
    }
    /// <summary>
    /// Parses mode and stage case-insensitively, so "create" selects Create; TestMode also returns
    /// to the form stage and clears messages.
    /// </summary>
    public void TestMode(string m) { mode = Enum.Parse<Mode>(m, true); stage = Stage.Form; ClearMessages(); Apply(animate: true); }
    public void TestSubmit() => Submit();
    public void TestGoogle() => Google();
    public void TestForgot() => Forgot();
    /// <summary>
    /// confirmAddress comes from the email field when it has text, otherwise from a fixed fallback,
    /// so the confirm lede is never blank.
    /// </summary>
    public void TestStage(string s) { stage = Enum.Parse<Stage>(s, true); confirmAddress = Email.Length > 0 ? Email : "sam@example.com"; Apply(animate: true); }
    /// <summary>
    /// The three error lines are joined because usually only the current stage's line holds text.
    /// </summary>
    public string TestState() => $"stage={stage} mode={mode} busy={busy} done={done} error='{errorLine.Text}{confirmError.Text}{passwordError.Text}' notice='{noticeLine.Text}{confirmNotice.Text}' canSubmit={CanSubmit} primary='{primary.Title}'";
}
