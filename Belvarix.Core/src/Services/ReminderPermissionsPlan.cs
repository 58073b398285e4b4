using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// Where the nag lives — the permissions to set up — as data, without the warning banner's card. <see
/// cref="MissingReminderPermissions"/> says what is missing; this says how much of it a person's plan needs, and in
/// which order to ask. Pendant is a plain note with no important item; a reminder without a set time fires on nothing
/// but notifications; battery only matters for a timed reminder left to WorkManager's healthy hours.
/// </summary>
public static class ReminderPermissionsPlan {
    /// <summary>
    /// The order the sheet asks in and the banner picks from; a permission left out of this array
    /// is never prompted or shown.
    /// </summary>
    private static readonly ReminderPermission[] Order = [
        ReminderPermission.Notifications, ReminderPermission.ExactAlarms,
        ReminderPermission.Battery, ReminderPermission.Important,
    ];

    /// <summary>The permissions this plan needs and this device is missing.</summary>
    public static ReminderPermission Relevant(ReminderPermission missing, bool batteryMatters, bool hasImportant) {
        // Starts from what the device lacks, so a permission already granted can never come back
        // as needed.
        var needed = missing;
        if (!batteryMatters)
            needed &= ~ReminderPermission.Battery;
        if (!hasImportant)
            needed &= ~ReminderPermission.Important;
        return needed;
    }

    /// <summary>The rows the sheet will ask for: needed, missing, and not already asked this session, in the order
    /// they are asked.</summary>
    public static IReadOnlyList<ReminderPermission> Prompts(
        ReminderPermission missing, ReminderPermission asked, bool batteryMatters, bool important) {
        var needed = Relevant(missing, batteryMatters, important);
        // Filters the fixed order rather than the flags, so the prompts come out in asking order
        // whatever bits are set.
        return Order.Where(permission => needed.HasFlag(permission) && !asked.HasFlag(permission)).ToArray();
    }

    /// <summary>The permission the banner should show, or null once every relevant one is hidden. A reminder
    /// that needs nothing — or nothing still missing — has no nag.</summary>
    public static ReminderPermission? Strip(
        ReminderPermission missing, ReminderPermission hidden, bool batteryMatters, bool hasReminders, bool hasImportant) {
        // With no reminders at all there is nothing to nag about, whatever is missing.
        if (!hasReminders)
            return null;
        var needed = Relevant(missing, batteryMatters, hasImportant);
        // Hiding only decides whether the banner shows at all; the permission shown is the first
        // needed one in order, hidden or not.
        return (needed & ~hidden) == 0 ? null : Order.First(permission => needed.HasFlag(permission));
    }
}
