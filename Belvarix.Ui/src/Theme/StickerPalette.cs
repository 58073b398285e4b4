using Avalonia.Media;
using Avalonia.Media.Immutable;
using Belvarix.Core.Model;

namespace Belvarix.Ui.Theme;

/// <summary>The paper and ink colours of the stickers.</summary>
public static class StickerPalette
{
    /// <summary>Paper and tinted ink per colour, in the order of <see cref="StickerColor"/>.</summary>
    private static readonly (IBrush Paper, IBrush Ink)[] Tones =
    [
        (Paint("#FFF5D76E"), Paint("#FF5C4A0E")), // Yellow
        (Paint("#FFF7B968"), Paint("#FF6A3C08")), // Amber
        (Paint("#FFF4B6C2"), Paint("#FF6E2536")), // Rose
        (Paint("#FFD6C4F0"), Paint("#FF45306A")), // Lilac
        (Paint("#FFB8D8F5"), Paint("#FF1D4468")), // Blue
        (Paint("#FFA9E1D8"), Paint("#FF14524A")), // Teal
        (Paint("#FFC4E6A8"), Paint("#FF2F5716")), // Green
        (Paint("#FFD5D6DB"), Paint("#FF2C2C2E")), // Graphite
    ];

    private static readonly IBrush Black = Paint("#FF000000");

    /// <summary>Links inside a note.</summary>
    public static IBrush Accent { get; } = Paint("#FF3570C2");

    public static IBrush Brush(StickerColor color) => Tones[Index(color)].Paper;

    public static IBrush Ink(StickerColor color, TextColorMode mode) =>
        mode == TextColorMode.Black ? Black : Tones[Index(color)].Ink;

    // A colour number from a newer version falls back to Yellow, like an unset colour.
    private static int Index(StickerColor color) => (int)color >= 0 && (int)color < Tones.Length ? (int)color : 0;

    private static IBrush Paint(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));
}
