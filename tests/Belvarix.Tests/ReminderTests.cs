using Avalonia.Headless.XUnit;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Ui.ViewModels;
using Microsoft.Extensions.Time.Testing;

namespace Belvarix.Tests;

public sealed class ReminderTests : IDisposable
{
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
        _stickers = new StickerService(new SqliteStickerStore(_database, new JsonPayloadCodec()), _clock);
        _stickers.Load();
        _settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        _reminders = new ReminderService(new SqliteReminderStateStore(_database), _clock);
        _log = new SqliteReminderLogStore(_database);
    }

    private readonly List<GraphWindowViewModel> _graphs = [];

    public void Dispose()
    {
        // The graph listens to the shared localizer; left attached, another test's language switch would reach this closed database.
        _graphs.ForEach(graph => graph.Detach());
        _database.Dispose();
        Directory.Delete(_folder, true);
    }

    private Guid Remind(string title, DateTimeOffset at)
    {
        var sticker = _stickers.Create();
        _stickers.Update(sticker.Id, sticker.Payload with { Title = title, Reminder = ReminderRule.Once(at) });
        return sticker.Id;
    }

    private static Guid[] Items(GraphWindowViewModel graph) =>
        graph.Entries.Where(entry => entry.IsItem).Select(entry => entry.Id).ToArray();

    [AvaloniaFact]
    public void GraphShowsTheDayOrTheWeekAndStepsBetweenThem()
    {
        var today = Remind("Call", _clock.GetUtcNow().AddHours(2));
        var friday = Remind("Pay", _clock.GetUtcNow().AddDays(2));
        var opened = new List<Guid>();
        var graph = new GraphWindowViewModel(_stickers, _settings, _reminders, _log, _clock, opened.Add);
        _graphs.Add(graph);

        Assert.Equal([today], Items(graph));
        Assert.True(graph.IsToday);
        graph.NextCommand.Execute(null);
        Assert.Empty(Items(graph));
        graph.NextCommand.Execute(null);
        Assert.Equal([friday], Items(graph));

        graph.ShowWeekCommand.Execute(null);
        Assert.Equal(7, graph.Columns);
        Assert.Equal([today, friday], Items(graph));
        graph.NextCommand.Execute(null);
        Assert.Empty(Items(graph));
        Assert.False(graph.IsToday);
        graph.PreviousCommand.Execute(null);
        Assert.Equal([today, friday], Items(graph));

        graph.OpenItemCommand.Execute(graph.Entries.First(entry => entry.IsItem));
        Assert.Equal([today], opened);
    }

    [AvaloniaFact]
    public void RemindersAtTheSameMinuteStackAndTheStackFans()
    {
        var at = _clock.GetUtcNow().AddHours(3);
        var first = Remind("One", at);
        var second = Remind("Two", at);
        var graph = new GraphWindowViewModel(_stickers, _settings, _reminders, _log, _clock, _ => { });
        _graphs.Add(graph);

        var stack = Assert.Single(graph.Entries, entry => entry.IsItem);
        Assert.Equal(new HashSet<Guid> { first, second }, stack.Members.Select(member => member.Id).ToHashSet());
        graph.BeginExpand(stack);
        Assert.True(graph.IsExpanded);
        Assert.Equal(2, graph.ExpandedEntries.Count);
        graph.EndExpand();
        Assert.False(graph.IsExpanded);
    }

    [Fact]
    public void APresentationHoldsAllButTheImportantReminders()
    {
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
        Assert.NotNull(card.Tucked(5.55E-17, -1.2E-16));
    }
}
