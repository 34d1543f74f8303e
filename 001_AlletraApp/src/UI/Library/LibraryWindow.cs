using System.Numerics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Alletra.App.Interop;
using Alletra.App.Recording;
using Alletra.App.UI.Recorder;
using Alletra.Core;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Alletra.App.UI.Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Alletra.App.UI.Onboarding;
using Microsoft.UI.Xaml.Hosting;
using Alletra.App.UI.Launch;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Text;
using WinRT.Interop;
using Alletra.App.Theme;
using static Alletra.App.Updates;

namespace Alletra.App.UI.Library;

using UI = Alletra.App.Theme.UI;
using Point = Windows.Foundation.Point;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

internal sealed class LibraryWindow
{
	static LibraryWindow? shared;
	bool retired;

	readonly Window window;
	BrandsButton? brandsButton;
	readonly DispatcherQueue ui;
	readonly Grid root;
	readonly ScrollViewer scroll;
	readonly StackPanel page;
	readonly Border projectsBar;
	readonly Grid barRow;
	readonly Border barHairline;
	readonly SearchField search;
	readonly AdaptiveGrid grid;
	readonly Border gridHost;
	readonly Grid overlay;
	Border? selectionBar;
	MotionGroup makeMotion = new();
	FrameworkElement? filterPicker;
	readonly Binder binder = new();
	ExpressionAnimation? sticky;
	float stickyTop = float.NaN;
	List<ProjectSummary> projects = [];
	readonly Dictionary<string, ProjectCard> cards = [];
	readonly HashSet<string> selected = [];
	string filter = "All";
	string query = "";
	string? anchor;
	bool appeared;
	bool pinned;
	TeamLibrary? teamView;
	Border? banner;
	DateTime lastRefresh = DateTime.MinValue;

	public static void ShowShared()
	{
		shared ??= new LibraryWindow();
		shared.Show();
		shared.CheckShown();
	}

	/// <summary>Looks again shortly after showing, and if the window came up without its page, logs what it found and replaces it with a fresh one.</summary>
	void CheckShown()
	{
		if (UiTest.Active) return;
		var timer = ui.CreateTimer();
		timer.Interval = TimeSpan.FromMilliseconds(900);
		timer.IsRepeating = false;
		timer.Tick += (_, _) =>
		{
			// The tick may arrive after this instance was replaced, retired or hidden again. In
			// any of those cases the page is not checked, so one window is never replaced twice.
			if (retired || shared != this || !window.AppWindow.IsVisible) return;
			var content = window.Content;
			// All four conditions must hold for the page to count as present: it is the content,
			// it is attached to a XamlRoot, it has a laid-out width and it is visible.
			if (content == root && root.XamlRoot != null && root.ActualWidth > 0 && root.Visibility == Visibility.Visible) return;

			CrashLog.Write("library came back empty", null,
				$"content is root {content == root}, content {content?.GetType().Name ?? "null"}, xamlRoot {root.XamlRoot != null}, "
				+ $"size {root.ActualWidth:0}x{root.ActualHeight:0}, visibility {root.Visibility}, opacity {root.Opacity}, loaded {root.IsLoaded}, "
				+ $"stepped aside {Shell.LibrarySteppedAside}, breadcrumbs: {string.Join(" / ", Breadcrumbs.Snapshot().TakeLast(8))}");
			// `retired` is set before Close so the Closed hook below lets this close go through,
			// instead of cancelling it and hiding the window.
			retired = true;
			var old = window;
			// The replacement is made and shown before the old window closes, so something is
			// always on screen. Only a fresh instance starts its own CheckShown when ShowShared
			// runs again, which the rebuild here does not call.
			shared = new LibraryWindow();
			shared.Show();
			// Close can throw on a window whose content has come apart. Its failure is ignored
			// because the replacement is already up.
			try
			{
				old.Close();
			}
			catch (Exception)
			{
			}
		};
		timer.Start();
	}

	public static void ShowTeam()
	{
		ShowShared();
		// The filter is set after ShowShared, whose Refresh may still be loading. RebuildFilters
		// keeps Team even with no projects loaded.
		shared!.TestFilter("Team");
	}

	LibraryWindow()
	{
		window = Windowing.Create("Alletra", 1040, 760, 760, 560, includeDragStrip: false);
		ui = DispatcherQueue.GetForCurrentThread();

		var dragStrip = new Border { Height = 40, Background = Tokens.Window };
		window.SetTitleBar(dragStrip);

		page = new StackPanel();
		scroll = new ScrollViewer
		{
			Content = page,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			HorizontalScrollMode = ScrollMode.Disabled
		};

		// The Makes are not actions in a toolbar but the way to work, so the shelf sits at the top of the page and scrolls away, the projects get the window instead. They keep the same papery treatment as a project's thumbnail, so the page has one kind of rectangle on it and that rectangle is the work.
		var header = UI.VStack(4,
			UI.Text(Greeting(), 26, UI.Bold),
			UI.Text("What will you make today?", 13, foreground: Tokens.SecondaryText));
		header.Padding = new Thickness(28, 0, 28, 18);
		header.Opacity = 0;
		var updateButton = new UpdateBarButton(false);
		brandsButton = new BrandsButton();
		var corner = UI.HStack(10, brandsButton, updateButton, new AccountButton(AccountButton.Style.Header));
		corner.HorizontalAlignment = HorizontalAlignment.Right;
		corner.VerticalAlignment = VerticalAlignment.Top;
		corner.Margin = new Thickness(0, 4, 28, 0);
		var headerRow = new Grid();
		headerRow.Children.Add(header);
		headerRow.Children.Add(corner);
		page.Children.Add(headerRow);

		var makeRow = new Grid { ColumnSpacing = 14, Padding = new Thickness(28, 0, 28, 26) };
		var saved = MakeIntentStore.Saved;

		// The one the person chose across their last few visits goes first and is marked, so the page is cheaper to use than to leave. Until there is enough to call any of it a habit, the pick stands on its own with the rest around it, so recording keeps being the first rectangle anyone sees.
		var first = saved ?? MakeIntent.Record;
		// The first intent is put at the front and the rest follow in enum order without it, so
		// every intent appears exactly once.
		var order = new[] { first }.Concat(Enum.GetValues<MakeIntent>().Where(i => i != first)).ToArray();
		// The card is only marked as the habit when something was saved. The Record card that
		// leads by default is left unmarked.
		var makeCards = order.Select((intent, i) => MakeCard.Build(intent, saved != null && i == 0, intent switch
		{
			MakeIntent.Launch => () => StepAside(() => LaunchCreatorWindow.Show()),
			MakeIntent.Record => () => Record(),
			_ => () => OpenEditor()
		}, makeMotion)).ToArray();
		for (var i = 0; i < makeCards.Length; i++)
		{
			makeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 380 });
			Grid.SetColumn(makeCards[i], i);
			makeCards[i].Opacity = 0;
			makeRow.Children.Add(makeCards[i]);
		}
		// The near-zero star column takes up the leftover width once every card has reached its
		// 380 MaxWidth. This keeps the cards from stretching past that width.
		makeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.001, GridUnitType.Star) });

		page.Children.Add(makeRow);

		search = new SearchField();
		search.TextChanged += q =>
		{
			query = q.Trim();
			Rebuild();
		};

		barRow = new Grid { ColumnSpacing = 14, Padding = new Thickness(28, 12, 28, 12) };
		barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		barRow.Children.Add(UI.Text("Projects", 15, UI.Semibold));
		Grid.SetColumn(search, 3);
		barRow.Children.Add(search);

		barHairline = new Border { Height = 1, Background = Tokens.Hairline, VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0 };
		var barStack = new Grid();
		barStack.Children.Add(barRow);
		barStack.Children.Add(barHairline);

		projectsBar = new Border { Background = Tokens.Window, Child = barStack, Shadow = new ThemeShadow() };
		Canvas.SetZIndex(projectsBar, 10);
		page.Children.Add(projectsBar);

		grid = new AdaptiveGrid(220, 320, 20, 24);

		// The grid hangs off the making page rather than off the root, so the empty state and the grid swap inside this host.
		gridHost = new Border { Padding = new Thickness(28, 8, 28, 28), Child = grid };
		page.Children.Add(gridHost);

		overlay = new Grid();

		root = new Grid { Background = Tokens.Window };
		root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
		root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		root.Children.Add(dragStrip);
		Grid.SetRow(scroll, 1);
		root.Children.Add(scroll);
		Grid.SetRow(overlay, 1);
		root.Children.Add(overlay);
		var updateRequired = new UpdateRequiredOverlay();
		Grid.SetRow(updateRequired, 1);
		root.Children.Add(updateRequired);

		root.Tapped += (_, _) => ClearSelection();

		window.Content = root;
		root.RequestedTheme = Tokens.ElementTheme;

		scroll.Loaded += (_, _) => StartSticky();

		// The pin is measured from the page rather than from the bar's own position, and with what the bar is actually standing on. Taken at move time it was taken before the layout pass that settled them, so the toolbar pinned while the rule under it stayed at the top and the two looked unrelated.
		projectsBar.LayoutUpdated += (_, _) => UpdateStickyTop();
		scroll.ViewChanged += (_, _) => UpdatePinned();

		AddShortcuts();

		BatchExport.Shared.Changed += UpdateBanner;
		UpdateBanner();

		// Store events may come from other threads, so they are put back on the UI queue before
		// touching projects or cards.
		LibraryStore.ThumbnailReady += (folder, _) => ui.TryEnqueue(() => ThumbnailReady(folder));
		LibraryStore.Changed += changed => ui.TryEnqueue(() => Refresh());

		// Alt-tabbing past is a glance, not an inspection, so the cards stop playing a few seconds after Alletra leaves the foreground.
		var restTimer = UiTimer.Create(ui);
		restTimer.Interval = TimeSpan.FromSeconds(6);
		restTimer.IsRepeating = false;
		restTimer.Tick += (_, _) => makeMotion.Pause();
		window.Hooks().Activated += (_, e) =>
		{
			if (e.WindowActivationState == WindowActivationState.Deactivated)
			{
				// Stopping before starting restarts the six seconds, so each deactivation pauses
				// the motion six seconds after the latest one.
				restTimer.Stop();
				restTimer.Start();
				return;
			}

			restTimer.Stop();
			makeMotion.Run();
			// Another app may have changed a project while this was behind it, and the mark the card shows if the original is gone is the one receipt of that. It is checked when the window comes back rather than on a timer, because nobody is looking at it while it is away.
			if ((DateTime.UtcNow - lastRefresh).TotalSeconds > 1) _ = Refresh();
		};
		restTimer.Start();

		window.Hooks().Changed += (_, e) =>
		{
			// Only visibility or presenter changes matter here, and minimised counts as not
			// showing.
			if (!e.DidVisibilityChange && !e.DidPresenterChange) return;
			if (window.AppWindow.IsVisible
				&& window.AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized })
			{
				makeMotion.Run();
				return;
			}
			restTimer.Stop();
			makeMotion.Pause();
		};

		// The window is created once and kept, so closing it just hides it, which is what makes showing it again quick.
		window.Hooks().Closed += (_, e) =>
		{
			if (retired) return;
			// Cancelling the close keeps the shared instance alive, except after a retire where
			// the close must really happen.
			e.Handled = true;
			window.AppWindow.Hide();
		};

		var entrance = new EntranceSet().Add(header, 0, 8, 0.55, 0.85, 0, 1);
		for (var i = 0; i < makeCards.Length; i++)
			entrance.Add(makeCards[i], 0, 14, 0.6, 0.85, 0.08 + i * 0.07, 1);
		entrance.With(window);

		root.Loaded += (_, _) =>
		{
			// Loaded can fire again when the window is shown again. The focus and the fallback
			// fade run only the first time.
			if (appeared) return;
			appeared = true;
			ui.TryEnqueue(DispatcherQueuePriority.Low, () => scroll.Focus(FocusState.Programmatic));
			// When WindowEntrance plays, it brings up the header and cards. The fallback fade only
			// runs when it doesn't, since they start at opacity 0.
			if (WindowEntrance.Enabled) return;
			Motion.Fade(header, 1, 0.15, 0);
			for (var i = 0; i < makeCards.Length; i++) Motion.Fade(makeCards[i], 1, 0.15, i * 0.025);
		};
	}

	public static LibraryWindow? Test => shared;
	public bool TestMotion(bool? run)
	{
		if (run == true) makeMotion.Run();
		else if (run == false) makeMotion.Pause();
		return makeMotion.Running;
	}
	public FrameworkElement TestRoot => window.Content as FrameworkElement;
	public IntPtr WindowHandle => Alletra.App.Theme.Windowing.Handle(window);

	/// <summary>Shows the window where a test can measure what it is worth. Parked off the desk, because one sitting in front of the mouse costs every test that suspends the cursor a frame on the way down.</summary>
	public static void ShowForTest()
	{
		shared ??= new LibraryWindow();
		shared.window.AppWindow.MoveAndResize(new RectInt32(-4000, 40, 1300, 950));
		shared.window.AppWindow.Show(activateWindow: false);
		shared.Refresh();
	}

	public void TestFilter(string name)
	{
		filter = name;
		RebuildFilters();
		Rebuild();
	}

	public void TestSearch(string text) => search.Text = text;

	public string TestShown()
	{
		var shown = Shown().ToList();
		var emptyState = gridHost.Child is not FrameworkElement e || e == grid ? "" : " · empty state";
		return $"{shown.Count} shown of {projects.Count}{emptyState} · " + string.Join(", ", shown.Take(4).Select(p => p.Name));
	}

	public string TestMenu(int index)
	{
		var card = cards[Shown().ElementAt(index).Folder];
		return string.Join(" | ", Menu(card).Items.Select(i => i is MenuFlyoutItem f ? f.Text : "—"));
	}

	public Task TestRefresh() => Refresh();

	public void TestSelect(IEnumerable<int> indices)
	{
		var shown = Shown().ToList();
		selected.Clear();
		foreach (var i in indices)
			if (i < shown.Count) selected.Add(shown[i].Folder);
		ApplySelection();
	}

	public void TestExport() => ExportSelected();

	public Point TestCardCenter(int index)
	{
		var card = cards[Shown().ElementAt(index).Folder];
		return card.TransformToVisual(root).TransformPoint(new Point(card.ActualWidth / 2, card.ActualHeight / 3));
	}

	public double TestScale => root.XamlRoot?.RasterizationScale ?? 1;

	public RectInt32 TestWorkArea()
	{
		var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
		return new RectInt32(area.X + 40, area.Y + 40, 1300, 900);
	}

	public void TestPlace(RectInt32 rect) => window.AppWindow.MoveAndResize(rect);
	public void TestActivate() => window.Activate();

	void Show()
	{
		// A test is placing the window somewhere this machine can measure, so WindowEntrance's sweep over the three seconds after launch is not waited on: it finds the window hidden when it comes round and puts it away again while the test is still driving it.
		if (UiTest.Active)
		{
			// Shown off-screen without activating, so a test's window neither steals focus nor
			// sits under the cursor.
			window.AppWindow.MoveAndResize(new RectInt32(-4000, 40, 1300, 950));
			window.AppWindow.Show(activateWindow: false);
			return;
		}

		// The window's appearance plays the way the sheets do, a brief rise with the content in it settling on rest.
		if (!window.AppWindow.IsVisible)
		{
			// The entrance is rearmed only from hidden, so showing a window that is already
			// visible doesn't replay the rise.
			WindowEntrance.Rearm(window, 0.24);
		}

		window.AppWindow.Show();
		window.Activate();
		Native.SetForegroundWindow(Alletra.App.Theme.Windowing.Handle(window));
		brandsButton?.Refresh();
		_ = Refresh();
	}

	public static void BeginEdit()
	{
		ShowShared();
		if (UiTest.Active) return;
		shared?.OpenEditor();
	}

	/// <summary>Comes forward with the making asking what to make, which is what a first launch needs since the shelf is empty until somebody makes.</summary>
	public static void NoteLaunchFilm()
	{
		ShowShared();
		if (UiTest.Active) return;
		LaunchCreatorWindow.Show();
	}

	static string Greeting()
	{
		// Hours 22 to 4 share the same greeting.
		var hour = DateTime.Now.Hour;
		if (hour < 5) return "Welcome back";
		if (hour < 12) return "Good morning";
		if (hour < 17) return "Good afternoon";
		if (hour < 22) return "Good evening";
		return "Welcome back";
	}

	// It pins at the top of the scroll, the way the window bar does.
	void StartSticky()
	{
		var properties = ElementCompositionPreview.GetScrollViewerManipulationPropertySet(scroll);
		var compositor = Motion.Compositor;
		// The offset is negated because the manipulation translation goes negative as the page
		// scrolls down. While the page is above `top` the Max clamps it to zero, and past that
		// point the bar is pushed down exactly as far as the page moved. For example, with top 180
		// and the page scrolled 250, the bar moves down 70 and stays at the top of the view.
		sticky = compositor.CreateExpressionAnimation("Vector3(0, Max(0, -scroll.Translation.Y - top), 0)");
		sticky.SetReferenceParameter("scroll", properties);
		sticky.Target = "Translation";
		UpdateStickyTop(force: true);
	}

	/// <summary>One pass, called whenever the toolbar lays out, and it does nothing when the answer has not changed, so calling it often costs a measurement and nothing else.</summary>
	void UpdateStickyTop(bool force = false)
	{
		if (sticky == null) return;
		// Where the bar is, less what it is still standing on. A translation happens while the page scrolls, and measured without taking it back out the number slides with the scroll and chases its own tail.
		var y = (float)projectsBar.TransformToVisual(page).TransformPoint(new Point(0, 0)).Y - projectsBar.Translation.Y;
		// The half-pixel tolerance stops layout passes with rounding noise from restarting the
		// animation. `force` is set on the first call, where `stickyTop` is still NaN and every
		// comparison with it is false.
		if (!force && Math.Abs(y - stickyTop) < 0.5f) return;
		stickyTop = y;
		sticky.SetScalarParameter("top", y);
		projectsBar.StartAnimation(sticky);
	}

	void UpdatePinned()
	{
		// `stickyTop > 0` keeps the bar from counting as pinned before StartSticky has measured
		// it, while `stickyTop` is still NaN or zero. The half-pixel slack matches the tolerance
		// used in UpdateStickyTop.
		var now = scroll.VerticalOffset >= stickyTop - 0.5 && stickyTop > 0;
		// This only acts on a change, so the fade and the shadow lift are not restarted on every
		// ViewChanged.
		if (now == pinned) return;
		pinned = now;

		Motion.Fade(barHairline, pinned ? 1 : 0);
		projectsBar.Translation = projectsBar.Translation with { Z = pinned ? 16 : 0 };
	}

	async Task Refresh()
	{
		try
		{
			lastRefresh = DateTime.UtcNow;
			var loaded = await Task.Run(LibraryStore.Load);
			projects = loaded;
			// Selection is kept only for folders that still exist after the reload.
			selected.IntersectWith(projects.Select(p => p.Folder));
			RebuildFilters();
			Rebuild();
			LibraryStore.EnsureThumbnails(projects);
		}
		catch (Exception ex)
		{
			CrashLog.Write("Library refresh", ex);
		}
	}

	void ThumbnailReady(string folder)
	{
		// The folder may have been removed by a refresh before this queued call ran, so the call
		// is skipped when it isn't found.
		var i = projects.FindIndex(p => p.Folder == folder);
		if (i < 0) return;

		var loaded = LibraryStore.LoadOne(folder);
		// If the single reload fails, the older summary is kept so the card can still update.
		if (loaded != null) projects[i] = loaded;
		if (cards.TryGetValue(folder, out var card))
		{
			card.Update(projects[i], query);
			card.LoadThumbnail();
		}
	}

	static bool IsFilm(ProjectSummary p) => p.IsFilm;

	IEnumerable<ProjectSummary> Shown()
	{
		var byKind = filter switch
		{
			"Recordings" => projects.Where(p => !IsFilm(p)),
			"Films" => projects.Where(IsFilm),
			_ => projects
		};
		// Every word must appear in the name, case-insensitively. An empty or all-space query
		// shows everything that passed the kind filter.
		var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		return words.Length == 0
			? byKind
			: byKind.Where(p => words.All(w => p.Name.Contains(w, StringComparison.OrdinalIgnoreCase)));
	}

	// The filter shows Recordings and Films only once there is at least one of each, because a picker with one option in it is not offering anybody a choice.
	void RebuildFilters()
	{
		// The picker is rebuilt from scratch each time, because the options and their counts
		// depend on the current projects.
		if (filterPicker != null) barRow.Children.Remove(filterPicker);
		filterPicker = null;
		// With no projects, the picker is left off, unless Team is showing, because its page
		// doesn't depend on local projects.
		if (projects.Count == 0 && filter != "Team") return;

		var films = projects.Count(IsFilm);
		var kinds = films > 0 && films < projects.Count ? new[] { "All", "Recordings", "Films", "Team" } : new[] { "All", "Team" };
		// A filter that is no longer offered falls back to All. For example, Films falls back to
		// All after the last film is removed.
		if (!kinds.Contains(filter)) filter = "All";
		var picker = UI.ChipPicker(binder, kinds,
			o => o switch
			{
				"Films" => $"Films {films}",
				"Recordings" => $"Recordings {projects.Count - films}",
				"Team" => Cloud.Shared.Team is { Personal: true } ? "Synced" : "Team",
				_ => $"All {projects.Count}"
			},
			() => filter, f =>
			{
			filter = f;
			Rebuild();
			});
		// The width is sized to the number of chips: 360 fits four and 180 fits two.
		picker.Width = kinds.Length == 4 ? 360 : 180;
		picker.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(picker, 1);
		barRow.Children.Add(picker);
		filterPicker = picker;
	}

	void Rebuild()
	{
		// The Team filter is a different page rather than a different query: somebody's shared projects are an account's worth of cloud state with its own loading and failure states, and pushing it through the project grid's first-launch empty state and persistent-selection set would mix two datasets that do not know about each other.
		if (filter == "Team")
		{
			selected.Clear();
			teamView ??= new TeamLibrary(query);
			teamView.SetQuery(query);
			if (gridHost.Child != teamView) gridHost.Child = teamView;
			gridHost.Padding = new Thickness(0);
			UpdateSelectionBar();
			return;
		}
		// Leaving Team drops the team page, so the next visit builds a fresh one.
		teamView = null;
		var shown = Shown().ToList();
		// Selection narrows to what is shown, so a search or filter can't leave hidden projects
		// selected for export or trash.
		selected.IntersectWith(shown.Select(p => p.Folder));
		// The cards are cached by folder and only re-added here, so their state and thumbnails
		// survive a rebuild.
		grid.Children.Clear();

		var shownNow = new HashSet<string>();
		foreach (var p in shown)
		{
			if (!cards.TryGetValue(p.Folder, out var card))
			{
				card = new ProjectCard(p, query);
				card.Clicked += OnCardClicked;
				card.Opened += c => Open(c);
				card.MenuFor = Menu;
				cards[p.Folder] = card;
			}
			else card.Update(p, query);

			card.IsSelected = selected.Contains(p.Folder);
			shownNow.Add(p.Folder);
			grid.Children.Add(card);
		}

		// Cards are pruned against all projects, not just the shown ones, so hidden cards stay
		// cached for when the filter changes back.
		foreach (var folder in cards.Keys.Where(k => projects.All(p => p.Folder != k)).ToList())
			cards.Remove(folder);

		if (shown.Count == 0)
		{
			// There are two empty states. No projects at all gives the first-launch prompt, and
			// projects filtered down to none gives the search prompt.
			gridHost.Child = projects.Count == 0
				? LibraryUI.EmptyState("film", "No projects yet",
					HotKeys.RecordLabel.Length > 0 ? "Pick one of the ways in above, or press " + HotKeys.RecordLabel + " anywhere to record." : "Pick one of the ways in above.")
				: LibraryUI.EmptyState("magnifyingglass", $"No projects match “{query}”", "Try another word, or look in All.", "Clear Search", () =>
				{
					search.Text = "";
					filter = "All";
					// The binder is refreshed so the chip picker shows the filter reset to All.
					binder.Refresh();
					Rebuild();
				});
		}
		else if (gridHost.Child != grid)
		{
			gridHost.Child = grid;
		}

		// The extra bottom padding leaves room for the selection bar so it doesn't cover the last
		// row. ApplySelection repeats the same rule.
		gridHost.Padding = new Thickness(28, 8, 28, selected.Count > 0 ? 96 : 28);
		UpdateSelectionBar();
	}

	void OnCardClicked(ProjectCard card)
	{
		var folder = card.Project.Folder;
		// GetKeyState sets the high bit (0x8000) while a key is held down. One key adds to the
		// selection and the other selects a range.
		var additive = (Native.GetKeyState(0x11) & 0x8000) != 0;
		var range = (Native.GetKeyState(0x10) & 0x8000) != 0;
		var folders = Shown().Select(p => p.Folder).ToList();

		// A range needs an anchor that is still among the shown projects. Without one, the click
		// falls through to the additive or single branch and sets a new anchor.
		if (range && anchor != null && folders.Contains(anchor))
		{
			var i = folders.IndexOf(anchor);
			var j = folders.IndexOf(folder);
			selected.Clear();
			// The range is inclusive and works in either direction. For example, with the anchor
			// at index 5 and a click on index 2, the selection is indices 2 to 5. The anchor is
			// left where it was, so further range clicks pivot on the same card.
			foreach (var f in folders.Skip(Math.Min(i, j)).Take(Math.Abs(i - j) + 1)) selected.Add(f);
		}
		else if (additive)
		{
			// Remove returns false when the folder wasn't selected, so this one line toggles it.
			if (!selected.Remove(folder)) selected.Add(folder);
			anchor = folder;
		}
		else
		{
			selected.Clear();
			selected.Add(folder);
			anchor = folder;
		}

		ApplySelection();
	}

	void ApplySelection()
	{
		foreach (var (folder, card) in cards) card.IsSelected = selected.Contains(folder);
		gridHost.Padding = new Thickness(28, 8, 28, selected.Count > 0 ? 96 : 28);
		UpdateSelectionBar();
	}

	void ClearSelection()
	{
		if (selected.Count == 0) return;
		selected.Clear();
		ApplySelection();
	}

	void SelectAll()
	{
		foreach (var project in Shown()) selected.Add(project.Folder);
		ApplySelection();
	}

	void UpdateSelectionBar()
	{
		var n = selected.Count;
		if (n == 0)
		{
			// The bar is detached from the field first, so a selection made during the exit builds
			// a new bar instead of reusing the leaving one.
			var leaving = selectionBar;
			if (leaving is not null)
			{
				selectionBar = null;
				Motion.Move(leaving, new Vector3(0, 8, 32), 0.12);
				Motion.Fade(leaving, 0, 0.1);
				var timer = UiTimers.CreateWeakTimer(ui);
				timer.Interval = TimeSpan.FromMilliseconds(130);
				timer.IsRepeating = false;
				// The bar is removed from the overlay only after its 0.12 s move and 0.1 s fade
				// have finished, with 130 ms covering both.
				timer.Tick += (_, _) => overlay.Children.Remove(leaving);
				timer.Start();
			}
			return;
		}

		var shown = Shown().Count();
		// The second argument says whether everything shown is selected, and it is false when
		// nothing is shown.
		var bar = LibraryUI.SelectionBar(n, n >= shown && shown > 0, ClearSelection, SelectAll, ExportSelected, () => { _ = TrashSelected(); });
		// Taps on the bar are handled here so they don't reach the root's Tapped handler, which
		// clears the selection.
		bar.Tapped += (_, e) => e.Handled = true;

		// The bar is rebuilt on every change, but the entrance animation plays only when no bar
		// was showing before.
		var entering = selectionBar == null;
		if (selectionBar != null) overlay.Children.Remove(selectionBar);
		selectionBar = bar;
		overlay.Children.Add(bar);

		if (entering)
		{
			bar.Translation = new Vector3(0, 8, 32);
			bar.SizeChanged += (_, e) => bar.CenterPoint = new Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height, 0);
			bar.Opacity = 0;
			Motion.Move(bar, new Vector3(0, 0, 32), 0.15);
			Motion.Fade(bar, 1, 0.12);
		}
	}

	void Record() => StepAside(Shell.StartRecorder);

	/// <summary>Hands the shelf over without it just disappearing, fading the window out before the next thing starts. Opening a project does not need it, because the editor it opens animates its own way up.</summary>
	void StepAside(Action next)
	{
		Shell.LibrarySteppedAside = true;
		// The window hides at once and the next step runs straight away when there is no entrance
		// animation, when motion is reduced, or when the window is already hidden.
		if (!WindowEntrance.Enabled || WindowEntrance.Reduced || !window.AppWindow.IsVisible)
		{
			window.AppWindow.Hide();
			next();
			return;
		}

		var handle = Windowing.Handle(window);
		HudChrome.FadeOut(window, 0.16, () =>
		{
			window.AppWindow.Hide();
			// The fade's layered-window flag goes too, because this window is kept and shown again rather than closed, and one that is reopened half clear would have to be told why.
			Native.ClearWindowAlpha(handle);
			next();
		});
	}

	void Open(ProjectCard card)
	{
		var thumb = card.ThumbnailScreenRect(window);
		Shell.OpenProject(card.Project.Folder, thumb, card.Project.HasThumbnail ? card.Project.ThumbnailPath : null);
	}

	async Task OpenEditor()
	{
		var choice = await new ContentDialog
		{
			XamlRoot = window.Content.XamlRoot,
			Title = "Open the editor",
			Content = "Start from a video file, or open a Alletra project.",
			PrimaryButtonText = "Bring a video…",
			SecondaryButtonText = "Open a project…",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Close,
			RequestedTheme = Tokens.ElementTheme
		}.ShowAsync();

		if (choice == ContentDialogResult.Primary) await ImportVideo();
		else if (choice == ContentDialogResult.Secondary) await OpenProjectFolder();
	}

	async Task ImportVideo()
	{
		// A video that is opened directly becomes its own project rather than going in as a take of an existing one.
		var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
		foreach (var extension in ProjectFactory.VideoExtensions) picker.FileTypeFilter.Add(extension);
		InitializeWithWindow.Initialize(picker, Windowing.Handle(window));
		var file = await picker.PickSingleFileAsync();
		if (file is null) return;

		try
		{
			var video = file.Path;
			var bundle = await Task.Run(() =>
			{
				using var reader = new Render.VideoReader(video);
				return ProjectFactory.FromVideo(video, RecordingSession.ProjectsFolder, reader.Width, reader.Height);
			});
			Shell.OpenProject(bundle.Folder);
		}
		catch (Exception ex)
		{
			await Alert("Couldn't open that video", ex.Message);
		}
	}

	Task OpenProjectFolder() => Shell.OpenProjectFileAsync(window);

	MenuFlyout Menu(ProjectCard card)
	{
		// The menu acts on the whole selection only when the clicked card is part of it. Otherwise
		// it acts on that card alone.
		var targets = selected.Contains(card.Project.Folder) ? selected.ToList() : [card.Project.Folder];
		var menu = new MenuFlyout();

		var open = new MenuFlyoutItem { Text = "Open" };
		open.Click += (_, _) => Open(card);
		var reveal = new MenuFlyoutItem { Text = "Show in Explorer" };
		reveal.Click += (_, _) => LibraryStore.ShowInExplorer(card.Project.Folder);
		var trash = new MenuFlyoutItem { Text = targets.Count > 1 ? $"Move {targets.Count} Projects to Recycle Bin" : "Move to Recycle Bin" };
		trash.Click += (_, _) => TrashFolders(targets);
		var export = new MenuFlyoutItem { Text = targets.Count > 1 ? $"Export {targets.Count} Projects…" : "Export…" };
		export.Click += (_, _) => ExportFolders(targets);

		menu.Items.Add(open);
		if (targets.Count == 1)
		{
			var rename = new MenuFlyoutItem { Text = "Rename", KeyboardAcceleratorTextOverride = "F2" };
			rename.Click += (_, _) => card.BeginRename(name => RenameProject(card, name));
			menu.Items.Add(rename);
		}
		if (targets.Count == 1)
		{
			var video = ExportHistory.Last(card.Project.Folder);
			if (video != null)
			{
				var play = new MenuFlyoutItem { Text = "Play Exported Video" };
				play.Click += (_, _) => Process.Start(new ProcessStartInfo(video) { UseShellExecute = true });
				var revealVideo = new MenuFlyoutItem { Text = "Show Exported Video in Explorer" };
				revealVideo.Click += (_, _) => Process.Start("explorer.exe", "/select,\"" + video + "\"");
				menu.Items.Add(play);
				menu.Items.Add(revealVideo);
			}
		}
		menu.Items.Add(export);
		menu.Items.Add(reveal);
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(trash);
		return menu;
	}

	void RenameProject(ProjectCard card, string name)
	{
		var folder = card.Project.Folder;
		try
		{
			// An open editor holds its own copy by now, and a save made behind its back would quietly stand behind whatever it still had.
			var open = EditorWindow.ForFolder(folder);
			// When the project is open, the rename goes through the editor's model, so the name
			// isn't saved to disk underneath the editor.
			if (open != null) open.Model.Edit(d => d.Name = name);
			else
			{
				var bundle = ProjectBundle.Load(folder);
				bundle.Document.Name = name;
				bundle.Save();
			}
		}
		catch (Exception ex)
		{
			CrashLog.Write("renaming a project", ex, folder);
			_ = Alert("Couldn't rename the project", ex.Message);
			return;
		}
		// The refresh is skipped when the rename fails, and the card keeps its old name.
		_ = Refresh();
	}

	void ExportSelected() => ExportFolders(selected.ToList());

	/// <summary>Asks what shape, where and at what preset once for the whole set, queues the projects, and raises the banner. An empty project is not worth a refusal and normally not worth an encoder either, so it is left out and said so.</summary>
	void ExportFolders(IReadOnlyCollection<string> folders)
	{
		// Folders no longer in the project list are dropped. Projects with no video or zero
		// duration are counted and passed on as skipped.
		var targets = projects.Where(p => folders.Contains(p.Folder)).ToList();
		var buildable = targets.Where(p => p.HasVideo && p.Duration > 0).ToList();
		if (buildable.Count == 0)
		{
			_ = Alert("Nothing to export", "The selected projects are empty. Add a recording to them first.");
			return;
		}
		BatchExportSheet.Show(overlay, buildable, targets.Count - buildable.Count, () =>
		{
			selected.Clear();
			ApplySelection();
		});
	}

	/// <summary>The running export, shown at the top of the window.</summary>
	void UpdateBanner()
	{
		var batch = BatchExport.Shared;
		// A Total of zero means there is no batch, so the banner is removed.
		if (batch.Total == 0)
		{
			if (banner != null)
			{
				overlay.Children.Remove(banner);
				banner = null;
			}
			return;
		}

		var text = !batch.Running
			? (batch.Failed != 0
				? $"{batch.Succeeded} exported, {batch.Failed} didn't finish"
				: $"Exported {batch.Succeeded} video{(batch.Succeeded == 1 ? "" : "s")}")
			: $"Exporting {batch.Position} · {Math.Round(batch.Progress * 100)}%" + (batch.SecondsLeft is { } left ? " · " + ExportSheet.FormatDuration(left) + " left" : "");

		var icon = batch.Running ? UI.Icon("arrow.up.circle", 14, Tokens.AccentBrush) : UI.Icon("checkmark.circle.fill", 14, Tokens.Fixed(Tokens.Hex(0x30D158)));
		var progress = new ProgressBar { Maximum = 1, Value = batch.Progress, Width = 90, Foreground = Tokens.AccentText, Height = 3, Visibility = batch.Running ? Visibility.Visible : Visibility.Collapsed };
		var dismiss = new Border { Child = UI.Icon("xmark", 9, Tokens.SecondaryText), Padding = new Thickness(6), Visibility = batch.Running ? Visibility.Collapsed : Visibility.Visible };
		dismiss.Tapped += (_, e) => { e.Handled = true; batch.Dismiss(); };

		var row = UI.HStack(10, icon, UI.Wrap(UI.Text(text, 12.5, UI.Medium)), progress, dismiss);
		foreach (var child in row.Children) ((FrameworkElement)child).VerticalAlignment = VerticalAlignment.Center;

		var pill = new Border
		{
			CornerRadius = new CornerRadius(18),
			Background = Tokens.Panel,
			BorderBrush = Tokens.PrimaryAt(0.1),
			BorderThickness = new Thickness(1),
			Padding = new Thickness(14, 8, 8, 8),
			Child = row,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(0, 54, 0, 0),
			Shadow = new ThemeShadow(),
			Translation = new Vector3(0, 0, 32)
		};
		ToolTipService.SetToolTip(pill, "Show the batch export");
		pill.Tapped += (_, e) => { e.Handled = true; BatchExportWindow.Show(); };

		// The pill is replaced on every change instead of updated in place.
		if (banner != null) overlay.Children.Remove(banner);
		banner = pill;
		overlay.Children.Add(pill);
	}

	Task TrashSelected() => TrashFolders(selected.ToList());

	async Task TrashFolders(List<string> folders)
	{
		// An empty set returns before any dialog is shown.
		if (folders.Count == 0) return;

		var name = folders.Count == 1 ? "“" + projects.FirstOrDefault(p => p.Folder == folders[0])?.Name + "”" : $"{folders.Count} projects";
		// The cancel is the default: Return is reachable from anywhere when this opens and it deletes things.
		var ok = await new ContentDialog
		{
			Title = "Move " + name + " to the Recycle Bin?",
			Content = "You can restore it from the Recycle Bin.",
			PrimaryButtonText = "Move to Recycle Bin",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = root.XamlRoot,
			RequestedTheme = Tokens.ElementTheme
		}.ShowAsync();

		if (ok != ContentDialogResult.Primary) return;

		var moved = await Task.Run(() => LibraryStore.MoveToRecycleBin(folders));

		if (!moved)
		{
			await Alert("Couldn't move to the Recycle Bin", "A project may be open in the editor. Close it and try again.");
		}

		// The folders are dropped from the selection even when the move fails. The refresh that
		// follows restores any that still exist on disk.
		selected.ExceptWith(folders);
		await Refresh();
	}

	async Task Alert(string title, string message) => await new ContentDialog
	{
		Title = title,
		Content = message,
		CloseButtonText = "OK",
		XamlRoot = root.XamlRoot,
		RequestedTheme = Tokens.ElementTheme
	}.ShowAsync();

	void AddShortcuts()
	{
		root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

		Accel(VirtualKey.F, VirtualKeyModifiers.Control, () => search.FocusBox(FocusState.Keyboard));
		Accel(VirtualKey.F2, VirtualKeyModifiers.None, () =>
		{
			if (selected.Count == 1 && cards.TryGetValue(selected.First(), out var card))
			{
				card.BeginRename(name => RenameProject(card, name));
			}
		}, notInText: true);
		Accel(VirtualKey.N, VirtualKeyModifiers.Control, Record);
		Accel(VirtualKey.O, VirtualKeyModifiers.Control, () => OpenProjectFolder());
		Accel(VirtualKey.A, VirtualKeyModifiers.Control, SelectAll, notInText: true);
		Accel(VirtualKey.Delete, VirtualKeyModifiers.None, () => { _ = TrashSelected(); }, true);
		Accel(VirtualKey.Escape, VirtualKeyModifiers.None, () =>
		{
			if (search.Text.Length > 0)
			{
				search.Text = "";
				return;
			}

			if (search.Box.FocusState != FocusState.Unfocused)
			{
				scroll.Focus(FocusState.Programmatic);
				return;
			}

			ClearSelection();
		});
		Accel(VirtualKey.Enter, VirtualKeyModifiers.None, () =>
		{
			if (selected.Count == 1 && cards.TryGetValue(selected.First(), out var card))
				Open(card);
		}, true);
	}

	void Accel(VirtualKey key, VirtualKeyModifiers mods, Action action, bool notInText = false)
	{
		var accelerator = new KeyboardAccelerator { Key = key, Modifiers = mods };
		accelerator.Invoked += (_, e) =>
		{
			// With `notInText` set, the key is left to a focused TextBox, so actions like Delete
			// or Select All act on the text instead of the projects.
			if (notInText && FocusManager.GetFocusedElement(root.XamlRoot) is TextBox) return;
			e.Handled = true;
			action();
		};
		root.KeyboardAccelerators.Add(accelerator);
	}
}
