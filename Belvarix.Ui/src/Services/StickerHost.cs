/*
 * Runs the visible side of the application around a coordinator that loads the sticker store and
 * drives reminders, sync and export. Start wires things in a fixed order: it takes the services
 * from the coordinator, builds the stack view model, creates the edge indicator that every screen
 * lookup depends on, computes the layout areas and the reminder layer, and then starts the hover
 * watcher, background work, tray and update checks. The watcher's Opened and Closed events slide
 * the stack in and out. Settings, sticker store and view-model events recompute geometry or
 * refresh open editors. Open sticker windows are tracked by id in one dictionary, and Quit stops
 * the services and closes the windows before raising ExitRequested.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Reports;
using Belvarix.Ui.ViewModels;
using Belvarix.Ui.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Belvarix.Ui.Services;

/// <summary>
/// The running assembly: the edge tab, the stack window, the floating note windows, tray.
/// It owns every view model. Windows know nothing of the application beyond the services they are given.
/// </summary>
public sealed class StickerHost
{
    /// <summary>
    /// Width of the edge indicator in DIP; the indicator is placed this far left of the working
    /// area's right edge.
    /// </summary>
    private const double IndicatorWidth = 18;
    /// <summary>
    /// The hover zone is this many physical pixels wide, measured from the right edge of the
    /// working area, with no scaling applied.
    /// </summary>
    private const int ZoneWidth = 3;
    private const double ZoneOverhang = 80;
    /// <summary>
    /// Lower bound in DIP for the hover zone's height, so a short indicator still gets a tall
    /// enough target.
    /// </summary>
    private const double MinZoneHeight = 240;
    /// <summary>Каждое следующее окно сдвигается на шаг; восемь шагов — и каскад начинается заново, не уходя за рабочую область.</summary>
    private const double CascadeStep = 30;
    private const int CascadeSlots = 8;
    private static readonly TimeSpan ChimeGap = TimeSpan.FromSeconds(1);
    /// <summary>Один HttpClient на всё приложение.</summary>
    private static readonly HttpClient ReportHttp = new();
    /// <summary>
    /// Passed to the watcher when the stack is summoned from the tray or from a second instance.
    /// </summary>
    private static readonly TimeSpan SummonPatience = TimeSpan.FromSeconds(5);

    private readonly AppEnvironment _env;
    /// <summary>
    /// At most one window per sticker id; each window's Closed handler removes its entry.
    /// </summary>
    private readonly Dictionary<Guid, StickerWindow> _openStickers = new();
    private readonly StickerCoordinator _core;
    /// <summary>
    /// These fields stay null until Start runs, and methods that can run before then check them for
    /// null.
    /// </summary>
    private StickerStackViewModel? _model;
    private SyncScheduler? _sync;
    private EdgeIndicatorWindow? _indicator;
    private StickerStackWindow? _stack;
    private SettingsWindow? _settings;
    private EdgeHoverWatcher? _watcher;
    private ReminderRegistry? _registry;
    private ReminderScheduler? _scheduler;
    private AutoExportScheduler? _export;
    private TrayService? _tray;
    private AttachmentIntake? _intake;
    private AttachmentFiles? _files;
    private StickerSharing? _sharing;
    private ReminderLayerViewModel? _layerModel;
    private ReminderLayerWindow? _layer;

    /// <summary>Чтобы пакет сработавших напоминаний не играл как несколько звонков.</summary>
    private DateTime _lastChime = DateTime.MinValue;

    /// <summary>
    /// Filled by UpdateAreas; until then it holds the struct's default value.
    /// </summary>
    private EdgeAreas _areas;
    /// <summary>
    /// The hover zone in physical pixels, recomputed by LayoutIndicator whenever the indicator lays
    /// out.
    /// </summary>
    private PixelRect _zone;
    /// <summary>
    /// Grows by one for each sticker window opened and never resets; only its remainder modulo
    /// CascadeSlots is used.
    /// </summary>
    private int _cascade;

    /// <summary>Включён ли тихий режим: край не отзывается, индикатор приглушён.</summary>
    private bool _edgeQuiet;

    /// <summary>Обновление, уже выкатанное, применится при выходе: вместо простого выхода приложение поднимается заново.</summary>
    private bool _restartForUpdate;
    private UpdateScheduler? _updates;
    private UpdateCardWindow? _updateCard;
    private ReportWindow? _report;
    private GraphWindow? _graph;
    public StickerHost(AppEnvironment environment)
    {
        _env = environment;
        // The coordinator is only created here; nothing loads until Start calls Load.
        _core = new StickerCoordinator(_env);
    }

    /// <summary>
    /// Raised as the last step of Quit, after every window has been closed.
    /// </summary>
    public event Action? ExitRequested;

    public void Start()
    {
        // Load must come first, because the intake, file, sharing, registry and scheduler objects
        // below are read from the coordinator right after it.
        _core.Load();
        _intake = _core.Intake;
        _files = _core.Files;
        _sharing = _core.Sharing;
        _registry = _core.Registry;
        _scheduler = _core.Scheduler;
        _env.Stickers.Updated += OnStickerUpdated;
        _env.Stickers.Removed += OnStickerRemoved;

        _model = new StickerStackViewModel(_env.Stickers, _env.Settings, _registry,
            OpenSticker, CreateSticker, OpenSettings, _env.Attachments);
        _model.DropFiles = DropFilesOnStack;
        _model.OpenGraph = OpenGraph;
        _model.ReminderTip = sticker => _env.Reminders.Next(sticker) is { } at ? ReminderText.When(at, _env.Clock) : null;
        _model.RefreshReminderTips();
        _model.PropertyChanged += (_, e) =>
        {
            // Открытое меню и проход по зоне края — это одно и то же окно: без этого
            // курсор по дороге к пункту схлопывал панель посреди начатого действия.
            if (e.PropertyName is nameof(StickerStackViewModel.IsDragging) or nameof(StickerStackViewModel.IsMenuOpen) or nameof(StickerStackViewModel.IsDropping) && _watcher != null)
                _watcher.HoldOpen = _model.IsDragging || _model.IsMenuOpen || _model.IsDropping;
            // Высота колонок меняется заметками: окно пересчитывает место, иначе стикеры исчезают за краем.
            else if (e.PropertyName == nameof(StickerStackViewModel.CardsHeight) && _stack is { IsVisible: true })
                ShowStack();
        };
        // Settings can change page capacity and placement, so the areas are recomputed and a
        // visible stack is re-laid out with the new size.
        _env.Settings.Changed += (_, _) =>
        {
            UpdateAreas();
            if (_stack is { IsVisible: true })
                ShowStack();
        };

        // The indicator is created before any geometry work, because PrimaryScreen, LogScreens and
        // UpdateAreas all read screens through it.
        _indicator = new EdgeIndicatorWindow { Chrome = _env.Chrome, DataContext = _model };
        LogScreens();
        _stack = new StickerStackWindow { Chrome = _env.Chrome, DataContext = _model, Sharing = _sharing, Pointer = _env.Pointer! };
        // The indicator's height comes from its measured Bounds, so its position and the hover
        // zone are redone after every layout pass, not only once.
        _indicator.LayoutUpdated += (_, _) => LayoutIndicator();
        _indicator.Show();
        LayoutIndicator();
        UpdateAreas();
        _layerModel = new ReminderLayerViewModel(_env.Stickers, _env.Settings, _registry, _model, _env.Clock, OpenFromReminder, SnoozeReminder, DoneReminder);
        // UpdateAreas ran before the layer model existed, so the computed areas are handed to it
        // here.
        _layerModel.SetAreas(_areas);
        _layer = new ReminderLayerWindow { Chrome = _env.Chrome, DataContext = _layerModel };
        PlaceLayer();
        _layer.Show();
        _registry.Shown += OnReminderShown;
        _scheduler.QuietChanged += SetEdgeQuiet;

        // LayoutIndicator has already filled _zone by this point; PanelArea is a callback that
        // reports the stack rectangle only while the stack is visible.
        _watcher = new EdgeHoverWatcher(_env.Pointer!) { Zone = _zone, PanelArea = GetStackArea };
        _watcher.Opened += ShowStack;
        _watcher.Closed += HideStack;
        _watcher.Start();

        _core.StartReminders();
        _core.StartBackground(ReloadFromSync, passOnStart: true);
        // The export and sync schedulers are taken from the coordinator only after the background
        // work has been started.
        _export = _core.Export;
        _sync = _core.Sync;
        _tray = new TrayService(
            _env.Taskbar,
            ToggleSummon,
            SummonStack,
            OpenSettings,
            OpenGraph,
            Quit,
            _env.Sync is null ? null : SyncNow);
        _tray.Start(Application.Current!);

        _updates = new UpdateScheduler(_env.Updater);
        _updates.Downloaded += OnUpdateDownloaded;
        // Whenever the reminder layer re-lays its zones, the update card is moved to follow them.
        _layerModel.Relaid += PlaceUpdateCard;
        _updates.Start();
    }

    public void Quit()
    {
        _updates?.Stop();
        // The restart flag is read here, so RestartForUpdate has to set it before calling Quit.
        _updates?.ApplyOnExit(_restartForUpdate);
        // Карточка не ждёт покачивания, когда выход уже решён.
        _updateCard?.Close();
        ReleaseTray();
        _core.Stop();
        _watcher?.Stop();
        // The list is copied first, because each window's Closed handler removes itself from the
        // dictionary while the loop is still running.
        foreach (var window in _openStickers.Values.ToList())
            window.Close();
        _settings?.Close();
        _report?.Close();
        _stack?.Close();
        _layer?.Close();
        _indicator?.Close();
        ExitRequested?.Invoke();
    }

    /// <summary>Останавливает автоэкспорт до сброса: иначе очередной срез в окно сброса переписал бы архив.</summary>
    public void StopExport() => _core.StopExport();

    private void SyncNow() => _sync?.SyncNow();

    /// <summary>
    /// Записки могли прийти с другого устройства: стек перечитывает файл, а открытый стикер
    /// получает новый текст через свой редактор.
    /// </summary>
    private void ReloadFromSync()
    {
        // Open editors are refreshed one by one below; a sticker that no longer exists in the
        // store is skipped.
        _model?.Reload(promote: false);
        foreach (var (id, window) in _openStickers)
        {
            var sticker = _env.Stickers.Find(id);
            if (sticker is not null && window.DataContext is StickerEditorViewModel editor)
                editor.ApplyExternal(sticker);
        }
    }

    /// <summary>
    /// Снимает значок с полки заранее, например перед перезапуском.
    /// </summary>
    public void ReleaseTray()
    {
        _tray?.Dispose();
        // Clearing the field makes a later Quit skip the dispose instead of disposing the tray a
        // second time.
        _tray = null;
    }

    /// <summary>Открытая панель задвигается, закрытая — выдвигается.</summary>
    private void ToggleSummon()
    {
        if (_watcher is { IsOpen: true })
            _watcher.Close();
        else
            SummonStack();
    }

    private void SummonStack() => _watcher?.Summon(SummonPatience);

    /// <summary>Вызов из второго экземпляра, который пришёл сказать «уже работаю».</summary>
    public void Summon()
    {
        AppLog.Info("Повторный запуск: приложение уже работает, выдвигаю стикеры");
        SummonStack();
    }

    private void LayoutIndicator()
    {
        if (_indicator is null)
            return;
        var screen = PrimaryScreen;
        var scaling = screen.Scaling;
        var work = screen.WorkingArea;
        var handleHeight = ToPixels(_indicator.Bounds.Height, scaling);
        // Worked example at scaling 1 with a 1920×1040 working area at Y 0 and a 100 px handle: x
        // = 1920 − 18 = 1902 and y = (1040 − 100) / 2 = 470.
        var position = new PixelPoint(work.Right - ToPixels(IndicatorWidth, scaling), work.Y + (work.Height - handleHeight) / 2);
        // Position is written only when it differs, since this method runs on every LayoutUpdated
        // of the same window.
        if (_indicator.Position != position)
            _indicator.Position = position;
        // With the same 100 px handle, the height is max(100 + 160, 240) = 260, capped at 1040, so
        // the zone becomes 3 px wide at x 1917 and y (1040 − 260) / 2 = 390.
        var zoneHeight = Math.Max(handleHeight + ToPixels(160, scaling), ToPixels(MinZoneHeight, scaling));
        zoneHeight = Math.Min(zoneHeight, work.Height);
        _zone = new PixelRect(work.Right - ZoneWidth, work.Y + (work.Height - zoneHeight) / 2, ZoneWidth, zoneHeight);
        if (_watcher is not null)
            _watcher.Zone = _zone;
    }

    private void UpdateAreas()
    {
        if (_model is null || _indicator is null)
            return;
        var screen = PrimaryScreen;
        var work = screen.WorkingArea;
        // The capacity from settings is first fitted to the screen, and the areas are then
        // computed from that fitted value.
        _model.Capacity = EdgeLayout.FitCapacity(work, screen.Scaling, _env.Settings.Current.PageCapacity);
        _areas = EdgeLayout.Compute(work, screen.Scaling, _model.Capacity);
        _layerModel?.SetAreas(_areas);
        PlaceLayer();
    }

    private void PlaceLayer()
    {
        if (_layer is null)
            return;
        // The stored work height is in pixels and the window height is in DIP; for example, 1620
        // px at scaling 1.5 gives 1080.
        _layer.Height = _areas.Work.Height / _areas.Scaling;
        _layer.Position = new PixelPoint(_areas.Stack.X, _areas.Work.Y);
    }

    private void ShowStack()
    {
        if (_stack is null || _model is null)
            return;
        // The areas are recomputed on every show, so a changed screen or capacity takes effect
        // before the window is sized.
        _model.RefreshReminderTips();
        UpdateAreas();
        _stack.Height = _areas.StackHeight;
        _stack.Position = _areas.Stack.Position;
        var summoned = _watcher?.IsSummoned == true;
        _model.IsSummoned = summoned;
        _layer?.SetSummoned(summoned);
        _indicator?.Dim();
        _stack.SlideIn();
        // The layer is raised after SlideIn so that it ends up above the stack and not behind it.
        RaiseLayer();
        // Export Enter here and Leave in HideStack come in pairs, one for each show and hide.
        _export?.Enter();
    }

    private void HideStack()
    {
        if (_model is not null)
            _model.IsSummoned = false;
        _layer?.SetSummoned(false);
        _stack?.SlideOut();
        // In quiet mode the indicator stays dimmed even after the panel closes.
        if (!_edgeQuiet)
            _indicator?.Restore();
        _export?.Leave();
    }

    /// <summary>
    /// В тихом режиме край не отзывается и индикатор приглушён; карточка обновления убирается
    /// и возвращается после выхода из него.
    /// </summary>
    private void SetEdgeQuiet(bool quiet)
    {
        if (_edgeQuiet == quiet)
            return;
        // The flag is set before OnUpdateDownloaded runs, because that method does nothing while
        // the flag is still true.
        _edgeQuiet = quiet;
        if (quiet)
        {
            _updateCard?.Close();
            _updateCard = null;
        }
        else if (_updates?.Ready is { } ready)
        {
            OnUpdateDownloaded(ready);
        }

        if (_watcher is not null)
            _watcher.Suspended = quiet;
        if (quiet)
            _indicator?.Dim();
        else if (_watcher is not { IsOpen: true })
            _indicator?.Restore();
    }

    /// <summary>
    /// Слой подсветок поднимается над стеком и ещё раз после отрисовки панели:
    /// иначе близкие колонки прятались бы за ней.
    /// </summary>
    private void RaiseLayer()
    {
        // The closure captures a local copy, so the posted call raises the same window even if the
        // field changes later.
        var layer = _layer;
        if (layer is null)
            return;
        _env.Chrome.BringToTop(layer);
        // Posting at Background priority repeats the raise after the dispatcher has handled its
        // higher-priority pending work.
        Dispatcher.UIThread.Post(() => _env.Chrome.BringToTop(layer), DispatcherPriority.Background);
    }

    private PixelRect? GetStackArea() => _stack is { IsVisible: true } ? _areas.Stack : null;

    private async Task DropFilesOnStack(Guid? target, NewStickerRequest request, IReadOnlyList<IStorageItem> files)
    {
        if (target is null)
        {
            // A drop onto empty space creates a sticker titled after the first file; a drop with
            // no files makes none.
            if (files.Count == 0)
                return;
            var sticker = _env.Stickers.Create(request.Color, request.Page, request.Tags);
            // For example, dropping "report.pdf" gives a new sticker titled "report".
            var title = Path.GetFileNameWithoutExtension(files[0].Name);
            _env.Stickers.Update(sticker.Id, sticker.Payload with { Title = title });
            target = sticker.Id;
        }
        OpenSticker(target.Value);
        // OpenSticker can return without a window when the sticker is missing from the store, so
        // the window is looked up again before files are added.
        if (_openStickers.TryGetValue(target.Value, out var window))
            await window.Model.AddFilesAsync(files);
    }

    /// <summary>
    /// Внутренняя ссылка из записки: ссылка на экспорт открывает настройки.
    /// </summary>
    private void OnInternalLink(string link)
    {
        // The comparison ignores case, so the export link matches whatever letter case the note
        // uses.
        if (string.Equals(link, Onboarding.ExportLink, StringComparison.OrdinalIgnoreCase))
            OpenSettings();
    }

    private void OnUpdateDownloaded(string version)
    {
        // While a card is already showing, a later download only updates its version text instead
        // of opening a second card.
        if (_updateCard?.DataContext is UpdateCardViewModel card)
        {
            card.Version = version;
            return;
        }
        // ShouldShow decides from the current settings and the local time; quiet mode blocks the
        // card whatever it returns.
        if (_edgeQuiet || !UpdatePrompt.ShouldShow(version, _env.Settings.Current, _env.Clock.GetLocalNow()))
            return;
        _updateCard = new UpdateCardWindow
        {
            Chrome = _env.Chrome,
            DataContext = new UpdateCardViewModel(version, _env.Settings, RestartForUpdate, () => PostponeUpdate(version)),
        };
        PlaceUpdateCard();
        _updateCard.Show();
    }

    private void RestartForUpdate()
    {
        _restartForUpdate = true;
        Quit();
    }

    private void PostponeUpdate(string version)
    {
        // The postponement is saved to settings, and the card is sent away with Leave instead of
        // Close.
        _env.Settings.Update(UpdatePrompt.Postpone(_env.Settings.Current, version, _env.Clock.GetLocalNow()));
        _updateCard?.Leave();
        _updateCard = null;
    }

    /// <summary>
    /// Карточка встаёт у зоны напоминаний; если зоны нет, — в правом верхнем углу рабочей области.
    /// </summary>
    private void PlaceUpdateCard()
    {
        if (_updateCard is null || _model is null || _layerModel is null)
            return;
        var scaling = _areas.Scaling;
        // The card sits up and to the left by its shadow margin, so its visible edge, not its
        // shadow, lines up with the anchor point.
        var offset = ToPixels(UpdateCardWindow.ShadowMargin, scaling);
        var zone = EdgeLayout.ReminderAt(in _areas, _layerModel.AreaCount, _model.Thumbnails.Count, _model.SlotHeight, _env.Settings.Current.ReminderPlacement);
        var position = zone is { } z
            ? new PixelPoint(z.X - offset, z.Y - offset)
            : new PixelPoint(_areas.Work.Right - ToPixels(StickerThumbnailViewModel.CardWidth, scaling) - offset, _areas.Work.Y);
        if (_updateCard.Position != position)
            _updateCard.Position = position;
    }

    private void CreateSticker(NewStickerRequest request) =>
        OpenSticker(_env.Stickers.Create(request.Color, request.Page, request.Tags).Id);

    /// <summary>
    /// Сработавшие подряд записки не звонят все сразу: следующий звонок возможен не раньше,
    /// чем через секунду после предыдущего.
    /// </summary>
    private void OnReminderShown(ReminderFiring _)
    {
        // With sound turned off in settings or audio unsupported, nothing plays and the chime
        // timestamp stays as it was.
        if (!_env.Settings.Current.ReminderSound || !_env.Audio.IsSupported)
            return;
        var now = DateTime.UtcNow;
        // The gap is measured from the last chime that actually played; firings at 0.0 s, 0.3 s
        // and 1.2 s play the first and the third only.
        if (now - _lastChime < ChimeGap)
            return;
        _lastChime = now;
        _env.Audio.Play();
    }

    private void SnoozeReminder(Guid id) => _core.Snooze(id);

    private void DoneReminder(Guid id) => _core.Done(id);

    private void OpenFromReminder(Guid id)
    {
        // Opening a note from its reminder snoozes that reminder first.
        SnoozeReminder(id);
        OpenSticker(id);
    }

    private void OpenSettings()
    {
        // The stack panel is closed before the settings window appears.
        _watcher?.Close();
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }
        _settings = new SettingsWindow
        {
            Chrome = _env.Chrome,
            DataContext = new SettingsViewModel(_env.Settings, _env.Autostart, _env.Audio, _env.Gate, Quit, _env.Stickers, _export, _env.Clock, _env.Attachments, _updates, OpenReport, _env.Sync),
        };
        // The closing handler detaches the view model and clears the field, so the next
        // OpenSettings builds a fresh window.
        _settings.Closed += (_, _) =>
        {
            (_settings?.DataContext as SettingsViewModel)?.Detach();
            _settings = null;
        };
        _settings.Show();
    }

    private void OpenGraph()
    {
        _watcher?.Close();
        if (_graph is not null)
        {
            _graph.Activate();
            return;
        }
        _graph = new GraphWindow
        {
            Chrome = _env.Chrome,
            DataContext = new GraphWindowViewModel(_env.Stickers, _env.Settings, _env.Reminders, _env.ReminderLog, _env.Clock, OpenSticker),
        };
        // Clearing the field on close lets the next OpenGraph create a new window instead of
        // activating a closed one.
        _graph.Closed += (_, _) => _graph = null;
        _graph.Show();
    }

    private void OpenReport()
    {
        if (_report is not null)
        {
            _report.Activate();
            return;
        }
        _report = new ReportWindow { Chrome = _env.Chrome, DataContext = new ReportViewModel(new ReportSender(ReportHttp, AppInfo.ReportKey)) };
        // Clearing the field on close lets the next OpenReport create a new window instead of
        // activating a closed one.
        _report.Closed += (_, _) => _report = null;
        _report.Show();
    }

    private void OpenSticker(Guid id)
    {
        // A sticker that is already open gets its existing window brought forward, never a second
        // window.
        if (_openStickers.TryGetValue(id, out var existing))
        {
            existing.Activate();
            return;
        }
        var sticker = _env.Stickers.Find(id);
        if (sticker is null)
            return;
        var window = new StickerWindow
        {
            Chrome = _env.Chrome,
            Sharing = _sharing,
            Model = new StickerEditorViewModel(_env.Stickers, _env.Settings, _env.Reminders, _env.Clock, sticker, _env.Attachments, _intake!, _files!),
        };
        // The handler is removed again on close, so a closed window's model no longer reaches this
        // host.
        window.Model.InternalLinkRequested += OnInternalLink;
        window.Closed += (_, _) =>
        {
            // Закрытие записки пишет текст в файл без debounce: синхронизация должна это увидеть сразу.
            _sync?.OnEvent();
            window.Model.InternalLinkRequested -= OnInternalLink;
            _openStickers.Remove(id);
        };
        // The position is set before Show so the window appears at its cascade slot directly.
        window.Position = NextCascadePosition(window.Width, window.Height);
        _openStickers[id] = window;
        window.Show();
        _watcher?.Close();
    }

    /// <summary>
    /// Каждое новое окно на шаг ниже и левее, от правого верха полки; на восьмом
    /// шаге каскад начинается заново, а позиция зажимается в рабочую область экрана.
    /// </summary>
    private PixelPoint NextCascadePosition(double widthDip, double heightDip)
    {
        var screen = PrimaryScreen;
        var scaling = screen.Scaling;
        var work = screen.WorkingArea;
        // The slot is taken before the counter moves: the ninth window gets slot 0 again, at the
        // same place as the first.
        var step = _cascade++ % CascadeSlots;
        var offset = ToPixels(CascadeStep * step, scaling);
        // Example at scaling 1 with a 1920-wide working area, a 300×400 window and slot 1: offset
        // 30, x = 1920 − (288 + 300) − 30 = 1302.
        var x = work.Right - ToPixels(288 + widthDip, scaling) - offset;
        var y = _zone.Y + offset;
        // Continuing with _zone.Y 390 on a working area ending at 1040: y = 420 and floorY = 640,
        // so both values pass the clamp unchanged.
        var floorY = work.Bottom - ToPixels(heightDip, scaling);
        // Math.Max keeps each upper bound at least as large as the lower one, since Math.Clamp
        // throws when a window is bigger than the working area.
        return new PixelPoint(Math.Clamp(x, work.X, Math.Max(work.X, work.Right - ToPixels(widthDip, scaling))), Math.Clamp(y, work.Y, Math.Max(work.Y, floorY)));
    }

    private void LogScreens()
    {
        var screens = _indicator?.Screens;
        if (screens is null)
            return;
        // Each screen is logged as its pixel size and scale factor, with the primary screen
        // marked.
        var all = screens.All.Select(screen => $"{screen.Bounds.Width}×{screen.Bounds.Height} @{screen.Scaling:0.##}"
            + (screen.IsPrimary ? " (основной)" : string.Empty));
        AppLog.Info($"Экраны: {string.Join(", ", all)}");
    }

    /// <summary>
    /// Если Avalonia не назвала основной экран, выбирается первый из известных.
    /// </summary>
    private Screen PrimaryScreen =>
        _indicator?.Screens.Primary
        ?? _indicator?.Screens.All.FirstOrDefault()
        ?? throw new InvalidOperationException("Не найден ни один экран.");

    /// <summary>DIP × масштаб: единица Avalonia — DIP; позиции окон и зона опроса курсора — пиксели.</summary>
    private static int ToPixels(double dip, double scaling) => EdgeLayout.ToPixels(dip, scaling);

    /// <summary>
    /// Store updates reach an open editor immediately; stickers without a window are ignored.
    /// </summary>
    private void OnStickerUpdated(object? sender, Sticker sticker)
    {
        if (_openStickers.TryGetValue(sticker.Id, out var window))
            window.Model.ApplyExternal(sticker);
    }

    private void OnStickerRemoved(object? sender, Guid id)
    {
        // Closing the window runs its Closed handler, which also removes the entry from
        // _openStickers.
        if (_openStickers.TryGetValue(id, out var window))
            window.Close();
    }
}
