using System.Globalization;
using System.Text;

namespace Belvarix.Core.Model;

/// <summary>
/// A recurring date pattern: daily, weekly, monthly or yearly, each possibly
/// narrowed by an interval and the day restrictions of its frequency. Recurrence
/// speaks calendar dates only; the time of day travels with the sticker.
/// https://icalendar.org/iCalendar-RFC-5545/3-3-10-recurrence-rule.html
/// </summary>
public sealed record Recurrence
{
    /// <summary>
    /// Monday-first order matches Codes index for index, and ByDay sorting and week offsets depend
    /// on it.
    /// </summary>
    private static readonly DayOfWeek[] Week =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
        DayOfWeek.Saturday, DayOfWeek.Sunday
    ];

    /// <summary>
    /// Codes must keep the same order as Week, because lookups map between the two arrays by index.
    /// </summary>
    private static readonly string[] Codes = ["MO", "TU", "WE", "TH", "FR", "SA", "SU"];

    /// <summary>
    /// The granularity of the pattern.
    /// </summary>
    public required RecurrenceFrequency Frequency { get; init; }

    /// <summary>
    /// Keep every Nth period; 1 keeps them all.
    /// </summary>
    public int Interval { get; init; } = 1;

    /// <summary>
    /// Weekdays a weekly recurrence keeps; empty falls back to the anchor's weekday.
    /// </summary>
    public IReadOnlyList<DayOfWeek> ByDay { get; init; } = [];

    /// <summary>
    /// The month a yearly recurrence keeps, 1 through 12.
    /// </summary>
    public int? ByMonth { get; init; }

    /// <summary>
    /// The day of month a monthly recurrence keeps, 1 through 31; a yearly
    /// recurrence reads its month and day from here and ByMonth, falling back to
    /// the anchor. A month that lacks the day keeps its own last day.
    /// </summary>
    public int? ByMonthDay { get; init; }

    /// <summary>
    /// A recurrence every day.
    /// </summary>
    public static Recurrence Daily(int interval = 1) =>
        new() { Frequency = RecurrenceFrequency.Daily, Interval = interval };

    /// <summary>
    /// A weekly recurrence on the given weekdays; an empty day list falls back to
    /// the anchor's weekday.
    /// </summary>
    public static Recurrence Weekly(IReadOnlyList<DayOfWeek> days, int interval = 1) =>
        new() { Frequency = RecurrenceFrequency.Weekly, Interval = interval, ByDay = days };

    /// <summary>
    /// A weekly recurrence on Monday through Friday.
    /// </summary>
    public static Recurrence Weekdays() => Weekly(Week[..5]);

    /// <summary>
    /// A monthly recurrence, keeping the given day of month or the anchor's day.
    /// </summary>
    public static Recurrence Monthly(int? day = null) =>
        new() { Frequency = RecurrenceFrequency.Monthly, ByMonthDay = day };

    /// <summary>
    /// A yearly recurrence, keeping the given month and day or the anchor's.
    /// </summary>
    public static Recurrence Yearly(int? month = null, int? day = null) =>
        new() { Frequency = RecurrenceFrequency.Yearly, ByMonth = month, ByMonthDay = day };

    /// <summary>
    /// Parses the body of an RRULE line, the frequency with its interval and day
    /// restrictions, case-insensitively. False for malformed or duplicated clauses,
    /// an unsupported frequency, or a part the frequency cannot hold.
    /// </summary>
    public static bool TryParse(string? text, out Recurrence? recurrence)
    {
        recurrence = null;
        if (String.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        RecurrenceFrequency? frequency = null;
        var interval = 1;
        List<DayOfWeek>? byDay = null;
        int? byMonth = null, byMonthDay = null;
        // Clause names are uppercased before this check, so "freq" and "FREQ" count as the same
        // clause.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var clause in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // A clause with no '=' or with more than one '=' is rejected.
            var pair = clause.Split('=');
            if (pair.Length != 2)
            {
                return false;
            }
            var name = pair[0].Trim().ToUpperInvariant();
            var value = pair[1].Trim().ToUpperInvariant();
            if (!seen.Add(name))
            {
                return false;
            }
            switch (name)
            {
                case "FREQ" when value is "DAILY":
                    frequency = RecurrenceFrequency.Daily;
                    break;
                case "FREQ" when value is "WEEKLY":
                    frequency = RecurrenceFrequency.Weekly;
                    break;
                case "FREQ" when value is "MONTHLY":
                    frequency = RecurrenceFrequency.Monthly;
                    break;
                case "FREQ" when value is "YEARLY":
                    frequency = RecurrenceFrequency.Yearly;
                    break;
                case "FREQ":
                    return false;
                case "INTERVAL" when
                    !Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out interval) ||
                    interval is < 1 or > 365:
                    return false;
                case "INTERVAL":
                    break;
                case "BYDAY":
                    // Repeated weekday codes and an empty list are both rejected, so a parsed
                    // ByDay never holds the same day twice.
                    byDay = [];
                    foreach (var code in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var index = Array.IndexOf(Codes, code);
                        if (index < 0 || byDay.Contains(Week[index]))
                        {
                            return false;
                        }
                        byDay.Add(Week[index]);
                    }
                    if (byDay.Count == 0)
                    {
                        return false;
                    }
                    break;
                case "BYMONTH":
                    if (!Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var month) ||
                        month is < 1 or > 12)
                    {
                        return false;
                    }
                    byMonth = month;
                    break;
                case "BYMONTHDAY":
                    if (!Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var day) ||
                        day is < 1 or > 31)
                    {
                        return false;
                    }
                    byMonthDay = day;
                    break;
                default:
                    return false;
            }
        }
        // Each restriction is allowed only with the frequencies that read it: BYDAY only with
        // weekly, BYMONTH only with yearly, BYMONTHDAY only with monthly or yearly.
        if (frequency is null ||
            (byDay is not null && frequency != RecurrenceFrequency.Weekly) ||
            (byMonth is not null && frequency != RecurrenceFrequency.Yearly) ||
            (byMonthDay is not null && frequency is not (RecurrenceFrequency.Monthly or RecurrenceFrequency.Yearly)))
        {
            return false;
        }
        recurrence = new Recurrence
        {
            Frequency = frequency.Value,
            Interval = interval,
            ByDay = byDay?.OrderBy(d => Array.IndexOf(Week, d)).ToList() ?? [],
            ByMonth = byMonth,
            ByMonthDay = byMonthDay
        };
        return true;
    }

    /// <summary>
    /// Formats the body of an RRULE line.
    /// </summary>
    public string Format()
    {
        var text = new StringBuilder("FREQ=");
        // The enum names turn into the RRULE FREQ values once uppercased.
        text.Append(Frequency.ToString().ToUpperInvariant());
        // An interval of 1 is left out, the RRULE default, so TryParse reads it back as 1.
        if (Interval != 1)
        {
            text.Append(";INTERVAL=").Append(Interval.ToString(CultureInfo.InvariantCulture));
        }
        if (ByMonth is { } month)
        {
            text.Append(";BYMONTH=").Append(month.ToString(CultureInfo.InvariantCulture));
        }
        if (ByDay.Count > 0)
        {
            text.Append(";BYDAY=")
                .Append(String.Join(',', ByDay.Select(d => Codes[Array.IndexOf(Week, d)])));
        }
        if (ByMonthDay is { } day)
        {
            text.Append(";BYMONTHDAY=").Append(day.ToString(CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    /// <summary>
    /// The pattern's days in order from the given day, day numbers counted from the
    /// anchor and restricted to the day restrictions; a pattern always has a next
    /// day. A from before the anchor clamps to the anchor.
    /// </summary>
    public IEnumerable<DateOnly> DaysFrom(DateOnly from, DateOnly anchor)
    {
        // Counting goes from the anchor, so no day before the anchor is ever produced.
        if (from < anchor)
        {
            from = anchor;
        }
        return Frequency switch
        {
            RecurrenceFrequency.Daily => DailyDays(from, anchor),
            RecurrenceFrequency.Weekly => WeeklyDays(from, anchor),
            RecurrenceFrequency.Monthly => MonthlyDays(from, anchor),
            _ => YearlyDays(from, anchor)
        };
    }

    /// <summary>
    /// Whether two recurrences keep the same frequency, interval and day
    /// restrictions.
    /// </summary>
    public bool Equals(Recurrence? other) =>
        other is not null &&
        Frequency == other.Frequency &&
        Interval == other.Interval &&
        ByMonth == other.ByMonth &&
        ByMonthDay == other.ByMonthDay &&
        ByDay.SequenceEqual(other.ByDay);

    /// <summary>
    /// A hash code for the recurrence.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Frequency, Interval, ByMonth, ByMonthDay, ByDay.Count);

    /// <summary>
    /// Every Nth day from the anchor's day.
    /// </summary>
    private IEnumerable<DateOnly> DailyDays(DateOnly from, DateOnly anchor)
    {
        var skip = from.DayNumber - anchor.DayNumber;
        // Rounds the day offset up to a multiple of Interval so the first day is on the anchor's
        // grid and not before from: with Interval 3 and from 4 days after the anchor, (4+2)/3*3 =
        // 6, so the first day is anchor+6.
        var day = anchor.AddDays((skip + Interval - 1) / Interval * Interval);
        while (true)
        {
            yield return day;
            day = day.AddDays(Interval);
        }
    }

    /// <summary>
    /// The kept weekdays of each Nth week counted from the anchor's; weeks start
    /// on Monday, the RFC 5545 default.
    /// </summary>
    private IEnumerable<DateOnly> WeeklyDays(DateOnly from, DateOnly anchor)
    {
        // A pattern with no chosen weekdays keeps only the anchor's weekday.
        IReadOnlyList<DayOfWeek> days = ByDay.Count == 0 ? [anchor.DayOfWeek] : ByDay;
        var anchorWeek = StartOfWeek(anchor);
        var skip = (StartOfWeek(from).DayNumber - anchorWeek.DayNumber) / 7;
        // Rounds down to a multiple of Interval weeks, so the starting week may lie before from's
        // week; the day >= from check below drops its earlier days. With Interval 2 and from three
        // weeks after the anchor week, 3/2*2 = 2 starts two weeks on.
        var week = anchorWeek.AddDays(skip / Interval * Interval * 7);
        while (true)
        {
            // Days go in Monday-first order so each week is produced in date order, whatever order
            // ByDay holds.
            foreach (var weekday in days.OrderBy(d => Array.IndexOf(Week, d)))
            {
                var day = week.AddDays(Array.IndexOf(Week, weekday));
                if (day >= from)
                {
                    yield return day;
                }
            }
            week = week.AddDays(Interval * 7);
        }
    }

    /// <summary>
    /// The day of month of each Nth month counted from the anchor's; a month that
    /// lacks the day keeps its own last day.
    /// </summary>
    private IEnumerable<DateOnly> MonthlyDays(DateOnly from, DateOnly anchor)
    {
        var number = ByMonthDay ?? anchor.Day;
        var skip = (from.Year - anchor.Year) * 12 + from.Month - anchor.Month;
        // Rounds down so the month holding from is never skipped; Math.Max keeps the count at zero
        // or above.
        var month = Math.Max(0, skip / Interval * Interval);
        while (true)
        {
            // Counting months from the anchor, never from the last produced day, keeps a clamped
            // day from sticking: a day 31 pattern gives Jan 31, Feb 28, then Mar 31 again.
            var first = anchor.AddMonths(month);
            var length = DateTime.DaysInMonth(first.Year, first.Month);
            // Clamps to the month's length, so day 31 lands on Apr 30 and day 30 lands on Feb 28
            // or 29.
            var day = new DateOnly(first.Year, first.Month, Math.Min(number, length));
            if (day >= from)
            {
                yield return day;
            }
            month += Interval;
        }
    }

    /// <summary>
    /// The month and day of each Nth year counted from the anchor's; a year that
    /// lacks the day keeps its own last day.
    /// </summary>
    private IEnumerable<DateOnly> YearlyDays(DateOnly from, DateOnly anchor)
    {
        var month = ByMonth ?? anchor.Month;
        var number = ByMonthDay ?? anchor.Day;
        var skip = from.Year - anchor.Year;
        var year = Math.Max(0, skip / Interval * Interval);
        while (true)
        {
            var actual = anchor.Year + year;
            // The day is taken from the month's length in each year, so Feb 29 falls back to Feb
            // 28 in common years and comes back in leap years.
            var length = DateTime.DaysInMonth(actual, month);
            var day = new DateOnly(actual, month, Math.Min(number, length));
            // The anchor's own year can produce a day before the anchor or before from; those days
            // are passed over.
            if (day >= from)
            {
                yield return day;
            }
            year += Interval;
        }
    }

    /// <summary>
    /// The Monday of the week holding the given day.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
}
