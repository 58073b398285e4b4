using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// Watches every sticker for a different reminder rule and, when one was edited
/// or removed, clears the reminder state kept for the old rule, so snoozes and
/// fired occurrences of the previous wording do not carry over to the new one.
/// </summary>
public sealed class ReminderRuleWatch
{
    private readonly StickerService _stickers;
    private readonly ReminderService _reminders;
    private readonly Dictionary<Guid, ReminderRule> _rules = [];

    /// <summary>
    /// Rebuild runs before the handlers are attached, so the first edit already has the old rule to
    /// compare with.
    /// </summary>
    public ReminderRuleWatch(StickerService stickers, ReminderService reminders)
    {
        _stickers = stickers;
        _reminders = reminders;
        Rebuild();
        stickers.Created += (_, sticker) => OnChanged(sticker);
        stickers.Updated += (_, sticker) => OnChanged(sticker);
        // Removal only forgets the rule; the kept reminder state is not cleared here.
        stickers.Removed += (_, id) => _rules.Remove(id);
        // A reorder may come without per-sticker events, so the whole map is read again from the
        // current snapshot.
        stickers.Reordered += (_, _) => Rebuild();
    }

    private void OnChanged(Sticker sticker)
    {
        var id = sticker.Id;
        var rule = sticker.Payload.Reminder;
        var had = _rules.TryGetValue(id, out var previous);
        // Nothing happens when no rule existed and none was added, or when the rule is equal to
        // the old one, so a text edit keeps snoozes.
        if (!had && rule is null || had && rule == previous) return;
        if (rule is null) _rules.Remove(id); else _rules[id] = rule;
        // State is cleared only when an old rule existed; a newly added rule has no stale state.
        if (had) _reminders.Clear(id);
    }

    private void Rebuild()
    {
        _rules.Clear();
        foreach (var sticker in _stickers.Snapshot())
            if (sticker.Payload.Reminder is { } rule) _rules[sticker.Id] = rule;
    }
}
