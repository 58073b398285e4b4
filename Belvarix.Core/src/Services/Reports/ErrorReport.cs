using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvarix.Core.Services;

namespace Belvarix.Core.Services.Reports;

/// <summary>
/// What is sent when the app crashes: one message and, always, where the app had got in its own log.
/// </summary>
/// <remarks>
/// One shape on every platform, because the other end has one handler. The notes and the log are
/// kept in fields of their own.
/// </remarks>
public sealed record ErrorReport(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("contact")] string? Contact,
    [property: JsonPropertyName("log")] string Log)
{
    /// <summary>The handler keeps at most this much of the notes, so a pasted wall cannot grow the queue.</summary>
    public const int MaxDescription = 4000;

    /// <summary>An email or a handle, and nothing else that fits.</summary>
    public const int MaxContact = 200;

    /// <summary>Enough to show where it fell over.</summary>
    public const int LogChars = 200 * 1024;

    /// <summary>The origin of a crash lives at the bottom, so the end of it is what is kept.</summary>
    public const int CrashChars = 60 * 1024;

    /// <summary>
    /// Web defaults, but the JsonPropertyName attributes fix the field names the handler reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>This report, as the handler reads it.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A report out of what the user wrote and what is already on the disk.
    /// A contact left as blank text is the same as no contact, not an empty field the handler has to cope with.
    /// </summary>
    public static ErrorReport Create(
        string version, string os, string language, string description, string contact, string log, string crash) =>
        new(version, os, language, Cut(description.Trim(), MaxDescription),
            string.IsNullOrWhiteSpace(contact) ? null : Cut(contact!.Trim(), MaxContact),
            JoinLogs(TailLines(log, LogChars), TailLines(crash, CrashChars)));

    /// <summary>The report a crash screen sends, collected from what the app knows about itself.</summary>
    public static ErrorReport Collect(string language, string description, string? contact) =>
        Create(AppInfo.Version, $"{AppInfo.Os} · {RuntimeInformation.OSArchitecture}", language, description, contact!,
            AppLog.Tail(LogChars), ReadCrash());

    /// <summary>
    /// The end of a log, starting at a whole line where one can be found.
    /// </summary>
    /// <remarks>
    /// The end of a log is what a crash needs, and a cut in the middle of a line is a word no one can
    /// read; what is too old to fit is the piece that is dropped.
    /// </remarks>
    public static string TailLines(string text, int maxChars)
    {
        // Text that already fits is returned whole, so short logs keep their first line.
        if (text.Length <= maxChars)
            return text;
        var start = text.Length - maxChars;
        // Searching from the cut point finds the first line break inside the kept window; with a
        // limit of 10 over 25 characters, the search starts at index 15.
        var whole = text.IndexOf('\n', start);
        // With no line break in the window, the raw last maxChars characters are kept, even if
        // that starts mid-line.
        return whole < 0 ? text[start..] : text[(whole + 1)..];
    }

    /// <summary>The log, and - when there was one - the crash beside it.</summary>
    private static string JoinLogs(string log, string crash) =>
        string.IsNullOrWhiteSpace(crash)
            ? log
            : $"{log.TrimEnd()}{Environment.NewLine}{Environment.NewLine}--- crash.log ---{Environment.NewLine}{crash.TrimEnd()}";

    /// <summary>
    /// Description and contact keep their beginning, unlike the logs, which keep their end.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>The crash file left behind; empty when there is none.</summary>
    private static string ReadCrash()
    {
        // A crash file that cannot be read leaves the report without it instead of failing the
        // crash screen.
        try { return File.Exists(AppPaths.CrashFile) ? File.ReadAllText(AppPaths.CrashFile) : string.Empty; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return string.Empty; }
    }
}
