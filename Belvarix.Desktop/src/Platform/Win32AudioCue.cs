using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// The reminder cue: the system's "asterisk" sound, played asynchronously by MessageBeep.
/// </summary>
public sealed class Win32AudioCue : IAudioCue
{
    public bool IsSupported => OperatingSystem.IsWindows();

    public void Play()
    {
        if (OperatingSystem.IsWindows())
        {
            NativeMethods.MessageBeep(NativeMethods.MB_ICONASTERISK);
        }
    }
}
