/*
 * Builds a sketch window around a white canvas and returns the drawing as PNG bytes through a
 * callback. Each pointer press, move and release builds one Stroke, and Update redraws that
 * stroke's shape from its points. Strokes kept on release go into a list, which Undo and Clear
 * trim. Paint shows the chosen tool and the stroke count on screen. Finish renders the canvas at
 * double size, encodes it as PNG, calls the callback and closes the window, and TestPngAsync
 * drives that same export with fixed strokes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Alletra.App.Theme;

namespace Alletra.App.AiCreate;
using UI = Alletra.App.Theme.UI;

/// <summary>
/// A small window for drawing a wireframe: boxes for cards or images, scribbles for text,
/// arrows between them. The finished sketch is handed back as a PNG.
/// </summary>
internal sealed class SketchPad {
	/// <summary>
	/// This is both the canvas size and the clamp bound for moved points; the export doubles it to
	/// 1600 by 900 pixels.
	/// </summary>
	public static readonly Windows.Foundation.Size CanvasSize = new(800, 450);
	private static readonly SolidColorBrush Ink = new(Colors.Black);
	private enum Tool { Pen, Box, Line }
	/// <summary>
	/// For Pen, Points holds every sampled position; for Box and Line it holds at most the start
	/// and the latest end. Shape is the element placed on the canvas, and Undo and Clear remove it
	/// by this reference.
	/// </summary>
	private sealed record Stroke(Tool Tool, List<Windows.Foundation.Point> Points, UIElement Shape);

	private readonly Window window;
	private readonly Canvas canvas;
	private readonly List<Stroke> strokes = new();
	private readonly Action<byte[]> done;
	private Tool tool = Tool.Pen;
	/// <summary>
	/// The gesture in progress: null between gestures, and reset on cancel so later moves are
	/// ignored.
	/// </summary>
	private Stroke? current;
	private Border? use;
	private readonly List<(Tool Tool, Border Chip)> chips = new();

	/// <summary>
	/// The instance is not returned; its event handlers keep it alive while the window is open.
	/// </summary>
	public static void Show(Action<byte[]> done) => new SketchPad(done);

	private SketchPad(Action<byte[]> done) {
		canvas = new Canvas { Width = CanvasSize.Width, Height = CanvasSize.Height, Background = new SolidColorBrush(Colors.White) };
		this.done = done;
		window = Windowing.Create("Sketch it", 860, 660, 860, 660);

		var root = UI.VStack(14);
		root.Margin = new Thickness(20, 44, 20, 20);
		root.Children.Add(UI.HStack(10, UI.Text("Sketch it", size: 15, weight: UI.Semibold),
			UI.Text("Boxes for cards and images, scribbles or words for text, lines for arrows.", size: 11.5, foreground: Tokens.SecondaryText)));

		var tools = UI.HStack(8);
		foreach ((Tool t, string i) in new[] { (Tool.Pen, "pencil.tip"), (Tool.Box, "rectangle"), (Tool.Line, "arrow.up.right") }) {
			var chip = new Border { Width = 32, Height = 28, CornerRadius = new CornerRadius(7), Child = UI.Icon(i, 13, Tokens.Primary) };
			Tool captured = t;
			// Switching tools only repaints the chip highlights; it does not touch any stroke.
			chip.Tapped += (_, _) => { tool = captured; Paint(); };
			Motion.Pressable(chip);
			chips.Add((t, chip));
			tools.Children.Add(chip);
		}
		var row = new Grid();
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(tools);
		var rightButtons = UI.HStack(8, UI.SecondaryButton("Undo", Undo), UI.SecondaryButton("Clear", Clear));
		Grid.SetColumn(rightButtons, 1);
		row.Children.Add(rightButtons);
		root.Children.Add(row);

		var frame = new Border { CornerRadius = new CornerRadius(12), Child = canvas, HorizontalAlignment = HorizontalAlignment.Center };
		canvas.PointerPressed += OnPressed;
		canvas.PointerMoved += OnMoved;
		canvas.PointerReleased += OnReleased;
		canvas.PointerCanceled += (_, _) => current = null;
		root.Children.Add(frame);

		use = UI.AccentButton("Use sketch", Finish, 32);
		var footer = UI.HStack(8, UI.SecondaryButton("Cancel", () => window.Close()), use);
		footer.HorizontalAlignment = HorizontalAlignment.Right;
		root.Children.Add(footer);

		window.Content = new Grid { Background = Tokens.Panel, Children = { root } };
		// Escape closes the window without calling done, just like Cancel.
		window.Content.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) window.Close(); };
		Paint();
		// Under UI tests the window is placed off-screen at x -4000 and shown without activation;
		// otherwise it is activated normally.
		if (UiTest.Active) { window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(-4000, 40, 860, 660)); window.AppWindow.Show(false); } else window.Activate();
	}

	private void Paint() {
		foreach ((Tool t, Border chip) in chips) chip.Background = tool == t ? Tokens.AccentAt(0.25) : Tokens.PrimaryAt(0.06);
		// The button is only dimmed here; Finish enforces the empty case itself by returning
		// early.
		if (use != null) use.Opacity = strokes.Count > 0 ? 1 : 0.5;
	}

	private void OnPressed(object sender, PointerRoutedEventArgs e) {
		Windows.Foundation.Point p = e.GetCurrentPoint(canvas).Position;
		// Capturing the pointer keeps move and release events coming when the pointer leaves the
		// canvas mid-drag.
		canvas.CapturePointer(e.Pointer);
		UIElement shape = tool switch {
			Tool.Pen => new Polyline { Stroke = Ink, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round },
			Tool.Box => new Rectangle { Stroke = Ink, StrokeThickness = 3, RadiusX = 6, RadiusY = 6 },
			_ => new Microsoft.UI.Xaml.Shapes.Path { Stroke = Ink, StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round }
		};
		canvas.Children.Add(shape);
		current = new Stroke(tool, new List<Windows.Foundation.Point> { p }, shape);
		// With a single point, the Box and arrow cases in Update do not match, so those shapes
		// stay empty until the first move.
		Update(current);
	}

	private void OnMoved(object sender, PointerRoutedEventArgs e) {
		if (current == null) return;
		Windows.Foundation.Point p = e.GetCurrentPoint(canvas).Position;
		// Clamping keeps every drawn point inside the area that Finish renders.
		p = new Windows.Foundation.Point(Math.Clamp(p.X, 0, CanvasSize.Width), Math.Clamp(p.Y, 0, CanvasSize.Height));
		if (current.Tool == Tool.Pen) current.Points.Add(p);
		else {
			// The end point is overwritten rather than appended, so a box or line always spans the
			// press point and the latest pointer position.
			if (current.Points.Count == 1) current.Points.Add(p); else current.Points[1] = p;
		}
		Update(current);
	}

	private void OnReleased(object sender, PointerRoutedEventArgs e) {
		// Capture is released before the null check, so it is dropped even after a cancel.
		canvas.ReleasePointerCaptures();
		if (current == null) return;
		// A pen stroke needs at least one move. A box or line needs its end more than 3 px from
		// its start: a click with no drag, or a drag from (10,10) to (12,12) (distance 2.83), is
		// discarded along with its shape.
		bool keep = current.Tool == Tool.Pen ? current.Points.Count > 1 : current.Points.Count == 2 && Distance(current.Points[0], current.Points[1]) > 3;
		if (keep) strokes.Add(current);
		else canvas.Children.Remove(current.Shape);
		current = null;
		Paint();
	}

	private static double Distance(Windows.Foundation.Point a, Windows.Foundation.Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

	private static void Update(Stroke s) {
		switch (s.Shape) {
			case Polyline line:
				// The whole point collection is rebuilt on every update, so the work grows with
				// the number of points in the stroke.
				line.Points = new PointCollection();
				foreach (Windows.Foundation.Point p in s.Points) line.Points.Add(p);
				break;
			case Rectangle rect when s.Points.Count == 2:
				Windows.Foundation.Point a = s.Points[0], b = s.Points[1];
				// The box is placed at the minimum corner with absolute sizes, so it can be
				// dragged in any direction; for example, (100,80) to (40,120) gives left 40, top
				// 80, 60 by 40.
				rect.Width = Math.Abs(b.X - a.X); rect.Height = Math.Abs(b.Y - a.Y);
				Canvas.SetLeft(rect, Math.Min(a.X, b.X)); Canvas.SetTop(rect, Math.Min(a.Y, b.Y));
				break;
			case Microsoft.UI.Xaml.Shapes.Path arrow when s.Points.Count == 2:
				Windows.Foundation.Point from = s.Points[0], to = s.Points[1];
				double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
				var g = new GeometryGroup();
				g.Children.Add(new LineGeometry { StartPoint = from, EndPoint = to });
				// Each arrow wing is 14 px long and sits at ±0.82π from the shaft angle. For a
				// shaft pointing right (angle 0), the wing ends are near (to.X-11.8, to.Y±7.5).
				foreach (double wing in new[] { angle + Math.PI * 0.82, angle - Math.PI * 0.82 })
					g.Children.Add(new LineGeometry { StartPoint = to, EndPoint = new Windows.Foundation.Point(to.X + 14 * Math.Cos(wing), to.Y + 14 * Math.Sin(wing)) });
				arrow.Data = g;
				break;
		}
	}

	private void Undo() {
		if (strokes.Count == 0) return;
		// Strokes are appended in the order they are kept, so the last entry is the most recent
		// stroke.
		canvas.Children.Remove(strokes[^1].Shape);
		strokes.RemoveAt(strokes.Count - 1);
		Paint();
	}

	private void Clear() {
		// Only kept strokes are removed; the list order does not matter here.
		foreach (Stroke s in strokes) canvas.Children.Remove(s.Shape);
		strokes.Clear();
		Paint();
	}

	/// <summary>
	/// Any failure is logged and not rethrown; the window closes whether or not done was called.
	/// </summary>
	private async void Finish() {
		if (strokes.Count == 0) return;
		try {
			var bitmap = new RenderTargetBitmap();
			// Rendering at twice the canvas size gives a sharper PNG; the encoder later reads the
			// real dimensions from PixelWidth and PixelHeight.
			await bitmap.RenderAsync(canvas, (int)CanvasSize.Width * 2, (int)CanvasSize.Height * 2);
			IBuffer pixels = await bitmap.GetPixelsAsync();
			using var stream = new InMemoryRandomAccessStream();
			BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
			// Bgra8 with premultiplied alpha is the layout that RenderTargetBitmap.GetPixelsAsync
			// returns. The 96 DPI value only sets the image metadata.
			encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
			await encoder.FlushAsync();
			var png = new byte[stream.Size];
			// The encoder leaves the stream position at the end, so it must be rewound before
			// reading.
			stream.Seek(0);
			await stream.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);
			done(png);
		} catch (Exception ex) { CrashLog.Write("sketch pad", ex); }
		window.Close();
	}

	public static SketchPad? Last { get; private set; }

	/// <summary>Opens the pad with a sketch already in it and exports it as PNG.</summary>
	public static Task<byte[]> TestPngAsync() {
		var png = new TaskCompletionSource<byte[]>();
		var pad = new SketchPad(b => png.TrySetResult(b));
		pad.Add(Tool.Box, new Windows.Foundation.Point(120, 90), new Windows.Foundation.Point(680, 360));
		pad.Add(Tool.Pen, new Windows.Foundation.Point(160, 130), new Windows.Foundation.Point(300, 150), new Windows.Foundation.Point(420, 125), new Windows.Foundation.Point(520, 150));
		pad.Add(Tool.Line, new Windows.Foundation.Point(560, 300), new Windows.Foundation.Point(660, 220));
		pad.Finish();
		// The task resolves to the PNG, or to an empty array if the callback has not fired within
		// 20 seconds, for example after a logged export failure.
		return Task.WhenAny(png.Task, Task.Delay(TimeSpan.FromSeconds(20))).ContinueWith(_ => png.Task.IsCompletedSuccessfully ? png.Task.Result : Array.Empty<byte>());
	}

	/// <summary>
	/// This bypasses the pointer handlers, so points are neither clamped nor checked by the release
	/// keep rule.
	/// </summary>
	private void Add(Tool t, params Windows.Foundation.Point[] points) {
		var shape = (UIElement)(t switch {
			Tool.Pen => new Polyline { Stroke = Ink, StrokeThickness = 3 },
			Tool.Box => new Rectangle { Stroke = Ink, StrokeThickness = 3, RadiusX = 6, RadiusY = 6 },
			_ => new Microsoft.UI.Xaml.Shapes.Path { Stroke = Ink, StrokeThickness = 3 }
		});
		canvas.Children.Add(shape);
		var stroke = new Stroke(t, points.ToList(), shape);
		Update(stroke);
		strokes.Add(stroke);
		Paint();
	}
}
