/*
 * Turns Markdig blocks into note records, each carrying the start and length of its source span so
 * offsets can be traced back to the text. List items get a marker string and an optional task box.
 * Inline content is flattened by Collect into a flat list of text runs. Nested emphasis widens the
 * style flags, and an enclosing link passes its URL to every run beneath it.
 */
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Belvarix.Core.Markdown;

public static partial class NoteParser
{
    /// <summary>Maps one Markdig block to the note model; kinds the note does not show give null.</summary>
    private static NoteBlock? Block(Block block) => block switch
    {
        HeadingBlock heading => new NoteHeading(heading.Level, Inlines(heading.Inline!), heading.Span.Start, heading.Span.Length),
        ParagraphBlock paragraph => new NoteParagraph(Inlines(paragraph.Inline!), paragraph.Span.Start, paragraph.Span.Length),
        ListBlock list => new NoteList(list.IsOrdered,
            [.. list.OfType<ListItemBlock>().Select(item => Item(list, item))], list.Span.Start, list.Span.Length),
        QuoteBlock quote => new NoteQuote(Blocks(quote), quote.Span.Start, quote.Span.Length),
        CodeBlock code => new NoteCode(Lines(code), code.Span.Start, code.Span.Length),
        ThematicBreakBlock rule => new NoteRule(rule.Span.Start, rule.Span.Length),
        _ => null,
    };

    /// <summary>A task item's box is the TaskList inline that opens its first paragraph; its offset is the "[".</summary>
    private static NoteListItem Item(ListBlock list, ListItemBlock item)
    {
        // An ordered item with Order 3 and delimiter '.' gives "3."; a bullet list gives its
        // bullet character alone, such as "-".
        var marker = list.IsOrdered ? $"{item.Order}{list.OrderedDelimiter}" : list.BulletType.ToString();
        // Only the item's first child block is examined, and only if it is a paragraph whose very
        // first inline is a TaskList; a box anywhere else leaves the item without a task.
        var task = item.FirstOrDefault() is ParagraphBlock { Inline.FirstChild: TaskList box }
            ? new NoteTask(box.Checked, box.Span.Start)
            : null;
        return new NoteListItem(marker, task, Blocks(item), item.Span.Start, item.Span.Length);
    }

    /// <summary>Walks the inlines into styled runs; nested emphasis adds its style, a link passes its URL down.</summary>
    private static void Collect(ContainerInline container, NoteStyle style, string? link, List<NoteInline> inlines)
    {
        // Only direct children are visited here; nested containers are handled by the recursive
        // calls below.
        foreach (var inline in container)
        {
            switch (inline)
            {
                // The box is read separately by Item, so it emits no run and its brackets never
                // show as text.
                case TaskList:
                    break;
                case LiteralInline literal:
                    Add(literal.Content.ToString(), style, link, inline, inlines);
                    break;
                case CodeInline code:
                    // Keeps every outer style flag and adds Code, so code inside emphasis carries
                    // both.
                    Add(code.Content, style | NoteStyle.Code, link, inline, inlines);
                    break;
                case LineBreakInline:
                    // A line break becomes a one-character "\n" run at the break's own span.
                    Add("\n", style, link, inline, inlines);
                    break;
                case HtmlEntityInline entity:
                    // An entity yields its decoded text rather than its source spelling.
                    Add(entity.Transcoded.ToString(), style, link, inline, inlines);
                    break;
                case AutolinkInline auto:
                    // The run's text and its link are both the URL.
                    Add(auto.Url, style, auto.Url, inline, inlines);
                    break;
                // Must stay above the general LinkInline case: a link with no child inlines would
                // otherwise emit nothing, so its URL becomes the text; a null URL gives "", which
                // Add drops.
                case LinkInline { FirstChild: null } bare:
                    Add(bare.Url ?? "", style, bare.Url, inline, inlines);
                    break;
                // The link's own URL replaces any outer one for its children, while the style
                // flags stay.
                case LinkInline linked:
                    Collect(linked, style, linked.Url, inlines);
                    break;
                // Must come before ContainerInline, since emphasis is itself a container and would
                // otherwise lose its style.
                case EmphasisInline emphasis:
                    Collect(emphasis, style | Emphasis(emphasis), link, inlines);
                    break;
                // Any other container passes its style and link through unchanged; inline kinds
                // with no case here emit nothing.
                case ContainerInline nested:
                    Collect(nested, style, link, inlines);
                    break;
            }
        }
    }

    private static void Add(string text, NoteStyle style, string? link, Inline inline, List<NoteInline> inlines)
    {
        // Empty text adds no run, so no zero-length run reaches the list.
        if (text.Length > 0)
            inlines.Add(new NoteInline(text, style, link, inline.Span.Start, inline.Span.Length));
    }
}
