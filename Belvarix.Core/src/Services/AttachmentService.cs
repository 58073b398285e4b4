using Belvarix.Core.Model;
using Belvarix.Core.Services.Export;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Services;

/// <summary>
/// Картинки, которые прикрепили к карточке. Тяжёлые данные лежат отдельно от метаданных,
/// поэтому списки и каталог читают только лёгкую сторону, а картинка подгружается по требованию.
/// </summary>
public sealed class AttachmentService
{
    /// <summary>
    /// Сколько живёт след удалённой записки.
    /// </summary>
    /// <remarks>
    /// Пока след моложе этого срока, вложения записки при загрузке не трогаются; после него
    /// они удаляются вместе с тяжёлыми данными.
    /// </remarks>
    public static readonly TimeSpan OrphanKeep = TimeSpan.FromDays(1);

    /// <summary>
    /// Upper limit for the body of one attachment, 52,428,800 bytes (50 × 1024 × 1024); Add rejects
    /// anything longer, so an array of exactly this length still passes.
    /// </summary>
    private const long MaxDataBytes = AttachmentLimits.CeilingBytes;

    IAttachmentStore _store;
    private readonly TimeProvider _time;
    private readonly Dictionary<Guid, AttachmentInfo> _live = [];
    // Отложенное удаление: картинка ещё не ушла на сервер, её можно вернуть.
    private readonly Dictionary<Guid, AttachmentInfo> _pending = [];

    public AttachmentService(IAttachmentStore store, TimeProvider? timeProvider = null)
    {
        _store = store;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Изменились вложения записки — список, каталог и чипы в карточке нужно перерисовать.</summary>
    public event Action<Guid>? Changed;

    /// <summary>
    /// Появление, удаление или возврат картинки человеком. <see cref="ApplyRemote(AttachmentInfo)"/>
    /// и <see cref="Load"/> это событие не поднимают.
    /// </summary>
    public event Action<Guid>? LocalChanged;

    /// <summary>Поднимает вложения базы в память. Повторный вызов разбирает ту базу заново.</summary>
    /// <param name="stickerTombstones">
    /// След записок, которые уже удалили, со временем удаления. Вложения записок, чей след
    /// старше <see cref="OrphanKeep"/>, удаляются.
    /// </param>
    public void Load(IReadOnlyList<(Guid, DateTimeOffset)> stickerTombstones)
    {
        // Both maps are cleared first, so a repeated call rebuilds memory from the store alone and
        // anything deferred earlier is forgotten here.
        _live.Clear();
        _pending.Clear();

        // One timestamp for the whole pass: tombstone ages are measured from it and orphaned
        // attachments are stamped with it.
        var now = _time.GetUtcNow();

        // Записки, удалённые дольше OrphanKeep назад: их вложения больше не нужны.
        var gone = stickerTombstones
            .Where(tombstone => now - tombstone.Item2 > OrphanKeep)
            .Select(tombstone => tombstone.Item1)
            .ToHashSet();

        foreach (var stored in _store.LoadAll())
        {
            var info = stored.Info;

            // Картинка записки, которой больше нет: удаляется вместе с данными.
            if (!stored.Deleted && gone.Contains(info.StickerId))
            {
                // Marking precedes the purge so that a record without data is still known as
                // deleted.
                _store.MarkDeleted(info.Id, now);
                _store.Purge(info.Id);
                continue;
            }

            // У удалённого вложения остались тяжёлые данные — убрать их.
            if (stored.Deleted)
            {
                // A deleted record that has already lost its data is skipped without another call
                // to the store.
                if (stored.HasData)
                    _store.Purge(info.Id);
                continue;
            }

            // Only attachments that are neither deleted nor orphaned come into memory; deferred
            // deletes from a previous run are not restored here.
            _live[info.Id] = info;
        }
    }

    /// <summary>Живые вложения записки по времени создания.</summary>
    /// <remarks>
    /// Отложенные вложения в список не входят.
    /// </remarks>
    public IReadOnlyList<AttachmentInfo> For(Guid stickerId) =>
        [.. _live.Values
            .Where(info => info.StickerId == stickerId)
            .OrderBy(info => info.CreatedAt)
            .ThenBy(info => info.Id)];

    /// <summary>Сколько вложений у записки — для счётчика на карточке, не собирая список целиком.</summary>
    public int Count(Guid stickerId) => _live.Values.Count(info => info.StickerId == stickerId);

    /// <summary>Описатель вложения по его идентификатору; <see langword="null"/> — вложения нет.</summary>
    public AttachmentInfo? Find(Guid id) => _live.GetValueOrDefault(id);

    /// <summary>
    /// Все живые вложения, сгруппированные по запискам и упорядоченные по времени создания.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<AttachmentInfo>> Snapshot() =>
        _live.Values
            .GroupBy(info => info.StickerId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<AttachmentInfo>)[.. group
                    .OrderBy(info => info.CreatedAt)
                    .ThenBy(info => info.Id)]);

    /// <summary>
    /// Добавляет картинку и возвращает её описатель.
    /// </summary>
    /// <param name="stickerId">Владелец вложения — записка, к которой его прикрепили.</param>
    /// <param name="name">Имя, под которым вложение показывается.</param>
    /// <param name="mime">Тип содержимого.</param>
    /// <param name="data">Сами байты; больше лимита не принимаются.</param>
    /// <param name="thumbnail">
    /// Уже готовая миниатюра: сервис её не создаёт.
    /// </param>
    /// <param name="width">Ширина в точках, как её передал вызывающий; по файлу сервис её не выводит.</param>
    /// <param name="height">Высота в точках, как её передал вызывающий.</param>
    /// <param name="id">
    /// Идентификатор записи; без него создаётся новый.
    /// </param>
    /// <param name="createdAt">Время создания; без него — текущее.</param>
    public AttachmentInfo Add(Guid stickerId, string name, string mime, byte[] data, byte[]? thumbnail, int? width = null, int? height = null, Guid? id = null, DateTimeOffset? createdAt = null)
    {
        // The check runs before anything is written, so an oversized array leaves the store and
        // both maps untouched.
        if (data.Length > MaxDataBytes)
            throw new ArgumentException(
                $"Вложение больше {MaxDataBytes} байт.", nameof(data));

        var now = _time.GetUtcNow();
        var info = new AttachmentInfo(
            id ?? Guid.NewGuid(), stickerId, name, mime, data.LongLength, width, height,
            createdAt ?? now, now);

        // The store is written before the maps, so if Save throws, memory does not list an
        // attachment that the store lacks.
        _store.Save(info, data, thumbnail);

        // Passing the id of a deferred deletion brings the attachment back as live rather than
        // keeping two copies in memory.
        _pending.Remove(info.Id);
        _live[info.Id] = info;

        Changed?.Invoke(stickerId);
        LocalChanged?.Invoke(stickerId);

        return info;
    }

    /// <summary>Все вложения базы вместе со служебной стороной, включая удалённые.</summary>
    public IReadOnlyList<StoredAttachment> All() => _store.LoadAll();

    /// <summary>Есть ли у вложения локальные байты.</summary>
    public bool HasData(Guid id) => _store.HasData(id);

    /// <summary>
    /// Вложение с другого устройства: метаданные пишутся сразу, тяжёлое тело может прийти
    /// позже.
    /// </summary>
    public void ApplyRemote(AttachmentInfo info)
    {
        // Миниатюра не пришла: сохраняется та, что уже лежит в базе, иначе запись метаданных
        // затёрла бы её.
        ApplyRemote(info, _store.ReadThumbnail(info.Id));
    }

    /// <summary>Появилась свежая версия вложения — метаданные и миниатюра.</summary>
    public void ApplyRemote(AttachmentInfo info, byte[]? thumbnail)
    {
        // The store comes first; if SaveMeta throws, memory and events stay as they were.
        _store.SaveMeta(info, thumbnail);

        // Fresh remote metadata wins over a local deferred deletion: the record comes back as live
        // without Restore. LocalChanged is not raised, so the change is not treated as a person's
        // action.
        _pending.Remove(info.Id);
        _live[info.Id] = info;

        Changed?.Invoke(info.StickerId);
    }

    /// <summary>Байты пришли отдельно от метаданных — записать, не меняя остального.</summary>
    /// <param name="id">Вложение, байты которого дозагрузились.</param>
    /// <param name="data">Сами байты в том виде, в каком их отдал сервер.</param>
    public void ApplyData(Guid id, byte[] data)
    {
        // Bytes are written even for an id that is not in _live; the event fires only when the
        // owning note is known.
        _store.SaveData(id, data);

        // Чип обновляет свой признак наличия байтов по этому событию.
        if (_live.TryGetValue(id, out var info))
            Changed?.Invoke(info.StickerId);
    }

    /// <summary>
    /// Удаление с другого устройства: вложение помечается удалённым и сразу убирается
    /// вместе с данными, без возможности вернуть.
    /// </summary>
    /// <param name="id">Удаляемое вложение.</param>
    /// <param name="at">Когда вложение удалили.</param>
    public void ApplyRemoteDelete(Guid id, DateTimeOffset at)
    {
        // The owner is taken from either map before removal; this is the only way to learn which
        // note to notify.
        AttachmentInfo? info =
            _live.TryGetValue(id, out var live) ? live : _pending.GetValueOrDefault(id);

        _live.Remove(id);
        _pending.Remove(id);

        // Unlike Delete, the remote time is stored, not the local clock, and there is nothing left
        // to restore.
        _store.MarkDeleted(id, at);
        _store.Purge(id);

        if (info is not null)
            Changed?.Invoke(info.StickerId);
    }

    /// <summary>
    /// Удаление человеком: вложение помечается удалённым и откладывается — до <see cref="Purge"/>
    /// его можно вернуть через <see cref="Restore"/>.
    /// </summary>
    public void Delete(Guid id)
    {
        // Только живое вложение: отложенное и неизвестное не трогаются.
        if (!_live.Remove(id, out var info))
            return;

        // The record stays in the store marked deleted, with its data kept, until Purge; Load
        // purges its data on the next start.
        _store.MarkDeleted(id, _time.GetUtcNow());
        _pending[id] = info;

        Changed?.Invoke(info.StickerId);
        LocalChanged?.Invoke(info.StickerId);
    }

    /// <summary>
    /// Возвращает отложенное удаление.
    /// </summary>
    public void Restore(Guid id)
    {
        if (!_pending.Remove(id, out var info))
            return;

        var now = _time.GetUtcNow();
        // The restore time is also written into UpdatedAt in memory, so the live copy matches the
        // store.
        _store.Restore(id, now);

        _live[id] = info with { UpdatedAt = now };

        Changed?.Invoke(info.StickerId);
        LocalChanged?.Invoke(info.StickerId);
    }

    /// <summary>
    /// Финализация отложенного удаления: вернуть запись больше нельзя.
    /// </summary>
    public void Purge(Guid id)
    {
        // Только отложенные вложения: живые не трогаются.
        if (_pending.Remove(id))
            _store.Purge(id);
    }

    /// <summary>Сами байты вложения.</summary>
    /// <returns><see langword="null"/>, когда байтов нет: вложение ещё не докачано.</returns>
    public byte[]? ReadData(Guid id) => _store.ReadData(id);

    /// <summary>
    /// Источник вложений для экспорта: метаданные из <see cref="Snapshot"/> и чтение байтов
    /// из хранилища.
    /// </summary>
    public IAttachmentSource ExportSource() => new AttachmentSnapshot(Snapshot(), _store.ReadData);

    /// <summary>Миниатюра вложения; <see langword="null"/>, когда её нет.</summary>
    public byte[]? ReadThumbnail(Guid id) => _store.ReadThumbnail(id);
}
