using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Sync;

namespace Belvarix.Ui.Services;

/// <summary>
/// Decides when a sync pass runs, following the SyncMode setting: Manual — the button and a timer;
/// OnEvents — also at start, a little after edits and on events; Live — also whenever a long poll
/// says the bridge has something new. Passes run on the UI thread (the changes they apply raise the
/// services' events there, as edits do; only the network waits are off it), one at a time; a
/// request during a pass is folded into one more pass after it.
/// </summary>
public sealed class SyncScheduler
{
    private static readonly TimeSpan Period = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryPoll = TimeSpan.FromSeconds(30);
    /// <summary>The long poll's wait, under the client's 60 s timeout.</summary>
    private const int PollSeconds = 50;

    private readonly SyncService _sync;
    private readonly SettingsService _settings;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    private ITimer? _timer;
    private ITimer? _debounce;
    private CancellationTokenSource? _live;
    private Task? _running;
    private SyncTrigger? _again;
    private bool _stopped;

    public SyncScheduler(SyncService sync, SettingsService settings, TimeProvider clock)
    {
        _sync = sync;
        _settings = settings;
        _clock = clock;
    }

    private SyncMode Mode => _settings.Current.SyncMode;

    public void Start(bool passOnStart)
    {
        _timer = _clock.CreateTimer(_ => Run(SyncTrigger.Event), null, Period, Period);
        _settings.Changed += OnSettingsChanged;
        FollowLive();
        if (passOnStart && Mode != SyncMode.Manual) Run(SyncTrigger.Startup);
    }

    /// <summary>A sticker or attachment was changed here: a pass follows once the edits settle.</summary>
    public void OnEdit()
    {
        if (_stopped || Mode == SyncMode.Manual) return;
        lock (_gate)
        {
            _debounce?.Dispose();
            _debounce = _clock.CreateTimer(_ => Run(SyncTrigger.Edit), null, Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>A decision the user made (a window closed, a reminder answered): a pass now.</summary>
    public void OnEvent()
    {
        if (Mode != SyncMode.Manual) Run(SyncTrigger.Event);
    }

    public void SyncNow() => Run(SyncTrigger.Button);

    /// <summary>Ends the timers and the long poll and waits for a pass still running: the database closes right after.</summary>
    public void Stop()
    {
        _stopped = true;
        _settings.Changed -= OnSettingsChanged;
        _timer?.Dispose();
        lock (_gate) _debounce?.Dispose();
        _live?.Cancel();
        // A follow-up asked for before the stop (the last event) still runs.
        if (_running is not { IsCompleted: false } running) return;
        if (Dispatcher.UIThread.CheckAccess())
        {
            // The pass continues on this thread, so it is waited for in a nested frame.
            var frame = new DispatcherFrame();
            running.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.UIThread.PushFrame(frame);
        }
        else
        {
            running.Wait();
        }
    }

    private void Run(SyncTrigger trigger)
    {
        // Timers and the long poll call in from the pool.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Run(trigger));
            return;
        }
        if (_stopped) return;
        if (_running is { IsCompleted: false })
        {
            _again ??= trigger;
            return;
        }
        _running = PassAsync(trigger);
    }

    private async Task PassAsync(SyncTrigger trigger)
    {
        while (true)
        {
            try
            {
                if (_sync.Connected) await _sync.SyncAsync(trigger);
            }
            catch (Exception error) when (error is SyncException or EnvelopeException)
            {
                // A background pass has nobody to tell; the next one tries again.
                AppLog.Error("sync", error);
            }
            if (_again is not { } next)
            {
                _running = null;
                return;
            }
            _again = null;
            trigger = next;
        }
    }

    private void OnSettingsChanged(object? sender, AppSettings settings) => FollowLive();

    /// <summary>Starts the long poll when the mode is Live and ends it when it no longer is.</summary>
    private void FollowLive()
    {
        lock (_gate)
        {
            if (Mode == SyncMode.Live && _live is null && !_stopped)
            {
                _live = new CancellationTokenSource();
                var token = _live.Token;
                _ = Task.Run(() => PollAsync(token));
            }
            else if (Mode != SyncMode.Live && _live is not null)
            {
                _live.Cancel();
                _live = null;
            }
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (!_sync.Connected)
                    await Task.Delay(RetryPoll, _clock, token);
                else if (await _sync.WaitForChangesAsync(PollSeconds, token))
                    Run(SyncTrigger.Event);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error) when (error is SyncException or EnvelopeException)
            {
                try
                {
                    await Task.Delay(error is SyncException { RetryAfter: { } after } && after > TimeSpan.Zero ? after : RetryPoll, _clock, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }
}
