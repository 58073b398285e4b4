using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Export;
using Belvarix.Core.Storage;
using Belvarix.Ui.Services;
using Microsoft.Extensions.Time.Testing;
using SkiaSharp;

namespace Belvarix.Tests;

/// <summary>
/// Each test works in its own temp folder. Databases are named per test so an import can go into a
/// second, empty one.
/// </summary>
public sealed class ExportTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("belvarix-export-").FullName;
    private readonly List<BelvarixDatabase> _open = [];

    private string Folder => Path.Combine(_root, "out");

    private (StickerService Stickers, AttachmentService Attachments) Data(string name)
    {
        var database = new BelvarixDatabase(Path.Combine(_root, name + ".db"));
        _open.Add(database);
        var stickers = new StickerService(new SqliteStickerStore(database, new JsonPayloadCodec()));
        stickers.Load();
        // Attachments load after the stickers because Load takes the sticker tombstones.
        var attachments = new AttachmentService(new SqliteAttachmentStore(database));
        attachments.Load(stickers.Tombstones());
        return (stickers, attachments);
    }

    /// <summary>The manual export as Settings → Data runs it.</summary>
    private static ExportResult ExportNow(string folder, StickerService stickers, AttachmentService attachments) =>
        new FolderExporter().Reconcile(DiskExportLocations.Instance.Open(folder),
            stickers.Snapshot(), stickers.Tombstones(), attachments.ExportSource());

    /// <summary>
    /// The settings and journals sit under the temp root. The clock is real, so tests end with
    /// Stop, which writes pending changes, rather than waiting out the debounce.
    /// </summary>
    private AutoExportScheduler Scheduler(StickerService stickers, AttachmentService attachments, AutoExportMode mode, string folder)
    {
        var settings = new SettingsService(Path.Combine(_root, "settings.json"));
        settings.Update(settings.Current with { AutoExportEnabled = true, AutoExportFolder = folder, AutoExportMode = mode });
        return new AutoExportScheduler(stickers, settings, new AutoExportJournal(Path.Combine(_root, "autoexport.json")),
            TimeProvider.System, attachments, DiskExportLocations.Instance, new ExportedContent(Path.Combine(_root, "exported.json")));
    }

    private static Sticker Note(StickerService stickers, string title, StickerColor color, params string[] tags)
    {
        var sticker = stickers.Create(color, tags: tags);
        return stickers.Update(sticker.Id, sticker.Payload with { Title = title, Text = $"# {title}\n- [ ] one" });
    }

    /// <summary>
    /// Only the top level of the folder or subfolder is listed, so notes under the deleted folder
    /// or Attachments are not counted here.
    /// </summary>
    private string[] Notes(string under = "") =>
        [.. Directory.GetFiles(Path.Combine(Folder, under), "*.md").Select(Path.GetFileName).Order()!];

    public void Dispose()
    {
        _open.ForEach(database => database.Dispose());
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void ExportNowWritesOneNotePerStickerWithItsAttachments()
    {
        var (stickers, attachments) = Data("a");
        var milk = Note(stickers, "Milk", StickerColor.Blue, "home");
        Note(stickers, "Call", StickerColor.Rose);
        attachments.Add(milk.Id, "photo.png", "image/png", [1, 2, 3], null);
        Directory.CreateDirectory(Folder);

        var result = ExportNow(Folder, stickers, attachments);

        Assert.Equal(2, result.Count);
        Assert.Equal(2, Notes().Length);
        var milkFile = Directory.GetFiles(Folder, "*Milk.md").Single();
        var stem = Path.GetFileNameWithoutExtension(milkFile);
        Assert.Contains($"file: \"Attachments/{stem}/photo.png\"", File.ReadAllText(milkFile));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(Folder, "Attachments", stem, "photo.png")));
        // Nothing changed since the first export, so a second one must write no file.
        Assert.Equal(0, ExportNow(Folder, stickers, attachments).Written);
    }

    [Fact]
    public void AutoExportAfterEditsUpdatesTheFileAndMovesADeletedOneToDeleted()
    {
        var (stickers, attachments) = Data("a");
        var milk = Note(stickers, "Milk", StickerColor.Blue);
        var call = Note(stickers, "Call", StickerColor.Rose);
        Directory.CreateDirectory(Folder);
        ExportNow(Folder, stickers, attachments);
        var scheduler = Scheduler(stickers, attachments, AutoExportMode.AfterEdit, Folder);
        // With passNow false, starting runs no export, so the edits below are the only pending
        // work.
        scheduler.Start(passNow: false);

        stickers.Update(milk.Id, stickers.Find(milk.Id)!.Payload with { Text = "# Milk\n- [x] one" });
        stickers.Delete(call.Id);
        // Closing writes the pending change at once, as the debounce would a few seconds later.
        scheduler.Stop();

        Assert.Contains("- [x] one", File.ReadAllText(Path.Combine(Folder, Assert.Single(Notes()))));
        // A deleted sticker's note is moved into the deleted folder, not removed. File names carry
        // a prefix before the title, hence the check on the ending only.
        Assert.EndsWith(" Call.md", Assert.Single(Notes(FolderExporter.DeletedFolderName)));
        Assert.Equal(ExportFailure.None, scheduler.Status.Failure);
    }

    /// <summary>The folder on disk with every file held open by another program, so Windows refuses to delete it.</summary>
    private sealed class HeldOpen(string root) : IExportFolder
    {
        private readonly DiskExportFolder _disk = new(root);
        public bool KeepsTime => _disk.KeepsTime;
        public bool Exists() => _disk.Exists();
        public IReadOnlyList<ExportEntry> List(string directory, string extension) => _disk.List(directory, extension);
        public ExportEntry? Find(string path) => _disk.Find(path);
        public string ReadText(string path) => _disk.ReadText(path);
        public byte[] ReadBytes(string path) => _disk.ReadBytes(path);
        public void Write(string path, byte[] content, DateTimeOffset stamp) => _disk.Write(path, content, stamp);
        public void Move(string from, string to, DateTimeOffset stamp) => _disk.Move(from, to, stamp);
        public void Delete(string path) => throw new IOException($"{path} is open in another program");
        public bool DeleteIfEmpty(string directory) => _disk.DeleteIfEmpty(directory);
    }

    [Fact]
    public void AnExpiredDeletedNoteHeldOpenStaysAndTheLiveNotesAreStillWritten()
    {
        var (stickers, attachments) = Data("a");
        var milk = Note(stickers, "Milk", StickerColor.Blue);
        var call = Note(stickers, "Call", StickerColor.Rose);
        Directory.CreateDirectory(Folder);
        ExportNow(Folder, stickers, attachments);
        stickers.Delete(call.Id);
        ExportNow(Folder, stickers, attachments);
        stickers.Update(milk.Id, stickers.Find(milk.Id)!.Payload with { Text = "# Milk\n- [x] one" });

        // A day past DeletedKeep, the note in the deleted folder is old enough that the exporter
        // tries to delete it.
        var later = new FakeTimeProvider(DateTimeOffset.UtcNow + FolderExporter.DeletedKeep + TimeSpan.FromDays(1));
        // The failing delete must not stop the pass: the edited live note is still written.
        new FolderExporter(later).Reconcile(new HeldOpen(Folder), stickers.Snapshot(), stickers.Tombstones(), attachments.ExportSource());

        Assert.Contains("- [x] one", File.ReadAllText(Path.Combine(Folder, Assert.Single(Notes()))));
        Assert.EndsWith(" Call.md", Assert.Single(Notes(FolderExporter.DeletedFolderName)));
    }

    [Fact]
    public void AMissingFolderEndsInTheFolderMissingFailure()
    {
        var (stickers, attachments) = Data("a");
        Note(stickers, "Milk", StickerColor.Blue);
        // The folder is never created, so the export on start finds it missing.
        var scheduler = Scheduler(stickers, attachments, AutoExportMode.OnStart, Path.Combine(_root, "removed"));
        scheduler.Start(passNow: false);

        scheduler.Stop();

        Assert.Equal(ExportFailure.FolderMissing, scheduler.Status.Failure);
        Assert.NotNull(scheduler.Status.LastFailure);
        // The exporter reports the missing folder instead of making it.
        Assert.False(Directory.Exists(Path.Combine(_root, "removed")));
    }

    [Fact]
    public void ImportIntoAFreshDatabaseBringsTheStickersBackAndTwiceAddsNothing()
    {
        var (stickers, attachments) = Data("a");
        var milkNote = Note(stickers, "Milk", StickerColor.Blue, "home", "shop");
        var call = Note(stickers, "Call", StickerColor.Rose);
        // A real 8×8 PNG, so the import can read a width and make a thumbnail.
        using (var bitmap = new SKBitmap(8, 8))
        {
            bitmap.Erase(SKColors.Red);
            attachments.Add(milkNote.Id, "dot.png", "image/png", bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray(), null);
        }
        attachments.Add(milkNote.Id, "list.txt", "text/plain", [1, 2, 3], null);
        attachments.Add(milkNote.Id, "plan.md", "text/markdown", "- [ ] pack"u8.ToArray(), null);
        attachments.Add(call.Id, "gone.txt", "text/plain", [4], null);
        Directory.CreateDirectory(Folder);
        ExportNow(Folder, stickers, attachments);
        // A note written by hand, without a header, and a listed file deleted from the folder.
        File.WriteAllText(Path.Combine(Folder, "Plain.md"), "just text");
        File.Delete(Directory.GetFiles(Folder, "gone.txt", SearchOption.AllDirectories).Single());

        var source = new FolderExportSource(DiskExportLocations.Instance.Open(Folder));
        var b = Data("b");
        var first = b.Stickers.Import(source, b.Attachments, Prepare);
        // The second import runs after a restart, on the stickers read back from the database.
        var (fresh, freshAttachments) = Data("b");
        var second = fresh.Import(source, freshAttachments, Prepare);

        // Three stickers come in: Milk, Call and the hand-written Plain.
        Assert.Equal((3, 0), (first.Added, first.Skipped));
        // Every sticker is matched by id on the second run, so all three count as unchanged and
        // none is added.
        Assert.Equal((0, 0, 3), (second.Added, second.Updated, second.Unchanged));
        Assert.Equal(3, fresh.Snapshot().Count);
        var milk = fresh.Snapshot().Single(sticker => sticker.Payload.Title == "Milk");
        var original = stickers.Snapshot().Single(sticker => sticker.Payload.Title == "Milk");
        Assert.Equal((original.Id, original.Payload.Text, StickerColor.Blue), (milk.Id, milk.Payload.Text, milk.Payload.Color));
        Assert.Equal(["home", "shop"], milk.Payload.Tags);
        // Times come back to the millisecond, so two files made within one may swap places: compared by id.
        Assert.Equal(attachments.For(milk.Id).Select(info => (info.Id, info.Name, info.Mime, info.CreatedAt.ToUnixTimeMilliseconds())).Order(),
            freshAttachments.For(milk.Id).Select(info => (info.Id, info.Name, info.Mime, info.CreatedAt.ToUnixTimeMilliseconds())).Order());
        Assert.All(freshAttachments.For(milk.Id), info => Assert.Equal(attachments.ReadData(info.Id), freshAttachments.ReadData(info.Id)));
        var image = freshAttachments.For(milk.Id).Single(info => info.Name == "dot.png");
        Assert.Equal(8, image.Width);
        Assert.NotNull(freshAttachments.ReadThumbnail(image.Id));
        Assert.Empty(freshAttachments.For(call.Id));
        Assert.Equal("just text", fresh.Snapshot().Single(sticker => sticker.Payload.Title == "Plain").Payload.Text);
        // The id written into the hand-made note keeps the next export from writing it twice.
        ExportNow(Folder, fresh, freshAttachments);
        Assert.Equal(3, Notes().Length);
    }

    /// <summary>The thumbnail an import gives an image, as Settings → Data runs it.</summary>
    private static (byte[]?, int?, int?) Prepare(string name, byte[] data)
    {
        var (_, thumbnail, width, height) = AttachmentIntake.Preview(name, data);
        return (thumbnail, width, height);
    }

    /// <summary>
    /// An absolute Unix path, a drive path, a climb out with "..", and a file not under
    /// Attachments.
    /// </summary>
    [Theory]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    [InlineData("Attachments/../../secret.txt")]
    [InlineData("notes.md")]
    public void NormalizeRefusesPathsOutsideTheAttachmentsFolder(string file) =>
        Assert.Null(AttachmentLayout.Normalize(file));

    [Fact]
    public void NormalizeKeepsAPathUnderTheAttachmentsFolder() =>
        Assert.Equal("Attachments/2026-01-01 Milk/photo.png", AttachmentLayout.Normalize("Attachments\\2026-01-01 Milk/./photo.png"));
}
