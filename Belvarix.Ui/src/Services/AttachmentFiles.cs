using Belvarix.Core.Model;
using Belvarix.Core.Services;

namespace Belvarix.Ui.Services;

/// <summary>
/// Stored attachments as files on disk: each is written out under a temporary folder when it is
/// opened or shared, since other programs read files, not the database.
/// </summary>
public sealed class AttachmentFiles
{
    private readonly AttachmentService _attachments;

    public AttachmentFiles(AttachmentService attachments)
    {
        _attachments = attachments;
    }

    /// <summary>The folder every file written out for opening or sharing goes under: one per data folder, named
    /// after a hash of it, so an instance on another data folder leaves it alone.</summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), "Belvarix", AppPaths.DataKey(AppPaths.DataDirectory));

    /// <summary>Removes what an earlier run left in <see cref="TempRoot"/>; a file still held open stays.</summary>
    public static void CleanTemp()
    {
        try
        {
            if (Directory.Exists(TempRoot))
                Directory.Delete(TempRoot, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AppLog.Info($"Временные файлы не удалены: {error.Message}");
        }
    }

    /// <summary>
    /// A name usable as a file name: characters the file system refuses become '_', and an empty
    /// name becomes "Untitled".
    /// </summary>
    public static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray())
            .Trim().Trim('.');
        return safe.Length == 0 ? Localization.Localizer.Instance.T.Untitled : safe;
    }

    /// <summary>
    /// Writes the attachment's bytes to a file of its own name, in a folder of its own id, and
    /// returns the path; null when its bytes are not here (not yet downloaded) or can't be written.
    /// </summary>
    public string? ExtractToTemp(AttachmentInfo info)
    {
        if (_attachments.ReadData(info.Id) is not { } data)
            return null;
        try
        {
            var directory = Path.Combine(TempRoot, info.Id.ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, SafeName(info.Name));
            File.WriteAllBytes(path, data);
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AppLog.Info($"Вложение не записано во временную папку: {error.Message}");
            return null;
        }
    }
}
