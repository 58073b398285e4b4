using Avalonia.Controls;
using Avalonia.Platform;

namespace Belvarix.Ui.Theme;

/// <summary>The application icon, loaded from the bundled asset.</summary>
public static class AppIcon
{
    /// <summary>
    /// Lazy opens the asset once, on first use, and shares the same icon for every window.
    /// </summary>
    private static readonly Lazy<WindowIcon> Icon = new(() =>
        new WindowIcon(AssetLoader.Open(new Uri("avares://Belvarix.Ui/Assets/Icons/belvarix.ico"))));

    public static WindowIcon? Window => Icon.Value;
}
