using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// What “be quiet when asked” means, decided once. The user can always switch it off.
/// </summary>
public static class QuietPolicy
{
    /// <summary>Whether the user is in a state where questions should not be put to them.</summary>
    public static bool IsQuiet(NotificationState state, bool enabled) =>
        enabled && state is NotificationState.FullScreen or NotificationState.Busy or NotificationState.Presenting or NotificationState.QuietTime or NotificationState.Away;

    /// <summary>
    /// Whether a reminder should be put aside rather than asked: quiet right now, and not
    /// one of the important ones that interrupt even then.
    /// </summary>
    public static bool ShouldHold(NotificationState state, bool enabled, bool important) =>
        IsQuiet(state, enabled) && !important;
}
