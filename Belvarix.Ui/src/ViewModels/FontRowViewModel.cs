/*
 * Presents a font option plus a checked flag as one display row.
 */
using Avalonia.Media;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

public sealed record FontRowViewModel(FontOption Option, bool IsChecked)
{
    public string Name => Option.Name;

    /// <summary>
    /// Re-read from the shared localizer on every access, not stored.
    /// </summary>
    public string Note => Localizer.Instance.T.FontNote(Option.Name);

    public FontFamily Font => Option.Font;
}
