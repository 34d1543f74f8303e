// Stand-in for Vortice.MediaFoundation's MediaFactory (the MF* functions of mfplat/mfreadwrite): Vortice.MediaFoundation
// is not served by NuGet here, and Media Foundation is Windows-only. MFStartup reports failure, so every caller
// (they all start Media Foundation first) stops there; the other functions throw.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
	internal static PlatformNotSupportedException Unavailable() => new("Media Foundation is not available: this build uses a stand-in.");

	public static Result MFStartup(bool useLightVersion = false) => Result.NotImplemented;
	public static IMFAttributes MFCreateAttributes(int initialSize) => throw Unavailable();
	public static IMFMediaType MFCreateMediaType() => throw Unavailable();
	public static IMFSample MFCreateSample() => throw Unavailable();
	public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();
	public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear) => throw Unavailable();
	public static Result MFCreateTrackedSample(out IMFTrackedSample sample) => throw Unavailable();
	public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unavailable();
	public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes) => throw Unavailable();
	public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes? attributes) => throw Unavailable();
	public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, ComObject? byteStream, IMFAttributes? attributes) => throw Unavailable();
	public static IMFMediaSource MFCreateDeviceSource(IMFAttributes attributes) => throw Unavailable();
}
