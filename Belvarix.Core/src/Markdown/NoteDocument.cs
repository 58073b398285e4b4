namespace Belvarix.Core.Markdown;

/// <summary>
/// A parsed sticker body: a sequence of blocks in reading order.
/// </summary>
/// <param name="Blocks">
/// The blocks, top to bottom.
/// </param>
public sealed record NoteDocument(IReadOnlyList<NoteBlock> Blocks) {
	/// <summary>
	/// A document with no blocks, which renders to nothing.
	/// </summary>
	public static NoteDocument Empty { get; } = new([]);
}
