/*
 * Returns the cursor's screen position in pixels from GetCursorPos, or (0, 0) when the call fails.
 */
using Avalonia;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

public sealed class Win32ScreenPointer : IScreenPointer
{
    public PixelPoint GetPosition() =>
        NativeMethods.GetCursorPos(out var p) ? new PixelPoint(p.X, p.Y) : default;
}
