using Belvarix.Core.Model;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Services;

/// <summary>
/// What the person has done with reminders — snoozes — and what has fired
/// before. Keeping it separate from the sticker means pinning a sticker or
/// editing its text never buries a planned reminder under transient state.
/// </summary>
public sealed class ReminderService
{
    private IReminderStateStore _store;
    private readonly TimeProvider _time;
    private readonly Dictionary<Guid, ReminderState> _states;

    public ReminderService(IReminderStateStore store, TimeProvider? timeProvider = null)
    {
        _store = store;
        _time = timeProvider ?? TimeProvider.System;
        _states = [];
    }

    public void Load(IEnumerable<Sticker> stickers)
    {
        // Only stickers that still have a rule keep state; stored entries for the others are
        // ignored and pruned.
        var alive = stickers.Where(s => s.Payload.Reminder is not null).Select(s => s.Id).ToHashSet();
        _states.Clear();
        foreach (var (id, state) in _store.LoadAll())
            if (alive.Contains(id)) _states[id] = state;
        // The store is pruned after the read, so orphaned entries from deleted stickers or removed
        // rules do not pile up.
        _store.Prune(alive);
    }

    public ReminderState State(Guid id) => _states.GetValueOrDefault(id, ReminderState.Empty);

    /// <summary>The stored state, read together with the occurrence the sticker marks as done.</summary>
    public ReminderState State(Sticker sticker) => State(sticker.Id).DoneThrough(sticker.Payload.ReminderDoneThrough);

    /// <summary>
    /// The occurrence of this sticker's reminder that should fire now, or null
    /// when it has no reminder or nothing is due.
    /// </summary>
    public ReminderDue? Due(Sticker sticker)
    {
        if (sticker.Payload.Reminder is not { } rule) return null;
        return ReminderPlanner.Due(rule, State(sticker), _time.GetUtcNow(), _time.LocalTimeZone);
    }

    /// <summary>What is waiting for the user's answer.</summary>
    public ReminderDue? Hanging(Sticker sticker)
    {
        if (sticker.Payload.Reminder is not { } rule) return null;
        return ReminderPlanner.Hanging(
            rule, State(sticker), sticker.Payload.ReminderDoneThrough, _time.GetUtcNow(), _time.LocalTimeZone);
    }

    public DateTimeOffset? Next(Sticker sticker)
    {
        if (sticker.Payload.Reminder is not { } rule) return null;
        return ReminderPlanner.Next(rule, State(sticker), _time.GetUtcNow(), _time.LocalTimeZone);
    }

    public void Snooze(Guid id, TimeSpan span) => SnoozeUntil(id, _time.GetUtcNow() + span);

    /// <summary>
    /// The moment is stored in UTC, so equality and persistence do not depend on the caller's
    /// offset.
    /// </summary>
    public void SnoozeUntil(Guid id, DateTimeOffset until) =>
        Save(id, State(id) with { SnoozeUntil = until.ToUniversalTime() });

    /// <summary>Recurring rules record the fired occurrence and end any snooze; one-off rules keep no state.</summary>
    public void MarkFired(Guid id, ReminderRule rule, ReminderDue due)
    {
        // One-off rules return early, so firing them never ends a snooze.
        if (!rule.IsRecurring) return;
        // Firing replaces any snooze, so an old snooze cannot bring back an occurrence that has
        // already fired.
        Save(id, State(id) with { LastFired = due.Occurrence, SnoozeUntil = null, Missed = due.Missed });
    }

    public void Clear(Guid id)
    {
        // The store is touched only when state was held in memory, so clearing an unknown id is a
        // no-op.
        if (_states.Remove(id)) _store.Delete(id);
    }

    private void Save(Guid id, ReminderState state)
    {
        // Memory is updated first, so a store failure propagates only after readers already see
        // the new state.
        _states[id] = state;
        _store.Save(id, state);
    }
}
