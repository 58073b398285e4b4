using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Services;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// The reminder layer at the screen edge: one card per reminder the registry shows, placed in
/// the bands above and below the stack (<see cref="EdgeLayout.ReminderAt"/>). A new card starts
/// off screen and is revealed; an answered one slides out and then leaves the list.
/// </summary>
public sealed partial class ReminderLayerViewModel : ObservableObject
{
    /// <summary>How long an answered card takes to slide out before it leaves the list.</summary>
    private static readonly TimeSpan LeaveTime = TimeSpan.FromMilliseconds(300);

    private readonly StickerService _stickers;
    private readonly SettingsService _settings;
    private readonly StickerStackViewModel _stack;
    private readonly TimeProvider _clock;
    private readonly Action<Guid> _open;
    private readonly Action<Guid> _snooze;
    private readonly Action<Guid> _done;
    private readonly Dictionary<StickerThumbnailViewModel, ReminderFiring> _firings = [];
    private readonly HashSet<StickerThumbnailViewModel> _leaving = [];
    private EdgeAreas _areas;

    public ReminderLayerViewModel(
        StickerService stickers,
        SettingsService settings,
        ReminderRegistry registry,
        StickerStackViewModel stack,
        TimeProvider clock,
        Action<Guid> open,
        Action<Guid> snooze,
        Action<Guid> done)
    {
        _stickers = stickers;
        _settings = settings;
        _stack = stack;
        _clock = clock;
        _open = open;
        _snooze = snooze;
        _done = done;
        SnoozeLabel = Localizer.Instance.T.NotifySnooze(settings.Current.SnoozeMinutes);

        registry.Shown += OnShown;
        registry.Resolved += OnResolved;
        _stickers.Updated += OnStickerUpdated;
        _settings.Changed += OnSettingsChanged;
        _stack.PropertyChanged += OnStackChanged;
        Localizer.Instance.Changed += OnLanguageChanged;
    }

    /// <summary>Every card on the layer, the leaving ones included until they are gone.</summary>
    public ObservableCollection<StickerThumbnailViewModel> Cards { get; } = [];

    /// <summary>A new card asks the window to slide it out into view.</summary>
    public event Action<StickerThumbnailViewModel>? RevealRequested;

    /// <summary>The cards were placed anew.</summary>
    public event Action? Relaid;

    /// <summary>How many reminder areas the cards take: the next free one is at this index.</summary>
    public int AreaCount => Cards.Count(card => !_leaving.Contains(card));

    /// <summary>The snooze button's tip.</summary>
    [ObservableProperty]
    public partial string SnoozeLabel { get; set; }

    public bool IsLeaving(StickerThumbnailViewModel card) => _leaving.Contains(card);

    public void SetAreas(EdgeAreas areas)
    {
        _areas = areas;
        Relayout();
    }

    [RelayCommand]
    private void Open(Guid id) => _open(id);

    [RelayCommand]
    private void Snooze(Guid id) => _snooze(id);

    [RelayCommand]
    private void Done(Guid id) => _done(id);

    private void OnShown(ReminderFiring firing)
    {
        if (_stickers.Find(firing.StickerId) is not { } sticker)
        {
            return;
        }

        var card = new StickerThumbnailViewModel(sticker, _settings.Current.TextColor)
        {
            IsFired = true,
            SlideOffset = StickerThumbnailViewModel.OffscreenOffset,
        };
        _firings[card] = firing;
        card.ReminderLine = ReminderLine(firing);
        Cards.Add(card);
        Relayout();
        RevealRequested?.Invoke(card);
    }

    private void OnResolved(Guid id)
    {
        var card = Cards.FirstOrDefault(card => card.Id == id && !_leaving.Contains(card));
        if (card is null)
        {
            return;
        }

        _leaving.Add(card);
        card.IsActive = false;
        card.SlideOffset = StickerThumbnailViewModel.OffscreenOffset;
        Relayout();
        DispatcherTimer.RunOnce(() =>
        {
            _leaving.Remove(card);
            _firings.Remove(card);
            Cards.Remove(card);
            Relaid?.Invoke();
        }, LeaveTime);
    }

    /// <summary>
    /// Places the staying cards in order; a card that fits in neither band waits unplaced. While
    /// the stack is summoned every card stands out in full.
    /// </summary>
    private void Relayout()
    {
        var index = 0;
        foreach (var card in Cards)
        {
            if (_leaving.Contains(card))
            {
                continue;
            }

            var at = EdgeLayout.ReminderAt(in _areas, index++, _stack.Thumbnails.Count, _stack.SlotHeight, _settings.Current.ReminderPlacement);
            card.IsPlaced = at is not null;
            if (at is { } rect)
            {
                // The layer window stands at the top of the work area, and its units are DIP.
                card.LayerTop = (rect.Y - _areas.Work.Y) / _areas.Scaling;
            }
            if (_stack.IsSummoned)
            {
                card.SlideOffset = 0;
            }
        }
        Relaid?.Invoke();
    }

    private string ReminderLine(ReminderFiring firing)
    {
        var texts = Localizer.Instance.T;
        return texts.FiredOn(ReminderText.When(firing.Occurrence, _clock))
            + (firing.Missed > 0 ? texts.Missed(firing.Missed) : string.Empty);
    }

    private void OnStickerUpdated(object? sender, Sticker sticker)
    {
        foreach (var card in Cards.Where(card => card.Id == sticker.Id))
        {
            card.Update(sticker, _settings.Current.TextColor);
        }
    }

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        SnoozeLabel = Localizer.Instance.T.NotifySnooze(settings.SnoozeMinutes);
        foreach (var card in Cards)
        {
            card.ApplyTextColor(settings.TextColor);
        }
        Relayout();
    }

    /// <summary>The stack's geometry and summons decide where and how the cards stand.</summary>
    private void OnStackChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(StickerStackViewModel.IsSummoned) or nameof(StickerStackViewModel.CardsHeight)
            or nameof(StickerStackViewModel.SlotHeight) or nameof(StickerStackViewModel.Capacity))
        {
            Relayout();
        }
    }

    private void OnLanguageChanged()
    {
        SnoozeLabel = Localizer.Instance.T.NotifySnooze(_settings.Current.SnoozeMinutes);
        foreach (var (card, firing) in _firings)
        {
            card.ReminderLine = ReminderLine(firing);
            card.RefreshTexts();
        }
    }
}
