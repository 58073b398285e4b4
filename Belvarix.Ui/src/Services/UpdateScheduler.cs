using System;
using System.Threading;
using Avalonia.Threading;
using Belvarix.Ui.Platform;

namespace Belvarix.Ui.Services;

/// <summary>
/// Checks for a newer build at start and then now and then, where the platform updates itself;
/// once one is downloaded, says so with its version (<see cref="Downloaded"/>, on the UI thread).
/// </summary>
public sealed class UpdateScheduler
{
    private static readonly TimeSpan Period = TimeSpan.FromHours(3);

    private readonly IUpdater _updater;
    private readonly DispatcherTimer _timer;
    private CancellationTokenSource? _stop;
    private bool _checking;

    public UpdateScheduler(IUpdater updater)
    {
        _updater = updater;
        _timer = new DispatcherTimer { Interval = Period };
        _timer.Tick += (_, _) => Check();
    }

    /// <summary>Raised with the version of a build that is downloaded and waits to be applied.</summary>
    public event Action<string>? Downloaded;

    public bool IsSupported => _updater.IsSupported;

    /// <summary>The version waiting to be applied; null when nothing is staged.</summary>
    public string? Ready => _updater.Ready;

    public void Start()
    {
        if (!IsSupported || _stop is not null)
            return;
        _stop = new CancellationTokenSource();
        _timer.Start();
        Check();
    }

    public void Stop()
    {
        _timer.Stop();
        _stop?.Cancel();
    }

    /// <summary>Hands the staged build over at exit; <paramref name="restart"/> starts the program again.</summary>
    public void ApplyOnExit(bool restart)
    {
        if (IsSupported)
            _updater.ApplyOnExit(restart);
    }

    // Runs on the UI thread, so the continuation and Downloaded come back there too.
    private async void Check()
    {
        if (_checking || _stop is not { IsCancellationRequested: false } stop)
            return;
        _checking = true;
        try
        {
            if (await _updater.CheckAndDownloadAsync(stop.Token) is not null && _updater.Ready is { } version)
                Downloaded?.Invoke(version);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        finally
        {
            _checking = false;
        }
    }
}
