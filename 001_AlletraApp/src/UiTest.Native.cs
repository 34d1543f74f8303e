/*
 * Declares Win32 interop shapes used by UiTest: a bitmap header, a window-enumeration callback,
 * and point and rectangle structs.
 */
using System.Runtime.InteropServices;
using Alletra.App.AiCreate;
using Alletra.App.Film;
using Alletra.App.Film.Testing;
using Alletra.App.Plans;
using Alletra.App.UI;

namespace Alletra.App;

/// <summary>Automation hooks for the UI.</summary>
internal static partial class UiTest
{
    /// <summary>
    /// Sequential layout keeps the fields in their declared order, so the struct matches the native
    /// bitmap header it is marshalled as.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPINFO
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPels;
        public int YPels;
        public int ColorUsed;
        public int ColorImportant;
    }

    delegate bool EnumProc(IntPtr hwnd, IntPtr param);

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT
    {
        public int L, T, R, B;
    }
}
