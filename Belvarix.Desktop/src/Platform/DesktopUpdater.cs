using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Belvarix.Core.Services;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop.Platform;

/// <summary>
/// The desktop update: reads the update file (<see cref="UpdateFeed.Desktop"/>), downloads a newer
/// build into the staging folder and, when the program quits, copies it over the program's folder
/// and, if asked, starts the program again.
/// </summary>
public sealed class DesktopUpdater : IUpdater
{
    private const string ReadyFile = "ready.txt";
    private const string BuildFolder = "build";

    private readonly HttpClient _http;
    private readonly string _staging;
    private readonly string _install = AppContext.BaseDirectory;

    /// <param name="staging">A folder of its own under the data folder.</param>
    public DesktopUpdater(HttpClient http, string staging)
    {
        _http = http;
        _staging = Path.GetFullPath(staging);
        // A build staged by an earlier run that was not applied yet still counts while it is newer
        // than this one; one that is not (another data folder already applied it) is removed.
        var ready = Path.Combine(_staging, ReadyFile);
        if (File.Exists(ready) && Directory.Exists(Path.Combine(_staging, BuildFolder)))
        {
            var staged = File.ReadAllText(ready).Trim();
            if (UpdateFeed.IsNewer(staged, AppInfo.Version))
                Ready = staged;
            else
                Directory.Delete(_staging, recursive: true);
        }
    }

    public bool IsSupported => true;

    public string? Ready { get; private set; }

    public async Task<string?> CheckAndDownloadAsync(CancellationToken cancellation)
    {
        try
        {
            var published = UpdateFeed.Parse(await _http.GetStringAsync(UpdateFeed.Desktop, cancellation));
            if (published is null || !UpdateFeed.IsNewer(published.Version, AppInfo.Version))
                return null;
            var build = Path.Combine(_staging, BuildFolder);
            if (Ready == published.Version)
                return build;

            Directory.CreateDirectory(_staging);
            var zip = Path.Combine(_staging, "download.zip");
            using (var reply = await _http.GetAsync(published.Download, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                reply.EnsureSuccessStatusCode();
                await using var file = File.Create(zip);
                await reply.Content.CopyToAsync(file, cancellation);
            }

            // Nothing counts as staged while the folder is being replaced.
            Ready = null;
            File.Delete(Path.Combine(_staging, ReadyFile));
            if (Directory.Exists(build))
                Directory.Delete(build, recursive: true);
            ZipFile.ExtractToDirectory(zip, build);
            File.Delete(zip);
            await File.WriteAllTextAsync(Path.Combine(_staging, ReadyFile), published.Version, CancellationToken.None);
            Ready = published.Version;
            AppLog.Info($"обновление {published.Version} загружено");
            return build;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException
            || error is TaskCanceledException && !cancellation.IsCancellationRequested)
        {
            AppLog.Error("обновление", error);
            return null;
        }
    }

    public void ApplyOnExit(bool restart)
    {
        if (Ready is null)
            return;
        // A small script outlives this process: it waits for it to end, copies the staged build
        // over the program's folder, and starts the program again when asked.
        var build = Path.Combine(_staging, BuildFolder);
        var (program, arguments) = Relaunch();
        try
        {
            var start = OperatingSystem.IsWindows()
                ? WindowsScript(build, restart, program, arguments)
                : ShellScript(build, restart, program, arguments);
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WorkingDirectory = Environment.CurrentDirectory;
            Process.Start(start);
            AppLog.Info($"обновление {Ready} ставится при выходе");
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            AppLog.Error("обновление", error);
        }
    }

    /// <summary>The command that started this process: the app itself, or the host and the app's dll.</summary>
    private static (string Program, IReadOnlyList<string> Arguments) Relaunch()
    {
        var process = Environment.ProcessPath!;
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToList();
        if (Path.GetFileNameWithoutExtension(process).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            arguments.Insert(0, Path.Combine(AppContext.BaseDirectory, AppDomain.CurrentDomain.FriendlyName + ".dll"));
        return (process, arguments);
    }

    private ProcessStartInfo ShellScript(string build, bool restart, string program, IReadOnlyList<string> arguments)
    {
        static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";
        var script = Path.Combine(_staging, "apply.sh");
        File.WriteAllText(script, string.Join('\n',
            "#!/bin/sh",
            $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.2; done",
            $"cp -R {Quote(build + "/.")} {Quote(_install)} && rm -rf {Quote(build)} {Quote(Path.Combine(_staging, ReadyFile))}",
            restart ? $"{Quote(program)} {string.Join(' ', arguments.Select(Quote))} >/dev/null 2>&1 &" : "",
            ""));
        var start = new ProcessStartInfo("/bin/sh");
        start.ArgumentList.Add(script);
        return start;
    }

    private ProcessStartInfo WindowsScript(string build, bool restart, string program, IReadOnlyList<string> arguments)
    {
        static string Quote(string text) => "\"" + text + "\"";
        var script = Path.Combine(_staging, "apply.cmd");
        File.WriteAllText(script, string.Join("\r\n",
            "@echo off",
            ":wait",
            $"tasklist /FI \"PID eq {Environment.ProcessId}\" 2>NUL | find \"{Environment.ProcessId}\" >NUL && (timeout /t 1 /nobreak >NUL & goto wait)",
            $"xcopy /E /Y /Q /I {Quote(build)} {Quote(_install.TrimEnd('\\'))} >NUL && (rmdir /S /Q {Quote(build)} & del {Quote(Path.Combine(_staging, ReadyFile))})",
            restart ? $"start \"\" {Quote(program)} {string.Join(' ', arguments.Select(Quote))}" : "",
            ""));
        var start = new ProcessStartInfo("cmd.exe");
        start.ArgumentList.Add("/c");
        start.ArgumentList.Add(script);
        return start;
    }
}
