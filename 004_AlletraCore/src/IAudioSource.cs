namespace Alletra.Core;

/// <summary>Decoded audio the mixers pull from: interleaved stereo float samples at 48 kHz.</summary>
public interface IAudioSource
{
    /// <summary>Moves the read position to a time in seconds.</summary>
    void Seek(double seconds);

    /// <summary>Fills dest from the read position; returns the stereo frames written, 0 at the end.</summary>
    int Read(Span<float> dest);
}
