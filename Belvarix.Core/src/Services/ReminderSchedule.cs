using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>One row of the day: what, when, how it ended — and which moment.</summary>
public sealed record ScheduleItem(
    Sticker Sticker, DateTimeOffset At, DateTimeOffset Occurrence, ScheduleMark Mark);

public static class ReminderSchedule
{
    /// <summary>
    /// Everything that was or will be due in [<paramref name="from"/>,
    /// <paramref name="to"/>): scheduled occurrences stickers still hold, logged
    /// ones from the log, planned snoozes — one row per sticker and second,
    /// nothing doubled.
    /// <para>
    /// An occurrence with a logged outcome shows it as Done or Skipped; one the
    /// sticker marks as done is Done, the one still hanging is Due, and any other
    /// is Passed once its time has come and Upcoming before.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ScheduleItem> Build(
        IReadOnlyList<Sticker> stickers, ReminderService reminders,
        IReadOnlyList<ReminderLogEntry> log, DateTimeOffset from, DateTimeOffset to,
        DateTimeOffset now, TimeZoneInfo local)
    {
        // Occurrences are keyed by whole UTC seconds, so sub-second differences between the log
        // and the planner still match.
        var decided = new Dictionary<(Guid, long), ReminderOutcome>();
        foreach (var entry in log) decided[(entry.StickerId, Second(entry.Occurrence))] = entry.Outcome;
        var items = new List<(ScheduleItem Item, int Order)>();
        var covered = new HashSet<(Guid, long)>();
        var order = 0;
        foreach (var sticker in stickers)
        {
            order++;
            if (sticker.Payload.Reminder is not { } rule) continue;
            var state = reminders.State(sticker);
            var hanging = reminders.Hanging(sticker);
            // While a snooze is planned, the snoozed occurrence is the last fired one, or the
            // rule's own time for a one-off rule that keeps no LastFired; it is null when there is
            // no snooze.
            var past = state.SnoozeUntil is not null ? state.LastFired ?? rule.At : null;
            foreach (var occurrence in ReminderPlanner.Occurrences(rule, from, to, local))
            {
                // The snoozed occurrence is skipped here and shown once, at its snooze time,
                // below.
                if (Same(past, occurrence)) continue;
                var key = (sticker.Id, Second(occurrence));
                covered.Add(key);
                items.Add((new(sticker, occurrence, occurrence, Mark(key, occurrence, decided, sticker, now, hanging)), order));
            }
            // The snooze row sits at the snooze time but keeps the original occurrence, so
            // answering it targets the right moment.
            if (state.SnoozeUntil is { } snoozedUntil && snoozedUntil >= from && snoozedUntil < to
                && past is { } which)
            {
                covered.Add((sticker.Id, Second(which)));
                items.Add((new(sticker, snoozedUntil, which,
                        snoozedUntil <= now ? ScheduleMark.Due : ScheduleMark.Upcoming), order));
            }
        }
        // A sticker's order is its 1-based position, matching the pre-increment counter above so
        // log rows sort among the planner rows.
        var ordinal = new Dictionary<Guid, (Sticker, int)>();
        for (var i = 0; i < stickers.Count; i++) ordinal[stickers[i].Id] = (stickers[i], i + 1);
        foreach (var entry in log)
        {
            if (entry.Occurrence < from || entry.Occurrence >= to) continue;
            // Log entries already shown as planner or snooze rows are dropped, which keeps one row
            // per sticker and second.
            if (covered.Contains((entry.StickerId, Second(entry.Occurrence)))) continue;
            // Log entries for stickers no longer in the list are left out.
            if (!ordinal.TryGetValue(entry.StickerId, out var found)) continue;
            var mark = entry.Outcome == ReminderOutcome.Skipped ? ScheduleMark.Skipped : ScheduleMark.Done;
            items.Add((new(found.Item1, entry.Occurrence, entry.Occurrence, mark), found.Item2));
        }
        var result = new List<ScheduleItem>();
        // Rows are sorted by display time, and ties go to sticker order.
        result.AddRange(items.OrderBy(pair => pair.Item1.At).ThenBy(pair => pair.Item2).Select(pair => pair.Item1));
        return result;
    }

    private static long Second(DateTimeOffset moment) => moment.UtcTicks / TimeSpan.TicksPerSecond;

    private static bool Same(DateTimeOffset? a, DateTimeOffset b) => a is { } point && Second(point) == Second(b);

    private static ScheduleMark Mark(
        (Guid, long) key, DateTimeOffset occurrence, Dictionary<(Guid, long), ReminderOutcome> decided,
        Sticker sticker, DateTimeOffset now, ReminderDue? hanging)
    {
        // A logged outcome wins over the sticker's done marker and over a hanging occurrence.
        if (decided.TryGetValue(key, out var outcome))
            return outcome == ReminderOutcome.Skipped ? ScheduleMark.Skipped : ScheduleMark.Done;
        if (Same(sticker.Payload.ReminderDoneThrough, occurrence)) return ScheduleMark.Done;
        if (Same(hanging?.Occurrence, occurrence)) return ScheduleMark.Due;
        // An occurrence exactly at now counts as Passed.
        return occurrence <= now ? ScheduleMark.Passed : ScheduleMark.Upcoming;
    }

    /// <summary>
    /// The next <paramref name="count"/> points in time across all stickers,
    /// ordered by time and then by the stickers' order.
    /// </summary>
    public static IReadOnlyList<(Sticker Sticker, DateTimeOffset At)> Upcoming(
        IReadOnlyList<Sticker> stickers, ReminderService reminders, DateTimeOffset now, int count)
    {
        var all = new List<(Sticker, DateTimeOffset, int)>();
        for (var i = 0; i < stickers.Count; i++)
            if (reminders.Next(stickers[i]) is { } at && at > now) all.Add((stickers[i], at, i));
        var result = new List<(Sticker, DateTimeOffset)>();
        result.AddRange(all.OrderBy(item => item.Item2).ThenBy(item => item.Item3).Take(count)
            .Select(item => (item.Item1, item.Item2)));
        return result;
    }
}
