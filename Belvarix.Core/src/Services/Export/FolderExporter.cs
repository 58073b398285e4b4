using Belvarix.Core.Model;

namespace Belvarix.Core.Services.Export;

/// <summary>
/// Keeps a folder of markdown stickers in step with the local database: written stickers
/// are stamped with the moment they last changed, so a file whose stamp still matches
/// is left alone on the next pass.
/// </summary>
public sealed class FolderExporter
{
    /// <summary>
    /// The folder stamped deleted stickers go to; their files keep the deletion moment as their
    /// time, which pruning measures against DeletedKeep.
    /// </summary>
    public const string DeletedFolderName = "Deleted";
    /// <summary>The name the deleted folder had before; its contents move into <see cref="DeletedFolderName"/>.</summary>
    public const string LegacyDeletedFolderName = "Удалённые";

    /// <summary>
    /// How long files stay in the deleted folder before they are pruned.
    /// </summary>
    public static readonly TimeSpan DeletedKeep = TimeSpan.FromDays(30);
    /// <summary>
    /// How much a file's own timestamp may be off by and still be taken as telling when
    /// its content last changed. A 2-second filesystem (FAT) rounds times down to an
    /// even number of seconds, so a file freshly copied into the folder comes back up to
    /// two seconds older than its content.
    /// </summary>
    private static readonly TimeSpan TimeSlack = TimeSpan.FromSeconds(2);
    /// <summary>
    /// No byte-order mark, so the written bytes are exactly the rendered text.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// Optional record of rendered texts; null means nothing is remembered or saved.
    /// </summary>
    private readonly ExportedContent? _written;
    private readonly TimeProvider _time;

    public FolderExporter(TimeProvider? timeProvider = null,
        ExportedContent? written = null)
    {
        _written = written;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Brings the folder into line with the database: writes stickers that appeared or
    /// changed since the last export (renaming the file when the title, and with it
    /// the name, changes), tidies deleted stickers' files into
    /// the Deleted folder, then forgets what that folder shows once it is 30 days
    /// old. Running it twice in a row is the same as running it once.
    /// </summary>
    public ExportResult Reconcile(string folder,
        IReadOnlyList<Sticker> live,
        IReadOnlyList<(Guid Id, DateTimeOffset DeletedAt)> tombstones,
        IAttachmentSource? attachments = null)
    {
        return Reconcile(new DiskExportFolder(folder), live, tombstones, attachments);
    }

    /// <inheritdoc cref="Reconcile(string, IReadOnlyList{Sticker}, IReadOnlyList{ValueTuple{Guid, DateTimeOffset}}, IAttachmentSource?)"/>
    public ExportResult Reconcile(IExportFolder folder,
        IReadOnlyList<Sticker> live,
        IReadOnlyList<(Guid Id, DateTimeOffset DeletedAt)> tombstones,
        IAttachmentSource? attachments = null)
    {
        // A missing folder is an error rather than created, so a wrong path never gets a fresh
        // tree of notes.
        if (!folder.Exists())
        {
            throw new DirectoryNotFoundException(folder.ToString());
        }
        attachments ??= AttachmentSnapshot.Empty;
        try
        {
            return Pass(folder, live, tombstones, attachments);
        }
        finally
        {
            // Saved even when the pass stops partway, so what was already written is remembered.
            _written?.Save();
        }
    }

    private ExportResult Pass(IExportFolder folder, IReadOnlyList<Sticker> live,
        IReadOnlyList<(Guid Id, DateTimeOffset DeletedAt)> tombstones, IAttachmentSource attachments)
    {
        // Old deleted folder is merged first so the scan and pruning below see one Deleted folder.
        MigrateLegacyDeleted(folder);
        // Scanned after the migration and before moving, so files bound for Deleted are known with
        // their ids.
        var files = Scan(folder);
        var deleted = MoveDeleted(folder, files, tombstones);
        // Pruning runs after the move, but moved files carry their deletion time, so a sticker
        // deleted over 30 days ago can be purged in the same pass.
        PruneDeleted(folder);

        var liveIds = live.Select(sticker => sticker.Id).ToHashSet();
        // Paths held by files that are not a live sticker's own file: new names avoid them.
        var taken = files
            .Where(file => file.Id is { } id ? !liveIds.Contains(id) || file.IsDuplicate : true)
            .Select(file => file.Path);
        // Names are chosen only after deleted files are out of the list, so a deleted sticker's
        // path can be reused at once.
        var names = StickerMarkdown.FileNames(live, _time.LocalTimeZone, taken);

        // Duplicates are left out: when two files share an id, the first in case-insensitive path
        // order is the sticker's own file.
        var ownFile = files
            .Where(file => file is { Id: not null, IsDuplicate: false })
            .ToDictionary(file => file.Id!.Value, file => file);

        var plans = live.ToDictionary(
            sticker => sticker.Id,
            sticker => AttachmentLayout.Plan(
                Path.GetFileNameWithoutExtension(names[sticker.Id]),
                attachments.For(sticker.Id)));

        // Stale attachments go before new ones are written, so a file kept under a reused path is
        // not deleted after being written.
        RemoveStaleAttachments(folder, live, ownFile, plans);
        WriteAttachments(folder, plans.Values.SelectMany(plan => plan), attachments);

        // Case-insensitive, as displaced paths are matched against claimed names regardless of
        // letter case.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var displaced = new List<string>();
        var updated = 0;

        foreach (var sticker in live)
        {
            var path = names[sticker.Id];
            claimed.Add(path);
            ownFile.TryGetValue(sticker.Id, out var existing);
            var inPlace = existing is not null
                && string.Equals(existing.Path, path, StringComparison.Ordinal);
            // Skipped only when path, change stamp and attachment list all match, which is what
            // keeps a second run from rewriting anything.
            if (inPlace
                && existing!.Updated == sticker.UpdatedAt
                && Key(existing.Attachments) == Key(plans[sticker.Id]))
            {
                continue;
            }

            // A rename that only changes letter case: the old file goes first, as on a
            // case-insensitive file system both names are the same file.
            if (existing is not null && !inPlace
                && string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                folder.Delete(existing.Path);
            }

            var text = StickerMarkdown.Render(sticker, plans[sticker.Id]);
            // The file time is set to the sticker's change time, the stamp checked on the next
            // pass.
            folder.Write(path, Utf8.GetBytes(text), sticker.UpdatedAt);
            _written?.Remember(text);
            updated++;

            // The file under its old name goes, unless another sticker now claims that name.
            if (existing is not null && !inPlace)
            {
                // Deletion waits until every sticker is written, so a swap of names between two
                // stickers does not lose a file another sticker has just taken.
                displaced.Add(existing.Path);
            }
        }

        foreach (var path in displaced.Where(path => !claimed.Contains(path)))
        {
            folder.Delete(path);
        }
        return new ExportResult(updated, deleted, live.Count);
    }

    /// <summary>
    /// Deletes the attachment files that a live sticker's own file lists but that no
    /// sticker's plan keeps any more.
    /// </summary>
    private static void RemoveStaleAttachments(IExportFolder folder,
        IReadOnlyList<Sticker> live,
        IReadOnlyDictionary<Guid, ScannedFile> own,
        IReadOnlyDictionary<Guid, IReadOnlyList<PlannedAttachment>> plans)
    {
        // Case-insensitive: attachment paths differing only in case count as the same file.
        var retained = plans.Values
            .SelectMany(plan => plan)
            .Select(item => AttachmentLayout.Normalize(item.File))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var sticker in live)
        {
            if (!own.TryGetValue(sticker.Id, out var file))
            {
                continue;
            }
            foreach (var stored in file.Attachments)
            {
                var path = AttachmentLayout.Normalize(stored.File);
                if (path is not null && !retained.Contains(path))
                {
                    DeleteFileAndEmptyFolders(folder, path);
                }
            }
        }
    }

    /// <summary>
    /// Copies each planned attachment into the folder, unless a file of the same size is
    /// already there and, where the folder keeps times, carries the attachment's time
    /// within <see cref="TimeSlack"/>.
    /// </summary>
    private static void WriteAttachments(IExportFolder folder,
        IEnumerable<PlannedAttachment> planned,
        IAttachmentSource attachments)
    {
        foreach (var item in planned)
        {
            var path = AttachmentLayout.Normalize(item.File);
            if (path is null)
            {
                continue;
            }
            var existing = folder.Find(path);
            // Without kept times size alone decides; with them a time within two seconds also
            // counts as unchanged.
            if (existing is not null && existing.Size == item.Info.Size
                && (!folder.KeepsTime || (existing.Modified - item.Info.CreatedAt).Duration() <= TimeSlack))
            {
                continue;
            }
            // A null read leaves the attachment unwritten and does not stop the pass.
            var data = attachments.ReadData(item.Info.Id);
            if (data is not null)
            {
                folder.Write(path, data, item.Info.CreatedAt);
            }
        }
    }

    /// <summary>
    /// Moves the files of deleted stickers into the Deleted folder, stamped with the
    /// moment of deletion, and takes them out of the scanned list. Returns how many moved.
    /// </summary>
    private static int MoveDeleted(IExportFolder folder,
        List<ScannedFile> files,
        IReadOnlyList<(Guid Id, DateTimeOffset DeletedAt)> tombstones)
    {
        var deletedAt = tombstones.ToDictionary(tombstone => tombstone.Id, tombstone => tombstone.DeletedAt);
        var moved = 0;
        // Iterates a copy, as matching entries are removed from files during the loop.
        foreach (var file in files.ToList())
        {
            if (file.Id is { } id && deletedAt.TryGetValue(id, out var when))
            {
                try
                {
                    folder.Move(file.Path, DiskExportFolder.Join(DeletedFolderName, file.Path), when);
                }
                catch (IOException)
                {
                    // The file may be held open elsewhere; the next pass tries again.
                    continue;
                }
                // Only files that really moved leave the list; a locked one stays and keeps its
                // path from being taken by a new name.
                files.Remove(file);
                moved++;
            }
        }
        return moved;
    }

    /// <summary>
    /// Moves what is left under the deleted folder's old name into
    /// <see cref="DeletedFolderName"/> and removes the old folder once it is empty.
    /// </summary>
    private static void MigrateLegacyDeleted(IExportFolder folder)
    {
        try
        {
            // Every file is moved, whatever its extension, flattened to its file name inside
            // Deleted.
            var entries = folder.List(LegacyDeletedFolderName, string.Empty);
            if (entries.Count == 0)
            {
                folder.DeleteIfEmpty(LegacyDeletedFolderName);
                return;
            }
            foreach (var entry in entries)
            {
                try
                {
                    folder.Move(entry.Path,
                        DiskExportFolder.Join(DeletedFolderName, Path.GetFileName(entry.Path)),
                        entry.Modified);
                }
                catch (IOException)
                {
                    // Left in place; the next pass tries again.
                }
            }
            folder.DeleteIfEmpty(LegacyDeletedFolderName);
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes the notes in the Deleted folder that are older than <see cref="DeletedKeep"/>,
    /// together with the attachments their front matter lists.
    /// </summary>
    private void PruneDeleted(IExportFolder folder)
    {
        var threshold = _time.GetUtcNow() - DeletedKeep;
        foreach (var entry in folder.List(DeletedFolderName, StickerMarkdown.Extension))
        {
            // Example: with now at day 40 and a 30-day keep, a file stamped day 12 is pruned and
            // one stamped day 10 after midnight of day 10 as well; day 15 stays.
            if (entry.Modified >= threshold)
            {
                continue;
            }
            var sticker = TryReadHeader(folder, entry.Path);
            if (sticker is not null)
            {
                foreach (var attachment in sticker.AttachmentList)
                {
                    var path = AttachmentLayout.Normalize(attachment.File);
                    if (path is not null)
                    {
                        DeleteFileAndEmptyFolders(folder, path);
                    }
                }
            }
            // The note is deleted even when its header cannot be read, so only its attachments are
            // left behind then.
            try
            {
                folder.Delete(entry.Path);
            }
            catch (IOException)
            {
                // The file may be held open elsewhere; the next pass tries again.
            }
        }
    }

    /// <summary>
    /// Deletes an attachment file, then the folders above it that are left empty, up to
    /// and including the attachments root. Files outside an attachments root are deleted
    /// but their folders are left alone. Errors from the file system are ignored.
    /// </summary>
    private static void DeleteFileAndEmptyFolders(IExportFolder folder, string path)
    {
        try
        {
            folder.Delete(path);

            // Both root names are checked, so attachments under either are tidied.
            var root = new[] { AttachmentLayout.Folder, AttachmentLayout.LegacyFolder }
                .FirstOrDefault(name => path.StartsWith(name + "/",
                    StringComparison.OrdinalIgnoreCase));
            if (root is null)
            {
                return;
            }
            for (var folderPath = Parent(path);
                 folderPath is not null && (folderPath.StartsWith(root + "/",
                     StringComparison.OrdinalIgnoreCase)
                     || string.Equals(folderPath, root, StringComparison.OrdinalIgnoreCase));
                 folderPath = Parent(folderPath))
            {
                // Stops at the first folder that still holds something, since its parents cannot
                // be empty either.
                if (!folder.DeleteIfEmpty(folderPath))
                {
                    break;
                }
                // The attachments root is the last folder removed.
                if (string.Equals(folderPath, root, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }
        catch (Exception exception) when (exception
            is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string? Parent(string path)
    {
        var slash = path.LastIndexOf('/');
        // Paths use forward slashes; a top-level path has no parent and ends the walk.
        return slash < 0 ? null : path[..slash];
    }

    private static string Key(IEnumerable<ParsedAttachment> attachments)
    {
        // Order matters: the same attachments listed in another order give a different key and a
        // rewrite.
        return string.Join('\n', attachments
            .Select(item => $"{item.Id:D}|{item.File}"));
    }

    /// <summary>
    /// Built the same way as the key of the attachments read off a file, so the two
    /// compare equal when the file already lists what is planned.
    /// </summary>
    private static string Key(IEnumerable<PlannedAttachment> attachments)
    {
        return string.Join('\n', attachments
            .Select(item => $"{item.Info.Id:D}|{item.File}"));
    }

    /// <summary>
    /// The sticker a file holds, or null when the file cannot be read.
    /// </summary>
    private static ParsedSticker? TryReadHeader(IExportFolder folder, string path)
    {
        try
        {
            return StickerMarkdown.TryParse(folder.ReadText(path), string.Empty);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static List<ScannedFile> Scan(IExportFolder folder)
    {
        var files = new List<ScannedFile>();
        var seen = new HashSet<Guid>();
        // Sorted so which of two files with the same id counts as the duplicate is the same on
        // every pass.
        foreach (var file in folder.List(string.Empty, StickerMarkdown.Extension)
            .OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase))
        {
            string text;
            try
            {
                text = folder.ReadText(file.Path);
            }
            catch (IOException)
            {
                // Locked by another app while it writes it: kept as a file that belongs
                // to no sticker until a later pass can read it.
                files.Add(new ScannedFile(file.Path, null, null, false,
                    Array.Empty<ParsedAttachment>()));
                continue;
            }
            var parsed = StickerMarkdown.TryParse(text, string.Empty);
            files.Add(new ScannedFile(file.Path, parsed?.Id, parsed?.Updated,
                parsed?.Id is { } id && !seen.Add(id), parsed?.AttachmentList
                    ?? Array.Empty<ParsedAttachment>()));
        }
        return files;
    }

    private sealed record ScannedFile(
        string Path, Guid? Id, DateTimeOffset? Updated, bool IsDuplicate,
        IReadOnlyList<ParsedAttachment> Attachments);
}
