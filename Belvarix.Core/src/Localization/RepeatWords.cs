using Belvarix.Core.Services;

namespace Belvarix.Core.Localization;

/// <summary>
/// Дни повтора словами.
/// </summary>
public static class RepeatWords
{
    /// <summary>Будние дни: с понедельника по пятницу.</summary>
    private static readonly DayOfWeek[] BusinessWeek =
    {
        DayOfWeek.Monday,
        DayOfWeek.Tuesday,
        DayOfWeek.Wednesday,
        DayOfWeek.Thursday,
        DayOfWeek.Friday,
    };

    /// <summary>
    /// Как повторяется напоминание: «каждый день», «будни», дни недели через запятую, день
    /// месяца или день и месяц года; null — не повторяется.
    /// </summary>
    public static string? Describe(ReminderDraft draft, Texts texts) => draft.Repeat switch
    {
        RepeatKind.EveryDay => texts.EveryDay,
        RepeatKind.Weekdays => texts.Weekdays,
        // A chosen set that is exactly Monday to Friday reads as "weekdays", all seven as "every day".
        RepeatKind.ByDays when draft.Days.SetEquals(BusinessWeek) => texts.Weekdays,
        RepeatKind.ByDays when draft.Days.Count == 7 => texts.EveryDay,
        RepeatKind.ByDays => string.Join(", ", BusinessWeek.Append(DayOfWeek.Saturday).Append(DayOfWeek.Sunday)
            .Where(draft.Days.Contains).Select(day => texts.WeekdayShort[(int)day])),
        // The 31st stands for the last day of every month.
        RepeatKind.Monthly => texts.EveryMonth + ", " + (draft.MonthDay == 31 ? texts.LastDayOfMonth : texts.DayOfMonth(draft.MonthDay)),
        RepeatKind.Yearly => texts.EveryYear + ", " + texts.DayOfMonth(draft.MonthDay) + " " + texts.MonthShort[draft.Month - 1],
        _ => null,
    };
}
