using Belvarix.Core.Model;

namespace Belvarix.Ui.Platform;

/// <summary>
/// The reminder priority channel: Focus Assist on Windows,
/// Do Not Disturb on macOS, DnD on GNOME/KDE.
/// </summary>
public interface INotificationGate
{
    /// <summary>
    /// When false, State carries no OS reading and should not gate reminders.
    /// </summary>
    bool IsSupported { get; }
    NotificationState State { get; }
}
