namespace Belvarix.Core.Model;

/// <summary>
/// The user's content for one sticker.
/// </summary>
/// <param name="Title">
/// Optional label shown on the wall, shown instead of the text's first line.
/// </param>
/// <param name="Text">
/// The sticker body, in the Markdown subset.
/// </param>
/// <param name="Color">
/// The paper colour the user chose. Unknown on the wire maps to <see cref="StickerColor.Default"/>.
/// </param>
/// <param name="Order">
/// Position on the desktop page only, kept for migration and
/// for sorting the wall by the free layout. New stickers land after the content.
/// </param>
/// <param name="Page">
/// This sticker's desktop page. Two pages with equal orders is not an ambiguity:
/// the comparison is <c>(Page, Order)</c>, page first by definition.
/// </param>
/// <param name="PhoneOrder">
/// Position in the phone's reading order, kept apart from <paramref name="Order"/>
/// because the two are never the same thing. Null until the phone files it.
/// </param>
/// <param name="Tags">
/// User labels. The wire order is the pill order.
/// </param>
/// <param name="Reminder">
/// The schedule that gives this sticker its clock mark, or null for none.
/// </param>
/// <param name="Created">
/// When the sticker was written, for reminders that repeat from when they
/// were set instead of from tomorrow. Null means "since always", which is
/// what reminders made before this field existed keep.
/// </param>
/// <param name="ReminderDoneThrough">
/// The instant a repeating reminder counts as confirmed done through. Rolling its
/// occurrence forward races the other device with this timestamp, and
/// last-writer-wins forgives the rolling because every roll carries a later one.
/// Lives on the rule for what it measures; the pill's "repeat done" verb and
/// the popup's confirmation both write it.
/// </param>
public sealed record StickerPayload {
	/// <summary>
	/// The sticker with nothing on it.
	/// </summary>
	public static StickerPayload Empty { get; } = new();

	/// <summary>
	/// Creates an empty payload.
	/// </summary>
	public StickerPayload() {
		// The parameterless constructor fills every reference property, so Equals and GetHashCode
		// can read Title, Text and Tags without null checks on an empty payload.
		Title = string.Empty;
		// Text starts empty rather than null, which keeps the display title's fallback to the
		// first line working on a fresh sticker.
		Text = string.Empty;
		// Tags must never be null, since Equals calls SequenceEqual on it and the hash reads its
		// Count. A payload built with init must keep that rule too, because the object initializer
		// can overwrite this default. Tag order matters to Equals: the lists a, b and b, a make
		// two payloads unequal. The hash takes only the tag count and leaves out
		// ReminderDoneThrough. Payloads equal by Equals still share a hash, and payloads differing
		// only in tag contents or the done-through instant collide without being equal. Order and
		// PhoneOrder are compared with double Equals, so NaN equals NaN here, unlike the ==
		// operator.
		Tags = Array.Empty<string>();
	}

	/// <summary>
	/// The optional label shown on the wall.
	/// </summary>
	public string Title { get; init; }

	/// <summary>
	/// The sticker body in the Markdown subset.
	/// </summary>
	public string Text { get; init; }

	/// <summary>
	/// The paper colour.
	/// </summary>
	public StickerColor Color { get; init; }

	/// <summary>
	/// Position on the desktop page.
	/// </summary>
	public double Order { get; init; }

	/// <summary>
	/// Which desktop page the sticker sits on.
	/// </summary>
	public int Page { get; init; }

	/// <summary>
	/// Position in the phone's reading order.
	/// </summary>
	public double? PhoneOrder { get; init; }

	/// <summary>
	/// The user's labels.
	/// </summary>
	public IReadOnlyList<string> Tags { get; init; }

	/// <summary>
	/// The clock-mark schedule, or null for none.
	/// </summary>
	public ReminderRule? Reminder { get; init; }

	/// <summary>
	/// When the sticker was written.
	/// </summary>
	public DateTimeOffset? Created { get; init; }

	/// <summary>
	/// What a repeating reminder counts as done through, set from the pill
	/// or the popup.
	/// </summary>
	public DateTimeOffset? ReminderDoneThrough { get; init; }

	/// <summary>
	/// Tests whether two payloads say the same thing, including which tags they carry and in what order.
	/// </summary>
	/// <remarks>
	/// The record's own equality would compare the tags by reference, so two payloads with the same
	/// tags in separate lists would count as different.
	/// </remarks>
	public bool Equals(StickerPayload? other) =>
		other is not null
		&& Title == other.Title
		&& Text == other.Text
		&& Color == other.Color
		&& Order.Equals(other.Order)
		&& Page == other.Page
		&& PhoneOrder.Equals(other.PhoneOrder)
		&& Tags.SequenceEqual(other.Tags)
		&& Reminder == other.Reminder
		&& Created == other.Created
		&& ReminderDoneThrough == other.ReminderDoneThrough;

	/// <inheritdoc />
	public override int GetHashCode() => HashCode.Combine(
		Title, Text, Color, Order, Page, PhoneOrder, Tags.Count,
		HashCode.Combine(Reminder, Created)
	);
}
