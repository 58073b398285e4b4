namespace Belvarix.Core.Services;

/// <summary>
/// Named points in time Belvarix offers before the person asks — "this evening"
/// is a choice, not a command. Pure clock arithmetic in the clock's local zone.
/// </summary>
public static class ReminderPresets
{
    /// <summary>
    /// Evening and Morning are wall-clock times in the clock's local zone; At turns them into an
    /// offset moment for a given date.
    /// </summary>
    public static readonly TimeOnly Evening = new(18, 0);
    public static readonly TimeOnly Morning = new(9, 0);

    /// <summary>One hour from now.</summary>
    public static DateTimeOffset InHour(TimeProvider clock) =>
        clock.GetUtcNow().AddHours(1);

    /// <summary>Today at the evening hour, when that still lies ahead.</summary>
    public static DateTimeOffset? ThisEvening(TimeProvider clock) =>
        At(clock, Today(clock), Evening) is var moment && moment > clock.GetUtcNow() ? moment : null;

    /// <summary>Tomorrow at the morning hour.</summary>
    public static DateTimeOffset TomorrowMorning(TimeProvider clock) =>
        At(clock, Today(clock).AddDays(1), Morning);

    /// <summary>
    /// Where a new reminder begins in the editor. For today: this evening while it
    /// lies ahead, otherwise the next full hour, and tomorrow morning in the last
    /// hour of the day. By time: this evening, else tomorrow morning. Otherwise
    /// tomorrow morning.
    /// </summary>
    public static DateTimeOffset DefaultMoment(TimeProvider clock, Model.NewReminderDateMode mode)
    {
        switch (mode)
        {
            case Model.NewReminderDateMode.SmartToday:
                if (ThisEvening(clock) is { } evening) return evening;
                // The hour must be read in the local zone, since the UTC hour would put the next
                // full hour in the wrong place.
                var now = TimeZoneInfo.ConvertTime(clock.GetUtcNow(), clock.LocalTimeZone);
                // At 23:xx, now.Hour + 1 would be 24, which TimeOnly rejects, so the last hour of
                // the day falls through to tomorrow morning.
                return now.Hour < 23
                    ? At(clock, Today(clock), new TimeOnly(now.Hour + 1, 0))
                    : TomorrowMorning(clock);
            // Unlike Today, this mode never offers the next full hour, only the evening or the
            // morning.
            case Model.NewReminderDateMode.ByHour:
                return ThisEvening(clock) ?? TomorrowMorning(clock);
            default: return TomorrowMorning(clock);
        }
    }

    /// <summary>Seven days ahead at the morning hour.</summary>
    public static DateTimeOffset NextWeek(TimeProvider clock) =>
        At(clock, Today(clock).AddDays(7), Morning);

    /// <summary>
    /// The date is taken from local wall time, so shortly after midnight local time it is already
    /// the next day even while the UTC date lags behind.
    /// </summary>
    public static DateOnly Today(TimeProvider clock) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), clock.LocalTimeZone).DateTime);

    /// <summary>
    /// The zone's IANA name as RFC 5545 expects it; a Windows id is converted
    /// where a mapping exists, otherwise returned as it is.
    /// </summary>
    public static string ZoneId(TimeProvider clock)
    {
        // On Windows the zone usually carries a Windows id, and RFC 5545 consumers expect the IANA
        // form.
        var zone = clock.LocalTimeZone;
        return zone.HasIanaId
            ? zone.Id
            : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
    }

    public static DateTimeOffset At(TimeProvider clock, DateOnly date, TimeOnly time)
    {
        // The kind is Unspecified so GetUtcOffset reads the value as local wall time; for example,
        // 18:00 in a +02:00 zone becomes 16:00 UTC.
        var local = date.ToDateTime(time, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, clock.LocalTimeZone.GetUtcOffset(local));
    }
}
