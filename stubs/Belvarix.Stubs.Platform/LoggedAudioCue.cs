// Stand-in for Win32AudioCue (the system sound): there is no speaker to rely on here, so each
// cue is recorded in the app log instead.
using Belvarix.Core.Services;
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class LoggedAudioCue : IAudioCue
{
    public bool IsSupported => true;

    public void Play() => AppLog.Info("Звуковой сигнал напоминания (заглушка динамика)");
}
