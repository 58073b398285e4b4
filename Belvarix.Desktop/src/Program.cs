/*
 * Starts the desktop program. It picks the data folder, sets up logging and crash capture, and
 * lets only the first start on that folder continue. It then builds the core services on one
 * shared database, chooses Windows or non-Windows platform parts, and runs the Avalonia app with
 * them. A later start on the same folder only asks the first one to show itself, then exits.
 */
using Avalonia;
using Avalonia.Threading;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Core.Sync;
using Belvarix.Desktop.Platform;
using Belvarix.Stubs.Platform;
using Belvarix.Ui;
using Belvarix.Ui.Platform;

namespace Belvarix.Desktop;

/// <summary>
/// The start: data folder, log, one instance per data folder, the services, the platform by OS,
/// then the Avalonia app.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // AppLog caches its folder on first use, so the data folder is set before anything logs.
        var data = Array.IndexOf(args, "--data");
        // The folder is taken only when a value follows the flag; a trailing "--data" is ignored
        // and the default folder stays.
        if (data >= 0 && data + 1 < args.Length)
        {
            AppPaths.UseDataDirectory(args[data + 1]);
        }

        AppLog.Session();
        // Crashes are written both to AppLog and to the crash file.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Crash("домен приложения", ex);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Crash("задача", e.Exception);

        using var instance = new SingleInstance(AppPaths.DataDirectory);
        // The exit happens before the database is opened; Notify waits up to a few seconds for the
        // first instance to answer.
        if (!instance.IsFirst)
        {
            AppLog.Info(instance.Notify() ? "Уже запущен — окно вызвано, выход" : "Уже запущен, но не отвечает — выход");
            return;
        }

        // The summon arrives on a pool thread, so it is posted to the UI thread before touching
        // the App.
        instance.Listen(() => Dispatcher.UIThread.Post(() => (Application.Current as App)?.Summon()));

        var database = new BelvarixDatabase(AppPaths.DatabaseFile);
        var clock = TimeProvider.System;
        // This one check selects every platform part below, so non-Windows systems get all the
        // X11, XDG and other alternatives together.
        var windows = OperatingSystem.IsWindows();
        IUpdater updater = new DesktopUpdater(new HttpClient(), Path.Combine(AppPaths.DataDirectory, "update"));
        var stickers = new StickerService(new SqliteStickerStore(database, new JsonPayloadCodec()), clock);
        var attachments = new AttachmentService(new SqliteAttachmentStore(database), clock);
        var sync = new SyncService(new SqliteSyncStateStore(database),
            new FileSecretStore(Path.Combine(AppPaths.DataDirectory, "secrets")), stickers, attachments, clock);
        var env = new AppEnvironment(
            stickers,
            new SettingsService(),
            new ReminderService(new SqliteReminderStateStore(database), clock),
            new SqliteReminderLogStore(database),
            attachments,
            windows ? new Win32WindowChrome() : new X11WindowChrome(),
            windows ? new Win32ScreenPointer() : new X11ScreenPointer(),
            windows ? new Win32Autostart() : new XdgAutostart(),
            windows ? new Win32AudioCue() : new LoggedAudioCue(),
            windows ? new Win32NotificationGate() : new X11NotificationGate(),
            windows ? new Win32TaskbarTheme() : new NoTaskbarTheme(),
            updater,
            clock,
            database,
            sync);

        // Blocks until the app shuts down; only then does the using dispose the instance and
        // release its mutex.
        AppBuilder.Configure(() => new App(env))
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }

    private static void Crash(string source, Exception exception)
    {
        AppLog.Error(source, exception);
        try
        {
            // The crash file is overwritten, so it holds only the latest crash; I/O failures are
            // swallowed so the handler does not throw again.
            File.WriteAllText(AppPaths.CrashFile, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}  {source}{Environment.NewLine}{exception}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
