using Avalonia.Data;

namespace Belvarix.Ui.Localization;

/// <summary>
/// <c>{loc:Tr Key}</c>: a one-way binding to the phrase <c>Key</c> of <see cref="Localizer"/>,
/// so the text follows a language switch. It needs no service provider, so code can call
/// <c>new TrExtension(key).ProvideValue(null!)</c>.
/// </summary>
public sealed class TrExtension
{
    public TrExtension(string key) => Key = key;

    public string Key { get; set; }

    public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
        new ReflectionBinding($"[{Key}]") { Source = Localizer.Instance, Mode = BindingMode.OneWay };
}
