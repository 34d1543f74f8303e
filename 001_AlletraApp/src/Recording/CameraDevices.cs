/*
 * Lists video capture devices through Windows device enumeration, or returns DeviceFakes.Cameras
 * when it is set. Any enumeration failure yields an empty list.
 */
using Windows.Devices.Enumeration;

namespace Alletra.App.Recording;

/// <summary>
/// Point-in-time camera list.
/// </summary>
internal sealed record CameraDevice(string Id, string Name);

internal static class CameraDevices
{
    public static List<CameraDevice> All()
    {
        if (DeviceFakes.Cameras is { } fake) return fake.ToList();
        try
        {
            // Blocks the caller until the asynchronous enumeration completes.
            var all = DeviceInformation.FindAllAsync(DeviceClass.VideoCapture).GetAwaiter().GetResult();
            return all.Select(i => new CameraDevice(i.Id, i.Name)).ToList();
        }
        catch
        {
            return [];
        }
    }
}
