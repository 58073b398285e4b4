using Avalonia;
using Avalonia.Controls;

namespace Belvarix.Ui.Platform;

/// <summary>
/// Per-OS window chrome & stacking: flags the OS
/// window manager needs that Avalonia's cross-platform model cannot express.
/// Call after the window handle exists.
/// </summary>
public interface IWindowChrome
{
    /// <summary>Applies the profile's stacking + chrome flags to the window.</summary>
    void Apply(Window window, WindowProfile profile);

    /// <summary>Sets or clears permanent always-on-top (manual pin).</summary>
    void SetTopMost(Window window, bool topMost);

    /// <summary>
    /// Restricts the window's OS hit-test region to the given device-pixel
    /// rects; pass rects covering the whole window to restore full modality.
    /// </summary>
    void SetHitRegion(Window window, IReadOnlyList<PixelRect> rects);

    /// <summary>Explicit raise above the whole sticker stack.</summary>
    void BringToTop(Window window);
}
