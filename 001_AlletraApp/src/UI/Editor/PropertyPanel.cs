/*
 * Builds pieces of the editor's overlay layer: sheets placed over the window by an OverlayHost, a
 * short-lived toast, a banner driven by the shared Billing state, and a gallery of scene tiles
 * with live hover previews. The sheet and toast use weak dispatcher timers so an animation can
 * finish before the sheet is removed or the toast fades. The banner listens to Billing only while
 * it is loaded and moves each refresh onto its own dispatcher. The gallery builds one tile per
 * LaunchTemplate value using the static Look, and each tile renders its preview through the
 * model's preview service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Alletra.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Alletra.App.Editor;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.DirectX;
using Alletra.App.Theme;
using static Alletra.App.Theme.Tokens;
using static Alletra.App.Theme.UI;

namespace Alletra.App.UI.Editor;

/// <summary>A sheet presented over the window by the overlay host: it fades the scrim in,
/// springs the card into place and conducts both on close. Modal sheets (export) own the
/// scene gesture; the rest collapse on an outside click.</summary>
sealed class Sheet : Grid
{
    readonly OverlayHost host;
    readonly Border card, scrimLayer;
    /// <summary>
    /// Invoked only after the sheet has been removed from the host, once the close animation has
    /// had time to play.
    /// </summary>
    readonly Action? onClose;
    public bool Modal { get; }
    /// <summary>
    /// Set by the first Close so that repeated calls do not restart the fades or queue a second
    /// removal.
    /// </summary>
    bool closing;

    public Sheet(OverlayHost host, FrameworkElement content, double width, double? top,
                 bool modal, double scrim, Action? onClose)
    {
        this.host = host;
        this.onClose = onClose;
        Modal = modal;
        // The scrim starts fully transparent, and Show fades it to full opacity.
        scrimLayer = new Border { Background = BlackAt(scrim), Opacity = 0 };
        // A modal sheet ignores taps on the scrim, but the tap is marked handled either way so it
        // goes no further.
        scrimLayer.Tapped += (_, e) => { if (!modal) Close(); e.Handled = true; };
        // With a top value the card is pinned to the top at that margin. With null it is centred
        // vertically with a zero margin.
        card = new Border
        {
            Width = width, Background = Tokens.Panel, BorderBrush = PrimaryAt(0.1),
            BorderThickness = new(1), CornerRadius = new(14), Child = content,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = top is { } ? VerticalAlignment.Top : VerticalAlignment.Center,
            Margin = new(0, top ?? 0, 0, 0), Shadow = new ThemeShadow(),
            Translation = new(0, 0, 40)
        };
        // Taps inside the card are marked handled so they do not travel up past the sheet.
        card.Tapped += (_, e) => e.Handled = true;
        // The scrim is added first so the card draws above it.
        Children.Add(scrimLayer);
        Children.Add(card);
    }

    public void Show()
    {
        Motion.Fade(scrimLayer, 1, 0.18);
        // The enter animation is hooked to Loaded, so it only plays if Show is called before the
        // card raises its Loaded event.
        card.Loaded += (_, _) => Motion.Enter(card, new(0, -10, 40), 0.35, 0.86, 0, 0.98);
    }

    public void Close()
    {
        if (closing) return;
        closing = true;
        Motion.Fade(scrimLayer, 0, 0.14);
        Motion.Fade(card, 0, 0.14);
        Motion.Scale(card, 0.98, 0.2, 0.9);
        // The removal waits 160 ms, which is just after the 140 ms fades end and while the 200 ms
        // scale is still settling. The host removes the sheet, then onClose runs.
        var t = UiTimers.CreateWeakTimer(DispatcherQueue);
        t.Interval = TimeSpan.FromMilliseconds(160); t.IsRepeating = false;
        t.Tick += (_, _) => { host.Remove(this); onClose?.Invoke(); };
        t.Start();
    }
}

sealed class Toast : Grid
{
    readonly Border pill;
    readonly TextBlock text;
    UiTimer? hide;

    public Toast()
    {
        // The toast never takes hit testing, so clicks pass through to the content beneath it.
        IsHitTestVisible = false;
        text = Text("", 12, Semibold);
        // The pill starts hidden and 12 px above its resting place. Show springs it down to a Y of
        // 0.
        pill = new Border
        {
            Child = text,
            Padding = new(14, 8, 14, 8), CornerRadius = new(16),
            Background = Tokens.Panel, BorderBrush = PrimaryAt(0.1), BorderThickness = new(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 104, 0, 0),
            Opacity = 0, Shadow = new ThemeShadow(), Translation = new(0, -12, 24)
        };
        Children.Add(pill);
    }

    /// <summary>
    /// Each call reuses the one timer and restarts its 1.6 s countdown, so a quick second message
    /// stays up 1.6 s after it arrives.
    /// </summary>
    public void Show(string message)
    {
        text.Text = message;
        Motion.Spring(pill, "Translation", new System.Numerics.Vector3(0, 0, 24), 0.35, 0.8);
        Motion.Fade(pill, 1, 0.15);
        hide ??= UiTimers.CreateWeakTimer(DispatcherQueue);
        hide.Stop();
        hide.Interval = TimeSpan.FromSeconds(1.6);
        hide.IsRepeating = false;
        // Removing the handler before adding it keeps exactly one OnHide attached, however many
        // times Show runs.
        hide.Tick -= OnHide;
        hide.Tick += OnHide;
        hide.Start();
    }

    /// <summary>
    /// Reverses Show: the pill springs back to -12 and fades out. The text is left in place for the
    /// next message.
    /// </summary>
    void OnHide(UiTimer t, object o)
    {
        Motion.Spring(pill, "Translation", new System.Numerics.Vector3(0, -12, 24), 0.35, 0.9);
        Motion.Fade(pill, 0, 0.2);
    }
}

/// <summary>The recording button reached its free cap: the one moment a maker could be cross so it
/// finally teaches the policy instead of just blocking, and says what the recording is worth.</summary>
sealed class RecordingCapBanner : Grid
{
    readonly string project;
    readonly Billing billing = Billing.Shared;
    bool shown;

    public RecordingCapBanner(string project)
    {
        this.project = project;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new(0, 62, 0, 0);
        Visibility = Visibility.Collapsed;
        Opacity = 0;
        CornerRadius = new(14);
        Padding = new(10, 8, 8, 8);
        Background = Tokens.Panel;
        BorderBrush = PrimaryAt(0.1);
        BorderThickness = new(1);
        // The banner subscribes only while it is loaded. Calling Refresh on load picks up any
        // billing change that happened while it was unloaded.
        Loaded += (_, _) => { billing.Changed += Changed; Refresh(); };
        Unloaded += (_, _) => billing.Changed -= Changed;
    }

    /// <summary>
    /// Refresh is queued on the banner's dispatcher rather than run inline. If there is no
    /// dispatcher, the refresh is skipped.
    /// </summary>
    void Changed() => DispatcherQueue?.TryEnqueue(Refresh);

    /// <summary>It speaks only about this project, only to a free maker, and only until dismissed.</summary>
    bool Wanted => billing.CappedRecording == project && !billing.IsPaid;

    public bool IsUp => Visibility == Visibility.Visible;

    /// <summary>
    /// Clearing CappedRecording on the shared Billing makes Wanted false, which collapses this
    /// banner.
    /// </summary>
    public void Dismiss()
    {
        billing.CappedRecording = null;
        Refresh();
    }

    /// <summary>
    /// The shown flag means the content is built and animated once each time the banner becomes
    /// wanted. Hiding resets the flag, so the next appearance rebuilds the content.
    /// </summary>
    public void Refresh()
    {
        if (!Wanted) { Visibility = Visibility.Collapsed; shown = false; return; }
        if (shown) return;
        shown = true;

        var icon = Icon("timer", 13, new SolidColorBrush(Hex(0xff9f0a)));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        var badge = new Border
        {
            Width = 28, Height = 28, CornerRadius = new(14),
            Background = new SolidColorBrush(WithAlpha(Hex(0xff9f0a), 0.18)),
            Child = icon, VerticalAlignment = VerticalAlignment.Center
        };
        var copy = VStack(1,
            Text($"Your free recording reached {PlanInfo.FreeRecordingLimit}", 12.5, Semibold),
            Text("It's saved, so keep editing. Every paid plan records without limits or branding.",
                11.5, null, SecondaryText));
        copy.VerticalAlignment = VerticalAlignment.Center;

        var upgrade = AccentButton("Record without limits",
            () => billing.Upgrade = new UpgradeReason.RecordingLimit(), 28);
        var xmark = Icon("xmark", 10, SecondaryText);
        xmark.HorizontalAlignment = HorizontalAlignment.Center;
        xmark.VerticalAlignment = VerticalAlignment.Center;
        var close = new Border
        {
            Width = 22, Height = 22, CornerRadius = new(11), Background = Clear, Child = xmark,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(close, "Dismiss");
        Motion.Hover(close,
            () => { close.Background = PrimaryAt(0.08); },
            () => { close.Background = Clear; });
        close.Tapped += (_, _) => Dismiss();

        // Any earlier content is cleared so a rebuild does not stack a second row.
        Children.Clear();
        Children.Add(HStack(12, badge, copy, upgrade, close));
        Visibility = Visibility.Visible;

        // The banner is lifted 16 px, then waits 1200 ms. The delay's continuation may run off the
        // UI thread, so the fade and spring are queued back onto the dispatcher.
        Translation = new(0, -16, 0);
        System.Threading.Tasks.Task.Delay(1200)
            .ContinueWith(_ => DispatcherQueue?.TryEnqueue(() =>
            {
                Motion.Fade(this, 1, 0.14);
                Motion.Spring(this, "Translation", Vector3.Zero, 0.26, 0.92);
            }));
    }
}

/// <summary>
/// The motion scenes the maker can place at the playhead, with a picker for their look and a
/// link to the whole launch film flow.
/// </summary>
static class SceneGallery
{
    /// <summary>
    /// Shared by every gallery that is built. Tiles copy its value when they are constructed, so
    /// changing it does not reach tiles that already exist.
    /// </summary>
    public static LaunchLook Look;

    public static UIElement Build(EditorModel model, Binder b)
    {
        var title = Row(HStack(6, Icon("sparkles.tv", 12, Primary),
            Text("Motion scenes", 12.5, Semibold)), Picker(b), 8);
        var film = Text("Whole film? Launch Film →", 11.5, Medium, AccentText);
        film.Margin = new(0, -2, 0, 0);
        ToolTipService.SetToolTip(film, "Make a complete launch video from your website and product  Ctrl+Shift+L");
        film.Tapped += (_, _) => Alletra.App.UI.Launch.LaunchCreatorWindow.Show();
        // Lays the tiles out in two columns with 10 px spacing, one tile for each LaunchTemplate
        // value, all using the Look current at build time.
        var grid = Columns(2, 10, Enum.GetValues<LaunchTemplate>().Select(t => (UIElement)new SceneTile(model, t, Look)));
        var panel = VStack(8, title, film, grid);
        panel.Margin = new(0, 6, 0, 0);
        return panel;
    }

    static UIElement Picker(Binder b)
    {
        // The label shows the Look as it was when the picker was built, and is not updated
        // afterwards by itself.
        var label = Text(LaunchLookInfo.Title(Look), 11.5, Medium);
        var button = new Border
        {
            Padding = new(8, 3, 8, 3), CornerRadius = new(7),
            Background = PrimaryAt(0.06),
            Child = HStack(5, label, Icon("chevron.down", 8, SecondaryText))
        };
        Motion.Hover(button, () => { button.Background = PrimaryAt(0.1); }, () => { button.Background = PrimaryAt(0.06); });
        Motion.Pressable(button);
        button.Tapped += (_, _) =>
        {
            // A fresh menu is built on each tap, listing every LaunchLook value.
            var menu = new MenuFlyout();
            foreach (var item in Enum.GetValues<LaunchLook>())
            {
                var option = new MenuFlyoutItem { Text = LaunchLookInfo.Title(item) };
                // Stores the chosen look and calls Refresh on the binder.
                option.Click += (_, _) => { Look = item; b.Refresh(); };
                menu.Items.Add(option);
            }
            menu.ShowAt(button);
        };
        return button;
    }
}

/// <summary>One card showing the scene's still; hovering swaps it to a looping live
/// preview, which stops when the pointer leaves.</summary>
sealed class SceneTile : StackPanel
{
    readonly EditorModel model;
    readonly LaunchTemplate template;
    readonly LaunchLook look;
    readonly Grid framed;
    readonly Border outline;
    readonly Microsoft.UI.Xaml.Controls.Image image = new()
        { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap? live;
    UiTimer? timer;
    DateTime hoverStart;
    bool loaded;

    public SceneTile(EditorModel model, LaunchTemplate template, LaunchLook look)
    {
        this.model = model;
        this.template = template;
        this.look = look;
        Spacing = 6;
        Background = Clear;
        framed = new Grid { CornerRadius = new(9), Background = new SolidColorBrush(Hex(0x1a1a1a)) };
        // Keeps the frame at 16:9, so a width of 160 gives a height of 90.
        framed.SizeChanged += (_, e) => framed.Height = e.NewSize.Width * 9.0 / 16.0;
        framed.Children.Add(image);
        outline = new Border
        {
            CornerRadius = new(9), BorderThickness = new(1), BorderBrush = PrimaryAt(0.08), IsHitTestVisible = false
        };
        framed.Children.Add(outline);
        Children.Add(framed);
        var name = Text(LaunchTemplateInfo.Title(template), 11, Medium, SecondaryText);
        Children.Add(HStack(4, Icon(LaunchTemplateInfo.Symbol(template), 9.5, SecondaryText), name));
        ToolTipService.SetToolTip(this, LaunchTemplateInfo.Title(template) + " — click to add at the playhead");
        Motion.Hover(this, OnEnter, OnLeave);
        // Adds the scene using the look this tile was built with, not the current static Look.
        Tapped += (_, _) => model.AddScene(template, look);
        // The loaded flag is set before LoadStill so the queued work is allowed to run. The tile
        // also re-renders its still whenever the brand changes.
        Loaded += (_, _) => { loaded = true; LoadStill(); model.BrandChanged += LoadStill; };
        // Clearing the flag here makes any still that is queued but not yet run skip itself. The
        // hover timer is stopped as well.
        Unloaded += (_, _) => { loaded = false; model.BrandChanged -= LoadStill; Stop(); };
    }

    /// <summary>The tile's first frame, queued on the model's preview worker and faded in.</summary>
    void LoadStill()
    {
        model.Previews.Enqueue(() =>
        {
            // Work queued on the preview worker can run after the tile has been unloaded, so it
            // checks the flag first.
            if (!loaded) return;
            image.Source = model.Previews.SceneStill(template, look, model.Brand);
            image.Opacity = 0;
            Motion.Fade(image, 1, 0.2);
        });
    }

    void OnEnter()
    {
        // Attention without motion sickness: a crisp border and a barely-there lift.
        outline.BorderBrush = AccentBrush;
        outline.BorderThickness = new(2);
        Motion.Scale(framed, 1.025, 0.2, 0.85);
        hoverStart = DateTime.UtcNow;
        // The 320x180 bitmap and the timer are created on the first hover and reused after that. A
        // 33 ms interval gives about 30 frames a second.
        live ??= new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(320, 180);
        timer ??= UiTimers.CreateWeakTimer(DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(33);
        timer.IsRepeating = true;
        // Removing the handler before adding it keeps exactly one OnTick attached across repeated
        // hovers.
        timer.Tick -= OnTick;
        timer.Tick += OnTick;
        timer.Start();
    }
    void OnTick(UiTimer t, object e)
    {
        // Loop includes a short hold on the last frame so the maker sees the settled design.
        var time = (DateTime.UtcNow - hoverStart).TotalSeconds
                   % (LaunchTemplateInfo.DefaultDuration(template) + 0.3);
        try
        {
            model.Previews.SceneFrameInto(live!, template, look, model.Brand, time);
            // The source is switched to the live bitmap only once, on the first tick after it was
            // showing the still.
            if (image.Source != live) image.Source = live;
        }
        catch (Exception ex) { CrashLog.Write("scene hover", ex); Stop(); }
    }
    /// <summary>
    /// Only stops the timer. The bitmap and the image source are left as they are.
    /// </summary>
    void Stop()
    {
        timer?.Stop();
    }
    void OnLeave()
    {
        outline.BorderBrush = PrimaryAt(0.08);
        outline.BorderThickness = new(1);
        Motion.Scale(framed, 1, 0.2, 0.85);
        Stop();
        // The live bitmap exists after any hover, so leaving always queues the still to replace
        // the last live frame.
        if (live != null) LoadStill();
    }
}
