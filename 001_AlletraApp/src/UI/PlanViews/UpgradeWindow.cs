/*
 * Keeps a single on-demand window in step with Billing.Shared: each billing change runs Refresh,
 * which closes the window when there is neither an upgrade reason nor a welcome plan, and
 * otherwise shows it and fills it with the view those fields select. Install must run first, as it
 * creates the one instance and subscribes it to Billing.Shared.Changed. A user closing the window
 * clears both billing fields, while Close sets closing first so that clearing is skipped. A key of
 * the shown state skips rebuilding when nothing relevant changed, and the test members read or
 * nudge the same instance.
 */
using System;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace Alletra.App.UI.PlanViews;
/// <summary>One window for every plan moment; its content changes in place.</summary>
internal sealed class UpgradeWindow {

	private static UpgradeWindow? shared;

	/// <summary>
	/// Later calls find shared already set and do nothing, so only one subscription ever exists.
	/// </summary>
	public static void Install(DispatcherQueue ui) {
		if (shared is null) {
			shared = new UpgradeWindow(ui);
		}
	}

	/// <summary>The window's handle, for tests.</summary>
	public static nint TestHandle => shared?.window is { } window && !shared.closed ? Windowing.Handle(window) : 0;

	public static string TestState =>
		shared is null ? "not installed" : shared.window is not null && !shared.closed ? $"open: {shared.content.Child?.GetType().Name}" : "closed";
	public static FrameworkElement? TestView => shared?.content.Child as FrameworkElement;
	public static void TestCompare(bool on) { if (shared is { }) { shared.comparing = on; shared.Refresh(); } }

	private readonly DispatcherQueue ui;
	private Window? window;
	private Border content = NewContent();
	private bool closed = true;
	private bool comparing;
	private bool closing;
	/// <summary>
	/// An empty key never matches a built key, which forces a fresh fill after the window is
	/// reopened.
	/// </summary>
	private string shownKey = "";

	private static Border NewContent() => new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

	private UpgradeWindow(DispatcherQueue ui) {
		this.ui = ui;
		Billing.Shared.Changed += () => Refresh();
	}

	private void Refresh() {
		var billing = Billing.Shared;
		if (billing.Upgrade is null && billing.Welcome is null) {
			comparing = false;
			Close();
			return;
		}
		Show();
		// The key joins the welcome plan, the comparing flag and the upgrade reason; an equal key
		// with content already present means the view is current.
		var key = $"{billing.Welcome}|{comparing}|{billing.Upgrade}";
		if (key == shownKey && content.Child is not null) return;
		shownKey = key;
		Fill();
	}

	private void Show() {
		if (window is not null && !closed) {
			Windowing.BringToFront(window);
			return;
		}
		window = Windowing.Create("Alletra", 520, 560, 480, 360, sizesToContent: true);
		closed = false;
		shownKey = "";
		// A new Border is made for each new window, since the previous one is still a child of the
		// old window's grid.
		content = NewContent();
		closing = false;
		var root = new Grid();
		root.Children.Add(PlanKit.Backdrop());
		root.Children.Add(content);
		// The transparent 40-pixel strip becomes the title bar for dragging; it is added last so
		// it sits above the content.
		var drag = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
		window.SetTitleBar(drag);
		root.Children.Add(drag);
		window.Content = root;
		if (window.AppWindow.Presenter is OverlappedPresenter presenter) {
			presenter.IsMaximizable = false;
			presenter.IsMinimizable = false;
			presenter.IsAlwaysOnTop = true;
		}
		// When the user closes the window, both billing fields are cleared so billing no longer
		// asks for it; a close started by Close returns early instead.
		window.Hooks().Closed += (_, _) => {
			closed = true;
			if (closing) return;
			var billing = Billing.Shared;
			billing.Upgrade = null;
			billing.Welcome = null;
		};
		if (UiTest.Active) {
			// Tests get an off-screen window that doesn't take focus.
			window.AppWindow.MoveAndResize(new(-5000, 40, 1100, 760));
			window.AppWindow.Show(false);
			return;
		}
		window.Activate();
	}

	private void Close() {
		if (window is null || closed) return;
		// Forget the window before closing it, so a late event from it can't undo the state.
		closing = true;
		closed = true;
		// Any exception from closing is ignored; the state was already marked closed above.
		try { window.Close(); } catch (Exception) { }
		window = null;
	}

	private void Fill() {
		if (window is null || closed) return;
		var billing = Billing.Shared;
		FrameworkElement view;
		double width;
		double height;
		// Priority: a welcome plan wins, then the plans grid when comparing or when the reason is
		// Plans, then the reason view.
		if (billing.Welcome is { } plan) {
			view = new WelcomeView(plan, () => billing.Welcome = null);
		} else if (comparing || billing.Upgrade is UpgradeReason.Plans) {
			// The grid gets a back action only when comparing was chosen from a reason view; when
			// the reason itself is Plans it gets null.
			view = new PlansGrid(billing.Upgrade is UpgradeReason.Plans ? null : () => { comparing = false; Fill(); });
		} else if (billing.Upgrade is { } reason) {
			view = new ReasonView(reason, () => { comparing = true; Fill(); });
		} else return;
		content.Child = view;
		view.Opacity = 0;
		Motion.Fade(view, 1, 0.25);
		// The view is measured at its own width, or 1080 if unset, with 2000 of height to find its
		// natural size, then kept to at least 480 by 320.
		view.Measure(new(view.Width > 0 ? view.Width : 1080, 2000));
		var size = view.DesiredSize;
		width = Math.Max(view.Width > 0 ? view.Width : size.Width, 480);
		height = Math.Max(size.Height, 320);
		// Scale turns layout units into physical pixels; a 600 by 400 view at scale 1.5 becomes
		// 900 by 600.
		var scale = Windowing.Scale(window);
		if (UiTest.Active) {
			window.AppWindow.MoveAndResize(new(-5000, 40, (int)(width * scale), (int)(height * scale)));
			return;
		}
		// The window is clamped to the work area, centered across it and placed a third of the way
		// down the free height; a 1000-high area with ph = 600 gives a top offset of 133.
		var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
		var pw = (int)Math.Min(width * scale, area.Width);
		var ph = (int)Math.Min(height * scale, area.Height);
		window.AppWindow.ResizeClient(new(pw, ph));
		window.AppWindow.Move(new(area.X + (area.Width - pw) / 2, area.Y + Math.Max(0, (area.Height - ph) / 3)));
	}
}
