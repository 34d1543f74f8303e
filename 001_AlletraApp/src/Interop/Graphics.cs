using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using WinRT;
using IDirect3DDevice = Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice;
using IDirect3DSurface = Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace Alletra.App.Interop;

/// <summary>
/// One Direct3D 11 device shared by everything in the app. Canvas drawing, the Media
/// Foundation encoder and direct surface↔texture copies are only fast when they agree on a
/// device — otherwise every frame round-trips through system memory.
/// </summary>
internal sealed class Graphics
{
    /// <summary>
    /// Lazy's default thread-safe mode builds the device once even if several threads ask first.
    /// </summary>
    private static readonly Lazy<Graphics> shared = new(() => new Graphics());

    private readonly object contextLock = new();

    public static Graphics Shared => shared.Value;

    /// <summary>True once something has used the device.</summary>
    public static bool IsCreated => shared.IsValueCreated;

    /// <summary>
    /// Ask the driver to submit anything it has buffered, so work it has deferred gets run
    /// and released resources can be freed. Does nothing if the device was never created.
    /// </summary>
    public static void ReleaseDeferred()
    {
        // Checking first keeps a flush from creating the device just to flush it.
        if (!IsCreated) return;
        // Failures are swallowed because this is only a hint to the driver; a lost device surfaces
        // elsewhere.
        try { Shared.WithContext(c => c.Flush()); }
        catch (Exception) { }
    }

    /// <summary>
    /// What the shared device is holding right now, as the driver counts it: local video
    /// memory and shared (system) memory charged against the app.
    /// </summary>
    public string MemoryReport()
    {
        try
        {
            using var dxgi = Device.QueryInterface<IDXGIDevice>();
            using var adapter = dxgi.GetAdapter().QueryInterface<IDXGIAdapter3>();
            // Node 0 only: on a linked multi-GPU adapter the other nodes are not counted.
            var local = adapter.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
            var shared = adapter.QueryVideoMemoryInfo(0, MemorySegmentGroup.NonLocal);
            // Integer division truncates, so 1,572,864 bytes reads as 1 MB and anything under 1 MB
            // as 0.
            return $"{local.CurrentUsage / 1048576} MB local, {shared.CurrentUsage / 1048576} MB shared";
        }
        catch (Exception e) { return "unavailable (" + e.GetType().Name + ")"; }
    }

    private Graphics()
    {
        // BGRA for Win2D and capture surfaces; video support for the Media Foundation encoder.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out ID3D11Device device, out ID3D11DeviceContext context).CheckError();
        Device = device;
        Context = context;
        using var dxgi = Device.QueryInterface<IDXGIDevice>();
        // Same ownership rule as SurfaceFrom: FromAbi takes its own reference.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out nint raw));
        WinRTDevice = MarshalInterface<IDirect3DDevice>.FromAbi(raw);
        Marshal.Release(raw);
        Canvas = CanvasDevice.CreateFromDirect3D11Device(WinRTDevice);
    }

    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public IDirect3DDevice WinRTDevice { get; }
    public CanvasDevice Canvas { get; }

    /// <summary>
    /// Runs <paramref name="work"/> with exclusive use of the shared context, holding the
    /// Canvas device lock for its duration.
    /// </summary>
    public void WithContext(Action<ID3D11DeviceContext> work)
    {
        // Canvas lock first, then the context lock; any other path taking both must use the same
        // order or the two can deadlock.
        using (Canvas.Lock())
            lock (contextLock)
                work(Context);
    }

    public ID3D11Texture2D CreateTexture(int width, int height,
        BindFlags bind = BindFlags.ShaderResource | BindFlags.RenderTarget)
    {
        // One mip level, no array and no multisampling, in BGRA, the layout Win2D and capture
        // surfaces use.
        return Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = bind,
        });
    }

    /// <summary>
    /// Holds <paramref name="device"/>'s lock while wrapping the surface.
    /// </summary>
    public static CanvasBitmap WrapBitmap(CanvasDevice device, IDirect3DSurface surface)
    {
        using (device.Lock())
            return CanvasBitmap.CreateFromDirect3D11Surface(device, surface);
    }

    public static CanvasRenderTarget WrapRenderTarget(CanvasDevice device, IDirect3DSurface surface)
    {
        using (device.Lock())
            return CanvasRenderTarget.CreateFromDirect3D11Surface(device, surface);
    }

    /// <summary>Pulls the underlying ID3D11Texture2D out of a capture surface.</summary>
    public static ID3D11Texture2D TextureFrom(IDirect3DSurface surface)
    {
        // The returned pointer already holds a reference, which the wrapper takes over.
        var access = CastExtensions.As<IDirect3DDxgiInterfaceAccess>(surface);
        Guid iid = typeof(ID3D11Texture2D).GUID;
        return new ID3D11Texture2D(access.GetInterface(ref iid));
    }

    public static IDirect3DSurface SurfaceFrom(ID3D11Texture2D texture)
    {
        using var dxgi = texture.QueryInterface<IDXGISurface>();
        // The out pointer carries its own reference; FromAbi adds one for the managed wrapper, so
        // it is released once here to leave only the wrapper's.
        Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgi.NativePointer, out nint raw));
        var surface = MarshalInterface<IDirect3DSurface>.FromAbi(raw);
        Marshal.Release(raw);
        return surface;
    }

    public static GraphicsCaptureItem CaptureItemForMonitor(IntPtr hMonitor)
    {
        var interop = CaptureInterop();
        var guid = GraphicsCaptureItemGuid;
        // Fails with an exception for a stale monitor or window handle; nothing here checks the
        // handle first.
        IntPtr pointer = interop.CreateForMonitor(hMonitor, ref guid);
        var item = GraphicsCaptureItem.FromAbi(pointer);
        // Same ownership rule as the surface: FromAbi takes its own reference, so the one returned
        // by the factory is released.
        Marshal.Release(pointer);
        return item;
    }

    public static GraphicsCaptureItem CaptureItemForWindow(IntPtr hwnd)
    {
        var interop = CaptureInterop();
        var guid = GraphicsCaptureItemGuid;
        IntPtr pointer = interop.CreateForWindow(hwnd, ref guid);
        var item = GraphicsCaptureItem.FromAbi(pointer);
        Marshal.Release(pointer);
        return item;
    }

    /// <summary>
    /// The activation factory is fetched anew for each call; nothing is cached.
    /// </summary>
    private static IGraphicsCaptureItemInterop CaptureInterop() =>
        global::WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem")
            .AsInterface<IGraphicsCaptureItemInterop>();

    // IID of IGraphicsCaptureItem.
    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    // ── COM interop ─────────────────────────────────────────────────────────

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11SurfaceFromDXGISurface", ExactSpelling = true)]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(IntPtr dxgiSurface, out IntPtr graphicsSurface);

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }
}
