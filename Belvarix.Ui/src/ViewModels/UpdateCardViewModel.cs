/*
 * Backs a card announcing a ready update, drawn in the blue sticker colors. The constructor stores
 * the version and two callbacks that the Restart and Later commands simply invoke, and it
 * subscribes to settings and language changes so the ink and title follow them. Detach removes
 * both handlers and must be called when the card is dropped, or the singleton localizer keeps it
 * referenced.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

public sealed partial class UpdateCardViewModel : ObservableObject
{
    private const StickerColor CardColor = StickerColor.Blue;

    private readonly SettingsService _settings;
    private readonly Action _restart;
    private readonly Action _later;

    [ObservableProperty]
    private string _version;

    [ObservableProperty]
    private IBrush _ink;

    public UpdateCardViewModel(
        string version, SettingsService settings, Action restart, Action later)
    {
        _version = version;
        _settings = settings;
        _restart = restart;
        _later = later;
        // Seeded from the current setting, and OnSettingsChanged replaces it on later changes.
        _ink = StickerPalette.Ink(CardColor, settings.Current.TextColor);
        _settings.Changed += OnSettingsChanged;
        Localizer.Instance.Changed += OnLanguageChanged;
    }

    /// <summary>
    /// Computed, so it is raised by hand both when the version changes and when the language
    /// changes.
    /// </summary>
    public string Title => Localizer.Instance.T.UpdateReady(Version);

    public IBrush Background { get; } = StickerPalette.Brush(CardColor);

    [RelayCommand]
    private void Restart() => _restart();

    [RelayCommand]
    private void Later() => _later();

    /// <summary>Drops the event subscriptions.</summary>
    public void Detach()
    {
        _settings.Changed -= OnSettingsChanged;
        Localizer.Instance.Changed -= OnLanguageChanged;
    }

    partial void OnVersionChanged(string value) => OnPropertyChanged(nameof(Title));

    private void OnSettingsChanged(object? sender, AppSettings settings) =>
        Ink = StickerPalette.Ink(CardColor, settings.TextColor);

    private void OnLanguageChanged() => OnPropertyChanged(nameof(Title));
}
