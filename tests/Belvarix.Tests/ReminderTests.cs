/*
 * Drives reminders from a sticker's one-off rule through the scheduler and registry onto the
 * on-screen layer. It also covers the day and week graph, the full-screen hold and the
 * presentation policy, all over a throwaway SQLite file and a fake clock. The clock moves only
 * when a test advances it. Real time passes only while Run or Until pump the dispatcher loop,
 * which is what lets the scheduler's timers act. Every graph a test builds is recorded so Dispose
 * can detach it before the database closes.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Ui.Platform;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;
using Microsoft.Extensions.Time.Testing;

namespace Belvarix.Tests;

public sealed class ReminderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder for the database and settings file, so tests
    /// never share files; Dispose removes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("belvarix-reminders-").FullName;
    private readonly BelvarixDatabase _database;
    // Wednesday, 16 December 2026, 09:00; local time is UTC.
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 12, 16, 9, 0, 0, TimeSpan.Zero));
    private readonly StickerService _stickers;
    private readonly SettingsService _settings;
    private readonly ReminderService _reminders;
    private readonly SqliteReminderLogStore _log;

    public ReminderTests()
    {
        _database = new BelvarixDatabase(Path.Combine(_folder, "belvarix.db"));
        // The sticker service takes the fake clock, so its timestamps follow the test's time; Load
        // runs before any Create or Find.
        _stickers = new StickerService(new SqliteStickerStore(_database, new JsonPayloadCodec()), _clock);
        _stickers.Load();
        _settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        // The reminder state lives in the same database and follows the same clock as the
        // stickers, which the scheduler reads together.
        _reminders = new ReminderService(new SqliteReminderStateStore(_database), _clock);
        _log = new SqliteReminderLogStore(_database);
    }

    /// <summary>
    /// Any GraphWindowViewModel a test creates must be added here, or Dispose will not detach it.
    /// </summary>
    private readonly List<GraphWindowViewModel> _graphs = [];

    /// <summary>
    /// The order matters: the graphs are detached first, then the database is closed, and only then
    /// is the folder deleted, since the database file lives inside it.
    /// </summary>
    public void Dispose()
    {
        // The graph listens to the shared localizer; left attached, another test's language switch would reach this closed database.
        _graphs.ForEach(graph => graph.Detach());
        _database.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Creates a default sticker, then replaces its payload with the title and a once-only reminder
    /// at the given instant. It returns the id, which the tests use to match firings and graph
    /// entries.
    /// </summary>
    private Guid Remind(string title, DateTimeOffset at)
    {
        var sticker = _stickers.Create();
        _stickers.Update(sticker.Id, sticker.Payload with { Title = title, Reminder = ReminderRule.Once(at) });
        return sticker.Id;
    }

    /// <summary>
    /// Keeps only entries with IsItem set, in the graph's own order, so the tests compare just the
    /// reminder items.
    /// </summary>
    private static Guid[] Items(GraphWindowViewModel graph) =>
        graph.Entries.Where(entry => entry.IsItem).Select(entry => entry.Id).ToArray();

    /// <summary>Runs the UI thread's loop, timers included, for a while.</summary>
    private static void Run(TimeSpan span)
    {
        // PushFrame blocks and runs the UI queue and its timers until the one-shot timer clears
        // Continue after the span. This span is real time, so the fake clock does not move.
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, span);
        Dispatcher.UIThread.PushFrame(frame);
    }

    /// <summary>Runs the UI thread's loop until the condition holds.</summary>
    private static void Until(Func<bool> condition)
    {
        // Polls in 50 ms rounds and fails the test after 100 rounds, which is about five seconds
        // of real time.
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 100, "waited in vain");
            Run(TimeSpan.FromMilliseconds(50));
        }
    }

    /// <summary>The OS reading, set by the test.</summary>
    internal sealed class Gate : INotificationGate
    {
        /// <summary>
        /// Always reports support, and State is set by the test, so a plain assignment switches the
        /// scheduler's hold on or off.
        /// </summary>
        public bool IsSupported => true;
        public NotificationState State { get; set; }
    }

    [AvaloniaFact]
    public void AReminderFiresOnTimeOntoTheLayerAndSnoozeAndDoneAnswerIt()
    {
        // Joined as StickerCoordinator.Load and StickerHost.Start join them.
        var actions = new ReminderActions(_stickers, _reminders, _log, _clock);
        // The registry is sized from the default settings' VisibleReminders.
        var registry = new ReminderRegistry(_settings.Current.VisibleReminders);
        var scheduler = new ReminderScheduler(_stickers, _reminders, _settings, new Gate(), _clock);
        // The subscriptions form a loop. A due firing enters the registry, a withdrawn one is
        // resolved there, and any resolution in the registry calls the scheduler's Dismiss.
        scheduler.Due += registry.Fire;
        scheduler.Withdrawn += registry.Resolve;
        registry.Resolved += scheduler.Dismiss;
        // Ignores a reminder that has not fired. Otherwise it applies the snooze or done decision
        // through ReminderActions, then resolves the reminder so the card leaves and the scheduler
        // is told.
        void Decide(Guid id, Action<Guid> decision)
        {
            if (!registry.IsFired(id)) return;
            decision(id);
            registry.Resolve(id);
        }
        // The stack's callbacks do nothing here; the stack is built only because the layer needs
        // one.
        var stack = new StickerStackViewModel(_stickers, _settings, registry, _ => { }, _ => { }, () => { },
            new AttachmentService(new SqliteAttachmentStore(_database), _clock));
        var opened = new List<Guid>();
        var layer = new ReminderLayerViewModel(_stickers, _settings, registry, stack, _clock, opened.Add,
            id => Decide(id, id => actions.Snooze(id, TimeSpan.FromMinutes(_settings.Current.SnoozeMinutes))),
            id => Decide(id, actions.Done));
        // Screen areas for a 1920x1080 display at scale 1. Without areas the layer would have
        // nowhere to place a card, and the IsPlaced check below depends on them.
        layer.SetAreas(EdgeLayout.Compute(new PixelRect(0, 0, 1920, 1080), 1, 7));
        var id = Remind("Call", _clock.GetUtcNow().AddMinutes(2));
        scheduler.Start();

        // About a second of real loop time with the fake clock still two minutes short of the due
        // time proves that nothing fires early.
        Run(TimeSpan.FromSeconds(1.1));
        Assert.Empty(layer.Cards);
        // Moving the fake clock exactly to the due time is enough; Until then pumps the loop until
        // the firing reaches the registry.
        _clock.Advance(TimeSpan.FromMinutes(2));
        Until(() => registry.IsFired(id));
        var card = Assert.Single(layer.Cards);
        Assert.True((card.Id, card.IsPlaced) == (id, true));
        layer.OpenCommand.Execute(id);
        Assert.Equal([id], opened);

        // Snooze defers the reminder by SnoozeMinutes from settings. The card goes away and comes
        // back only after the fake clock crosses that span.
        layer.SnoozeCommand.Execute(id);
        Until(() => layer.Cards.Count == 0);
        _clock.Advance(TimeSpan.FromMinutes(_settings.Current.SnoozeMinutes));
        Until(() => layer.Cards.Count == 1);

        // Done writes one log entry with the Done outcome and, as the last check shows, clears the
        // one-off rule from the sticker.
        layer.DoneCommand.Execute(id);
        Until(() => layer.Cards.Count == 0);
        // The log is read for the last day up to the fake now, which covers this test's single
        // decision.
        Assert.Equal(ReminderOutcome.Done, Assert.Single(_log.Load(_clock.GetUtcNow().AddDays(-1), _clock.GetUtcNow())).Outcome);
        Assert.Null(_stickers.Find(id)!.Payload.Reminder);
        scheduler.Stop();
    }

    [AvaloniaFact]
    public void AFullScreenWindowHoldsAReminderUntilItLeaves()
    {
        // Starting in full-screen state means the reminder, due at this very instant, must be
        // held.
        var gate = new Gate { State = NotificationState.FullScreen };
        var scheduler = new ReminderScheduler(_stickers, _reminders, _settings, gate, _clock);
        var fired = new List<Guid>();
        scheduler.Due += firing => fired.Add(firing.StickerId);
        var id = Remind("Call", _clock.GetUtcNow());
        scheduler.Start();

        Run(TimeSpan.FromSeconds(1.1));
        Assert.Empty(fired);
        // Switching the gate to Accepting releases the held firing on a later pass of the loop.
        gate.State = NotificationState.Accepting;
        Until(() => fired.Count > 0);
        Assert.Equal([id], fired);
        scheduler.Stop();
    }

    [AvaloniaFact]
    public void GraphShowsTheDayOrTheWeekAndStepsBetweenThem()
    {
        // Two hours ahead falls on the clock's own day, while two days ahead falls on a later day
        // in the same week.
        var today = Remind("Call", _clock.GetUtcNow().AddHours(2));
        var friday = Remind("Pay", _clock.GetUtcNow().AddDays(2));
        var opened = new List<Guid>();
        var graph = new GraphWindowViewModel(_stickers, _settings, _reminders, _log, _clock, opened.Add);
        _graphs.Add(graph);

        // The day view opens on today and shows only the same-day item. Next steps one day to an
        // empty day, then one more to the later item.
        Assert.Equal([today], Items(graph));
        Assert.True(graph.IsToday);
        graph.NextCommand.Execute(null);
        Assert.Empty(Items(graph));
        graph.NextCommand.Execute(null);
        Assert.Equal([friday], Items(graph));

        // The week view has 7 columns and holds both reminders. Next moves to the following week,
        // which is empty and no longer counts as today; Previous comes back.
        graph.ShowWeekCommand.Execute(null);
        Assert.Equal(7, graph.Columns);
        Assert.Equal([today, friday], Items(graph));
        graph.NextCommand.Execute(null);
        Assert.Empty(Items(graph));
        Assert.False(graph.IsToday);
        graph.PreviousCommand.Execute(null);
        Assert.Equal([today, friday], Items(graph));

        // Opening the first item hands its id to the open callback.
        graph.OpenItemCommand.Execute(graph.Entries.First(entry => entry.IsItem));
        Assert.Equal([today], opened);
    }

    [AvaloniaFact]
    public void RemindersAtTheSameMinuteStackAndTheStackFans()
    {
        // Both reminders share the exact same instant, so the graph shows them as one item whose
        // Members hold both ids.
        var at = _clock.GetUtcNow().AddHours(3);
        var first = Remind("One", at);
        var second = Remind("Two", at);
        var graph = new GraphWindowViewModel(_stickers, _settings, _reminders, _log, _clock, _ => { });
        _graphs.Add(graph);

        var stack = Assert.Single(graph.Entries, entry => entry.IsItem);
        Assert.Equal(new HashSet<Guid> { first, second }, stack.Members.Select(member => member.Id).ToHashSet());
        // BeginExpand fans the stack out into one expanded entry per member, and EndExpand
        // collapses it again.
        graph.BeginExpand(stack);
        Assert.True(graph.IsExpanded);
        Assert.Equal(2, graph.ExpandedEntries.Count);
        graph.EndExpand();
        Assert.False(graph.IsExpanded);
    }

    [Fact]
    public void APresentationHoldsAllButTheImportantReminders()
    {
        // While presenting, with the same second argument in both calls, only the important flag
        // decides whether the reminder is held.
        Assert.True(QuietPolicy.ShouldHold(NotificationState.Presenting, true, important: false));
        Assert.False(QuietPolicy.ShouldHold(NotificationState.Presenting, true, important: true));
    }

    [AvaloniaFact]
    public void AFannedCardAtATinyOffsetStillParses()
    {
        var graph = new GraphWindowViewModel(_stickers, _settings, _reminders, _log, _clock, _ => { });
        _graphs.Add(graph);
        Remind("One", _clock.GetUtcNow().AddHours(1));
        var card = Assert.Single(graph.Entries, entry => entry.IsItem);
        // Offsets within about 1e-16 of zero must give the same Value as exactly zero, so tiny
        // floating-point noise does not change the result.
        Assert.Equal(card.Tucked(0, 0).Value, card.Tucked(5.55E-17, -1.2E-16).Value);
    }
}
