using System.Collections.Generic;
using System.Linq;
using Alletra.Core;
using NAudio.CoreAudioApi;

namespace Alletra.App.Recording;

/// <summary>An active input audio endpoint.</summary>
internal sealed record AudioDevice(string Id, string Name, bool IsDefault);

/// <summary>
/// Fake device lists and capture sources: while set, the device lists return these
/// instead of enumerating real hardware.
/// </summary>
internal static class DeviceFakes
{
    public static List<AudioDevice>? Microphones;
    public static List<CameraDevice>? Cameras;

    /// <summary>Fake meter level 0…1.</summary>
    public static float Level;

    /// <summary>Fake capture source files, or null.</summary>
    public static string? MicrophoneFile, SystemFile;

    /// <summary>
    /// Only the device lists count toward Active; setting Level or the capture files alone does
    /// not.
    /// </summary>
    public static bool Active => Microphones != null || Cameras != null;
}

internal static class AudioDevices
{
    public static List<AudioDevice> Microphones()
    {
        var fake = DeviceFakes.Microphones;
        // A copy is returned so callers cannot change the shared fake list.
        if (fake != null)
            return new List<AudioDevice>(fake);
        using var enumerator = new MMDeviceEnumerator();
        // The default comes from the communications role, not the console role. Without a default
        // endpoint, no device is marked default.
        string? defaultId = enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID
            : null;
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioDevice(d.ID, d.FriendlyName, d.ID == defaultId))
            .OrderByDescending(d => d.IsDefault)
            .ToList();
    }
}
