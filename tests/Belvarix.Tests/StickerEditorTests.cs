/*
 * Tests the sticker window's editor over real services on a SQLite file and a fake clock. It
 * covers deferred saving of typed text, task toggles, reminder presets and weekly repeats, the
 * custom date check, attachments by drop and clipboard, sharing as markdown, and taking in a
 * change made elsewhere. Each Start builds a fresh set of services over the same folder, so a
 * later Start reading a value back proves it reached the database. Every database opened is
 * tracked, so Dispose closes them all before deleting the folder.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Belvarix.Core.Markdown;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;
using Belvarix.Ui.Views;
using SkiaSharp;
using Microsoft.Extensions.Time.Testing;

namespace Belvarix.Tests;

/// <summary>The sticker window's editor over the real services and a SQLite file, joined as StickerHost joins them.</summary>
public sealed class StickerEditorTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("belvarix-editor-").FullName;
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero));
    private readonly List<BelvarixDatabase> _open = [];

    /// <summary>The services of one run of the program over the same data folder.</summary>
    private sealed record Run(StickerService Stickers, SettingsService Settings, ReminderService Reminders, AttachmentService Attachments);

    /// <summary>
    /// Loads in order: stickers, then attachments given their tombstones, then reminder state from
    /// the stickers' snapshot.
    /// </summary>
    private Run Start()
    {
        var database = new BelvarixDatabase(Path.Combine(_folder, "belvarix.db"));
        _open.Add(database);
        var stickers = new StickerService(new SqliteStickerStore(database, new JsonPayloadCodec()), _clock);
        stickers.Load();
        var attachments = new AttachmentService(new SqliteAttachmentStore(database), _clock);
        attachments.Load(stickers.Tombstones());
        var reminders = new ReminderService(new SqliteReminderStateStore(database), _clock);
        reminders.Load(stickers.Snapshot());
        return new Run(stickers, new SettingsService(Path.Combine(_folder, "settings.json")), reminders, attachments);
    }

    /// <summary>
    /// Each call builds a new editor over the sticker as Find returns it at that moment.
    /// </summary>
    private StickerEditorViewModel Open(Run run, Guid id) =>
        new(run.Stickers, run.Settings, run.Reminders, _clock, run.Stickers.Find(id)!, run.Attachments,
            new AttachmentIntake(run.Attachments, run.Settings, _clock), new AttachmentFiles(run.Attachments));

    public void Dispose()
    {
        // Closes every database that Start opened, since the folder cannot be removed while they
        // are open.
        _open.ForEach(database => database.Dispose());
        Directory.Delete(_folder, recursive: true);
    }

    [AvaloniaFact]
    public void TypedMarkdownIsWrittenOnFlushAndReadBackAfterARestart()
    {
        var run = Start();
        var id = run.Stickers.Create().Id;
        var editor = Open(run, id);

        editor.Text = "# Plan\n- [ ] milk";
        // Typing is written only once it settles (or on close).
        Assert.Equal("", run.Stickers.Find(id)!.Payload.Text);
        // Flush writes the pending text at once.
        editor.Flush();

        // A fresh Start reads from the database, so this proves the text was stored and not only
        // held in memory.
        Assert.Equal("# Plan\n- [ ] milk", Start().Stickers.Find(id)!.Payload.Text);
    }

    [AvaloniaFact]
    public void ToggleTaskFlipsTheBoxInTheText()
    {
        var run = Start();
        var sticker = run.Stickers.Create();
        run.Stickers.Update(sticker.Id, sticker.Payload with { Text = "Shop\n\n- [ ] milk\n- [ ] bread" });
        var editor = Open(run, sticker.Id);
        Assert.True(editor.IsViewing);

        // The second block is the list, and its second item holds the bread task. ToggleTask takes
        // that task's Offset into the text.
        var bread = ((NoteList)editor.Document.Blocks[1]).Items[1].Task!;
        editor.ToggleTask(bread.Offset);

        // The toggle is saved without a Flush, and the reparsed document shows the box checked.
        Assert.Equal("Shop\n\n- [ ] milk\n- [x] bread", run.Stickers.Find(sticker.Id)!.Payload.Text);
        Assert.True(((NoteList)editor.Document.Blocks[1]).Items[1].Task!.Checked);
    }

    [AvaloniaFact]
    public void PresetReminderAndWeeklyRepeatAreSavedToTheSticker()
    {
        var run = Start();
        var id = run.Stickers.Create().Id;
        var editor = Open(run, id);

        editor.SetPresetCommand.Execute("morning");
        // The "morning" preset stores the instant that ReminderPresets computes from the same fake
        // clock.
        Assert.Equal(ReminderPresets.TomorrowMorning(_clock), run.Stickers.Find(id)!.Payload.Reminder!.At);

        editor.RefreshPresets();
        editor.RepeatMode = RepeatMode.Days;
        foreach (var day in editor.Days)
            day.IsChecked = false;
        // A weekly repeat with no day would never fire: it can't be applied.
        Assert.False(editor.ApplyRepeatCommand.CanExecute(null));
        editor.Days.Single(d => d.Day == DayOfWeek.Monday).IsChecked = true;
        editor.Days.Single(d => d.Day == DayOfWeek.Wednesday).IsChecked = true;
        Assert.True(editor.ApplyRepeatCommand.CanExecute(null));
        editor.ApplyRepeatCommand.Execute(null);

        var rule = Start().Stickers.Find(id)!.Payload.Reminder!;
        // Monday and Wednesday become the iCalendar-style rule FREQ=WEEKLY;BYDAY=MO,WE, with the
        // time of day kept separately as 09:00.
        Assert.Equal(("FREQ=WEEKLY;BYDAY=MO,WE", new TimeOnly(9, 0)), (rule.Rule, rule.Time));
        Assert.False(string.IsNullOrEmpty(editor.RepeatLabel));
    }

    [AvaloniaFact]
    public void CustomDateAlreadyPassedCannotBeSet()
    {
        var run = Start();
        var editor = Open(run, run.Stickers.Create().Id);
        editor.RefreshPresets();
        // The default custom values can be applied.
        Assert.True(editor.ApplyCustomCommand.CanExecute(null));

        // The values are formatted with the localizer's formats, so the editor parses them as a
        // user would type them. 09:00 on the clock's own day is already past the fake 10:00.
        editor.CustomTime = new TimeOnly(9, 0).ToString("t", Belvarix.Ui.Localization.Localizer.Instance.Formats);
        editor.CustomDate = new DateOnly(2026, 12, 14).ToString("d", Belvarix.Ui.Localization.Localizer.Instance.Formats);

        Assert.False(editor.ApplyCustomCommand.CanExecute(null));
        Assert.NotNull(editor.CustomError);
    }

    [AvaloniaFact]
    public async Task ImageAndTextFileBecomeAttachmentsAndAnOversizedOneIsRefused()
    {
        var picture = Path.Combine(_folder, "dot.png");
        // An 8x8 red PNG, a short text file, and an 11 MiB file of zeros, which the intake is
        // expected to refuse.
        using (var bitmap = new SKBitmap(8, 8))
        {
            bitmap.Erase(SKColors.Red);
            File.WriteAllBytes(picture, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        var text = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(text, "hello");
        var big = Path.Combine(_folder, "big.bin");
        File.WriteAllBytes(big, new byte[11 * 1024 * 1024]);
        var run = Start();
        var id = run.Stickers.Create().Id;
        var editor = Open(run, id);

        // Files as a drop hands them over: storage items of local paths.
        var storage = new Window().StorageProvider;
        var files = new List<IStorageItem>();
        foreach (var path in new[] { picture, text, big })
            files.Add((await storage.TryGetFileFromPathAsync(path))!);
        await editor.AddFilesAsync(files);

        // The PNG shows as a picture and the text file does not. The refused file is only named in
        // the message, and after a restart exactly the two accepted files are stored.
        Assert.Equal([("dot.png", true), ("notes.txt", false)],
            editor.Attachments.Select(tile => (tile.Name, tile.ShowPicture)).OrderBy(tile => tile.Name));
        Assert.Contains("big.bin", editor.AttachmentMessage);
        var restarted = Start();
        Assert.Equal(["dot.png", "notes.txt"], restarted.Attachments.For(id).Select(info => info.Name).Order());
    }

    [AvaloniaFact]
    public async Task ShareWritesTheNoteAsMarkdownBesideItsFiles()
    {
        var text = Path.Combine(_folder, "list.txt");
        File.WriteAllText(text, "eggs");
        var run = Start();
        var sticker = run.Stickers.Create();
        run.Stickers.Update(sticker.Id, sticker.Payload with { Title = "Shop", Text = "- [ ] milk" });
        await Open(run, sticker.Id).AddFilesAsync([(await new Window().StorageProvider.TryGetFileFromPathAsync(text))!]);
        var sharing = new StickerSharing(run.Stickers, run.Attachments, new AttachmentFiles(run.Attachments), run.Settings);

        // Prepare returns the note first, as its title plus .md, then the attachments. The
        // markdown is the title as a heading, a blank line, the text and a final newline.
        var paths = sharing.Prepare(sticker.Id);

        Assert.Equal(["Shop.md", "list.txt"], paths.Select(Path.GetFileName));
        Assert.Equal("# Shop\n\n- [ ] milk\n", File.ReadAllText(paths[0]));
        Assert.Equal("eggs", File.ReadAllText(paths[1]));
    }

    [AvaloniaFact]
    public void AnEditFromElsewhereIsTakenWithoutLosingWhatIsBeingTyped()
    {
        var run = Start();
        var id = run.Stickers.Create().Id;
        var editor = Open(run, id);
        editor.Text = "typing";

        // Another device changed the colour meanwhile; the service raises it as StickerHost passes it on.
        var remote = run.Stickers.Update(id, run.Stickers.Find(id)!.Payload with { Color = StickerColor.Blue });
        editor.ApplyExternal(remote);
        editor.Flush();

        var saved = run.Stickers.Find(id)!.Payload;
        Assert.Equal(("typing", StickerColor.Blue), (saved.Text, saved.Color));
    }

    [AvaloniaFact]
    public void WindowOpensWithTheModelAndSavesOnClose()
    {
        var run = Start();
        var id = run.Stickers.Create().Id;
        var window = new StickerWindow { Model = Open(run, id) };
        window.Show();

        // Ctrl+B bolds the selection through the box's own edit.
        var body = window.FindControl<TextBox>("BodyBox")!;
        // The selection from 4 to 8 covers "milk", so Ctrl+B wraps it in ** in the model's text.
        body.Text = "buy milk";
        body.Focus();
        body.SelectionStart = 4;
        body.SelectionEnd = 8;
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Assert.Equal("buy **milk**", window.Model.Text);

        // Closing the window saves, as the fresh Start below reads the bolded text back.
        window.Close();
        Assert.Equal("buy **milk**", Start().Stickers.Find(id)!.Payload.Text);
    }

    [AvaloniaFact]
    public void EnterInTheTagBoxAddsTheTag()
    {
        var run = Start();
        var id = run.Stickers.Create().Id;
        var window = new StickerWindow { Model = Open(run, id) };
        window.Show();

        // Enter in the # flyout's box adds the tag, as its Add button does.
        var hash = window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "#"));
        // The flyout is shown and jobs run before the search; its content is a Grid holding the
        // single tag box.
        hash.Flyout!.ShowAt(hash);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var box = ((Grid)((Flyout)hash.Flyout).Content!).Children.OfType<TextBox>().Single();
        box.Focus();
        box.Text = "work";
        // The key goes to the box's own top level, which the flyout's popup owns, rather than to
        // the sticker window.
        TopLevel.GetTopLevel(box)!.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        Assert.Equal(["work"], run.Stickers.Find(id)!.Payload.Tags);
    }

    [AvaloniaFact]
    public async Task CtrlVAttachesAFileOnTheClipboardAndStillPastesText()
    {
        var text = Path.Combine(_folder, "list.txt");
        File.WriteAllText(text, "eggs");
        var run = Start();
        var window = new StickerWindow { Model = Open(run, run.Stickers.Create().Id) };
        window.Show();
        var body = window.FindControl<TextBox>("BodyBox")!;
        body.Focus();

        await window.Clipboard!.SetFilesAsync([(await window.StorageProvider.TryGetFileFromPathAsync(text))!]);
        // With a file on the clipboard, Ctrl+V attaches it in the background, so the test polls up
        // to 100 times at 20 ms.
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        for (var wait = 0; wait < 100 && window.Model.Attachments.Count == 0; wait++)
            await Task.Delay(20);
        await window.Clipboard.SetTextAsync("milk");
        // With text on the clipboard the same keys paste into the body as usual; the test polls
        // again until the box has text.
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        for (var wait = 0; wait < 100 && body.Text is not { Length: > 0 }; wait++)
            await Task.Delay(20);

        Assert.Equal(["list.txt"], window.Model.Attachments.Select(tile => tile.Name));
        Assert.Equal("milk", body.Text);
    }
}
