using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// Which of the current stickers' reminders are due, which are hanging, and when the first
/// still to come is — the arithmetic the alarm notices act on, lifted out of them.
/// </summary>
public static class ReminderAlarmPlan
{
    /// <summary>The stickers whose reminder is due now, with the occurrence each answers.
    /// The whole collection, every page: a reminder must be able to ring while its sticker
    /// is out of sight.</summary>
    public static IReadOnlyList<(Sticker Sticker, ReminderDue Due)> Due(
        StickerService stickers, ReminderService reminders) =>
        [.. stickers.Snapshot()
            .Select(sticker => (sticker, due: reminders.Due(sticker)))
            .Where(pair => pair.due is not null)
            .Select(pair => (pair.sticker, pair.due!))];

    /// <summary>The reminders that are hanging, oldest occurrence first.</summary>
    public static IReadOnlyList<(Sticker Sticker, ReminderDue Due)> Hanging(
        StickerService stickers, ReminderService reminders) =>
        [.. stickers.Snapshot()
            .Select(sticker => (sticker, hanging: reminders.Hanging(sticker)))
            .Where(pair => pair.hanging is not null)
            .Select(pair => (pair.sticker, hanging: pair.hanging!))
            .OrderBy(pair => pair.hanging.Occurrence)];

    /// <summary>The earliest moment anything comes due after
    /// <paramref name="now"/>, or <c>null</c> when nothing does.</summary>
    public static DateTimeOffset? NextWake(StickerService stickers, ReminderService reminders, DateTimeOffset now)
    {
        DateTimeOffset? earliest = null;
        foreach (var sticker in stickers.Snapshot())
        {
            // Occurrences at or before now are left out, since Due already handles those; a
            // reminder that is due right now does not pull the wake time back.
            if (reminders.Next(sticker) is not { } occurrence || occurrence <= now) continue;
            // The earliest occurrence is kept; when no sticker has a later occurrence, the result
            // stays null.
            if (earliest is null || occurrence < earliest) earliest = occurrence;
        }
        return earliest;
    }
}
