using System;
using System.Linq;
using Alletra.App.Editor;
using Alletra.App.Theme;
using Alletra.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.UI.BrandViews;

using UI = Alletra.App.Theme.UI;

/// <summary>The Brands window: the library down the side, beside it the chosen brand, a build or the new-brand sheet.</summary>
internal sealed class BrandsWindow
{
    private static BrandsWindow? shared;

    private readonly Window window;
    private readonly Grid page = new();
    private readonly StackPanel list = new() { Spacing = 4 };
    private readonly BrandImportRunner imports;
    private readonly Action changed;
    private bool closed;
    private string? selected;

    public static nint TestHandle => shared is { closed: false } s ? Windowing.Handle(s.window) : 0;
    public static BrandDetail? TestDetail => shared is { closed: false } s ? s.page.Children.OfType<BrandDetail>().FirstOrDefault() : null;
    public static void TestClose() => shared?.Close();
    public static void TestSelect(string? id) => shared?.Select(id);
    public static void TestScroll(double y) => TestDetail?.ScrollTo(y);
    public static void TestBuild(string site) { Show(); shared?.Build(site); }

    /// <summary>Opens the window on a brand: the one asked for, else the default. With no brand at all it
    /// opens on the new-brand sheet. An open window is brought forward, and keeps its view unless a brand is asked for.</summary>
    public static void Show(string? brandId = null)
    {
        if (shared is not { closed: false }) shared = new BrandsWindow();
        else { Windowing.BringToFront(shared.window); if (brandId is null) return; }
        var s = shared;
        s.Select(brandId ?? s.selected ?? Brands.DefaultId ?? Brands.All.FirstOrDefault()?.Id);
    }

    private BrandsWindow()
    {
        window = Windowing.Create("Brands", 1180, 780, 900, 600);
        imports = new BrandImportRunner(page, id => { if (id is not null) Select(id); });

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var side = new ScrollViewer
        {
            Content = list, Padding = new Thickness(12, 48, 12, 12), Background = Tokens.Panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        root.Children.Add(side);
        var right = new Grid { Margin = new Thickness(0, 40, 0, 0), Children = { page, imports.Banner } };
        Grid.SetColumn(right, 1);
        root.Children.Add(right);
        var drag = new Border { Height = 40, Background = Tokens.Clear, VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumnSpan(drag, 2);
        root.Children.Add(drag);
        window.SetTitleBar(drag);
        window.Content = root;

        // The list follows the library wherever it changes: a save, a delete, a duplicate.
        changed = () => window.DispatcherQueue.TryEnqueue(Fill);
        Brands.Changed += changed;
        window.Hooks().Closed += (_, _) =>
        {
            closed = true;
            Brands.Changed -= changed;
            if (shared == this) shared = null;
        };
        if (UiTest.Active)
        {
            // Tests get an off-screen window that doesn't take focus.
            window.AppWindow.MoveAndResize(new(-4000, 40, 1180, 780));
            window.AppWindow.Show(false);
        }
        else window.Activate();
    }

    private void Fill()
    {
        if (closed) return;
        list.Children.Clear();
        list.Children.Add(Row(UI.Icon("plus", 13, Tokens.AccentBrush), "New Brand", null));
        foreach (var brand in Brands.All)
        {
            var thumb = new BrandCover(brand, BrandCover.Look.Thumb, footer: false) { Width = 40, Height = 26 };
            var name = brand.Id == Brands.DefaultId ? brand.Name + " · default" : brand.Name;
            list.Children.Add(Row(thumb, name, brand.Id));
        }
    }

    private Border Row(FrameworkElement mark, string title, string? id)
    {
        mark.VerticalAlignment = VerticalAlignment.Center;
        var label = UI.Text(title, 12.5, id == selected ? UI.Semibold : UI.Medium);
        var row = new Border
        {
            Height = 38, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 0, 8, 0),
            Background = id == selected ? Tokens.PrimaryAt(0.08) : Tokens.Clear,
            Child = UI.HStack(10, mark, label),
        };
        Motion.Pressable(row, 0.97);
        row.Tapped += (_, _) => Select(id);
        UI.Accessible(row, title, () => Select(id));
        return row;
    }

    /// <summary>Shows a brand, or the new-brand sheet for null or a brand that is not in the library.</summary>
    private void Select(string? id, bool justBuilt = false)
    {
        if (closed) return;
        var brand = Brands.Get(id);
        selected = brand?.Id;
        FrameworkElement view = brand is null
            ? new NewBrandView(Brands.All.Count > 0, Build, Blank,
                () => imports.Start("pdf", ""), () => imports.Start("figma", ""),
                starter => Select(BrandStarting.Adopt(starter).Id))
            : new BrandDetail(brand, justBuilt, Close, () => Select(Brands.DefaultId ?? Brands.All.FirstOrDefault()?.Id),
                kind => imports.Start(kind, brand.Id));
        Put(view);
    }

    /// <summary>Learns a brand from a site; when the build lands, its page opens.</summary>
    private void Build(string site)
    {
        selected = null;
        Put(new BrandBuildingView(site, id => Select(id, justBuilt: true)));
    }

    private void Blank()
    {
        var brand = new BrandProfile { Name = "New brand" };
        Brands.Save(brand);
        Select(brand.Id);
    }

    private void Put(FrameworkElement view)
    {
        page.Children.Clear();
        page.Children.Add(view);
        Fill();
    }

    private void Close()
    {
        if (closed) return;
        closed = true;
        try { window.Close(); } catch (Exception) { }
    }
}
