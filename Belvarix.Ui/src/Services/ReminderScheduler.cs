/*
 * Polls once per second on the Avalonia dispatcher to decide which stickers' reminders to raise,
 * working from a cache of reminder rules kept current by sticker events. Each pass skips stickers
 * whose reminder is already shown or that no longer exist, asks the reminder service what is due
 * and holds it while the quiet policy says so. Otherwise it marks the sticker as shown, records
 * the firing and raises Due. A shown sticker is only reconsidered after Dismiss, which the
 * coordinator wires to the registry's Resolved event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Ui.Platform;

namespace Belvarix.Ui.Services;

/// <summary>Срабатывание напоминания одного стикера.</summary>
public sealed record ReminderFiring(
    Guid StickerId,
    DateTimeOffset Occurrence,
    int Missed,
    bool Overdue);

/// <summary>Решает, когда показать напоминание стикера на экране.</summary>
public sealed class ReminderScheduler
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>Насколько срок может отстать, прежде чем напоминание считается просроченным (<see cref="ReminderFiring.Overdue"/>).</summary>
    private static readonly TimeSpan OverdueAfter = TimeSpan.FromMinutes(1);

    private readonly StickerService _stickers;
    private readonly ReminderService _reminders;
    private readonly SettingsService _settings;
    private readonly INotificationGate _gate;
    private readonly TimeProvider _clock;
    private readonly DispatcherTimer _timer;

    /// <summary>Правило каждого стикера, как видел его движок в последний просмотр.</summary>
    private readonly Dictionary<Guid, ReminderRule> _rules = [];

    /// <summary>Стикеры, чьё напоминание сейчас показано.</summary>
    private readonly HashSet<Guid> _onScreen = [];

    /// <summary>
    /// The last quiet state reported; it starts false, so a pass that finds quiet raises
    /// QuietChanged even on the first poll.
    /// </summary>
    private bool _quiet;

    public ReminderScheduler(
        StickerService stickers,
        ReminderService reminders,
        SettingsService settings,
        INotificationGate gate,
        TimeProvider clock)
    {
        _stickers = stickers;
        _reminders = reminders;
        _settings = settings;
        _gate = gate;
        _clock = clock;
        _timer = new DispatcherTimer { Interval = PollInterval };
    }

    public event Action<ReminderFiring>? Due;

    /// <summary>Тихий режим включился или выключился.</summary>
    public event Action<bool>? QuietChanged;

    /// <summary>Срок исчез из памяти - окно закрывают.</summary>
    public event Action<Guid>? Withdrawn;

    public void Start()
    {
        _stickers.Created += OnStickerChanged;
        _stickers.Updated += OnStickerChanged;
        _stickers.Removed += OnStickerRemoved;
        _stickers.Reordered += OnReordered;

        Rebuild();

        _timer.Tick += OnTick;
        _timer.Start();

        // The first pass is queued at once rather than after a full poll interval.
        Dispatcher.UIThread.Post(RunPass, DispatcherPriority.Background);
    }

    public void Stop()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;

        _stickers.Created -= OnStickerChanged;
        _stickers.Updated -= OnStickerChanged;
        _stickers.Removed -= OnStickerRemoved;
        _stickers.Reordered -= OnReordered;
    }

    /// <summary>Убирает стикер из показанных, чтобы о нём можно было напомнить снова.</summary>
    public void Dismiss(Guid id) => _onScreen.Remove(id);

    private void OnTick(object? sender, EventArgs e) => RunPass();

    private void RunPass()
    {
        var now = _clock.GetUtcNow();
        var observed = _gate.State;
        var strictQuiet = _settings.Current.QuietInGames;
        var quiet = QuietPolicy.IsQuiet(observed, strictQuiet);

        // The loop walks a copy, so a Due handler that edits stickers, and so changes _rules, does
        // not break the enumeration.
        foreach (var (id, rule) in _rules.ToList())
        {
            if (_onScreen.Contains(id)) continue;

            var sticker = _stickers.Find(id);
            if (sticker is null) continue;

            var due = _reminders.Due(sticker);
            // A held reminder is not marked as shown, so it is tried again on the next tick.
            if (due is null || QuietPolicy.ShouldHold(observed, strictQuiet, rule.Important)) continue;

            _onScreen.Add(id);

            _reminders.MarkFired(id, rule, due);
            // Overdue example: due at 10:00:00, now 10:01:30, so the lag of 90 s exceeds 60 s and
            // Overdue is true; a lag of exactly 60 s gives false.
            Due?.Invoke(new ReminderFiring(id, due.Occurrence, due.Missed, now - due.DueAt > OverdueAfter));
        }

        // Quiet changes are reported once per pass, after all firings.
        if (quiet != _quiet)
        {
            _quiet = quiet;
            QuietChanged?.Invoke(quiet);
        }
    }

    private void OnStickerChanged(object? sender, Sticker sticker)
    {
        var id = sticker.Id;
        var rule = sticker.Payload.Reminder;
        var had = _rules.TryGetValue(id, out var previous);

        // Here && binds before ||: this returns when there was no rule and still is none, or when
        // the rule equals the cached one.
        if (!had && rule is null || had && rule == previous)
        {
            return; // правок в других полях не ждём
        }

        if (rule is null)
        {
            _rules.Remove(id);
        }
        else
        {
            _rules[id] = rule;
        }

        // A sticker that only now gained a rule has no earlier firing to clear or withdraw.
        if (!had)
        {
            return;
        }

        // The rule changed or was removed, so stored reminder state is dropped and any shown
        // reminder is withdrawn; the sticker leaves _onScreen later, through Dismiss.
        _reminders.Clear(id);

        if (_onScreen.Contains(id))
        {
            Withdrawn?.Invoke(id);
        }
    }

    private void OnStickerRemoved(object? sender, Guid id)
    {
        _rules.Remove(id);

        if (_onScreen.Contains(id))
        {
            Withdrawn?.Invoke(id);
        }
    }

    private void OnReordered(object? sender, EventArgs e) => Rebuild();

    /// <summary>
    /// The cache is refilled from scratch, keeping only stickers that carry a reminder; it runs on
    /// Start and after every reorder.
    /// </summary>
    private void Rebuild()
    {
        _rules.Clear();

        foreach (var sticker in _stickers.Snapshot())
        {
            if (sticker.Payload.Reminder is { } reminder)
            {
                _rules[sticker.Id] = reminder;
            }
        }
    }
}
