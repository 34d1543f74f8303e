using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Alletra.App.Recording;
using Alletra.App.Theme;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Alletra.App.UI.Recorder;

/// The webcam as you see yourself: a small round window floating over the screen.
internal sealed class CameraBubble
{
    /// <summary>
    /// The bubble is reordered without being resized, moved or given focus, so the toolbar keeps
    /// keyboard input.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    public Microsoft.UI.Xaml.Window Window { get; }
    private readonly Microsoft.UI.Xaml.Controls.Image image;
    private byte[] staging = Array.Empty<byte>();
    private Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap? bitmap;
    private int stagingWidth, stagingHeight;
    /// <summary>
    /// A gate that is 1 while a frame is staged or being shown and 0 otherwise. It is shared
    /// between the camera thread and the window thread.
    /// </summary>
    private int pending;
    private Action? Closing;

    /// Set once the user drags the bubble; from then on it stays where it was put.
    private bool placedByHand;

    public CameraBubble(CameraRecorder camera)
    {
        // 236 is the 232 image plus 2 of padding on each side.
        Window = Theme.Windowing.Hud(236, 236, false, false);
        Window.Title = "Alletra camera";
        image = new Microsoft.UI.Xaml.Controls.Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            Width = 232, Height = 232,
        };
        var frame = new Border
        {
            CornerRadius = new CornerRadius(38), Child = image,
            Background = Tokens.BlackAt(0.4),
        };
        var ring = new Border
        {
            CornerRadius = new CornerRadius(38),
            BorderBrush = Tokens.WhiteAt(0.14), BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        var root = new Grid
        {
            Padding = new Thickness(2),
            Children = { frame, ring },
        };
        Window.Content = root;

        HudChrome.DragMoves(Window, root, () => placedByHand = true);

        root.SizeChanged += (_, _) => Round();
        camera.PreviewFrame += OnFrame;
        Closing = () =>
        {
            camera.PreviewFrame -= OnFrame;
        };
    }

    private void Round()
    {
        nint hwnd = Theme.Windowing.Handle(Window);
        var size = Window.AppWindow.Size;
        // Scales with the display, for example 80 at 1.5 gives a corner of 120 pixels.
        int corner = (int)Math.Round(80 * Theme.Windowing.Scale(Window));
        // The region's right and bottom edges are exclusive, so one is added to cover the whole
        // window.
        nint region = CreateRoundRectRgn(0, 0, size.Width + 1, size.Height + 1, corner, corner);
        // Once the region is set the system owns it; it is deleted only when the call fails.
        if (SetWindowRgn(hwnd, region, true) == 0) DeleteObject(region);
    }

    private void OnFrame(byte[] pixels, int w, int h)
    {
        // Latest frame wins: queueing them up behind a slow window thread shows people their past.
        if (Interlocked.Exchange(ref pending, 1) == 1) return;
        // The buffer is reallocated only when the frame size changes. It is read on the window
        // thread, which is safe because the gate stops new frames while one is pending.
        if (staging.Length != pixels.Length) staging = new byte[pixels.Length];
        // A selfie is mirrored, which is the whole point of it: pushing your own face away. The
        // recording keeps the real image, so this is the preview's mirror and nothing else's.
        var source = MemoryMarshal.Cast<byte, uint>(pixels);
        var dest = MemoryMarshal.Cast<byte, uint>(staging.AsSpan());
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                dest[y * w + x] = source[y * w + (w - 1 - x)];
        stagingWidth = w; stagingHeight = h;
        // If the queue refuses the callback, the gate must reopen or no later frame would ever be
        // shown.
        if (!Window.DispatcherQueue.TryEnqueue(Show)) Interlocked.Exchange(ref pending, 0);
    }

    private void Show()
    {
        try
        {
            // A new bitmap is made only when the camera's resolution changes.
            if (bitmap == null || bitmap.PixelWidth != stagingWidth || bitmap.PixelHeight != stagingHeight)
            {
                bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(stagingWidth, stagingHeight);
                image.Source = bitmap;
            }
            // The frame's padding byte is not guaranteed to be opaque, and a transparent preview is
            // drawn against the black behind the image, so the alpha is forced to opaque.
            var pixels = MemoryMarshal.Cast<byte, uint>(staging.AsSpan(0, stagingWidth * stagingHeight * 4));
            for (int i = 0; i < pixels.Length; i++) pixels[i] |= 0xFF000000;
            staging.CopyTo(bitmap.PixelBuffer);
            bitmap.Invalidate();
        }
        catch (Exception)
        {
        }
        finally { Interlocked.Exchange(ref pending, 0); }
    }

    /// Above the toolbar, flush with its right end. Once the user has dragged it somewhere, it stays
    /// there and only follows the scale.
    public void PlaceNear(AppWindow toolbar)
    {
        double dpi = Theme.Windowing.Scale(Window);
        // At a scale of 1.5 this is 354 physical pixels.
        int diameter = (int)(236 * dpi);
        if (placedByHand)
        {
            Window.AppWindow.Resize(new Windows.Graphics.SizeInt32(diameter, diameter));
            Round();
            return;
        }
        var position = toolbar.Position;
        var size = toolbar.Size;
        Window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            position.X + size.Width - diameter, position.Y - (int)(12 * dpi) - diameter, diameter, diameter));
        Round();
    }

    public void Show(AppWindow toolbar)
    {
        PlaceNear(toolbar);
        HudChrome.Show(Window, false);
        var top = Microsoft.UI.Win32Interop.GetWindowFromWindowId(toolbar.Id);
        // Places the bubble directly behind the toolbar in the z-order.
        Interop.Native.SetWindowPos(Theme.Windowing.Handle(Window), top, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    public void Close()
    {
        // Unsubscribes before closing so no frame arrives for a closed window. Clearing it makes a
        // second Close skip this step.
        Closing?.Invoke();
        Closing = null;
        try { Window.Close(); } catch (Exception) { }
    }

    [DllImport("gdi32.dll")] private static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint o);
    [DllImport("user32.dll")] private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
}
