/*
 * Turns start-at-logon on or off by writing or deleting a value, holding the quoted path of this
 * executable, under the current user's Run registry key. Set reads IsEnabled again at the end, so
 * it reports the state that actually holds, even after a logged failure.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// Start with Windows: a value under the current user's Run key pointing at this executable.
/// </summary>
public sealed class Win32Autostart : IAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Belvarix";

    /// <summary>
    /// Unsupported without a process path, because Set would have nothing to write.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows() && Environment.ProcessPath is not null;

    public bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only a string value counts as enabled; a missing key or a value of another type
                // reads as false.
                return key?.GetValue(ValueName) is string;
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                return false;
            }
        }
    }

    public bool Set(bool enabled)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe)
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                // Quoted so that a path containing spaces is read as one command.
                key.SetValue(ValueName, $"\"{exe}\"");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            Belvarix.Core.Services.AppLog.Error("автозапуск", ex);
        }

        return IsEnabled;
    }
}
