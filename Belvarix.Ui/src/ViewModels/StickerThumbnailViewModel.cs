/*
 * Presents one Sticker as a small bindable card. Update copies the sticker's order, color, title,
 * tags and reminder flag into properties and re-raises the values computed from them, while drag,
 * active, offsets, attachment and reminder texts and layer position are set from outside. Resting
 * and Hovered are rebuilt from ShiftY, SlideOffset and a tilt fixed per sticker id. RefreshTexts
 * and ApplyTextColor reapply localized text or a new text color without a full Update.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Belvarix.Core.Model;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

public sealed partial class StickerThumbnailViewModel : ObservableObject
{
    public const double CardWidth = 200;
    public const double CardHeight = 68;
    public const double CardGap = 10;
    /// <summary>
    /// Part of the card's width left in place at rest: Resting moves the card by CardWidth minus
    /// this, 200 − 60 = 140 px, plus SlideOffset.
    /// </summary>
    public const double VisibleEdge = 60;

    private readonly double _tilt;

    public StickerThumbnailViewModel(Sticker sticker, TextColorMode textColor)
    {
        Id = sticker.Id;
        // The tilt depends only on the id, so it is taken once here and later Update calls leave
        // it unchanged.
        _tilt = StickerTilt.For(sticker.Id);
        Update(sticker, textColor);
    }

    public Guid Id { get; }

    public double Order { get; private set; }

    public StickerColor Color { get; private set; }

    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    [ObservableProperty]
    public partial IBrush Background { get; set; } = StickerPalette.Brush(StickerColor.Graphite);

    [ObservableProperty]
    public partial IBrush Ink { get; set; } = StickerPalette.Ink(StickerColor.Graphite, TextColorMode.Tinted);

    [ObservableProperty]
    public partial bool IsDragged { get; set; }

    [ObservableProperty]
    public partial bool IsActive { get; set; }

    [ObservableProperty]
    public partial double ShiftY { get; set; }

    [ObservableProperty]
    public partial double SlideOffset { get; set; }

    [ObservableProperty]
    public partial string TagsLine { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasReminder { get; set; }

    [ObservableProperty]
    public partial bool IsFired { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttachments), nameof(AttachmentTip))]
    public partial int AttachmentCount { get; set; }

    [ObservableProperty]
    public partial string ReminderTip { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReminderLine { get; set; } = string.Empty;

    [ObservableProperty]
    public partial double LayerTop { get; set; }

    [ObservableProperty]
    public partial bool IsPlaced { get; set; } = true;

    public static double OffscreenOffset => 248;

    public ITransform Resting =>
        Transform(CardWidth - VisibleEdge + SlideOffset, ShiftY, _tilt);
    /// <summary>
    /// Hovered drops both the 140 px shift and the tilt, keeping only SlideOffset and ShiftY.
    /// </summary>
    public ITransform Hovered => Transform(SlideOffset, ShiftY, 0);

    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(Title) ? Localization.Localizer.Instance.T.Untitled : Title;

    public bool HasTags => TagsLine.Length > 0;

    public bool HasAttachments => AttachmentCount > 0;

    public string AttachmentTip => Localization.Localizer.Instance.T.AttachmentCount(AttachmentCount);

    public int TitleLines => HasTags ? 1 : 2;

    public TextWrapping TitleWrapping => HasTags ? TextWrapping.NoWrap : TextWrapping.Wrap;

    public Avalonia.Thickness LayerMargin => new(0, LayerTop, 0, 0);

    public void Update(Sticker sticker, TextColorMode textColor)
    {
        // Order and Color are plain properties and raise no change notification.
        Order = sticker.Payload.Order;
        Color = sticker.Payload.Color;
        Title = sticker.DisplayTitle;
        TagsLine = string.Join(", ", sticker.Payload.Tags);
        HasReminder = sticker.Payload.Reminder is not null;
        Background = StickerPalette.Brush(Color);
        Ink = StickerPalette.Ink(Color, textColor);
        // Title and TagsLine notify only about themselves, so the values computed from them are
        // raised here for bindings to re-read. AttachmentCount needs no such step because its
        // attribute already raises its dependents.
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(HasTags));
        OnPropertyChanged(nameof(TitleLines));
        OnPropertyChanged(nameof(TitleWrapping));
    }

    public void ApplyTextColor(TextColorMode textColor) =>
        Ink = StickerPalette.Ink(Color, textColor);

    /// <summary>
    /// Re-raises the two texts read from the localizer, so a language switch shows up without an
    /// Update.
    /// </summary>
    public void RefreshTexts()
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(AttachmentTip));
    }

    partial void OnShiftYChanged(double value) => RaiseTransforms();

    partial void OnSlideOffsetChanged(double value) => RaiseTransforms();

    partial void OnLayerTopChanged(double value) => OnPropertyChanged(nameof(LayerMargin));

    private void RaiseTransforms()
    {
        OnPropertyChanged(nameof(Resting));
        OnPropertyChanged(nameof(Hovered));
    }

    private static ITransform Transform(double offsetX, double offsetY, double angle) =>
        Avalonia.Media.Transformation.TransformOperations.Parse(FormattableString.Invariant(
            $"translate({offsetX:0.##}px, {offsetY:0.##}px) rotate({angle:0.##}deg)"));
}
