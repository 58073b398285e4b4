namespace Belvarix.Core.Model;

/// <summary>
/// Device-local record of what a sticker's reminder has done, kept beside the synced data
/// instead of inside it. Nothing here crosses the wire and nothing takes part in last-writer-
/// wins, so any change to what a reminder means can be deployed without a migration.
/// </summary>
/// <param name="LastFired">
/// When the most recent occurrence was fired or confirmed done.
/// </param>
/// <param name="SnoozeUntil">
/// When a snoozed reminder should fire again, or null.
/// </param>
/// <param name="Missed">
/// How many occurrences this device has slept through. Worth knowing, not worth a popup.
/// </param>
public sealed record ReminderState(
	DateTimeOffset? LastFired,
	DateTimeOffset? SnoozeUntil,
	int Missed
) {
	/// <summary>
	/// Nothing fired, snoozed or missed yet.
	/// </summary>
	public static ReminderState Empty { get; } = new(null, null, 0);

	/// <summary>
	/// Folds a synced marker into this state.
	/// </summary>
	/// <param name="done">
	/// The instant repetition is anchored to.
	/// </param>
	/// <returns>
	/// This state, when the marker adds nothing; otherwise the marker beats anything older
	/// and clears any snooze and missed count, because finishing the work ends them with it.
	/// </returns>
	public ReminderState DoneThrough(DateTimeOffset? done) {
		// A marker moves the state only when it is strictly later than the last firing; an equal
		// or older marker, or a null one, leaves it as it was. Say LastFired is ten o'clock: a
		// marker at nine or ten changes nothing, while one at eleven replaces it.
		if (done is { } marker && !(LastFired is { } fired && fired >= marker)) {
			return new ReminderState(marker, null, 0);
		}
		// Returning the same instance lets callers see by reference that nothing changed.
		return this;
	}
}
