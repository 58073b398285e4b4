// Stand-in for Win32Autostart (the Run key): an XDG autostart entry for the current user,
// $XDG_CONFIG_HOME/autostart/belvarix.desktop (~/.config/autostart by default).
using Belvarix.Core.Services;
using Belvarix.Ui.Platform;

namespace Belvarix.Stubs.Platform;

public sealed class XdgAutostart : IAutostart
{
    public bool IsSupported => Environment.ProcessPath is not null;

    /// <summary>The entry exists.</summary>
    public bool IsEnabled => File.Exists(EntryFile);

    public bool Set(bool enabled)
    {
        try
        {
            if (!enabled)
            {
                File.Delete(EntryFile);
            }
            else if (Environment.ProcessPath is { } exe)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(EntryFile)!);
                File.WriteAllText(EntryFile,
                    "[Desktop Entry]\nType=Application\nName=Belvarix\n" +
                    $"Exec=\"{exe.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\nX-GNOME-Autostart-enabled=true\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("автозапуск", ex);
        }

        return IsEnabled;
    }

    private static string EntryFile
    {
        get
        {
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(config) || !Path.IsPathRooted(config))
            {
                config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            }

            return Path.Combine(config, "autostart", "belvarix.desktop");
        }
    }
}
