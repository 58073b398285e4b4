using Belvarix.Core.Model;

namespace Belvarix.Core.Services;

/// <summary>
/// Findability matters more than look: a sticker full of text must be reachable
/// by recognising a word or a tag, not by recalling where it was left.
/// </summary>
public static class StickerSearch
{
    public static bool Matches(Sticker sticker, string query)
    {
        var needle = query.Trim();
        // A query that is blank after trimming matches nothing rather than everything.
        if (needle.Length == 0) return false;
        return Contains(sticker.Payload.Title, needle) ||
               Contains(sticker.Payload.Text, needle) ||
               sticker.Payload.Tags.Any(tag => Contains(tag, needle));
    }

    /// <summary>
    /// Every occurrence of <paramref name="query"/> in <paramref name="text"/>,
    /// case-insensitively and culture-aware. The match length is the one
    /// CompareInfo.IndexOf reports in the original text, which may differ from
    /// the query's length, so each span lies within the text as it is stored.
    /// </summary>
    public static IReadOnlyList<(int Start, int Length)> Find(string text, string query)
    {
        var needle = query.Trim();
        var marks = new List<(int, int)>();
        if (needle.Length == 0 || text.Length == 0) return marks;
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        var from = 0;
        while (from < text.Length)
        {
            var index = compare.IndexOf(text.AsSpan(from), needle.AsSpan(), System.Globalization.CompareOptions.IgnoreCase, out var length);
            // A zero-length match, which ignorable characters can produce, would not advance the
            // loop, so the search stops there.
            if (index < 0 || length == 0) break;
            marks.Add((from + index, length));
            // The search resumes after each match, so matches never overlap; for example, "aa" in
            // "aaaa" gives two matches, not three.
            from += index + length;
        }
        return marks;
    }

    /// <summary>
    /// The same culture-aware, case-insensitive comparison as Find, so Matches and the highlights
    /// agree.
    /// </summary>
    private static bool Contains(string text, string needle) =>
        System.Globalization.CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, needle, System.Globalization.CompareOptions.IgnoreCase) >= 0;
}
