using System.Diagnostics;
using System.Runtime.InteropServices;
using Alletra.Core;
using Alletra.App.UI.Editor;
using Alletra.App.UI.Library;
using Microsoft.UI.Dispatching;

namespace Alletra.App;

// In-app smoke driver, active only when ALLETRA_UITEST names an instruction file.
//
// It moves the pointer and presses keys through the system input path, so the
// editor's handlers run as they would for a person.
//
// One line per instruction, run in line order with a pause between them; a report
// file next to the instruction file records every action.
//
// Windows are kept off-screen unless a step brings one on-screen (AllowOnScreen).
internal static partial class UiTest
{
	public static bool AllowOnScreen;

	[DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
	[DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
	[DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, uint data, nuint extra);
	[DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
	[DllImport("user32.dll")] static extern bool ClientToScreen(nint hwnd, ref POINT p);
	[DllImport("user32.dll")] static extern nint WindowFromPoint(POINT p);
	[DllImport("user32.dll")] static extern nint GetAncestor(nint hwnd, uint flags);
	[DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
	[DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
	[DllImport("user32.dll")] static extern nint GetForegroundWindow();
	[DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
	[DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, nint param);
	[DllImport("user32.dll")] static extern bool IsWindowVisible(nint hwnd);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, System.Text.StringBuilder name, int max);
	[DllImport("user32.dll")] static extern bool PostMessage(nint hwnd, uint message, nint w, nint l);
	[DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
	[DllImport("user32.dll")] static extern bool EnumThreadWindows(uint thread, EnumProc proc, nint lParam);
	[DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
	[DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(nint h, System.Text.StringBuilder s, int n);
	[DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
	[DllImport("user32.dll")] static extern bool PrintWindow(nint h, nint hdc, uint flags);
	[DllImport("user32.dll")] static extern nint GetDC(nint h);
	[DllImport("user32.dll")] static extern int ReleaseDC(nint h, nint dc);
	[DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
	[DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section, uint offset);
	[DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
	[DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
	[DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);

	static POINT savedCursor;
	static nint savedForeground;
	public static int Strays;
	static Film.Testing.FilmFakeClaude? filmClaude;
	static CancellationTokenSource? filmCancel;
	/// <summary>
	/// Any non-empty value turns the driver on, so even a path to a missing file switches on
	/// parking and hiding.
	/// </summary>
	public static bool Active => Environment.GetEnvironmentVariable("ALLETRA_UITEST") is { Length: > 0 };

	// Left of every display, however far the virtual screen reaches, so a window
	// parked here never counts as on a display.
	public static Windows.Graphics.RectInt32 Offscreen =>
		new(Math.Min(-4000, GetSystemMetrics(76) - 6000), 40, 1910, 1010);

	// True only when the rectangle lies on the virtual screen. A window on a
	// non-primary display can have a legitimate negative X.
	static bool OnAnyDisplay(int x, int y, int w, int h)
	{
		// Indices 76..79 are the virtual screen's left, top, width and height, which cover every
		// display, not only the primary one.
		int vx = GetSystemMetrics(76), vy = GetSystemMetrics(77);
		int vw = GetSystemMetrics(78), vh = GetSystemMetrics(79);
		// Strict comparisons, so a rectangle that only touches an edge of the virtual screen does
		// not count as on it.
		return x < vx + vw && x + w > vx && y < vy + vh && y + h > vy;
	}

	// During a test run a window keeps its size but is placed off-screen, unless a
	// step has brought windows on-screen.
	public static Windows.Graphics.RectInt32 Park(Windows.Graphics.RectInt32 r)
	{
		// Outside a test run, or once a step has brought windows on-screen, the rectangle passes
		// through unchanged.
		if (!Active || AllowOnScreen) return r;
		return new(Offscreen.X, Offscreen.Y, r.Width, r.Height);
	}

	public static bool Run(DispatcherQueue ui)
	{
		var path = Environment.GetEnvironmentVariable("ALLETRA_UITEST");
		if (path is not { Length: > 0 }) return false;
		// Blank lines and lines starting with '#' are dropped after trimming, so comments and
		// spacing never become instructions.
		var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
		var report = Path.ChangeExtension(path, ".log");
		// The report is emptied at the start, so each run's log holds only that run.
		File.WriteAllText(report, "");
		// Hiding starts before the first instruction, so windows opened by the first steps are
		// parked as well.
		HideFromTaskbar(ui);
		var script = new Script(lines, ui, s => File.AppendAllText(report, s + "\n"));
		// The first instruction runs 500 ms after start, giving the windows time to appear.
		script.Next(500);
		return true;
	}

	/// <summary>The running script's log, for helpers that report outside a step.</summary>
	static Action<string>? log;

	public static void Log(string line) => log?.Invoke(line);

	/// <summary>Set when a tray menu item is taken during a run; the run ends there.</summary>
	public static string? MenuChoice;

	/// <summary>Runs the script one line per tick of a one-shot timer, restarted after each step, so ticks never overlap.</summary>
	sealed partial class Script
	{
		readonly List<string> lines;
		readonly DispatcherQueue ui;
		readonly UiTimer timer;
		readonly Action<string> say;
		readonly object gate = new();
		int index;
		bool halted;

		public Script(List<string> lines, DispatcherQueue ui, Action<string> say)
		{
			this.lines = lines;
			this.ui = ui;
			this.say = say;
			log = Report;
			timer = UiTimers.CreateWeakTimer(ui);
			timer.IsRepeating = false;
			timer.Tick += Tick;
		}

		/// <summary>Steps report from background tasks too, so lines are written one at a time.</summary>
		void Report(string line) { lock (gate) say(line); }

		/// <summary>Schedules the next line; a tray menu choice ends the run instead.</summary>
		public void Next(int ms) => ui.TryEnqueue(() =>
		{
			if (MenuChoice != null) halted = true;
			if (halted) return;
			timer.Interval = TimeSpan.FromMilliseconds(ms);
			timer.Start();
		});
	}

	// One sample design over the middle of the timeline - a backdrop, text, shapes
	// and stickers - so a drag or a trim has a clip to act on.
	static void AddSampleOverlays()
	{
		Rect R(double x, double y, double w, double h) => new(x, y, w, h);
		var design = new Design
		{
			Template = "test", Name = "Sample", Symbol = "textformat",
			Layers =
			[
				DesignLayer.MakeShape(ShapeKind.Rect, R(0, 0, 1, 1), "surface", null, null, 0, 0.03, 0.6, false),
				DesignLayer.MakeShape(ShapeKind.RoundedRect, R(0.04, 0.1, 0.3, 0.1), "accent", "#FF7A45", null, 0, 0, 0, false),
				DesignLayer.MakeText("Hello Alletra", R(0.04, 0.22, 0.92, 0.3), 0.1, null, FontWeightChoice.Heavy),
				DesignLayer.MakeText("Windows overlays, drawn on the GPU", R(0.04, 0.55, 0.92, 0.12), 0.034, null, FontWeightChoice.Medium, null, "muted"),
				DesignLayer.MakeShape(ShapeKind.Star, R(0.78, 0.04, 0.16, 0.2), "#FFE14D"),
				DesignLayer.MakeShape(ShapeKind.Arrow, R(0.04, 0.78, 0.30, 0.12), "accent"),
				DesignLayer.MakeShape(ShapeKind.Bubble, R(0.40, 0.74, 0.20, 0.20), "#19C59A"),
				DesignLayer.MakeShape(ShapeKind.Circle, R(0.66, 0.74, 0.14, 0.20), null, null, "text", 0.01),
				DesignLayer.MakeSticker("🎉", R(0.84, 0.74, 0.12, 0.20)),
				DesignLayer.MakeSticker("checkmark.circle.fill", R(0.84, 0.30, 0.12, 0.20), "accent"),
			],
		};
		EditorWindow.Last.Model.AddOverlay(new OverlayClip
		{
			Duration = 3.5, Content = OverlayContent.Of(design),
			Center = new Point(0.5, 0.5), Size = new Size(1.1, 0.5),
		}, 0.5, null, "Sample");
	}

	// A real press: the pointer is walked onto the middle of the first clip and
	// clicked, then the key is sent through the same input path a keyboard is. The
	// report says whether the blade mode changed and which element had focus.
	static void RealKey(string arg, DispatcherQueue queue, Action<string> say)
	{
		var ed = EditorWindow.Last;
		// Only the first character of the argument is used; upper-casing it gives the virtual-key
		// code for a letter or digit, so "b" sends the B key.
		var vk = (byte)char.ToUpperInvariant(arg.Trim()[0]);
		var point = ToScreen(ed.WindowHandle, ed.TestScale, ed.TestTimeline.TestClipPoint("middle"));
		bool before = ed.TestModel.CutMode;
		Task.Run(() =>
		{
			MoveTo(point.X, point.Y);
			Thread.Sleep(150);
			// The click puts focus on the timeline, so the key goes to the editor and not to
			// whatever had focus before.
			mouse_event(0x02, 0, 0, 0, 0);   // left down, over the timeline
			Thread.Sleep(60);
			// The button is released before the key is sent, so no clip is still held by a press.
			mouse_event(0x04, 0, 0, 0, 0);   // and up, so no clip sits half picked up
			Thread.Sleep(400);
			keybd_event(vk, 0, 0, 0);
			Thread.Sleep(40);
			keybd_event(vk, 0, 2, 0);
			Thread.Sleep(400);
			// Reading the model and the focused element touches UI objects, so it is queued back
			// onto the UI thread.
			queue.TryEnqueue(() =>
			{
				var focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(ed.TestXamlRoot)?.GetType().Name ?? "none";
				say($"realkey {arg.Trim()}: blade {before} -> {ed.TestModel.CutMode} · focused {focused}");
			});
		});
	}

	// An absolute move sent as mouse input, with the position normalised to the
	// primary screen's 0..65535 range.
	static void MoveTo(int x, int y)
	{
		int w = GetSystemMetrics(0), h = GetSystemMetrics(1);
		// 0x8001 is an absolute move. Dividing by width minus one maps the last pixel to 65535: on
		// a 1920-wide primary screen, x = 1919 gives 65535. Points off the primary screen give
		// values outside 0..65535.
		mouse_event(0x8001, (int)Math.Round(x * 65535.0 / (w - 1)), (int)Math.Round(y * 65535.0 / (h - 1)), 0, 0);
	}

	static (nint Hwnd, double Scale, Func<int, Windows.Foundation.Point>? At) Target(string which) => which == "library"
		? (LibraryWindow.Test.WindowHandle, LibraryWindow.Test.TestScale, null)
		: (EditorWindow.Last.WindowHandle, EditorWindow.Last.TestScale, i => EditorWindow.Last.TestMaskPoint(i));

	// Bring the window onto the work area and above other windows, so later clicks
	// land on it rather than on another app. The cursor and the foreground window are
	// remembered for OffScreen.
	static void OnScreen(string which)
	{
		AllowOnScreen = true;
		GetCursorPos(out savedCursor);
		// The foreground window is remembered before placing and activating, so OffScreen can hand
		// focus back to the app that had it.
		var fg = Target(which).Hwnd; savedForeground = GetForegroundWindow();
		if (which == "library") { LibraryWindow.Test.TestPlace(LibraryWindow.Test.TestWorkArea()); LibraryWindow.Test.TestActivate(); }
		else EditorWindow.Last.TestPlace(EditorWindow.Last.TestWorkArea());
		// Flags 19 keep the current position and size and do not activate, so only the z-order
		// changes to topmost.
		SetWindowPos(fg, new nint(-1) /*HWND_TOPMOST*/, 0, 0, 0, 0, 19);
	}

	// A window DWM has cloaked sits on another virtual desktop.
	static bool Cloaked(nint h)
		=> DwmGetWindowAttribute(h, 14 /*DWMWA_CLOAKED*/, out var c, 4) == 0 && c != 0;

	static string GetTitle(nint h)
	{
		var s = new System.Text.StringBuilder(120);
		GetWindowTextW(h, s, 120);
		return s.ToString();
	}

	// Every window on this thread is kept out of the task switcher and, unless a step
	// brought windows on-screen, any visible one found on a display is moved
	// off-screen and its title recorded.
	static void HideFromTaskbar(DispatcherQueue ui)
	{
		var timer = UiTimers.CreateWeakTimer(ui);
		timer.Interval = TimeSpan.FromMilliseconds(100);
		timer.IsRepeating = true;
		timer.Tick += (_, _) =>
		{
			EnumThreadWindows(GetCurrentThreadId(), (h, _) =>
			{
				try
				{
					var aw = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(h));
					// The property is written only when it is true, so repeated ticks do not set
					// it again and again.
					if (aw is not null && aw.IsShownInSwitchers) aw.IsShownInSwitchers = false;
					// Cloaked windows belong to another virtual desktop and are
					// deliberately left wherever the other desktop keeps them.
					if (aw is not null && aw.IsVisible && !AllowOnScreen && !Cloaked(h)
						&& OnAnyDisplay(aw.Position.X, aw.Position.Y, aw.Size.Width, aw.Size.Height))
					{
						aw.Move(new(Offscreen.X, Offscreen.Y));
						Strays++;
						StrayTitles.Add(GetTitle(h));
					}
				}
				catch (Exception) { /* window torn down mid-iteration */ }
				// Returning true keeps the enumeration going after a window that threw.
				return true;
			}, 0);
		};
		timer.Start();
	}

	static void OffScreen(string which)
	{
		AllowOnScreen = false;
		// The topmost state set by OnScreen is removed before the window is parked again.
		SetWindowPos(Target(which).Hwnd, new(-2) /*HWND_NOTOPMOST*/, 0, 0, 0, 0, 19);
		if (which == "library") LibraryWindow.Test.TestPlace(new(-4000, 40, 1300, 950));
		else EditorWindow.Last.TestPlace(Offscreen);
		// The cursor and foreground window saved by OnScreen are restored; if OnScreen never ran,
		// the cursor goes to the default point (0,0).
		SetCursorPos(savedCursor.X, savedCursor.Y);
		if (savedForeground != 0) SetForegroundWindow(savedForeground);
	}

	// A click is sent only when the top-level window under the point belongs to this
	// process, so a press never lands on another app.
	static bool IsOurs(POINT p)
	{
		uint pid;
		// GA_ROOT walks up to the top-level window, so a child control of our window still counts
		// as ours.
		GetWindowThreadProcessId(GetAncestor(WindowFromPoint(p), 2 /*GA_ROOT*/), out pid);
		return (int)pid == Environment.ProcessId;
	}

	static POINT ToScreen(nint hwnd, double scale, Windows.Foundation.Point dip)
	{
		var p = new POINT
		{
			X = (int)Math.Round(dip.X * scale),
			Y = (int)Math.Round(dip.Y * scale),
		};
		ClientToScreen(hwnd, ref p);
		return p;
	}

	static void TrimClip(string arg, DispatcherQueue queue, Action<string> say)
	{
		var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var edge = parts[0];
		int dx = int.Parse(parts[1]);
		var ed = EditorWindow.Last;
		var tl = ed.TestTimeline;
		var grip = tl.TestClipPoint(edge);
		// What the timeline reports under the press, for the report.
		var under = tl.TestHitAt(grip);
		var before = tl.TestFirstClip();
		var start = ToScreen(ed.WindowHandle, ed.TestScale, grip);
		if (!IsOurs(start)) { say($"trimclip refused: another window is at {start.X},{start.Y}"); return; }
		Task.Run(() =>
		{
			MoveTo(start.X, start.Y);
			Thread.Sleep(200);
			mouse_event(0x02, 0, 0, 0, 0);
			Thread.Sleep(120);
			const int steps = 12;
			for (int i = 1; i <= steps; i++)
			{
				// The drag moves in 12 steps, so the handlers see a series of moves and not one
				// jump; integer division means the last step lands exactly on start + dx.
				MoveTo(start.X + dx * i / steps, start.Y);
				Thread.Sleep(40);
			}
			Thread.Sleep(120);
			mouse_event(0x04, 0, 0, 0, 0);
			Thread.Sleep(500);
			queue.TryEnqueue(() => say(
				$"trimclip {edge} {dx}: under press [{under}] · clip {before} -> {tl.TestFirstClip()} · " +
				$"raw {TimelineClipLane.TestRaw} [{TimelineClipLane.TestLast}] presses {TimelineClipLane.TestPresses} moves {TimelineClipLane.TestMoves} releases {TimelineClipLane.TestReleases} cancels {TimelineClipLane.TestCancels} rebuilds {TimelineClipLane.TestRebuilds}"));
		});
	}

	static void Drag(string arg, DispatcherQueue queue, Action<string> say)
	{
		var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// "body" stands for grip index 8; any other word must be a number, or int.Parse throws and
		// the step is reported as FAILED.
		int grip = parts[0] == "body" ? 8 : int.Parse(parts[0]);
		int dx = int.Parse(parts[1]), dy = int.Parse(parts[2]);
		var (hwnd, scale, at) = Target("editor");
		var before = EditorWindow.Last.TestMaskRect();
		// Target("editor") always supplies a point function, so the null-forgiving operator holds
		// here.
		var start = ToScreen(hwnd, scale, at!(grip));
		if (!IsOurs(start)) { say($"drag refused: another window is at {start.X},{start.Y}"); return; }
		Task.Run(() =>
		{
			MoveTo(start.X, start.Y);
			Thread.Sleep(150);
			mouse_event(0x02, 0, 0, 0, 0);   // left down
			Thread.Sleep(100);
			const int steps = 10;
			for (int i = 1; i <= steps; i++)
			{
				MoveTo(start.X + dx * i / steps, start.Y + dy * i / steps);
				Thread.Sleep(40);
			}
			Thread.Sleep(100);
			mouse_event(0x04, 0, 0, 0, 0);   // left up
			Thread.Sleep(300);
			queue.TryEnqueue(() => say($"dragged {parts[0]} by {dx},{dy}: {before} -> {EditorWindow.Last.TestMaskRect()}"));
		});
	}

	// Right-clicks the centre of a library card, which opens its context menu.
	static string RightClickCard(int index)
	{
		var lib = LibraryWindow.Test;
		var point = ToScreen(lib.WindowHandle, lib.TestScale, lib.TestCardCenter(index));
		if (!IsOurs(point)) return $"right-click refused: another window is at {point.X},{point.Y}";
		// Unlike other clicks this runs on the UI thread, so the 120 ms sleep blocks that thread.
		SetCursorPos(point.X, point.Y);
		Thread.Sleep(120);
		// Right button down (0x0008) and up (0x0010), sent together.
		mouse_event(0x0008, 0, 0, 0, 0);
		mouse_event(0x0010, 0, 0, 0, 0);
		return $"right-clicked card {index} at {point.X},{point.Y}";
	}

	// Every visible window of ours, captured to its own file.
	static string ShotAll(string prefix)
	{
		var found = new List<nint>();
		EnumWindows((h, _) => { uint pid; GetWindowThreadProcessId(h, out pid); if ((int)pid == Environment.ProcessId && IsWindowVisible(h)) found.Add(h); return true; }, 0);
		var files = new List<string>();
		int k = 0;
		foreach (var h in found)
		{
			GetWindowRect(h, out var r);
			var cls = new System.Text.StringBuilder(64);
			GetClassName(h, cls, 64);
			// Tiny windows and windows parked off-screen are listed but not captured.
			if (r.R - r.L < 20 || r.B - r.T < 20 || r.L < -3000) { files.Add($"(skipped {cls} {r.R - r.L}x{r.B - r.T} at {r.L},{r.T})"); continue; }
			files.Add($"{cls} {Capture(h, $"{prefix}-{k++}.png")}");
		}
		return string.Join("; ", files);
	}

	// The tray menu is a visible #32768 window of this process; the last one found
	// is taken.
	static nint MenuWindow()
	{
		nint menu = 0;
		EnumWindows((h, _) =>
		{
			uint pid; GetWindowThreadProcessId(h, out pid);
			var cls = new System.Text.StringBuilder(32);
			GetClassName(h, cls, 32);
			// Each visible match overwrites the previous one, so the window found last by the
			// enumeration wins.
			if ((int)pid == Environment.ProcessId && cls.ToString() == "#32768" && IsWindowVisible(h)) menu = h;
			return true;
		}, 0);
		return menu;
	}

	// Opens the tray menu with the cursor at a known place; the old cursor position
	// is remembered.
	static void TrayMenu()
	{
		GetCursorPos(out savedCursor);
		SetCursorPos(400, 300);
		TrayIcon.TestOpenMenu();
	}

	static string MenuKey(string name)
	{
		var h = MenuWindow();
		if (h == 0) return "menu key refused: no tray menu is open";
		// Any name not listed sends Escape (0x1B), which closes the menu.
		int vk = name switch { "Down" => 0x28, "Up" => 0x26, "Right" => 0x27, "Left" => 0x25, "Enter" => 0x0D, _ => 0x1B };
		// WM_KEYDOWN then WM_KEYUP are posted straight to the menu window, so no window needs
		// focus and the cursor stays put.
		PostMessage(h, 0x100, vk, 0);
		PostMessage(h, 0x101, vk, 0);
		return $"menu key {name} sent";
	}

	static string UpdateState() =>
		$"update: stage={Updates.Shared.Stage} version={Updates.Shared.Version} " +
		$"required={Updates.Shared.Required} enabled={Updates.Shared.Enabled} " +
		$"downloading={Updates.Shared.Downloading} installing={Updates.Shared.Installing} " +
		$"checking={Updates.Shared.Checking} problem={Updates.Shared.Problem ?? "-"} " +
		$"build={Updates.Build} current={Updates.VersionText}";

	// Releases the single-instance key, saves every editor and removes the tray
	// icon before the process exits.
	static void ExitCleanly()
	{
		// The single-instance key is released first, so a new instance can start as soon as this
		// one exits.
		App.ReleaseInstanceKey();
		EditorWindow.SaveAll();
		TrayIcon.Remove();
		// The pause gives the saves and the tray removal time to finish before Environment.Exit
		// ends the process.
		Thread.Sleep(300);
		Environment.Exit(0);
	}

	static Film.FilmQuality QualityOf(string name) => name switch
	{
		"studio" => Film.FilmQuality.Studio,
		"fast" => Film.FilmQuality.Fast,
		_ => Film.FilmQuality.Classic,
	};

	static async Task RunFilm(string project, Core.Film.FilmBrief? brief, Action<string> Say)
	{
		var watch = Stopwatch.StartNew();
		try
		{
			var folder = Path.Combine(project, "composition");
			// Returning null for every flag turns off all director flag overrides for this run.
			Core.Film.DirectorFlags.Overrides = _ => null;
			// Cancelled by whatever gives up on the run, so the director stops too.
			filmCancel = new();
			var film = await Film.MotionDirector.Make(brief, folder, null, null, m => Say("  film: " + m), filmCancel.Token);
			Directory.CreateDirectory(project);
			// The copy overwrites any existing recording.mp4 in the project folder.
			File.Copy(film.Video, Path.Combine(project, "recording.mp4"), true);
			Say($"film made in {watch.Elapsed.TotalSeconds:0}s: {film.Video} ({new FileInfo(film.Video).Length / 1024} KB)");
			var log = Path.Combine(folder, "run-log.txt");
			if (File.Exists(log))
				foreach (var line in File.ReadLines(log).TakeLast(12)) Say("  log " + line);
		}
		catch (OperationCanceledException) { Say($"film CANCELLED after {watch.Elapsed.TotalSeconds:0}s; windows left: {Process.GetCurrentProcess().Threads.Count} threads"); }
		catch (Exception e) { Say($"film FAILED after {watch.Elapsed.TotalSeconds:0}s: {e.GetType().Name}: {e.Message}"); }
	}
}
