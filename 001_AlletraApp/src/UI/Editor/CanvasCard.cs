/*
 * Builds the editor's preview card as a three-row grid: a header with the format pill, a size and
 * quality button and a full-screen button; a preview area that letterboxes the rendered swap chain
 * and stacks the placement, mask, overlay and director layers over it; and a quick-settings bar
 * that turns into a per-layer bar while an overlay is selected. Fit drives the layout. It runs on
 * preview-area size changes, on model Changed and from Refresh through model.Binder, and sizes
 * every layer to one shared rectangle while keeping a composition clip that rounds the render.
 * Ambient frames from the preview are sent to the UI thread and crossfaded between two glow
 * images. SetPresenting switches between the normal chrome and a full-window mode with an
 * auto-hiding playback bar, and Release detaches the handlers stored in fields and drops the clip
 * and swap chain.
 */
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;

using Alletra.App.UI.Director;

using Alletra.App.Film;

using Microsoft.Graphics.Canvas.UI.Xaml;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Media;

using System.Runtime.InteropServices.WindowsRuntime;

using Windows.UI.Text;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;

/// The canvas card: header, composed preview, quick-settings bar.
internal sealed class CanvasCard : Grid
{
    private readonly EditorModel model;
    private readonly Grid header;
    private readonly Grid previewArea;
    private readonly Border frame;
    private readonly CanvasSwapChainPanel panel;
    private readonly Grid placement;
    /// <summary>
    /// Two glow images act as a double buffer; glowShown is 0 or 1 and indexes the one currently
    /// faded in, so the other is the one the next frame loads into.
    /// </summary>
    private readonly Image[] glow = { new Image(), new Image() };
    private int glowShown;
    private readonly MaskFrame maskFrame;
    private readonly OverlayFrame overlayFrame;
    private readonly Border placementSpot;
    private readonly FrameworkElement quickBar;
    private readonly Border quickHost;
    private readonly TextBlock sizeLabel;
    private readonly FormatBar pill;
    /// <summary>
    /// Composition clip on the panel's visual, built on the first Fit that has a size; clipShape is
    /// its geometry, resized on every Fit and given a zero corner radius while presenting.
    /// </summary>
    private Microsoft.UI.Composition.CompositionGeometricClip? clip;
    private Microsoft.UI.Composition.CompositionRoundedRectangleGeometry? clipShape;
    public Action? OpenCrop, ToggleFullScreen, OpenFilmChange;

    /// <summary>
    /// Handlers kept in fields so Release can remove exactly these delegates, since an inline
    /// lambda cannot be detached later.
    /// </summary>
    private Microsoft.UI.Xaml.Input.DoubleTappedEventHandler? doubleTapped;
    private Microsoft.UI.Xaml.Input.TappedEventHandler? tapped;
    private Microsoft.UI.Xaml.SizeChangedEventHandler? areaSized;
    private Microsoft.UI.Xaml.Input.PointerEventHandler? placeMoved;
    private Microsoft.UI.Xaml.Input.PointerEventHandler? placeExited;
    private Microsoft.UI.Xaml.Input.TappedEventHandler? placeTapped;
    private Alletra.App.UI.Director.DirectorTip? directorTip;

    // Presentation
    private Border? composedVeil;
    private Border? presentBar;
    private Border? presentFill;
    private TextBlock? presentTime;
    private VectorIcon? presentPlay;
    /// <summary>
    /// Presentation state: the timer refreshes the playback bar, lastMove is the UTC time of the
    /// last pointer move, and overBar is true while the pointer is over the bar; together they
    /// decide whether the bar shows.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? presentTimer;
    private DateTime lastMove;
    private bool overBar;

    /// Unhooks the captured events so the card and its preview close over
    /// nothing, and tears the clip and the swap chain down.
    public void Release()
    {
        // Any exception during teardown is swallowed, so Release never throws, but the steps after
        // the one that threw are skipped.
        try
        {
            directorTip?.Release();
            directorTip = null;
            if (doubleTapped != null) panel.DoubleTapped -= doubleTapped;
            if (tapped != null) panel.Tapped -= tapped;
            if (areaSized != null) previewArea.SizeChanged -= areaSized;
            // The three placement handlers are assigned together in the constructor, so testing
            // placeMoved alone stands for all three.
            if (placeMoved != null)
            {
                placement.PointerMoved -= placeMoved;
                placement.PointerExited -= placeExited;
                placement.Tapped -= placeTapped;
                placeMoved = null;
                placeExited = null;
                placeTapped = null;
            }
            doubleTapped = null; tapped = null; areaSized = null;
            if (clip is not null)
            {
                // The visual's Clip is cleared before the clip and its geometry are disposed, and
                // both fields are nulled, so a later Fit would build a fresh clip instead of
                // resizing a disposed one.
                Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(panel).Clip = null;
                clip.Dispose();
                clipShape?.Dispose();
                clip = null;
                clipShape = null;
            }
            panel.SwapChain = null;
        }
        catch { }
    }

    /// <summary>
    /// Row 0 is the 40-pixel header, row 1 the star-sized preview area, and row 2 the auto-sized
    /// quick bar; SetPresenting later collapses row 0 to zero height.
    /// </summary>
    public CanvasCard(EditorModel model)
    {
        this.model = model;
        Background = Tokens.Panel;
        BorderBrush = Tokens.Hairline;
        BorderThickness = new Microsoft.UI.Xaml.Thickness(1);
        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14);
        RowDefinitions.Add(new RowDefinition { Height = new Microsoft.UI.Xaml.GridLength(40) });
        RowDefinitions.Add(new RowDefinition { Height = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        RowDefinitions.Add(new RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

        // Ambient glow behind the canvas — the app's palette lifted out of
        // the screen, two buffers crossfading as frames arrive.
        foreach (var image in glow)
        {
            // Each glow image fills its host and is scaled 1.4 about its centre, so the small
            // ambient frame spreads past the card's own bounds; it starts at opacity 0 until the
            // first frame arrives.
            image.Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill;
            image.Opacity = 0;
            image.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            image.RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform { ScaleX = 1.4, ScaleY = 1.4 };
        }
        var glowHost = new Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            IsHitTestVisible = false,
            Child = new Grid { Children = { glow[0], glow[1] } }
        };
        // The glow host spans all three rows and is added first, so it lies behind the header,
        // preview and bar; it is not hit-testable, so clicks pass through to the controls.
        Grid.SetRowSpan(glowHost, 3);
        Children.Add(glowHost);
        // The dispatcher queue is captured on the constructing thread, and the AmbientFrame
        // handler enqueues ShowGlow onto it, so the bitmap work runs on that UI thread whichever
        // thread raises the event.
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        model.Preview.AmbientFrame += pixels => queue.TryEnqueue(() => ShowGlow(pixels));

        pill = new FormatBar(model);
        sizeLabel = UI.Text("", 11, UI.Medium, Tokens.SecondaryText, true);
        // The button's own action is empty; the menu opens through UI.Press below and appears
        // under the button, aligned to its right edge.
        var sizeButton = UI.Button(sizeLabel, () => { }, Tokens.Clear, Tokens.PrimaryAt(0.06),
            7, 26, new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0), 0.96);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(sizeButton, "Preview quality, copy frame, crop");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(sizeButton, "Preview quality, copy frame, crop");
        UI.Press(sizeButton, () => SizeMenu().ShowAt(sizeButton, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
        {
            Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight
        }));
        var fullButton = UI.BarButton("arrow.up.left.and.arrow.down.right", "Play full screen  F",
            () => ToggleFullScreen?.Invoke());

        // Header columns: the pill in auto column 0, a star spacer in column 1 that pushes the
        // rest right, then the size button and the full-screen button in auto columns 2 and 3.
        header = new Grid { Padding = new Microsoft.UI.Xaml.Thickness(14, 0, 14, 0), ColumnSpacing = 6 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        pill.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        header.Children.Add(pill);
        Grid.SetColumn(sizeButton, 2); header.Children.Add(sizeButton);
        Grid.SetColumn(fullButton, 3); header.Children.Add(fullButton);
        Children.Add(header);

        // Preview area
        frame = new Border
        {
            Background = Tokens.Black,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            // The picture frame and the render share this Z band; the
            // placement, mask and overlay frames sit above it.
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 32),
        };
        // The swap chain panel sits one Z unit above the frame so the render draws over the black
        // backdrop.
        panel = new CanvasSwapChainPanel
        {
            Translation = new System.Numerics.Vector3(0, 0, 33),
        };

        // Placement: until the user clicks, the spot follows the cursor
        placementSpot = new Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            BorderBrush = Tokens.AccentBrush,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(2),
            Background = Tokens.AccentAt(0.18),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Opacity = 0,
        };
        var placementHint = new Border
        {
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16),
            Background = Tokens.BlackAt(0.7),
            Padding = new Microsoft.UI.Xaml.Thickness(14, 8, 14, 8),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 16, 0, 0),
            Child = UI.Text("Click where to place the camera", 13, UI.Semibold, Tokens.White),
            IsHitTestVisible = false,
        };
        // Camera-placement layer, collapsed until the model enters placing mode; at Z 34 it lies
        // above the panel and takes the taps while it is visible.
        placement = new Grid
        {
            Background = Tokens.BlackAt(0.35),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
            Translation = new System.Numerics.Vector3(0, 0, 34),
            Children = { placementSpot, placementHint },
        };
        placeMoved = (_, e) => MovePlacementSpot(e.GetCurrentPoint(placement).Position);
        placeExited = (_, __) => placementSpot.Opacity = 0;
        // The tap point is normalised to 0..1 by the layer's size, with Math.Max(1, …) guarding
        // against a zero size before layout; a tap at (300, 150) on a 600×300 layer places the
        // camera at (0.5, 0.5). Marking it handled keeps it from reaching the elements below.
        placeTapped = (_, e) =>
        {
            var p = e.GetPosition(placement);
            model.PlaceCamera(new Point(p.X / Math.Max(1, placement.ActualWidth),
                                         p.Y / Math.Max(1, placement.ActualHeight)));
            e.Handled = true;
        };
        placement.PointerMoved += placeMoved;
        placement.PointerExited += placeExited;
        placement.Tapped += placeTapped;
        // On each change of placing mode the layer is shown or hidden, and the spot is hidden
        // until the next pointer move positions it.
        model.PlacingCameraChanged += () =>
        {
            placement.Visibility = model.PlacingCamera
                ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            placementSpot.Opacity = 0;
        };

        // Frame-locator so the mask can sit flush over the canvas
        maskFrame = new MaskFrame(model) { Translation = new System.Numerics.Vector3(0, 0, 34) };
        overlayFrame = new OverlayFrame(model) { Translation = new System.Numerics.Vector3(0, 0, 34), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top };
        // DirectorTip receives a callback that reads the frame's current Margin and size, so it
        // always gets the rectangle from the latest Fit; Width and Height are NaN before the first
        // Fit and are reported as 0.
        var pictureFrame = frame;
        directorTip = new Alletra.App.UI.Director.DirectorTip(model, () =>
            new Windows.Foundation.Rect(
                pictureFrame.Margin.Left,
                pictureFrame.Margin.Top,
                double.IsNaN(pictureFrame.Width) ? 0 : pictureFrame.Width,
                double.IsNaN(pictureFrame.Height) ? 0 : pictureFrame.Height));
        // The preview area stacks every layer in one grid cell; Fit gives each layer the same
        // margin and size so they line up with the picture.
        previewArea = new Grid
        {
            Margin = new Microsoft.UI.Xaml.Thickness(24, 2, 24, 0),
            Children =
            {
                frame, panel, maskFrame, overlayFrame, placement,
                new Alletra.App.UI.Director.DirectorStage(model), directorTip
            }
        };
        areaSized = (_, __) => Fit();
        previewArea.SizeChanged += areaSized;
        // A double-tap on the picture toggles playback and is marked handled.
        doubleTapped = (_, e) => { model.TogglePlay(); e.Handled = true; };
        panel.DoubleTapped += doubleTapped;
        // A single tap picks the overlay under the point, unless the camera is being placed, a
        // mask is selected, or the panel has no width yet. The point is passed as fractions of the
        // panel size together with the playhead and the panel's pixel size.
        tapped = (_, e) =>
        {
            if (model.PlacingCamera || model.SelectedMask != null || panel.ActualWidth <= 0) return;
            var p = e.GetPosition(panel);
            var sensing = new Point(p.X / panel.ActualWidth, p.Y / panel.ActualHeight);
            model.SelectOverlay(model.Editor.OverlayAt(sensing, model.Playhead,
                panel.ActualWidth, panel.ActualHeight, model.ScreenFrame));
        };
        panel.Tapped += tapped;
        Grid.SetRow(previewArea, 1);
        Children.Add(previewArea);
        // The model's preview is attached to the panel only after the panel has been added to the
        // card's tree.
        model.Preview.Attach(panel);

        // Quick settings
        quickBar = BuildQuickBar();
        quickHost = new Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 12),
            Child = quickBar,
        };
        Grid.SetRow(quickHost, 2);
        Children.Add(quickHost);

        // Refresh is registered with the binder, and every model Changed also refits, so the
        // picture follows crop and style edits.
        model.Binder.Add(Refresh);
        model.Changed += _ => Fit();
    }

    /// <summary>
    /// The label shows the output size for 1080 plus the quality suffix; for an output of 1920×1080
    /// at Half it reads "1920 × 1080 · Half", and Full adds no suffix.
    /// </summary>
    private void Refresh()
    {
        var (w, h) = model.Planner.OutputSize(1080);
        sizeLabel.Text = $"{w} × {h}" + model.Quality switch
        {
            PreviewQuality.Half => " · Half",
            PreviewQuality.Performance => " · Performance",
            _ => ""
        };
        pill.Refresh();
        Fit();
    }

    /// <summary>
    /// Width-to-height ratio of the canvas for the current render style and the input cropped by
    /// the document's crop; it is recomputed on every read.
    /// </summary>
    private double Aspect => new CanvasLayout(model.RenderStyle,
        model.Bundle.Input.Cropped(model.Document.Crop).AreaSize).Aspect;

    /// <summary>
    /// Fits the largest rectangle of the canvas aspect inside the preview area and centres it. An
    /// 800×600 area at 16:9 gives h = 450 ≤ 600, so the result is 800×450 at top 75; an 800×400
    /// area gives h = 450 &gt; 400, so h = 400, w ≈ 711.1 and left ≈ 44.4.
    /// </summary>
    private void Fit()
    {
        double areaW = previewArea.ActualWidth, areaH = previewArea.ActualHeight;
        // Skips the fit while the area has no size, before its first layout; the next SizeChanged
        // calls Fit again.
        if (areaW <= 0 || areaH <= 0) return;
        var aspect = Aspect;
        double w = areaW, h = w / aspect;
        if (h > areaH) { h = areaH; w = h * aspect; }
        double left = (areaW - w) / 2, top = (areaH - h) / 2;
        // The frame, panel, placement, mask and overlay layers all receive the same margin and
        // size, so every layer covers exactly the picture.
        frame.Width = w; frame.Height = h;
        frame.Margin = new Microsoft.UI.Xaml.Thickness(left, top, 0, 0);
        // Explicit so the SwapChainPanel element is never scaled
        panel.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        panel.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        panel.Margin = new Microsoft.UI.Xaml.Thickness(left, top, 0, 0);
        panel.Width = w; panel.Height = h;
        placement.Margin = new Microsoft.UI.Xaml.Thickness(left, top, 0, 0);
        placement.Width = w; placement.Height = h;
        maskFrame.Margin = new Microsoft.UI.Xaml.Thickness(left, top, 0, 0);
        maskFrame.Resize(w, h);
        overlayFrame.Margin = new Microsoft.UI.Xaml.Thickness(left, top, 0, 0);
        overlayFrame.Resize(w, h);

        // Round the canvas corners off the render image
        var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(panel);
        var compositor = visual.Compositor;
        if (clip == null)
        {
            // A rounded-rectangle clip: its corner radius drops to 0 in
            // presentation without touching the render.
            clipShape = compositor.CreateRoundedRectangleGeometry();
            clipShape.CornerRadius = new System.Numerics.Vector2(10, 10);
            clip = compositor.CreateGeometricClip(clipShape);
            visual.Clip = clip;
        }
        // clipShape is set in the same block as clip, so it is never null here.
        clipShape!.Size = new System.Numerics.Vector2((float)w, (float)h);
    }

    /// A mask-frame handle's canvas-local point
    public Windows.Foundation.Point MaskFramePoint(int handle)
        => maskFrame.PointOf(handle, null);

    public void TestOverlayDrag(string part, double x, double y) => overlayFrame.TestDrag(part, x, y);

    /// <summary>
    /// Snaps the placement spot to a 3×3 grid: fractions below 0.33 pick the first column or row
    /// and above 0.66 the last. The spot is 26% of the width by 30% of the height, centred at 0.16,
    /// 0.50 or 0.84 of the width and 0.18, 0.50 or 0.82 of the height. A pointer at (0.8, 0.1)
    /// gives column 2, row 0, centred at (0.84w, 0.18h).
    /// </summary>
    private void MovePlacementSpot(Windows.Foundation.Point p)
    {
        double w = placement.ActualWidth, h = placement.ActualHeight;
        if (w <= 0 || h <= 0) return;
        double fx = p.X / w, fy = p.Y / h;
        int col = fx < 0.33 ? 0 : fx > 0.66 ? 2 : 1;
        int row = fy < 0.33 ? 0 : fy > 0.66 ? 2 : 1;
        double spotW = w * 0.26, spotH = h * 0.30;
        placementSpot.Width = spotW; placementSpot.Height = spotH;
        placementSpot.Margin = new Microsoft.UI.Xaml.Thickness(
            w * (0.16 + 0.34 * col) - spotW / 2, h * (0.18 + 0.32 * row) - spotH / 2, 0, 0);
        placementSpot.Opacity = 1;
    }

    /// <summary>
    /// The frame is copied straight into a 64×36 WriteableBitmap, whose pixel buffer holds 4 bytes
    /// per pixel, so a full frame is 9216 bytes. Invalidate makes the bitmap redraw with the new
    /// pixels.
    /// </summary>
    private void ShowGlow(byte[] pixels)
    {
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(64, 36);
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, pixels.Length);
        bitmap.Invalidate();
        // The hidden image takes the new bitmap and fades toward 0.26 while the shown one fades
        // toward 0, both over 1.2; glowShown then flips so the next frame loads into the other
        // image.
        var incoming = glow[1 - glowShown];
        var outgoing = glow[glowShown];
        incoming.Source = bitmap;
        Motion.Fade(incoming, 0.26, 1.2);
        Motion.Fade(outgoing, 0, 1.2);
        glowShown = 1 - glowShown;
    }

    /// The preview size & quality menu — also behind right-click
    private MenuFlyout SizeMenu()
    {
        var flyout = new MenuFlyout();
        var quality = new MenuFlyoutSubItem { Text = "Preview Quality" };
        foreach (var q in new[] { PreviewQuality.Full, PreviewQuality.Half, PreviewQuality.Performance })
        {
            var item = new RadioMenuFlyoutItem { Text = q.ToString(), GroupName = "quality",
                IsChecked = model.Quality == q };
            item.Click += (_, _) => model.SetQuality(q);
            quality.Items.Add(item);
        }
        flyout.Items.Add(quality);
        flyout.Items.Add(new MenuFlyoutSeparator());
        // The returned task is discarded; CopyFrame catches its own errors and reports them in a
        // toast.
        flyout.Items.Add(TopBar.Item("Copy Frame as Image", "Ctrl+Shift+C", () => _ = CopyFrame()));
        flyout.Items.Add(TopBar.Item("Crop Recording…", null, () => OpenCrop?.Invoke()));
        return flyout;
    }

    /// <summary>
    /// Renders the edited frame at the playhead, passing 1080 to FrameGrab, and copies it to the
    /// clipboard. Any exception is caught and shown in a toast with its message.
    /// </summary>
    public async System.Threading.Tasks.Task CopyFrame()
    {
        try
        {
            var frame = await FrameGrab.EditedFrameAsync(model, model.Playhead, 1080);
            await FrameGrab.CopyToClipboardAsync(frame);
            model.ShowToast("Frame copied");
        }
        catch (Exception ex) { model.ShowToast("Couldn't copy the frame: " + ex.Message); }
    }

    /// <summary>
    /// Divider builds a new border on every call, since one element cannot have two parents.
    /// </summary>
    private FrameworkElement BuildQuickBar()
    {
        Border Divider() => new Border { Width = 1, Height = 16, Background = Tokens.PrimaryAt(0.12), Margin = new Microsoft.UI.Xaml.Thickness(2, 0, 2, 0) };

        var aspectLabel = UI.Text("", 12, UI.Medium);
        var aspect = QuickItem(UI.HStack(6, UI.Icon("aspectratio", 12), aspectLabel), "Aspect ratio");
        UI.Press(aspect, () => AspectMenu(true).ShowAt(aspect, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
        {
            Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Top
        }));

        var autoZoom = QuickItem(UI.HStack(6, UI.Icon("wand.and.stars", 12), UI.Text("Auto zoom", 12, UI.Medium)),
            "Zoom in on every click");
        // Auto zoom regenerates the automatic zooms at the level stored in Settings.
        UI.Press(autoZoom, () => model.Editor.RegenerateAutoZooms(Settings.AutoZoomLevel));
        var crop = QuickItem(UI.HStack(6, UI.Icon("crop", 12), UI.Text("Crop", 12, UI.Medium)), "Crop the recording");
        UI.Press(crop, () => OpenCrop?.Invoke());

        var row = UI.HStack(2, aspect, Divider(), autoZoom, Divider(), crop);
        // The change-film item appears only when the document has a Launch and the bundle folder
        // has a composition, and this is checked once when the bar is built.
        if (model.Document.Launch != null && MotionDirector.HasComposition(model.Bundle.Folder))
        {
            var change = QuickItem(UI.HStack(6, UI.Icon("sparkles", 12), UI.Text("Change film", 12, UI.Medium)),
                "Ask for a change to this film");
            UI.Press(change, () => OpenFilmChange?.Invoke());
            row.Children.Add(Divider()); row.Children.Add(change);
        }
        row.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        var bar = new Border
        {
            Height = 36, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Padding = new Microsoft.UI.Xaml.Thickness(3, 0, 3, 0),
            Background = Tokens.PrimaryAt(0.06),
            BorderBrush = Tokens.PrimaryAt(0.1),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            Child = row,
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 12),
        };
        // The aspect label is kept current through the binder rather than read once.
        model.Binder.Add(() => aspectLabel.Text = OutputAspectInfo.Title(model.Style.Aspect));

        // Selecting a layer switches this bar’s contents — the usual
        // properties for video, the layer bar for an overlay clip
        Guid shown = Guid.Empty;
        Action showLayer = () =>
        {
            var layer = model.SelectedOverlay;
            var id = layer?.Id ?? Guid.Empty;
            if (id == shown) return;
            shown = id;
            bar.Child = layer is null ? row : LayerBar(layer);
            if (layer != null) Motion.Enter(bar, new System.Numerics.Vector3(0, 6, 0));
        };
        model.SelectionChanged += showLayer;
        // Covers SelectedOverlay becoming null through a model change rather than a selection
        // event, putting the default row back.
        model.Changed += _ =>
        {
            if (model.SelectedOverlay == null && shown != Guid.Empty) showLayer();
        };
        return bar;
    }

    /// The bar for a selected layer: edit/animate and duplicate/delete
    private FrameworkElement LayerBar(OverlayClip clip)
    {
        Border Divider() => new Border { Width = 1, Height = 16, Background = Tokens.PrimaryAt(0.12), Margin = new Microsoft.UI.Xaml.Thickness(2, 0, 2, 0) };
        UIElement Item(string title, string symbol, Action run)
        {
            var b = UI.Button(UI.HStack(6, UI.Icon(symbol, 12), UI.Text(title, 12, UI.Medium)),
                () => { }, Tokens.Clear, Tokens.PrimaryAt(0.1), radius: 8, height: 30,
                padding: new Microsoft.UI.Xaml.Thickness(12, 0, 12, 0), pressedScale: 0.96);
            UI.Press(b, run);
            return b;
        }
        var label = UI.HStack(6, UI.Icon(clip.Symbol, 12, Tokens.AccentBrush),
            UI.Text(clip.Title, 12, UI.Medium, Tokens.AccentText));
        label.Margin = new Microsoft.UI.Xaml.Thickness(14, 0, 14, 0);
        label.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        var row = UI.HStack(0, label, Divider());
        row.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        // Edit text appears only when the clip's design has a text layer; a null Design gives no
        // item.
        if (clip.Design?.Layers.Any(l => l.IsText) == true)
        {
            row.Children.Add(Item("Edit text", "character.cursor.ibeam",
                () => model.ShowInspector()));
            row.Children.Add(Divider());
        }
        var animate = UI.Button(UI.HStack(6, UI.Icon("sparkles", 12), UI.Text(clip.IsScene ? "Transition" : "Animate", 12, UI.Medium)),
            () => { }, Tokens.Clear, Tokens.PrimaryAt(0.1), radius: 8, height: 30,
            padding: new Microsoft.UI.Xaml.Thickness(12, 0, 12, 0), pressedScale: 0.96);
        // The menu is rebuilt on each press. Scene clips list every SceneTransition and set
        // TransitionIn, other clips list every OverlayAnimation and set Enter, and each choice
        // then previews the overlay so the effect is seen at once.
        UI.Press(animate, () =>
        {
            var flyout = new MenuFlyout();
            if (clip.IsScene)
            {
                foreach (var transition in Enum.GetValues<SceneTransition>())
                {
                    var item = new MenuFlyoutItem { Text = SceneTransitionInfo.Title(transition) };
                    item.Click += (_, _) =>
                    {
                        model.Editor.UpdateOverlay(clip.Id, o => o.TransitionIn = transition);
                        model.PreviewOverlay(clip.Id);
                    };
                    flyout.Items.Add(item);
                }
            }
            else
            {
                foreach (var animation in Enum.GetValues<OverlayAnimation>())
                {
                    var item = new MenuFlyoutItem { Text = OverlayAnimationInfo.Title(animation) };
                    item.Click += (_, _) =>
                    {
                        model.Editor.UpdateOverlay(clip.Id, o => o.Enter = animation);
                        model.PreviewOverlay(clip.Id);
                    };
                    flyout.Items.Add(item);
                }
            }
            flyout.ShowAt(animate, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
            {
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Top
            });
        });
        row.Children.Add(animate);
        row.Children.Add(Divider());
        row.Children.Add(Item("Duplicate", "plus.square.on.square", () => model.DuplicateOverlay(clip.Id)));
        row.Children.Add(Divider());
        // After removing the clip, the model's selection is set from the editor's own selection so
        // the two agree.
        row.Children.Add(Item("Delete", "trash", () =>
        {
            model.Editor.RemoveOverlay(clip.Id);
            model.Select(model.Editor.Selection);
        }));
        row.Children.Add(Divider());
        // Done clears the overlay selection; showLayer returns the default row once the model
        // reports SelectedOverlay as null through SelectionChanged or Changed.
        row.Children.Add(Item("Done", "checkmark", () => model.SelectOverlay(null)));
        return row;
    }

    /// <summary>
    /// Shared look for quick-bar items; the button's own action is empty, and its behaviour is
    /// attached with UI.Press.
    /// </summary>
    private static Border QuickItem(UIElement content, string tooltip) => UI.Button(content, () => { },
        Tokens.Clear, Tokens.PrimaryAt(0.1), radius: 8, height: 30,
        padding: new Microsoft.UI.Xaml.Thickness(12, 0, 12, 0), pressedScale: 0.96, tooltip: tooltip);

    /// Presentation: the card's chrome leaves (the quick bar, header and
    /// glow go; black edges around the canvas).
    public void SetPresenting(bool on)
    {
        header.Visibility = on ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        quickBar.Visibility = on ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        RowDefinitions[0].Height = new Microsoft.UI.Xaml.GridLength(on ? 0 : 40);
        quickHost.Visibility = on ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        // Presentation: the canvas fills the window — edge to edge, no
        // rounded frame, no padding (the clip below resets the picture's
        // corners the same way).
        previewArea.Margin = on ? new Microsoft.UI.Xaml.Thickness(0)
                                : new Microsoft.UI.Xaml.Thickness(24, 2, 24, 0);
        Background = on ? Tokens.Black : Tokens.Panel;
        foreach (var image in glow) image.Visibility = on ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        BorderThickness = new Microsoft.UI.Xaml.Thickness(on ? 0 : 1);
        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(on ? 0 : 14);
        frame.Shadow = on ? null : new Microsoft.UI.Xaml.Media.ThemeShadow();
        frame.Translation = new System.Numerics.Vector3(0, 0, on ? 0 : 32);
        panel.Translation = new System.Numerics.Vector3(0, 0, on ? 0 : 33);
        frame.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(on ? 0 : 10);
        if (clipShape != null)
            clipShape.CornerRadius = new System.Numerics.Vector2(on ? 0 : 10, on ? 0 : 10);
        // Fit is queued at low priority so it runs after layout has applied the new row height and
        // margins.
        DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => Fit());

        // A layout pass after the area's size settles — the old size's clip
        // must not outlive the presentation transition.
        void RefitOnce(object? c, Microsoft.UI.Xaml.SizeChangedEventArgs __)
        {
            previewArea.SizeChanged -= RefitOnce; Fit();
        }
        previewArea.SizeChanged += RefitOnce;

        PresentBar(on);

        // While presenting, a near-transparent veil sits above the canvas
        // and takes no input.
        if (on && composedVeil == null)
        {
            composedVeil = new Border
            {
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Windows.UI.Color.FromArgb(1, 0, 0, 0)),
                IsHitTestVisible = false,
                Translation = new System.Numerics.Vector3(0, 0, 35),
            };
            Grid.SetRow(composedVeil, 1);
            Children.Add(composedVeil);
        }
        else if (!on && composedVeil != null)
        {
            Children.Remove(composedVeil);
            composedVeil = null;
        }
    }

    /// The presentation controls: a hover pill anchored to the canvas's
    /// bottom edge — play/pause, elapsed/total, the scrub — fading whole
    /// when the cursor stops; moving brings it back.
    private void PresentBar(bool on)
    {
        // Turning off stops the timer, removes the bar and detaches OnPresentMove; the other
        // fields stay set, but UpdatePresent returns early because presentBar is null.
        if (!on)
        {
            presentTimer?.Stop();
            if (presentBar != null) { Children.Remove(presentBar); presentBar = null; }
            PointerMoved -= OnPresentMove;
            return;
        }
        // Button helper: the fill goes from alpha 0 to 36 on hover, and taps are marked handled so
        // they do not reach the card beneath.
        Border Button(UIElement glyph, string tip, Action tap)
        {
            var fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                Windows.UI.Color.FromArgb(0, 255, 255, 255));
            var button = new Border
            {
                Width = 34, Height = 34, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(9),
                Background = fill, Child = glyph,
            };
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, tip);
            button.PointerEntered += (_, __) =>
                fill.Color = Windows.UI.Color.FromArgb(36, 255, 255, 255);
            button.PointerExited += (_, __) =>
                fill.Color = Windows.UI.Color.FromArgb(0, 255, 255, 255);
            button.Tapped += (_, e) => { e.Handled = true; tap(); };
            Motion.Pressable(button, 0.96);
            return button;
        }

        // The icon starts as pause, and the UpdatePresent call at the end sets it from
        // model.IsPlaying.
        presentPlay = UI.Icon("pause.fill", 14, Tokens.White);
        presentPlay.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        presentPlay.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        var playButton = Button(presentPlay, "Play or pause  Space", () =>
        {
            model.TogglePlay();
            UpdatePresent();
        });
        presentTime = UI.Text("0:00 / 0:00", 12.5, UI.Medium, Tokens.White, true);
        presentTime.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        presentFill = new Border
        {
            Height = 4, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(2),
            Background = Tokens.AccentBrush,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, Width = 0,
        };
        var track = new Grid { Height = 18, Background = Tokens.Clear, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        track.Children.Add(new Border
        {
            Height = 4, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(2),
            Background = Tokens.WhiteAt(0.25),
        });
        track.Children.Add(presentFill);
        // The seeking flag is shared by the three track handlers; capturing the pointer keeps a
        // drag seeking after it leaves the track.
        bool seeking = false;
        void Seek(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (track.ActualWidth <= 0) return;
            // The pointer's x position is clamped to a 0..1 fraction of the track; a press at 150
            // on a 300-wide track with a 40-second duration seeks to 20.
            double fraction = Math.Clamp(e.GetCurrentPoint(track).Position.X / track.ActualWidth, 0, 1);
            model.Seek(fraction * model.Duration);
            UpdatePresent();
        }
        track.PointerPressed += (_, e) => { seeking = true; track.CapturePointer(e.Pointer); Seek(e); e.Handled = true; };
        track.PointerMoved += (_, e) => { if (seeking) Seek(e); };
        track.PointerReleased += (_, _) => { seeking = false; track.ReleasePointerCaptures(); };
        var exitIcon = UI.Icon("arrow.down.right.and.arrow.up.left", 14, Tokens.White);
        exitIcon.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        exitIcon.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        var inButton = Button(exitIcon, "Exit full screen  Esc",
            () => ToggleFullScreen?.Invoke());

        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        row.Children.Add(playButton);
        Grid.SetColumn(presentTime, 1); row.Children.Add(presentTime);
        Grid.SetColumn(track, 2); row.Children.Add(track);
        Grid.SetColumn(inButton, 3); row.Children.Add(inButton);

        // The bar sits at the bottom of row 1, stretched up to 760 wide, and its Z of 40 puts it
        // above the veil.
        presentBar = new Border
        {
            Child = row,
            RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(217, 22, 22, 24)),
            BorderBrush = Tokens.WhiteAt(0.1),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(14),
            Padding = new Microsoft.UI.Xaml.Thickness(8, 6, 14, 6),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom,
            MaxWidth = 760,
            Margin = new Microsoft.UI.Xaml.Thickness(24, 0, 24, 28),
            Translation = new System.Numerics.Vector3(0, 0, 40),
        };
        // While the pointer is over the bar it stays shown; leaving restarts the two-second
        // countdown from that moment.
        presentBar.PointerEntered += (_, __) => overBar = true;
        presentBar.PointerExited += (_, __) => { overBar = false; lastMove = DateTime.UtcNow; };
        Grid.SetRow(presentBar, 1);
        Children.Add(presentBar);

        PointerMoved += OnPresentMove;
        lastMove = DateTime.UtcNow;
        // The 33 ms timer, about 30 ticks a second, moves the progress fill and runs the hide
        // check even when the pointer is still.
        presentTimer = DispatcherQueue.CreateTimer();
        presentTimer.Interval = TimeSpan.FromMilliseconds(33);
        presentTimer.Tick += (_, __) => UpdatePresent();
        presentTimer.Start();
        UpdatePresent();
    }

    private void OnPresentMove(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        lastMove = DateTime.UtcNow;
        UpdatePresent();
    }

    /// <summary>
    /// Returns early unless the bar and its parts exist, which is only while presenting.
    /// </summary>
    private void UpdatePresent()
    {
        if (presentBar == null || presentFill == null || presentTime == null || presentPlay == null) return;
        // The total is floored at 0.001 so the division cannot be by zero, and elapsed is clamped
        // into 0..total; on a 600-wide track, 15 of 60 seconds gives a 150-wide fill.
        double total = Math.Max(0.001, model.Duration);
        double elapsed = Math.Clamp(model.Playhead, 0, total);
        if (presentFill.Parent is FrameworkElement track)
            presentFill.Width = track.ActualWidth * elapsed / total;
        presentTime.Text = $"{UI.Time(elapsed)} / {UI.Time(total)}";
        presentPlay.Symbol = model.IsPlaying ? "pause.fill" : "play.fill";
        // The bar shows for two seconds after the last pointer move, or for as long as the pointer
        // is over it. It fades only when that state differs from the current opacity, read against
        // 0.5, and hit testing follows it so a hidden bar takes no clicks.
        bool visible = (DateTime.UtcNow - lastMove).TotalSeconds < 2 || overBar;
        if (visible != (presentBar.Opacity > 0.5))
            Motion.Fade(presentBar, visible ? 1.0 : 0.0, 0.12);
        presentBar.Opacity = visible ? 1 : 0;
        presentBar.IsHitTestVisible = visible;
    }

    /// <summary>
    /// One toggle item per OutputAspect value, checked for the current aspect; includeKeepZoomed
    /// adds the keep-zoomed toggle, which the quick bar asks for. The flyout is built anew on each
    /// call.
    /// </summary>
    public MenuFlyout AspectMenu(bool includeKeepZoomed)
    {
        var flyout = new MenuFlyout();
        foreach (var aspect in Enum.GetValues<OutputAspect>())
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = OutputAspectInfo.Title(aspect),
                IsChecked = model.Style.Aspect == aspect,
            };
            item.Click += (_, _) => model.EditStyle(s => s.Aspect = aspect);
            flyout.Items.Add(item);
        }
        if (includeKeepZoomed)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
            var item = new ToggleMenuFlyoutItem { Text = "Always Keep Zoomed In", IsChecked = model.Style.KeepZoomedIn };
            item.Click += (_, _) => model.EditStyle(s => s.KeepZoomedIn = !s.KeepZoomedIn);
            flyout.Items.Add(item);
        }
        return flyout;
    }
}
