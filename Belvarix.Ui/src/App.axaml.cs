/*
 * Runs application startup once the framework has initialised. It attaches localization to the
 * settings and applies the font resource, then keeps the font in step with later settings changes.
 * It also logs unhandled UI-thread exceptions. On desktop, a StickerHost drives the app and ends
 * it through ExitRequested. The shutdown handler releases the tray, stops export and disposes the
 * environment, in that order. On single-view platforms, the optional factory builds the main view
 * from the environment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Services;
using Belvarix.Ui.Theme;

namespace Belvarix.Ui;

public class App : Application
{
    private AppEnvironment _environment;

    private System.Func<AppEnvironment, Control>? _mainView;

    public const string FontResourceKey = "AppFontFamily";

    private StickerHost? _host;

    public App(AppEnvironment environment, System.Func<AppEnvironment, Control>? mainView = null)
    {
        _environment = environment;
        _mainView = mainView;
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Localizer.Instance.Attach(_environment.Settings);

        ApplyFont(_environment.Settings.Current);
        // The initial font is applied first, then this handler re-applies it on every later
        // settings change.
        _environment.Settings.Changed += (_, settings) => ApplyFont(settings);

        Dispatcher.UIThread.UnhandledException += (_, e) =>
            Core.Services.AppLog.Error("поток интерфейса", e.Exception);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, closing every window does not end the process; here the
            // host's ExitRequested is the only path to desktop.Shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            _host = new StickerHost(_environment);
            desktop.ShutdownRequested += (_, _) =>
            {
                // Освобождаем трей до Dispose: иначе его IDisposable поглотит
                // любое исключение и закрытие приложения прервётся.
                _host.ReleaseTray();
                _host.StopExport();
                // The environment goes last, after the host has stopped using its services.
                _environment.Dispose();
            };
            _host.ExitRequested += () => desktop.Shutdown();
            _host.Start();
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single && _mainView is not null)
        {
            // Without a factory, single-view platforms get no main view.
            single.MainView = _mainView(_environment);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Does nothing before the desktop host exists, and on single-view platforms, where it is never
    /// created.
    /// </summary>
    public void Summon() => _host?.Summon();

    /// <summary>
    /// Overwrites the application resource under FontResourceKey, so each call replaces the
    /// previous font.
    /// </summary>
    private void ApplyFont(Core.Model.AppSettings settings) =>
        Resources[FontResourceKey] = FontCatalog.Resolve(settings.FontFamily);
}
