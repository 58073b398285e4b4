// Stand-in for Win32TaskbarTheme: Linux desktops have no one taskbar theme to read, so it
// reports IsSupported = false and the strips use their own default.
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class NoTaskbarTheme : ITaskbarTheme
{
    public bool IsSupported => false;

    public bool IsLight => false;
}
