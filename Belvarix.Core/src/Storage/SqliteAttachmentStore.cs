/*
 * Keeps attachment rows in SQLite, each call holding the database gate for its command. Ids are
 * bound as "D"-format GUID text and moments as Unix milliseconds. Save and SaveMeta share one
 * insert-or-update built by Upsert; the fragment spliced into it decides whether stored bytes are
 * overwritten. The single-row updates and reads go through Execute and Read, which bind $id and at
 * most one $value.
 */
using Microsoft.Data.Sqlite;
using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>Attachments in the <c>attachments</c> table: metadata, thumbnail and bytes in one row.</summary>
/// <remarks>
/// Moments are Unix milliseconds UTC. A purged attachment keeps its row, marked deleted, with no
/// bytes and no thumbnail, so its deletion is still known.
/// </remarks>
public sealed class SqliteAttachmentStore(BelvarixDatabase database) : IAttachmentStore
{
    /// <summary>
    /// Returns every row, deleted ones included.
    /// </summary>
    public IReadOnlyList<StoredAttachment> LoadAll()
    {
        using var _ = database.Gate.EnterScope();
        // Column 10 tests for bytes inside SQL, so the blob itself is never loaded here.
        using var command = database.CreateCommand("""
            SELECT id, sticker_id, name, mime, size, width, height, created_at, updated_at, deleted,
                   data IS NOT NULL
            FROM attachments;
            """);
        using var reader = command.ExecuteReader();
        var attachments = new List<StoredAttachment>();
        while (reader.Read())
        {
            var info = new AttachmentInfo(
                Guid.Parse(reader.GetString(0)), Guid.Parse(reader.GetString(1)), reader.GetString(2),
                reader.GetString(3), reader.GetInt64(4),
                reader.IsDBNull(5) ? null : reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetInt32(6),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(7)),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(8)));
            // Deleted and data presence come back as integers; any nonzero value counts as true.
            attachments.Add(new StoredAttachment(info, reader.GetInt64(9) != 0, reader.GetInt64(10) != 0));
        }
        return attachments;
    }

    /// <summary>
    /// The conflict branch also sets deleted = 0, so saving over a deleted attachment brings it
    /// back.
    /// </summary>
    public void Save(AttachmentInfo info, byte[] data, byte[]? thumbnail)
    {
        using var _ = database.Gate.EnterScope();
        // The fragment ends in a comma because the thumbnail assignment follows it in the SQL.
        using var command = Upsert(info, thumbnail, "data = excluded.data,");
        command.Parameters.AddWithValue("$data", data);
        command.ExecuteNonQuery();
    }

    /// <summary>The bytes already stored stay; a new row starts without bytes.</summary>
    public void SaveMeta(AttachmentInfo info, byte[]? thumbnail)
    {
        using var _ = database.Gate.EnterScope();
        // An empty fragment leaves the data column untouched on conflict. $data must still be
        // bound because VALUES names it, and a new row gets NULL there.
        using var command = Upsert(info, thumbnail, "");
        command.Parameters.AddWithValue("$data", DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// With no matching row the UPDATE changes nothing and raises no error.
    /// </summary>
    public void SaveData(Guid id, byte[] data) =>
        Execute("UPDATE attachments SET data = $value WHERE id = $id;", id, data);

    /// <summary>
    /// The comparison yields a long 1 or 0; a missing row gives null, and null reads as false.
    /// </summary>
    public bool HasData(Guid id) =>
        Read("SELECT data IS NOT NULL FROM attachments WHERE id = $id;", id) is long has && has != 0;

    /// <summary>
    /// A missing row gives null and a NULL column gives DBNull; both turn into null through "as".
    /// </summary>
    public byte[]? ReadData(Guid id) =>
        Read("SELECT data FROM attachments WHERE id = $id;", id) as byte[];

    public byte[]? ReadThumbnail(Guid id) =>
        Read("SELECT thumbnail FROM attachments WHERE id = $id;", id) as byte[];

    /// <summary>
    /// Sets only the flag and the moment; bytes and thumbnail stay in place.
    /// </summary>
    public void MarkDeleted(Guid id, DateTimeOffset at) =>
        Execute("UPDATE attachments SET deleted = 1, updated_at = $value WHERE id = $id;", id, at.ToUnixTimeMilliseconds());

    public void Restore(Guid id, DateTimeOffset at) =>
        Execute("UPDATE attachments SET deleted = 0, updated_at = $value WHERE id = $id;", id, at.ToUnixTimeMilliseconds());

    /// <summary>
    /// Clears bytes and thumbnail only; the deleted flag and metadata stay as they are.
    /// </summary>
    public void Purge(Guid id) =>
        Execute("UPDATE attachments SET data = NULL, thumbnail = $value WHERE id = $id;", id, DBNull.Value);

    /// <summary>
    /// Returns the command unexecuted, so the caller disposes it and must bind $data before running
    /// it.
    /// </summary>
    private SqliteCommand Upsert(AttachmentInfo info, byte[]? thumbnail, string dataUpdate)
    {
        var command = database.CreateCommand($"""
            INSERT INTO attachments (id, sticker_id, name, mime, size, width, height, created_at, updated_at, deleted, thumbnail, data)
            VALUES ($id, $sticker, $name, $mime, $size, $width, $height, $created, $updated, 0, $thumbnail, $data)
            ON CONFLICT (id) DO UPDATE SET
                sticker_id = excluded.sticker_id, name = excluded.name, mime = excluded.mime,
                size = excluded.size, width = excluded.width, height = excluded.height,
                created_at = excluded.created_at, updated_at = excluded.updated_at, deleted = 0,
                {dataUpdate}
                thumbnail = excluded.thumbnail;
            """);
        // Must use the same "D" format as Execute and Read, and as Guid.Parse expects in LoadAll,
        // or lookups by id miss.
        command.Parameters.AddWithValue("$id", info.Id.ToString("D"));
        command.Parameters.AddWithValue("$sticker", info.StickerId.ToString("D"));
        command.Parameters.AddWithValue("$name", info.Name);
        command.Parameters.AddWithValue("$mime", info.Mime);
        command.Parameters.AddWithValue("$size", info.Size);
        // Absent dimensions are bound as DBNull so the columns hold SQL NULL.
        command.Parameters.AddWithValue("$width", (object?)info.Width ?? DBNull.Value);
        command.Parameters.AddWithValue("$height", (object?)info.Height ?? DBNull.Value);
        command.Parameters.AddWithValue("$created", info.CreatedAt.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$updated", info.UpdatedAt.ToUnixTimeMilliseconds());
        command.Parameters.AddWithValue("$thumbnail", (object?)thumbnail ?? DBNull.Value);
        return command;
    }

    private void Execute(string sql, Guid id, object value)
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand(sql);
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// ExecuteScalar gives the first column of the first row, or null when no row matches.
    /// </summary>
    private object? Read(string sql, Guid id)
    {
        using var _ = database.Gate.EnterScope();
        using var command = database.CreateCommand(sql);
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        return command.ExecuteScalar();
    }
}
