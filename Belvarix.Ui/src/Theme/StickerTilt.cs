namespace Belvarix.Ui.Theme;

/// <summary>The slight lean of a sticker card.</summary>
public static class StickerTilt
{
    private const double MaxDegrees = 2.5;

    /// <summary>
    /// An angle between -2.5° and 2.5°, always the same for the same id (computed from its
    /// bytes, not from a per-process hash).
    /// </summary>
    public static double For(Guid id)
    {
        var hash = 17u;
        foreach (var b in id.ToByteArray()) hash = unchecked(hash * 31 + b);
        return (hash % 1001 / 1000.0 * 2 - 1) * MaxDegrees;
    }
}
