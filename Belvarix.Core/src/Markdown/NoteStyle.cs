/*
 * Declares the inline text marks as a flags enum: each member is its own bit, so marks combine,
 * e.g. Bold|Italic is 3.
 */
using Markdig;
using Markdig.Extensions.Bootstrap;
using Markdig.Extensions.Figures;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;

namespace Belvarix.Core.Markdown;

/// <summary>Inline marking applied over the text.</summary>
[Flags]
public enum NoteStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Strike = 4,
    Code = 8,
}
