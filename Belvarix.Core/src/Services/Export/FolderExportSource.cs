using System.Text;

namespace Belvarix.Core.Services.Export;

/// <summary>The note files of an export folder, as an import reads them.</summary>
public sealed class FolderExportSource(IExportFolder folder)
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>The note files outside the Deleted folder, in case-insensitive path order.</summary>
    public IReadOnlyList<ExportEntry> Notes() =>
        [.. folder.List(string.Empty, StickerMarkdown.Extension)
            // An attached .md file is a file of its sticker, not a note of its own.
            .Where(entry => AttachmentLayout.Normalize(entry.Path) is null)
            .OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase)];

    /// <summary>The text of a note file.</summary>
    public string Read(ExportEntry note) => folder.ReadText(note.Path);

    /// <summary>Writes a note file anew, keeping its time, so an import does not make it look newer.</summary>
    public void Rewrite(ExportEntry note, string text) => folder.Write(note.Path, Utf8.GetBytes(text), note.Modified);

    /// <summary>The bytes and time of a file a note lists, or null when it is not in the folder.</summary>
    public (byte[] Data, DateTimeOffset Modified)? Attachment(ParsedAttachment attachment) =>
        AttachmentLayout.Normalize(attachment.File) is { } path && folder.Find(path) is { } entry
            ? (folder.ReadBytes(path), entry.Modified)
            : null;
}
