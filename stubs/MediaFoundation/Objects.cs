// Stand-in for Vortice.MediaFoundation's COM wrappers (IMFAttributes, IMFMediaType, IMFSample, IMFMediaBuffer,
// IMFSourceReader, IMFSinkWriter and friends): Vortice.MediaFoundation is not served by NuGet here. No instance is
// ever made (MediaFactory never starts), so every member throws.
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using static Vortice.MediaFoundation.MediaFactory;

namespace Vortice.MediaFoundation;

public class IMFAttributes : ComObject
{
	public void Set<T>(Guid guidKey, T value) => throw Unavailable();
	public Guid GetGUID(Guid guidKey) => throw Unavailable();
	public uint GetUInt32(Guid guidKey) => throw Unavailable();
	public ulong GetUInt64(Guid guidKey) => throw Unavailable();
	public byte[] GetBlob(Guid guidKey) => throw Unavailable();
}

public class IMFMediaType : IMFAttributes { }

public class IMFSample : IMFAttributes
{
	public long SampleTime { get => throw Unavailable(); set => throw Unavailable(); }
	public long SampleDuration { get => throw Unavailable(); set => throw Unavailable(); }
	public void AddBuffer(IMFMediaBuffer buffer) => throw Unavailable();
	public IMFMediaBuffer GetBufferByIndex(int index) => throw Unavailable();
	public IMFMediaBuffer ConvertToContiguousBuffer() => throw Unavailable();
}

public class IMFTrackedSample : ComObject
{
	public void SetAllocator(IMFAsyncCallback sampleAllocator, ComObject? state) => throw Unavailable();
}

public class IMFMediaBuffer : ComObject
{
	public int CurrentLength { get => throw Unavailable(); set => throw Unavailable(); }
	public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw Unavailable();
	public void Unlock() => throw Unavailable();
}

public class IMFDXGIBuffer : ComObject
{
	public uint SubresourceIndex => throw Unavailable();
	public IntPtr GetResource(Guid riid) => throw Unavailable();
}

public class IMFDXGIDeviceManager : ComObject
{
	public Result ResetDevice(ComObject device) => throw Unavailable();
}

public class IMFMediaSource : ComObject
{
	public void Shutdown() => throw Unavailable();
}

public class IMFSourceReader : ComObject
{
	public void SetStreamSelection(int streamIndex, bool selected) => throw Unavailable();
	public void SetStreamSelection(SourceReaderIndex readerIndex, bool selected) => SetStreamSelection((int)readerIndex, selected);
	public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex) => throw Unavailable();
	public IMFMediaType GetNativeMediaType(SourceReaderIndex readerIndex, int mediaTypeIndex) => GetNativeMediaType((int)readerIndex, mediaTypeIndex);
	public IMFMediaType GetCurrentMediaType(int streamIndex) => throw Unavailable();
	public IMFMediaType GetCurrentMediaType(SourceReaderIndex readerIndex) => GetCurrentMediaType((int)readerIndex);
	public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType) => throw Unavailable();
	public void SetCurrentMediaType(SourceReaderIndex readerIndex, IMFMediaType mediaType) => SetCurrentMediaType((int)readerIndex, mediaType);
	public void SetCurrentPosition(long position) => throw Unavailable();
	public Variant GetPresentationAttribute(SourceReaderIndex readerIndex, Guid guidAttribute) => throw Unavailable();
	public IMFSample? ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp) => throw Unavailable();
	public IMFSample? ReadSample(SourceReaderIndex readerIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
		=> ReadSample((int)readerIndex, controlFlags, out actualStreamIndex, out streamFlags, out timestamp);
}

public class IMFSinkWriter : ComObject
{
	public int AddStream(IMFMediaType targetMediaType) => throw Unavailable();
	public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) => throw Unavailable();
	public void BeginWriting() => throw Unavailable();
	public void WriteSample(int streamIndex, IMFSample sample) => throw Unavailable();
#pragma warning disable CS0465 // Vortice names the call after IMFSinkWriter::Finalize.
	public void Finalize() => throw Unavailable();
#pragma warning restore CS0465
}

public class IMFAsyncResult : ComObject
{
	public ComObject GetObject() => throw Unavailable();
}

/// <summary>Implemented by callers that Media Foundation calls back when an operation completes.</summary>
public interface IMFAsyncCallback : ICallbackable
{
	Result GetParameters(out AsyncCallbackFlags flags, out int queue);
	Result Invoke(IMFAsyncResult asyncResult);
}
