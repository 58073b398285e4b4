using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Belvarix.Core.Services;

/// <summary>
/// Сведения о работающем приложении — одни и те же строки попадают в диагностику, журнал и обратную
/// связь.
/// </summary>
public static class AppInfo
{
    /// <summary>Версия из метаданных сборки.</summary>
    // InformationalVersion может нести суффикс «+<хеш>»; всё после '+' отрезается.
    private static string Read()
    {
        // Falls back to this library's assembly when there is no entry assembly, as in some hosts.
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var plus = version.IndexOf('+');
        // Example: "1.4.2+abc123" becomes "1.4.2".
        return plus < 0 ? version : version[..plus];
    }

    /// <summary>Версия приложения.</summary>
    public static string Version { get; } = Read();

    /// <summary>Описание платформы; по умолчанию — <see cref="RuntimeInformation.OSDescription"/>, может быть заменено понятной пользователю строкой.</summary>
    public static string Os { get; set; } = RuntimeInformation.OSDescription;

    /// <summary>
    /// Ключ отчётов из метаданных сборки <c>ReportKey</c>; <c>null</c> у сборок без ключа.
    /// </summary>
    public static string? ReportKey { get; } =
        AppDomain.CurrentDomain.GetAssemblies()
            .Prepend(Assembly.GetEntryAssembly())
            .OfType<Assembly>()
            .SelectMany(assembly => assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            .FirstOrDefault(attribute => attribute.Key == "ReportKey")?.Value;
}
