using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// A reminder as the sheet finds it — a date, a time, and a pattern carrying its days directly — with nothing
/// saved yet: the one place both platforms read a rule into inputs and write the inputs back, and where the validity
/// of a rule is tested without a view standing in the way.
/// </summary>
public sealed record ReminderDraft(
    DateOnly Date, TimeOnly Time, RepeatKind Repeat, IReadOnlySet<DayOfWeek> Days, int MonthDay, int Month,
    bool Important) {
    private static readonly DayOfWeek[] Week = [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    /// <summary>February counts the 29th: it fires only in a leap year.</summary>
    private static readonly int[] MonthLength = [31, 29, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];

    private static readonly TimeOnly DefaultTime = new(9, 0);

    /// <summary>A weekly rule counts when it keeps at least one day — an empty set is a rule that never fires.</summary>
    public bool IsComplete => Repeat != RepeatKind.ByDays || Days.Count > 0;

    /// <summary>
    /// Month is 1 to 12; anything else throws here.
    /// </summary>
    public int DaysInMonth => MonthLength[Month - 1];

    /// <summary>
    /// Whether a one-shot is already in the past — saving that fires nothing, so the sheet refuses it.
    /// </summary>
    public bool IsPast(TimeProvider clock) => Repeat == RepeatKind.None
        && ReminderPresets.At(clock, Date, Time) <= clock.GetUtcNow();

    /// <summary>Whether the rule on this form can be saved — complete, and not a one-shot already spent.</summary>
    public bool CanApply(TimeProvider clock) => IsComplete && !IsPast(clock);

    /// <summary>Keeps the day inside its month when the month is changed — November 31 falls to the 30th.</summary>
    public ReminderDraft WithMonth(int month) => this with { Month = month, MonthDay = Math.Min(MonthDay, MonthLength[month - 1]) };

    /// <summary>
    /// The form a saved rule opens as. Null is an empty rule, a one-shot tomorrow morning.
    /// </summary>
    /// <remarks>
    /// A recurring time is read as the wall time the rule was saved with. A rule that cannot be parsed opens as
    /// though unsaved, keeping only its importance, rather than guessed at. A one-shot's instant is shown in the
    /// device's zone.
    /// </remarks>
    public static ReminderDraft From(ReminderRule? rule, TimeProvider clock) {
        var today = ReminderPresets.Today(clock);
        // A fresh form: tomorrow at the preset morning, with today's weekday, day and month seeded
        // for when the repeat is switched on.
        var unsaved = new ReminderDraft(today.AddDays(1), ReminderPresets.Morning, RepeatKind.None, new HashSet<DayOfWeek> { today.DayOfWeek }, today.Day, today.Month, Important: false);
        if (rule is null)
            return unsaved;
        if (!rule.IsRecurring) {
            if (rule.At is not { } at)
                return unsaved with { Important = rule.Important };
            // The one-shot's instant is shown in the device zone, not the zone it was saved in.
            var moment = TimeZoneInfo.ConvertTime(at, clock.LocalTimeZone).DateTime;
            return unsaved with { Date = DateOnly.FromDateTime(moment), Time = TimeOnly.FromDateTime(moment), Important = rule.Important };
        }
        if (!Recurrence.TryParse(rule.Rule, out var pattern))
            return unsaved with { Important = rule.Important };

        // With no start date stored, today's date stands in for the weekday, day and month
        // fallbacks.
        var start = rule.From ?? today;
        var draft = unsaved with {
            Date = start,
            Time = rule.Time ?? DefaultTime,
            Important = rule.Important,
        };
        switch (pattern.Frequency) {
            case RecurrenceFrequency.Daily:
                return draft with { Repeat = RepeatKind.EveryDay };
            case RecurrenceFrequency.Weekly:
                // A weekly rule without days of its own falls back to the starting date's weekday.
                var days = pattern.ByDay.Count > 0 ? pattern.ByDay.ToHashSet() : [start.DayOfWeek];
                return draft with {
                    Repeat = Week[..5].ToHashSet().SetEquals(days) ? RepeatKind.Weekdays : RepeatKind.ByDays,
                    Days = days,
                };
            case RecurrenceFrequency.Monthly:
                return draft with { Repeat = RepeatKind.Monthly, MonthDay = pattern.ByMonthDay ?? start.Day };
            default:
                return draft with {
                    Repeat = RepeatKind.Yearly,
                    Month = pattern.ByMonth ?? start.Month,
                    MonthDay = pattern.ByMonthDay ?? start.Day,
                };
        }
    }

    /// <summary>
    /// The rule this form describes. A one-shot is the instant itself; a recurring rule starts today when its time
    /// is still ahead, tomorrow once it has passed, and is stored in the zone it was written in, so a later edit
    /// keeps it.
    /// </summary>
    public ReminderRule ToRule(TimeProvider clock) {
        if (Repeat == RepeatKind.None)
            return ReminderRule.Once(ReminderPresets.At(clock, Date, Time)) with { Important = Important };
        var today = ReminderPresets.Today(clock);
        // Compared as an instant now, so a time just passed starts the rule tomorrow and its first
        // occurrence is never already due.
        var first = ReminderPresets.At(clock, today, Time) <= clock.GetUtcNow() ? today.AddDays(1) : today;
        return new ReminderRule {
            Rule = Pattern().Format(),
            Time = Time,
            Zone = ReminderPresets.ZoneId(clock),
            From = first,
            Important = Important,
        };
    }

    private Recurrence Pattern() => Repeat switch {
        RepeatKind.EveryDay => Recurrence.Daily(1),
        RepeatKind.Weekdays => Recurrence.Weekdays(),
        RepeatKind.ByDays => Days.Count == 7 ? Recurrence.Daily(1) : Recurrence.Weekly(Week.Where(Days.Contains).ToArray()),
        RepeatKind.Monthly => Recurrence.Monthly(MonthDay),
        // A day past the month's length collapses to the month's last day — 29 February for the 30th.
        _ => Recurrence.Yearly(Month, Math.Min(MonthDay, DaysInMonth)),
    };
}
