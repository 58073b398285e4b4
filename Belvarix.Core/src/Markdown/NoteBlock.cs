/*
 * Immutable records form a tree of note blocks: lists hold items, while items and quotes nest
 * further blocks, and headings and paragraphs end in inline runs; every block carries a Start and
 * Length.
 */
namespace Belvarix.Core.Markdown;

public abstract record NoteBlock(int Start, int Length);

public sealed record NoteHeading(int Level, IReadOnlyList<NoteInline> Inlines, int Start, int Length)
    : NoteBlock(Start, Length);

public sealed record NoteParagraph(IReadOnlyList<NoteInline> Inlines, int Start, int Length)
    : NoteBlock(Start, Length);

public sealed record NoteList(bool Ordered, IReadOnlyList<NoteListItem> Items, int Start, int Length)
    : NoteBlock(Start, Length);

/// <summary>
/// Items derive from NoteBlock too, so each has its own span inside the list's, and Task is
/// nullable.
/// </summary>
public sealed record NoteListItem(
    string Marker,
    NoteTask? Task,
    IReadOnlyList<NoteBlock> Blocks,
    int Start,
    int Length) : NoteBlock(Start, Length);

public sealed record NoteTask(bool Checked, int Offset);

public sealed record NoteQuote(IReadOnlyList<NoteBlock> Blocks, int Start, int Length)
    : NoteBlock(Start, Length);
