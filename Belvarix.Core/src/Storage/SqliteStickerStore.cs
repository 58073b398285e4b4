/*
 * Stores stickers in the stickers table. Payloads are encoded through the injected codec, and each
 * row records the codec's format so that LoadAll can decode it with the format it was written in.
 * Deletion leaves a tombstone: the row stays with deleted = 1 and a NULL payload. LoadAll skips
 * tombstones, and LoadTombstones returns only them, with their times, so deletions are still known
 * after the payload is gone. Every public method runs under the database Gate.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>Хранилище стикеров в таблице <c>stickers</c>.</summary>
/// <remarks>
/// Время — Unix-миллисекунды UTC в INTEGER.
/// Удалённый стикер живёт как могила: запись остаётся, <c>payload</c> = NULL.
/// </remarks>
public sealed class SqliteStickerStore(BelvarixDatabase database, IPayloadCodec codec)
    : IStickerStore
{
    public IReadOnlyList<Sticker> LoadAll()
    {
        using var _ = database.Gate.EnterScope();
        // Newest first, because ORDER BY updated_at DESC puts the latest change at the head.
        using var command = database.CreateCommand("""
            SELECT id, updated_at, payload, payload_format
            FROM stickers
            WHERE deleted = 0
            ORDER BY updated_at DESC;
            """);
        using var reader = command.ExecuteReader();

        var stickers = new List<Sticker>();
        while (reader.Read())
        {
            var id = Guid.Parse(reader.GetString(0));
            var updatedAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1));
            // A live row with a NULL payload becomes StickerPayload.Empty without a call to the
            // codec. Otherwise the stored integer is cast back to PayloadFormat.
            var payload = reader.IsDBNull(2)
                ? StickerPayload.Empty
                : codec.Decode((byte[])reader[2], (PayloadFormat)reader.GetInt32(3));
            // Deleted is false here, because the query filters on deleted = 0.
            stickers.Add(new Sticker(id, updatedAt, false, payload));
        }
        return stickers;
    }

    public IReadOnlyList<(Guid Id, DateTimeOffset UpdatedAt)> LoadTombstones()
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand("""
            SELECT id, updated_at FROM stickers WHERE deleted = 1;
            """);
        using var reader = command.ExecuteReader();

        var tombstones = new List<(Guid, DateTimeOffset)>();
        while (reader.Read())
        {
            tombstones.Add((
                Guid.Parse(reader.GetString(0)),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1))));
        }
        return tombstones;
    }

    public void Save(Sticker sticker)
    {
        using var _ = database.Gate.EnterScope();
        // Every column is overwritten on conflict. Saving an id that is currently a tombstone
        // therefore brings it back with the sticker's own Deleted flag.
        using var command = database.CreateCommand("""
            INSERT INTO stickers (id, updated_at, deleted, payload, payload_format)
            VALUES ($id, $updatedAt, $deleted, $payload, $format)
            ON CONFLICT (id) DO UPDATE SET
                updated_at     = excluded.updated_at,
                deleted        = excluded.deleted,
                payload        = excluded.payload,
                payload_format = excluded.payload_format;
            """);
        command.Parameters.AddWithValue("$id", sticker.Id.ToString("D"));
        command.Parameters.AddWithValue("$updatedAt", sticker.UpdatedAt.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$deleted", sticker.Deleted ? 1 : 0);
        command.Parameters.AddWithValue("$payload", codec.Encode(sticker.Payload));
        // The codec's current format is recorded, so saving again rewrites an older row in that
        // format.
        command.Parameters.AddWithValue("$format", (int)codec.Format);
        command.ExecuteNonQuery();
    }

    public void SaveTombstone(Guid id, DateTimeOffset updatedAt)
    {
        using var _ = database.Gate.EnterScope();
        // A new tombstone gets payload_format 0. An existing row keeps its old format value, but
        // its payload becomes NULL.
        using var command = database.CreateCommand("""
            INSERT INTO stickers (id, updated_at, deleted, payload, payload_format)
            VALUES ($id, $updatedAt, 1, NULL, 0)
            ON CONFLICT (id) DO UPDATE SET
                updated_at = excluded.updated_at,
                deleted    = 1,
                payload    = NULL;
            """);
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$updatedAt", updatedAt.ToUnixTimeMilliseconds());
        command.ExecuteNonQuery();
    }
}
