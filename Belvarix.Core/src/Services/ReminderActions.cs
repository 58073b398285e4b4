using Belvarix.Core.Model;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Services;

/// <summary>
/// What a question's buttons do, shared by every platform that puts one up.
/// </summary>
public sealed class ReminderActions(
    StickerService stickers, ReminderService reminders, IReminderLogStore log, TimeProvider? timeProvider = null)
{
    /// <summary>
    /// A clock can be passed in so the tests can control the time; otherwise the system clock is
    /// used.
    /// </summary>
    private readonly TimeProvider time = timeProvider ?? TimeProvider.System;

    /// <summary>What a sticker's reminder is about: the last fired occurrence of a recurring
    /// rule, and the one moment of a one-time one. Without a reminder there is none.</summary>
    public DateTimeOffset? Occurrence(Sticker sticker)
    {
        // A recurring rule is asked about its last fired occurrence; a one-time rule is asked
        // about its fixed moment.
        if (sticker.Payload.Reminder is not { } rule) return null;
        return rule.IsRecurring ? reminders.State(sticker).LastFired : rule.At;
    }

    public bool OffersSkip(Sticker sticker)
    {
        if (sticker.Payload.Reminder is not { } rule || Occurrence(sticker) is not { } occurrence) return false;
        return ReminderPlanner.OffersSkip(rule, occurrence, time.LocalTimeZone);
    }

    /// <summary>Put a ringing sticker aside for <paramref name="span"/>.</summary>
    public void Snooze(Guid id, TimeSpan span)
    {
        reminders.Snooze(id, span);
        Decided?.Invoke(id);
    }

    /// <summary>Put a ringing sticker aside until <paramref name="until"/>.</summary>
    public void SnoozeUntil(Guid id, DateTimeOffset until)
    {
        reminders.SnoozeUntil(id, until);
        Decided?.Invoke(id);
    }

    /// <summary>Put a ringing sticker aside until the same time on the next day that is
    /// still ahead of now.</summary>
    public void SnoozeTomorrow(Guid id)
    {
        if (stickers.Find(id) is not { Payload.Reminder: { } rule } sticker) return;
        var from = time.GetUtcNow();
        var due = ReminderPlanner.SameTimeTomorrow(rule, Occurrence(sticker) ?? from, time.LocalTimeZone);
        while (due <= from) due = ReminderPlanner.SameTimeTomorrow(rule, due, time.LocalTimeZone);
        SnoozeUntil(id, due);
    }

    /// <summary>Say “not today”: only a recurring rule has an occurrence to pass over. For
    /// anything else the press falls back to the snooze until tomorrow.</summary>
    public void Skip(Guid id)
    {
        // Only recurring rules are closed as skipped. A one-time reminder or a missing sticker
        // goes to SnoozeTomorrow, which does nothing when the sticker is gone.
        if (stickers.Find(id) is { Payload.Reminder.IsRecurring: true })
        {
            Close(id, ReminderOutcome.Skipped);
            Decided?.Invoke(id);
            return;
        }
        SnoozeTomorrow(id);
    }

    /// <summary>Say “done”: close the one occurrence being asked about, or — for a one-time
    /// reminder — remove the reminder.</summary>
    public void Done(Guid id)
    {
        Close(id, ReminderOutcome.Done);
        Decided?.Invoke(id);
    }

    /// <summary>Drop log entries older than <see cref="HistoryDepth"/>.</summary>
    public void ForgetOldHistory() => log.Prune(time.GetUtcNow() - HistoryDepth);

    /// <summary>How far back the log keeps an answer.</summary>
    public static readonly TimeSpan HistoryDepth = TimeSpan.FromDays(60);

    /// <summary>
    /// Raised after a question's answer has been acted on.
    /// </summary>
    public event Action<Guid>? Decided;

    /// <summary>Record one occurrence's resolution and let the one there was to ask about go.</summary>
    private void Close(Guid id, ReminderOutcome outcome)
    {
        // With no sticker, only the reminder state is cleared and nothing is logged.
        if (stickers.Find(id) is not { } sticker) { reminders.Clear(id); return; } // already gone
        var now = time.GetUtcNow();

        if (sticker.Payload.Reminder is { IsRecurring: true })
        {
            // A recurring rule that has never fired is logged against now.
            var occurrence = reminders.State(sticker).LastFired ?? now;
            log.Save(new ReminderLogEntry(id, occurrence, outcome, now));
            // Recording ReminderDoneThrough closes this occurrence but keeps the rule, so the
            // later occurrences still ring.
            stickers.Update(id, sticker.Payload with { ReminderDoneThrough = occurrence });
            return;
        }
        if (sticker.Payload.Reminder is { } once)
        {
            log.Save(new ReminderLogEntry(id, once.At ?? now, outcome, now));
            // A one-time reminder is removed outright; in that case no ReminderDoneThrough is set.
            stickers.Update(id, sticker.Payload with { Reminder = null });
        }
        // This runs for a one-time rule and for a sticker without a reminder, but not for the
        // recurring path, which returns early.
        reminders.Clear(id);
    }
}
