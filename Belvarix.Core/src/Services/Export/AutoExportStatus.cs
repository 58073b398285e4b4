using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvarix.Core.Services.Export;

/// <summary>
/// What the last attempts at the automatic copy came to, so the app can warn when the write stopped
/// and the user notices months later that the files next to their notes are out of date.
/// </summary>
/// <remarks>
/// A journal, not an alert machine: it holds the two times and the last reason, and whoever uses it
/// decides what to do with them.
/// </remarks>
public sealed record AutoExportStatus(DateTimeOffset? LastSuccess, DateTimeOffset? LastFailure, ExportFailure Failure)
{
    /// <summary>No attempt yet.</summary>
    public static AutoExportStatus Empty { get; } = new(null, null, ExportFailure.None);
}


/// <summary>Where <see cref="AutoExportStatus"/> is kept between sessions.</summary>
public sealed class AutoExportJournal
{
    private readonly string _path;

    public AutoExportJournal(string path) => _path = path;

    /// <summary>What the last session ended on, or nothing when it is the first.</summary>
    public AutoExportStatus Read()
    {
        try
        {
            // A file holding JSON null reads as Empty instead of a null status.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AutoExportStatus>(File.ReadAllText(_path)) ?? AutoExportStatus.Empty
                : AutoExportStatus.Empty;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A torn file is not a failure of the copy.
            return AutoExportStatus.Empty;
        }
    }

    /// <summary>
    /// What was said about this session's last attempt.
    /// </summary>
    /// <remarks>
    /// Best effort: a failure to save it is ignored.
    /// </remarks>
    public void Write(AutoExportStatus status)
    {
        try
        {
            // The folder is created first so that the first write also works on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The file is replaced whole each time; a crash midway can leave a torn file, which
            // Read treats as no history.
            File.WriteAllText(_path, JsonSerializer.Serialize(status));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// The reason the disk gives for a failed write, as one of the reasons the app agreed to say out
    /// loud. What it was that failed is not this method's question.
    /// </summary>
    public static ExportFailure Classify(Exception exception) =>
        exception switch
        {
            DirectoryNotFoundException or DriveNotFoundException => ExportFailure.FolderMissing,
            UnauthorizedAccessException => ExportFailure.AccessDenied,
            _ => ExportFailure.Io,
        };
}
