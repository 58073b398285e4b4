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
                // Started as `dotnet Belvarix.dll`, the process is the host: the entry names the dll after it.
                var command = Quote(exe);
                if (Path.GetFileNameWithoutExtension(exe) == "dotnet" && Environment.GetCommandLineArgs()[0] is { Length: > 0 } dll)
                    command += " " + Quote(Path.GetFullPath(dll));
                File.WriteAllText(EntryFile,
                    "[Desktop Entry]\nType=Application\nName=Belvarix\n" +
                    $"Exec={command}\nX-GNOME-Autostart-enabled=true\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("автозапуск", ex);
        }

        return IsEnabled;
    }

    private static string Quote(string path) => $"\"{path.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";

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
