/*
 * One styled inline run with an optional Link, held by headings and paragraphs.
 */
namespace Belvarix.Core.Markdown;

public sealed record NoteInline(string Text, NoteStyle Style, string? Link, int Start, int Length);
