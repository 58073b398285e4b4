namespace Belvarix.Ui.Platform;

/// <summary>
/// Start with the OS session for the current user (Settings → General).
/// </summary>
public interface IAutostart
{
    /// <summary>When false, Settings hides the switch.</summary>
    bool IsSupported { get; }

    /// <summary>True when the program is registered to start with the session.</summary>
    bool IsEnabled { get; }

    /// <summary>Registers or removes the entry; returns the state that holds afterwards.</summary>
    bool Set(bool enabled);
}
