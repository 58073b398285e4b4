using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Export;

namespace Belvarix.Ui.Services;

// Runs the automatic mirror of the stickers into a folder. Shutdown waits at
// most five seconds for a pass still running; every pass journals its outcome.
public sealed class AutoExportScheduler
{
    private StickerService _stickers;
    private SettingsService _settings;
    private AutoExportJournal _journal;
    private TimeProvider _clock;
    private AttachmentService _attachments;
    private IExportLocations _locations;
    private ExportedContent _exported;
    private readonly FolderExporter _exporter;
    private readonly DispatcherTimer _debounce;
    private readonly DispatcherTimer _daily;
    private AppSettings _applied;
    private Task? _running;
    private bool _again;
    private bool _dirty;
    private bool _stopped;

    public AutoExportScheduler(
        StickerService stickers,
        SettingsService settings,
        AutoExportJournal journal,
        TimeProvider clock,
        AttachmentService attachments,
        IExportLocations locations,
        ExportedContent exported)
    {
        _stickers = stickers;
        _settings = settings;
        _journal = journal;
        _clock = clock;
        _attachments = attachments;
        _locations = locations;
        _exported = exported;
        _exporter = new FolderExporter(_clock, _exported);
        _debounce = new DispatcherTimer { Interval = Debounce };
        _daily = new DispatcherTimer { Interval = DailyCheck };
        _applied = _settings.Current;
        Status = _journal.Read();
    }

    public event Action<AutoExportStatus>? StatusChanged;

    public AutoExportStatus Status { get; private set; }

    public IExportLocations Locations => _locations;

    public ExportedContent Exported => _exported;

    // passNow: the first pass is posted at background priority, so the start
    // itself forces no synchronous disk work on the UI thread.
    public void Start(bool passNow = true)
    {
        _stickers.Created += OnStickersChanged;
        _stickers.Updated += OnStickersChanged;
        _stickers.Removed += OnStickersChanged;
        _stickers.Reordered += OnStickersChanged;
        _attachments.Changed += OnAttachmentsChanged;
        _settings.Changed += OnSettingsChanged;
        _debounce.Tick += OnDebounce;
        _daily.Tick += OnDailyCheck;
        _daily.Start();
        if (passNow)
        {
            Dispatcher.UIThread.Post(Run, DispatcherPriority.Background);
        }
    }

    // On show: the mode that mirrors on open runs at once, and a daily mirror
    // runs when its period elapsed.
    public void Enter()
    {
        var settings = _settings.Current;
        if (_stopped || !settings.AutoExportEnabled)
        {
            return;
        }

        // The && binds tighter than ||, so the open mode runs unconditionally and the day check
        // applies only to Daily.
        if (settings.AutoExportMode == AutoExportMode.OnStart
            || settings.AutoExportMode == AutoExportMode.Daily
            && (Status.LastSuccess is not { } last || _clock.GetUtcNow() - last >= Day))
        {
            Run();
        }
    }

    // On hide: a pending change reaches the folder at once.
    public void Leave()
    {
        if (_stopped || !_dirty || _settings.Current is not { AutoExportEnabled: true,
            AutoExportMode: AutoExportMode.AfterEdit })
        {
            return;
        }

        // Stopped first so the debounce does not fire a second pass right after this one.
        _debounce.Stop();
        Run();
    }

    public void Stop()
    {
        if (_stopped)
        {
            return;
        }

        _stopped = true;
        _stickers.Created -= OnStickersChanged;
        _stickers.Updated -= OnStickersChanged;
        _stickers.Removed -= OnStickersChanged;
        _stickers.Reordered -= OnStickersChanged;
        _attachments.Changed -= OnAttachmentsChanged;
        _settings.Changed -= OnSettingsChanged;
        _debounce.Stop();
        _daily.Stop();
        // Waits at most ShutdownWait; a pass still going after that is left to finish alone and the
        // close pass is skipped, so two passes never work on the folder at once. The next start's
        // pass writes what it missed.
        if (_running?.Wait(ShutdownWait) == false)
        {
            return;
        }

        // On close: the last dirty state is written, and the mode that
        // mirrors on close runs.
        var settings = _settings.Current;
        var dirtyClose = _dirty && settings.AutoExportMode == AutoExportMode.AfterEdit;
        var modeClose = settings.AutoExportMode == AutoExportMode.OnStart;
        if (settings.AutoExportEnabled && (dirtyClose || modeClose))
        {
            // The close pass runs synchronously on the calling thread, since nothing would await a
            // task at shutdown.
            Pass(settings.AutoExportFolder, _stickers.Snapshot(), _stickers.Tombstones(),
                _attachments.ExportSource());
        }
    }

    public void Run()
    {
        var settings = _settings.Current;
        // After Stop no pass starts, not even a follow-up posted by the pass that was running.
        if (_stopped || !settings.AutoExportEnabled || string.IsNullOrEmpty(settings.AutoExportFolder))
        {
            return;
        }

        // A request during a running pass is folded into one follow-up pass, run from
        // OnPassFinished.
        if (_running is not null)
        {
            _again = true;
            return;
        }

        // Cleared before the snapshot, so a change arriving during the pass marks it dirty again.
        _dirty = false;
        var folder = settings.AutoExportFolder;
        var live = _stickers.Snapshot();
        var tombstones = _stickers.Tombstones();
        var source = _attachments.ExportSource();
        // Snapshots are taken here on the UI thread so the worker writes a fixed state while edits
        // go on.
        _running = Task.Run(() => Pass(folder, live, tombstones, source));
        // The continuation posts back to the UI thread, so _running and _again are only touched
        // there.
        _ = _running.ContinueWith(
            _ => Dispatcher.UIThread.Post(OnPassFinished), TaskScheduler.Default);
    }

    private void OnPassFinished()
    {
        // Cleared before Run, otherwise the follow-up would see a pass still running and only set
        // _again.
        _running = null;
        StatusChanged?.Invoke(Status);
        if (_again)
        {
            _again = false;
            Run();
        }
    }

    // The snapshot is taken by the caller; the folder is written here.
    private void Pass(
        string folder,
        IReadOnlyList<Sticker> live,
        IReadOnlyList<(Guid Id, DateTimeOffset DeletedAt)> tombstones,
        IAttachmentSource source)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return;
        }

        try
        {
            _exporter.Reconcile(_locations.Open(folder), live, tombstones, source);
            Status = new AutoExportStatus(_clock.GetUtcNow(), null, ExportFailure.None);
        }
        catch (Exception error)
        {
            // A failure keeps the last success time, so the daily check still measures from the
            // last good pass.
            Status = Status with
            {
                LastFailure = _clock.GetUtcNow(),
                Failure = AutoExportJournal.Classify(error),
            };
            AppLog.Error("автоэкспорт", error);
        }

        // The outcome is journaled whether the pass succeeded or failed.
        _journal.Write(Status);
    }

    private void OnStickersChanged(object? sender, EventArgs e) => MarkDirty();

    private void OnStickersChanged(object? sender, Sticker e) => MarkDirty();

    private void OnStickersChanged(object? sender, Guid e) => MarkDirty();

    private void OnAttachmentsChanged(Guid stickerId) => MarkDirty();

    private void MarkDirty()
    {
        _dirty = true;

        // Only the mode that follows changes arms the debounce.
        if (_settings.Current is { AutoExportEnabled: true, AutoExportMode: AutoExportMode.AfterEdit })
        {
            // Stop then Start restarts the interval, so a burst of edits yields one pass five
            // seconds after the last.
            _debounce.Stop();
            _debounce.Start();
        }
    }

    private void OnDebounce(object? sender, EventArgs e)
    {
        _debounce.Stop();
        Run();
    }

    private void OnDailyCheck(object? sender, EventArgs e)
    {
        // Checked hourly, so a daily pass runs up to an hour after its day elapsed.
        if (_settings.Current is { AutoExportEnabled: true, AutoExportMode: AutoExportMode.Daily }
            && (Status.LastSuccess is not { } last || _clock.GetUtcNow() - last >= Day))
        {
            Run();
        }
    }

    private void OnSettingsChanged(object? sender, AppSettings current)
    {
        var previous = _applied;
        _applied = current;
        // Only a switch from off to on or a new folder forces a pass; other setting changes wait
        // for their mode's trigger.
        var enabled = current.AutoExportEnabled && !previous.AutoExportEnabled;
        var moved = current.AutoExportEnabled
            && !string.Equals(current.AutoExportFolder, previous.AutoExportFolder, StringComparison.OrdinalIgnoreCase);
        if (enabled || moved)
        {
            Run();
        }

        // Leaving the change-following mode drops a pending debounce so it cannot run a pass in
        // the new mode.
        if (current.AutoExportMode != AutoExportMode.AfterEdit || !current.AutoExportEnabled)
        {
            _debounce.Stop();
        }
    }

    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DailyCheck = TimeSpan.FromHours(1);
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);
    private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(5);
}
