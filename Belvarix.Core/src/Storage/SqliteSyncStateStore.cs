/*
 * Keeps synchronization state in two tables. sync_meta holds the single binding row: bridge,
 * device, server, last seq, plan and times. sync_items holds one server mirror row per item, keyed
 * by its text id. Times are stored as Unix milliseconds, or NULL when absent, and flags as 0/1
 * integers. Moment and Value convert between these forms. Clear empties both tables, after which
 * LoadMeta returns SyncMeta.Empty and LoadItems returns an empty dictionary. Each public method
 * holds the database Gate for the lifetime of its command and reader.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Belvarix.Core.Sync;

namespace Belvarix.Core.Storage;

/// <summary>Хранилище данных синхронизации в таблицах <c>sync_items</c> и <c>sync_meta</c>.</summary>
/// <remarks>
/// <c>sync_meta</c> — однострочная таблица (<c>id = 1</c>): привязка к мосту, последний
/// просмотренный seq, план. <c>sync_items</c> — серверное зеркало каждого предмета: время — Unix-
/// миллисекунды UTC (NULL там, где записи нет), флаги 0/1.
/// </remarks>
public sealed class SqliteSyncStateStore(BelvarixDatabase database) : ISyncStateStore
{
    public SyncMeta LoadMeta()
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand("""
            SELECT bridge_id, device_id, device_name, server, last_seq, plan, plan_until, synced_at
            FROM sync_meta WHERE id = 1;
            """);
        using var reader = command.ExecuteReader();
        // No row exists in a fresh database or after Clear. In that case the caller gets
        // SyncMeta.Empty rather than an exception.
        if (!reader.Read()) return SyncMeta.Empty;

        // The nullable text columns are mapped to null. last_seq and plan are NOT NULL in the
        // schema, so they are read directly.
        return new SyncMeta(
            BridgeId: reader.IsDBNull(0) ? null : reader.GetString(0),
            DeviceId: reader.IsDBNull(1) ? null : reader.GetString(1),
            DeviceName: reader.IsDBNull(2) ? null : reader.GetString(2),
            Server: reader.IsDBNull(3) ? null : reader.GetString(3),
            LastSeq: reader.GetInt64(4),
            Plan: reader.GetString(5),
            PlanUntil: Moment(reader, 6),
            SyncedAt: Moment(reader, 7));
    }

    public void SaveMeta(SyncMeta meta)
    {
        using var _ = database.Gate.EnterScope();
        // The id is always 1, and the table's CHECK (id = 1) enforces it. The upsert therefore
        // keeps sync_meta at one row, and every save overwrites all of its columns.
        using var command = database.CreateCommand("""
            INSERT INTO sync_meta (id, bridge_id, device_id, device_name, server, last_seq, plan, plan_until, synced_at)
            VALUES (1, $bridge, $device, $name, $server, $seq, $plan, $until, $synced)
            ON CONFLICT (id) DO UPDATE SET
                bridge_id   = excluded.bridge_id,
                device_id   = excluded.device_id,
                device_name = excluded.device_name,
                server      = excluded.server,
                last_seq    = excluded.last_seq,
                plan        = excluded.plan,
                plan_until  = excluded.plan_until,
                synced_at   = excluded.synced_at;
            """);
        // Casting to object lets the ?? operator pick DBNull.Value, so a null string is stored as
        // SQL NULL.
        command.Parameters.AddWithValue("$bridge", (object?)meta.BridgeId ?? DBNull.Value);
        command.Parameters.AddWithValue("$device", (object?)meta.DeviceId ?? DBNull.Value);
        command.Parameters.AddWithValue("$name", (object?)meta.DeviceName ?? DBNull.Value);
        command.Parameters.AddWithValue("$server", (object?)meta.Server ?? DBNull.Value);
        command.Parameters.AddWithValue("$seq", meta.LastSeq);
        command.Parameters.AddWithValue("$plan", meta.Plan);
        // Example: a PlanUntil of 1970-01-01 00:00:02 UTC is stored as 2000, and a null PlanUntil
        // is stored as NULL.
        command.Parameters.AddWithValue("$until", Value(meta.PlanUntil));
        command.Parameters.AddWithValue("$synced", Value(meta.SyncedAt));
        command.ExecuteNonQuery();
    }

    public IReadOnlyDictionary<string, SyncItem> LoadItems()
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand(
            "SELECT id, kind, server_seq, base, dirty, data FROM sync_items;");
        using var reader = command.ExecuteReader();

        // Ids are the table's primary key, so every row has its own dictionary entry.
        var items = new Dictionary<string, SyncItem>();
        while (reader.Read())
        {
            var id = reader.GetString(0);
            // Any nonzero flag reads as true. HasData says separately whether Base holds a server
            // object, instead of relying on Base being NULL.
            items[id] = new SyncItem(
                Id: id,
                Kind: reader.GetString(1),
                ServerSeq: reader.GetInt64(2),
                Base: reader.IsDBNull(3) ? null : (byte[])reader[3],
                Dirty: reader.GetInt64(4) != 0,
                HasData: reader.GetInt64(5) != 0);
        }
        return items;
    }

    public void Save(SyncItem item)
    {
        using var _ = database.Gate.EnterScope();
        // The upsert replaces every column, so the saved item fully replaces the stored mirror of
        // that id.
        using var command = database.CreateCommand("""
            INSERT INTO sync_items (id, kind, server_seq, base, dirty, data)
            VALUES ($id, $kind, $seq, $base, $dirty, $data)
            ON CONFLICT (id) DO UPDATE SET
                kind       = excluded.kind,
                server_seq = excluded.server_seq,
                base       = excluded.base,
                dirty      = excluded.dirty,
                data       = excluded.data;
            """);
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$kind", item.Kind);
        command.Parameters.AddWithValue("$seq", item.ServerSeq);
        // A null Base is stored as NULL. The data column carries HasData on its own.
        command.Parameters.AddWithValue("$base", (object?)item.Base ?? DBNull.Value);
        command.Parameters.AddWithValue("$dirty", item.Dirty ? 1 : 0);
        command.Parameters.AddWithValue("$data", item.HasData ? 1 : 0);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An unknown id deletes nothing and does not throw.
    /// </summary>
    public void Delete(string id)
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand("DELETE FROM sync_items WHERE id = $id;");
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void Clear()
    {
        using var _ = database.Gate.EnterScope();
        // Both tables are emptied under one hold of the Gate, with items removed before the meta
        // row.
        using (var command = database.CreateCommand("DELETE FROM sync_items;"))
            command.ExecuteNonQuery();
        using (var command = database.CreateCommand("DELETE FROM sync_meta;"))
            command.ExecuteNonQuery();
    }

    /// <summary>
    /// This is the inverse of Value: NULL becomes null, and an integer becomes that many
    /// milliseconds after the Unix epoch, in UTC.
    /// </summary>
    private static DateTimeOffset? Moment(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(ordinal));

    private static object Value(DateTimeOffset? moment) =>
        moment is { } value ? value.ToUnixTimeMilliseconds() : DBNull.Value;
}
