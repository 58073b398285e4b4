using System.Runtime.InteropServices;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// The user32/gdi32/dwmapi/shell32 calls the Win32 platform services make. Called only on Windows.
/// </summary>
internal static unsafe partial class NativeMethods
{
    /// <summary>
    /// GWL_EXSTYLE is the index Get/SetWindowLongPtr take to read or write the extended style. It
    /// is negative, which the int index parameter allows.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// The WS_EX_ bits are nint so they combine with GetWindowLongPtr's nint result without casts.
    /// </summary>
    public const nint WS_EX_TOOLWINDOW = 0x00000080;
    public const nint WS_EX_TRANSPARENT = 0x00000020;
    public const nint WS_EX_NOACTIVATE = 0x08000000;

    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOZORDER = 0x0004;
    public const uint SWP_NOACTIVATE = 0x0010;
    public const uint SWP_FRAMECHANGED = 0x0020;
    /// <summary>
    /// This is passed as SetWindowPos's insertAfter handle, not as a window.
    /// </summary>
    public const nint HWND_TOPMOST = -1;

    public const int RGN_OR = 2;
    public const uint MonitorDefaultToNearest = 2;

    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    public const int DWMWCP_ROUND = 2;

    public const uint WM_MOUSEACTIVATE = 0x0021;
    public const nint MA_NOACTIVATE = 3;

    public const uint MB_ICONASTERISK = 0x00000040;

    /// <summary>
    /// The field order matches the Win32 structs these are marshalled to, so fields must not be
    /// reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Size has to be set to the struct's size before GetMonitorInfo, or the call fails. Monitor is
    /// the whole monitor and Work leaves out the taskbar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetCursorPos(out Point point);

    [LibraryImport("user32.dll")]
    public static partial nint GetForegroundWindow();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetWindowRect(nint hwnd, out Rect rect);

    [LibraryImport("user32.dll")]
    public static partial nint MonitorFromWindow(nint hwnd, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [LibraryImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static partial nint GetWindowLongPtr(nint hwnd, int index);

    [LibraryImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static partial nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// maxCount counts chars, terminator included. The result is the length without it, and 0 on
    /// failure.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "GetClassNameW")]
    public static partial int GetClassName(nint hwnd, char* name, int maxCount);

    [LibraryImport("user32.dll")]
    public static partial uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// Once this call succeeds, the region belongs to the system and must not be deleted by the
    /// caller.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial int SetWindowRgn(nint hwnd, nint region, [MarshalAs(UnmanagedType.Bool)] bool redraw);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool MessageBeep(uint type);

    [LibraryImport("gdi32.dll")]
    public static partial nint CreateRectRgn(int left, int top, int right, int bottom);

    [LibraryImport("gdi32.dll")]
    public static partial int CombineRgn(nint destination, nint source1, nint source2, int mode);

    [LibraryImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeleteObject(nint handle);

    /// <summary>
    /// The result is an HRESULT, and size is the byte size of value.
    /// </summary>
    [LibraryImport("dwmapi.dll")]
    public static partial int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// The result is an HRESULT, and state is filled in only when it is 0.
    /// </summary>
    [LibraryImport("shell32.dll")]
    public static partial int SHQueryUserNotificationState(out int state);
}
