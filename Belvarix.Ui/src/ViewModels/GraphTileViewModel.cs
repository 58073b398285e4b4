using Avalonia.Media;
using Belvarix.Core.Model;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui.ViewModels;

/// <summary>
/// One note in the "past" tray. Title and colors resolve at construction, so XAML only
/// binds them.
/// </summary>
public sealed class GraphTileViewModel
{
    /// <summary>
    /// when is shown as given; nothing here formats or checks it.
    /// </summary>
    public GraphTileViewModel(Sticker sticker, string when, TextColorMode textColor)
    {
        Id = sticker.Id;
        // Falls back to the same untitled text as the graph headers, so a note's tray title
        // matches its graph title.
        Title = sticker.DisplayTitle.Length > 0
            ? sticker.DisplayTitle
            : Localizer.Instance.T.NotifyUntitled;
        When = when;
        // Both brushes follow the note's colour at the time this tile is built; a later colour
        // change needs a new tile.
        Background = StickerPalette.Brush(sticker.Payload.Color);
        Ink = StickerPalette.Ink(sticker.Payload.Color, textColor);
    }

    public Guid Id { get; }
    public string Title { get; }
    public string When { get; }
    public IBrush Background { get; }
    public IBrush Ink { get; }
}
