using System;
using System.Linq;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Export;
using Belvarix.Core.Sync;

namespace Belvarix.Ui.Services;

/// <summary>
/// Что оживляет стикеры в процессе: загрузка данных, слежение за сроками, автовыгрузка и сведение.
/// </summary>
public sealed class StickerCoordinator
{
    private readonly AppEnvironment _environment;
    private readonly OnboardingSet _tips;
    private ReminderRegistry? _registry;
    private ReminderScheduler? _scheduler;
    private AutoExportScheduler? _export;
    private SyncScheduler? _sync;

    /// <param name="tips">Какой набор стикеров первого запуска сеет этот процесс.</param>
    public StickerCoordinator(AppEnvironment environment, OnboardingSet tips = OnboardingSet.Desktop)
    {
        _environment = environment;
        _tips = tips;
    }

    public ReminderRegistry Registry => _registry ?? throw new InvalidOperationException("Сначала Load.");
    public ReminderScheduler Scheduler => _scheduler ?? throw new InvalidOperationException("Сначала Load.");
    public AutoExportScheduler? Export => _export;
    public SyncScheduler? Sync => _sync;

    /// <summary>Приём файлов во вложения.</summary>
    public AttachmentIntake Intake { get; private set; } = null!;

    /// <summary>Доступ к сохранённым вложениям.</summary>
    public AttachmentFiles Files { get; private set; } = null!;

    /// <summary>Передача стикеров наружу.</summary>
    public StickerSharing Sharing { get; private set; } = null!;

    /// <summary>
    /// Читает данные с диска, при первом запуске сеет стартовые стикеры и заводит напоминания. Зовёт оболочка перед тем,
    /// как начнёт что-либо брать из хранилища.
    /// </summary>
    public void Load()
    {
        _environment.Stickers.Load();

        // Start-up notes are seeded only when Onboarding.ShouldGreet allows it for the current
        // settings and loaded stickers.
        if (Onboarding.ShouldGreet(_environment.Settings.Current, _environment.Stickers.Snapshot()))
        {
            Onboarding.Seed(_environment.Stickers, _environment.Clock, Localization.Localizer.Instance.T, _tips);
        }

        // Runs on every load and again on each language change, so the start-up notes follow the
        // current language.
        Onboarding.Retranslate(_environment.Stickers, Localization.Localizer.Instance.T, _tips);
        Localization.Localizer.Instance.Changed += () => Onboarding.Retranslate(_environment.Stickers, Localization.Localizer.Instance.T, _tips);

        if (!_environment.Settings.Current.OnboardingDone)
        {
            _environment.Settings.Update(_environment.Settings.Current with { OnboardingDone = true });
        }

        AttachmentFiles.CleanTemp();

        // Attachments load after the stickers because they take the sticker tombstones.
        _environment.Attachments.Load(_environment.Stickers.Tombstones());
        Intake = new AttachmentIntake(_environment.Attachments, _environment.Settings, _environment.Clock);
        Files = new AttachmentFiles(_environment.Attachments);
        Sharing = new StickerSharing(_environment.Stickers, _environment.Attachments, Files, _environment.Settings);

        // Reminder state is loaded from the sticker snapshot taken after seeding, so any seeded
        // notes are included.
        _environment.Reminders.Load(_environment.Stickers.Snapshot());
        _environment.ReminderActions.ForgetOldHistory();

        // These handlers are set up before any sync scheduler exists, so they use null-conditional
        // calls until StartBackground creates one.
        _environment.Stickers.Updated += (_, _) => _sync?.OnEdit();
        _environment.Stickers.Created += (_, _) => _sync?.OnEdit();
        _environment.Attachments.LocalChanged += _ => _sync?.OnEdit();

        _registry = new ReminderRegistry(_environment.Settings.Current.VisibleReminders);
        // Window capacity follows later settings changes without having to rebuild the registry.
        _environment.Settings.Changed += (_, s) => _registry.SetCapacity(s.VisibleReminders);

        _scheduler = new ReminderScheduler(
            _environment.Stickers,
            _environment.Reminders,
            _environment.Settings,
            _environment.Gate,
            _environment.Clock);

        // Scheduler and registry are linked both ways: a due reminder opens a window, a withdrawal
        // closes it, and a closed window lets the scheduler fire that sticker again.
        _scheduler.Due += _registry.Fire;
        _scheduler.Withdrawn += _registry.Resolve;

        _registry.Resolved += _scheduler.Dismiss;
    }

    /// <summary>Запускает напоминания. <see cref="Load"/> надо вызвать раньше.</summary>
    public void StartReminders() => Scheduler.Start();

    /// <summary>
    /// Запускает автовыгрузку (<see cref="AutoExportScheduler"/>) и, если сведение настроено, <see cref="SyncScheduler"/>.
    /// <paramref name="reloadFromSync"/> вызывается в потоке Avalonia после применения сведённых данных.
    /// </summary>
    public void StartBackground(Action reloadFromSync, bool passOnStart = true)
    {
        _export = new AutoExportScheduler(
            _environment.Stickers,
            _environment.Settings,
            new AutoExportJournal(AppPaths.AutoExportJournalFile),
            _environment.Clock,
            _environment.Attachments,
            _environment.ExportLocations,
            _environment.ExportedContent);
        _export.Start(passOnStart);

        var sync = _environment.Sync;
        if (sync is not null)
        {
            _sync = new SyncScheduler(sync, _environment.Settings, _environment.Clock);
            // Applied can be raised off the UI thread, so the reload is posted to the Avalonia
            // dispatcher. It is joined before Start, so the first pass's changes are not missed.
            sync.Applied += (_, _) => Dispatcher.UIThread.Post(reloadFromSync);
            _sync.Start(passOnStart);
        }
    }

    /// <summary>
    /// With no span given, the snooze length comes from the SnoozeMinutes setting read at the
    /// moment of the call.
    /// </summary>
    public void Snooze(Guid id, TimeSpan? span = null) =>
        Decide(id, () => _environment.ReminderActions.Snooze(id, span ?? TimeSpan.FromMinutes(_environment.Settings.Current.SnoozeMinutes)));

    public void SnoozeTomorrow(Guid id) => Decide(id, () => _environment.ReminderActions.SnoozeTomorrow(id));
    public void Skip(Guid id) => Decide(id, () => _environment.ReminderActions.Skip(id));
    public void Done(Guid id) => Decide(id, () => _environment.ReminderActions.Done(id));

    public void StopExport() => _export?.Stop();

    public void Stop()
    {
        StopExport();

        // Sync gets one last event before it stops, the same event every user decision sends.
        _sync?.OnEvent();
        _sync?.Stop();

        _scheduler?.Stop();
    }

    /// <summary>
    /// The sync event is sent even when the decision is ignored. The action runs only if the
    /// registry shows this reminder as fired, so a stale or repeated click changes nothing.
    /// </summary>
    private void Decide(Guid id, Action decision)
    {
        _sync?.OnEvent();

        if (_registry is null || !_registry.IsFired(id))
        {
            return;
        }

        decision();
        // Resolving after the action makes the registry raise Resolved, which calls Dismiss so the
        // scheduler can fire this sticker again.
        _registry.Resolve(id);
    }
}
