using Avalonia.Media;
using Belvarix.Core.Model;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One selectable backdrop in a color row. Carries the colour to paint the swatch and the
/// action to run on picking it.
/// </summary>
public sealed class ColorChoiceViewModel
{
    /// <summary>
    /// Called on every pick with this swatch's own colour, so one shared handler can serve a whole
    /// row of swatches.
    /// </summary>
    private readonly Action<StickerColor> _select;

    public ColorChoiceViewModel(StickerColor color, Action<StickerColor> select)
    {
        _select = select;
        Color = color;
        Background = StickerPalette.Brush(color);
    }

    public StickerColor Color { get; }
    public IBrush Background { get; }
    public void Apply() => _select.Invoke(Color);
}
