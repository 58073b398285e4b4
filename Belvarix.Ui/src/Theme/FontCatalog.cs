using Avalonia.Media;

namespace Belvarix.Ui.Theme;

/// <summary>
/// The fonts a user can pick for the sticker text: every option is bundled with the
/// application, so the picker works without any font installed on the system.
/// </summary>
public static class FontCatalog
{
    private const string Location = "avares://Belvarix.Ui/Assets/Fonts";

    /// <summary>The picker entries, in the order shown.</summary>
    public static IReadOnlyList<FontOption> All { get; } =
    [
        new FontOption("Nunito", "Nunito"),
        new FontOption("Rubik", "Rubik"),
        new FontOption("Onest", "Onest"),
        new FontOption("Comfortaa", "Comfortaa"),
        new FontOption("Ruda", "Ruda")
    ];

    /// <summary>The font family behind a setting name, falling back to the default.</summary>
    public static FontFamily Resolve(string name)
    {
        // Names are matched exactly and case-sensitively; an unknown, stale or empty setting name
        // falls back to Comfortaa.
        FontOption option = All.FirstOrDefault(f => f.Name == name)
            ?? All.First(f => f.Name == "Comfortaa");
        // The family is addressed as the asset folder plus "#" and the family name, e.g.
        // ".../Assets/Fonts#Rubik", so it resolves from the bundled files.
        return new FontFamily(Location + "#" + option.Family);
    }
}
