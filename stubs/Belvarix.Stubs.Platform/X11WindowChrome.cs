// Stand-in for Win32WindowChrome: on X11, Topmost and ShowInTaskbar come from the profile,
// BringToTop raises the X window, and SetHitRegion restricts input to the rects through the
// X Shape extension (input shape), so the transparent reminder layer lets clicks through.
using Avalonia;
using Avalonia.Controls;
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class X11WindowChrome : IWindowChrome
{
    public void Apply(Window window, WindowProfile profile)
    {
        window.Topmost = profile.TopMost;
        window.ShowInTaskbar = profile.InAltTab;
    }

    public void SetTopMost(Window window, bool topMost)
    {
        window.Topmost = topMost;
    }

    public void BringToTop(Window window)
    {
        if (Handle(window) is not { } xid)
        {
            return;
        }

        X11.XRaiseWindow(X11.Display, xid);
        X11.XFlush(X11.Display);
    }

    public void SetHitRegion(Window window, IReadOnlyList<PixelRect>? rects)
    {
        if (Handle(window) is not { } xid)
        {
            return;
        }

        // Null clears the input shape, so the whole window takes hits again; an empty list leaves
        // no input region at all (as on Windows).
        if (rects is null)
        {
            X11.XShapeCombineMask(X11.Display, xid, X11.ShapeInput, 0, 0, 0, X11.ShapeSet);
        }
        else
        {
            var parts = rects.Select(r => new X11.XRectangle
            {
                X = (short)r.X,
                Y = (short)r.Y,
                Width = (ushort)Math.Max(0, r.Width),
                Height = (ushort)Math.Max(0, r.Height),
            }).ToArray();
            X11.XShapeCombineRectangles(X11.Display, xid, X11.ShapeInput, 0, 0, parts, parts.Length,
                X11.ShapeSet, X11.Unsorted);
        }

        X11.XFlush(X11.Display);
    }

    /// <summary>The X window id, or null off X11 (no display, not yet shown, another platform).</summary>
    private static nint? Handle(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        return handle is { HandleDescriptor: "XID" } && X11.Display != 0 ? handle.Handle : null;
    }
}
