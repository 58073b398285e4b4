namespace Belvarix.Core.Markdown;

/// <summary>A fenced or indented code block and its text.</summary>
public sealed record NoteCode(string Text, int Start, int Length) : NoteBlock(Start, Length);
