using System.Runtime.InteropServices;

namespace LanbeTia;

/// <summary>Win32 calls shared by several windows of the program.</summary>
public static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    /// <summary>
    /// The window's visible frame in screen pixels, without the invisible resize border that
    /// GetWindowRect includes. Throws when DWM can't say (no composition yet, bad handle).
    /// </summary>
    public static RECT FrameBounds(nint hwnd)
    {
        int hr = DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>());
        Marshal.ThrowExceptionForHR(hr);
        return r;
    }
}
