using Belvarix.Core.Model;

namespace Belvarix.Core.Services.Export;

/// <summary>Why an export could not be done.</summary>
public enum ExportFailure
{
    /// <summary>No failure.</summary>
    None,
    /// <summary>The folder does not exist.</summary>
    FolderMissing,
    /// <summary>The folder cannot be accessed.</summary>
    AccessDenied,
    /// <summary>Reading or writing failed.</summary>
    Io
}

/// <summary>Attachments of stickers for the export.</summary>
public interface IAttachmentSource
{
    /// <summary>Attachments of a sticker.</summary>
    IReadOnlyList<AttachmentInfo> For(Guid stickerId);

    /// <summary>Content of an attachment.</summary>
    byte[] ReadData(Guid id);
}

/// <summary>Access to the place where the data are exported.</summary>
/// <remarks>
/// <para>
/// Export is a safety copy that sits in a user folder: both to expose it to a
/// device (Syncthing) and to read it back on the next launch.
/// </para>
/// </remarks>
public interface IExportFolder
{
    /// <summary>
    /// When a file is written, whether it remembers its moment.
    /// </summary>
    /// <remarks>
    /// True for the real folder: the modification time of the file must match the next time
    /// it is edited on another device. On Android the moment cannot be set,
    /// and the export is false then: if one device wrote a copy within a second of
    /// another, the newer one would lose, and a program does not have that accuracy.
    /// </remarks>
    bool KeepsTime { get; }

    /// <summary>Whether the folder exists and the application can open it.</summary>
    bool Exists();

    /// <summary>The contents of the folder with this extension.</summary>
    IReadOnlyList<ExportEntry> List(string directory, string extension);

    /// <summary>Short information about the file, or null when it is missing.</summary>
    ExportEntry? Find(string path);

    /// <summary>Text file contents.</summary>
    string ReadText(string path);

    /// <summary>Binary file content.</summary>
    byte[] ReadBytes(string path);

    /// <summary>
    /// Writes a file and marks its moment <paramref name="stamp"/>: this is how
    /// a later import compares which copy is newer.
    /// </summary>
    void Write(string path, byte[] content, DateTimeOffset stamp);

    /// <summary>
    /// Moves the file keeping its moment. The exporter first recreates a sticker under a new name
    /// and only then removes the old one, so a break does not lose it.
    /// </summary>
    void Move(string from, string to, DateTimeOffset stamp);

    /// <summary>Deletes a file or an attachment folder.</summary>
    void Delete(string path);

    /// <summary>
    /// Deletes the folder if it is empty. This prunes empty tag folders after an export:
    /// their files have moved, but the folders themselves stay.
    /// </summary>
    bool DeleteIfEmpty(string directory);
}

/// <summary>How to open an export location.</summary>
public interface IExportLocations
{
    /// <summary>Accessing location</summary>
    IExportFolder Open(string location);

    /// <summary>A short description of the folder for the interface ("Backup/Markdown").</summary>
    string Describe(string location);
}

/// <summary>What an import does with a file.</summary>
public enum ImportDecision
{
    /// <summary>Sticker not in the application.</summary>
    Add,
    /// <summary>The file on disk is newer than this one.</summary>
    Update,
    /// <summary>Disk copy is not newer.</summary>
    Unchanged
}
