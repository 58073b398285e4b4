/*
 * Covers NoteParser and NoteEdits. One test parses a heading, a task list and a link, then toggles
 * one checkbox by its offset. The other checks when Enter continues a numbered list.
 */
using Belvarix.Core.Markdown;

namespace Belvarix.Tests;

public class MarkdownTests
{
    [Fact]
    public void HeadingTaskListAndLinkParseAndTheBoxToggles()
    {
        const string text = "# Plan\n\n- [ ] milk\n- [x] bread\n\nSee [site](https://example.org)";
        var blocks = NoteParser.Parse(text).Blocks;

        var heading = Assert.IsType<NoteHeading>(blocks[0]);
        Assert.Equal(1, heading.Level);
        Assert.Equal("Plan", NoteParser.PlainText(heading.Inlines));
        var list = Assert.IsType<NoteList>(blocks[1]);
        Assert.Equal([false, true], list.Items.Select(item => item.Task!.Checked));
        var link = Assert.IsType<NoteParagraph>(blocks[2]).Inlines.Single(inline => inline.Link is not null);
        Assert.Equal(("site", "https://example.org"), (link.Text, link.Link));

        // The first item's task offset is given, so only the "milk" box should flip and all the
        // other text should stay the same.
        var toggled = NoteEdits.ToggleTask(text, list.Items[0].Task!.Offset);
        Assert.Equal(text.Replace("- [ ] milk", "- [x] milk"), toggled);
    }

    [Fact]
    public void EnterContinuesANumberedListButNotANumberMarkdownListsNot()
    {
        // Offset 4 is the end of "9. a"; the continued item is expected to count on to 10, even
        // though that number has two digits.
        Assert.Equal("9. a\n10. ", NoteEdits.ContinueList("9. a", 4, "\n")?.Text);
        // Past nine digits, or in another script's digits, the line is plain text and Enter keeps its own meaning.
        Assert.Null(NoteEdits.ContinueList("12345678901. big", 16, "\n"));
        Assert.Null(NoteEdits.ContinueList("٣. x", 4, "\n"));
    }
}
