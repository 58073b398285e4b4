/*
 * Reads whether Windows considers the user available for notifications through
 * SHQueryUserNotificationState, and maps the raw code to a NotificationState. Off Windows, or when
 * the call returns a nonzero HRESULT, the answer is Unknown. A Busy result is not final: the
 * focused window's class name, window bounds, monitor bounds and click-through flag go to
 * FullscreenCheck.Confirm, and its answer replaces Busy. Logging is throttled by two instance
 * fields, so the getter can be polled often without flooding AppLog.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// Windows' official answer to the question of whether a person is at the
/// machine: <c>SHQueryUserNotificationState</c>. Fullscreen apps, presentations
/// and quiet hours all show up here without anyone having to name them.
/// </summary>
public sealed class Win32NotificationGate : INotificationGate
{
    public bool IsSupported => OperatingSystem.IsWindows();

    public NotificationState State
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return NotificationState.Unknown;
            }

            // Any nonzero HRESULT is treated as failure, so `raw` is never translated in that
            // case.
            if (NativeMethods.SHQueryUserNotificationState(out var raw) != 0)
            {
                return NotificationState.Unknown;
            }

            var state = Translate(raw);

            // Windows reports every fullscreen window, real game or not, as busy.
            // Only then do we look at the window in focus and let the fullscreen
            // check decide what it actually is.
            if (state == NotificationState.Busy)
            {
                var foreground = NativeMethods.GetForegroundWindow();
                var decided = FullscreenCheck.Confirm(state, Describe(foreground));

                // Confirm returned something other than Busy, so the Windows report was overruled
                // for this window.
                if (decided != state)
                {
                    NoteOverruled(raw, foreground);
                }

                Note(decided, raw);
                return decided;
            }

            Note(state, raw);
            return state;
        }
    }

    /// <summary>
    /// Per RawName, 2 is QUNS_BUSY and 7 is QUNS_APP, so both reach the fullscreen check. Codes
    /// outside 1–7 become Unknown.
    /// </summary>
    private static NotificationState Translate(int raw) => raw switch
    {
        2 or 7 => NotificationState.Busy,
        3 => NotificationState.FullScreen,
        4 => NotificationState.Presenting,
        5 => NotificationState.Accepting,
        6 => NotificationState.QuietTime,
        1 => NotificationState.Away,
        _ => NotificationState.Unknown,
    };

    /// <summary>
    /// Last state written to the log. It starts null, so the first read always logs.
    /// </summary>
    private NotificationState? _logged;
    /// <summary>
    /// Names in the "process, class" form from Name that have already been logged as overruled.
    /// Entries are only added.
    /// </summary>
    private readonly HashSet<string> _overruled = [];

    private void Note(NotificationState state, int raw)
    {
        // A state equal to the last logged one is skipped, so steady polling writes one line per
        // change.
        if (_logged == state)
        {
            return;
        }

        _logged = state;
        // The focused window is named only for the fullscreen-like states. A Busy that Confirm
        // turned into Accepting logs without it.
        var focus = state is NotificationState.FullScreen or NotificationState.Busy or NotificationState.Presenting
            ? " · в фокусе " + Name(NativeMethods.GetForegroundWindow())
            : "";
        AppLog.Info($"Состояние Windows: {Label(state)} ({RawName(raw)}){focus}");
    }

    private void NoteOverruled(int raw, nint foreground)
    {
        var name = Name(foreground);
        if (!_overruled.Add(name))
        {
            return; // Once per window, not once a second.
        }

        AppLog.Info($"Состояние Windows: {RawName(raw)}, но окно в фокусе не на весь экран — не игра · {name}");
    }

    private static ForegroundWindow? Describe(nint window)
    {
        // No foreground window gives null, which is what Confirm receives.
        if (window == 0)
        {
            return null;
        }

        // A failed GetWindowRect or GetMonitorInfo leaves that bound at its default value rather
        // than aborting.
        var rect = NativeMethods.GetWindowRect(window, out var rawRect)
            ? ToBounds(rawRect)
            : default;

        // GetMonitorInfo requires the size field to be filled in first. MonitorDefaultToNearest
        // always yields a monitor, even for an off-screen window.
        var monitor = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        var screen = NativeMethods.GetMonitorInfo(
                NativeMethods.MonitorFromWindow(window, NativeMethods.MonitorDefaultToNearest),
                ref monitor)
            ? ToBounds(monitor.Monitor)
            : default;

        // A WS_EX_TRANSPARENT window is passed on as hidden, because clicks go through it.
        var hidden = (NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TRANSPARENT) != 0;

        return new ForegroundWindow(ClassName(window), rect, screen, hidden);
    }

    private static ScreenBounds ToBounds(NativeMethods.Rect rect) =>
        new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    private static unsafe string ClassName(nint window)
    {
        // Class names longer than the 256-char buffer come back truncated. A zero length from
        // GetClassName gives "".
        Span<char> buffer = stackalloc char[256];
        int length;
        fixed (char* chars = buffer)
        {
            length = NativeMethods.GetClassName(window, chars, buffer.Length);
        }

        return length > 0 ? new string(buffer[..length]) : "";
    }

    private static string Name(nint window)
    {
        if (window == 0)
        {
            return "ничего";
        }

        // Name yields "process, class". If the process can't be opened, for example because it
        // exited or access was denied, its id is used instead.
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        string process;
        try
        {
            using var owner = Process.GetProcessById((int)processId);
            process = owner.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            process = $"процесс {processId}";
        }

        return process + ", " + ClassName(window);
    }

    private static string Label(NotificationState state) => state switch
    {
        NotificationState.Accepting => "обычная работа",
        NotificationState.Busy => "окно на весь экран",
        NotificationState.FullScreen => "полноэкранная игра",
        NotificationState.Presenting => "режим презентации",
        NotificationState.QuietTime => "тихие часы",
        NotificationState.Away => "человека нет — блокировка или заставка",
        _ => "неизвестно",
    };

    private static string RawName(int raw) => raw switch
    {
        1 => "QUNS_NOT_PRESENT",
        2 => "QUNS_BUSY",
        3 => "QUNS_RUNNING_D3D_FULL_SCREEN",
        4 => "QUNS_PRESENTATION_MODE",
        5 => "QUNS_ACCEPTS_NOTIFICATIONS",
        6 => "QUNS_QUIET_TIME",
        7 => "QUNS_APP",
        _ => $"QUNS {raw}",
    };
}
