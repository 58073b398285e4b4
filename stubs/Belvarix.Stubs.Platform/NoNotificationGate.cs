// Stand-in for Win32NotificationGate (SHQueryUserNotificationState): no OS reading here, so
// IsSupported = false and the State stays Unknown; reminders are not gated.
using Belvarix.Core.Model;
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class NoNotificationGate : INotificationGate
{
    public bool IsSupported => false;

    public NotificationState State => NotificationState.Unknown;
}
