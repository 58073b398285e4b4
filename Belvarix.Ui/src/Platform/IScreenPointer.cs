using Avalonia;

namespace Belvarix.Ui.Platform;

/// <summary>
/// Global cursor position in screen pixels (far drag). Reading it
/// without button state keeps the ball inert — eye tracker or mouse, both the
/// same global point; clicks on the ball stay Avalonia's.
/// </summary>
public interface IScreenPointer
{
    /// <summary>
    /// Screen pixels, not window-relative; callers convert with the window's position and scaling.
    /// </summary>
    PixelPoint GetPosition();
}
