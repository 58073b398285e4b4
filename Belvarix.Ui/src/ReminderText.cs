/*
 * Words a moment relative to the clock's local day, using the Localizer's current phrases and
 * formats.
 */
using Belvarix.Ui.Localization;

namespace Belvarix.Ui;

/// <summary>A moment in words relative to now: "today 10:00", "tomorrow 9:30", "March 3 18:00".</summary>
public static class ReminderText
{
    public static string When(DateTimeOffset at, TimeProvider clock)
    {
        var localizer = Localizer.Instance;
        var t = localizer.T;
        var local = TimeZoneInfo.ConvertTime(at, clock.LocalTimeZone);
        var today = clock.GetLocalNow().Date;
        var time = local.ToString("t", localizer.Formats);

        // Compares calendar dates, not hours: 23:50 to 00:10 the next day counts as 1. Other days
        // show the date, with the year only when it differs.
        return (local.Date - today).Days switch
        {
            0 => t.Today(time),
            1 => t.Tomorrow(time),
            -1 => t.Yesterday(time),
            _ => local.ToString(local.Year == today.Year ? t.DayMonthPattern : t.DayMonthYearPattern, localizer.Formats) + " " + time,
        };
    }
}
