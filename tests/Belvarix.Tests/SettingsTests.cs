/*
 * Drives the Settings window's model over a real settings file and SQLite data folder. It checks
 * that a language switch relabels its texts, that page capacity is clamped and saved, and that
 * every choice made through the model is read back by a fresh SettingsService. Start reopens the
 * same settings file and attaches it to the process-wide Localizer, as a program start does. Open
 * builds a model over it with an in-memory autostart, a logged audio cue and the reminder tests'
 * gate. Each model is detached when a test ends.
 */
using Avalonia.Headless.XUnit;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Core.Sync;
using Belvarix.Stubs.Platform;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Platform;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Tests;

/// <summary>
/// The Settings window's model joined as StickerHost.OpenSettings joins it, over a real settings
/// file and data folder.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("belvarix-settings-").FullName;
    private readonly BelvarixDatabase _database;
    private readonly StickerService _stickers;
    private readonly AttachmentService _attachments;
    private readonly SyncService _sync;
    private readonly Autostart _autostart = new();

    public SettingsTests()
    {
        _database = new BelvarixDatabase(Path.Combine(_folder, "belvarix.db"));
        // The services are loaded in order: stickers, then attachments given the stickers'
        // tombstones, then sync over both.
        _stickers = new StickerService(new SqliteStickerStore(_database, new JsonPayloadCodec()), TimeProvider.System);
        _stickers.Load();
        _attachments = new AttachmentService(new SqliteAttachmentStore(_database), TimeProvider.System);
        _attachments.Load(_stickers.Tombstones());
        // Secrets are written to a folder inside the temp folder, so Dispose removes them.
        _sync = new SyncService(new SqliteSyncStateStore(_database), new FileSecretStore(Path.Combine(_folder, "secrets")),
            _stickers, _attachments, TimeProvider.System);
    }

    public void Dispose()
    {
        _database.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private string SettingsFile => Path.Combine(_folder, "settings.json");

    /// <summary>A settings file read afresh, as at a start; the Localizer follows it as App attaches it.</summary>
    private SettingsService Start()
    {
        var settings = new SettingsService(SettingsFile);
        // Localizer.Instance is shared by the whole process, so after this call it follows this
        // file until the next Start attaches another.
        Localizer.Instance.Attach(settings);
        return settings;
    }

    private SettingsViewModel Open(SettingsService settings) =>
        new(settings, _autostart, new LoggedAudioCue(), new ReminderTests.Gate(), () => { }, _stickers, null,
            TimeProvider.System, _attachments, null, null, _sync);

    [AvaloniaFact]
    public void Switching_the_language_relabels_every_block_including_sync()
    {
        var settings = Start();
        var model = Open(settings);
        // English is chosen first, so the Russian checks below prove a change rather than a
        // default.
        model.UseEnglishCommand.Execute(null);
        Assert.Equal(Texts.English.SyncOff, model.SyncSummary);
        Assert.Equal(Texts.English.SyncNever, model.SyncStatus);

        model.UseRussianCommand.Execute(null);

        Assert.Same(Texts.Russian, Localizer.Instance.T);
        // The stack summary embeds the page capacity, so it is compared using the saved value.
        Assert.Equal(Texts.Russian.SummaryPerPage(settings.Current.PageCapacity), model.StackSummary);
        Assert.Equal(Texts.Russian.SyncOff, model.SyncSummary);
        Assert.Equal(Texts.Russian.SyncNever, model.SyncStatus);
        model.Detach();
    }

    [AvaloniaFact]
    public void Page_capacity_stays_in_its_range_and_is_saved()
    {
        var model = Open(Start());
        var (low, high) = AppSettings.CapacityRange;

        // Presses high - low + 1 times, which reaches the top from any starting value in range and
        // presses at least once at the cap. For a range of 3 to 9, that is 7 presses.
        for (var i = 0; i <= high - low; i++)
            model.AddCapacityCommand.Execute(null);
        Assert.Equal(high, model.PageCapacity);
        Assert.False(model.CanAddCapacity);
        // A second SettingsService reads the file itself, proving the value was saved and not only
        // held by the model.
        Assert.Equal(high, new SettingsService(SettingsFile).Current.PageCapacity);

        for (var i = 0; i <= high - low; i++)
            model.DropCapacityCommand.Execute(null);
        Assert.Equal(low, new SettingsService(SettingsFile).Current.PageCapacity);
        model.Detach();
    }

    [AvaloniaFact]
    public void Every_setting_survives_a_restart()
    {
        var model = Open(Start());
        model.UseEnglishCommand.Execute(null);
        model.DateIsoCommand.Execute(null);
        model.Time12Command.Execute(null);
        model.WeekFromMondayCommand.Execute(null);
        model.UseBlackInkCommand.Execute(null);
        model.SelectFontCommand.Execute("Rubik");
        model.ToggleReminderSoundCommand.Execute(null);
        model.PlaceRemindersBelowCommand.Execute(null);
        model.AddSnoozeCommand.Execute(null);
        model.NewDateTomorrowCommand.Execute(null);
        // A snapshot read from disk after every command; the values checked below come from here
        // and from a reopened model.
        var saved = Start().Current;
        model.Detach();

        var reopened = Open(Start());

        // Opening a model must not rewrite the file, so a later read still equals the snapshot.
        Assert.Equal(saved, Start().Current);
        Assert.Equal(UiLanguage.English, saved.Language);
        Assert.True(reopened.IsDateIso && reopened.IsTime12 && reopened.IsWeekStartMonday && reopened.IsBlackInk);
        Assert.Equal("Rubik", saved.FontFamily);
        Assert.False(reopened.ReminderSound);
        Assert.True(reopened.IsPlacementBelow && reopened.IsNewDateTomorrow);
        // A single AddSnooze press raises the default by exactly one.
        Assert.Equal(new AppSettings().SnoozeMinutes + 1, reopened.SnoozeMinutes);
        reopened.Detach();
    }

    /// <summary>The session's autostart entry, kept in memory.</summary>
    private sealed class Autostart : IAutostart
    {
        public bool IsSupported => true;
        public bool IsEnabled { get; private set; }
        /// <summary>
        /// Returns the new state, so a call reports success whenever enabling or disabling is asked
        /// for.
        /// </summary>
        public bool Set(bool enabled) => IsEnabled = enabled;
    }
}
