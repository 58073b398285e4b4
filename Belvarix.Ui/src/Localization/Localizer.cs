using System.ComponentModel;
using System.Globalization;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;
using Belvarix.Core.Services;

namespace Belvarix.Ui.Localization;

/// <summary>
/// The interface language and the regional formats chosen in the settings, shared by every window.
/// Views bind to the indexer (<c>{loc:Tr Key}</c>); code reads <see cref="T"/> and listens to
/// <see cref="Changed"/>.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    private SettingsService? _settings;

    private Localizer() => Apply(AppSettings.Default);

    public static Localizer Instance { get; } = new();

    /// <summary>The phrases of the current language.</summary>
    public Texts T { get; private set; } = null!;

    /// <summary>The culture for dates, times and numbers: region plus the chosen formats.</summary>
    public CultureInfo Formats { get; private set; } = null!;

    public DayOfWeek FirstDay { get; private set; }

    /// <summary>Raised after the language, the formats or the first day of the week changed.</summary>
    public event Action? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The phrase named by a <see cref="Texts"/> property, for bindings.</summary>
    public string this[string key] =>
        typeof(Texts).GetProperty(key)?.GetValue(T) as string ?? key;

    /// <summary>Follows the settings from now on, starting with their current values.</summary>
    public void Attach(SettingsService settings)
    {
        if (_settings is not null) _settings.Changed -= OnSettingsChanged;
        _settings = settings;
        settings.Changed += OnSettingsChanged;
        Apply(settings.Current);
    }

    private void OnSettingsChanged(object? sender, AppSettings settings) => Apply(settings);

    private void Apply(AppSettings settings)
    {
        var region = CultureInfo.CurrentCulture;
        var texts = Regional.Texts(settings.Language, CultureInfo.CurrentUICulture);
        var formats = Regional.Formats(region, texts, settings.DateFormat, settings.TimeFormat);
        var firstDay = Regional.FirstDay(settings.WeekStart, region);

        // Unrelated settings (font, sounds...) leave the words and formats as they are.
        if (ReferenceEquals(texts, T) && firstDay == FirstDay &&
            formats.DateTimeFormat.ShortDatePattern == Formats.DateTimeFormat.ShortDatePattern &&
            formats.DateTimeFormat.ShortTimePattern == Formats.DateTimeFormat.ShortTimePattern &&
            formats.Name == Formats.Name)
            return;

        T = texts;
        Formats = formats;
        FirstDay = firstDay;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(T)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Formats)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FirstDay)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        Changed?.Invoke();
    }
}
