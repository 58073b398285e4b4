using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// The native half Avalonia doesn't expose. WS_EX_NOACTIVATE is the one that
/// matters: it lets a click land on the note while the focused app keeps the
/// keyboard, so writing a note never steals the work it's attached to.
///
/// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE backs that up for mouse clicks.
/// </summary>
public sealed class Win32WindowChrome : IWindowChrome
{
    public void Apply(Window window, WindowProfile profile)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle is null)
        {
            return;
        }

        var hwnd = handle.Handle;
        // The current ex-style is read first and only three bits are changed, so styles Avalonia
        // already set survive.
        var style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);

        style = profile.Activatable
            ? style & ~NativeMethods.WS_EX_NOACTIVATE
            : style | NativeMethods.WS_EX_NOACTIVATE;

        // WS_EX_TOOLWINDOW keeps the window out of Alt+Tab and the taskbar.
        style = profile.InAltTab
            ? style & ~NativeMethods.WS_EX_TOOLWINDOW
            : style | NativeMethods.WS_EX_TOOLWINDOW;

        // WS_EX_TRANSPARENT lets mouse input fall through to whatever lies below.
        style = profile.ClickThrough
            ? style | NativeMethods.WS_EX_TRANSPARENT
            : style & ~NativeMethods.WS_EX_TRANSPARENT;

        NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, style);

        // SWP_FRAMECHANGED makes Windows re-read the ex-styles; without it the
        // change sits there until something else triggers a frame recalculation.
        NativeMethods.SetWindowPos(hwnd, 0, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER |
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_FRAMECHANGED);

        window.Topmost = profile.TopMost;

        if (profile.RoundedCorners)
        {
            RoundCorners(hwnd);
        }

        if (!profile.Activatable)
        {
            // The hook is added only for non-activatable windows. HookMouseActivate ignores repeat
            // calls for a window already hooked.
            HookMouseActivate(window);
        }
        else if (_mouseActivateHooked.Remove(window))
        {
            // An activatable profile over an earlier non-activatable one takes the hook off again.
            Win32Properties.RemoveWndProcHookCallback(window, MouseActivateHook);
        }
    }

    public void BringToTop(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle is null)
        {
            return;
        }

        // This re-asserts the window at the top of the topmost band without activating it.
        NativeMethods.SetWindowPos(handle.Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    public void SetTopMost(Window window, bool topMost)
    {
        window.Topmost = topMost;
    }

    public void SetHitRegion(Window window, IReadOnlyList<PixelRect>? rects)
    {
        var handle = window.TryGetPlatformHandle();
        if (handle is null)
        {
            return;
        }

        var hwnd = handle.Handle;

        // Null clears the shaping, so the whole window takes hits again. An empty list instead
        // leaves an empty region.
        if (rects is null)
        {
            NativeMethods.SetWindowRgn(hwnd, 0, true);
            return;
        }

        // SetWindowRgn takes ownership of the region on success, so the combined
        // region is deleted here only when that call fails.
        var region = NativeMethods.CreateRectRgn(0, 0, 0, 0);
        foreach (var rect in rects)
        {
            // Coordinates are relative to the window. PixelRect's Right is X + Width, so (10, 20,
            // 100×50) covers x 10–110 and y 20–70.
            var part = NativeMethods.CreateRectRgn(rect.X, rect.Y, rect.Right, rect.Bottom);
            NativeMethods.CombineRgn(region, region, part, NativeMethods.RGN_OR);
            // CombineRgn copies the part into region, so each part is freed on every pass.
            NativeMethods.DeleteObject(part);
        }

        if (NativeMethods.SetWindowRgn(hwnd, region, true) == 0)
        {
            NativeMethods.DeleteObject(region);
        }
    }

    private static void RoundCorners(nint hwnd)
    {
        // Windows 11 draws square corners unless asked; on 10 this attribute is
        // simply unknown and the call no-ops, which is the right place to leave corners.
        var preference = NativeMethods.DWMWCP_ROUND;
        NativeMethods.DwmSetWindowAttribute(
            hwnd, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
    }

    /// <summary>
    /// Holds windows that are already hooked, so a repeated Apply never stacks callbacks. Entries
    /// are dropped when the window closes.
    /// </summary>
    private readonly HashSet<Window> _mouseActivateHooked = [];

    private void HookMouseActivate(Window window)
    {
        if (!_mouseActivateHooked.Add(window))
        {
            return;
        }

        window.Closed += (_, _) => _mouseActivateHooked.Remove(window);
        Win32Properties.AddWndProcHookCallback(window, MouseActivateHook);
    }

    // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE keeps a click from activating the window.
    private static nint MouseActivateHook(nint hwnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != NativeMethods.WM_MOUSEACTIVATE)
        {
            // For every other message, handled stays false, so Avalonia's own window procedure
            // processes it.
            return 0;
        }

        handled = true;
        return NativeMethods.MA_NOACTIVATE;
    }
}
