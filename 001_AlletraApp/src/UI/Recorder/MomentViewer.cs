/*
 * Shows one recorded moment's before and after screenshots on a 16:10 stage, alone or side by side
 * with a draggable divider that clips the after image. The constructor builds the header, stage
 * and footer, wires pointer and key input, then calls Load for the starting index. Step moves
 * through model.Moments and reloads, resetting the divider to the middle but keeping the chosen
 * mode. Show is the one place that turns mode and split into the clip, handle and tags, and it
 * waits until the stage has a width.
 */
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Alletra.App.Theme;
using Windows.Foundation;
using Windows.UI.Text;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Recorder;

/// <summary>Before/Compare/After slider for one recorded moment, with arrow navigation.
/// The chosen view survives moving between moments.</summary>
internal sealed class MomentViewer : Grid
{
    private readonly RecordingLaunchModel model;
    /// <summary>
    /// Position in model.Moments; Step clamps it, so it stays within the list.
    /// </summary>
    private int index;
    /// <summary>
    /// Show matches Before and After exactly; any other string cuts at the split like Compare but
    /// hides the handle and tags.
    /// </summary>
    private string mode = "Compare";
    /// <summary>
    /// Fraction of stage width, from 0 to 1, where the after image starts in Compare mode.
    /// </summary>
    private double split = 0.5;
    private readonly Binder binder = new();
    private readonly TextBlock title = Text("", 16, Semibold);
    private readonly TextBlock subtitle = Text("", 11.5, null, Tokens.SecondaryText);
    private readonly Image before = new() { Stretch = Stretch.UniformToFill };
    private readonly Image after = new() { Stretch = Stretch.UniformToFill };
    private readonly Grid stage = new()
    {
        CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Tokens.Hex(0x1F1F1F)),
    };
    private readonly Grid handle, tags;
    private readonly CheckBox use = new() { Content = "Use this moment" };
    private readonly Border previous, next;

    public MomentViewer(RecordingLaunchModel model, int index, Action done)
    {
        (this.model, this.index) = (model, index);
        Width = 900;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        CornerRadius = new CornerRadius(16);
        Background = Tokens.Window;
        BorderBrush = Tokens.Hairline;
        BorderThickness = new Thickness(1);
        Padding = new Thickness(22);
        Translation = new(0, 0, 40);
        Shadow = new ThemeShadow();
        // The KeyDown handler below only fires while the viewer holds keyboard focus, so it must
        // be focusable.
        IsTabStop = true;

        // The picker reads the current mode through the binder, and Show refreshes the binder so
        // the chips follow any mode change.
        var picker = ChipPicker(binder, new[] { "Before", "Compare", "After" }, s => s, () => mode, v =>
        {
            mode = v;
            Show(true);
        });

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        header.Children.Add(VStack(2, title, subtitle));
        Grid.SetColumn(picker, 1);
        header.Children.Add(picker);

        // Compare stage: after in the clipped right part of the shared rect, plus a draggable divider.
        stage.SizeChanged += (_, e) =>
        {
            // Keeps the stage at 16:10; a width of 856 gives a height of 535. Show runs again
            // because the clip rectangle depends on the size.
            stage.Height = Math.Round(e.NewSize.Width * 10.0 / 16.0);
            Show(false);
        };
        stage.Children.Add(before);
        // After is added over before, so clipping away its left part reveals the before image
        // there.
        stage.Children.Add(after);
        var gripBubble = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = Tokens.White, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Child = Grip(),
            Translation = new(0, 0, 8), Shadow = new ThemeShadow(),
        };
        // The handle ignores hit testing so presses fall through to the stage, which does the
        // dragging. Show offsets it by half its 30 width so its centre sits on the split.
        handle = new Grid
        {
            Width = 30, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false,
            Children =
            {
                new Border { Width = 4, Background = Tokens.White, BorderBrush = Tokens.BlackAt(0.2), BorderThickness = new Thickness(1, 0, 1, 0) },
                gripBubble,
            },
        };
        stage.Children.Add(handle);
        tags = new Grid
        {
            Children = { Tag("Before", HorizontalAlignment.Left), Tag("After", HorizontalAlignment.Right) },
            IsHitTestVisible = false,
        };
        stage.Children.Add(tags);
        stage.Background = new SolidColorBrush(Tokens.Hex(0x1F1F1F));
        // Shared by the pointer handlers below, so a move only drags after a press in Compare
        // mode.
        bool dragging = false;
        stage.PointerPressed += (_, e) =>
        {
            if (mode != "Compare") return;
            dragging = true;
            // Capture keeps move and release events coming when the pointer leaves the stage
            // mid-drag.
            stage.CapturePointer(e.Pointer);
            SplitAt(e.GetCurrentPoint(stage).Position.X);
        };
        stage.PointerMoved += (_, e) =>
        {
            if (dragging) SplitAt(e.GetCurrentPoint(stage).Position.X);
        };
        stage.PointerReleased += (_, _) =>
        {
            dragging = false;
            stage.ReleasePointerCaptures();
        };
        // Capture can end without a release event, for example when focus changes; this stops the
        // drag.
        stage.PointerCaptureLost += (_, _) => dragging = false;

        previous = Arrow("chevron.left", () => Step(-1), "Previous moment (←)");
        next = Arrow("chevron.right", () => Step(1), "Next moment (→)");
        // Uses the field rather than the constructor parameter, so the checkbox writes to
        // whichever moment is shown after stepping.
        use.Checked += (_, _) => model.Moments[this.index].Selected = true;
        use.Unchecked += (_, _) => model.Moments[this.index].Selected = false;

        var footer = new Grid { ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(previous);
        Grid.SetColumn(next, 1);
        footer.Children.Add(next);
        use.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(use, 2);
        footer.Children.Add(use);
        var doneButton = AccentButton("Done", done, 34);
        Grid.SetColumn(doneButton, 3);
        footer.Children.Add(doneButton);

        Children.Add(VStack(16, header, stage, footer));
        KeyDown += (_, e) =>
        {
            switch (e.Key) {
                case Windows.System.VirtualKey.Left: e.Handled = true; Step(-1); break;
                case Windows.System.VirtualKey.Right: e.Handled = true; Step(1); break;
                // Enter closes the viewer the same way the Done button does.
                case Windows.System.VirtualKey.Enter: e.Handled = true; done(); break;
            }
        };
        Load();
    }

    private static Border Tag(string s, HorizontalAlignment a) => new()
    {
        Background = Tokens.BlackAt(0.60), CornerRadius = new CornerRadius(11), Height = 22,
        Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(10),
        HorizontalAlignment = a, VerticalAlignment = VerticalAlignment.Top, Child = Text(s, 10.5, Semibold, Tokens.White),
        IsHitTestVisible = false,
    };

    private static UIElement Grip()
    {
        var left = Icon("chevron.left", 8, Tokens.Fixed(Colors.Black));
        var right = Icon("chevron.right", 8, Tokens.Fixed(Colors.Black));
        left.FontWeight = right.FontWeight = Bold;
        var grip = HStack(2, left, right);
        grip.HorizontalAlignment = HorizontalAlignment.Center;
        return grip;
    }

    private static Border Arrow(string symbol, Action tap, string tip) =>
        Theme.UI.Button(Icon(symbol, 12), tap, rest: Tokens.PrimaryAt(0.08), hover: Tokens.PrimaryAt(0.13),
            radius: 10, height: 34, padding: new Thickness(12, 0, 12, 0), pressedScale: 0.95, tooltip: tip);

    private void Load()
    {
        var moment = model.Moments[index];
        // An empty label falls back to a one-based name, so index 0 shows as Moment 1.
        title.Text = moment.Label.Length > 0 ? moment.Label : $"Moment {index + 1}";
        subtitle.Text = $"Moment {index + 1} of {model.Moments.Count} · click at {Time(moment.Time)}";
        // A missing screenshot file leaves the image empty instead of failing to load.
        before.Source = File.Exists(moment.Before) ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new(moment.Before)) : null;
        after.Source = File.Exists(moment.After) ? new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new(moment.After)) : null;
        // Setting IsChecked raises Checked or Unchecked, which write the same value back to the
        // moment now at index.
        use.IsChecked = moment.Selected;
        // At either end of the list, that arrow is dimmed and stops taking clicks. The clamp in
        // Step also covers key presses.
        previous.Opacity = index == 0 ? 0.4 : 1; previous.IsHitTestVisible = index > 0;
        next.Opacity = index == model.Moments.Count - 1 ? 0.4 : 1;
        next.IsHitTestVisible = index < model.Moments.Count - 1;
        // The divider returns to the middle for each moment, while mode is left as it was.
        split = 0.5;
        Show(animate: false);
    }

    private void Step(int d)
    {
        var target = Math.Clamp(index + d, 0, model.Moments.Count - 1);
        // At either end of the list a step does nothing, with no reload and no animation.
        if (target == index) return;
        index = target;
        Load();
        // The stage starts 18 pixels toward the direction of travel and at 0.4 opacity. It then
        // springs back to zero and fades in, so stepping forward slides in from the right.
        stage.Translation = new(d * 18.0f, 0, 0);
        stage.Opacity = 0.4;
        Motion.Spring(stage, "Translation", System.Numerics.Vector3.Zero, 0.32, 0.86);
        Motion.Fade(stage, 1, 0.18);
    }

    private void SplitAt(double x)
    {
        // Before layout the width is zero, and dividing by it would make split meaningless.
        if (stage.ActualWidth <= 0) return;
        // A press at x=214 on an 856-wide stage gives a split of 0.25. Presses past either edge
        // are clamped to 0 or 1.
        split = Math.Clamp(x / stage.ActualWidth, 0, 1);
        Show(animate: false);
    }

    private void Show(bool animate)
    {
        binder.Refresh();
        double w = stage.ActualWidth, h = stage.ActualHeight;
        if (w <= 0) return;
        // Before puts the cut at the full width, so the after image is clipped to nothing. After
        // puts it at 0, so the after image is fully shown.
        double cut = mode switch { "Before" => w, "After" => 0, _ => w * split };
        // The width and height are floored so the rectangle is never negative or zero-height while
        // the stage height is still unset.
        after.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(cut, 0, Math.Max(0, w - cut), Math.Max(1, h)) };
        handle.Visibility = tags.Visibility = mode == "Compare" ? Visibility.Visible : Visibility.Collapsed;
        handle.Margin = new Thickness(w * split - 15, 0, 0, 0);
        // Only a mode change from the chips animates. Drags and resizes update instantly.
        if (animate) { stage.Opacity = 0.6; Motion.Fade(stage, 1, 0.25); }
    }

    /// <summary>Test hook: select the view mode without simulating chip clicks.</summary>
    public void TestView(string which) { mode = which; Show(animate: false); }
}
