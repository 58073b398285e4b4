using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Export;
using Belvarix.Core.Sync;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Services;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// The settings surface. It edits a copy of <see cref="AppSettings"/> and the
/// service applies and saves it.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>Which section is expanded — at most one, <see cref="SettingsBlock.None"/> when all are folded.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLanguageOpen), nameof(IsLookOpen), nameof(IsStackOpen), nameof(IsRemindersOpen), nameof(IsDataOpen), nameof(IsSyncOpen), nameof(IsSystemOpen), nameof(IsSupportOpen))]
    private SettingsBlock _openBlock;

    private readonly SettingsService _settings;
    private readonly IAutostart _autostart;
    private readonly IAudioCue _audio;
    private readonly INotificationGate _gate;
    private readonly System.Action _quit;
    private readonly StickerService? _stickers;
    private readonly AutoExportScheduler? _export;
    private readonly AttachmentService? _attachmentService;
    private readonly UpdateScheduler? _updates;
    private readonly System.Action? _openReport;
    private readonly System.TimeProvider _clock;

    public SettingsViewModel(SettingsService settings, IAutostart autostart, IAudioCue audio, INotificationGate gate, System.Action quit,
        StickerService? stickers = null, AutoExportScheduler? export = null, System.TimeProvider? clock = null,
        AttachmentService? attachments = null, UpdateScheduler? updates = null, System.Action? openReport = null, SyncService? sync = null)
    {
        _settings = settings;
        _autostart = autostart;
        _audio = audio;
        _gate = gate;
        _quit = quit;
        _stickers = stickers;
        _export = export;
        _attachmentService = attachments;
        _updates = updates;
        _openReport = openReport;
        _sync = sync;
        _clock = clock ?? System.TimeProvider.System;
        // A constructor cannot await, so the refresh starts and runs on its own. Its errors are
        // handled inside, in the catch around the device list.
        if (sync is not null) _ = RefreshSyncAsync();

        var current = settings.Current;
        // Backing fields are written directly, which raises no change notifications and calls no
        // change handlers during construction.
        _isTintedInk = current.TextColor == TextColorMode.Tinted;
        _isBlackInk = current.TextColor == TextColorMode.Black;
        _flipPageOnDragEdge = current.FlipPageOnDragEdge;
        _pageCapacity = current.PageCapacity;
        _reminderSound = current.ReminderSound;
        _quietInGames = current.QuietInGames;
        _snoozeMinutes = current.SnoozeMinutes;
        _visibleReminders = current.VisibleReminders;
        _isPlacementAbove = current.ReminderPlacement == ReminderPlacement.Above;
        _isPlacementBelow = current.ReminderPlacement == ReminderPlacement.Below;
        _isNewDateTomorrow = current.NewReminderDateMode == NewReminderDateMode.SmartTomorrow;
        _isNewDateToday = current.NewReminderDateMode == NewReminderDateMode.SmartToday;
        _isNewDateByTime = current.NewReminderDateMode == NewReminderDateMode.ByHour;
        // Read from the platform, not from the saved settings, since autostart lives outside them.
        AutostartEnabled = autostart.IsEnabled;
        SyncRegional(current);
        AttachData(current);
        RebuildFonts();
    }

    public bool IsLanguageOpen => OpenBlock == SettingsBlock.Language;
    public bool IsLookOpen => OpenBlock == SettingsBlock.Look;
    public bool IsStackOpen => OpenBlock == SettingsBlock.Stack;
    public bool IsRemindersOpen => OpenBlock == SettingsBlock.Reminders;
    public bool IsDataOpen => OpenBlock == SettingsBlock.Data;
    public bool IsSyncOpen => OpenBlock == SettingsBlock.Sync;
    public bool IsSystemOpen => OpenBlock == SettingsBlock.System;
    public bool IsSupportOpen => OpenBlock == SettingsBlock.Support;

    public string LanguageSummary
    {
        get
        {
            var localizer = Localizer.Instance;
            // Compared by reference: only the shared English text set reads as English, and every
            // other set reads as Русский.
            var language = ReferenceEquals(localizer.T, Texts.English) ? "English" : "Русский";
            var week = localizer.Formats.DateTimeFormat.GetAbbreviatedDayName(localizer.FirstDay);
            // A lowercase 'h' in the pattern means a 12-hour clock, while 'H' means 24-hour. "h:mm
            // tt" gives 12, and "HH:mm" gives 24.
            var hour12 = localizer.Formats.DateTimeFormat.ShortTimePattern.Contains('h', System.StringComparison.Ordinal);
            return $"{language} · {week} · {localizer.T.SummaryHours(hour12 ? 12 : 24)}";
        }
    }

    public string LookSummary =>
        (_settings.Current.TextColor == TextColorMode.Black ? T.InkBlack : T.InkTinted) + " · " + _settings.Current.FontFamily;

    public string StackSummary => T.SummaryPerPage(_settings.Current.PageCapacity);

    public string RemindersSummary =>
        (_settings.Current.ReminderPlacement == ReminderPlacement.Above ? T.PlaceAbove : T.PlaceBelow) + " · " +
        T.SummarySnooze(_settings.Current.SnoozeMinutes);

    public string DataSummary =>
        _settings.Current.AutoExportEnabled ? T.SummaryExportOn : T.SummaryExportOff;

    public string SystemSummary => VersionLine;

    private static Texts T => Localizer.Instance.T;

    /// <summary>Opens one section, or folds it. Opening another switches to it; the rest stay folded.</summary>
    [RelayCommand]
    private void ToggleBlock(SettingsBlock block) =>
        OpenBlock = OpenBlock == block ? SettingsBlock.None : block;

    /// <summary>Refresh every folder summary — the language changes what they say.</summary>
    private void RefreshSummaries()
    {
        OnPropertyChanged(nameof(LanguageSummary));
        OnPropertyChanged(nameof(LookSummary));
        OnPropertyChanged(nameof(StackSummary));
        OnPropertyChanged(nameof(RemindersSummary));
        OnPropertyChanged(nameof(DataSummary));
        OnPropertyChanged(nameof(SystemSummary));
    }

    // The picture — ink and font.
    [ObservableProperty] private bool _isTintedInk;
    [ObservableProperty] private bool _isBlackInk;
    public ObservableCollection<FontRowViewModel> Fonts { get; } = new();

    // The drag.
    [ObservableProperty] private bool _flipPageOnDragEdge;

    // The stack — how many notes a page holds before a new one is made.
    [ObservableProperty] private int _pageCapacity;

    // Start with Windows.
    [ObservableProperty] private bool _autostartEnabled;

    // Reminders — a cue when one arrives, kept quiet in games.
    [ObservableProperty] private bool _reminderSound;
    [ObservableProperty] private bool _quietInGames;

    // The stack of minutes a stubborn reminder pushes itself by.
    [ObservableProperty] private int _snoozeMinutes;

    // How many pending reminders show directly on the desktop — the rest of the
    // heap waits behind a finger. Any finished one goes the moment its cue ends.
    [ObservableProperty] private int _visibleReminders;

    // Where reminders stack on a page.
    [ObservableProperty] private bool _isPlacementAbove;
    [ObservableProperty] private bool _isPlacementBelow;

    // The date a new reminder opens for — tomorrow morning, today, or now.
    [ObservableProperty] private bool _isNewDateTomorrow;
    [ObservableProperty] private bool _isNewDateToday;
    [ObservableProperty] private bool _isNewDateByTime;

    // The regional choices — language, week start, date and time formats.
    [ObservableProperty] private bool _isLanguageSystem;
    [ObservableProperty] private bool _isLanguageRussian;
    [ObservableProperty] private bool _isLanguageEnglish;
    [ObservableProperty] private bool _isWeekStartSystem;
    [ObservableProperty] private bool _isWeekStartMonday;
    [ObservableProperty] private bool _isWeekStartSunday;
    [ObservableProperty] private bool _isDateSystem;
    [ObservableProperty] private bool _isDateDayMonthYear;
    [ObservableProperty] private bool _isDateMonthDayYear;
    [ObservableProperty] private bool _isDateIso;
    [ObservableProperty] private bool _isTimeSystem;
    [ObservableProperty] private bool _isTime24;
    [ObservableProperty] private bool _isTime12;

    [RelayCommand]
    private void ToggleAutostart() => AutostartEnabled = _autostart.Set(!AutostartEnabled);

    public bool AutostartSupported => _autostart.IsSupported;
    public bool SoundSupported => _audio.IsSupported;
    /// <summary>True when the data exchange is wired up — the window supplied the stickers and scheduler.</summary>
    public bool DataSupported => _stickers is not null && _export is not null;
    public bool QuietGateSupported => _gate.IsSupported;

    /// <summary>
    /// The buttons disable at the ends of each range.
    /// </summary>
    public bool CanAddCapacity => PageCapacity < AppSettings.CapacityRange.high;
    public bool CanDropCapacity => PageCapacity > AppSettings.CapacityRange.low;
    public bool CanAddSnooze => SnoozeMinutes < AppSettings.SnoozeRange.high;
    public bool CanDropSnooze => SnoozeMinutes > AppSettings.SnoozeRange.low;
    public bool CanAddVisibleReminders => VisibleReminders < AppSettings.VisibleRemindersRange.high;
    public bool CanDropVisibleReminders => VisibleReminders > AppSettings.VisibleRemindersRange.low;

    /// <summary>Raised — the view closes the window that hosts these settings.</summary>
    public event System.Action? CloseRequested;

    [RelayCommand] private void UseSystemLanguage() => Apply(_settings.Current with { Language = UiLanguage.System });
    [RelayCommand] private void UseRussian() => Apply(_settings.Current with { Language = UiLanguage.Russian });
    [RelayCommand] private void UseEnglish() => Apply(_settings.Current with { Language = UiLanguage.English });

    [RelayCommand] private void WeekFromSystem() => Apply(_settings.Current with { WeekStart = WeekStart.System });
    [RelayCommand] private void WeekFromMonday() => Apply(_settings.Current with { WeekStart = WeekStart.Monday });
    [RelayCommand] private void WeekFromSunday() => Apply(_settings.Current with { WeekStart = WeekStart.Sunday });

    [RelayCommand] private void DateFromSystem() => Apply(_settings.Current with { DateFormat = DateFormat.System });
    [RelayCommand] private void DateDayMonthYear() => Apply(_settings.Current with { DateFormat = DateFormat.DayMonthYear });
    [RelayCommand] private void DateMonthDayYear() => Apply(_settings.Current with { DateFormat = DateFormat.MonthDayYear });
    [RelayCommand] private void DateIso() => Apply(_settings.Current with { DateFormat = DateFormat.Iso });

    [RelayCommand] private void TimeFromSystem() => Apply(_settings.Current with { TimeFormat = TimeFormat.System });
    [RelayCommand] private void Time24() => Apply(_settings.Current with { TimeFormat = TimeFormat.H24 });
    [RelayCommand] private void Time12() => Apply(_settings.Current with { TimeFormat = TimeFormat.A12 });

    [RelayCommand] private void UseTintedInk() => Apply(_settings.Current with { TextColor = TextColorMode.Tinted });
    [RelayCommand] private void UseBlackInk() => Apply(_settings.Current with { TextColor = TextColorMode.Black });
    [RelayCommand] private void SelectFont(string name) => Apply(_settings.Current with { FontFamily = name });
    [RelayCommand] private void ToggleEdgeFlip() => Apply(_settings.Current with { FlipPageOnDragEdge = !_settings.Current.FlipPageOnDragEdge });

    [RelayCommand] private void AddCapacity() => SetCapacity(PageCapacity + 1);
    [RelayCommand] private void DropCapacity() => SetCapacity(PageCapacity - 1);

    [RelayCommand] private void ToggleReminderSound() => Apply(_settings.Current with { ReminderSound = !_settings.Current.ReminderSound });
    [RelayCommand] private void ToggleQuietInGames() => Apply(_settings.Current with { QuietInGames = !_settings.Current.QuietInGames });
    [RelayCommand] private void TestSound() => _audio.Play();

    [RelayCommand] private void PlaceRemindersAbove() => Apply(_settings.Current with { ReminderPlacement = ReminderPlacement.Above });
    [RelayCommand] private void PlaceRemindersBelow() => Apply(_settings.Current with { ReminderPlacement = ReminderPlacement.Below });

    [RelayCommand] private void NewDateTomorrow() => Apply(_settings.Current with { NewReminderDateMode = NewReminderDateMode.SmartTomorrow });
    [RelayCommand] private void NewDateToday() => Apply(_settings.Current with { NewReminderDateMode = NewReminderDateMode.SmartToday });
    [RelayCommand] private void NewDateByTime() => Apply(_settings.Current with { NewReminderDateMode = NewReminderDateMode.ByHour });

    [RelayCommand] private void AddSnooze() => SetSnooze(SnoozeMinutes + 1);
    [RelayCommand] private void DropSnooze() => SetSnooze(SnoozeMinutes - 1);

    [RelayCommand] private void AddVisibleReminders() => SetVisibleReminders(VisibleReminders + 1);
    [RelayCommand] private void DropVisibleReminders() => SetVisibleReminders(VisibleReminders - 1);

    [RelayCommand] private void Close() => CloseRequested?.Invoke();
    /// <summary>Ends the app — always reachable from here, for tester builds with no tray.</summary>
    [RelayCommand] private void Quit() => _quit();

    /// <summary>Opens the message for a report in a new issue form.</summary>
    [RelayCommand] private void ReportBug() => _openReport?.Invoke();

    private void SetCapacity(int value)
    {
        var (min, max) = AppSettings.CapacityRange;
        // Clamped, so a step past the range saves the bound again rather than going beyond it.
        Apply(_settings.Current with { PageCapacity = System.Math.Clamp(value, min, max) });
    }

    private void SetSnooze(int value)
    {
        var (min, max) = AppSettings.SnoozeRange;
        Apply(_settings.Current with { SnoozeMinutes = System.Math.Clamp(value, min, max) });
    }

    private void SetVisibleReminders(int value)
    {
        var (min, max) = AppSettings.VisibleRemindersRange;
        Apply(_settings.Current with { VisibleReminders = System.Math.Clamp(value, min, max) });
    }

    private void Apply(AppSettings settings)
    {
        // Update goes first. The setters below fire change handlers, and OnAttachmentLimitChanged
        // reads _settings.Current to decide whether to save again. Once the new value is stored,
        // RefreshData writing AttachmentLimit finds it unchanged and the loop stops.
        _settings.Update(settings);
        IsTintedInk = settings.TextColor == TextColorMode.Tinted;
        IsBlackInk = settings.TextColor == TextColorMode.Black;
        FlipPageOnDragEdge = settings.FlipPageOnDragEdge;
        PageCapacity = settings.PageCapacity;
        ReminderSound = settings.ReminderSound;
        QuietInGames = settings.QuietInGames;
        SnoozeMinutes = settings.SnoozeMinutes;
        VisibleReminders = settings.VisibleReminders;
        IsPlacementAbove = settings.ReminderPlacement == ReminderPlacement.Above;
        IsPlacementBelow = settings.ReminderPlacement == ReminderPlacement.Below;
        IsNewDateTomorrow = settings.NewReminderDateMode == NewReminderDateMode.SmartTomorrow;
        IsNewDateToday = settings.NewReminderDateMode == NewReminderDateMode.SmartToday;
        IsNewDateByTime = settings.NewReminderDateMode == NewReminderDateMode.ByHour;
        SyncRegional(settings);
        OnPropertyChanged(nameof(CanAddCapacity));
        OnPropertyChanged(nameof(CanDropCapacity));
        OnPropertyChanged(nameof(CanAddSnooze));
        OnPropertyChanged(nameof(CanDropSnooze));
        OnPropertyChanged(nameof(CanAddVisibleReminders));
        OnPropertyChanged(nameof(CanDropVisibleReminders));
        RefreshData(settings);
        RebuildFonts();
        RefreshSummaries();
    }

    private void SyncRegional(AppSettings settings)
    {
        IsLanguageSystem = settings.Language == UiLanguage.System;
        IsLanguageRussian = settings.Language == UiLanguage.Russian;
        IsLanguageEnglish = settings.Language == UiLanguage.English;

        IsWeekStartSystem = settings.WeekStart == WeekStart.System;
        IsWeekStartMonday = settings.WeekStart == WeekStart.Monday;
        IsWeekStartSunday = settings.WeekStart == WeekStart.Sunday;

        IsDateSystem = settings.DateFormat == DateFormat.System;
        IsDateDayMonthYear = settings.DateFormat == DateFormat.DayMonthYear;
        IsDateMonthDayYear = settings.DateFormat == DateFormat.MonthDayYear;
        IsDateIso = settings.DateFormat == DateFormat.Iso;

        IsTimeSystem = settings.TimeFormat == TimeFormat.System;
        IsTime24 = settings.TimeFormat == TimeFormat.H24;
        IsTime12 = settings.TimeFormat == TimeFormat.A12;
    }

    /// <summary>A sample of a date in one format, drawn now, so the options read honestly.</summary>
    public string DateSampleDayMonthYear => Sample(DateFormat.DayMonthYear);

    public string DateSampleMonthDayYear => Sample(DateFormat.MonthDayYear);

    public string DateSampleIso => Sample(DateFormat.Iso);

    private string Sample(DateFormat format) =>
        _clock.GetLocalNow().ToString("d", Regional.Formats(
            Localizer.Instance.Formats, Localizer.Instance.T, format, TimeFormat.System));

    public string VersionLine => Localizer.Instance.T.VersionLine(AppInfo.Version);

    /// <summary>Whether there is a place a report can reach — hidden rather than broken when there is not.</summary>
    public bool ReportSupported => _openReport is not null;

    /// <summary>"Update downloaded, restart to apply" once a later build is ready; empty otherwise.</summary>
    public string VersionHint
    {
        get
        {
            var updates = _updates;
            // Empty when there is no updater or the platform has none. VersionAuto shows while
            // nothing is downloaded yet.
            if (updates is null || !updates.IsSupported) return string.Empty;
            var ready = updates.Ready;
            return ready is null ? Localizer.Instance.T.VersionAuto : Localizer.Instance.T.VersionReady(ready);
        }
    }

    private void RebuildFonts()
    {
        Fonts.Clear();
        foreach (var font in FontCatalog.All)
            Fonts.Add(new FontRowViewModel(font, font.Name == _settings.Current.FontFamily));
    }

    // ————— Data exchange —————

    /// <summary>Opens the platform's folder picker — the window passes its own, tests do not.</summary>
    public System.Func<string?, System.Threading.Tasks.Task<string?>>? PickFolder { get; set; }

    [ObservableProperty] private bool _autoExportEnabled;
    [ObservableProperty] private string _autoExportFolder = string.Empty;
    public bool HasAutoExportFolder => AutoExportFolder.Length > 0;
    public string AutoExportFolderName =>
        AutoExportFolder.Length == 0 ? string.Empty : Locations.Describe(AutoExportFolder);

    /// <summary>Where export folders are found — the scheduler's, or the disk when there is none.</summary>
    private IExportLocations Locations => _export?.Locations ?? DiskExportLocations.Instance;

    [ObservableProperty] private bool _isExportAfterEdit;
    [ObservableProperty] private bool _isExportDaily;
    [ObservableProperty] private bool _isExportOnStart;

    [ObservableProperty] private bool _compressImages;
    /// <summary>The attachment limit, in megabytes — a slider, snapped to whole tens as it moves.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AttachmentLimitText))]
    private double _attachmentLimit = AttachmentLimits.DefaultMegabytes;

    private static readonly System.TimeSpan PromoNoticeLife = System.TimeSpan.FromSeconds(6);

    /// <summary>
    /// The slider value can sit between tens while dragging, so the text shows it rounded to a
    /// whole number.
    /// </summary>
    public string AttachmentLimitText =>
        Localizer.Instance.T.AttachmentLimit((int)System.Math.Round(AttachmentLimit));

    public static double AttachmentLimitMin => AttachmentLimits.MinMegabytes;
    public static double AttachmentLimitMax => AttachmentLimits.MaxMegabytes;
    public static double AttachmentLimitStep => AttachmentLimits.StepMegabytes;

    /// <summary>Snaps the slider to whole tens and saves it when it lands on a new value.</summary>
    partial void OnAttachmentLimitChanged(double value)
    {
        var step = AttachmentLimits.StepMegabytes;
        // Snaps to the nearest ten and keeps it within 10–50. Math.Round rounds halves to even, so
        // 27 becomes 30, 34 becomes 30, 25 becomes 20 and 35 becomes 40. Both 4 and 55 land on the
        // bounds, 10 and 50.
        var snapped = System.Math.Clamp((int)System.Math.Round(value / step) * step, AttachmentLimits.MinMegabytes, AttachmentLimits.MaxMegabytes);
        if (snapped != _settings.Current.AttachmentLimitMegabytes)
            Apply(_settings.Current with { AttachmentLimitMegabytes = snapped });
        // A value that snaps to the stored limit saves nothing, so the slider is snapped here.
        else if (value != snapped)
            AttachmentLimit = snapped;
    }

    [ObservableProperty] private bool _isShareFile;
    [ObservableProperty] private bool _isShareText;

    [ObservableProperty] private string _dataResult = string.Empty;

    /// <summary>One exchange at a time — the buttons wait it out.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportNowCommand), nameof(ImportCommand))]
    private bool _isBusy;

    /// <summary>Releases subscriptions — the settings window lives as long as the app.</summary>
    public void Detach()
    {
        StopPairing();
        if (_export is not null) _export.StatusChanged -= OnExportStatusChanged;
        Localizer.Instance.Changed -= OnLanguageChanged;
        if (_updates is not null) _updates.Downloaded -= OnUpdateDownloaded;
    }

    private void AttachData(AppSettings current)
    {
        if (_export is not null) _export.StatusChanged += OnExportStatusChanged;
        Localizer.Instance.Changed += OnLanguageChanged;
        if (_updates is not null) _updates.Downloaded += OnUpdateDownloaded;
        RefreshData(current);
    }

    private void OnLanguageChanged()
    {
        // The result line names a count — it is drawn fresh in the new language
        // rather than translated, which would be wrong.
        DataResult = string.Empty;
        OnPropertyChanged(nameof(AttachmentLimitText));
        RefreshData(_settings.Current);
        // Fonts list names the system default, so it is rebuilt too.
        RebuildFonts();
        OnPropertyChanged(nameof(VersionLine));
        OnPropertyChanged(nameof(VersionHint));
        RefreshSummaries();
        // The sync lines are drawn again from what the service remembers; a step in progress keeps its screen.
        if (_sync is not null && SyncScreen is SyncScreen.Off or SyncScreen.Connected) _ = RefreshSyncAsync();
    }

    private void OnUpdateDownloaded(string version) => OnPropertyChanged(nameof(VersionHint));

    private void RefreshData(AppSettings current)
    {
        AutoExportEnabled = current.AutoExportEnabled;
        // A null folder becomes empty, which HasAutoExportFolder and AutoExportFolderName treat as
        // none chosen.
        AutoExportFolder = current.AutoExportFolder ?? string.Empty;
        IsExportAfterEdit = current.AutoExportMode == AutoExportMode.AfterEdit;
        IsExportDaily = current.AutoExportMode == AutoExportMode.Daily;
        IsExportOnStart = current.AutoExportMode == AutoExportMode.OnStart;

        CompressImages = current.CompressImages;
        IsShareFile = current.ShareMode == ShareMode.File;
        IsShareText = current.ShareMode == ShareMode.Text;
        AttachmentLimit = current.AttachmentLimitMegabytes;

        OnPropertyChanged(nameof(HasAutoExportFolder));
        OnPropertyChanged(nameof(AutoExportFolderName));
        // The status line is left as it was when there is no scheduler.
        if (_export is not null) AutoExportStatus = StatusText(_export.Status);
    }

    private void OnExportStatusChanged(AutoExportStatus status) => AutoExportStatus = StatusText(status);

    [ObservableProperty] private string _autoExportStatus = string.Empty;

    [RelayCommand]
    private async System.Threading.Tasks.Task ToggleAutoExport()
    {
        var current = _settings.Current;
        if (current.AutoExportEnabled)
        {
            Apply(current with { AutoExportEnabled = false });
            return;
        }

        // Switching on without a folder asks for one first — there is nothing to write to.
        if (string.IsNullOrEmpty(current.AutoExportFolder) || !Locations.Open(current.AutoExportFolder).Exists())
        {
            await ChooseAutoExportFolder();
            return;
        }
        Apply(current with { AutoExportEnabled = true });
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ChooseAutoExportFolder()
    {
        var folder = await Pick(_settings.Current.AutoExportFolder);
        if (folder is null) return;
        // Picking a folder also switches automatic export on.
        Apply(_settings.Current with { AutoExportFolder = folder, AutoExportEnabled = true });
    }

    /// <summary>Carries the sheet's set of tips — null on the page that has no sheet.</summary>
    public OnboardingSet? TipsSet { get; set; }

    /// <summary>Puts the tip notes back.</summary>
    [RelayCommand]
    private void ShowTips()
    {
        if (_stickers is not null)
            Onboarding.Seed(_stickers, _clock, Localizer.Instance.T, TipsSet ?? OnboardingSet.Desktop);
    }

    [RelayCommand]
    private void ToggleCompressImages() =>
        Apply(_settings.Current with { CompressImages = !_settings.Current.CompressImages });

    [RelayCommand] private void ShareAsFile() => Apply(_settings.Current with { ShareMode = ShareMode.File });
    [RelayCommand] private void ShareAsText() => Apply(_settings.Current with { ShareMode = ShareMode.Text });

    [RelayCommand] private void ExportAfterEdit() => Apply(_settings.Current with { AutoExportMode = AutoExportMode.AfterEdit });
    [RelayCommand] private void ExportDaily() => Apply(_settings.Current with { AutoExportMode = AutoExportMode.Daily });
    [RelayCommand] private void ExportOnStart() => Apply(_settings.Current with { AutoExportMode = AutoExportMode.OnStart });

    /// <summary>
    /// Writes the export now, into the chosen folder, replacing what is there.
    /// Busy until it finishes — writing can take a while with many attachments.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async System.Threading.Tasks.Task ExportNow()
    {
        if (_stickers is null || _export is null) return;
        var folder = await Pick(_settings.Current.AutoExportFolder);
        if (folder is null) return;

        var target = Locations.Open(folder);
        if (!target.Exists())
        {
            DataResult = Localizer.Instance.T.ExportFolderMissing;
            return;
        }

        IsBusy = true;
        try
        {
            // Snapshot, tombstones and source are taken on the calling thread, before the work
            // moves to the pool.
            var live = _stickers.Snapshot();
            var tombstones = _stickers.Tombstones();
            var source = _attachmentService?.ExportSource();
            // In the background — walking and writing many notes is real work,
            // and the window must stay alive while it happens. The source is
            // read here, before the hop, so the file stays open through it.
            var result = await System.Threading.Tasks.Task.Run(() =>
                new FolderExporter(_clock, _export?.Exported).Reconcile(target, live, tombstones, source));

            DataResult = Localizer.Instance.T.Exported(result.Count);
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // The folder went away or refused a write after the check above.
            DataResult = FailureText(AutoExportJournal.Classify(error));
        }
        finally
        {
            // Reset in finally, so a throwing export still frees the buttons.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads a folder and merges the notes in — on a new device that puts the whole
    /// file in. The notes that arrive appear in the live folder like any other.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async System.Threading.Tasks.Task Import()
    {
        if (_stickers is null) return;
        var folder = await Pick(_settings.Current.AutoExportFolder);
        if (folder is null) return;

        var target = Locations.Open(folder);
        if (!target.Exists())
        {
            DataResult = Localizer.Instance.T.ExportFolderMissing;
            return;
        }

        IsBusy = true;
        try
        {
            // A folder without notes is reported as not found with zero counts, and nothing
            // is read from it.
            var result = target.List(string.Empty, StickerMarkdown.Extension).Count == 0
                ? new ImportResult(ImportOutcome.NotFound, 0, 0, 0, 0)
                : _stickers.Import(new FolderExportSource(target), _attachmentService, (name, data) =>
                {
                    var (_, thumbnail, width, height) = AttachmentIntake.Preview(name, data);
                    return (thumbnail, width, height);
                });

            DataResult = ImportText(result);
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.UnauthorizedAccessException)
        {
            DataResult = FailureText(AutoExportJournal.Classify(error));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool IsIdle() => !IsBusy;

    /// <summary>Offers the platform folder picker; null when there is none or the user cancels.</summary>
    private async System.Threading.Tasks.Task<string?> Pick(string? start) =>
        PickFolder is null ? null : await PickFolder(string.IsNullOrEmpty(start) ? null : start);

    private string StatusText(AutoExportStatus status)
    {
        // A failure written after the last success is what matters — that is the
        // drive being unplugged, the folder moved, the permission lost.
        if (status.LastFailure is { } failed && (status.LastSuccess is not { } ok || failed > ok))
            return FailureText(status.Failure) + " · " + ReminderText.When(failed, _clock);

        return status.LastSuccess is { } when
            ? Localizer.Instance.T.LastExport(ReminderText.When(when, _clock))
            : Localizer.Instance.T.NeverExported;
    }

    private static string FailureText(ExportFailure failure) => failure switch
    {
        ExportFailure.FolderMissing => Localizer.Instance.T.ExportFolderMissing,
        ExportFailure.AccessDenied => Localizer.Instance.T.ExportAccessDenied,
        _ => Localizer.Instance.T.ExportWriteFailed,
    };

    private static string ImportText(ImportResult result) =>
        Localizer.Instance.T.Imported(result.Added, result.Updated, result.Unchanged, result.Skipped);

    /// <summary>The support pages the links open.</summary>
    public static readonly System.Uri BoostyPage = new("https://support.example/boosty");
    public static readonly System.Uri PatreonPage = new("https://support.example/patreon");

    public string SupportSummary => "Boosty · Patreon";

    /// <summary>Hands the chosen address to the platform; null in tests.</summary>
    public System.Func<System.Uri, System.Threading.Tasks.Task>? OpenLink { get; set; }

    [RelayCommand]
    private System.Threading.Tasks.Task OpenBoosty() => OpenLink?.Invoke(BoostyPage) ?? System.Threading.Tasks.Task.CompletedTask;

    [RelayCommand]
    private System.Threading.Tasks.Task OpenPatreon() => OpenLink?.Invoke(PatreonPage) ?? System.Threading.Tasks.Task.CompletedTask;

    // ————— Sync (Pro) ——————

    private readonly SyncService? _sync;

    /// <summary>Hands text to the clipboard; null in tests and off Windows.</summary>
    public System.Func<string, System.Threading.Tasks.Task>? CopyToClipboard { get; set; }

    public bool HasSync => _sync is not null;

    [ObservableProperty] private bool _syncBusy;
    [ObservableProperty] private string _syncStatus = string.Empty;

    /// <summary>
    /// One screen at a time — the section is one small flow with a single exit.
    /// The mode (manual / events / live) is picked in the folded block and
    /// stays out of here entirely.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSyncOff), nameof(IsSyncWarning), nameof(IsSyncInvite), nameof(IsSyncJoin), nameof(IsSyncConnected))]
    private SyncScreen _syncScreen;

    public bool IsSyncOff => SyncScreen == SyncScreen.Off;
    public bool IsSyncWarning => SyncScreen == SyncScreen.Warning;
    public bool IsSyncInvite => SyncScreen == SyncScreen.Invite;
    public bool IsSyncJoin => SyncScreen == SyncScreen.Join;
    public bool IsSyncConnected => SyncScreen == SyncScreen.Connected;

    [ObservableProperty] private string _pairCode = string.Empty;
    [ObservableProperty] private System.DateTimeOffset? _pairExpiresAt;
    [ObservableProperty] private Bitmap? _pairQr;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPairEmoji))]
    private string _pairEmoji = string.Empty;
    [ObservableProperty] private string _pairHint = string.Empty;
    [ObservableProperty] private string _joinCode = string.Empty;
    [ObservableProperty] private string _promoCode = string.Empty;
    [ObservableProperty] private string _promoResult = string.Empty;
    [ObservableProperty] private bool _showProOnly;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModeManual), nameof(IsModeEvents), nameof(IsModeLive))]
    private SyncMode _syncMode;
    [ObservableProperty] private string _planText = string.Empty;
    [ObservableProperty] private string _bridgeIdText = string.Empty;

    public bool HasPairEmoji => PairEmoji.Length > 0;
    public bool IsModeManual => SyncMode == SyncMode.Manual;
    public bool IsModeEvents => SyncMode == SyncMode.OnEvents;
    public bool IsModeLive => SyncMode == SyncMode.Live;

    public ObservableCollection<SyncDeviceViewModel> SyncDevices { get; } = new();

    /// <summary>True when the account's plan is Pro.</summary>
    public bool IsPro => _sync?.Meta.Plan == "pro";

    public string SyncSummary
    {
        get
        {
            var t = Localizer.Instance.T;
            // Covers both no sync service and a sync service that is not connected.
            if (_sync is not { Connected: true }) return t.SyncOff;
            // Never shows fewer than one device, since this device is part of the bridge even
            // before the list has loaded or when it failed.
            return t.SyncSummary(System.Math.Max(SyncDevices.Count, 1),
                _sync.Meta.SyncedAt is { } synced ? ReminderText.When(synced, _clock) : t.SyncNever);
        }
    }

    /// <summary>
    /// Starts creating a bridge by showing the warning first.
    /// The flow itself lives in <see cref="ConfirmCreateAsync"/>.
    /// </summary>
    [RelayCommand]
    private void CreateBridge() => SyncScreen = SyncScreen.Warning;

    /// <summary>Unfolds the data section, where automatic export is set up.</summary>
    [RelayCommand]
    private void OpenAutoExport()
    {
        OpenBlock = SettingsBlock.Data;
    }

    [RelayCommand]
    private void StartJoin()
    {
        JoinCode = string.Empty;
        SyncStatus = string.Empty;
        SyncScreen = SyncScreen.Join;
    }

    /// <summary>Steps back one screen without ending the action — leaving is its own command.</summary>
    [RelayCommand]
    private void CancelSyncStep()
    {
        StopPairing();
        SyncStatus = string.Empty;
        // Returns to whichever screen matches the real connection, not to the one the user came
        // from.
        SyncScreen = _sync?.Connected == true ? SyncScreen.Connected : SyncScreen.Off;
    }

    /// <summary>Creates the bridge once the warning is acknowledged, then goes on to inviting.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ConfirmCreateAsync()
    {
        if (_sync is null) return;
        await Guarded(async () =>
        {
            await _sync.CreateBridgeAsync(DeviceName);
            await RefreshSyncAsync();
            await InviteAsync();
        });
    }

    private static string DeviceName => DeviceIdentity.Name;

    /// <summary>Opens the first pairing — a fresh code, a fresh attempt count.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task InviteAsync()
    {
        // Only this entry point resets the count. Renewals go through StartInviteAsync directly,
        // so they add up: the first code plus at most MaxRenewals new ones, 11 codes in all,
        // before the flow gives up.
        _renewals = 0;
        await StartInviteAsync();
    }

    /// <summary>Creates a code and waits for the joiner, renewing quietly when it lapses.</summary>
    private async System.Threading.Tasks.Task StartInviteAsync()
    {
        if (_sync is null) return;
        // Cancels any earlier code's wait before a new one starts. The old WaitForJoinerAsync then
        // ends quietly, so two waits never renew in parallel.
        StopPairing();
        await Guarded(async () =>
        {
            _pairingCancel = new System.Threading.CancellationTokenSource();
            _inviter = await _sync.StartPairingAsync(_pairingCancel.Token);
            PairCode = _inviter.Code;
            PairExpiresAt = _inviter.ExpiresAt;
            PairQr = PairingQr.Render(_inviter.Code);
            PairEmoji = string.Empty;
            PairHint = Localizer.Instance.T.SyncWaitingJoiner;
            SyncScreen = SyncScreen.Invite;
            // Not awaited: the wait outlives this call and is ended by StopPairing through the
            // token.
            _ = WaitForJoinerAsync(_inviter, _pairingCancel.Token);
        });
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task JoinAsync()
    {
        // An empty or blank code does nothing.
        if (_sync is null || JoinCode.Trim().Length == 0) return;
        StopPairing();
        await Guarded(async () =>
        {
            _pairingCancel = new System.Threading.CancellationTokenSource();
            try
            {
                // Only "not-found" is handled here. Other sync errors fall through to Guarded.
                _joiner = await _sync.JoinAsync(JoinCode.Trim(), DeviceName, _pairingCancel.Token);
            }
            catch (SyncException error) when (error.Code == "not-found")
            {
                // A typo, an expired code or a bridge that no longer exists — worth
                // saying, because "joined" silently doing nothing reads as broken.
                SyncStatus = Localizer.Instance.T.SyncErrorCodeNotFound;
                return;
            }
            PairCode = string.Empty;
            // The joiner shows the same screen as the inviter, but with the emoji instead of a
            // code.
            PairEmoji = string.Join(' ', _joiner.Emoji);
            PairHint = Localizer.Instance.T.SyncWaitingConfirm;
            SyncScreen = SyncScreen.Invite;
            _ = WaitForKeyAsync(_joiner, _pairingCancel.Token);
        });
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task EmojiMatchAsync()
    {
        // Only the inviting side confirms. On the joining side _inviter is null and this does
        // nothing.
        if (_inviter is null) return;
        await Guarded(async () =>
        {
            await _inviter.ConfirmAsync();
            StopPairing();
            await RefreshSyncAsync();
            SyncScreen = SyncScreen.Connected;
        });
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task EmojiDifferAsync()
    {
        // The cancel is awaited while _inviter is still alive. StopPairing disposes it and sets it
        // to null right after; a cancel the server did not take is shown, and pairing stops anyway.
        if (_inviter is { } inviter) await Guarded(() => inviter.CancelAsync());
        StopPairing();
        SyncScreen = _sync?.Connected == true ? SyncScreen.Connected : SyncScreen.Off;
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task SyncNowAsync()
    {
        if (_sync is null) return;
        SyncStatus = Localizer.Instance.T.SyncRunning;
        await Guarded(async () =>
        {
            var report = await _sync.SyncAsync();
            SyncStatus = report.Changed ? Localizer.Instance.T.SyncChanged(report.Received, report.Sent) : Localizer.Instance.T.SyncNothingNew;
            // status: false keeps the result line just written from being replaced by "last
            // synced".
            await RefreshSyncAsync(status: false);
        });
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ApplyPromoAsync()
    {
        if (_sync is null || PromoCode.Trim().Length == 0) return;
        var t = Localizer.Instance.T;
        try
        {
            var outcome = await _sync.RedeemPromoAsync(PromoCode.Trim());
            // The field is cleared only on success. A rejected code stays in place to be
            // corrected.
            PromoCode = string.Empty;
            ShowPromoNotice(t.SyncPromoAccepted(outcome.Days));
            await RefreshSyncAsync(status: false);
        }
        catch (SyncException error)
        {
            ShowPromoNotice(error.Code switch
            {
                "promo-not-found" or "not-found" => t.SyncPromoUnknown,
                "promo-used" => t.SyncPromoUsed,
                _ => Message(error),
            });
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task RevokeDeviceAsync(SyncDeviceViewModel device)
    {
        if (_sync is null || device is null) return;
        // A device cut off from its key is stranded for good: no change made on it
        // can reach anyone again, and "completing pairing in the app" only works for
        // one that nobody removed. Say that in the same words the recovery explains,
        // and let a second press through — the first one is the warning.
        var stranded = SyncDevices
            .Where(other => !other.IsSelf && other.Id != device.Id && !other.HasKey)
            .Select(other => other.Name).ToList();
        // The first press on a device only stores its id and warns. A second press on the same
        // device goes through. Pressing a different device moves the warning to that one.
        if (stranded.Count > 0 && _confirmRevoke != device.Id)
        {
            _confirmRevoke = device.Id;
            SyncStatus = Localizer.Instance.T.SyncRejoinWarning(string.Join(", ", stranded));
            return;
        }

        _confirmRevoke = null;
        SyncStatus = Localizer.Instance.T.SyncRevoking;
        await Guarded(async () =>
        {
            var stillStranded = await _sync.RevokeAsync(device.Id);
            await RefreshSyncAsync();
            if (stillStranded.Count > 0)
                SyncStatus = Localizer.Instance.T.SyncRejoinNeeded(string.Join(", ", stillStranded));
        });
    }

    private const int MaxRenewals = 10;
    private int _renewals;
    private System.Threading.CancellationTokenSource? _pairingCancel;
    private DispatcherTimer? _promoTimer;
    private InviterPairing? _inviter;
    private JoinerPairing? _joiner;
    private string? _confirmRevoke;

    [RelayCommand] private async System.Threading.Tasks.Task LeaveBridgeAsync()
    {
        if (_sync is null) return;
        // Guarded swallows SyncException and EnvelopeException. Disconnect and the refresh below
        // therefore run even when the server refused the removal.
        await Guarded(async () =>
        {
            await _sync.RevokeAsync(_sync.Meta.DeviceId);
        });
        _sync.Disconnect();
        await RefreshSyncAsync();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CopyBridgeIdAsync()
    {
        if (_sync?.Meta.BridgeId is { } id && CopyToClipboard is { } copy)
            await copy(id);
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task CopyPairCodeAsync()
    {
        if (PairCode.Length > 0 && CopyToClipboard is { } copy)
            await copy(PairCode);
    }

    [RelayCommand]
    private System.Threading.Tasks.Task UseManualSyncAsync() => SetModeAsync(SyncMode.Manual);

    [RelayCommand]
    private System.Threading.Tasks.Task UseEventSyncAsync() => SetModeAsync(SyncMode.OnEvents);

    [RelayCommand]
    private System.Threading.Tasks.Task UseLiveSyncAsync() => SetModeAsync(SyncMode.Live);

    private async System.Threading.Tasks.Task SetModeAsync(SyncMode mode)
    {
        // The plan is asked afresh each time a mode is picked, not on every
        // open of the section.
        if (_sync is not null)
        {
            try
            {
                await _sync.RefreshPlanAsync();
                OnPropertyChanged(nameof(IsPro));
                PlanText = PlanLine();
            }
            catch (SyncException error)
            {
                SyncStatus = Message(error);
            }
        }

        // Only Manual is open to a free plan. IsPro reflects the plan just asked for. If that
        // request failed, it reflects the last one remembered.
        if (mode != SyncMode.Manual && !IsPro)
        {
            ShowProOnly = true;
            // A Pro mode left over from before is stepped down to Manual. SetMode clears
            // ShowProOnly, so it is raised again afterwards.
            if (SyncMode != SyncMode.Manual)
            {
                SetMode(SyncMode.Manual);
                ShowProOnly = true;
            }
            // The clicked radio button checked itself; the unchanged mode is shown again.
            OnPropertyChanged(nameof(IsModeManual));
            OnPropertyChanged(nameof(IsModeEvents));
            OnPropertyChanged(nameof(IsModeLive));
            return;
        }

        ShowProOnly = false;
        SyncMode = mode;
        // The picked mode is shown and saved together, so the next RefreshSyncAsync reads it back
        // unchanged.
        _settings.Update(_settings.Current with { SyncMode = mode });
    }

    /// <summary>Steps back to manual without complaining — used when the plan lapses.</summary>
    private void SetMode(SyncMode mode)
    {
        ShowProOnly = false;
        SyncMode = mode;
        _settings.Update(_settings.Current with { SyncMode = mode });
    }

    private string PlanLine()
    {
        var t = Localizer.Instance.T;
        var meta = _sync?.Meta ?? SyncMeta.Empty;
        if (meta.Plan != "pro") return t.SyncPlanFree;
        return meta.PlanUntil is { } until
            ? t.SyncPlanProUntil(until.ToLocalTime().ToString("d", Localizer.Instance.Formats))
            : t.SyncPlanPro;
    }

    private void ShowPromoNotice(string text)
    {
        PromoResult = text;
        // The old timer is stopped before it is replaced. Otherwise its tick would blank a newer
        // notice early: with notices at 0 s and 4 s, the line clears at 10 s, not 6 s.
        _promoTimer?.Stop();
        _promoTimer = new DispatcherTimer { Interval = PromoNoticeLife };
        _promoTimer.Tick += (_, _) =>
        {
            // DispatcherTimer repeats until stopped, so the first tick stops it to make the notice
            // one-shot.
            _promoTimer?.Stop();
            PromoResult = string.Empty;
        };
        _promoTimer.Start();
    }

    /// <summary>
    /// Loads the section from what the sync service remembers, then asks the
    /// server for the device list when a bridge is connected.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshSyncAsync(bool status = true)
    {
        if (_sync is null) return;
        var t = Localizer.Instance.T;
        var meta = _sync.Meta;

        SyncScreen = meta.Connected ? SyncScreen.Connected : SyncScreen.Off;
        SyncMode = _settings.Current.SyncMode;
        // Ids longer than 8 characters are cut to their first 8 plus "…". A 12-character id shows
        // 8 characters and the ellipsis, an id of 8 or fewer shows whole, and null shows empty.
        BridgeIdText = meta.BridgeId is { Length: > 8 } id ? id[..8] + "…" : meta.BridgeId ?? string.Empty;
        PlanText = PlanLine();
        if (status) SyncStatus = meta.SyncedAt is { } synced ? t.SyncLast(ReminderText.When(synced, _clock)) : t.SyncNever;

        // A plan that has lapsed steps the picked mode back down, the same way a
        // Pro action is redirected when the account turns out to be free.
        if (!IsPro && SyncMode != SyncMode.Manual) SetMode(SyncMode.Manual);
        if (IsPro) ShowProOnly = false;

        // What is remembered outlives the bridge — with nobody on it there is no list
        // worth sending a request to just to be told so.
        SyncDevices.Clear();
        if (!meta.Connected)
        {
            OnPropertyChanged(nameof(SyncSummary));
            return;
        }
        try
        {
            foreach (var device in await _sync.DevicesAsync())
                SyncDevices.Add(new SyncDeviceViewModel(device.DeviceId, device.Name, device.IsSelf,
                    device.PublicKey is { Length: > 0 },
                    device.IsSelf ? t.SyncThisDevice : device.LastSeen is { } seen ? t.SyncLastSeen(ReminderText.When(seen, _clock)) : string.Empty));
        }
        catch (SyncException error) { SyncStatus = Message(error); }
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(SyncSummary));
    }

    private async System.Threading.Tasks.Task WaitForJoinerAsync(InviterPairing inviter, System.Threading.CancellationToken token)
    {
        try
        {
            var emoji = await inviter.WaitForJoinerAsync(token);
            // A null result means the code lapsed with nobody joining. A list means someone joined
            // and the emoji must now be compared on both screens.
            if (emoji is not null)
            {
                PairEmoji = string.Join(' ', emoji);
                PairHint = Localizer.Instance.T.SyncCheckEmoji;
                return;
            }
            // The code lapsed unanswered — a new one, quietly, up to a reasonable limit.
            if (_renewals < MaxRenewals)
            {
                _renewals++;
                await StartInviteAsync();
            }
            else
            {
                CancelSyncStep();
            }
        }
        catch (System.OperationCanceledException) { }
        catch (SyncException error) { SyncStatus = Message(error); }
    }

    private async System.Threading.Tasks.Task WaitForKeyAsync(JoinerPairing joiner, System.Threading.CancellationToken token)
    {
        try
        {
            if (await joiner.WaitForKeyAsync(token))
            {
                StopPairing();
                await RefreshSyncAsync();
                // A device that has just received the key syncs straight away.
                await SyncNowAsync();
            }
        }
        catch (System.OperationCanceledException) { }
        catch (SyncException error) { SyncStatus = Message(error); }
    }

    private void StopPairing()
    {
        _promoTimer?.Stop();
        _promoTimer = null;
        // The token is cancelled before the inviter and joiner are disposed, so the waits running
        // on them end with OperationCanceledException rather than working on a disposed object.
        _pairingCancel?.Cancel();
        _pairingCancel?.Dispose();
        _pairingCancel = null;
        _inviter?.Dispose();
        _inviter = null;
        _joiner?.Dispose();
        _joiner = null;
        PairCode = string.Empty;
        PairExpiresAt = null;
        // The bitmap is disposed before the reference is dropped, so each new code does not leave
        // the old image behind.
        PairQr?.Dispose();
        PairQr = null;
        PairEmoji = string.Empty;
        PairHint = string.Empty;
    }

    /// <summary>
    /// Runs a network action with one error handling — a SyncException is already
    /// in the interface's language, a bad envelope is not, and neither
    /// must escape as an exception out of a button.
    /// </summary>
    private async System.Threading.Tasks.Task Guarded(System.Func<System.Threading.Tasks.Task> action)
    {
        SyncBusy = true;
        try
        {
            await action();
        }
        catch (SyncException error)
        {
            SyncStatus = Message(error);
            // A revoked device is refreshed back to Off. status: false keeps this error on screen.
            if (error.Revoked) await RefreshSyncAsync(status: false);
        }
        catch (EnvelopeException)
        {
            // The deliberately uninformative line — see SyncErrors.Message.
            SyncStatus = Localizer.Instance.T.SyncErrorKeyChanged;
        }
        catch (System.OperationCanceledException)
        {
            // The step was ended (StopPairing cancels its token) while the call still waited.
        }
        finally
        {
            SyncBusy = false;
        }
    }

    private static string Message(SyncException error) => SyncErrors.Message(error);
}

/// <summary>
/// Steps of the device sync pairing flow shown in settings; Off is the default value.
/// </summary>
public enum SyncScreen
{
    Off,
    Warning,
    Invite,
    Join,
    Connected,
}

/// <summary>
/// The blocks of the single settings window.
/// </summary>
public enum SettingsBlock
{
    /// <summary>
    /// None is the default, meaning no block is selected.
    /// </summary>
    None,
    Language,
    Look,
    Stack,
    Reminders,
    Data,
    Sync,
    System,
    Support,
}
