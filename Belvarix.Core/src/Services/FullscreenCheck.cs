using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// Как понять, что активное окно взяло на себя весь монитор: только по геометрии окна и монитора.
/// </summary>
public static class FullscreenCheck
{
    // Окна оболочки рабочего стола и панели задач полноэкранными не считаются.
    private static readonly HashSet<string> ShellClasses = new(StringComparer.Ordinal)
    {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
    };

    /// <summary>
    /// Уточняет сообщённое состояние: <see cref="NotificationState.Busy"/> остаётся только тогда,
    /// когда окно на переднем плане действительно полноэкранное, иначе — <see cref="NotificationState.Accepting"/>.
    /// </summary>
    public static NotificationState Confirm(NotificationState reported, ForegroundWindow? foreground) =>
        reported == NotificationState.Busy && !IsFullscreen(foreground)
            ? NotificationState.Accepting
            : reported;

    /// <param name="window">Чужое окно и только оно; свои окна записок приложение отсекает до вызова.</param>
    public static bool IsFullscreen(ForegroundWindow? window)
    {
        // Shell windows and click-through windows never hold back notifications, however large
        // they are.
        if (window is null || ShellClasses.Contains(window.ClassName) || window.ClickThrough)
            return false;

        // Без границ монитора окно полноэкранным не считается.
        return !window.Monitor.IsEmpty && window.Bounds.Covers(window.Monitor);
    }
}
