using System.IO;
using System.Security;
using Microsoft.Win32;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// Windows doesn't push anything: this value lives under HKCU Personalize and
/// flips with the theme, so the renderer polls it.
/// </summary>
public sealed class Win32TaskbarTheme : ITaskbarTheme
{
    private const string PersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public bool IsSupported => OperatingSystem.IsWindows();

    public bool IsLight
    {
        get
        {
            // Off Windows, the renderer always sees a dark taskbar.
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                // A missing key, a missing value or a non-DWORD value reads as dark. Any nonzero
                // DWORD means light.
                return key?.GetValue("SystemUsesLightTheme") is int light && light != 0;
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }
}
