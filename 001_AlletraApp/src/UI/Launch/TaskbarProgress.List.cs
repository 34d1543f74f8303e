using System.Runtime.InteropServices;

namespace Alletra.App.UI.Launch;

internal static partial class TaskbarProgress
{
    /// <summary>The shell's TaskbarList coclass (CLSID_TaskbarList).</summary>
    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    private class TaskbarList { }
}
