namespace Belvarix.Core.Markdown;

/// <summary>A thematic break.</summary>
public sealed record NoteRule(int Start, int Length) : NoteBlock(Start, Length);
