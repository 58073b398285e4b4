using Avalonia.Media;

namespace Belvarix.Ui.Theme;

/// <summary>One font of the picker: the name kept in the settings and the bundled family behind it.</summary>
public sealed record FontOption(string Name, string Family)
{
    /// <summary>The bundled family, for previews in the picker.</summary>
    public FontFamily Font => FontCatalog.Resolve(Name);
}
