/*
 * Keeps one reminder decision per sticker and occurrence in SQLite, with every call holding the
 * database gate. Save writes or replaces a decision, Load reads a closed time range ordered by
 * occurrence, and Prune removes rows older than a given moment.
 */
using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>The reminder journal in the <c>reminder_log</c> table, one row per sticker and occurrence.</summary>
/// <remarks>Moments are Unix milliseconds UTC; a second decision on the same occurrence replaces the first.</remarks>
public sealed class SqliteReminderLogStore(BelvarixDatabase database) : IReminderLogStore
{
    public void Save(ReminderLogEntry entry)
    {
        using var _ = database.Gate.EnterScope();
        // The conflict target relies on a unique key over (sticker_id, occurrence); a later save
        // overwrites only the outcome and its decision moment.
        using var command = database.CreateCommand("""
            INSERT INTO reminder_log (sticker_id, occurrence, outcome, decided_at)
            VALUES ($id, $occurrence, $outcome, $decided)
            ON CONFLICT (sticker_id, occurrence) DO UPDATE SET
                outcome = excluded.outcome, decided_at = excluded.decided_at;
            """);
        command.Parameters.AddWithValue("$id", entry.StickerId.ToString("D"));
        // Sub-millisecond parts are dropped, so two moments within the same millisecond share one
        // row.
        command.Parameters.AddWithValue("$occurrence", entry.Occurrence.ToUnixTimeMilliseconds());
        // The enum is stored as its number and cast back in Load, so renumbering its members would
        // misread rows already stored.
        command.Parameters.AddWithValue("$outcome", (int)entry.Outcome);
        command.Parameters.AddWithValue("$decided", entry.DecidedAt.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }

    /// <summary>Both ends are included.</summary>
    public IReadOnlyList<ReminderLogEntry> Load(DateTimeOffset from, DateTimeOffset to)
    {
        using var _ = database.Gate.EnterScope();
        // BETWEEN includes both ends: a range from 1000 to 2000 also returns rows at exactly 1000
        // and 2000.
        using var command = database.CreateCommand("""
            SELECT sticker_id, occurrence, outcome, decided_at FROM reminder_log
            WHERE occurrence BETWEEN $from AND $to ORDER BY occurrence;
            """);
        command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
        using var reader = command.ExecuteReader();
        var entries = new List<ReminderLogEntry>();
        while (reader.Read())
            entries.Add(new ReminderLogEntry(
                Guid.Parse(reader.GetString(0)),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)),
                (ReminderOutcome)reader.GetInt32(2),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3))));
        return entries;
    }

    public void Prune(DateTimeOffset before)
    {
        using var _ = database.Gate.EnterScope();
        // The comparison is strict, so a row whose occurrence equals before is kept.
        using var command = database.CreateCommand("DELETE FROM reminder_log WHERE occurrence < $before;");
        command.Parameters.AddWithValue("$before", before.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }
}
