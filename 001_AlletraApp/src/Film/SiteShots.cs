using System.Runtime.InteropServices;
using System.Text.Json;
using Alletra.App.Render.Motion;
using Alletra.App.Theme;
using Microsoft.UI.Xaml.Controls;

namespace Alletra.App.Film;

/// <summary>Screens of the product's own website — its top and the screens below — for the designer's desk.</summary>
internal static class SiteShots
{
    /// <summary>Up to count 1920×1080 screens of the site saved in dir as site-N.png; their names, none if it doesn't load.</summary>
    public static async Task<List<string>> CaptureAsync(string url, string dir, int count, CancellationToken cancel)
    {
        var names = new List<string>();
        var window = Windowing.Hud(1920, 1080, resizable: false, closable: false);
        var view = new WebView2 { Width = 1920, Height = 1080 };
        window.Content = new Microsoft.UI.Xaml.Controls.Grid { Children = { view } };
        // Off screen and never activated, like the motion renderer's page.
        window.AppWindow.Move(new Windows.Graphics.PointInt32(-30000, -30000));
        window.AppWindow.Show(false);
        try
        {
            await view.EnsureCoreWebView2Async(await MotionRenderer.EnvironmentAsync());
            var web = view.CoreWebView2;
            var loaded = new TaskCompletionSource<bool>();
            web.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            web.Navigate(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://" + url);
            if (await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(30), cancel)) != loaded.Task || !await loaded.Task) return names;
            Directory.CreateDirectory(dir);
            double height = double.TryParse(await web.ExecuteScriptAsync("document.documentElement.scrollHeight"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 1080;
            for (int i = 0; i < count && (i == 0 || i * 1080 < height); i++)
            {
                // One viewport further down each time; the pause lets lazy images and entrance motion settle.
                await web.ExecuteScriptAsync($"window.scrollTo(0, {i * 1080})");
                await Task.Delay(1200, cancel);
                using var shot = JsonDocument.Parse(await web.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", "{\"format\":\"png\"}"));
                var name = $"site-{i + 1}.png";
                await File.WriteAllBytesAsync(Path.Combine(dir, name), Convert.FromBase64String(shot.RootElement.GetProperty("data").GetString() ?? ""), cancel);
                names.Add(name);
            }
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or IOException or JsonException or FormatException) { }
        finally
        {
            try { view.Close(); } catch (Exception) { }
            try { window.Close(); } catch (Exception) { }
        }
        return names;
    }
}
