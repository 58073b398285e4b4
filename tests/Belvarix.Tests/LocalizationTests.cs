/*
 * Checks in a headless Avalonia window that changing the language in the settings retranslates a
 * label bound through TrExtension, and that Localizer.Instance raises Changed once: once for the
 * language switch and not for the later font change. Settings live in a throwaway JSON file under
 * the temp folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Localization;

namespace Belvarix.Tests;

public sealed class LocalizationTests
{
    [AvaloniaFact]
    public void Switching_the_language_in_settings_retranslates_bound_texts_once()
    {
        var file = Path.Combine(Path.GetTempPath(), $"belvarix-{Guid.NewGuid():N}.json");
        var settings = new SettingsService(file);
        settings.Update(settings.Current with { Language = UiLanguage.English });
        Localizer.Instance.Attach(settings);
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new TrExtension(nameof(Texts.Done)).ProvideValue(null!));
        var window = new Window { Content = label };
        window.Show();
        var changes = 0;
        Action count = () => changes++;
        // Localizer.Instance is shared by every test, so this handler is removed again before the
        // assertions run.
        Localizer.Instance.Changed += count;

        settings.Update(settings.Current with { Language = UiLanguage.Russian });
        // A setting that touches neither words nor formats leaves the windows alone.
        settings.Update(settings.Current with { FontFamily = "Rubik" });

        Localizer.Instance.Changed -= count;
        Assert.Same(Texts.Russian, Localizer.Instance.T);
        Assert.Equal(Texts.Russian.Done, label.Text);
        Assert.Equal(1, changes);
        window.Close();
        File.Delete(file);
    }
}
