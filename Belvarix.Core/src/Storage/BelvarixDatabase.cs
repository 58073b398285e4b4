using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Belvarix.Core.Storage;

/// <summary>
/// Единый файл SQLite со всеми данными приложения и механизм миграций схемы.
/// </summary>
/// <remarks>
/// Миграции упорядочены номером версии схемы в <c>PRAGMA user_version</c>: выполняются ровно те,
/// чьё условие не достигнуто, строго по порядку. Правка уже выпущенной миграции запрещена — только
/// новые шаги с большим номером.
/// </remarks>
public sealed class BelvarixDatabase : IDisposable
{
    /// <summary>Текущая версия схемы. Пропишется в заголовок файла при первом открытии.</summary>
    private const int CurrentSchemaVersion = 6;

    private readonly SqliteConnection _connection;

    /// <summary>Общий замок доступа к соединению (Microsoft.Data.Sqlite не потокобезопасен).</summary>
    public System.Threading.Lock Gate { get; } = new();

    /// <summary>Открывает (и при необходимости создаёт) базу и доводит схему до текущей версии.</summary>
    /// <param name="databasePath">Путь к файлу базы.</param>
    public BelvarixDatabase(string databasePath)
    {
        // The folder must exist before SQLite can create the file in it.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // Новый файл принимает auto_vacuum только до первой записи — иначе свободное место не
        // вернётся системе.
        var created = !File.Exists(databasePath);
        // Pooling is off so Dispose really closes the file instead of keeping it open in a pool.
        _connection = new SqliteConnection($"{new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        }}");
        _connection.Open();

        try
        {
            // auto_vacuum is set before any table is created, while the new file is still empty.
            if (created) Execute("PRAGMA auto_vacuum = INCREMENTAL;");
            // WAL lets readers run alongside one writer; synchronous NORMAL is the usual pairing with
            // WAL.
            Execute("PRAGMA journal_mode = WAL;");
            Execute("PRAGMA foreign_keys = ON;");
            Execute("PRAGMA synchronous = NORMAL;");

            Migrate();
        }
        catch
        {
            // A constructor that throws hands out no object to dispose, so the file is closed here.
            _connection.Dispose();
            throw;
        }
    }

    /// <summary>Создаёт команду по текущему соединению; вызывать под <see cref="Gate"/> во всём цикле.</summary>
    public SqliteCommand CreateCommand(string sql)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    public void Dispose() => _connection.Dispose();

    // ------------------------------------------------------------------
    // Миграции
    // ------------------------------------------------------------------

    private void Migrate()
    {
        // version is read once; each block below runs only if the file was below that step, in
        // ascending order, so a file at 2 runs steps 3 through 6.
        var version = QueryUserVersion();

        if (version < 1)
        {
            // updated_at хранится в INTEGER: тип REAL исказил бы миллисекунды.
            Execute("""
                CREATE TABLE stickers (
                    id             TEXT    NOT NULL PRIMARY KEY,
                    updated_at     INTEGER NOT NULL,
                    deleted        INTEGER NOT NULL DEFAULT 0,
                    payload        BLOB,
                    payload_format INTEGER NOT NULL DEFAULT 0
                ) STRICT;

                CREATE INDEX ix_stickers_updated_at ON stickers (updated_at);
                """);
            // The version is bumped right after each step, so a failure in a later step leaves the
            // file at the last completed version and only the remaining steps run next time.
            SetUserVersion(1);
        }

        if (version < 2)
        {
            Execute("""
                CREATE TABLE reminder_state (
                    sticker_id   TEXT    NOT NULL PRIMARY KEY,
                    last_fired   INTEGER,
                    snooze_until INTEGER,
                    missed       INTEGER NOT NULL DEFAULT 0
                ) STRICT;
                """);
            SetUserVersion(2);
        }

        if (version < 3)
        {
            Execute("""
                CREATE TABLE attachments (
                    id         TEXT    NOT NULL PRIMARY KEY,
                    sticker_id TEXT    NOT NULL,
                    name       TEXT    NOT NULL,
                    mime       TEXT    NOT NULL,
                    size       INTEGER NOT NULL,
                    width      INTEGER,
                    height     INTEGER,
                    created_at INTEGER NOT NULL,
                    updated_at INTEGER NOT NULL,
                    deleted    INTEGER NOT NULL DEFAULT 0,
                    thumbnail  BLOB,
                    data       BLOB
                ) STRICT;

                CREATE INDEX ix_attachments_sticker ON attachments (sticker_id);
                """);
            SetUserVersion(3);

            // Базы без авто-vacuum режима: без полной перезаписи файла освободившиеся страницы
            // вечно остаются внутри. Одноразовый переход.
            if (QueryAutoVacuum() == 0)
            {
                Execute("PRAGMA auto_vacuum = INCREMENTAL;");
                Execute("VACUUM;");
            }
        }

        if (version < 4)
        {
            // sync_items — серверное зеркало каждого предмета синхронизации (по объекту на строку).
            // base — серверный объект, основа для слияния. dirty — локальные неотправленные правки.
            // sync_meta — однострочная таблица (CHECK id = 1). last_seq — последний просмотренный
            // курсор.
            Execute("""
                CREATE TABLE sync_items (
                    id         TEXT    NOT NULL PRIMARY KEY,
                    kind       TEXT    NOT NULL,
                    server_seq INTEGER NOT NULL DEFAULT 0,
                    base       BLOB,
                    dirty      INTEGER NOT NULL DEFAULT 0
                ) STRICT;

                CREATE INDEX ix_sync_items_dirty ON sync_items (dirty);

                CREATE TABLE sync_meta (
                    id          INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
                    bridge_id   TEXT,
                    device_id   TEXT,
                    device_name TEXT,
                    server      TEXT,
                    last_seq    INTEGER NOT NULL DEFAULT 0,
                    plan        TEXT    NOT NULL DEFAULT 'free',
                    plan_until  INTEGER,
                    synced_at   INTEGER
                ) STRICT;
                """);
            SetUserVersion(4);
        }

        if (version < 5)
        {
            // data — есть ли серверный объект в base (сравнение с NULL слилось бы с «нет данных»).
            Execute("ALTER TABLE sync_items ADD COLUMN data INTEGER NOT NULL DEFAULT 0;");
            SetUserVersion(5);
        }

        if (version < 6)
        {
            // Журнал решений по появлениям напоминаний: ключ — стикер и номер появления.
            Execute("""
                CREATE TABLE reminder_log (
                    sticker_id TEXT    NOT NULL,
                    occurrence INTEGER NOT NULL,
                    outcome    INTEGER NOT NULL,
                    decided_at INTEGER NOT NULL,
                    PRIMARY KEY (sticker_id, occurrence)
                ) STRICT;

                CREATE INDEX ix_reminder_log_occurrence ON reminder_log (occurrence);
                """);
            SetUserVersion(6);
        }

        // Re-read after migrating, so a file from a newer app version (above 6) is refused rather
        // than used with an unknown schema.
        if (QueryUserVersion() != CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"База имеет версию схемы {QueryUserVersion()}, приложение ожидает {CurrentSchemaVersion}.");
    }

    private int QueryUserVersion()
    {
        using var command = CreateCommand("PRAGMA user_version;");
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private int QueryAutoVacuum()
    {
        using var command = CreateCommand("PRAGMA auto_vacuum;");
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private void SetUserVersion(int version) => Execute($"PRAGMA user_version = {version};");

    private void Execute(string sql)
    {
        using var command = CreateCommand(sql);
        command.ExecuteNonQuery();
    }
}
