using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Belvarix.Core.Services;

/// <summary>
/// Диагностический журнал приложения — единственная опора при вылавливании багов в уже
/// распространённом релизе.
/// </summary>
/// <remarks>
/// Файл построчный. Вместо множества файлов — ровно два: <c>belvarix.log</c> (текущий) и
/// <c>belvarix.1.log</c> (прошлый). Когда текущий достигает <see cref="MaxBytes"/>, он вытесняет
/// прошлый одним переносом. Запись без буферизации: сбой не должен лишить журнала самых свежих строк.
/// <para>
/// Журнал только упрощает отладку — никогда не должен ронять приложение, поэтому ошибки
/// записи проглатываются.
/// </para>
/// </remarks>
public static class AppLog
{
    /// <summary>Предел одного файла журнала.</summary>
    public const long MaxBytes = 1 * 1024 * 1024;

    private static readonly System.Threading.Lock Gate = new();
    private static string? _directory;

    /// <summary>Папка файлов; по умолчанию — <c>&lt;данные&gt;/logs</c>.</summary>
    public static string Directory
        => _directory ??= Path.Combine(AppPaths.DataDirectory, "logs");

    /// <summary>Текущий файл, в который пишутся новые строки.</summary>
    public static string File => Path.Combine(Directory, "belvarix.log");

    /// <summary>Прошлый файл: когда текущий заполняется, текущий становится прошлым целиком.</summary>
    public static string PreviousFile => Path.Combine(Directory, "belvarix.1.log");

    /// <summary>Переносит журнал в заданную папку.</summary>
    public static void UseDirectory(string path) => _directory = Path.GetFullPath(path);

    /// <summary>Начало сеанса: версия приложения и среда — то, без чего нельзя трактовать остальное.</summary>
    public static void Session()
    {
        var region = CultureInfo.CurrentCulture;
        var language = CultureInfo.CurrentUICulture;
        Info($"Запуск · Belvarix {AppInfo.Version} · {AppInfo.Os} · {RuntimeInformation.OSArchitecture} " +
             $"· язык {language.Name}, регион {region.Name}");
    }

    /// <summary>Обычная строка: переход состояния, срабатывание напоминания.</summary>
    public static void Info(string message) => Append(message);

    /// <summary>Сбой с полным стеком; <paramref name="source"/> — где ловилось, чтобы журнал сам ответил «откуда взялся».</summary>
    public static void Error(string source, Exception exception)
        => Append($"Сбой · {source}{Environment.NewLine}{exception}");

    /// <summary>Хвост журнала не длиннее <paramref name="maxChars"/> символов — для отправки отчёта.</summary>
    public static string Tail(int maxChars)
    {
        lock (Gate)
        {
            // Previous then current keeps the lines in time order.
            var text = Read(PreviousFile) + Read(File);
            if (text.Length <= maxChars) return text;

            // Example: 5000 characters with maxChars 1000 gives cut 4000; the result starts after
            // the first newline at or after 4000, so it begins on a whole line and may be shorter
            // than the limit.
            var cut = text.Length - maxChars;
            var start = text.IndexOf('\n', cut);
            // With no newline after cut, the last maxChars characters are returned as they are.
            return start >= 0 ? text[(start + 1)..] : text[cut..];
        }
    }

    private static void Append(string message)
    {
        // The timestamp is taken before the lock, so under contention lines can land slightly out
        // of time order.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}  {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                // Rotation is checked before each write, so a file can grow past MaxBytes by the
                // one line written.
                Rotate();
                System.IO.File.AppendAllText(File, line);
            }
            // Журнал — вторичный канал; недоступная папка или сбой записи не должны ронять само приложение.
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    // Перенос «было в belvarix.log» в belvarix.1.log: прошлый перезаписывается разом.
    private static void Rotate()
    {
        // A file under 1 MiB (1048576 bytes) is left alone; at or above it the current file
        // replaces the previous one whole.
        if (!System.IO.File.Exists(File) || new FileInfo(File).Length < MaxBytes) return;
        System.IO.File.Move(File, PreviousFile, overwrite: true);
    }

    private static string Read(string path)
    {
        try
        {
            // Unreadable files count as empty so Tail still returns what it can.
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
