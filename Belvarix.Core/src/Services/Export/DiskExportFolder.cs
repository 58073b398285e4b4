using System.Text;

namespace Belvarix.Core.Services.Export;

/// <summary>
/// An export folder on the local disk. Paths are relative to the root and use forward slashes.
/// </summary>
public sealed class DiskExportFolder(string root) : IExportFolder
{
    /// <summary>Joins two relative paths with a forward slash; an empty part is left out.</summary>
    public static string Join(string directory, string path) =>
        directory.Length == 0 ? path : path.Length == 0 ? directory : $"{directory.TrimEnd('/')}/{path}";

    public bool KeepsTime => true;

    public bool Exists()
    {
        try
        {
            // Listing one entry proves the folder can be opened, not only that it is there.
            _ = Directory.EnumerateFileSystemEntries(root).FirstOrDefault();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The files under <paramref name="directory"/> ending in <paramref name="extension"/> (all
    /// files for an empty one), with their subfolders, except the Deleted folder when it is not
    /// the one listed. A missing directory lists nothing.
    /// </summary>
    public IReadOnlyList<ExportEntry> List(string directory, string extension)
    {
        var start = Full(directory);
        var entries = new List<ExportEntry>();
        if (!Directory.Exists(start))
            return entries;
        var pending = new Stack<string>();
        pending.Push(start);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var sub in Directory.EnumerateDirectories(current))
            {
                if (!string.Equals(Relative(sub), FolderExporter.DeletedFolderName, StringComparison.OrdinalIgnoreCase))
                    pending.Push(sub);
            }
            foreach (var file in Directory.EnumerateFiles(current))
            {
                if (extension.Length == 0 || file.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    entries.Add(Entry(new FileInfo(file)));
            }
        }
        return entries;
    }

    /// <summary>The file's size and time, or null when there is no such file.</summary>
    public ExportEntry? Find(string path)
    {
        var info = new FileInfo(Full(path));
        return info.Exists ? Entry(info) : null;
    }

    /// <summary>The text as UTF-8, a byte-order mark kept as its character.</summary>
    public string ReadText(string path) => Encoding.UTF8.GetString(File.ReadAllBytes(Full(path)));

    public byte[] ReadBytes(string path) => File.ReadAllBytes(Full(path));

    public void Write(string path, byte[] content, DateTimeOffset stamp)
    {
        var full = Full(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
        File.SetLastWriteTimeUtc(full, stamp.UtcDateTime);
    }

    public void Move(string from, string to, DateTimeOffset stamp)
    {
        var target = Full(to);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(Full(from), target, overwrite: true);
        File.SetLastWriteTimeUtc(target, stamp.UtcDateTime);
    }

    public void Delete(string path)
    {
        var full = Full(path);
        if (File.Exists(full))
            File.Delete(full);
        else if (Directory.Exists(full))
            Directory.Delete(full, recursive: true);
    }

    public bool DeleteIfEmpty(string directory)
    {
        var full = Full(directory);
        if (!Directory.Exists(full) || Directory.EnumerateFileSystemEntries(full).Any())
            return false;
        Directory.Delete(full);
        return true;
    }

    /// <summary>The root, as the message of a missing-folder error shows it.</summary>
    public override string ToString() => root;

    private string Full(string path) =>
        path.Length == 0 ? root : Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));

    private string Relative(string full) => Path.GetRelativePath(root, full).Replace(Path.DirectorySeparatorChar, '/');

    private ExportEntry Entry(FileInfo info) =>
        new(Relative(info.FullName), info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
}

/// <summary>Export locations that are plain folders on the local disk.</summary>
public sealed class DiskExportLocations : IExportLocations
{
    /// <summary>The one instance; it holds no state.</summary>
    public static DiskExportLocations Instance { get; } = new();

    private DiskExportLocations() { }

    public IExportFolder Open(string location) => new DiskExportFolder(location);

    /// <summary>The folder's own name with its parent's: "Backup/Markdown".</summary>
    public string Describe(string location)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(location);
        var name = Path.GetFileName(trimmed);
        var parent = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? string.Empty);
        return string.IsNullOrEmpty(parent) ? (name.Length == 0 ? location : name) : $"{parent}/{name}";
    }
}
