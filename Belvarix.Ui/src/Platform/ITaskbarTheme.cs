namespace Belvarix.Ui.Platform;

/// <summary>
/// The OS taskbar/tray theme — sticker strips match it.
/// </summary>
public interface ITaskbarTheme
{
    /// <summary>True when the OS reports whether its taskbar is in light mode.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Meaningful only when IsSupported is true; otherwise strips need their own default.
    /// </summary>
    bool IsLight { get; }
}
