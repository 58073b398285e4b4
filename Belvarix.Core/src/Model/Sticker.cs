namespace Belvarix.Core.Model;

/// <summary>
/// A sticker on the wall: stable identity plus the last-writer-wins envelope.
/// </summary>
/// <param name="Id">
/// Stable identity, used for sync matching and for open windows.
/// </param>
/// <param name="UpdatedAt">
/// When this version was written, for last-writer-wins.
/// </param>
/// <param name="Deleted">
/// Whether this is a tombstone rather than a live sticker.
/// </param>
/// <param name="Payload">
/// What the sticker says.
/// </param>
public sealed record Sticker(
	Guid Id,
	DateTimeOffset UpdatedAt,
	bool Deleted,
	StickerPayload Payload
) {
	/// <summary>
	/// The label everything shows for this sticker.
	/// </summary>
	/// <remarks>
	/// A sticker whose title is blank falls back to the first line of its text.
	/// </remarks>
	public string DisplayTitle =>
		string.IsNullOrWhiteSpace(Payload.Title) ? FirstLineOfText() : Payload.Title;

	/// <summary>
	/// Only reached when the title is null, empty or whitespace, so a title of spaces still falls
	/// back to the text.
	/// </summary>
	private string FirstLineOfText() => Markdown.NoteEdits.PlainLine(Payload.Text);
}
