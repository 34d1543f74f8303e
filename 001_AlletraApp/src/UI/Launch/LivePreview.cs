/*
 * Shows a looping, scaled-down preview of an HTML page in a WebView2, with a music track played
 * alongside it. The constructor reads the canvas size from the page's folder, fits the control
 * inside 600 by 420, and starts playback once the control has loaded. Start sets up the browser,
 * waits for the page script to report that it is ready, and reads the script's duration. It then
 * restarts the page and the music together each time that duration passes. Dispose cancels the
 * shared token to end that loop, then releases the player and the view.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Alletra.App.UI.Launch;

internal sealed class LivePreview : Grid, IDisposable
{
    private readonly string music;
    private readonly double offset;
    private Windows.Media.Playback.MediaPlayer? player;
    private bool disposed;
    public string Page { get; }
    private readonly WebView2 view = new() { DefaultBackgroundColor = Colors.Black };
    private CancellationTokenSource? cancel = new();

    public LivePreview(string page, string music, double offset)
    {
        Page = page;
        this.music = music;
        this.offset = offset;
        var canvas = Canvas(Path.GetDirectoryName(page)!);
        // Keeps the aspect ratio within 600 by 420: a 1920x1080 canvas gives a scale of
        // min(0.3125, 0.389) = 0.3125, so the control is 600 by 338.
        var scale = Math.Min(600d / canvas.width, 420d / canvas.height);
        Width = Math.Round(canvas.width * scale);
        Height = Math.Round(canvas.height * scale);
        CornerRadius = new CornerRadius(14);
        Background = new SolidColorBrush(Colors.Black);
        view.Width = Width; view.Height = Height;
        Children.Add(view);
        // Cancellation, timeouts, WebView2 COM errors and closed-view errors after Dispose end the
        // preview quietly.
        Loaded += async (_, _) => { try { await Start(canvas); } catch (Exception e) when (e is OperationCanceledException or TimeoutException or System.Runtime.InteropServices.COMException or InvalidOperationException) { } };
    }

    private static (double width, double height) Canvas(string folder)
    {
        try { using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "canvas.json"))); return (document.RootElement.GetProperty("width").GetDouble(), document.RootElement.GetProperty("height").GetDouble()); }
        catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException) { return (1920, 1080); }
    }

    private async Task Start((double width, double height) canvas)
    {
        // Takes the token once, because Dispose sets the field to null while this loop keeps
        // running.
        var cancel = this.cancel!.Token;
        var environment = await Alletra.App.Render.Motion.MotionRenderer.EnvironmentAsync();
        await view.EnsureCoreWebView2Async(environment).AsTask().WaitAsync(TimeSpan.FromSeconds(30), cancel);
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsZoomControlEnabled = false;
        core.SetVirtualHostNameToFolderMapping("alletra-film.local", Path.GetDirectoryName(Page)!, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        // Lays the page out at full canvas size and draws it shrunk to the control, for example at
        // 600 / 1920 = 0.3125.
        await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", JsonSerializer.Serialize(new { width = canvas.width, height = canvas.height, deviceScaleFactor = Width / canvas.width, mobile = false })).AsTask().WaitAsync(TimeSpan.FromSeconds(20), cancel);
        core.Navigate("https://alletra-film.local/" + Path.GetFileName(Page));
        var stop = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < stop && !cancel.IsCancellationRequested && await core.ExecuteScriptAsync("window.M && M.ready === true") != "true") await Task.Delay(50, cancel);
        if (disposed || cancel.IsCancellationRequested) return;
        // Uses 30 seconds when the result is not a positive number, such as "null".
        var text = await core.ExecuteScriptAsync("M.duration"); double wall = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 30;
        if (disposed || cancel.IsCancellationRequested) return;
        // If the music cannot be created or started, player stays null and the page loops without
        // sound.
        try { player = new Windows.Media.Playback.MediaPlayer { Source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(music)), IsLoopingEnabled = true }; player.PlaybackSession.Position = TimeSpan.FromSeconds(offset); player.Play(); } catch (Exception) { player = null; }
        await core.ExecuteScriptAsync("M.play(0); 1");
        while (!disposed && !cancel.IsCancellationRequested)
        {
            // When the token is cancelled, the delay throws, and the Loaded handler ignores that
            // exception.
            await Task.Delay(TimeSpan.FromSeconds(wall), cancel);
            if (disposed) return;
            if (player is not null) player.PlaybackSession.Position = TimeSpan.FromSeconds(offset);
            await core.ExecuteScriptAsync("M.pause(); M.play(0); 1");
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        // Because disposed is set first, any later call returns at once.
        disposed = true; cancel?.Cancel(); cancel = null;
        try { player?.Pause(); player?.Dispose(); } catch (Exception) { }
        // The pause script is not awaited, and errors from an already closed view are ignored.
        try { view.CoreWebView2?.ExecuteScriptAsync("M.pause && M.pause()"); view.Close(); } catch (Exception) { }
    }
}
