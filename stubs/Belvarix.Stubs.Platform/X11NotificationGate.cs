// Stand-in for Win32NotificationGate (SHQueryUserNotificationState): what the X server knows of the
// window in front. The window named by the root window's _NET_ACTIVE_WINDOW is full screen when its
// _NET_WM_STATE holds _NET_WM_STATE_FULLSCREEN; then State is FullScreen, else Accepting.
using System.Runtime.InteropServices;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class X11NotificationGate : INotificationGate
{
    public bool IsSupported => X11.Display != 0;

    /// <summary>Read from the UI thread (ReminderScheduler's timer), as the X11 helper expects.</summary>
    public NotificationState State
    {
        get
        {
            var display = X11.Display;
            var active = display == 0 ? [] : Items(display, X11.XDefaultRootWindow(display), "_NET_ACTIVE_WINDOW");
            var fullScreen = active is [var window, ..] && window != 0
                && Items(display, window, "_NET_WM_STATE").Contains(X11.XInternAtom(display, "_NET_WM_STATE_FULLSCREEN", false));
            var state = fullScreen ? NotificationState.FullScreen : NotificationState.Accepting;
            if (_logged != state)
            {
                _logged = state;
                AppLog.Info($"Состояние X11: {(fullScreen ? "окно в фокусе на весь экран" : "обычная работа")}");
            }

            return state;
        }
    }

    /// <summary>Null until the first read, so the first state is logged; after that only changes.</summary>
    private NotificationState? _logged;

    /// <summary>The format-32 items of a window's property; none when it is missing or of another format.</summary>
    private static nint[] Items(nint display, nint window, string property)
    {
        if (X11.XGetWindowProperty(display, window, X11.XInternAtom(display, property, false), 0, 1024, false,
                X11.AnyPropertyType, out _, out var format, out var count, out _, out var data) != X11.Success)
        {
            return [];
        }

        var items = new nint[format == 32 && data != 0 ? (int)count : 0];
        if (items.Length > 0)
        {
            Marshal.Copy(data, items, 0, items.Length);
        }

        if (data != 0)
        {
            X11.XFree(data);
        }

        return items;
    }
}
