using System.Globalization;
using System.Text.RegularExpressions;

namespace Belvarix.Core.Markdown;

/// <summary>A note-editing transform: new text plus the selection to leave behind.</summary>
public readonly record struct TextEdit(string Text, int SelectionStart, int SelectionEnd);

/// <summary>
/// Pure note-editing transforms — each takes the note and a caret/selection and returns the
/// changed note and where the caret should end up, with no widget of its own.
/// </summary>
public static class NoteEdits
{
    // A list number is one to nine ASCII digits, as Markdown reads it, so the next one fits an int.
    private static readonly Regex ListMarker = new(
        @"^(?<indent>[ \t]*)(?<marker>[-*+]|[0-9]{1,9}[.)])[ \t]+(?<task>\[[ xX]\][ \t]+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Flips the <c>- [ ]</c> / <c>- [x]</c> box whose marker starts at <paramref name="offset"/>.</summary>
    public static string ToggleTask(string text, int offset)
    {
        // The box is three chars "[?]", so offset + 2 must be inside the text; anything else
        // leaves the note unchanged.
        if (offset < 0 || offset + 2 >= text.Length || text[offset] != '[' || text[offset + 2] != ']')
            return text;

        // Any other char between the brackets is not a task mark and leaves the text as it is.
        var flipped = text[offset + 1] switch { ' ' => 'x', 'x' or 'X' => ' ', _ => (char?)null };
        return flipped is { } mark
            ? string.Concat(text.AsSpan(0, offset + 1), mark.ToString(), text.AsSpan(offset + 2))
            : text;
    }

    /// <summary>
    /// Wraps the selection in <paramref name="marker"/> — or, when the selection is already wrapped,
    /// unwraps it. An empty selection inserts a pair and leaves the caret between them.
    /// </summary>
    public static TextEdit ToggleWrap(string text, int start, int end, string marker)
    {
        Clamp(text, ref start, ref end);
        var m = marker.Length;

        if (start == end)
        {
            // An empty selection inserts a pair; for "**" the caret ends at start + 2, between the
            // two markers.
            var inserted = text.Insert(start, marker + marker);
            return new TextEdit(inserted, start + m, start + m);
        }

        if (Wrapped(text, start, end, marker))
        {
            var inner = text[(start + m)..(end - m)];
            return new TextEdit(text[..start] + inner + text[end..], start, start + inner.Length);
        }

        if (WrappedOutside(text, start, end, marker))
            return new TextEdit(text[..(start - m)] + text[start..end] + text[(end + m)..],
                start - m, end - m);

        return new TextEdit(text[..start] + marker + text[start..end] + marker + text[end..],
            start + m, end + m);
    }

    /// <summary>
    /// Whether the selection is flanked by <paramref name="marker"/> on either side, so
    /// <see cref="ToggleWrap"/> knows to unwrap rather than stack a second pair.
    /// </summary>
    private static bool WrappedOutside(string text, int start, int end, string marker)
    {
        var m = marker.Length;
        if (start < m || end + m > text.Length
            || string.CompareOrdinal(text, start - m, marker, 0, m) != 0
            || string.CompareOrdinal(text, end, marker, 0, m) != 0)
            return false;

        if (marker[0] != '*')
            return true;

        // A `*` either side may belong to bold or italic-bold, so the length of the shorter run
        // decides whether this is the pair being peeled.
        var run = Math.Min(RunLength(text, start - 1, -1), RunLength(text, end, 1));
        // For a single star an odd run means the innermost star is italic, so "***x***" peels one;
        // for a double marker any run of two or more holds a bold pair to peel.
        return m == 1 ? run % 2 == 1 : run >= 2;
    }

    private static int RunLength(string text, int from, int step)
    {
        var length = 0;
        for (var i = from; i >= 0 && i < text.Length && text[i] == '*'; i += step)
            length++;
        return length;
    }

    /// <summary>
    /// Whether the selection is exactly <paramref name="marker"/>-wrapped. For a lone <c>*</c> the
    /// runs of <c>*</c> at both ends must be odd, so half of a bold run is not taken for italics.
    /// </summary>
    private static bool Wrapped(string text, int start, int end, string marker)
    {
        var m = marker.Length;
        // The selection must hold both markers plus at least one character, so "**" alone is not
        // read as an empty bold pair.
        if (end - start < 2 * m + 1
            || string.CompareOrdinal(text, start, marker, 0, m) != 0
            || string.CompareOrdinal(text, end - m, marker, 0, m) != 0)
            return false;

        // With "**x**" the runs at both ends have length 2, so a lone "*" toggle does not treat it
        // as italic and wraps it instead.
        return marker != "*" || (RunLength(text, start, 1) % 2 == 1 && RunLength(text, end - 1, -1) % 2 == 1);
    }

    /// <summary>Gives each non-blank line a <c>- </c> bullet, or removes the markers when every such line already is a plain bullet.</summary>
    public static TextEdit ToggleList(string text, int start, int end) =>
        ToggleLines(text, start, end, false);

    /// <summary>Gives each non-blank line a <c>- [ ] </c> box, or removes the markers when every such line already is a bulleted task.</summary>
    public static TextEdit ToggleChecklist(string text, int start, int end) =>
        ToggleLines(text, start, end, true);

    private static TextEdit ToggleLines(string text, int start, int end, bool checklist)
    {
        Clamp(text, ref start, ref end);
        var lineStart = LineStart(text, start);
        // A selection that ends right at a row start must not pull that next row in too.
        var last = end > start && end > 0 && text[end - 1] == '\n' ? end - 1 : end;
        var lineEnd = LineEnd(text, last);
        var lines = text[lineStart..lineEnd].Split('\n')
            .Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();

        // Markers are removed only when every non-blank line is already the requested kind; a
        // mixed selection converts all lines instead.
        var remove = lines.Count > 0 && lines.All(l => IsKind(l, checklist));
        var block = text[lineStart..lineEnd].Split('\n');
        for (var i = 0; i < block.Length; i++)
        {
            // The CR of each CRLF row is kept aside and restored after conversion, so line endings
            // survive the edit.
            var newline = block[i].EndsWith('\r') ? "\r" : string.Empty;
            var line = block[i].TrimEnd('\r');
            // When the selection covers only blank lines, each of them gets a marker, so the
            // toggle on an empty row starts a list.
            if (line.Trim().Length > 0 || lines.Count == 0)
                block[i] = Convert(line, checklist, remove) + newline;
        }
        var joined = string.Join('\n', block);
        var edited = text[..lineStart] + joined + text[lineEnd..];
        // A caret on a single line lands at the end of the converted line; otherwise the whole
        // rewritten block stays selected.
        return start == end && lines.Count <= 1
            ? new TextEdit(edited, lineStart + joined.TrimEnd('\r').Length, lineStart + joined.TrimEnd('\r').Length)
            : new TextEdit(edited, lineStart, lineStart + joined.Length);
    }

    private static bool IsKind(string line, bool checklist)
    {
        var match = ListMarker.Match(line);
        return match.Success
            && match.Groups["task"].Success == checklist
            && !char.IsDigit(match.Groups["marker"].Value[0]);
    }

    private static string Convert(string line, bool checklist, bool remove)
    {
        var match = ListMarker.Match(line);
        // Without a marker the leading whitespace is kept as the indent, so nested lines keep
        // their depth.
        var indent = match.Success ? match.Groups["indent"].Value : line[..^line.TrimStart().Length];
        var content = match.Success ? line[match.Length..] : line.TrimStart();
        return remove ? indent + content : indent + (checklist ? "- [ ] " : "- ") + content;
    }

    /// <summary>
    /// When Enter is pressed on a list line:
    /// <list type="bullet">
    /// <item>Empty item? Remove the bullet (return to normal text).</item>
    /// <item>Otherwise? Insert a new line with the same bullet marker.</item>
    /// </list>
    /// </summary>
    /// <returns>The edited text and caret position, or null if not a list line.</returns>
    public static TextEdit? ContinueList(string text, int caret, string newLine)
    {
        if (caret < 0 || caret > text.Length) return null;

        var lineStart = LineStart(text, caret);
        var lineEnd   = LineEnd(text, caret);
        var line      = text[lineStart..lineEnd];

        var match = ListMarker.Match(line);

        // Not a list line? Let Enter do its default thing.
        if (!match.Success || caret - lineStart < match.Length || InFence(text, lineStart))
            return null;

        // Empty item: return to normal text by removing the marker itself.
        if (line[match.Length..].Trim().Length == 0)
        {
            // Only the marker row's content is dropped and its line break stays, leaving the caret
            // on an empty line.
            var cleared = text[..lineStart] + text[lineEnd..];
            return new TextEdit(cleared, lineStart, lineStart);
        }

        // Non-empty list item: produce a newline and new marker.
        // Numbered lists increment the number; bullet lists use the same char.
        var marker = match.Groups["marker"].Value;
        // For "9." the next marker is "10."; the trailing "." or ")" is kept as it was.
        var next = char.IsDigit(marker[0])
            ? $"{int.Parse(marker[..^1], CultureInfo.InvariantCulture) + 1}{marker[^1]}"
            : marker;

        // A task item continues as an unchecked box whatever the state of the current box.
        var inserted = $"{newLine}{match.Groups["indent"].Value}{next} "
            + (match.Groups["task"].Success ? "[ ] " : string.Empty);
        var edited = text.Insert(caret, inserted);
        return new TextEdit(edited, caret + inserted.Length, caret + inserted.Length);
    }

    /// <summary>True when an odd count of fences precedes the line, so it sits inside a code block.</summary>
    private static bool InFence(string text, int lineStart)
    {
        var fences = 0;
        // Only lines opening with three backticks are counted; tilde fences and indented code are
        // not.
        foreach (var prior in text[..lineStart].Split('\n'))
            if (prior.TrimStart().StartsWith("```", StringComparison.Ordinal)) fences++;
        return fences % 2 == 1;
    }

    private static int LineStart(string text, int position) =>
        position == 0 ? 0 : text.LastIndexOf('\n', position - 1) + 1;

    private static int LineEnd(string text, int position)
    {
        var end = text.IndexOf('\n', position);
        end = end < 0 ? text.Length : end;
        // The CR of a CRLF pair is left out of the line's content.
        return end > position && text[end - 1] == '\r' ? end - 1 : end;
    }

    private static void Clamp(string text, ref int start, ref int end)
    {
        start = Math.Clamp(start, 0, text.Length);
        end = Math.Clamp(end, 0, text.Length);
        // A backwards selection is swapped so later slicing always has start <= end.
        if (end < start)
            (start, end) = (end, start);
    }

    /// <summary>
    /// The first line of the note that reads as text, markup stripped, or empty when there is
    /// none (an all-image note, an empty one).
    /// </summary>
    public static string PlainLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        foreach (var line in text.Split('\n'))
        {
            // A blank row is not content — it must not end the search when the first text sits
            // further down.
            var cleared = line.TrimEnd('\r');
            // Fence opening and closing rows are skipped, but rows inside a fence are still parsed
            // on their own.
            if (string.IsNullOrWhiteSpace(cleared) || cleared.TrimStart().StartsWith("```", StringComparison.Ordinal))
                continue;
            // Through the parser rather than a dictionary of its own, so it agrees with the
            // rendered note.
            var parsed = First(NoteParser.Parse(cleared).Blocks);
            // Each line is parsed alone, so constructs spanning lines are read one row at a time.
            if (parsed is { Length: > 0 })
                return parsed.Trim();
        }
        return string.Empty;
    }

    /// <summary>The first non-blank text of a heading, paragraph, list item, quote or code block, markup stripped; null if there is none.</summary>
    private static string First(IReadOnlyList<NoteBlock> blocks)
    {
        foreach (var block in blocks)
        {
            var text = block switch
            {
                NoteHeading h => NoteParser.PlainText(h.Inlines),
                NoteParagraph p => NoteParser.PlainText(p.Inlines),
                NoteList l => l.Items.Select(item => First(item.Blocks))
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)),
                NoteQuote q => First(q.Blocks),
                NoteCode c => c.Text,
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(text))
                return text;
        }
        return null;
    }
}
