using Avalonia.Input;

namespace Belvarix.Ui.Services;

/// <summary>Keyboard modifiers as each OS names its shortcuts.</summary>
public static class Shortcuts
{
    /// <summary>The modifier of the common shortcuts: Cmd on macOS, Ctrl elsewhere.</summary>
    public static KeyModifiers Primary { get; } = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
}
