using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>What a reminder owes: the occurrence that fell due, when it fell due, and how many came due with it.</summary>
public sealed record ReminderDue(DateTimeOffset Occurrence, DateTimeOffset DueAt, int Missed);

/// <summary>The pure date math for reminders — the only logic that unit tests can reach: what comes next, what fell
/// unanswered, even the missed days a reit stands for.</summary>
public static class ReminderPlanner {
    /// <summary>How far the planner will walk a recurrence before giving up (≈ three years of daily).</summary>
    private const int MaxWalk = 1000;

    private static readonly TimeOnly DefaultTime = new(9, 0);

    /// <summary>The next occurrence to set an alarm for: the snooze if one stands, a one-shot's own instant, otherwise
    /// the newest occurrence that fell due by <paramref name="now"/> without being fired, or failing that the first
    /// one after it. Null when a recurrence has ended — a finished reminder is a note again, not an error.</summary>
    public static DateTimeOffset? Next(ReminderRule rule, ReminderState state, DateTimeOffset now, TimeZoneInfo local) {
        // A standing snooze wins over the rule itself, one-shot or recurring.
        if (state.SnoozeUntil is { } snoozed)
            return snoozed;
        // A one-shot with no instant yields null, same as an ended recurrence.
        if (!rule.IsRecurring)
            return rule.At;
        DateTimeOffset? latest = null;
        foreach (var moment in Series(rule, state, now, local)) {
            // Prefers the newest unfired past occurrence over the next future one, so a missed
            // alarm is set before the following one.
            if (moment > now)
                return latest ?? moment;
            latest = moment;
        }
        return latest;
    }

    /// <summary>What has fallen due by <paramref name="now"/>. A snooze waits alone — it answers for every occurrence
    /// it was started against — otherwise the reminder owes itself once per occurrence it has missed: that many
    /// notifications, whether each got a chance or not, so a phone asleep in a drawer through three daily seven-AMs
    /// comes back owing breakfast three times. Null when nothing is
    /// owing — today's fired, or it isn't due yet.</summary>
    public static ReminderDue? Due(ReminderRule rule, ReminderState state, DateTimeOffset now, TimeZoneInfo local) {
        if (state.SnoozeUntil is { } snoozed)
            return snoozed <= now
                ? new ReminderDue(state.LastFired ?? rule.At ?? snoozed, snoozed, state.Missed)
                : null;
        if (!rule.IsRecurring)
            return rule.At is { } at && at <= now ? new ReminderDue(at, at, 0) : null;

        DateTimeOffset? latest = null;
        // Starts at -1 so the newest due occurrence is the one owed and only the earlier ones
        // count as missed: three due gives Missed = 2.
        var missed = -1;
        foreach (var moment in Series(rule, state, now, local)) {
            if (moment > now)
                break;
            latest = moment;
            missed++;
        }
        return latest is { } due ? new ReminderDue(due, due, missed) : null;
    }

    /// <summary>What has fallen due but not yet been dealt with — <paramref name="doneThrough"/> being the newest
    /// occurrence any card here has acknowledged. So a phone back online shows what it owes on first open, but a
    /// person who put the sheet down on a snapshot showing what it was then owes nothing further for it. Only a
    /// recurring reminder with no snooze standing is looked at past what is due.</summary>
    public static ReminderDue? Hanging(
        ReminderRule rule, ReminderState state, DateTimeOffset? doneThrough, DateTimeOffset now, TimeZoneInfo local) {
        // Anything due comes first; the acknowledgement check below only covers the last firing.
        if (Due(rule, state, now, local) is { } due)
            return due;
        if (!rule.IsRecurring || state.SnoozeUntil is not null)
            return null;
        // With no acknowledgement yet, the last firing still hangs; once one reaches it, nothing
        // does.
        return state.LastFired is { } fired && (doneThrough is not { } seen || seen < fired)
            ? new ReminderDue(fired, fired, state.Missed)
            : null;
    }

    /// <summary>Every occurrence of a recurring rule in [<paramref name="from"/>, <paramref name="to"/>), in order —
    /// what the list view draws over the month it's showing. A one-shot has at most one. Walking from the previous
    /// day catches an occurrence whose own zone is already a day ahead of the range.</summary>
    public static IReadOnlyList<DateTimeOffset> Occurrences(
        ReminderRule rule, DateTimeOffset from, DateTimeOffset to, TimeZoneInfo local) {
        if (!rule.IsRecurring) {
            if (rule.At is { } at && at >= from && at < to)
                return [at];
            return [];
        }
        if (to <= from || !Recurrence.TryParse(rule.Rule, out var pattern))
            return [];

        var zone = Zone(rule.Zone, local);
        var time = rule.Time ?? DefaultTime;
        // One day back so a zone ahead of the range's start still has its first occurrence walked.
        var start = LocalDay(from, zone).AddDays(-1);
        // SkipWhile and TakeWhile rely on the series being in ascending order.
        return pattern.DaysFrom(start, rule.From ?? start)
            .Select(day => Instant(day, time, zone))
            .SkipWhile(moment => moment < from)
            .TakeWhile(moment => moment < to)
            .Take(MaxWalk)
            .ToArray();
    }

    /// <summary>A reminder's occurrences in this wall time tomorrow — what a skip moves its day to,
    /// and what "lands on tomorrow" compares against. Rides the reminder's own zone: these notes are written in the
    /// place their words name.</summary>
    public static DateTimeOffset SameTimeTomorrow(ReminderRule rule, DateTimeOffset occurrence, TimeZoneInfo local) {
        var zone = rule.IsRecurring ? Zone(rule.Zone, local) : local;
        var moment = TimeZoneInfo.ConvertTime(occurrence, zone).DateTime;
        return Instant(DateOnly.FromDateTime(moment).AddDays(1), TimeOnly.FromDateTime(moment), zone);
    }

    /// <summary>Whether telling the day off has somewhere to put it: the recurrence has an occurrence after this one
    /// up to the same wall time tomorrow. A one-shot never offers a skip.</summary>
    public static bool OffersSkip(ReminderRule rule, DateTimeOffset occurrence, TimeZoneInfo local) {
        if (!rule.IsRecurring)
            return false;
        var tomorrow = SameTimeTomorrow(rule, occurrence, local);
        // The ticks make the range exclude this occurrence and include the one exactly at
        // tomorrow's wall time.
        return Occurrences(rule, occurrence.AddTicks(1), tomorrow.AddTicks(1), local).Count > 0;
    }

    // ---- zones and instants ----

    /// <summary>The zone a rule is read in: its own, or the device's (also on a zone id the platform doesn't know).</summary>
    public static TimeZoneInfo Zone(string? id, TimeZoneInfo fallback) {
        if (string.IsNullOrEmpty(id))
            return fallback;
        try {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        } catch (TimeZoneNotFoundException) {
            return fallback;
        } catch (InvalidTimeZoneException) {
            return fallback;
        }
    }

    /// <summary>A wall time in a zone as an instant — across a spring-forward gap the first valid minute after it,
    /// across a fall-back overlap the larger of the two offsets. Always one instant.</summary>
    public static DateTimeOffset Instant(DateOnly day, TimeOnly time, TimeZoneInfo zone) {
        var wall = day.ToDateTime(time);
        // Steps minute by minute out of a spring-forward gap; a 02:30 in a one-hour gap lands on
        // 03:00.
        while (zone.IsInvalidTime(wall))
            wall = wall.AddMinutes(1);
        // In an overlap the larger offset is the earlier instant, the first of the two 01:30s.
        var offset = zone.IsAmbiguousTime(wall) ? zone.GetAmbiguousTimeOffsets(wall).Max() : zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset);
    }

    /// <summary>Every occurrence of the rule, in order, from the day it describes — firings already made passed over
    /// without being shown.</summary>
    private static IEnumerable<DateTimeOffset> Series(
        ReminderRule rule, ReminderState state, DateTimeOffset now, TimeZoneInfo local) {
        if (!Recurrence.TryParse(rule.Rule, out var pattern))
            return [];

        var zone = Zone(rule.Zone, local);
        var time = rule.Time ?? DefaultTime;
        // With no start date the series begins today in the rule's zone.
        var start = rule.From ?? LocalDay(now, zone);
        var day = start;
        // Jumps to the last fired day so the walk doesn't spend its MaxWalk budget on days long
        // fired.
        if (state.LastFired is { } fired && LocalDay(fired, zone) > day)
            day = LocalDay(fired, zone);

        // The pattern is still anchored at the original start, so intervals count from it, not
        // from the day walked from.
        return pattern.DaysFrom(day, start)
            .Select(date => Instant(date, time, zone))
            .Where(moment => state.LastFired is not { } fired || moment > fired)
            .Take(MaxWalk);
    }

    private static DateOnly LocalDay(DateTimeOffset moment, TimeZoneInfo zone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(moment, zone).DateTime);
}
