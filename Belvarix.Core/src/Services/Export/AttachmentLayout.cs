using Belvarix.Core.Model;

namespace Belvarix.Core.Services.Export;

/// <summary>An attachment together with the path its file gets in the export folder.</summary>
public sealed record PlannedAttachment(AttachmentInfo Info, string File);

/// <summary>
/// Where attachments go in the export folder: <c>Attachments/&lt;note file name&gt;/&lt;attachment name&gt;</c>.
/// </summary>
public static class AttachmentLayout
{
    /// <summary>The folder attachments are written under.</summary>
    public const string Folder = "Attachments";

    /// <summary>The name the attachments folder had before; paths under it are still read.</summary>
    public const string LegacyFolder = "Вложения";

    private static readonly char[] ForbiddenInName = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// The files of one note's attachments, in the given order. Names are cleaned of characters a
    /// file system refuses; a name met twice gets " (2)", " (3)" before its extension.
    /// </summary>
    public static IReadOnlyList<PlannedAttachment> Plan(string noteStem, IReadOnlyList<AttachmentInfo> attachments)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var planned = new List<PlannedAttachment>(attachments.Count);
        foreach (var info in attachments)
        {
            var name = CleanName(info.Name);
            if (name.Length == 0)
                name = info.Id.ToString("D");
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            var unique = name;
            for (var n = 2; !taken.Add(unique); n++)
                unique = $"{stem} ({n}){extension}";
            planned.Add(new PlannedAttachment(info, $"{Folder}/{noteStem}/{unique}"));
        }
        return planned;
    }

    /// <summary>
    /// The path a note's <c>file:</c> entry names, relative to the export folder with forward
    /// slashes, when it lies under the attachments folder; otherwise null. A rooted path, a drive
    /// letter or a <c>..</c> step gives null, so nothing outside the folder is ever touched.
    /// </summary>
    public static string? Normalize(string file)
    {
        if (string.IsNullOrWhiteSpace(file))
            return null;
        var slashed = file.Replace('\\', '/');
        if (slashed.StartsWith('/') || slashed.Contains(':') || Path.IsPathRooted(file))
            return null;
        var parts = slashed.Split('/');
        if (parts.Contains(".."))
            return null;
        var kept = parts.Where(part => part.Length > 0 && part != ".").ToArray();
        if (kept.Length < 2
            || !(string.Equals(kept[0], Folder, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(kept[0], LegacyFolder, StringComparison.OrdinalIgnoreCase)))
            return null;
        return string.Join('/', kept);
    }

    private static string CleanName(string name)
    {
        var cleaned = new string(name
            .Select(c => char.IsControl(c) ? ' ' : c)
            .Where(c => Array.IndexOf(ForbiddenInName, c) < 0)
            .ToArray());
        // Windows strips trailing dots and spaces, and a name of dots alone would be a step up.
        return cleaned.Trim().TrimEnd('.', ' ');
    }
}
