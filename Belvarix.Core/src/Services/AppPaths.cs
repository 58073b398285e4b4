using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belvarix.Core.Services;

/// <summary>
/// Пути данных приложения.
/// </summary>
public static class AppPaths
{
    /// <summary>Имя папки, в которой хранятся данные приложения.</summary>
    public const string AppFolderName = "Belvarix";

    /// <summary>True, если расположение переопределено вызовом <see cref="UseDataDirectory"/>.</summary>
    public static bool IsOverridden { get; private set; }

    /// <summary>Путь к файлу базы SQLite со стикерами и совместно используемым состоянием.</summary>
    public static string DatabaseFile => Path.Combine(DataDirectory, "belvarix.db");

    /// <summary>Путь к файлу с локальными настройками устройства.</summary>
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    /// <summary>Путь к файлу с отчётом о последней аварии.</summary>
    public static string CrashFile => Path.Combine(DataDirectory, "crash.log");

    /// <summary>Путь к локальному журналу попыток экспорта.</summary>
    public static string AutoExportJournalFile => Path.Combine(DataDirectory, "autoexport.json");

    /// <summary>Путь к сведениям о последнем экспортированном содержимом.</summary>
    public static string ExportedContentFile => Path.Combine(DataDirectory, "exported.json");

    /// <summary>
    /// A short name for a data folder, the same however its path is spelled (relative, with an
    /// ending separator, on Windows in another case): a hash of its full path.
    /// </summary>
    public static string DataKey(string directory)
    {
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // Windows paths differ only in case name the same folder.
        if (OperatingSystem.IsWindows())
        {
            path = path.ToUpperInvariant();
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..16].ToLowerInvariant();
    }

    /// <summary>Ведёт данные в указанную папку вместо системной.</summary>
    public static void UseDataDirectory(string path)
    {
        // Only this override sets IsOverridden; UseRoot changes the folder without setting it.
        DataDirectory = Path.GetFullPath(path);
        IsOverridden = true;
    }

    /// <summary>Базовая папка для данных и служебных файлов портативного режима.</summary>
    public static void UseRoot(string path) => DataDirectory = Path.GetFullPath(path);

    /// <summary>Папка локальных данных. По умолчанию системная, после вызова можно переопределить.</summary>
    public static string DataDirectory { get; private set; } = Path.Combine(
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        AppFolderName);
}
