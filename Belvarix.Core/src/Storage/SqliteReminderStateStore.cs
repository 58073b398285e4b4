/*
 * Keeps one reminder_state row per sticker, keyed by the sticker id as "D" text. Each public
 * method holds the database Gate for its whole command and reader lifetime, because the store
 * shares one connection with the other stores. Moments pass through ReadMoment and WriteMoment, so
 * a value saved by Save comes back from LoadAll with millisecond precision, and a null moment
 * comes back as null. Prune reads every id first and deletes only after that.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>Хранилище состояния напоминаний в таблице <c>reminder_state</c>.</summary>
/// <remarks>
/// Время — Unix-миллисекунды UTC в INTEGER, NULL для отсутствующих моментов.
/// </remarks>
public sealed class SqliteReminderStateStore(BelvarixDatabase database) : IReminderStateStore
{
    public IReadOnlyDictionary<Guid, ReminderState> LoadAll()
    {
        // Declared first, so it is disposed last: the Gate stays held until the reader and the
        // command are closed.
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand(
            "SELECT sticker_id, last_fired, snooze_until, missed FROM reminder_state;");
        using var reader = command.ExecuteReader();

        var states = new Dictionary<Guid, ReminderState>();
        while (reader.Read())
        {
            // A stored id that is not a valid Guid makes Guid.Parse throw, and the whole load
            // fails.
            states[Guid.Parse(reader.GetString(0))] = new ReminderState(
                LastFired: ReadMoment(reader, 1),
                SnoozeUntil: ReadMoment(reader, 2),
                Missed: reader.GetInt32(3));
        }
        return states;
    }

    public void Save(Guid stickerId, ReminderState state)
    {
        using var _ = database.Gate.EnterScope();
        // The upsert replaces all three columns at once. A null moment in the new state therefore
        // clears the stored one.
        using var command = database.CreateCommand("""
            INSERT INTO reminder_state (sticker_id, last_fired, snooze_until, missed)
            VALUES ($id, $lastFired, $snoozeUntil, $missed)
            ON CONFLICT (sticker_id) DO UPDATE SET
                last_fired   = excluded.last_fired,
                snooze_until = excluded.snooze_until,
                missed       = excluded.missed;
            """);
        // Delete and Prune must use this same "D" text form, or they will not find the row.
        command.Parameters.AddWithValue("$id", stickerId.ToString("D"));
        command.Parameters.AddWithValue("$lastFired", WriteMoment(state.LastFired));
        command.Parameters.AddWithValue("$snoozeUntil", WriteMoment(state.SnoozeUntil));
        command.Parameters.AddWithValue("$missed", state.Missed);
        command.ExecuteNonQuery();
    }

    public void Delete(Guid stickerId)
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand(
            "DELETE FROM reminder_state WHERE sticker_id = $id;");
        command.Parameters.AddWithValue("$id", stickerId.ToString("D"));
        // An id with no row deletes nothing and does not throw.
        command.ExecuteNonQuery();
    }

    public void Prune(IReadOnlyCollection<Guid> keep)
    {
        // Ids are compared case-insensitively. Example: keep {A} with table rows {A, B} gives
        // stale [B]. An empty keep marks every row as stale.
        var keepIds = new HashSet<string>(
            Array.ConvertAll([.. keep], id => id.ToString("D")),
            StringComparer.OrdinalIgnoreCase);
        using var _ = database.Gate.EnterScope();

        // Ids are collected first. The deletes run after the reader is closed, so no command runs
        // while the reader is still open on the shared connection.
        var stale = new List<string>();
        using (var select = database.CreateCommand("SELECT sticker_id FROM reminder_state;"))
        using (var reader = select.ExecuteReader())
        {
            while (reader.Read())
            {
                var id = reader.GetString(0);
                if (!keepIds.Contains(id)) stale.Add(id);
            }
        }

        foreach (var id in stale)
        {
            using var command = database.CreateCommand(
                "DELETE FROM reminder_state WHERE sticker_id = $id;");
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }
    }

    private static DateTimeOffset? ReadMoment(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(ordinal));

    /// <summary>
    /// Example: 1970-01-01 00:00:01 UTC is stored as 1000. Anything smaller than a millisecond is
    /// dropped.
    /// </summary>
    private static object WriteMoment(DateTimeOffset? moment) =>
        moment is { } value ? value.ToUnixTimeMilliseconds() : DBNull.Value;
}
