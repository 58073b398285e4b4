using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Belvarix.Core.Localization;
using Belvarix.Core.Markdown;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Services;
using Belvarix.Ui.Theme;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One open sticker: its text, title, colour, tags, attachments and reminder as the sticker
/// window edits them. Text edits are written through <see cref="StickerService"/> a moment after
/// typing stops, and at once on <see cref="Flush"/>; every other edit is written at once.
/// </summary>
public sealed partial class StickerEditorViewModel : ObservableObject
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan UndoSpan = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UndoTick = TimeSpan.FromMilliseconds(50);

    private readonly StickerService _stickers;
    private readonly SettingsService _settings;
    private readonly ReminderService _reminders;
    private readonly TimeProvider _clock;
    private readonly AttachmentService _attachments;
    private readonly AttachmentIntake _intake;
    private readonly AttachmentFiles _files;
    private readonly DispatcherTimer _saveTimer;

    /// <summary>
    /// The payload as last written or received. An update whose fields equal these is this
    /// editor's own save coming back; a field that differs from them was changed elsewhere.
    /// </summary>
    private StickerPayload _known;

    /// <summary>Set while fields are filled from the sticker, so filling them schedules no save.</summary>
    private bool _filling;

    public StickerEditorViewModel(StickerService stickers, SettingsService settings, ReminderService reminders,
        TimeProvider clock, Sticker sticker, AttachmentService attachments, AttachmentIntake intake, AttachmentFiles files)
    {
        _stickers = stickers;
        _settings = settings;
        _reminders = reminders;
        _clock = clock;
        _attachments = attachments;
        _intake = intake;
        _files = files;
        Id = sticker.Id;
        _known = sticker.Payload;
        _saveTimer = new DispatcherTimer { Interval = SaveDelay };
        _saveTimer.Tick += (_, _) => Flush();

        Colors = [.. Enum.GetValues<StickerColor>().Select(color => new ColorChoiceViewModel(color, SetColor))];
        Days = [.. Week.Select(day => new DayChoiceViewModel(day, T.WeekdayShort[(int)day]))];
        MonthDays = [.. Enumerable.Range(1, 31).Select(day => new NumberChoiceViewModel(day, day.ToString(CultureInfo.InvariantCulture)))];
        Months = [.. Enumerable.Range(1, 12).Select(month => new NumberChoiceViewModel(month, T.MonthShort[month - 1]))];
        // A chip checked or unchecked changes whether the repeat can be applied.
        foreach (var choice in Days.Cast<System.ComponentModel.INotifyPropertyChanged>().Concat(MonthDays).Concat(Months))
            choice.PropertyChanged += (_, _) => ApplyRepeatCommand.NotifyCanExecuteChanged();

        _filling = true;
        _title = sticker.Payload.Title;
        _text = sticker.Payload.Text;
        _color = sticker.Payload.Color;
        Tags = [.. sticker.Payload.Tags];
        _reminder = sticker.Payload.Reminder;
        _filling = false;
        // A note with words opens as a reader; an empty one opens ready for typing.
        _mode = _text.Length == 0 ? NoteMode.Edit : NoteMode.View;
        _document = NoteParser.Parse(_text);
        RefreshPresets();
        SyncTiles();

        _attachments.Changed += OnAttachmentsChanged;
        _settings.Changed += OnSettingsChanged;
        Localizer.Instance.Changed += OnLanguageChanged;
    }

    private static Texts T => Localizer.Instance.T;

    /// <summary>Monday first, as the repeat chips are laid out.</summary>
    private static readonly DayOfWeek[] Week =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday,
        DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    public Guid Id { get; }

    /// <summary>Raised with a <c>belvarix:</c> link the person clicked; the host decides what it opens.</summary>
    public event Action<string>? InternalLinkRequested;

    /// <summary>Where the attach button's picker and "save as" ask for files; set by the window.</summary>
    public IStorageProvider? Storage { get; set; }

    /// <summary>What opens an attachment in its own program; set by the window.</summary>
    public ILauncher? Launcher { get; set; }

    // ── Text ────────────────────────────────────────────────────────────

    [ObservableProperty] private string _title;
    [ObservableProperty] private string _text;

    /// <summary>
    /// The rendered note. Parsed while viewing: typing in the editor does not rebuild the hidden
    /// view at every key, and switching to view parses what was typed.
    /// </summary>
    [ObservableProperty] private NoteDocument _document;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(IsViewing))]
    private NoteMode _mode;

    public bool IsEditing => Mode == NoteMode.Edit;
    public bool IsViewing => Mode == NoteMode.View;

    partial void OnTitleChanged(string value) => ScheduleSave();

    partial void OnTextChanged(string value)
    {
        if (IsViewing)
            Document = NoteParser.Parse(value);
        ScheduleSave();
    }

    partial void OnModeChanged(NoteMode value)
    {
        if (value == NoteMode.View)
            Document = NoteParser.Parse(Text);
        // What was typed is written when the person stops editing.
        Flush();
    }

    [RelayCommand]
    private void ToggleMode() => Mode = IsEditing ? NoteMode.View : NoteMode.Edit;

    /// <summary>Flips the task box whose marker starts at <paramref name="offset"/>.</summary>
    public void ToggleTask(int offset)
    {
        var text = NoteEdits.ToggleTask(Text, offset);
        if (text == Text)
            return;
        Text = text;
        Flush();
    }

    public void RequestInternalLink(string link) => InternalLinkRequested?.Invoke(link);

    // ── Look ────────────────────────────────────────────────────────────

    public IReadOnlyList<ColorChoiceViewModel> Colors { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Paper), nameof(Ink))]
    private StickerColor _color;

    public IBrush Paper => StickerPalette.Brush(Color);
    public IBrush Ink => StickerPalette.Ink(Color, _settings.Current.TextColor);
    public FontFamily NoteFont => FontCatalog.Resolve(_settings.Current.FontFamily);

    private void SetColor(StickerColor color)
    {
        Color = color;
        Flush();
    }

    // ── Tags ────────────────────────────────────────────────────────────

    public ObservableCollection<string> Tags { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddTagCommand))]
    private string _newTag = string.Empty;

    private bool CanAddTag() => NewTag.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanAddTag))]
    private void AddTag()
    {
        var tag = NewTag.Trim();
        NewTag = string.Empty;
        if (Tags.Contains(tag))
            return;
        Tags.Add(tag);
        Flush();
    }

    [RelayCommand]
    private void RemoveTag(string tag)
    {
        if (Tags.Remove(tag))
            Flush();
    }

    // ── Reminder ────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReminder), nameof(ReminderLabel), nameof(RepeatLabel))]
    private ReminderRule? _reminder;

    public bool HasReminder => Reminder is not null;

    /// <summary>When the reminder comes next, as the button shows it; empty without one.</summary>
    public string ReminderLabel =>
        _stickers.Find(Id) is { } sticker && _reminders.Next(sticker with { Payload = sticker.Payload with { Reminder = Reminder } }) is { } at
            ? ReminderText.When(at, _clock)
            : Reminder is null ? string.Empty : T.TimePassed;

    /// <summary>How the reminder repeats, in words; null when it doesn't.</summary>
    public string? RepeatLabel => Reminder is { IsRecurring: true } rule
        ? RepeatWords.Describe(ReminderDraft.From(rule, _clock), T)
        : null;

    [ObservableProperty] private bool _isImportant;

    /// <summary>This evening is offered only while it lies ahead.</summary>
    [ObservableProperty] private bool _hasThisEvening;

    [ObservableProperty] private string _inHourTime = string.Empty;
    [ObservableProperty] private string _thisEveningTime = string.Empty;
    [ObservableProperty] private string _tomorrowMorningTime = string.Empty;
    [ObservableProperty] private string _nextWeekTime = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomError))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCustomCommand))]
    private string _customDate = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomError))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCustomCommand))]
    private string _customTime = string.Empty;

    /// <summary>The format the custom fields take, with the date and time they were filled with.</summary>
    [ObservableProperty] private string _customHint = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRepeatDays), nameof(IsRepeatMonthly), nameof(IsRepeatYearly))]
    [NotifyCanExecuteChangedFor(nameof(ApplyRepeatCommand))]
    private RepeatMode _repeatMode;

    public bool IsRepeatDays => RepeatMode == RepeatMode.Days;
    public bool IsRepeatMonthly => RepeatMode == RepeatMode.Monthly;
    public bool IsRepeatYearly => RepeatMode == RepeatMode.Yearly;

    public IReadOnlyList<DayChoiceViewModel> Days { get; }
    public IReadOnlyList<NumberChoiceViewModel> MonthDays { get; }
    public IReadOnlyList<NumberChoiceViewModel> Months { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyRepeatCommand))]
    private string _repeatTime = string.Empty;

    /// <summary>Why the custom date can't be set: "already passed"; null when it can or is unfinished.</summary>
    public string? CustomError =>
        CustomDraft() is { } draft && draft.IsPast(_clock) ? T.TimePassed : null;

    /// <summary>
    /// Works the presets out from now and fills the custom and repeat fields from the reminder,
    /// or for a sticker without one from where a new reminder begins (the "new reminder date"
    /// setting). Called each time the reminder flyout opens.
    /// </summary>
    public void RefreshPresets()
    {
        InHourTime = Time(ReminderPresets.InHour(_clock));
        var evening = ReminderPresets.ThisEvening(_clock);
        HasThisEvening = evening is not null;
        ThisEveningTime = evening is { } e ? Time(e) : string.Empty;
        TomorrowMorningTime = ReminderText.When(ReminderPresets.TomorrowMorning(_clock), _clock);
        NextWeekTime = ReminderText.When(ReminderPresets.NextWeek(_clock), _clock);

        var draft = ReminderDraft.From(Reminder, _clock);
        if (Reminder is null)
        {
            var start = TimeZoneInfo.ConvertTime(
                ReminderPresets.DefaultMoment(_clock, _settings.Current.NewReminderDateMode), _clock.LocalTimeZone).DateTime;
            draft = draft with { Date = DateOnly.FromDateTime(start), Time = TimeOnly.FromDateTime(start) };
        }
        var formats = Localizer.Instance.Formats;
        CustomDate = draft.Date.ToString("d", formats);
        CustomTime = draft.Time.ToString("t", formats);
        CustomHint = T.CustomDateHint(CustomDate, CustomTime);
        RepeatTime = CustomTime;
        IsImportant = draft.Important;
        RepeatMode = draft.Repeat switch
        {
            RepeatKind.EveryDay or RepeatKind.Weekdays or RepeatKind.ByDays => RepeatMode.Days,
            RepeatKind.Monthly => RepeatMode.Monthly,
            RepeatKind.Yearly => RepeatMode.Yearly,
            _ => RepeatMode.None,
        };
        var days = draft.Repeat switch
        {
            RepeatKind.EveryDay => Week.ToHashSet(),
            RepeatKind.Weekdays => Week[..5].ToHashSet(),
            _ => draft.Days,
        };
        foreach (var day in Days)
            day.IsChecked = days.Contains(day.Day);
        foreach (var day in MonthDays)
            day.IsChecked = day.Value == draft.MonthDay;
        foreach (var month in Months)
            month.IsChecked = month.Value == draft.Month;
    }

    private string Time(DateTimeOffset moment) =>
        TimeZoneInfo.ConvertTime(moment, _clock.LocalTimeZone).ToString("t", Localizer.Instance.Formats);

    [RelayCommand]
    private void SetPreset(string preset)
    {
        DateTimeOffset? moment = preset switch
        {
            "hour" => ReminderPresets.InHour(_clock),
            "evening" => ReminderPresets.ThisEvening(_clock),
            "morning" => ReminderPresets.TomorrowMorning(_clock),
            "week" => ReminderPresets.NextWeek(_clock),
            _ => null,
        };
        if (moment is { } at)
            SetReminder(ReminderRule.Once(at) with { Important = IsImportant });
    }

    private ReminderDraft? CustomDraft()
    {
        var formats = Localizer.Instance.Formats;
        if (!DateOnly.TryParse(CustomDate, formats, DateTimeStyles.AllowWhiteSpaces, out var date)
            || !TimeOnly.TryParse(CustomTime, formats, DateTimeStyles.AllowWhiteSpaces, out var time))
            return null;
        return ReminderDraft.From(null, _clock) with { Date = date, Time = time, Important = IsImportant };
    }

    private bool CanApplyCustom() => CustomDraft()?.CanApply(_clock) == true;

    [RelayCommand(CanExecute = nameof(CanApplyCustom))]
    private void ApplyCustom()
    {
        if (CustomDraft() is { } draft)
            SetReminder(draft.ToRule(_clock));
    }

    private ReminderDraft? RepeatDraft()
    {
        if (!TimeOnly.TryParse(RepeatTime, Localizer.Instance.Formats, DateTimeStyles.AllowWhiteSpaces, out var time))
            return null;
        var draft = ReminderDraft.From(null, _clock) with { Time = time, Important = IsImportant };
        var month = Months.FirstOrDefault(m => m.IsChecked)?.Value ?? draft.Month;
        var day = MonthDays.FirstOrDefault(d => d.IsChecked)?.Value ?? draft.MonthDay;
        return RepeatMode switch
        {
            RepeatMode.Days => draft with { Repeat = RepeatKind.ByDays, Days = Days.Where(d => d.IsChecked).Select(d => d.Day).ToHashSet() },
            RepeatMode.Monthly => draft with { Repeat = RepeatKind.Monthly, MonthDay = day },
            RepeatMode.Yearly => draft with { Repeat = RepeatKind.Yearly, Month = month, MonthDay = Math.Min(day, draft.WithMonth(month).DaysInMonth) },
            _ => null,
        };
    }

    private bool CanApplyRepeat() => RepeatDraft()?.CanApply(_clock) == true;

    [RelayCommand(CanExecute = nameof(CanApplyRepeat))]
    private void ApplyRepeat()
    {
        if (RepeatDraft() is { } draft)
            SetReminder(draft.ToRule(_clock));
    }

    [RelayCommand]
    private void SetRepeatMode(RepeatMode mode) => RepeatMode = mode;

    [RelayCommand]
    private void RemoveReminder() => SetReminder(null);

    private void SetReminder(ReminderRule? rule)
    {
        Reminder = rule;
        // A new rule starts fresh: no snooze or fired occurrence of the old one carries over.
        _reminders.Clear(Id);
        Flush();
        RefreshPresets();
    }

    // ── Attachments ─────────────────────────────────────────────────────

    public ObservableCollection<AttachmentTileViewModel> Attachments { get; } = [];

    [ObservableProperty] private bool _hasAttachments;

    /// <summary>What the last intake refused and why; null when everything was attached.</summary>
    [ObservableProperty] private string? _attachmentMessage;

    public async Task AddFilesAsync(IReadOnlyList<IStorageItem> items)
    {
        var result = await _intake.AddFilesAsync(Id, items);
        AttachmentMessage = result.Message;
        SyncTiles();
    }

    public async Task AddBitmapAsync(Bitmap bitmap)
    {
        var result = await _intake.AddBitmapAsync(Id, bitmap);
        AttachmentMessage = result.Message;
        SyncTiles();
    }

    [RelayCommand]
    private async Task Attach()
    {
        if (Storage is null)
            return;
        var files = await Storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T.AttachDialogTitle,
            AllowMultiple = true,
        });
        if (files.Count > 0)
            await AddFilesAsync(files);
    }

    [RelayCommand]
    private async Task OpenAttachment(AttachmentTileViewModel tile)
    {
        AttachmentMessage = null;
        var path = _files.ExtractToTemp(tile.Info);
        if (path is null || Launcher is null || !await Launcher.LaunchFileInfoAsync(new FileInfo(path)))
            AttachmentMessage = T.CantOpen(tile.Name);
    }

    [RelayCommand]
    private async Task SaveAttachment(AttachmentTileViewModel tile)
    {
        if (Storage is null || _attachments.ReadData(tile.Info.Id) is not { } data)
            return;
        var file = await Storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = T.SaveAttachmentTitle,
            SuggestedFileName = tile.Name,
        });
        if (file is null)
            return;
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(data);
    }

    /// <summary>
    /// Deletes the attachment but keeps its tile, faded, for a few seconds with an undo ring
    /// running down; when the ring runs out the deletion is final.
    /// </summary>
    [RelayCommand]
    private void DeleteAttachment(AttachmentTileViewModel tile)
    {
        if (tile.IsDeleted)
            return;
        tile.IsDeleted = true;
        tile.UndoSweep = 360;
        _attachments.Delete(tile.Info.Id);
        var started = _clock.GetUtcNow();
        var timer = new DispatcherTimer { Interval = UndoTick };
        timer.Tick += (_, _) =>
        {
            var left = 1 - (_clock.GetUtcNow() - started) / UndoSpan;
            tile.UndoSweep = Math.Max(0, left * 360);
            if (left > 0)
                return;
            timer.Stop();
            tile.UndoTimer = null;
            _attachments.Purge(tile.Info.Id);
            Attachments.Remove(tile);
            HasAttachments = Attachments.Count > 0;
        };
        tile.UndoTimer = timer;
        timer.Start();
    }

    [RelayCommand]
    private void UndoDeleteAttachment(AttachmentTileViewModel tile)
    {
        if (!tile.IsDeleted)
            return;
        tile.UndoTimer?.Stop();
        tile.UndoTimer = null;
        tile.UndoSweep = 360;
        _attachments.Restore(tile.Info.Id);
        tile.Refresh(_attachments.Find(tile.Info.Id) ?? tile.Info);
    }

    private void OnAttachmentsChanged(Guid stickerId)
    {
        if (stickerId == Id)
            SyncTiles();
    }

    /// <summary>
    /// Brings the tiles in line with the sticker's live attachments: new ones are added at the
    /// end, ones gone elsewhere are removed. A tile waiting on its undo stays.
    /// </summary>
    private void SyncTiles()
    {
        var live = _attachments.For(Id);
        var ids = live.Select(info => info.Id).ToHashSet();
        foreach (var tile in Attachments.Where(tile => !tile.IsDeleted && !ids.Contains(tile.Info.Id)).ToList())
            Attachments.Remove(tile);
        foreach (var info in live)
        {
            if (Attachments.FirstOrDefault(tile => tile.Info.Id == info.Id) is { } shown)
            {
                if (!shown.IsDeleted)
                    shown.Refresh(info);
                continue;
            }
            Attachments.Add(new AttachmentTileViewModel(info, _attachments.ReadThumbnail(info.Id)));
        }
        HasAttachments = Attachments.Count > 0;
    }

    // ── Sticker ─────────────────────────────────────────────────────────

    [RelayCommand]
    private void Delete()
    {
        _saveTimer.Stop();
        _stickers.Delete(Id);
    }

    /// <summary>
    /// Takes a version of this sticker written elsewhere (sync, the stack). Only the fields that
    /// changed there are taken, so an edit here not yet written stays; this editor's own save
    /// coming back changes nothing.
    /// </summary>
    public void ApplyExternal(Sticker sticker)
    {
        var theirs = sticker.Payload;
        var known = _known;
        _known = theirs;
        _filling = true;
        try
        {
            if (theirs.Title != known.Title) Title = theirs.Title;
            if (theirs.Text != known.Text) Text = theirs.Text;
            if (theirs.Color != known.Color) Color = theirs.Color;
            if (!theirs.Tags.SequenceEqual(known.Tags))
            {
                Tags.Clear();
                foreach (var tag in theirs.Tags)
                    Tags.Add(tag);
            }
            if (theirs.Reminder != known.Reminder) Reminder = theirs.Reminder;
        }
        finally
        {
            _filling = false;
        }
        OnPropertyChanged(nameof(ReminderLabel));
    }

    private void ScheduleSave()
    {
        if (_filling)
            return;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Writes what the editor holds now; a sticker deleted meanwhile is left deleted.</summary>
    public void Flush()
    {
        _saveTimer.Stop();
        if (_filling || _stickers.Find(Id) is not { } current)
            return;
        var payload = current.Payload with
        {
            Title = Title,
            Text = Text,
            Color = Color,
            Tags = [.. Tags],
            Reminder = Reminder,
            ReminderDoneThrough = Reminder == current.Payload.Reminder ? current.Payload.ReminderDoneThrough : null,
        };
        // Known before the write: the service raises Updated from inside Update, and that comes
        // back here through ApplyExternal.
        _known = payload;
        _stickers.Update(Id, payload);
    }

    /// <summary>Writes what is pending and lets go of the services' events; the window is closing.</summary>
    public void Detach()
    {
        Flush();
        _attachments.Changed -= OnAttachmentsChanged;
        _settings.Changed -= OnSettingsChanged;
        Localizer.Instance.Changed -= OnLanguageChanged;
        foreach (var tile in Attachments.Where(tile => tile.IsDeleted).ToList())
        {
            // A deletion still waiting on its undo becomes final with the window.
            tile.UndoTimer?.Stop();
            _attachments.Purge(tile.Info.Id);
        }
    }

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        OnPropertyChanged(nameof(Ink));
        OnPropertyChanged(nameof(NoteFont));
    }

    private void OnLanguageChanged()
    {
        foreach (var day in Days)
            day.Name = T.WeekdayShort[(int)day.Day];
        foreach (var month in Months)
            month.Name = T.MonthShort[month.Value - 1];
        foreach (var tile in Attachments)
            tile.RefreshTexts();
        OnPropertyChanged(nameof(ReminderLabel));
        OnPropertyChanged(nameof(RepeatLabel));
        RefreshPresets();
    }
}
