using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Ui.Controls;
using Belvarix.Ui.Localization;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// The Graph window: the reminders of one day or one week on the timeline, stacks of the
/// ones at the same time, the week strip, and the notes last written in the shown range.
/// </summary>
public sealed partial class GraphWindowViewModel : ObservableObject
{
    /// <summary>How many notes the tray of written notes shows.</summary>
    private const int TileCount = 4;

    /// <summary>Each lane in the week's narrow columns stands this far right of the one before.</summary>
    private const double WeekCascade = 10;

    private readonly StickerService _stickers;
    private readonly SettingsService _settings;
    private readonly ReminderService _reminders;
    private readonly IReminderLogStore _log;
    private readonly TimeProvider _clock;
    private readonly Action<Guid> _open;

    /// <summary>The day shown, or a day of the week shown.</summary>
    private DateOnly _day;

    public GraphWindowViewModel(
        StickerService stickers,
        SettingsService settings,
        ReminderService reminders,
        IReminderLogStore log,
        TimeProvider clock,
        Action<Guid> open)
    {
        _stickers = stickers;
        _settings = settings;
        _reminders = reminders;
        _log = log;
        _clock = clock;
        _open = open;
        _day = CurrentDay;

        _stickers.Created += OnStickersChanged;
        _stickers.Updated += OnStickersChanged;
        _stickers.Removed += OnStickerRemoved;
        _settings.Changed += OnSettingsChanged;
        Localizer.Instance.Changed += Refresh;
        Refresh();
    }

    public event Action? CloseRequested;

    /// <summary>The timeline should scroll to this minute of the day.</summary>
    public event Action<double>? ScrollRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWeekView), nameof(Columns), nameof(Cascade))]
    public partial bool IsDayView { get; set; } = true;

    public bool IsWeekView => !IsDayView;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial bool HasEntries { get; set; }

    public bool IsEmpty => !HasEntries;

    [ObservableProperty]
    public partial bool CanGoBack { get; set; }

    [ObservableProperty]
    public partial bool IsToday { get; set; }

    [ObservableProperty]
    public partial string RangeLabel { get; set; } = string.Empty;

    [ObservableProperty]
    public partial IReadOnlyList<GraphDayViewModel> Days { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<GraphEntryViewModel> Entries { get; set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTiles))]
    public partial IReadOnlyList<GraphTileViewModel> Tiles { get; set; } = [];

    public bool HasTiles => Tiles.Count > 0;

    [ObservableProperty]
    public partial IReadOnlyList<string> HourLabels { get; set; } = [];

    /// <summary>The stack fanned out over the timeline; null while none is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpanded))]
    public partial GraphEntryViewModel? ExpandedStack { get; set; }

    public bool IsExpanded => ExpandedStack is not null;

    [ObservableProperty]
    public partial IReadOnlyList<GraphEntryViewModel> ExpandedEntries { get; set; } = [];

    /// <summary>The pale layer under a fanned stack.</summary>
    [ObservableProperty]
    public partial double LayerOpacity { get; set; }

    public int Columns => IsDayView ? 1 : 7;

    public double ItemHeight => 40;

    public double Cascade => IsDayView ? 0 : WeekCascade;

    private DateOnly CurrentDay => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>The first day of the week the shown day falls in.</summary>
    private DateOnly WeekStart => _day.AddDays(-(((int)_day.DayOfWeek - (int)Localizer.Instance.FirstDay + 7) % 7));

    /// <summary>The first day shown.</summary>
    private DateOnly RangeStart => IsDayView ? _day : WeekStart;

    /// <summary>Rebuilds everything shown from the stickers, the reminder state and the log.</summary>
    public void Refresh()
    {
        var texts = Localizer.Instance.T;
        var formats = Localizer.Instance.Formats;
        var zone = _clock.LocalTimeZone;
        var now = _clock.GetUtcNow();
        var today = CurrentDay;
        var week = WeekStart;
        var from = ReminderPlanner.Instant(week, TimeOnly.MinValue, zone);
        var to = ReminderPlanner.Instant(week.AddDays(7), TimeOnly.MinValue, zone);
        var stickers = _stickers.Snapshot();
        var items = ReminderSchedule.Build(stickers, _reminders, _log.Load(from, to), from, to, now, zone);
        var textColor = _settings.Current.TextColor;

        // The week strip is the same in both views; in the day view it marks the shown day.
        var days = new List<GraphDayViewModel>();
        for (var i = 0; i < 7; i++)
        {
            var date = week.AddDays(i);
            days.Add(new GraphDayViewModel(date, texts.WeekdayShort[(int)date.DayOfWeek],
                date.Day.ToString(formats), IsDayView && date == _day, date == today,
                items.Any(item => DayOf(item.At) == date)));
        }
        Days = days;

        var start = RangeStart;
        var shown = items.Where(item => IsWeekView || DayOf(item.At) == _day).ToList();
        Entries = BuildEntries(shown, start, textColor, formats);

        var end = start.AddDays(IsDayView ? 1 : 7);
        Tiles = BuildTiles(stickers, shown, ReminderPlanner.Instant(start, TimeOnly.MinValue, zone),
            ReminderPlanner.Instant(end, TimeOnly.MinValue, zone), textColor);

        HourLabels = Enumerable.Range(0, 24)
            .Select(hour => new DateTime(2000, 1, 1, hour, 0, 0).ToString("t", formats))
            .ToList();
        RangeLabel = IsDayView
            ? texts.GraphDayLine(_day.ToString(texts.GraphDayPattern, formats), shown.Count)
            : texts.GraphWeekRange(week, week.AddDays(6), formats);
        IsToday = today >= start && today < end;
        // The log keeps answers for HistoryDepth; further back nothing would show.
        CanGoBack = start > today.AddDays(-(int)ReminderActions.HistoryDepth.TotalDays);
        HasEntries = stickers.Any(sticker => sticker.Payload.Reminder is not null)
            || _log.Load(now - ReminderActions.HistoryDepth, now).Count > 0;
    }

    /// <summary>Asks the window to scroll to now on today, else to the first reminder shown.</summary>
    public void RequestScroll()
    {
        var now = _clock.GetLocalNow();
        var minute = IsToday
            ? now.TimeOfDay.TotalMinutes - 60
            : Entries.Where(entry => entry.IsItem).Select(entry => entry.Minute).DefaultIfEmpty(8 * 60).Min();
        ScrollRequested?.Invoke(Math.Max(0, minute));
    }

    public void Detach()
    {
        _stickers.Created -= OnStickersChanged;
        _stickers.Updated -= OnStickersChanged;
        _stickers.Removed -= OnStickerRemoved;
        _settings.Changed -= OnSettingsChanged;
        Localizer.Instance.Changed -= Refresh;
    }

    public void BeginExpand(GraphEntryViewModel stack)
    {
        ExpandedStack = stack;
        ExpandedEntries = stack.Members;
    }

    public void EndExpand()
    {
        ExpandedEntries = [];
        ExpandedStack = null;
        LayerOpacity = 0;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    [RelayCommand]
    private void ShowDay() => Show(true);

    [RelayCommand]
    private void ShowWeek() => Show(false);

    [RelayCommand]
    private void Previous() => Step(-1);

    [RelayCommand]
    private void Next() => Step(1);

    [RelayCommand]
    private void Today() => Go(CurrentDay);

    /// <summary>A day picked on the strip is shown alone.</summary>
    [RelayCommand]
    private void PickDay(GraphDayViewModel? day)
    {
        if (day is null) return;
        IsDayView = true;
        Go(day.Date);
    }

    [RelayCommand]
    private void OpenTile(GraphTileViewModel? tile)
    {
        if (tile is not null) _open(tile.Id);
    }

    [RelayCommand]
    private void OpenItem(GraphEntryViewModel? entry)
    {
        if (entry is { IsItem: true }) _open(entry.Id);
    }

    /// <summary>A card of a fanned stack opens its sticker and folds the stack.</summary>
    [RelayCommand]
    private void OpenCard(GraphEntryViewModel? entry)
    {
        if (entry is not { IsItem: true }) return;
        EndExpand();
        _open(entry.Id);
    }

    private void Show(bool day)
    {
        if (IsDayView == day) return;
        IsDayView = day;
        Refresh();
        RequestScroll();
    }

    private void Step(int direction)
    {
        if (direction < 0 && !CanGoBack) return;
        Go(_day.AddDays(direction * (IsDayView ? 1 : 7)));
    }

    private void Go(DateOnly day)
    {
        EndExpand();
        _day = day;
        Refresh();
        RequestScroll();
    }

    private DateOnly DayOf(DateTimeOffset at) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, _clock.LocalTimeZone).DateTime);

    /// <summary>
    /// One header per sticker and time, a stack where several stand at the same minute of the
    /// same column, lanes for the ones that overlap, and the "now" line when now is shown.
    /// </summary>
    private List<GraphEntryViewModel> BuildEntries(
        IReadOnlyList<ScheduleItem> items, DateOnly start, TextColorMode textColor, IFormatProvider formats)
    {
        var headers = new List<GraphEntryViewModel>();
        foreach (var item in items)
        {
            var local = TimeZoneInfo.ConvertTime(item.At, _clock.LocalTimeZone);
            var column = DateOnly.FromDateTime(local.DateTime).DayNumber - start.DayNumber;
            headers.Add(new GraphEntryViewModel(item, textColor, local.ToString("t", formats),
                Math.Floor(local.TimeOfDay.TotalMinutes), column));
        }

        var entries = headers
            .GroupBy(header => (header.Column, header.Minute))
            .Select(group => group.Count() > 1 ? new GraphEntryViewModel(group.ToList()) : group.First())
            .ToList();

        // An item covers the minutes its card's height spans on the scale.
        var span = ItemHeight * 60 / TimelinePanel.HourHeight;
        foreach (var column in entries.GroupBy(entry => entry.Column))
        {
            var placed = column.ToList();
            var lanes = TimelineLayout.Assign(placed.Select(entry => entry.Minute).ToList(), span);
            for (var i = 0; i < placed.Count; i++)
            {
                placed[i].Lane = lanes[i].Lane;
                placed[i].Lanes = lanes[i].StackSize;
            }
        }

        var now = _clock.GetLocalNow();
        var nowColumn = DateOnly.FromDateTime(now.DateTime).DayNumber - start.DayNumber;
        if (nowColumn >= 0 && nowColumn < Columns)
        {
            entries.Add(new GraphEntryViewModel(now.TimeOfDay.TotalMinutes, nowColumn));
        }
        return entries;
    }

    /// <summary>
    /// The notes last written in the shown range that have no reminder on it, newest first.
    /// </summary>
    private List<GraphTileViewModel> BuildTiles(
        IReadOnlyList<Sticker> stickers, IReadOnlyList<ScheduleItem> shown, DateTimeOffset from, DateTimeOffset to,
        TextColorMode textColor)
    {
        var onTimeline = shown.Select(item => item.Sticker.Id).ToHashSet();
        return stickers
            .Where(sticker => sticker.UpdatedAt >= from && sticker.UpdatedAt < to && !onTimeline.Contains(sticker.Id))
            .OrderByDescending(sticker => sticker.UpdatedAt)
            .Take(TileCount)
            .Select(sticker => new GraphTileViewModel(sticker, ReminderText.When(sticker.UpdatedAt, _clock), textColor))
            .ToList();
    }

    private void OnStickersChanged(object? sender, Sticker sticker) => Refresh();

    private void OnStickerRemoved(object? sender, Guid id) => Refresh();

    private void OnSettingsChanged(object? sender, AppSettings settings) => Refresh();
}
