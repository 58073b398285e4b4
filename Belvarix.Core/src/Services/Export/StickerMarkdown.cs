/*
 * Converts a sticker to a Markdown text made of a YAML header between fences plus the body kept
 * exactly as is, and reads such text back. Render writes the metadata through YamlDotNet's
 * emitter, and TryParse goes the other way: it drops a leading BOM, uses TrySplit to find the
 * header by scanning lines, loads it, and rebuilds a StickerPayload in which missing or unreadable
 * fields fall back to defaults. WithId adds an id line to a file's text without touching the rest.
 * FileNames, FileStem and CleanTitle build unique, portable entry names. All members are static,
 * and none of them keeps state between calls.
 */
using System.Globalization;
using System.Text;
using Belvarix.Core.Model;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace Belvarix.Core.Services.Export;

/// <summary>一枚便签在 Markdown 文件里的写法——也是导入能读回来的那一种写法。</summary>
/// <remarks>
/// 文件是「YAML 块 + 正文」：
/// - 元数据的名字与 CLI 命令的参数名一致（<c>belvarix add -t 标题 …</c> ↔ <c>title: 标题</c>）；
/// - <c>tags</c> 用 YAML 序列——写逗号串是当年为了让 Obsidian 当标签显示才那么干的；
/// - 正文逐字保留——富文本里的换行、<c>#</c> 开头的行都是正文的一部分；
/// - <c>id</c> 是这一行的主键，必须放进文件：打卡、批量覆盖都按 id 匹配。
/// </remarks>
public static class StickerMarkdown
{
    /// <summary>文件扩展名。</summary>
    public const string Extension = ".md";

    /// <summary>标题清理掉之后什么都不剩时用的文件名——不能空着，文件名空着就成 <c>.md</c> 了。</summary>
    public const string UntitledName = "Untitled";

    // 文件名里不认的字符：同一份库要在 Linux、macOS、Windows 之间搬。
    private static readonly char[] ForbiddenInName = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    // 标题是给人看的，短一些才像文件名。
    private const int MaxTitleLength = 80;

    /// <summary>
    /// Render and WithId write this to open and close the header; TrySplit also accepts "..." as
    /// the closing line.
    /// </summary>
    private const string Fence = "---";

    /// <summary>UTF-8 的 BOM：有的编辑器存档时会自作主张地加上，识别时得跳过，不能让它误判成没有 YAML 头。</summary>
    private const char Bom = '\uFEFF';

    /// <summary>把一枚便签写成 Markdown 文件的内容。</summary>
    /// <param name="attachments">随这一枚便签导出的附件——它们和便签写在同一个 zip 里，正文里的 <c>&lt;img&gt;</c> 指的就是它们</param>
    public static string Render(
        Sticker sticker,
        IReadOnlyList<PlannedAttachment>? attachments = null)
    {
        var payload = sticker.Payload;

        // 用 YamlDotNet 的 emitter——手拼的话，标题里带双引号、tag 里带冒号，
        // 出来的文件过两个 YAML 解析器就分道扬镳地读出两种东西。
        var writer = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
        // The unlimited best width keeps the emitter from folding a long title onto continuation
        // lines, and the fixed "\n" makes the output the same on every platform.
        var emitter = new Emitter(writer, new EmitterSettings().WithBestWidth(int.MaxValue).WithNewLine("\n"));
        emitter.Emit(new StreamStart());
        // An implicit start and end make the emitter write no "---" or "..." markers of its own,
        // because Render adds its fences itself.
        emitter.Emit(new DocumentStart(null, null, true));
        emitter.Emit(new MappingStart());

        // The "D" format gives the 36-character hyphenated form, which Guid.TryParse in TryParse
        // reads back.
        Pair(emitter, "id", sticker.Id.ToString("D"));

        // 标题永远是引号串——数字标题、布尔字样的标题，都不能让 YAML 把它解释成别的类型。
        Pair(emitter, "title", payload.Title, ScalarStyle.DoubleQuoted);

        // The enum name is written in lower case; TryParse matches it again because it parses with
        // ignoreCase.
        Pair(emitter, "color", payload.Color.ToString().ToLowerInvariant());

        Key(emitter, "tags");
        // Flow style puts all tags on one line, such as [a, b], and an empty list comes out as [].
        emitter.Emit(new SequenceStart(null, null, isImplicit: true, SequenceStyle.Flow));
        foreach (var tag in payload.Tags)
            emitter.Emit(new Scalar(tag));
        emitter.Emit(new SequenceEnd());

        Pair(emitter, "page", payload.Page.ToString(CultureInfo.InvariantCulture));

        // 精确到双精度的最短往返位数，导入读回来要逐位相等
        Pair(emitter, "order", payload.Order.ToString("R", CultureInfo.InvariantCulture));

        // A null Created is left out, so an import reads it back as null, while updated is written
        // every time.
        if (payload.Created is { } created)
            Pair(emitter, "created", FormatInstant(created));
        Pair(emitter, "updated", FormatInstant(sticker.UpdatedAt));

        if (payload.Reminder is { } reminder)
        {
            // 提醒规则：有哪一项写哪一项
            Key(emitter, "reminder");
            emitter.Emit(new MappingStart());
            if (reminder.At is { } at) Pair(emitter, "at", FormatInstant(at));
            if (reminder.Rule is { } every) Pair(emitter, "rule", every);
            // Seconds are written only when they are not zero: 08:30:00 becomes "08:30" and
            // 08:30:15 becomes "08:30:15". Anything below a second is not written.
            if (reminder.Time is { } time) Pair(emitter, "time", time.ToString(time.Second == 0 ? "HH:mm" : "HH:mm:ss", CultureInfo.InvariantCulture), ScalarStyle.DoubleQuoted);
            if (reminder.Zone is { } zone) Pair(emitter, "zone", zone);
            if (reminder.From is { } from) Pair(emitter, "from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // The key appears only when the value is true, because Reminder() reads a missing key
            // as false.
            if (reminder.Important) Pair(emitter, "important", "true");
            emitter.Emit(new MappingEnd());
        }

        // A null or empty list leaves out the whole attachments key.
        if (attachments is { Count: > 0 })
        {
            // 附件的对应关系吃 id——文件名随时可以被手编、被另一份清理算法取而代之，id 不会
            Key(emitter, "attachments");
            emitter.Emit(new SequenceStart(null, null, isImplicit: true, SequenceStyle.Block));
            foreach (var item in attachments)
            {
                emitter.Emit(new MappingStart());
                // Attachments() later drops any entry that lacks a valid id or a non-empty file
                // value.
                Pair(emitter, "id", item.Info.Id.ToString("D"));
                Pair(emitter, "name", item.Info.Name, ScalarStyle.DoubleQuoted);
                Pair(emitter, "file", item.File, ScalarStyle.DoubleQuoted);
                emitter.Emit(new MappingEnd());
            }
            emitter.Emit(new SequenceEnd());
        }

        emitter.Emit(new MappingEnd());
        emitter.Emit(new DocumentEnd(true));
        emitter.Emit(new StreamEnd());

        // The emitter ends its output with a line break. Trimming it leaves exactly one "\n"
        // before the closing fence, so the result looks like "---\nid: …\ntitle:
        // \"Pay\"\n…\n---\nbody".
        var yaml = writer.ToString().TrimEnd('\n');

        // 紧贴着写：正文自己有可能要从第一个字符开始（用户就想这么存），
        // 中间硬塞的一个换行写进去，它就不是正文原貌了。
        return $"{Fence}\n{yaml}\n{Fence}\n{payload.Text}";
    }

    /// <summary>
    /// 读回一个文件的内容。格式不对 / YAML 坏了 → <c>null</c>（调用方把它计入「跳过」，不进库）。
    /// </summary>
    public static ParsedSticker? TryParse(string content, string fallbackTitle)
    {
        // If the BOM stayed, the first line would not equal the fence, and TrySplit would treat
        // the whole file as body.
        if (content.Length > 0 && content[0] == Bom)
            content = content[1..];

        // With no header, the id and the updated time are null, Layout is false and the whole text
        // becomes the body.
        if (!TrySplit(content, out var yaml, out var body))
        {
            // 没有 YAML 头的 .md 也收——一行 `belvarix add 号码`，或者另一个工具导出来的文件
            return new(null, null, new() { Title = fallbackTitle, Text = content }, false, null);
        }

        YamlMappingNode root;
        try
        {
            var stream = new YamlStream();
            stream.Load(new StringReader(yaml));
            // A header with nothing between the fences loads no document. A root that is a
            // sequence or a scalar is also treated as an empty mapping, so every field then falls
            // back to its default.
            root = stream.Documents.Count == 0
                ? new()
                : stream.Documents[0].RootNode as YamlMappingNode ?? new YamlMappingNode();
        }
        catch (YamlException)
        {
            // Only YAML syntax errors make the result null; wrong values for single fields only
            // fall back to defaults.
            return null;
        }

        // id 有就得是合格的 GUID——来源文件可能是一份手编坏了的 YAML，
        // 别把它当成「没有 id」悄悄避开，那就变成一次「同名 + 新 id」的覆盖
        var id = Guid.TryParse(Text(root, "id"), out var guid) ? guid : (Guid?)null;
        // Has looks only at whether the key exists, so "id: [1]", or an id that is not a GUID,
        // also returns null.
        if (id == null && Has(root, "id")) return null;

        // Layout is true only when both page and order parse; a negative page is clamped to 0.
        var hasPage = int.TryParse(Text(root, "page"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var page);
        var hasOrder = double.TryParse(Text(root, "order"), NumberStyles.Float, CultureInfo.InvariantCulture, out var order);

        // If the title key exists with an empty value, the title is empty; only a missing key uses
        // fallbackTitle. Color falls back to Yellow when it is missing or unknown, or when it is a
        // number such as "42" that Enum.TryParse accepts but IsDefined rejects.
        var payload = new StickerPayload
        {
            Title = Has(root, "title") ? Text(root, "title") ?? string.Empty : fallbackTitle,
            Text = body,
            Color = Enum.TryParse<StickerColor>(Text(root, "color"), ignoreCase: true, out var color)
                    && Enum.IsDefined(color)
                ? color
                : StickerColor.Yellow,
            Page = hasPage ? Math.Max(0, page) : 0,
            Order = hasOrder ? order : 0,
            Tags = Tags(root),
            Created = ParseInstant(Text(root, "created")),
            Reminder = Child(root, "reminder") is YamlMappingNode rule ? Reminder(rule) : null
        };

        return new(id, ParseInstant(Text(root, "updated")), payload, Layout: hasPage && hasOrder, Attachments(root));
    }

    /// <summary>把 <paramref name="id"/> 写成 YAML 头的第一行；没有 YAML 头就补一个——导入到本地时用。</summary>
    public static string WithId(string content, Guid id)
    {
        // Any BOM is kept at the front of the output, and the search for the header starts after
        // it.
        var bom = content.Length > 0 && content[0] == Bom ? Bom.ToString() : string.Empty;
        var rest = content[bom.Length..];

        var value = $"id: {id:D}";

        if (TrySplit(rest, out var yaml, out var body))
        {
            // The line ending of the opening fence is reused, so a CRLF file stays CRLF. The id
            // line goes right after the opening fence, and every byte after that fence stays as it
            // was.
            var newLine = rest.StartsWith($"{Fence}\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
            return $"{bom}{Fence}{newLine}{value}{newLine}{rest[(Fence.Length + newLine.Length)..]}";
        }

        // A file with no header gets fences with LF around a single id line, and its text follows
        // unchanged.
        return $"{bom}{Fence}\n{value}\n{Fence}\n{rest}";
    }

    /// <summary>
    /// 每枚便签在压缩包里的文件名：<c>创建日 标题.md</c>。
    /// </summary>
    public static IReadOnlyDictionary<Guid, string> FileNames(
        IEnumerable<Sticker> stickers,
        TimeZoneInfo zone,
        IEnumerable<string>? taken = null)
    {
        // Names that are already taken block their slots, and names are compared ignoring case, so
        // "A.md" and "a.md" count as the same name.
        var names = new HashSet<string>(taken ?? [], StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<Guid, string>();

        // 旧的在前——同一天两枚同名时，<c> (2)</c> 记在后来那枚身上，以后一次导出里不「换人」
        foreach (var sticker in stickers.OrderBy(s => s.Payload.Created ?? s.UpdatedAt).ThenBy(s => s.Id))
        {
            var stem = FileStem(sticker, zone);
            var name = stem + Extension;

            // The loop first tries "stem.md", then "stem (2).md", "stem (3).md" and so on, until
            // the set accepts the name.
            for (var n = 2; !names.Add(name); n++)
                name = $"{stem} ({n}){Extension}";

            result[sticker.Id] = name;
        }

        return result;
    }

    /// <summary>不带扩展名的文件名：<c>2026-08-13 充值</c>。</summary>
    public static string FileStem(Sticker sticker, TimeZoneInfo zone)
    {
        // The day comes from Created if it is set, and otherwise from UpdatedAt, converted into
        // the given zone. A moment late in the UTC day can therefore fall on the next local day.
        var created = sticker.Payload.Created ?? sticker.UpdatedAt;
        var day = TimeZoneInfo.ConvertTime(created, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // A blank title falls back to sticker.DisplayTitle before the title is cleaned.
        var title = string.IsNullOrWhiteSpace(sticker.Payload.Title) ? sticker.DisplayTitle : sticker.Payload.Title;
        var safe = CleanTitle(title);

        return $"{day} {(safe.Length == 0 ? UntitledName : safe)}";
    }

    /// <summary>一个瞬间的文件格式：UTC、带 Z；整秒不写小数，整毫秒写三位，其余写七位——导入按瞬间读回来就对。</summary>
    public static string FormatInstant(DateTimeOffset moment) =>
        moment.UtcDateTime.Ticks % TimeSpan.TicksPerSecond == 0
            ? moment.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : moment.UtcDateTime.Ticks % TimeSpan.TicksPerMillisecond == 0
                ? moment.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                : moment.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs of whitespace or control characters become one space, with none at the start, and
    /// forbidden characters are dropped: "a:\tb  c?" gives "a b c".
    /// </summary>
    private static string CleanTitle(string title)
    {
        var builder = new StringBuilder(title.Length);
        foreach (var c in title)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
                continue;
            }

            if (Array.IndexOf(ForbiddenInName, c) >= 0) continue;
            builder.Append(c);
        }

        var cleaned = builder.ToString();
        if (cleaned.Length > MaxTitleLength)
            cleaned = cleaned[..(char.IsHighSurrogate(cleaned[MaxTitleLength - 1]) ? MaxTitleLength - 1 : MaxTitleLength)];
        // Trailing dots and spaces are trimmed, because Windows does not allow file names ending
        // in them.
        return cleaned.Trim().TrimEnd('.', ' ');
    }

    private static bool TrySplit(string content, out string header, out string body)
    {
        // 行级扫描，不用 IndexOf("---\n")：正文里的水平线（--- 单开一行）不能被当成就地文件头
        body = header = string.Empty;

        // The first line must be exactly the fence, followed by LF or CRLF; "---x" or a leading
        // blank line means there is no header.
        if (!content.StartsWith($"{Fence}\n", StringComparison.Ordinal) &&
            !content.StartsWith($"{Fence}\r\n", StringComparison.Ordinal))
            return false;

        var start = content.IndexOf('\n') + 1;
        // The condition "start <= Length" also checks a last line that has no line break after it.
        while (start <= content.Length)
        {
            var end = content.IndexOf('\n', start);
            var line = (end < 0 ? content[start..] : content[start..end]).TrimEnd('\r');

            if (line == Fence || line == "...")
            {
                // The header runs from after the opening line up to the start of the closing line,
                // including its last line break. For "---\n---\n" it is empty.
                header = content[(content.IndexOf('\n') + 1)..start];
                // If the closing fence is the last line and has no line break after it, the body
                // is empty.
                body = end < 0 ? string.Empty : content[(end + 1)..];
                return true;
            }

            // If no closing fence is found, there is no header, and TryParse keeps the whole text
            // as the body.
            if (end < 0) return false;
            start = end + 1;
        }

        return false;
    }

    private static ReminderRule? Reminder(YamlMappingNode node)
    {
        // Each field is parsed on its own, and a value that cannot be read becomes null or false.
        // The result is kept only when it has an at time or a rule.
        var reminder = new ReminderRule
        {
            At = ParseInstant(Text(node, "at")),
            Rule = Text(node, "rule") is { Length: > 0 } rule ? rule : null,
            Time = TimeOnly.TryParse(Text(node, "time"), CultureInfo.InvariantCulture, out var time) ? time : null,
            Zone = Text(node, "zone") is { Length: > 0 } zone ? zone : null,
            From = DateOnly.TryParseExact(Text(node, "from"), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                ? from
                : null,
            Important = bool.TryParse(Text(node, "important"), out var important) && important
        };

        // 既没有时刻也没有重复规则的提醒不算提醒
        return reminder.At.HasValue || reminder.Rule != null ? reminder : null;
    }

    /// <summary>tags：YAML 序列；老文件里那种 <c>"ab, cd, ee"</c> 的逗号串也读得回来。</summary>
    private static IReadOnlyList<string> Tags(YamlMappingNode root)
    {
        // In a sequence, items that are not scalars are skipped. A single scalar is split on
        // commas.
        IEnumerable<string> raw = Child(root, "tags") switch
        {
            YamlSequenceNode sequence => sequence.Children.OfType<YamlScalarNode>().Select(scalar => scalar.Value ?? string.Empty),
            YamlScalarNode scalar => (scalar.Value ?? string.Empty).Split(','),
            _ => []
        };

        // Tags are trimmed, leading '#' is removed, empty tags are dropped, and duplicates are
        // removed ignoring case while the first spelling is kept: "#Work, work, , home" gives
        // ["Work", "home"].
        List<string> tags = [];
        tags.AddRange(
            raw.Select(tag => (tag ?? string.Empty).Trim().TrimStart('#'))
               .Where(tag => tag.Length > 0)
               .Distinct(StringComparer.OrdinalIgnoreCase));
        return tags;
    }

    /// <summary>
    /// Text without an offset is taken as UTC; null text or text that cannot be parsed gives null.
    /// </summary>
    private static DateTimeOffset? ParseInstant(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
            ? value.ToUniversalTime()
            : null;

    private static bool Has(YamlMappingNode node, string key) => node.Children.ContainsKey(new YamlScalarNode(key));

    private static YamlNode? Child(YamlMappingNode node, string key) =>
        node.Children.TryGetValue(new YamlScalarNode(key), out var child) ? child : null;

    /// <summary>
    /// A missing or empty name falls back to the last segment of the file path.
    /// </summary>
    private static IReadOnlyList<ParsedAttachment> Attachments(YamlMappingNode root) =>
        Child(root, "attachments") is not YamlSequenceNode sequence
            ? []
            : sequence.Children.OfType<YamlMappingNode>()
                .Select(node =>
                {
                    var id = Guid.TryParse(Text(node, "id"), out var guid) ? guid : (Guid?)null;
                    return id is { } attachmentId && Text(node, "file") is { Length: > 0 } file
                        ? new ParsedAttachment(attachmentId, Text(node, "name") is { Length: > 0 } name ? name : Path.GetFileName(file), file)
                        : null;
                })
                .OfType<ParsedAttachment>()
                .ToArray();

    /// <summary>
    /// The result is null when the key is missing or when its value is a mapping or a sequence.
    /// </summary>
    private static string? Text(YamlMappingNode node, string key) => (Child(node, key) as YamlScalarNode)?.Value;

    private static void Key(IEmitter emitter, string key) => emitter.Emit(new Scalar(key));

    private static void Pair(IEmitter emitter, string key, string value, ScalarStyle style = ScalarStyle.Any)
    {
        Key(emitter, key);
        // Implicit flags true means the emitter writes no explicit tag. With ScalarStyle.Any, the
        // emitter itself decides whether to quote.
        emitter.Emit(new Scalar(null, null, value, style, isPlainImplicit: true, isQuotedImplicit: true));
    }
}
