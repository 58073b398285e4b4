using Avalonia.Media;
using Belvarix.Core.Model;
using Belvarix.Ui.Theme;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One swatch in the stack's filter. Unlike <see cref="ColorChoiceViewModel"/>, which only picks,
/// it stays checked while the filter holds its colour.
/// </summary>
public sealed partial class ColorFilterViewModel : ObservableObject
{
    private readonly Action<StickerColor> _toggle;

    public ColorFilterViewModel(StickerColor color, Action<StickerColor> toggle)
    {
        Color = color;
        Background = StickerPalette.Brush(color);
        _toggle = toggle;
    }

    public StickerColor Color { get; }

    public IBrush Background { get; }

    public string Name => Localization.Localizer.Instance.T.ColorName(Color);

    [ObservableProperty]
    public partial bool IsChecked { get; set; }

    [RelayCommand]
    private void Toggle() => _toggle(Color);

    /// <summary>Raised after a language switch: the name comes from the localizer.</summary>
    public void RefreshTexts() => OnPropertyChanged(nameof(Name));
}
