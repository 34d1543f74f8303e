/*
 * Draws the editor's timeline as a three-column Grid: a resizable header column, a divider, and a
 * clipped viewport whose canvas stage holds the ruler, marks, range band, clip, layer, audio and
 * auxiliary lanes, skimmer, snap guide and playhead. Times become stage pixels through X and T,
 * using Pad and the pixels-per-second value that Relayout derives from viewport width, zoom and
 * duration. Relayout builds a signature from everything it draws and rebuilds the lanes only when
 * that signature changes; otherwise it just refreshes selection. Model events and binder callbacks
 * drive Relayout, the playhead and the marks, while ScrollTo moves the whole stage through one
 * TranslateTransform. Drags set Interacting so that rebuilds wait for EndInteraction, and while
 * the view is loaded and playing, the playhead follows each rendered frame.
 */
using Alletra.App.Theme;
using Alletra.Core;
using Windows.Foundation;
using Point = Windows.Foundation.Point;
using Alletra.App.UI;
using Alletra.App.Editor;
using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System.Numerics;
using Windows.UI.Text;
using Microsoft.UI.Input;
using System.Text.Json;
using Alletra.App.UI.Director;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Alletra.App.UI.Editor;

using UI = Alletra.App.Theme.UI;
using Shapes = Microsoft.UI.Xaml.Shapes;
using TimelineMarker = Alletra.Core.TimelineMarker;

// The timeline: ruler, marks, clip lanes, playhead, and Premiere-style track headers.
internal sealed class TimelineView : Grid
{
    #region Layout

    /// <summary>
    /// Vertical layout in pixels. LaneHeight plus LaneGap is the pitch of every layer, audio and
    /// auxiliary row, and ClipHeight is the main video row. With two layer rows and no typing
    /// strip, ClipTop = 36 + 2 × 38 = 112.
    /// </summary>
    public const double RulerHeight = 28, RulerGap = 8, ClipHeight = 50, LaneHeight = 32, LaneGap = 6, BottomPad = 18;
    /// <summary>
    /// Pad is the horizontal margin before time zero and after the end, so X(0) is 30. LayersTop is
    /// where the first row starts; the header stack gets the same top padding so that headers line
    /// up with their lanes.
    /// </summary>
    public const double Pad = 30, LayersTop = 36;

    // The rows above the clip lane: layer tracks, highest on top, below the "New layer" prompt
    // row whenever there is room for another.
    int layerRows;
    /// <summary>
    /// Number of audio rows under the clip row, taken from TimelineAudioLanes.Rows. In
    /// ArrangeHeaders, the row whose index equals the editor's audio track count becomes the
    /// "Audio" prompt row.
    /// </summary>
    int audioRows;
    // Auxiliary lanes shown right below Audio, in this order regardless of toggle order.
    public enum LaneKind
    {
        Zoom, Camera, Mask, Keys
    }

    /// <summary>
    /// Typing segments from the editor. When there are any, a 20 px strip sits between the layer
    /// rows and the clip row, which pushes ClipTop and everything below it down.
    /// </summary>
    List<TypingSegment> typing = [];
    const double TypingStrip = 20;
    List<LaneKind> shownLanes = [];
    /// <summary>
    /// Holds the "Typing" pills. PlaceLanes puts it at the top of the typing strip, just above
    /// ClipTop.
    /// </summary>
    readonly Canvas typingLane = new() { Height = TypingStrip };
    /// <summary>
    /// Auxiliary lane views and their headers, keyed by kind. PlaceLanes shows, hides and positions
    /// the views, and ArrangeHeaders appends the headers in shownLanes order, so the two columns
    /// stay in step.
    /// </summary>
    readonly Dictionary<LaneKind, FrameworkElement> laneViews = [];
    readonly Dictionary<LaneKind, FrameworkElement> laneHeaders = [];

    /// <summary>
    /// Set from the viewport's SizeChanged event. It is zero until the first size arrives, and
    /// Relayout then falls back on a 100 px lane.
    /// </summary>
    double viewportWidth;

    double TypingHeight => typing.Count > 0 ? TypingStrip : 0;
    /// <summary>
    /// Worked example: with one layer row and typing present, ClipTop = 36 + 38 + 20 = 94, AudioTop
    /// = 144, and with two audio rows ZoomTop = 144 + 76 + 6 = 226.
    /// </summary>
    double ClipTop => LayersTop + layerRows * (LaneHeight + LaneGap) + TypingHeight;
    double AudioTop => ClipTop + ClipHeight;
    double ZoomTop => AudioTop + audioRows * (LaneHeight + LaneGap) + 6;

    /// <summary>
    /// Decides which auxiliary lanes appear. Zoom is listed first in every case. Camera needs a
    /// camera plus either existing layouts or the "layouts" toggle. Mask needs existing masks or
    /// the "masks" toggle. Keys needs both recorded keys and the "shortcuts" toggle. Relayout
    /// compares the result with shownLanes to tell whether the height must change.
    /// </summary>
    List<LaneKind> ComputeLanes()
    {
        var lanes = new List<LaneKind> { LaneKind.Zoom };
        if (Model.HasCamera && (Model.Document.Layouts is { Count: > 0 } || Model.IsTrackOn("layouts")))
        {
            lanes.Add(LaneKind.Camera);
        }

        if (Model.Document.Masks is { Count: > 0 } || Model.IsTrackOn("masks"))
        {
            lanes.Add(LaneKind.Mask);
        }

        if (Model.Bundle.Input.Keys is { Count: > 0 } && Model.IsTrackOn("shortcuts"))
        {
            lanes.Add(LaneKind.Keys);
        }

        return lanes;
    }

    /// <summary>
    /// A lane's row is its index in shownLanes times the row pitch, below ZoomTop. A lane that is
    /// not shown has index -1, which is clamped to the first row; PlaceLanes asks only for shown
    /// lanes.
    /// </summary>
    double LaneTop(LaneKind lane) =>
        ZoomTop + Math.Max(0, shownLanes.IndexOf(lane)) * (LaneHeight + LaneGap);

    /// <summary>
    /// n lanes with n − 1 gaps between them, plus the bottom pad. With ZoomTop 226 and two lanes,
    /// that is 226 + 64 + 6 + 18 = 314. This value sizes the control, the stage, the playhead line
    /// and the range band.
    /// </summary>
    double TotalHeight => ZoomTop + shownLanes.Count * LaneHeight + (shownLanes.Count - 1) * LaneGap + BottomPad;

    public double DesiredTimelineHeight => TotalHeight;

    public EditorModel Model { get; }
    /// <summary>
    /// Created in OnLoaded from the bundle's video path. Release disposes it and sets it to null,
    /// so the next Loaded builds a new one.
    /// </summary>
    public TimelineMedia Media { get; private set; }

    #endregion
    #region Geometry

    /// <summary>
    /// Horizontal scroll in stage pixels. ScrollTo keeps it within 0 to ContentWidth −
    /// viewportWidth.
    /// </summary>
    public double ScrollX { get; private set; }
    /// <summary>
    /// Stage width of the span from time 0 to Duration: the viewport width minus both pads, times
    /// the timeline zoom.
    /// </summary>
    public double LaneWidth { get; private set; }
    /// <summary>
    /// Pixels per second, which is LaneWidth divided by Duration. Relayout sets it, and X, T, Snap
    /// and the ruler all depend on it.
    /// </summary>
    public double Pps { get; private set; }
    public double ContentWidth => LaneWidth + 2 * Pad;

    /// <summary>
    /// Time to stage x. With Pps 20, t = 3 s lands at 30 + 60 = 90.
    /// </summary>
    public double X(double t) => Pad + t * Pps;
    /// <summary>
    /// Stage x to time, clamped to the timeline. With Pps 20, x = 90 gives 3 s, while x = 10 gives
    /// a negative time that clamps to 0. The divisor has a floor, so a zero Pps cannot divide by
    /// zero.
    /// </summary>
    public double T(double x) => Math.Clamp((x - Pad) / Math.Max(1e-9, Pps), 0, Model.Duration);

    // True while the user is dragging on the canvas. Rebuilding the canvas mid-drag would
    // cancel the pointer gesture, so a relayout that arrives during one is deferred until the
    // gesture ends.
    public bool Interacting { get; set; }

    /// <summary>
    /// Clearing loaded before SyncFrameHook makes the hook drop its Rendering handler if it holds
    /// one. Then the media is disposed. This runs on every Unloaded.
    /// </summary>
    public void Release()
    {
        loaded = false;
        SyncFrameHook();
        Media?.Dispose();
        Media = null;
    }

    #endregion

    #region Headers

    // Track headers live in their own column on the left, like Premiere.
    public event Action DesiredHeightChanged;

    // The column is user-resizable; the divider beside it is the handle.
    ColumnDefinition headerColumn;
    /// <summary>
    /// The star column that holds the stage and the scrollbar. Wheel, skim and autoscroll positions
    /// are read relative to it.
    /// </summary>
    readonly Grid viewport;
    readonly Canvas stage;
    /// <summary>
    /// The only horizontal scroll mechanism. ScrollTo sets its X to −ScrollX, which moves every
    /// stage child together.
    /// </summary>
    readonly TranslateTransform stageShift;
    readonly Canvas ruler, markers;
    readonly Shapes.Rectangle rulerBand;
    readonly Border headerBand;
    readonly TimelineClipLane clips;
    readonly TimelineZoomLane zooms;
    readonly TimelineCameraLane cameras;
    readonly TimelineMaskLane masks;
    readonly TimelineLayerLanes layers;
    /// <summary>
    /// The round "+" buttons beside time zero and the end of the clip row. They are visible only
    /// while the pointer is over the viewport.
    /// </summary>
    readonly Border bookendBefore, bookendAfter;
    readonly TimelineAudioLanes audioLanes;
    readonly TimelineKeysLane keys;
    readonly StackPanel headerStack;
    /// <summary>
    /// Assigned in BuildSnapGuide. ApplyHeight resizes both whenever the total height changes.
    /// </summary>
    Shapes.Rectangle snapLine;
    Grid snapGlow;
    readonly Canvas overlay, rangeLayer;
    readonly Canvas playhead;
    readonly Shapes.Rectangle playheadLine;
    readonly Canvas skimmer;
    readonly Shapes.Line skimLine;
    readonly Border skimBadge;
    readonly TextBlock skimText;
    readonly VectorIcon skimScissors;
    readonly Canvas snapGuide;

    readonly Border scrollbar;

    (double Start, double End) rulerRange;
    /// <summary>
    /// The last key that Relayout rebuilt for. A matching key means only the selection needs
    /// refreshing.
    /// </summary>
    string signature;
    int lastSegmentCount;
    /// <summary>
    /// Segment count and output boundaries from the previous Relayout. DetectSplit compares against
    /// them to find the boundary a new cut created.
    /// </summary>
    List<double> lastBoundaries;
    /// <summary>
    /// Set when a relayout arrives during a drag. EndInteraction then runs one forced rebuild.
    /// </summary>
    bool pendingRebuild;
    /// <summary>
    /// Built once in BuildHeaders and re-added by every ArrangeHeaders, because that method clears
    /// the stack.
    /// </summary>
    FrameworkElement videoHeader;
    /// <summary>
    /// The text of the last sweep's second item. A sweep with a different value counts as new and
    /// flashes its bars.
    /// </summary>
    string sweepShown;
    /// <summary>
    /// The elements DrawCloudMarks added to markers, so it can remove only its own on a sync
    /// update.
    /// </summary>
    readonly List<UIElement> cloudMarks = [];
    bool loaded;

    /// <summary>
    /// The speed slider's value, shared by every typing flyout, so the last chosen speed carries
    /// over to the next flyout opened.
    /// </summary>
    double typingSpeed;
    public double ViewportWidth => viewportWidth;

    /// <summary>A resizable header column beside the scrolling stage of ruler, tracks and lanes.</summary>
    public TimelineView(EditorModel model)
    {
        Model = model;
        // Columns: the saved header width, a 9 px divider, then the viewport, which takes the
        // remaining width.
        headerColumn = new ColumnDefinition { Width = new GridLength(Settings.TimelineHeaderWidth) };
        ColumnDefinitions.Add(headerColumn);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        headerStack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        headerBand = new Border { Height = RulerHeight, VerticalAlignment = VerticalAlignment.Top, Background = Tokens.Panel };
        // The header list and headerBand share one cell. The ruler-height band sits over the top
        // of the headers, and PinRuler moves it together with the ruler.
        Children.Add(new Grid { Children = { BuildHeaders(), headerBand } });
        var divider = BuildDivider();
        Grid.SetColumn(divider, 1);
        Children.Add(divider);

        stageShift = new TranslateTransform();
        stage = new Canvas { RenderTransform = stageShift };
        ruler = new Canvas { Height = RulerHeight };
        markers = new Canvas();
        // A fixed 100000 px width lets the ruler background cover the stage at any zoom without
        // being resized.
        rulerBand = new Shapes.Rectangle { Height = RulerHeight, Width = 100000, Fill = Tokens.Panel };
        rangeLayer = new Canvas { IsHitTestVisible = false };
        overlay = new Canvas { IsHitTestVisible = false };
        clips = new TimelineClipLane(this);
        zooms = new TimelineZoomLane(this);
        cameras = new TimelineCameraLane(this);
        masks = new TimelineMaskLane(this);
        keys = new TimelineKeysLane(this);
        layers = new TimelineLayerLanes(this);
        audioLanes = new TimelineAudioLanes(this);
        laneViews[LaneKind.Zoom] = zooms;
        laneViews[LaneKind.Camera] = cameras;
        laneViews[LaneKind.Mask] = masks;
        laneViews[LaneKind.Keys] = keys;
        // Layer rows start at a fixed top. The other lanes are positioned by PlaceLanes because
        // their tops depend on row counts.
        Canvas.SetTop(layers, LayersTop);
        bookendBefore = BookendButton(true);
        bookendAfter = BookendButton(false);
        // Bookends start hidden and do not take hits until the pointer enters the viewport.
        SetBookends(false);

        skimmer = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        skimLine = new Shapes.Line();
        skimText = UI.Text("", 10, UI.Semibold, Tokens.Black, true);
        skimScissors = UI.Icon("scissors", 9, Tokens.White);
        skimBadge = new Border { CornerRadius = new(5), Padding = new(5, 1, 5, 1) };
        snapGuide = new Canvas { IsHitTestVisible = false, Opacity = 0 };
        playhead = new Canvas();
        playheadLine = BuildPlayhead();
        BuildSkimmer();
        BuildSnapGuide();

        // Child order is z-order: later children draw on top. Lanes sit at the bottom, then
        // bubbles, bookends, the flash overlay, the snap guide and the skimmer, then the ruler
        // band, range, ruler and marks, with the playhead last. Because the band is above the
        // lanes, a pinned ruler covers whatever lane content it moves over.
        foreach (UIElement part in (UIElement[])[typingLane, layers, clips, audioLanes, zooms, cameras, masks, keys,
            clips.BubbleLayer, bookendBefore, bookendAfter, overlay, snapGuide, skimmer, rulerBand, rangeLayer, ruler, markers, playhead])
            stage.Children.Add(part);

        // A thin thumb-only scrollbar pinned to the bottom of the viewport. UpdateScrollbar shows
        // it only when the timeline is zoomed in and wider than the view.
        scrollbar = new Border
        {
            Height = 5, CornerRadius = new(2.5), Background = Tokens.PrimaryAt(0.35), Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 0, 3),
        };
        // Any background brush makes empty parts of the viewport receive pointer events, which the
        // wheel, skim and bookend hover handlers depend on.
        viewport = new Grid { Background = Tokens.Clear, Children = { stage, scrollbar } };
        Grid.SetColumn(viewport, 2);
        Children.Add(viewport);

        WireRuler();
        WireSkimmer();
        WireScrollbar();
        WireMainDrop();
        // The first SizeChanged runs the first forced Relayout, because lane geometry needs the
        // viewport width.
        viewport.SizeChanged += OnSizeChanged;
        viewport.PointerWheelChanged += OnWheel;
        viewport.PointerEntered += (_, _) => SetBookends(true);
        viewport.PointerExited += (_, _) => SetBookends(false);
        Model.Changed += OnToggle;
        Model.SelectionChanged += OnSelectionChanged;
        Model.PlayStateChanged += OnPlayingChanged;
        Model.DirectorChanged += DrawMarkers;
        Model.SyncChanged += DrawCloudMarks;
        // Binder callbacks run on every binder refresh. Editor edits relayout through the
        // signature check, while playhead and range changes only redraw their own parts.
        Model.Binder.Add(OnEditorChanged);
        Model.Binder.Add(OnPlayheadChanged);
        Model.Binder.Add(DrawRange);
        Loaded += OnLoaded;
        // Two Unloaded handlers: one detaches the sync-change handler, the other releases the
        // frame hook and the media.
        Unloaded += OnUnloaded;
        Unloaded += ReleaseOnUnload;
        // Sizes the control before the first layout, while the row counts are still zero.
        ApplyHeight();
    }

    /// <summary>
    /// Creates the four auxiliary lane headers once, each with its add action. Adding a zoom then
    /// reselects the editor's selection; the Keys header gets no add action, so it shows no plus
    /// bubble.
    /// </summary>
    FrameworkElement BuildHeaders()
    {
        var stack = headerStack;
        stack.Padding = new(0, LayersTop, 0, 0);
        stack.Spacing = LaneGap;
        var zoom = Header("plus.magnifyingglass", "Zoom", LaneHeight, () =>
        {
            Model.AddZoomAtPlayhead();
            Model.Select(Model.Editor.Selection);
        });
        var camera = Header("person.crop.square", "Camera", LaneHeight, () => Model.AddLayoutAtPlayhead(LayoutKind.Split));
        var keyHeader = Header("keyboard", "Keys", LaneHeight, null);
        var mask = Header("rectangle.dashed", "Mask", LaneHeight, () => Model.AddMaskAtPlayhead(MaskKind.Blur));
        laneHeaders[LaneKind.Zoom] = zoom;
        laneHeaders[LaneKind.Mask] = mask;
        laneHeaders[LaneKind.Camera] = camera;
        laneHeaders[LaneKind.Keys] = keyHeader;
        videoHeader = Header("film", "Video", ClipHeight, null);
        ArrangeHeaders();
        return stack;
    }

    /// <summary>
    /// Rebuilds the header column top to bottom so it mirrors the canvas: layer rows from highest
    /// to lowest, the typing spacer, Video, the audio rows, then the shown auxiliary lanes. With
    /// layerRows 3 and TrackCount 2, rows 2, 1 and 0 give "New layer", "Track 3" and "Track 2";
    /// numbering starts at 2 because Video is the first track.
    /// </summary>
    void ArrangeHeaders()
    {
        var stack = headerStack;
        stack.Children.Clear();
        for (int row = layerRows - 1; row >= 0; row--)
        {
            if (row == Model.Editor.TrackCount)
            {
                stack.Children.Add(Header("square.3.layers.3d", "New layer", LaneHeight, () => Model.ShowLayerPanel(), null, Tokens.TertiaryText));
            }
            else
            {
                stack.Children.Add(Header("square.3.layers.3d", $"Track {row + 2}", LaneHeight, null, new TrackToggles(Model, $"layer.{row}", false)));
            }
        }

        if (typing.Count > 0)
        {
            // 14 px plus the stack's 6 px spacing equals the 20 px typing strip, so Video stays
            // aligned with the clip row.
            stack.Children.Add(new Border { Height = 14 });
        }

        stack.Children.Add(videoHeader);
        // Audio rows count up from 1. With audioRows 2 and one audio track, the headers are "Audio
        // 1" and then the "Audio" prompt, which opens the Audio inspector tab.
        for (int row = 0; row < audioRows; row++)
        {
            if (row == Model.Editor.AudioTrackCount)
            {
                stack.Children.Add(Header("waveform", "Audio", LaneHeight, () => Model.ShowTab(InspectorTab.Audio), null, Tokens.TertiaryText));
            }
            else
            {
                stack.Children.Add(Header("waveform", $"Audio {row + 1}", LaneHeight, null, new TrackToggles(Model, $"audio.{row}", true)));
            }
        }

        foreach (var lane in shownLanes)
        {
            stack.Children.Add(laneHeaders[lane]);
        }
    }

    /// <summary>
    /// A header row with the icon and title in a star column. The plus bubble and any track
    /// controls both go into the auto column on the right. ink defaults to the secondary text
    /// colour; prompt rows pass a fainter tone.
    /// </summary>
    static Grid Header(string symbol, string title, double height, Action add, UIElement controls = null, SolidColorBrush ink = null)
    {
        var header = new Grid { Height = height, Padding = new(14, 0, 8, 0), Background = Tokens.Clear };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var glyph = new Border { Width = 14, Child = UI.Icon(symbol, 11, ink ?? Tokens.SecondaryText) };
        header.Children.Add(UI.HStack(7, glyph, UI.Text(title, 11, UI.Medium, ink ?? Tokens.SecondaryText)));
        if (add is not null)
        {
            // A plus bubble that grows in on hover and adds an item at the playhead.
            var plus = TimelineGeometry.PlusBubble(20, Tokens.PrimaryAt(0.1), Tokens.Primary);
            // Starts invisible and shrunk to 0.6 around (10, 10), the centre of the 20 px bubble,
            // so the hover spring grows it in place.
            plus.Opacity = 0;
            plus.Scale = new(0.6f, 0.6f, 1);
            plus.CenterPoint = new(10, 10, 0);
            ToolTipService.SetToolTip(plus, "Add " + title.ToLowerInvariant() + " at the playhead");
            plus.Tapped += (_, e) =>
            {
                // Handled, so the tap that adds an item is not also handled by the header or the
                // controls beneath it.
                e.Handled = true;
                add();
            };
            Grid.SetColumn(plus, 1);
            header.Children.Add(plus);
            // On hover the bubble fades in and springs to full size; on exit it fades out and
            // springs back to 0.6.
            Motion.Hover(header,
                () =>
                {
                    Motion.Fade(plus, 1, 0.15);
                    Motion.Spring(plus, "Scale", Vector3.One, 0.3, 0.7);
                },
                () =>
                {
                    Motion.Fade(plus, 0, 0.15);
                    Motion.Spring(plus, "Scale", new Vector3(0.6f, 0.6f, 1), 0.3, 0.9);
                });
        }

        if (controls is not null)
        {
            Grid.SetColumn((FrameworkElement)controls, 1);
            header.Children.Add(controls);
        }

        return header;
    }

    /// <summary>
    /// Builds the divider handle. Its drag state lives in locals shared by the handler closures,
    /// and the hit grid fills the 9 px column, which is wider than the 1 px line drawn on it.
    /// </summary>
    FrameworkElement BuildDivider()
    {
        // A thin handle between the headers and the lanes, so the column can be made narrower
        // for a long project or wider for long names. Double-click puts it back.
        var line = new Border
        {
            Width = 1, Background = Tokens.PrimaryAt(0.06), HorizontalAlignment = HorizontalAlignment.Center,
        };
        var hit = new Grid { Background = Tokens.Clear };
        hit.Children.Add(line);
        bool dragging = false, hovering = false;
        double startX = 0, startWidth = 0;
        // Widens and tints the line while the pointer is over it or dragging it, and restores it
        // otherwise.
        void Drawn()
        {
            bool on = dragging || hovering;
            line.Width = on ? 2 : 1;
            line.Background = on ? Tokens.AccentAt(0.8) : Tokens.PrimaryAt(0.06);
        }

        hit.PointerEntered += (_, _) =>
        {
            hovering = true;
            Drawn();
            SetCursor(InputSystemCursorShape.SizeWestEast);
        };
        hit.PointerExited += (_, _) =>
        {
            hovering = false;
            Drawn();
            // A drag that leaves the handle keeps the resize cursor until it ends.
            if (!dragging)
            {
                SetCursor(null);
            }
        };
        hit.PointerPressed += (_, e) =>
        {
            dragging = true;
            // Measured relative to the whole TimelineView, not the handle, because the handle
            // itself moves as the column resizes.
            startX = e.GetCurrentPoint(this).Position.X;
            startWidth = headerColumn.ActualWidth;
            // Capture keeps move events coming after the pointer outruns the thin handle.
            hit.CapturePointer(e.Pointer);
            Drawn();
            e.Handled = true;
        };
        hit.PointerMoved += (_, e) =>
        {
            if (!dragging)
            {
                return;
            }

            // The new width is the start width plus the pointer's travel, kept within 96 to 320.
            // Starting at 150 and dragging 200 px right stops at 320.
            headerColumn.Width = new GridLength(Math.Clamp(startWidth + e.GetCurrentPoint(this).Position.X - startX, 96, 320));
        };
        // Shared by release and capture loss. The guard makes sure only the first of the two saves
        // the width and resets the look.
        void EndDrag()
        {
            if (!dragging)
            {
                return;
            }

            dragging = false;
            Settings.TimelineHeaderWidth = headerColumn.Width.Value;
            Drawn();
            if (!hovering)
            {
                SetCursor(null);
            }
        }

        hit.PointerReleased += (_, _) => EndDrag();
        hit.PointerCaptureLost += (_, _) => EndDrag();
        // A double tap resets the column to 150 px and saves that width.
        hit.DoubleTapped += (_, _) =>
        {
            headerColumn.Width = new GridLength(150);
            Settings.TimelineHeaderWidth = 150;
        };
        return hit;
    }

    /// <summary>
    /// Sets the cursor for the whole timeline control; null returns it to the default.
    /// </summary>
    public void SetCursor(InputSystemCursorShape? shape = null) =>
        ProtectedCursor = shape is { } s ? InputSystemCursor.Create(s) : null;

    /// <summary>
    /// The central rebuild. It computes lane width and scale, builds a key from everything that is
    /// drawn, and on a match only refreshes selection. Otherwise it updates row geometry, scroll,
    /// ruler, marks and typing pills, rebuilds every lane, and repositions the bookends, scrollbar
    /// and playhead. During a drag it only records that a rebuild is owed.
    /// </summary>
    void Relayout(bool force)
    {
        if (Interacting)
        {
            pendingRebuild = true;
            return;
        }

        // With a 1060 px viewport and zoom 2, the lane is (1060 − 60) × 2 = 2000 px; a 100 s
        // timeline then gives 20 px per second. A viewport narrower than 160 px still gets a 100
        // px lane before zoom.
        double laneWidth = Math.Max(viewportWidth - 2 * Pad, 100) * Model.TimelineZoom;
        double pps = laneWidth / Math.Max(0.01, Model.Duration);
        // Everything that changes what is drawn; an unchanged key only needs the selection refreshed.
        var json = AlletraJson.Compact;
        // Formatting laneWidth to three decimals and the duration to four means tiny floating
        // changes in size do not count as a change.
        string key = $"{laneWidth:0.###}|{Model.Duration:0.####}|{Model.CutMode}|"
            + JsonSerializer.Serialize(Model.Document.Slices, json)
            + JsonSerializer.Serialize(Model.Document.Zooms, json)
            + JsonSerializer.Serialize(Model.Document.Markers, json)
            + JsonSerializer.Serialize(Model.Document.Layouts, json)
            + Model.HasCamera.ToString()
            + JsonSerializer.Serialize(Model.Document.Masks, json)
            + JsonSerializer.Serialize(Model.Document.HiddenShortcuts, json)
            + Model.Style.SingleKeyShortcuts.ToString();
        key = key + JsonSerializer.Serialize(Model.Document.Overlays, json)
            + JsonSerializer.Serialize(Model.Document.Tracks, json)
            + JsonSerializer.Serialize(Model.Document.Audio, json);
        var lanes = ComputeLanes();
        var segments = Model.Editor.TypingSegments;
        // The lane list and rounded typing segment spans complete the key, so toggling a lane or a
        // new typing segment also forces a rebuild.
        key = key + string.Join(",", lanes) + string.Join(",", segments.Select(t => $"{t.Start:0.##}-{t.End:0.##}"));
        if (!force && key == signature)
        {
            clips.UpdateSelection();
            zooms.UpdateSelection();
            cameras.UpdateSelection();
            masks.UpdateSelection();
            layers.UpdateSelection();
            return;
        }

        int rows = TimelineLayerLanes.Rows(Model);
        int audio = TimelineAudioLanes.Rows(Model);
        bool hasTyping = segments.Count > 0;
        // A change in lanes, row counts or typing presence alters the vertical geometry, so
        // ApplyHeight resizes and repositions everything (its PlaceLanes also rebuilds the
        // headers). Otherwise only the headers are rebuilt, since track counts and prompt rows can
        // change without a change in row count.
        if (!lanes.SequenceEqual(shownLanes) || rows != layerRows || audio != audioRows || hasTyping != typing.Count > 0)
        {
            // Assigned before ApplyHeight so that TypingHeight, and with it ClipTop, already
            // reflect the new segments.
            typing = segments;
            shownLanes = lanes;
            layerRows = rows;
            audioRows = audio;
            ApplyHeight();
        }
        else
        {
            ArrangeHeaders();
        }

        signature = key;
        LaneWidth = laneWidth;
        Pps = pps;
        stage.Width = ContentWidth;
        // Runs before clips.Rebuild so the clip lane sees PendingSplitAt for the cut that has just
        // happened.
        DetectSplit();
        // Re-clamps the current scroll against the new content width; zooming out can make the old
        // offset too large.
        ScrollTo(ScrollX);
        // Resets the cached span so the ruler redraws at the new scale even when the scroll did
        // not move.
        rulerRange = (double.NaN, double.NaN);
        DrawRuler();
        DrawMarkers();
        // When the geometry did not change, this is where new typing segment times take effect
        // before the pills are redrawn.
        typing = segments;
        DrawTyping();
        clips.Rebuild();
        zooms.Rebuild();
        cameras.Rebuild();
        masks.Rebuild();
        keys.Rebuild();
        layers.Rebuild();
        audioLanes.Rebuild();
        PlaceBookends();
        UpdateScrollbar();
        UpdatePlayhead(true);
        // The playhead line spans from under the ruler to near the bottom of the current height.
        playheadLine.Height = TotalHeight - RulerHeight - 4;
    }

    /// <summary>
    /// Redraws the marked range on every binder refresh from scratch; clearing first and returning
    /// on no range removes a stale band.
    /// </summary>
    void DrawRange()
    {
        // The marked in/out range: a tinted band with an edge and a flag at each set mark.
        rangeLayer.Children.Clear();
        if (Model.MarkedRange is not { } range)
        {
            return;
        }

        // At least 2 px wide, so an in point equal to the out point still shows.
        double width = Math.Max(2, (range.Item2 - range.Item1) * Pps);
        double height = TotalHeight - 14;
        void Edge(double x)
        {
            var edge = new Shapes.Rectangle { Width = 2, Height = height, Fill = Tokens.AccentBrush };
            Canvas.SetLeft(edge, x - 1);
            Canvas.SetTop(edge, 4);
            rangeLayer.Children.Add(edge);
        }

        void Flag(string text, double x)
        {
            var label = UI.Text(text, 9, UI.Bold, Tokens.White);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            var flag = new Border
            {
                Width = 16, Height = 14, CornerRadius = new(3), Background = Tokens.AccentBrush, Child = label,
            };
            Canvas.SetLeft(flag, x);
            Canvas.SetTop(flag, 2);
            rangeLayer.Children.Add(flag);
        }

        var fill = new Shapes.Rectangle
        {
            Width = width, Height = height,
            Fill = new LinearGradientBrush
            {
                StartPoint = new(0.5, 0), EndPoint = new(0.5, 1),
                GradientStops =
                {
                    new GradientStop { Color = Tokens.WithAlpha(Tokens.Accent, 0.22), Offset = 0 },
                    new GradientStop { Color = Tokens.WithAlpha(Tokens.Accent, 0.08), Offset = 1 },
                },
            },
        };
        var band = new Grid { Width = width, Height = height, Children = { fill } };
        Canvas.SetLeft(band, X(range.Item1));
        Canvas.SetTop(band, 4);
        rangeLayer.Children.Add(band);
        // The band appears for any marked range, but edges and flags appear only for marks that
        // are actually set.
        if (Model.MarkIn is not null)
        {
            Edge(X(range.Item1));
            // The 16 px "I" flag starts 1 px left of its edge and extends right. The "O" flag
            // spans from 15 px left of its edge to 1 px right of it. Both therefore sit over the
            // band.
            Flag("I", X(range.Item1) - 1);
        }

        if (Model.MarkOut is not null)
        {
            Edge(X(range.Item2));
            Flag("O", X(range.Item2) - 15);
        }
    }

    /// <summary>
    /// Shows the auxiliary lanes in shownLanes and collapses the rest, puts the clip, bubble, audio
    /// and typing layers at their tops, then rebuilds the headers to match.
    /// </summary>
    void PlaceLanes()
    {
        foreach (var (lane, view) in laneViews)
        {
            bool shown = shownLanes.Contains(lane);
            view.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (shown)
            {
                Canvas.SetTop(view, LaneTop(lane));
            }
        }

        Canvas.SetTop(clips, ClipTop);
        Canvas.SetTop(clips.BubbleLayer, ClipTop);
        Canvas.SetTop(audioLanes, AudioTop);
        Canvas.SetTop(typingLane, LayersTop + layerRows * (LaneHeight + LaneGap));
        ArrangeHeaders();
    }

    /// <summary>
    /// Typing segments are in source time, so each is mapped to output time. Segments that map to
    /// no output range are skipped, and each pill sits at its output start.
    /// </summary>
    void DrawTyping()
    {
        typingLane.Children.Clear();
        foreach (var segment in typing)
        {
            if (Model.Map.OutputRange(segment.Start, segment.End) is not { } range)
            {
                continue;
            }

            var pill = new Border
            {
                CornerRadius = new(10), Padding = new(7, 2, 7, 2), Background = Tokens.AccentAt(0.9),
                Child = UI.HStack(4, UI.Icon("keyboard", 9, Tokens.White), UI.Text("Typing", 9, UI.Semibold, Tokens.White)),
            };
            Motion.Pressable(pill, 0.96);
            pill.Tapped += (_, e) =>
            {
                e.Handled = true;
                ShowTypingFlyout(pill, segment);
            };
            Canvas.SetLeft(pill, X(range.Item1));
            Canvas.SetTop(pill, 1);
            typingLane.Children.Add(pill);
        }
    }

    /// <summary>
    /// Builds a fresh flyout for one segment with its own Binder. The slider writes into the shared
    /// typingSpeed, and Apply speeds up only this segment, while Apply to All walks the editor's
    /// typing segments at click time.
    /// </summary>
    void ShowTypingFlyout(FrameworkElement anchor, TypingSegment segment)
    {
        var binder = new Binder();
        var flyout = new Flyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom };
        var stack = UI.VStack(12,
            UI.Text("Speed up typing", 14, UI.Semibold, null),
            UI.Wrap(UI.Text("You're typing during this part of the recording. Speed it up so viewers don't wait.", 12, null, Tokens.SecondaryText)),
            UI.SliderRow(binder, "Speed", () => typingSpeed, v => typingSpeed = v, 1.5, 8, 3, v => $"{v:0.0}×", null, false));
        var applyAll = UI.SecondaryButton("Apply to All", () =>
        {
            flyout.Hide();
            foreach (var each in Model.Editor.TypingSegments)
            {
                Model.Editor.SpeedUp(each, typingSpeed);
            }
        });
        var apply = UI.AccentButton("Apply", () =>
        {
            flyout.Hide();
            Model.Editor.SpeedUp(segment, typingSpeed);
        }, 28);
        // Apply to All on the left, an empty star column between, and Apply on the right.
        var buttons = new Grid();
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.Children.Add(applyAll);
        Grid.SetColumn(apply, 2);
        buttons.Children.Add(apply);
        stack.Children.Add(buttons);
        stack.Width = 270;
        flyout.Content = stack;
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Pushes TotalHeight into the control, the stage and every full-height element, repositions
    /// the lanes, and then raises DesiredHeightChanged so the host can resize.
    /// </summary>
    void ApplyHeight()
    {
        Height = TotalHeight;
        stage.Height = TotalHeight;
        PlaceLanes();
        playheadLine.Height = TotalHeight - RulerHeight - 4;
        // The skim line stops 4 px into the bottom pad.
        skimLine.Y2 = TotalHeight - BottomPad + 4;
        if (snapLine is not null)
        {
            snapLine.Height = TotalHeight - RulerHeight - BottomPad;
        }

        if (snapGlow is not null)
        {
            snapGlow.Height = TotalHeight - RulerHeight - BottomPad;
        }

        DesiredHeightChanged?.Invoke();
    }

    /// <summary>
    /// Called when a gesture ends. A rebuild deferred during the drag runs now, forced, so it
    /// happens even if the key happens to match.
    /// </summary>
    public void EndInteraction()
    {
        Interacting = false;
        if (pendingRebuild)
        {
            pendingRebuild = false;
            Relayout(true);
        }
    }

    /// <summary>
    /// Cut detection: boundaries are the output starts of every segment but the first. With [10]
    /// before and [4, 10] now, the count rose from 2 to 3, so 4 is the new boundary and becomes
    /// PendingSplitAt. The lastSegmentCount &gt; 0 test skips the first call, when there are no
    /// previous boundaries. Any other change in count records nothing.
    /// </summary>
    void DetectSplit()
    {
        // One more segment than before means a cut; the boundary that is new is where it landed.
        var segments = Model.Map.Segments;
        var boundaries = segments.Skip(1).Select(s => s.OutStart).ToList();
        if (segments.Count == lastSegmentCount + 1 && lastSegmentCount > 0)
        {
            // Two boundaries are treated as the same within 1 ms. NaN is the default when every
            // boundary matches.
            double added = boundaries.FirstOrDefault(b => !lastBoundaries.Any(o => Math.Abs(o - b) < 0.001), double.NaN);
            if (!double.IsNaN(added))
            {
                clips.PendingSplitAt = added;
            }
        }

        lastSegmentCount = segments.Count;
        lastBoundaries = boundaries;
    }

    /// <summary>
    /// Gives no scroll outside a drag. During one, it scrolls for a pointer near the edge and
    /// returns the pixels actually scrolled, so callers can shift their pointer coordinates by the
    /// same amount.
    /// </summary>
    public double AutoScrollNudge(PointerRoutedEventArgs e)
    {
        if (!Interacting)
        {
            return 0;
        }

        return NudgeAt(e.GetCurrentPoint(viewport).Position.X);
    }

    /// <summary>
    /// Returns 0 when the content fits the viewport. Otherwise it returns the real scroll change
    /// after clamping, which can be less than the nudge at either end: at ScrollX 990 with a
    /// maximum of 1000, a nudge of 30 returns 10.
    /// </summary>
    double NudgeAt(double x)
    {
        if (ContentWidth <= viewportWidth + 1)
        {
            return 0;
        }

        double nudge = TimelineScroll.Nudge(x, viewportWidth);
        if (nudge == 0)
        {
            return 0;
        }

        double before = ScrollX;
        ScrollTo(ScrollX + nudge);
        return ScrollX - before;
    }

    /// <summary>
    /// Clamps and applies the scroll. Content of 2060 in a 1000 px viewport allows 0 to 1060. The
    /// scrollbar, ruler span and visible clips are updated from the new offset.
    /// </summary>
    public void ScrollTo(double x)
    {
        ScrollX = Math.Clamp(x, 0, Math.Max(0, ContentWidth - viewportWidth));
        stageShift.X = -ScrollX;
        UpdateScrollbar();
        DrawRuler();
        clips.UpdateVisible();
    }

    /// <summary>
    /// Shown only when zoomed past 1.01 and wider than the viewport. The thumb width is
    /// viewport²/content with a 24 px minimum, and its position is proportional to the scroll.
    /// Viewport 1000 with content 2000 gives a 500 px thumb; ScrollX 500 of a maximum 1000 places
    /// it at (1000 − 500) × 0.5 = 250.
    /// </summary>
    void UpdateScrollbar()
    {
        bool show = Model.TimelineZoom > 1.01 && ContentWidth > viewportWidth + 1;
        scrollbar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            return;
        }

        double fraction = viewportWidth / ContentWidth;
        scrollbar.Width = Math.Max(24, viewportWidth * fraction);
        scrollbar.Translation = new((float)((viewportWidth - scrollbar.Width) * (ScrollX / Math.Max(1, ContentWidth - viewportWidth))), 0, 0);
    }

    /// <summary>
    /// Drag state is kept in locals shared by the handlers. Capture keeps moves arriving outside
    /// the thin thumb.
    /// </summary>
    void WireScrollbar()
    {
        bool dragging = false;
        double startX = 0, startScroll = 0;
        scrollbar.PointerEntered += (_, _) => scrollbar.Background = Tokens.PrimaryAt(0.6);
        scrollbar.PointerExited += (_, _) =>
        {
            if (!dragging)
            {
                scrollbar.Background = Tokens.PrimaryAt(0.35);
            }
        };
        scrollbar.PointerPressed += (_, e) =>
        {
            dragging = true;
            startX = e.GetCurrentPoint(viewport).Position.X;
            startScroll = ScrollX;
            scrollbar.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        scrollbar.PointerMoved += (_, e) =>
        {
            if (!dragging)
            {
                return;
            }

            double moved = e.GetCurrentPoint(viewport).Position.X - startX;
            double track = Math.Max(1, viewportWidth - scrollbar.Width);
            // Thumb travel scales to scroll travel by the ratio of the scrollable range to the
            // free track. With a 500 px track and 1000 px to scroll, moving the thumb 50 px
            // scrolls 100 px.
            ScrollTo(startScroll + moved / track * (ContentWidth - viewportWidth));
        };
        scrollbar.PointerReleased += (_, _) =>
        {
            dragging = false;
            scrollbar.Background = Tokens.PrimaryAt(0.35);
        };
        scrollbar.PointerCaptureLost += (_, _) =>
        {
            dragging = false;
            scrollbar.Background = Tokens.PrimaryAt(0.35);
        };
    }

    /// <summary>
    /// Returns without handling a plain vertical wheel, so that event keeps routing to the elements
    /// around the timeline.
    /// </summary>
    void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        // Ctrl or Alt zooms around the pointer; a horizontal wheel or Shift scrolls.
        var point = e.GetCurrentPoint(viewport);
        int delta = point.Properties.MouseWheelDelta;
        var modifiers = e.KeyModifiers;
        if ((modifiers & (VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu)) != 0 && !point.Properties.IsHorizontalMouseWheel)
        {
            // Each 120-unit notch multiplies the zoom by e^0.35, about 1.42; a negative delta
            // divides by it.
            ZoomAround(Model.TimelineZoom * Math.Exp(delta / 120.0 * 0.35), point.Position.X);
            e.Handled = true;
            return;
        }

        if (point.Properties.IsHorizontalMouseWheel)
        {
            ScrollTo(ScrollX + delta);
            e.Handled = true;
            return;
        }

        if ((modifiers & VirtualKeyModifiers.Shift) != 0)
        {
            // The sign is flipped, so a downward notch with Shift scrolls toward later times.
            ScrollTo(ScrollX - delta);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Zoom that keeps the time under the pointer fixed. With the pointer at 400, ScrollX 0 and Pps
    /// 20, the anchor is 18.5 s. If the zoom doubles Pps to 40, X(18.5) is 770, so the view scrolls
    /// to 370. The forced Relayout is needed first so X uses the new scale; the binder refresh then
    /// updates controls bound to the zoom.
    /// </summary>
    void ZoomAround(double zoom, double viewportX)
    {
        zoom = Math.Clamp(zoom, 1, Model.MaxTimelineZoom);
        if (Math.Abs(zoom - Model.TimelineZoom) < 1e-6)
        {
            return;
        }

        double anchor = T(viewportX + ScrollX);
        Model.TimelineZoom = zoom;
        Relayout(true);
        ScrollTo(X(anchor) - viewportX);
        Model.Binder.Refresh();
    }

    void DrawRuler()
    {
        // Nothing is drawn before the first layout gives a finite, positive scale.
        if (Pps <= 0 || !double.IsFinite(Pps))
        {
            return;
        }

        // The ruler is drawn a viewport ahead on each side and redrawn only once scrolling leaves that range.
        double left = ScrollX, right = ScrollX + viewportWidth;
        if (!double.IsNaN(rulerRange.Start) && left >= rulerRange.Start && right <= rulerRange.End)
        {
            return;
        }

        double margin = Math.Max(viewportWidth, 200);
        // The cached span reaches one viewport (at least 200 px) beyond each side, clamped to the
        // content.
        rulerRange = (Math.Max(0, left - margin), Math.Min(ContentWidth, right + margin));
        ruler.Children.Clear();
        // The first step whose spacing is at least 84 px, or 1200 s if none. At Pps 20: 0.5 s is
        // 10 px, 1 s is 20, 2 s is 40, and 5 s is 100, so 5 s is chosen.
        double step = Steps.FirstOrDefault(s => s * Pps >= 84, 1200);
        var major = new GeometryGroup();
        var minor = new GeometryGroup();
        // Starts one step before the first aligned tick in the span, so a label that begins just
        // off the left edge is still drawn.
        double t = Math.Max(0, Math.Floor(T(rulerRange.Start) / step) * step - step);
        double end = Math.Min(Model.Duration, T(rulerRange.End));
        int guard = 0;
        // The guard caps the loop at 4000 ticks.
        while (t <= end + 0.0001 && guard++ < 4000)
        {
            double x = X(t);
            major.Children.Add(new RectangleGeometry { Rect = new(x, 20, 1, 8) });
            // Three minor ticks per step at the quarters, dropped once they pass the end of the
            // timeline.
            for (int i = 1; i < 4; i++)
            {
                double tick = t + i * step / 4;
                if (tick <= Model.Duration)
                {
                    minor.Children.Add(new RectangleGeometry { Rect = new(X(tick), 24, 1, 4) });
                }
            }

            // Sub-second steps use minutes and tenths of seconds, so 61.5 s reads "1:01.5"; longer
            // steps use the shared time format.
            var label = UI.Text(step < 1 ? $"{(int)t / 60}:{t % 60:00.0}" : UI.Time(t, false), 10, UI.Medium, Tokens.SecondaryText, true);
            Canvas.SetLeft(label, x + 4);
            Canvas.SetTop(label, 2);
            ruler.Children.Add(label);
            t += step;
        }

        // All ticks of each kind go into one Path per kind instead of one element per tick, and
        // the Path does not take hits.
        ruler.Children.Add(new Shapes.Path { Data = minor, Fill = Tokens.PrimaryAt(0.12), IsHitTestVisible = false });
        ruler.Children.Add(new Shapes.Path { Data = major, Fill = Tokens.PrimaryAt(0.3), IsHitTestVisible = false });
        ruler.Width = ContentWidth;
    }

    /// <summary>
    /// Clears the marks canvas and the cloud list, then draws the recording's flags (source times
    /// mapped to output, skipping those cut out), the document's markers, the Director items and
    /// the shared cloud marks. Marker times are placed as stored, with no mapping.
    /// </summary>
    void DrawMarkers()
    {
        markers.Children.Clear();
        cloudMarks.Clear();
        foreach (double flag in Model.Bundle.Input.Flags ?? [])
        {
            if (Model.Map.ToOutput(flag) is not { } at)
            {
                continue;
            }

            var icon = UI.Icon("flag.fill", 9, Tokens.AccentBrush);
            ToolTipService.SetToolTip(icon, "Flag");
            Canvas.SetLeft(icon, X(at) - 3);
            Canvas.SetTop(icon, 14);
            markers.Children.Add(icon);
        }

        foreach (var marker in Model.Document.Markers ?? [])
        {
            var pill = new Border
            {
                Background = Tokens.Fixed(TimelineTones.Marker), CornerRadius = new(1, 5, 5, 5), Padding = new(5, 2, 5, 2),
                Child = UI.HStack(3, UI.Icon("bookmark.fill", 9, Tokens.BlackAt(0.85)), UI.Text(marker.Name, 9.5, UI.Semibold, Tokens.BlackAt(0.85))),
            };
            TimelineGeometry.Glow(pill, Tokens.Hex(0xFFCC4D), 6, .35f);
            Canvas.SetLeft(pill, X(marker.Time));
            Canvas.SetTop(pill, 1);
            // A tap seeks, a double tap renames, and the context menu offers both plus deletion;
            // every handler marks the event handled.
            pill.Tapped += (_, e) =>
            {
                e.Handled = true;
                Model.Seek(marker.Time);
            };
            pill.DoubleTapped += (_, e) =>
            {
                e.Handled = true;
                _ = RenameMarker(marker, pill);
            };
            ToolTipService.SetToolTip(pill, marker.Name + " · " + UI.Time(marker.Time, true));
            var menu = new MenuFlyout();
            var jump = new MenuFlyoutItem { Text = "Jump Here" };
            jump.Click += (_, _) => Model.Seek(marker.Time);
            var rename = new MenuFlyoutItem { Text = "Rename…" };
            rename.Click += (_, _) => _ = RenameMarker(marker, pill);
            var delete = new MenuFlyoutItem { Text = "Delete Marker" };
            delete.Click += (_, _) => Model.Editor.RemoveMarker(marker.Id);
            menu.Items.Add(jump);
            menu.Items.Add(rename);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(delete);
            pill.ContextFlyout = menu;
            // On load the pill springs up from 30% size, pivoting on its bottom-left corner.
            pill.Loaded += (_, _) =>
            {
                pill.CenterPoint = new(0, (float)pill.ActualHeight, 0);
                pill.Scale = new(0.3f, 0.3f, 1);
                Motion.Spring(pill, "Scale", Vector3.One, 0.35, 0.55);
            };
            markers.Children.Add(pill);
        }

        DrawDirector();
        DrawCloudMarks();
    }

    /// <summary>
    /// Draws the Copilot sweep bars, the non-dismissed note badges and the open ideas on the marks
    /// canvas, above the ruler.
    /// </summary>
    void DrawDirector()
    {
        var copilot = Model.Copilot;
        // A sweep pairs a list of output ranges with a value whose text identifies the sweep.
        if (copilot.Sweep is { } sweep)
        {
            // A new sweep shows its bars briefly, then fades them; a sweep already seen stays hidden.
            bool fresh = sweep.Item2.ToString() != sweepShown;
            sweepShown = sweep.Item2.ToString();
            foreach (var (start, end) in sweep.Item1)
            {
                var bar = new Border
                {
                    Height = 4, Width = Math.Max(6, (end - start) * Pps), CornerRadius = new(2),
                    Background = DirectorLook.LinearBrush(), IsHitTestVisible = false,
                };
                TimelineGeometry.Glow(bar, DirectorLook.Blue, 6, .8f);
                Canvas.SetLeft(bar, X(start));
                Canvas.SetTop(bar, 22);
                markers.Children.Add(bar);
                if (fresh)
                {
                    bar.Opacity = 1;
                    // The queue is taken while still on the UI thread. The background delay then
                    // posts the fade back to it after 3.2 seconds.
                    var queue = DispatcherQueue;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3200);
                        queue.TryEnqueue(() => Motion.Fade(bar, 0, 0.8));
                    });
                }
                else
                {
                    bar.Opacity = 0;
                }
            }
        }

        foreach (var note in copilot.Notes.Where(n => n.Status != NoteStatus.Dismissed))
        {
            bool working = note.Status == NoteStatus.Working;
            bool done = note.Status == NoteStatus.Accepted;
            // Accepted notes are green, stopped failures grey, other failures orange, and the rest
            // blue. Working notes use the blue brush and a stronger glow.
            var tone = done ? Tokens.Hex(0x30D158)
                : note.Status == NoteStatus.Failed ? (note.Stopped == true ? Tokens.Hex(0x8E8E93) : Tokens.Hex(0xFF9F0A))
                : DirectorLook.Blue;
            var badge = new Border
            {
                Width = 16, Height = 16, CornerRadius = new(8), Background = Tokens.Panel,
                Child = UI.Icon(done ? "checkmark.circle.fill" : "sparkle", 10, working ? DirectorLook.BlueBrush : new SolidColorBrush(tone)),
            };
            TimelineGeometry.Glow(badge, tone, 4, working ? .9f : .4f);
            ToolTipService.SetToolTip(badge, note.Text);
            badge.Tapped += (_, e) =>
            {
                e.Handled = true;
                Model.Seek(note.Time);
                Model.ShowTab(InspectorTab.Copilot);
            };
            // Offsets of half the badge size, 8 px here and 7.5 px for the 15 px idea mark, centre
            // each mark on its time.
            Canvas.SetLeft(badge, X(note.Time) - 8);
            Canvas.SetTop(badge, 11);
            markers.Children.Add(badge);
        }

        foreach (var idea in Model.Ideas.Open)
        {
            var mark = new DirectorMark(idea.Kind == IdeaKind.Praise ? CoachMood.Proud : CoachMood.Calm, false, 15) { Background = Tokens.Clear };
            ToolTipService.SetToolTip(mark, "Director's idea: " + idea.Title);
            mark.Tapped += (_, e) =>
            {
                e.Handled = true;
                Model.Seek(idea.At);
                Model.ShowTab(InspectorTab.Copilot);
            };
            Canvas.SetLeft(mark, X(idea.At) - 7.5);
            Canvas.SetTop(mark, 12);
            markers.Children.Add(mark);
        }
    }

    /// <summary>
    /// Runs itself again on the UI thread when a sync update arrives elsewhere. It removes only
    /// elements it added earlier; DrawMarkers empties the list before calling it, so that removal
    /// finds nothing then.
    /// </summary>
    void DrawCloudMarks()
    {
        // Shared comments and collaborators' playheads; sync changes can arrive off the UI thread.
        var queue = DispatcherQueue;
        if (queue is not null && !queue.HasThreadAccess)
        {
            queue.TryEnqueue(DrawCloudMarks);
            return;
        }

        foreach (var mark in cloudMarks)
        {
            markers.Children.Remove(mark);
        }

        cloudMarks.Clear();
        if (Model.Sync is not { } sync)
        {
            return;
        }

        // Only top-level, unresolved comments that have a time are placed; replies and resolved
        // threads are left off the timeline.
        foreach (var comment in sync.Comments.Where(c => c.ParentId is null && !c.IsResolved && c.TimeSec is not null))
        {
            // An author colour that does not parse falls back to the accent.
            var color = SettingsChrome.ParseHex(comment.AuthorColor, Tokens.Accent);
            var dot = new Shapes.Ellipse
            {
                Width = 9, Height = 9, Fill = new SolidColorBrush(color),
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(205, 255, 255, 255)), StrokeThickness = 1,
            };
            ToolTipService.SetToolTip(dot, comment.AuthorName + ": " + comment.Body);
            // Moving 4.5 px left, half the 9 px dot, centres it on the comment's time.
            Canvas.SetLeft(dot, X(comment.TimeSec.GetValueOrDefault()) - 4.5);
            Canvas.SetTop(dot, 13);
            dot.Tapped += (_, e) =>
            {
                e.Handled = true;
                Model.Seek(comment.TimeSec.GetValueOrDefault());
                // Opens the comment panel, then raises the sync change so listeners, including
                // this view, redraw.
                Model.ShowComments = true;
                Model.RaiseSyncChanged();
            };
            markers.Children.Add(dot);
            cloudMarks.Add(dot);
        }

        foreach (var person in sync.Collaborators.Where(p => p.Time is not null))
        {
            var color = SettingsChrome.ParseHex(person.Color, Tokens.Accent);
            var initials = UI.Text(person.Initials, 7.5, UI.Bold, Tokens.White);
            var tag = new Border
            {
                Height = 11, Padding = new(3, 0, 3, 0), CornerRadius = new(6), Background = new SolidColorBrush(color), Child = initials,
            };
            var stem = new Shapes.Rectangle
            {
                Width = 1.5, Height = 8, Fill = new SolidColorBrush(color), HorizontalAlignment = HorizontalAlignment.Center,
            };
            var head = UI.VStack(1, tag, stem);
            // The tag does not take hits, so presses over it still reach what lies beneath.
            head.IsHitTestVisible = false;
            ToolTipService.SetToolTip(head, person.Name + "'s playhead");
            Canvas.SetLeft(head, X(person.Time.GetValueOrDefault()) - 8);
            Canvas.SetTop(head, 0);
            markers.Children.Add(head);
            cloudMarks.Add(head);
        }
    }

    /// <summary>
    /// A 22 px round button whose CenterPoint is its centre, so the 1.12 hover scale grows it in
    /// place. Each tap builds a new menu from TopBar.FillBookend for the intro or outro side.
    /// </summary>
    Border BookendButton(bool before)
    {
        var icon = UI.Icon("plus", 10, Tokens.Primary);
        icon.FontWeight = UI.Bold;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var button = new Border
        {
            Width = 22, Height = 22, CornerRadius = new(11), Background = Tokens.Panel,
            BorderBrush = Tokens.Hairline, BorderThickness = new(1), Child = icon,
            CenterPoint = new(11, 11, 0),
        };
        ToolTipService.SetToolTip(button, before ? "Add an intro before the video" : "Add an outro after the video");
        Motion.Hover(button,
            () =>
            {
                button.Background = Tokens.AccentBrush;
                button.BorderBrush = Tokens.AccentBrush;
                icon.Foreground = Tokens.White;
                Motion.Scale(button, 1.12);
            },
            () =>
            {
                button.Background = Tokens.Panel;
                button.BorderBrush = Tokens.Hairline;
                icon.Foreground = Tokens.Primary;
                Motion.Scale(button);
            });
        button.Tapped += (_, e) =>
        {
            e.Handled = true;
            var menu = new MenuFlyout();
            TopBar.FillBookend(menu.Items, Model, before);
            menu.ShowAt(button);
        };
        return button;
    }

    /// <summary>
    /// Drops onto the main clip row accept only text or storage items. While dragging, an insertion
    /// line follows the pointer; on drop, a text id with the template prefix becomes an overlay
    /// inserted into the main track with snapping. Any other text, an unknown template, or files
    /// falls through to inserting each dropped path as a clip at the pointer's time.
    /// </summary>
    void WireMainDrop()
    {
        // Dropping a file or bundle onto the main track lands it at the pointer's time.
        clips.AllowDrop = true;
        clips.DragOver += (_, e) =>
        {
            var view = e.DataView;
            if (!view.Contains(StandardDataFormats.Text) && !view.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }

            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Insert into the main track";
            // The line goes where the editor would insert, not at the raw pointer time.
            ShowMainInsertLine(T(e.GetPosition(clips).X));
        };
        clips.DragLeave += (_, _) => ShowMainInsertLine(null);
        clips.Drop += async (_, e) =>
        {
            ShowMainInsertLine(null);
            var position = e.GetPosition(clips);
            var view = e.DataView;
            double at = T(position.X);
            if (view.Contains(StandardDataFormats.Text))
            {
                string id = await view.GetTextAsync();
                if (id.StartsWith("alletra-template:", StringComparison.Ordinal))
                {
                    var template = TemplateLibrary.ById(id["alletra-template:".Length..]);
                    if (template is not null)
                    {
                        var clip = Model.AddOverlay(template.Clip(0), name: template.Name);
                        Model.Editor.InsertIntoMain(clip.Id, at, snap: true);
                        Model.Select(Model.Editor.Selection);
                        return;
                    }
                }
            }

            // A file dropped on the main track is inserted as a clip at the pointer's time.
            foreach (var path in await InspectorMedia.DroppedPaths(view))
            {
                // Files are inserted one after another, each awaited, at the same drop time.
                await Model.InsertClip(path, at);
            }
        };
    }

    /// <summary>
    /// y = ClipTop + 14 centres the 22 px buttons in the 50 px clip row. The intro button ends 4 px
    /// left of time zero (X(0) − 26) and the outro button starts 4 px right of the end.
    /// </summary>
    void PlaceBookends()
    {
        double y = ClipTop + 14;
        Canvas.SetTop(bookendBefore, y);
        Canvas.SetTop(bookendAfter, y);
        Canvas.SetLeft(bookendBefore, X(0) - 22 - 4);
        Canvas.SetLeft(bookendAfter, X(Model.Duration) + 4);
    }

    /// <summary>
    /// Forwards a scripted gesture to the audio lanes.
    /// </summary>
    public void TestAudioGesture(int index, string kind, double seconds, double rows)
    {
        audioLanes.TestGesture(index, kind, seconds, rows);
    }
    /// <summary>
    /// Forwards a scripted gesture to the layer lanes.
    /// </summary>
    public void TestLayerGesture(int index, string kind, double seconds, double rows)
    {
        layers.TestGesture(index, kind, seconds, rows);
    }

    /// <summary>
    /// Opens the rename dialog for the first marker, anchored on the whole view.
    /// </summary>
    public void TestRenameFirstMarker()
    {
        var first = Model.Document.Markers?.FirstOrDefault();
        if (first is not null)
        {
            _ = RenameMarker(first, this);
        }
    }

    /// <summary>
    /// A ContentDialog needs a XamlRoot, so nothing happens when the anchor is not in a live tree.
    /// Only the primary button renames, passing the text exactly as typed.
    /// </summary>
    async System.Threading.Tasks.Task RenameMarker(TimelineMarker marker, FrameworkElement anchor)
    {
        if (anchor.XamlRoot is not { } root)
        {
            return;
        }

        var name = new TextBox { Text = marker.Name, MinWidth = 260 };
        name.SelectAll();
        var dialog = new ContentDialog
        {
            Title = "Rename marker", Content = name,
            PrimaryButtonText = "Rename", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root, RequestedTheme = Tokens.ElementTheme,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            Model.Editor.RenameMarker(marker.Id, name.Text);
        }
    }
    /// <summary>
    /// The ruler and the playhead grip share scrub handlers, so a press on either starts a scrub
    /// and moves follow through capture.
    /// </summary>
    void WireRuler()
    {
        foreach (var target in (UIElement[])[ruler, playhead])
        {
            target.PointerPressed += (_, e) => { BeginScrub(target, e); };
            target.PointerMoved += (_, e) => { Scrub(e); };
            target.PointerReleased += (_, _) => EndScrub();
            target.PointerCaptureLost += (_, _) => EndScrub();
        }
    }

    /// <summary>
    /// Moves the ruler, its band, the header band and the marks down by the same offset, and the
    /// playhead keeps its x. The offset is rounded to whole device pixels: at scale 1.5, 10.4
    /// becomes round(15.6) / 1.5 ≈ 10.667. pinned is kept so UpdatePlayhead reuses it.
    /// </summary>
    public void PinRuler(double offset)
    {
        // Snapped to the pixel, so the line does not blur its way across the ruler.
        double scale = XamlRoot?.RasterizationScale ?? 1;
        pinned = (float)(Math.Round(Math.Max(0, offset) * scale) / scale);
        var to = new Vector3(0, pinned, 0);
        markers.Translation = rulerBand.Translation = headerBand.Translation = ruler.Translation = to;
        playhead.Translation = new(playhead.Translation.X, pinned, 0);
    }

    /// <summary>
    /// The playhead canvas is 12 px wide. The 2 px line at x 5 covers 5 to 7, centred on 6, and
    /// UpdatePlayhead translates the canvas by x − 6 so the centre lands on the time. The line
    /// starts under the ruler, and is returned so its height can follow TotalHeight.
    /// </summary>
    Shapes.Rectangle BuildPlayhead()
    {
        var head = TimelineGeometry.PlayheadHead();
        var headWrap = new Border
        {
            Width = 2, Height = 5, CornerRadius = new(1), Background = Tokens.AccentBrush,
        };
        Canvas.SetLeft(headWrap, 5);
        Canvas.SetTop(headWrap, 2);

        var grip = new Grid { Width = 12, Height = 14 };
        grip.Children.Add(head);
        var line = new Shapes.Rectangle
        {
            Width = 2, Height = TotalHeight - RulerHeight - 4, Fill = Tokens.AccentBrush,
            RadiusX = 1, RadiusY = 1,
        };
        var lineWrap = new Grid();
        lineWrap.Children.Add(line);
        Canvas.SetLeft(grip, 0);
        Canvas.SetTop(grip, 14);
        Canvas.SetLeft(lineWrap, 5);
        Canvas.SetTop(lineWrap, RulerHeight);
        playhead.Children.Add(lineWrap);
        playhead.Children.Add(grip);
        playhead.Children.Add(headWrap);
        Canvas.SetTop(headWrap, 16);
        playhead.Background = Tokens.Clear;
        playhead.Width = 12;
        playhead.Height = RulerHeight;
        return line;
    }
    /// <summary>
    /// Picks a point 4 px inside the leading edge, the centre, or 4 px inside the trailing edge of
    /// the first clip, at half its height; any other value means trailing. It is converted to
    /// window coordinates, and without clips the result is the default point.
    /// </summary>
    public Point TestClipPoint(string where)
    {
        // Screen coordinates of the first clip, for driving a drag with synthetic input.
        if (clips.Blocks.Count == 0)
        {
            return default;
        }

        var root = clips.Blocks[0].Root;
        double x = where == "leading" ? 4 : where == "middle" ? root.ActualWidth / 2 : root.ActualWidth - 4;
        return root.TransformToVisual(null).TransformPoint(new(x, root.ActualHeight / 2));
    }
    /// <summary>
    /// Lists the top four elements under the point by type name, adding a name after "#" when the
    /// element has one.
    /// </summary>
    public string TestHitAt(Point p)
    {
        // The visual chain under a host point, for checking that a handle really is on top.
        var names = Microsoft.UI.Xaml.Media.VisualTreeHelper.FindElementsInHostCoordinates(p, XamlRoot.Content)
            .Take(4)
            .Select(e => e.GetType().Name + (e is FrameworkElement fe && fe.Name.Length > 0 ? "#" + fe.Name : ""));
        return string.Join(" > ", names);
    }
    /// <summary>
    /// The first clip's output duration, or "no clips".
    /// </summary>
    public string TestFirstClip() => clips.Blocks.Count == 0 ? "no clips" : $"{clips.Blocks[0].Segment.Slice.OutputDuration:0.00}s";

    /// <summary>
    /// True while OnFrame is attached to Rendering. It prevents a double subscription or a removal
    /// that was never added.
    /// </summary>
    bool framing;

    void SyncFrameHook()
    {
        // The video itself plays in its own renderer; the playhead here only follows it, and only
        // on Rendering while something is actually playing.
        bool want = loaded && Model.IsPlaying;
        // Attaches only when the view is loaded and playing. On detach, one last update settles
        // the playhead where playback stopped.
        if (want && !framing)
        {
            CompositionTarget.Rendering += OnFrame;
            framing = true;
        }
        else if (!want && framing)
        {
            CompositionTarget.Rendering -= OnFrame;
            framing = false;
            UpdatePlayhead(false);
        }
    }
    /// <summary>
    /// Counts frame callbacks across every instance, since the field is static.
    /// </summary>
    public static long FrameCalls;
    void OnFrame(object sender, object e)
    {
        FrameCalls++;
        UpdatePlayhead(false);
    }

    public Point LanePoint(PointerRoutedEventArgs e, UIElement lane)
    {
        // Pointer coordinates in the lane, moved by whatever autoscroll would add meanwhile.
        var point = e.GetCurrentPoint(lane).Position;
        // The nudge is added to x because the stage has moved under the pointer by that much.
        return new(point.X + AutoScrollNudge(e), point.Y);
    }

    /// <summary>
    /// −1 cannot match a real position, so the first update always draws.
    /// </summary>
    double lastPlayheadX = -1;
    bool lastPlaying;
    bool scrubbing;
    bool resumeAfterScrub;

    /// <summary>
    /// Skips the work when neither x nor play state changed, unless forced. The canvas is moved by
    /// x − 6 to centre the line. During playback the view follows: once the head is within 40 px of
    /// the right edge or left of the view, it scrolls so the head sits 80 px from the left. With a
    /// 1000 px viewport and ScrollX 0, x 970 passes 960, so the view scrolls to 890.
    /// </summary>
    void UpdatePlayhead(bool force)
    {
        double t = Model.Playhead, x = X(t);
        bool playing = Model.IsPlaying;
        if (!force && x == lastPlayheadX && playing == lastPlaying)
        {
            return;
        }

        if (playing != lastPlaying)
        {
            playheadLine.Opacity = 1;
        }

        lastPlayheadX = x;
        lastPlaying = playing;
        playhead.Translation = new((float)(x - 6), pinned, 0);

        // Playback keeps the playhead in view; scrubbing must stay put so the cursor lands
        // where it was grabbed.
        if (playing && !scrubbing && ContentWidth > viewportWidth)
        {
            if (x - ScrollX > viewportWidth - 40)
            {
                ScrollTo(x - 80);
            }
            else if (x < ScrollX)
            {
                ScrollTo(x - 80);
            }
        }
    }

    /// <summary>
    /// Interacting defers any relayout until release. Playback is paused and remembered so EndScrub
    /// can resume it. The position is read relative to the stage, which already includes the scroll
    /// offset, so T yields the content time.
    /// </summary>
    void BeginScrub(UIElement target, PointerRoutedEventArgs e)
    {
        // Playback pauses while scrubbing and resumes when the pointer is released.
        scrubbing = true;
        Interacting = true;
        resumeAfterScrub = Model.IsPlaying;
        if (resumeAfterScrub)
        {
            Model.TogglePlay();
        }

        target.CapturePointer(e.Pointer);
        Model.Seek(T(e.GetCurrentPoint(stage).Position.X));
        UpdatePlayhead(true);
        e.Handled = true;
    }

    /// <summary>
    /// Moves arrive only between BeginScrub and EndScrub; hover moves over the ruler are ignored.
    /// </summary>
    void Scrub(PointerRoutedEventArgs e)
    {
        if (!scrubbing)
        {
            return;
        }

        Model.Seek(T(e.GetCurrentPoint(stage).Position.X));
        UpdatePlayhead(true);
    }

    /// <summary>
    /// The guard makes a release followed by a capture loss end the scrub only once. It resumes
    /// playback if the scrub paused it, then runs any deferred rebuild.
    /// </summary>
    void EndScrub()
    {
        if (!scrubbing)
        {
            return;
        }

        scrubbing = false;
        if (resumeAfterScrub)
        {
            Model.TogglePlay();
        }

        EndInteraction();
    }

    /// <summary>
    /// The dashed line starts at the ruler's bottom edge. The time badge sits in the ruler strip,
    /// measured and centred in ShowSkimmer.
    /// </summary>
    void BuildSkimmer()
    {
        skimLine.Y1 = RulerHeight;
        skimLine.Y2 = TotalHeight - BottomPad + 4;
        skimmer.Children.Add(skimLine);
        skimBadge.Child = UI.HStack(3, skimScissors, skimText);
        TimelineGeometry.Glow(skimBadge, Microsoft.UI.Colors.Black, 6, .35f);
        Canvas.SetTop(skimBadge, 6);
        skimmer.Children.Add(skimBadge);
    }

    void WireSkimmer()
    {
        // Hover to skim.
        viewport.PointerMoved += (_, e) =>
        {
            var p = e.GetCurrentPoint(stage).Position;
            // Hidden during playback, during any drag, and over the ruler, where presses scrub
            // instead.
            if (Model.IsPlaying || Interacting || p.Y < RulerHeight)
            {
                HideSkimmer();
                return;
            }

            ShowSkimmer(T(p.X));
        };
        viewport.PointerExited += (_, _) => HideSkimmer();
    }

    /// <summary>
    /// Moves the line and badge to t, and styles them for cut mode (solid blade-coloured line,
    /// scissors, white text) or plain mode (a faint dashed line). The badge is measured before it
    /// is placed so it can be centred. It then tells the model about the skimmed time.
    /// </summary>
    public void ShowSkimmer(double t)
    {
        bool cutting = Model.CutMode;
        double x = X(t);
        skimLine.X1 = skimLine.X2 = x;
        skimLine.Stroke = cutting ? Tokens.Fixed(TimelineTones.Blade) : Tokens.WhiteAt(0.45);
        skimLine.StrokeThickness = cutting ? 2 : 1;
        skimLine.StrokeDashArray = cutting ? null : [4, 3];
        skimText.Text = UI.Time(t, fraction: true);
        skimText.Foreground = cutting ? Tokens.White : Tokens.Black;
        skimScissors.Visibility = cutting ? Visibility.Visible : Visibility.Collapsed;
        skimBadge.Background = cutting ? Tokens.Fixed(TimelineTones.Blade) : Tokens.WhiteAt(0.92);
        skimBadge.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(skimBadge, x - skimBadge.DesiredSize.Width / 2);
        skimmer.Opacity = 1;
        Model.Skim(t);
    }
    /// <summary>
    /// Acts only when the skimmer is showing, so the model is told once that skimming stopped.
    /// </summary>
    public void HideSkimmer()
    {
        if (skimmer.Opacity == 0)
        {
            return;
        }

        skimmer.Opacity = 0;
        Model.Skim(null);
    }

    /// <summary>
    /// The time the guide last moved to, or null while it is hidden.
    /// </summary>
    double? snappedAt;

    /// <summary>
    /// The guide is built at x 0 and moved by Translation in ShowSnap. A diamond sits in the ruler,
    /// and the line and its glow start at 26, just above the ruler's bottom edge.
    /// </summary>
    void BuildSnapGuide()
    {
        var rail = UI.Icon("diamond.fill", 7, Tokens.AccentBrush) ;
        Canvas.SetLeft(rail, -3.5);
        Canvas.SetTop(rail, 19);
        var line = new Shapes.Rectangle
        {
            Width = 1.5, Height = TotalHeight - RulerHeight - BottomPad,
            Fill = TimelineGeometry.Vertical(Tokens.Accent, Tokens.WithAlpha(Tokens.Accent, .35)),
        };
        Canvas.SetLeft(line, -.75);
        Canvas.SetTop(line, 26);
        // The glow is a sibling of the line, not its parent: same size, drawn under it.
        var glow = new Grid { Width = 1.5, Height = line.Height };
        snapLine = line;
        snapGlow = glow;
        Canvas.SetLeft(glow, -.75); Canvas.SetTop(glow, 26);
        TimelineGeometry.Glow(glow, Tokens.Accent, 8, .9f);
        snapGuide.Children.Add(glow);
        snapGuide.Children.Add(line);
        snapGuide.Children.Add(rail);
    }

    /// <summary>
    /// Repeated calls with the same value do nothing, so a held snap does not restart its fade.
    /// </summary>
    public void ShowSnap(double? t)
    {
        if (t == snappedAt)
        {
            return;
        }

        snappedAt = t;
        if (t is { } at)
        {
            snapGuide.Translation = new((float)X(at), 0, 0);
            Motion.Fade(snapGuide, 1, .12);
        }
        else
        {
            Motion.Fade(snapGuide, 0, .15);
        }
    }

    /// <summary>
    /// Snap points in output time: start, end, playhead, and every segment boundary. Zoom, layout
    /// and mask ends are mapped from source time, and those cut out are skipped; overlay and audio
    /// ends are used as stored. The item with id except is left out so a dragged item does not snap
    /// to itself. Duplicates are kept.
    /// </summary>
    public List<double> SnapTargets(Guid? except)
    {
        var targets = new List<double> { 0, Model.Duration, Model.Playhead };
        targets.AddRange(Model.Map.Segments.Select(s => s.OutStart));
        foreach (var z in Model.Document.Zooms)
        {
            if (z.Id != except && Model.Map.OutputRange(z.Start, z.End) is { } r)
            {
                targets.Add(r.Item1);
                targets.Add(r.Item2);
            }
        }

        foreach (var layout in Model.Document.Layouts ?? [])
        {
            if (layout.Id != except && Model.Map.OutputRange(layout.Start, layout.End) is { } r)
            {
                targets.Add(r.Item1);
                targets.Add(r.Item2);
            }
        }

        foreach (var mask in Model.Document.Masks ?? [])
        {
            if (mask.Id != except && Model.Map.OutputRange(mask.Start, mask.End) is { } r)
            {
                targets.Add(r.Item1);
                targets.Add(r.Item2);
            }
        }

        foreach (var o in Model.Document.Overlays ?? [])
        {
            if (o.Id != except)
            {
                targets.Add(o.Start);
                targets.Add(o.End);
            }
        }

        foreach (var a in Model.Document.Audio ?? [])
        {
            if (a.Id != except)
            {
                targets.Add(a.Start);
                targets.Add(a.End);
            }
        }

        return targets;
    }

    /// <summary>
    /// The reach is 6 px in seconds: at Pps 20 that is 0.3 s. Every candidate is tried against
    /// every target; the closest pair wins, and on a tie the later pair wins because of &lt;=. The
    /// result says which candidate snapped and to what time, or null if none is within reach.
    /// </summary>
    public (int Edge, double Time)? Snap(IReadOnlyList<double> candidates, List<double> targets)
    {
        double reach = 6 / Math.Max(1e-9, Pps);
        (int, double)? best = null;
        double bestDelta = reach;
        for (int i = 0; i < candidates.Count; i++)
        {
            foreach (double t in targets)
            {
                double d = Math.Abs(candidates[i] - t);
                if (d <= bestDelta)
                {
                    bestDelta = d;
                    best = (i, t);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// The bar and ring both fade out over 0.55 s, while the ring grows over 0.2 s and the bar
    /// narrows to 1 px. A one-shot timer removes them at 650 ms, after the fades have finished.
    /// </summary>
    public void Flash(double t)
    {
        // The scissors cut here: a line that runs the whole lane and fades.
        double x = X(t);
        var blade = Tokens.Hex(0xFF9F0A);
        var bar = new Shapes.Rectangle { Width = 3, Height = ClipHeight, Fill = Tokens.Primary, RadiusX = 1.5, RadiusY = 1.5 };
        var host = new Grid { Width = 3, Height = ClipHeight };
        host.Children.Add(bar);
        TimelineGeometry.Glow(host, blade, 10, 1f);
        Canvas.SetLeft(host, x - 1.5);
        Canvas.SetTop(host, ClipTop);
        var ring = new Shapes.Ellipse { Width = 56, Height = 56, Stroke = Tokens.Fixed(blade), StrokeThickness = 2 };
        // The 56 px ring is centered on the cut by a 28 px offset. It starts at 1/7 scale, 8 px
        // across, and grows to full size.
        Canvas.SetLeft(ring, x - 28);
        Canvas.SetTop(ring, ClipTop + ClipHeight / 2 - 28);
        ring.CenterPoint = new(28, 28, 0);
        ring.Scale = new(1 / 7f, 1 / 7f, 1);
        overlay.Children.Add(host);
        overlay.Children.Add(ring);
        Motion.Fade(host, 0, 0.55);
        Motion.Fade(ring, 0, 0.55);
        var c = Motion.Compositor;
        var grow = c.CreateVector3KeyFrameAnimation();
        grow.Target = "Scale";
        grow.InsertKeyFrame(1, System.Numerics.Vector3.One, c.CreateCubicBezierEasingFunction(new(0, 0), new(.58f, 1)));
        grow.Duration = TimeSpan.FromSeconds(0.2);
        ring.StartAnimation(grow);
        TimelineAnimationExtensions.WidthTransitionless(bar, 1, 0.2);
        var timer = UiTimers.CreateWeakTimer(DispatcherQueue);
        timer.Interval = TimeSpan.FromMilliseconds(650);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { overlay.Children.Remove(host); overlay.Children.Remove(ring); };
        timer.Start();
    }

    #endregion
    #region Headers and marks

    /// <summary>
    /// Ruler step sizes in seconds, ascending; DrawRuler takes the first one with wide enough
    /// spacing.
    /// </summary>
    static readonly double[] Steps = [0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600];

    /// <summary>
    /// A hidden bookend also stops taking hits, so the invisible buttons cannot be tapped.
    /// </summary>
    void SetBookends(bool show)
    {
        foreach (var b in (Border[])[bookendBefore, bookendAfter])
        {
            var anim = b as UIElement;
            Motion.Fade(anim, show ? 1 : 0, 0.12);
            anim.IsHitTestVisible = show;
        }
    }

    /// <summary>
    /// The clip reaches 20 px above and below the viewport, so glows and springing pills can spill
    /// vertically while horizontal content is cut at the viewport's edges. A width change always
    /// forces a rebuild.
    /// </summary>
    void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        viewportWidth = e.NewSize.Width;
        viewport.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new(0, -20, e.NewSize.Width, e.NewSize.Height + 40) };
        Relayout(true);
    }

    /// <summary>
    /// Not forced: the signature decides whether the change needs a full rebuild.
    /// </summary>
    void OnEditorChanged()
    {
        Relayout(false);
    }

    void OnToggle(bool _)
    {
        Relayout(false);
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Model.SyncChanged -= DrawCloudMarks;
    }

    void OnSelectionChanged()
    {
        clips.UpdateSelection();
        zooms.UpdateSelection();
        cameras.UpdateSelection();
        masks.UpdateSelection();
        layers.UpdateSelection();
        audioLanes.UpdateSelection();
    }

    /// <summary>
    /// A play-state change redraws the playhead and attaches or detaches the frame hook.
    /// </summary>
    void OnPlayingChanged()
    {
        UpdatePlayhead(true);
        SyncFrameHook();
    }

    void OnPlayheadChanged()
    {
        UpdatePlayhead(false);
    }

    void ReleaseOnUnload(object sender, RoutedEventArgs e)
    {
        Release();
    }

    /// <summary>
    /// Scripted autoscroll check: calls NudgeAt repeatedly at a fixed x with Interacting set, then
    /// reports the scroll before and after.
    /// </summary>
    public string TestAutoScroll(double x, int moves)
    {
        // Premiere keeps scrolling while the pointer sits past the edge, even without movement.
        double before = ScrollX;
        Interacting = true;
        double moved = 0;
        for (int i = 0; i < moves; i++)
        {
            moved += NudgeAt(x);
        }

        Interacting = false;
        return $"autoscroll x={x:0} moves={moves}: scrollX {before:0.#} -> {ScrollX:0.#} (moved {moved:0.#}), viewport {viewportWidth:0}, content {ContentWidth:0}";
    }

    #endregion

    // The insertion line shown while something is dragged over the main track.
    Shapes.Rectangle mainLine;
    /// <summary>
    /// Removes any earlier line first, so null simply hides it. The new 4 px line is centred on the
    /// editor's insertion point and extends 6 px above and below the clip row.
    /// </summary>
    void ShowMainInsertLine(double? t)
    {
        if (mainLine is not null)
        {
            overlay.Children.Remove(mainLine);
            mainLine = null;
        }

        if (t is not { } at)
        {
            return;
        }

        mainLine = new()
        {
            Width = 4, Height = ClipHeight + 12, RadiusX = 2, RadiusY = 2,
            Fill = TimelineGeometry.Vertical(Microsoft.UI.Colors.White, Tokens.Accent),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(mainLine, X(Model.Editor.MainInsertPoint(at, true)) - 2);
        Canvas.SetTop(mainLine, ClipTop - 6);
        overlay.Children.Add(mainLine);
    }

    /// <summary>
    /// The vertical offset from PinRuler, reused for the playhead's Y on each update.
    /// </summary>
    float pinned;

    /// <summary>
    /// Marks the view live and attaches the frame hook if playback is running. Media is created on
    /// the first load after construction or after Release, and the clip waveforms redraw once its
    /// envelope is ready.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        loaded = true;
        SyncFrameHook();
        if (Media is null)
        {
            Media = new(Model.Bundle.VideoPath, DispatcherQueue);
            Media.EnvelopeReady += () => clips.RedrawWaveforms();
            clips.UpdateVisible();
        }
    }
}
