/*
 * Bundles the application's services into one object that is handed to the App, its host and the
 * main view factory. Most services come in as constructor arguments. Two are built here:
 * ReminderActions, from the stickers, reminders, reminder log and clock, and ExportedContent, from
 * the exported-content file path. Sync is optional and stays null when not supplied, while export
 * locations fall back to the disk implementation. Disposing releases only the storage handle that
 * was passed in; none of the other services are disposed here.
 */
using Belvarix.Core.Services;
using Belvarix.Core.Services.Export;
using Belvarix.Core.Storage;
using Belvarix.Core.Sync;
using Belvarix.Ui.Platform;

namespace Belvarix.Ui;

/// <summary>
/// Собранные сервисы приложения.
///
/// Один экземпляр делят все окна: и сеть, и лицензия, и учётные данные
/// должны существовать в единственном числе, иначе состояние рассинхронизируется.
/// Платформенные сервисы — это контракты; конкретная реализация выбирается в
/// <see cref="Program"/> по ОС и может быть заменена тестовой.
/// </summary>
public sealed class AppEnvironment : IDisposable
{
    /// <summary>
    /// Owned by this object and released in Dispose, which App calls from its shutdown handler.
    /// </summary>
    private IDisposable _storage;

    public AppEnvironment(
        StickerService stickers,
        SettingsService settings,
        ReminderService reminders,
        IReminderLogStore reminderLog,
        AttachmentService attachments,
        IWindowChrome chrome,
        IScreenPointer pointer,
        IAutostart autostart,
        IAudioCue audio,
        INotificationGate gate,
        ITaskbarTheme taskbar,
        IUpdater updater,
        TimeProvider clock,
        IDisposable storage,
        SyncService? sync = null,
        IExportLocations? exportLocations = null)
    {
        this._storage = storage;
        Stickers = stickers;
        Settings = settings;
        Reminders = reminders;
        ReminderLog = reminderLog;
        // Built from the same instances stored below, so reminder actions act on the very services
        // the rest of the app sees.
        ReminderActions = new ReminderActions(stickers, reminders, reminderLog, clock);
        Attachments = attachments;
        Chrome = chrome;
        Pointer = pointer;
        Autostart = autostart;
        Audio = audio;
        Gate = gate;
        Taskbar = taskbar;
        Updater = updater;
        Clock = clock;
        Sync = sync;
        ExportLocations = exportLocations ?? DiskExportLocations.Instance;
        ExportedContent = new ExportedContent(AppPaths.ExportedContentFile);
    }

    public StickerService Stickers { get; }
    public SettingsService Settings { get; }
    public ReminderService Reminders { get; }
    public IReminderLogStore ReminderLog { get; }
    public ReminderActions ReminderActions { get; }
    public AttachmentService Attachments { get; }
    public IWindowChrome Chrome { get; }
    public IScreenPointer Pointer { get; }
    public IAutostart Autostart { get; }
    public IAudioCue Audio { get; }
    public INotificationGate Gate { get; }
    public ITaskbarTheme Taskbar { get; }
    public IUpdater Updater { get; }
    public TimeProvider Clock { get; }
    /// <summary>
    /// Null when no sync service was supplied, so callers must check it before use.
    /// </summary>
    public SyncService? Sync { get; }
    public IExportLocations ExportLocations { get; }
    public ExportedContent ExportedContent { get; }

    /// <summary>
    /// Disposes only storage.
    /// </summary>
    public void Dispose() => _storage.Dispose();
}
