// Stand-in support: the few libX11/libXext calls the Linux stand-ins for the Win32 platform
// services make (X11ScreenPointer, X11WindowChrome, X11NotificationGate). Not part of the real program.
using System.Runtime.InteropServices;

namespace Belvarix.Stubs.Platform;

/// <summary>
/// One display connection of our own beside Avalonia's: the X server owns windows and the
/// pointer, so any connection can query and shape them. Used from the UI thread only.
/// </summary>
internal static partial class X11
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXext = "libXext.so.6";

    public const int ShapeSet = 0;
    public const int ShapeInput = 2;
    public const int Unsorted = 0;
    public const int Success = 0;
    public const nint AnyPropertyType = 0;

    private static nint _display;
    private static bool _opened;

    /// <summary>The display named by DISPLAY, or 0 when there is none (no X server, no libX11).</summary>
    public static nint Display
    {
        get
        {
            if (_opened)
            {
                return _display;
            }

            _opened = true;
            try
            {
                _display = XOpenDisplay(0);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _display = 0;
            }

            return _display;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XRectangle
    {
        public short X;
        public short Y;
        public ushort Width;
        public ushort Height;
    }

    [LibraryImport(LibX11)]
    private static partial nint XOpenDisplay(nint name);

    [LibraryImport(LibX11)]
    public static partial nint XDefaultRootWindow(nint display);

    [LibraryImport(LibX11)]
    public static partial int XQueryPointer(nint display, nint window, out nint root, out nint child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [LibraryImport(LibX11)]
    public static partial int XRaiseWindow(nint display, nint window);

    [LibraryImport(LibX11)]
    public static partial int XFlush(nint display);

    [LibraryImport(LibX11, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint XInternAtom(nint display, string name, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);

    /// <summary>Format-32 items come back as C longs, one nint each; the data is freed with XFree.</summary>
    [LibraryImport(LibX11)]
    public static partial int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length,
        [MarshalAs(UnmanagedType.Bool)] bool delete, nint type, out nint actualType, out int actualFormat,
        out nuint items, out nuint bytesAfter, out nint data);

    [LibraryImport(LibX11)]
    public static partial int XFree(nint data);

    [LibraryImport(LibXext)]
    public static partial void XShapeCombineRectangles(nint display, nint window, int kind, int xOffset, int yOffset,
        XRectangle[] rectangles, int count, int operation, int ordering);

    [LibraryImport(LibXext)]
    public static partial void XShapeCombineMask(nint display, nint window, int kind, int xOffset, int yOffset,
        nint mask, int operation);
}
