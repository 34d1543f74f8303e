using System;
using System.Runtime.InteropServices;
using Windows.UI;
using Alletra.App.Theme;

namespace Alletra.App.UI.Launch;

// Mirror the launch film's progress onto the app's own taskbar button: the bar fills as the film renders
// (Normal 0…1) and is cleared when the value is null.
internal static partial class TaskbarProgress
{
    private static ITaskbarList3? list;

    public static void Set(IntPtr window, double? value)
    {
        try
        {
            // One COM object is made and reused. Any failure drops it, so the next call builds a
            // fresh one.
            list ??= (ITaskbarList3)new TaskbarList();
            // HrInit runs on every call, before any other method of the list.
            list.HrInit();
            if (value is not { } fraction) { list.SetProgressState(window, 0); return; }  // TBPF_NOPROGRESS
            list.SetProgressState(window, 2);  // TBPF_NORMAL
            // The fraction is sent in thousandths: 0.4567 becomes 457 of 1000.
            list.SetProgressValue(window, (ulong)Math.Round(Math.Clamp(fraction, 0, 1) * 1000), 1000);
        }
        catch (Exception) { list = null; }  // taskbar unavailable: skip quietly, retry on the next call
    }

    /// <summary>
    /// Method order must match the native vtable. The unused methods keep SetProgressValue and
    /// SetProgressState in their right slots.
    /// </summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr h);
        void DeleteTab(IntPtr h);
        void ActivateTab(IntPtr h);
        void SetActiveAlt(IntPtr h);
        void MarkFullscreenWindow(IntPtr h, [MarshalAs(UnmanagedType.Bool)] bool f);
        void SetProgressValue(IntPtr h, ulong completed, ulong total);
        void SetProgressState(IntPtr h, int flags);
    }
}
