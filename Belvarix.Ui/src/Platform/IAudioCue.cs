namespace Belvarix.Ui.Platform;

/// <summary>
/// The short sound that announces a reminder (Settings → Reminders, "test sound").
/// </summary>
public interface IAudioCue
{
    /// <summary>When false, Settings hides the sound options.</summary>
    bool IsSupported { get; }

    /// <summary>Plays the cue without waiting for it to finish.</summary>
    void Play();
}
