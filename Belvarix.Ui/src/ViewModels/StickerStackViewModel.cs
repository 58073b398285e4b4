using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Services;
using Belvarix.Ui.Theme;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// The edge stack: the cards of the current page, the page dots, the filter and the undo of the
/// last delete. Pages are the stickers' own pages; a page holding more cards than fit
/// (<see cref="Capacity"/>) draws them closer together rather than hiding any.
/// </summary>
public sealed partial class StickerStackViewModel : ObservableObject
{
    private const double CardSlot = StickerThumbnailViewModel.CardHeight + StickerThumbnailViewModel.CardGap;
    private static readonly IBrush IdleFilterBrush = new ImmutableSolidColorBrush(0xFF8A8A8E);
    /// <summary>How long the undo banner stands in for the "+" after a delete.</summary>
    private static readonly TimeSpan UndoHold = TimeSpan.FromSeconds(6);

    private readonly StickerService _stickers;
    private readonly SettingsService _settings;
    private readonly ReminderRegistry _registry;
    private readonly Action<Guid> _open;
    private readonly Action<NewStickerRequest> _create;
    private readonly Action _openSettings;
    private readonly AttachmentService _attachments;
    private readonly Dictionary<Guid, StickerThumbnailViewModel> _cards = new();
    private StickerFilter _filter = StickerFilter.Empty;
    private int _page;
    private Sticker? _deleted;
    private DispatcherTimer? _undoTimer;

    public StickerStackViewModel(StickerService stickers, SettingsService settings, ReminderRegistry registry,
        Action<Guid> open, Action<NewStickerRequest> create, Action openSettings, AttachmentService attachments)
    {
        _stickers = stickers;
        _settings = settings;
        _registry = registry;
        _open = open;
        _create = create;
        _openSettings = openSettings;
        _attachments = attachments;
        Capacity = settings.Current.PageCapacity;
        foreach (var color in Enum.GetValues<StickerColor>())
            Colors.Add(new ColorFilterViewModel(color, ToggleColor));

        _stickers.Created += (_, _) => Reload(promote: true);
        _stickers.Updated += (_, _) => Reload(promote: true);
        _stickers.Removed += (_, _) => Reload(promote: true);
        _stickers.Reordered += (_, _) => Reload(promote: true);
        _attachments.Changed += OnAttachmentsChanged;
        _registry.Changed += MarkFired;
        _settings.Changed += (_, current) =>
        {
            foreach (var card in _cards.Values)
                card.ApplyTextColor(current.TextColor);
        };
        Localizer.Instance.Changed += OnLanguageChanged;
        Reload(promote: true);
    }

    /// <summary>Files dropped on the stack: onto a card (its id) or onto empty space (null, a new
    /// sticker made from the request).</summary>
    public Func<Guid?, NewStickerRequest, IReadOnlyList<IStorageItem>, Task>? DropFiles { get; set; }

    public Action? OpenGraph { get; set; }

    /// <summary>The line a card's bell shows as its tooltip, or null for none.</summary>
    public Func<Sticker, string?>? ReminderTip { get; set; }

    /// <summary>The cards of the current page that pass the filter, top to bottom.</summary>
    public ObservableCollection<StickerThumbnailViewModel> Thumbnails { get; } = new();

    /// <summary>One dot per page that has cards under the filter; empty while there is only one.</summary>
    public ObservableCollection<PageDotViewModel> PageDots { get; } = new();

    public ObservableCollection<TagChoiceViewModel> Tags { get; } = new();

    public ObservableCollection<ColorFilterViewModel> Colors { get; } = new();

    /// <summary>The page the stack shows, counted from 0.</summary>
    public int Page => _page;

    /// <summary>How many cards fit the stack at full spacing; the host fits it to the screen.</summary>
    [ObservableProperty]
    public partial int Capacity { get; set; }

    /// <summary>A card is being dragged by its handle: the edge stays open, the dots grow.</summary>
    [ObservableProperty]
    public partial bool IsDragging { get; set; }

    [ObservableProperty]
    public partial bool IsMenuOpen { get; set; }

    /// <summary>Files are being dragged over the stack.</summary>
    [ObservableProperty]
    public partial bool IsDropping { get; set; }

    /// <summary>Files are over empty space: the "+" slides out, a drop makes a new sticker.</summary>
    [ObservableProperty]
    public partial bool IsPlusDropTarget { get; set; }

    /// <summary>The stack came out from the tray or a second start, not from the edge.</summary>
    [ObservableProperty]
    public partial bool IsSummoned { get; set; }

    /// <summary>The banner that brings back the last deleted card stands in for the "+".</summary>
    [ObservableProperty]
    public partial bool ShowUndo { get; set; }

    /// <summary>The distance from one card's top to the next: the full slot, or less when the page
    /// holds more cards than <see cref="Capacity"/>, so they still fit.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CardMargin))]
    public partial double SlotHeight { get; set; } = CardSlot;

    [ObservableProperty]
    public partial double CardsHeight { get; set; }

    /// <summary>The space under each card that makes up its slot; negative when cards overlap.</summary>
    public Thickness CardMargin => new(0, 0, 0, SlotHeight - StickerThumbnailViewModel.CardHeight);

    public bool IsFilterActive => _filter.IsActive;

    /// <summary>A dragged card held at the top or bottom edge of the cards flips the page.</summary>
    public bool FlipPageOnDragEdge => _settings.Current.FlipPageOnDragEdge;

    /// <summary>The edge tab shows a mark while the stack is narrowed by the filter.</summary>
    public bool ShowAccent => _filter.IsActive;

    public bool ShowNoMatch => _filter.IsActive && Thumbnails.Count == 0;

    public IBrush FilterIconBrush => _filter.IsActive ? StickerPalette.Accent : IdleFilterBrush;

    /// <summary>The pages other than this one that a card can be moved to.</summary>
    public IReadOnlyList<int> OtherPages => PageDots.Select(dot => dot.Page).Where(page => page != _page).ToList();

    /// <summary>Moving to a new page makes sense with the whole stack in view and more than one card
    /// on this page.</summary>
    public bool CanMoveToNewPage => !_filter.IsActive && Thumbnails.Count > 1;

    /// <summary>A new sticker from the stack: on this page, in the filter's colour and with its tags.</summary>
    public NewStickerRequest NewRequest() =>
        new(_filter.Colors.Count > 0 ? _filter.Colors[0] : StickerColor.Yellow, _page, _filter.Tags);

    /// <summary>
    /// Rebuilds the page from the stickers. With <paramref name="promote"/> a page that has no
    /// cards left under the filter gives way to the nearest page that has some; without it (after a
    /// sync) the stack stays where the user left it.
    /// </summary>
    public void Reload(bool promote)
    {
        var matching = _stickers.Snapshot().Where(_filter.Matches).ToList();
        var pages = matching.Select(sticker => sticker.Payload.Page).Distinct().Order().ToList();
        if (promote && pages.Count > 0 && !pages.Contains(_page))
            _page = pages.LastOrDefault(page => page < _page, pages[0]);
        if (!pages.Contains(_page))
            pages.Add(_page);
        pages.Sort();

        var textColor = _settings.Current.TextColor;
        var onPage = matching.Where(sticker => sticker.Payload.Page == _page).ToList();
        var present = new HashSet<Guid>();
        var cards = new List<StickerThumbnailViewModel>();
        foreach (var sticker in onPage)
        {
            if (_cards.TryGetValue(sticker.Id, out var card))
                card.Update(sticker, textColor);
            else
                _cards[sticker.Id] = card = new StickerThumbnailViewModel(sticker, textColor);
            card.AttachmentCount = _attachments.Count(sticker.Id);
            card.IsFired = _registry.IsFired(sticker.Id);
            card.ReminderTip = ReminderTip?.Invoke(sticker) ?? string.Empty;
            present.Add(sticker.Id);
            cards.Add(card);
        }
        foreach (var id in _cards.Keys.Where(id => !present.Contains(id)).ToList())
            _cards.Remove(id);
        if (!cards.SequenceEqual(Thumbnails))
        {
            Thumbnails.Clear();
            foreach (var card in cards)
                Thumbnails.Add(card);
        }

        PageDots.Clear();
        if (pages.Count > 1)
        {
            foreach (var page in pages)
                PageDots.Add(new PageDotViewModel(page, page == _page, ShowPage));
        }

        Tags.Clear();
        foreach (var tag in _stickers.Tags())
            Tags.Add(new TagChoiceViewModel(tag, _filter.Has(tag), ToggleTag));
        foreach (var swatch in Colors)
            swatch.IsChecked = _filter.Has(swatch.Color);

        Relayout();
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(ShowAccent));
        OnPropertyChanged(nameof(ShowNoMatch));
        OnPropertyChanged(nameof(FilterIconBrush));
    }

    /// <summary>Asks each card's reminder line anew: the wording counts from now.</summary>
    public void RefreshReminderTips()
    {
        foreach (var card in Thumbnails)
        {
            if (_stickers.Find(card.Id) is { } sticker)
                card.ReminderTip = ReminderTip?.Invoke(sticker) ?? string.Empty;
        }
    }

    /// <summary>Puts a card at <paramref name="index"/> among this page's cards.</summary>
    public void Move(Guid id, int index)
    {
        var others = Thumbnails.Select(card => card.Id).Where(other => other != id).ToList();
        var at = Math.Clamp(index, 0, others.Count);
        if (Thumbnails.Count > at && Thumbnails[at].Id == id)
            return;
        _stickers.Move(id, at > 0 ? others[at - 1] : null, at < others.Count ? others[at] : null);
    }

    public void MoveToPage(Guid id, int page) => _stickers.MoveToPage(id, page);

    public void MoveToNewPage(Guid id) => _stickers.MoveToPage(id, _stickers.LastPage() + 1);

    [RelayCommand]
    private void ShowPage(int page)
    {
        _page = page;
        Reload(promote: false);
    }

    [RelayCommand]
    private void NewSticker()
    {
        DismissUndo();
        _create(NewRequest());
    }

    [RelayCommand]
    private void Open(Guid id) => _open(id);

    [RelayCommand]
    private void Delete(Guid id)
    {
        if (_stickers.Find(id) is not { } sticker)
            return;
        _deleted = sticker;
        _stickers.Delete(id);
        ShowUndo = true;
        _undoTimer ??= new DispatcherTimer(UndoHold, DispatcherPriority.Background, (_, _) => DismissUndo());
        _undoTimer.Stop();
        _undoTimer.Start();
    }

    [RelayCommand]
    private void UndoDelete()
    {
        var deleted = _deleted;
        DismissUndo();
        if (deleted is not null)
            _stickers.Restore(deleted);
    }

    [RelayCommand]
    private void ResetFilter() => ApplyFilter(StickerFilter.Empty);

    /// <summary>Written out by hand: the generated name would clash with <see cref="OpenGraph"/>.</summary>
    public IRelayCommand OpenGraphCommand => field ??= new RelayCommand(() => OpenGraph?.Invoke());

    [RelayCommand]
    private void OpenSettings() => _openSettings();

    private void ToggleTag(string tag) => ApplyFilter(_filter.Toggle(tag));

    private void ToggleColor(StickerColor color) => ApplyFilter(_filter.Toggle(color));

    private void ApplyFilter(StickerFilter filter)
    {
        _filter = filter;
        Reload(promote: true);
    }

    private void DismissUndo()
    {
        _undoTimer?.Stop();
        _deleted = null;
        ShowUndo = false;
    }

    partial void OnCapacityChanged(int value) => Relayout();

    private void Relayout()
    {
        var count = Thumbnails.Count;
        SlotHeight = count > Capacity && Capacity > 0 ? Capacity * CardSlot / count : CardSlot;
        CardsHeight = count * SlotHeight;
    }

    private void MarkFired()
    {
        foreach (var card in Thumbnails)
            card.IsFired = _registry.IsFired(card.Id);
    }

    private void OnAttachmentsChanged(Guid stickerId)
    {
        if (_cards.TryGetValue(stickerId, out var card))
            card.AttachmentCount = _attachments.Count(stickerId);
    }

    private void OnLanguageChanged()
    {
        foreach (var card in _cards.Values)
            card.RefreshTexts();
        foreach (var swatch in Colors)
            swatch.RefreshTexts();
        Reload(promote: false);
    }
}
