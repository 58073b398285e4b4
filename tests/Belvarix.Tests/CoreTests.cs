/*
 * Exercises the sticker, reminder and reminder-log services against a real SQLite file in the temp
 * folder. Every test opens its databases through Open, so Dispose can close each connection before
 * it deletes the shared file. Stickers wires a StickerService to the SQL store with the JSON
 * payload codec and calls Load first, so a second Open on the same file tests what was really
 * persisted rather than what is held in memory. The reminder test builds its services on one
 * database and one fake clock so that due times, firing and Done all see the same moments.
 */
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Microsoft.Extensions.Time.Testing;

namespace Belvarix.Tests;

public sealed class CoreTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"belvarix-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Every database opened in a test is tracked here; Dispose closes them all, because the file
    /// cannot be deleted cleanly while a connection still holds it.
    /// </summary>
    private readonly List<BelvarixDatabase> _open = [];

    private BelvarixDatabase Open()
    {
        var database = new BelvarixDatabase(_file);
        _open.Add(database);
        return database;
    }

    private StickerService Stickers(BelvarixDatabase database, TimeProvider? clock = null)
    {
        var service = new StickerService(new SqliteStickerStore(database, new JsonPayloadCodec()), clock);
        service.Load();
        return service;
    }

    public void Dispose()
    {
        _open.ForEach(database => database.Dispose());
        File.Delete(_file);
    }

    [Fact]
    public void StickerCreatedUpdatedDeletedAndReadBackKeepsTheTombstone()
    {
        var stickers = Stickers(Open());
        var kept = stickers.Create(StickerColor.Blue, tags: ["home"]);
        stickers.Update(kept.Id, kept.Payload with { Text = "# Milk\n- [ ] buy" });
        var gone = stickers.Create();
        stickers.Delete(gone.Id);

        // A second connection and a freshly loaded service, so the assertions see only what went
        // through the store: the update, the tags and the deleted sticker kept as a tombstone.
        var reread = Stickers(Open());
        var sticker = Assert.Single(reread.Snapshot());
        Assert.Equal((kept.Id, "# Milk\n- [ ] buy", StickerColor.Blue), (sticker.Id, sticker.Payload.Text, sticker.Payload.Color));
        Assert.Equal(["home"], sticker.Payload.Tags);
        Assert.Equal(gone.Id, Assert.Single(reread.Tombstones()).Id);
    }

    [Fact]
    public void NewStickersComeFirstInThePhoneOrderAndAMoveLandsBetweenItsNeighbours()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero));
        var stickers = Stickers(Open(), clock);
        var placed = stickers.Create();
        // Moving with no neighbours gives this sticker a place in the phone order before the other
        // two exist; the one-second advances give the later stickers distinct creation times.
        stickers.MovePhone(placed.Id, null, null);
        clock.Advance(TimeSpan.FromSeconds(1));
        var older = stickers.Create();
        clock.Advance(TimeSpan.FromSeconds(1));
        var newer = stickers.Create();

        // The stickers created after the move come ahead of it, newest first, which is what the
        // test name means by new stickers coming first.
        Assert.Equal([newer.Id, older.Id, placed.Id], stickers.PhoneSnapshot().Select(sticker => sticker.Id));
        stickers.MovePhone(placed.Id, newer.Id, older.Id);
        Assert.Equal([newer.Id, placed.Id, older.Id], stickers.PhoneSnapshot().Select(sticker => sticker.Id));
    }

    [Fact]
    public void DailyReminderComesDueOnTimeAndDoneMovesItToTheNextDay()
    {
        // The clock starts one minute before the 9:00 UTC daily time, so the first Due call is
        // expected to be null and the call after Advance lands exactly on the occurrence.
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 12, 14, 8, 59, 0, TimeSpan.Zero));
        var database = Open();
        var stickers = Stickers(database, clock);
        var reminders = new ReminderService(new SqliteReminderStateStore(database), clock);
        var actions = new ReminderActions(stickers, reminders, new SqliteReminderLogStore(database), clock);
        var rule = new ReminderRule { Rule = "FREQ=DAILY", Time = new TimeOnly(9, 0), Zone = "UTC" };
        var sticker = stickers.Create();
        sticker = stickers.Update(sticker.Id, sticker.Payload with { Reminder = rule });

        Assert.Null(reminders.Due(sticker));
        clock.Advance(TimeSpan.FromMinutes(1));
        var due = Assert.IsType<ReminderDue>(reminders.Due(sticker));
        Assert.Equal(clock.GetUtcNow(), due.Occurrence);
        reminders.MarkFired(sticker.Id, rule, due);

        actions.Done(sticker.Id);
        // After MarkFired and Done, the next occurrence is expected a day after the fired one, at
        // the same 9:00.
        Assert.Equal(due.Occurrence.AddDays(1), reminders.Next(stickers.Find(sticker.Id)!));
    }

    [Fact]
    public void ReminderLogKeepsOneDecisionPerOccurrenceAndPrunesOldOnes()
    {
        var log = new SqliteReminderLogStore(Open());
        var id = Guid.NewGuid();
        var day = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        log.Save(new ReminderLogEntry(id, day, ReminderOutcome.Skipped, day));
        // Same sticker and occurrence as the Skipped entry, so the store is expected to keep just
        // this later Done decision.
        log.Save(new ReminderLogEntry(id, day, ReminderOutcome.Done, day.AddHours(1)));
        log.Save(new ReminderLogEntry(id, day.AddDays(-90), ReminderOutcome.Done, day));
        // The entry 90 days back is older than the 60-day cut-off and should go, leaving one entry
        // even across a two-year load window.
        log.Prune(day.AddDays(-60));

        var entry = Assert.Single(log.Load(day.AddYears(-1), day.AddYears(1)));
        Assert.Equal(ReminderOutcome.Done, entry.Outcome);
    }
}
