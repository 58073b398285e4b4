using System.Text.Json.Serialization;

namespace Belvarix.Core.Model;

/// <summary>
/// When a sticker should remind you: one moment, or a recurring date pattern
/// with a time of day, optionally bounded from a day on.
/// </summary>
public sealed record ReminderRule
{
    /// <summary>
    /// The moment of a one-shot reminder in UTC; null when the sticker recurs or
    /// asks for no reminder.
    /// </summary>
    public DateTimeOffset? At { get; init; }

    /// <summary>
    /// The recurring date pattern, RRULE without the RRULE prefix; null for a
    /// one-shot rule or no reminder. https://icalendar.org/iCalendar-RFC-5545/3-8-5-3-recurrence-rule.html
    /// </summary>
    public string? Rule { get; init; }

    /// <summary>
    /// The time of day a recurring sticker reminds at; null for a one-shot rule or
    /// no reminder.
    /// </summary>
    public TimeOnly? Time { get; init; }

    /// <summary>
    /// The IANA time zone the recurring pattern counts days in; null counts them
    /// in UTC. https://www.iana.org/time-zones
    /// </summary>
    public string? Zone { get; init; }

    /// <summary>
    /// The first day a recurring sticker's pattern may produce, counted in
    /// <see cref="Zone"/>; null means no lower bound.
    /// </summary>
    public DateOnly? From { get; init; }

    /// <summary>
    /// Whether notifications break through focus and do-not-disturb where the
    /// platform allows.
    /// </summary>
    public bool Important { get; init; }

    /// <summary>
    /// Whether the rule has a recurring pattern.
    /// </summary>
    [JsonIgnore]
    public bool IsRecurring => !String.IsNullOrEmpty(Rule);

    /// <summary>
    /// A one-shot reminder at the given moment, normalized to UTC.
    /// </summary>
    public static ReminderRule Once(DateTimeOffset moment) => new() { At = moment.ToUniversalTime() };
}
