using Alletra.App.Recording;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;

namespace Alletra.App.UI.Recorder;

// The microphone level the HUD level-meter shows while Mic is on, before any
// recording runs: WASAPI's per-buffer peak, polled on the UI timer.
internal sealed class MicMeter : IDisposable
{
    private WasapiCapture? capture;
    private volatile float peak;

    // The device would not open: the meter says so for the session instead
    // of retrying the open on every poll.
    public bool Failed { get; private set; }

    public MicMeter(string? deviceId)
    {
        // With fakes active no device is opened and Failed stays false; TakePeak returns the fake
        // level instead.
        if (DeviceFakes.Active) return;
        try
        {
            using MMDeviceEnumerator enumerator = new();
            MMDevice device = deviceId is null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                : enumerator.GetDevice(deviceId);
            // The 50 ms buffer sets how often DataAvailable fires, and so how fresh each poll's
            // peak can be.
            capture = new WasapiCapture(device, true, 50);
            WaveFormat format = capture.WaveFormat;
            bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
                || (int)format.Encoding == 0xFFFE && format.BitsPerSample == 32;
            // The device format's own sample width decides how the buffer is read.
            capture.DataAvailable += (_, a) =>
            {
                // The loudest absolute sample in this one buffer; a buffer with no recorded bytes
                // adds 0.
                float buffer = 0;
                if (isFloat)
                {
                    for (int i = 0; i + 4 <= a.BytesRecorded; i += 4)
                        buffer = Math.Max(buffer, Math.Abs(BitConverter.ToSingle(a.Buffer, i)));
                }
                else
                {
                    // Dividing by 32768 maps 16-bit samples into -1..1, so the full-scale negative
                    // value reads as 1.0.
                    for (int i = 0; i + 2 <= a.BytesRecorded; i += 2)
                        buffer = Math.Max(buffer, Math.Abs(BitConverter.ToInt16(a.Buffer, i) / 32768f));
                }
                // The peak only rises between polls; TakePeak is what brings it back to 0.
                peak = Math.Max(peak, buffer);
            };
            capture.StartRecording();
        }
        catch (Exception e)
        {
            CrashLog.Write("mic meter", e);
            Failed = true;         // never start-retry-stop on the poll
            // The capture may already exist if the failure came after it was built, so it is
            // released here.
            capture?.Dispose();
            capture = null;
        }
    }

    // Peak since the last poll, in 0..1.
    public float TakePeak()
    {
        if (DeviceFakes.Active) return DeviceFakes.Level;
        // Read and then reset, so each poll reports only what was heard since the previous one.
        float value = peak;
        peak = 0;
        return value;
    }

    public void Dispose()
    {
        // A failing stop is ignored so the capture is still disposed; Dispose on a failed meter
        // does nothing.
        try { capture?.StopRecording(); } catch (Exception) { }
        capture?.Dispose();
        capture = null;
    }
}
