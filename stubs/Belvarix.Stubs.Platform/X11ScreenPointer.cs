// Stand-in for Win32ScreenPointer (GetCursorPos): the global pointer through X11 XQueryPointer,
// so hovering the right screen edge under Xvfb opens the stack.
using Avalonia;
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class X11ScreenPointer : IScreenPointer
{
    /// <summary>Root-window pixels; (0, 0) when there is no display or the query fails.</summary>
    public PixelPoint GetPosition()
    {
        var display = X11.Display;
        if (display == 0)
        {
            return default;
        }

        return X11.XQueryPointer(display, X11.XDefaultRootWindow(display), out _, out _,
            out var x, out var y, out _, out _, out _) != 0
            ? new PixelPoint(x, y)
            : default;
    }
}
