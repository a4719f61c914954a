/*
 * Declares Win32 imports from user32, dwmapi, winmm and d3d11 for enumerating windows, reading a
 * window's title and owning process, adjusting the timer resolution and wrapping a DXGI device for
 * WinRT. Most imports are public. GetWindowTitle and GetClientAreaInCapture combine the private
 * ones, and on failure return an empty string or null instead of an error code.
 */
using System.Runtime.InteropServices;

namespace Vidrion.Capture;

/// <summary>
/// Appels Win32 : liste des fenêtres, zone cliente, horloge multimédia et pont Direct3D / WinRT.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Attribute id that makes DwmGetWindowAttribute fill a RECT with the window's extended frame
    /// bounds, in screen coordinates.
    /// </summary>
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Same layout as the Win32 RECT, so it can be passed by out to native calls. Right and Bottom
    /// are exclusive edges, so Left 10 and Right 110 give a Width of 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    public static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern nint GetWindowLongPtrW(nint hwnd, int index);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetWindowTextLengthW(nint hwnd);

    [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, char[] text, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    /// <summary>
    /// Overloaded on the out type: this one reads int-sized attributes and the private one below
    /// reads a RECT. The size argument must be the byte size of that out value.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("winmm.dll")]
    public static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    public static extern uint timeEndPeriod(uint period);

    [DllImport("d3d11.dll")]
    public static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    public static string GetWindowTitle(nint hwnd)
    {
        int length = GetWindowTextLengthW(hwnd);
        // A zero length (no title) or a negative one gives an empty string, so no buffer is
        // allocated.
        if (length <= 0) return "";
        // One extra slot holds the terminating null that GetWindowTextW writes. The string is cut
        // to the count actually copied, which can be shorter if the title changed between the two
        // calls.
        var text = new char[length + 1];
        int copied = GetWindowTextW(hwnd, text, text.Length);
        return new string(text, 0, copied);
    }

    /// <summary>
    /// The client area in the pixels of a captured frame: Windows.Graphics.Capture captures the
    /// window's DWM extended frame bounds, so the client area's screen position is taken relative
    /// to their top-left corner. Null when any call fails.
    /// </summary>
    public static RECT? GetClientAreaInCapture(nint hwnd)
    {
        // Starts at (0,0), so ClientToScreen converts the client area's top-left corner to screen
        // coordinates.
        var origin = new POINT();
        if (!GetClientRect(hwnd, out var client) || !ClientToScreen(hwnd, ref origin)
            || DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frame, Marshal.SizeOf<RECT>()) < 0)
            return null;

        // Both positions are in screen coordinates, so the difference is the offset inside the
        // frame. For example, client origin (108,131) and frame corner (100,100) give left 8 and
        // top 31. The size comes from GetClientRect, whose Left and Top are 0.
        int left = origin.X - frame.Left, top = origin.Y - frame.Top;
        return new RECT { Left = left, Top = top, Right = left + client.Width, Bottom = top + client.Height };
    }
}
