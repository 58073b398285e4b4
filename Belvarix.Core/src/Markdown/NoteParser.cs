using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Belvarix.Core.Markdown;

/// <summary>
/// Reads the note's Markdown into <see cref="NoteDocument"/>. Task lists, auto links and emphasis
/// extras (<c>~strike~</c>, <c>==mark==</c>, <c>^sup^</c>, <c>~sub~</c>, <c>++inserted++</c>) are on;
/// HTML is off.
/// </summary>
public static partial class NoteParser
{
    /// <summary>Built once and shared by every parse.</summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePreciseSourceLocation()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)
        .UseTaskLists().UseAutoLinks()
        .DisableHtml()
        .Build();

    /// <summary>Parses <paramref name="text"/>; blank text gives <see cref="NoteDocument.Empty"/>.</summary>
    public static NoteDocument Parse(string text) =>
        string.IsNullOrWhiteSpace(text)
            ? NoteDocument.Empty
            : new NoteDocument(Blocks(Markdig.Markdown.Parse(text, Pipeline)));

    /// <summary>The words an inline sequence reads as, markup stripped.</summary>
    public static string PlainText(IEnumerable<NoteInline> inlines) =>
        string.Concat(inlines.Select(inline => inline.Text));

    private static List<NoteBlock> Blocks(ContainerBlock container)
    {
        var blocks = new List<NoteBlock>();
        // Blocks that Block maps to null are dropped, so unsupported kinds never reach the note
        // model.
        foreach (Block block in container)
            if (Block(block) is { } parsed)
                blocks.Add(parsed);
        return blocks;
    }

    private static List<NoteInline> Inlines(ContainerInline container)
    {
        var inlines = new List<NoteInline>();
        // Leaf blocks with no inline content pass a null container, which yields an empty list.
        if (container != null)
            Collect(container, NoteStyle.None, null, inlines);
        return inlines;
    }

    /// <summary><c>~</c> is a strikethrough, any other doubled delimiter bold, anything else italic.</summary>
    private static NoteStyle Emphasis(EmphasisInline emphasis) => emphasis.DelimiterChar switch
    {
        '~' => NoteStyle.Strike,
        _ when emphasis.DelimiterCount >= 2 => NoteStyle.Bold,
        _ => NoteStyle.Italic,
    };

    private static string Lines(LeafBlock leaf)
    {
        var builder = new System.Text.StringBuilder();
        var group = leaf.Lines;
        for (var i = 0; i < group.Count; i++)
        {
            // Source lines are rejoined with a bare LF, so CRLF notes come back with LF endings.
            if (i > 0)
                builder.Append('\n');
            builder.Append(group.Lines[i].Slice.ToString());
        }
        return builder.ToString();
    }
}
