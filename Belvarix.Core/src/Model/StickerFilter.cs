namespace Belvarix.Core.Model;

/// <summary>
/// Which stickers the wall is showing.
/// </summary>
/// <param name="Tags">
/// Show only stickers carrying every one of these.
/// </param>
/// <param name="Colors">
/// Show only stickers of one of these colours, empty for all colours.
/// </param>
public sealed record StickerFilter(IReadOnlyList<string> Tags, IReadOnlyList<StickerColor> Colors) {
	/// <summary>
	/// Shows everything.
	/// </summary>
	public static StickerFilter Empty { get; } = new([], []);

	/// <summary>
	/// Show only stickers that carry a reminder.
	/// </summary>
	public bool WithReminder { get; init; }

	/// <summary>
	/// Whether the wall is narrowed at all, also the reason to show an escape from the narrowing.
	/// </summary>
	public bool IsActive => Tags.Count > 0 || Colors.Count > 0 || WithReminder;

	/// <summary>
	/// Tests whether a sticker passes the filter.
	/// </summary>
	/// <param name="sticker">
	/// The sticker under consideration.
	/// </param>
	/// <returns>
	/// Whether the sticker's colour is among the chosen ones, it carries every chosen tag
	/// and, when asked for, a reminder.
	/// </returns>
	public bool Matches(Sticker sticker) =>
		(Colors.Count == 0 || Colors.Contains(sticker.Payload.Color))
		&& Tags.All(tag =>
			sticker.Payload.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)
		)
		&& (
			!WithReminder
			|| sticker.Payload.Reminder != null
		);

	/// <summary>
	/// Toggles one tag in or out of the selection, staying within the distinct-names rule.
	/// </summary>
	/// <remarks>
	/// The tag is compared the way the rest of the program treats tags, so Fettered matches fettered.
	/// </remarks>
	public StickerFilter Toggle(string tag) => Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
		? this with { Tags = [.. Tags.Where(t => !string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))] }
		: this with { Tags = [.. Tags, tag] };

	/// <summary>
	/// Toggles one colour in or out of the selection.
	/// </summary>
	public StickerFilter Toggle(StickerColor color) => Colors.Contains(color)
		? this with { Colors = [.. Colors.Where(c => c != color)] }
		: this with { Colors = [.. Colors, color] };

	/// <summary>
	/// Whether a tag chip is part of the selection.
	/// </summary>
	public bool Has(string tag) =>
		Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Whether a colour chip is part of the selection.
	/// </summary>
	public bool Has(StickerColor color) => Colors.Contains(color);
}
