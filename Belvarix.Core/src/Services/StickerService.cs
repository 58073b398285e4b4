using System;
using System.Collections.Generic;
using System.Linq;

using Belvarix.Core.Model;
using Belvarix.Core.Services.Export;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Services;

/// <summary>
/// Менеджер стикеров: держит все стикеры в памяти и сразу сохраняет каждое изменение
/// в хранилище. Доски — фильтры по тегу, страницы — по номеру страницы. Удаления
/// оставляют надгробие.
/// </summary>
public sealed class StickerService(IStickerStore store, TimeProvider? timeProvider = null)
{
    /// <summary>
    /// Gap between neighbouring orders when a sticker is appended or prepended. With 1024 an order
    /// can be halved about ten times before the step falls below 1, so there is room for repeated
    /// midpoint inserts.
    /// </summary>
    private const double OrderStep = 1024.0;
    /// <summary>
    /// When two neighbours are closer than this, midpoint insertion gives up and the whole list is
    /// renumbered, because repeated halving would soon produce equal doubles.
    /// </summary>
    private const double MinOrderGap = 1e-6;

    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    private readonly Dictionary<Guid, Sticker> _stickers = [];

    public event EventHandler<Sticker>? Created;
    public event EventHandler<Sticker>? Updated;
    /// <summary>Стикер удалён.</summary>
    public event EventHandler<Guid>? Removed;
    /// <summary>Поменялся только порядок — одно событие вместо Updated на каждый
    /// сдвинутый стикер.</summary>
    public event EventHandler? Reordered;

    /// <summary>Загружает все стикеры в память; при необходимости однократно
    /// переразмечает порядок и проставляет недостающие даты создания.</summary>
    public void Load()
    {
        _stickers.Clear();
        foreach (Sticker sticker in store.LoadAll())
            _stickers[sticker.Id] = sticker;

        // Migration must run before Created is filled in, because it orders by UpdatedAt and
        // FillCreatedIfMissing leaves UpdatedAt unchanged, so either order works, but both read
        // the freshly loaded dictionary and must follow the Clear above.
        MigrateOrdersIfNeeded();
        FillCreatedIfMissing();
    }

    /// <summary>Все стикеры по порядку (Order), при равенстве — с более свежей правкой
    /// первыми. Порядок для телефона — <see cref="PhoneSnapshot"/>.</summary>
    public IReadOnlyList<Sticker> Snapshot()
    {
        var all = new List<Sticker>();
        all.AddRange(_stickers.Values.OrderBy(s => s.Payload.Order).ThenByDescending(s => s.UpdatedAt));
        return all;
    }

    /// <summary>Порядок для телефона: сначала по признаку ручной раскладки, затем
    /// неразложенные — по дате создания (новые первыми), разложенные — по ручному
    /// порядку; при равенстве — более свежая правка первой.</summary>
    public IReadOnlyList<Sticker> PhoneSnapshot()
    {
        var all = new List<Sticker>();
        // Stickers without PhoneOrder map to key 0, so they come before the manually placed ones,
        // as LayOutLoosePhoneOrder expects. The second key collapses placed stickers to MinValue so
        // that only unplaced ones are ranked by creation date.
        all.AddRange(_stickers.Values.OrderBy(
            s => s.Payload.PhoneOrder.HasValue ? 1 : 0).ThenByDescending(          // неразложенные — первыми
            s => s.Payload.PhoneOrder.HasValue
                ? DateTimeOffset.MinValue
                : s.Payload.Created ?? s.UpdatedAt)
                .ThenBy(s => s.Payload.PhoneOrder ?? 0)                             // ручной порядок
                .ThenByDescending(s => s.UpdatedAt));
        return all;
    }

    /// <summary>Стикеры одной страницы в порядке <see cref="Snapshot"/>.</summary>
    public IReadOnlyList<Sticker> Page(int page)
    {
        var sheets = new List<Sticker>();
        sheets.AddRange(Snapshot().Where(sticker => sticker.Payload.Page == page));
        return sheets;
    }

    /// <summary>Последняя страница (0, если стикеров нет).</summary>
    public int LastPage() => _stickers.Count == 0
        ? 0
        : _stickers.Values.Max(s => s.Payload.Page);

    /// <summary>Все используемые теги без повторов (без учёта регистра), по алфавиту.</summary>
    public IReadOnlyList<string> Tags()
    {
        var tags = new List<string>();
        tags.AddRange(_stickers.Values.SelectMany(sticker => sticker.Payload.Tags).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(tag => tag, StringComparer.CurrentCultureIgnoreCase));
        return tags;
    }

    /// <summary>Надгробия удалений из хранилища.</summary>
    public IReadOnlyList<(Guid Id, DateTimeOffset DeletedAt)> Tombstones() => store.LoadTombstones();

    public Sticker? Find(Guid id) => _stickers.GetValueOrDefault(id);

    /// <summary>Создать стикер: он встаёт первым на своей странице.</summary>
    public Sticker Create(StickerColor color = StickerColor.Yellow, int page = 0, IReadOnlyList<string>? tags = null)
    {
        var onPage = _stickers.Values.Where(s => s.Payload.Page == page).ToList();
        // The new sticker gets the page minimum minus one step, so it sorts first. On an empty
        // page it gets -1024.
        double order = onPage.Count == 0 ? 0 : onPage.Min(s => s.Payload.Order);

        var now = _time.GetUtcNow();
        var sticker = new Sticker(
            Guid.NewGuid(),
            now,
            false,
            new StickerPayload { Created = WholeSeconds(now), Color = color, Order = order - OrderStep, Page = page, Tags = tags ?? [] });

        _stickers[sticker.Id] = sticker;
        store.Save(sticker);
        Created?.Invoke(this, sticker);
        return sticker;
    }

    /// <summary>Создать стикер с телефона: он встаёт последним на последней странице.</summary>
    public Sticker CreateForPhone(StickerColor color = StickerColor.Yellow, IReadOnlyList<string>? tags = null)
    {
        int page = LastPage();
        var onPage = _stickers.Values.Where(s => s.Payload.Page == page).ToList();
        // An empty page starts from -1024 so that after adding a step the first sticker lands at
        // 0.
        double order = onPage.Count == 0 ? -OrderStep : onPage.Max(s => s.Payload.Order);

        var now = _time.GetUtcNow();
        var sticker = new Sticker(
            Guid.NewGuid(),
            now,
            false,
            new StickerPayload { Created = WholeSeconds(now), Color = color, Order = order + OrderStep, Page = page, Tags = tags ?? [] });

        _stickers[sticker.Id] = sticker;
        store.Save(sticker);
        Created?.Invoke(this, sticker);
        return sticker;
    }

    /// <summary>Поставить стикер в телефонном порядке между двумя соседями
    /// (null — край). Перед этим ещё не разложенные стикеры получают PhoneOrder —
    /// см. <see cref="PhoneSnapshot"/>.</summary>
    public void MovePhone(Guid id, Guid? above, Guid? below)
    {
        if (!_stickers.ContainsKey(id)) return;

        // Every unplaced sticker must have a PhoneOrder before the neighbours' orders are read.
        // Otherwise a neighbour without one would count as an edge.
        bool relaid = LayOutLoosePhoneOrder();

        // "above" in the list has the smaller PhoneOrder, and that value becomes the lower bound
        // of the gap.
        double? lowerOrder = above is Guid a && _stickers.TryGetValue(a, out var up) ? up.Payload.PhoneOrder : null;
        double? upperOrder = below is Guid b && _stickers.TryGetValue(b, out var down) ? down.Payload.PhoneOrder : null;

        // Near-equal neighbours leave no room for a midpoint, so every sticker is renumbered 0,
        // 1024, 2048… with the moved one in between.
        if (lowerOrder is double lower && upperOrder is double upper && Math.Abs(upper - lower) < MinOrderGap)
        {
            RenumberPhoneAround(id, above, below);
            return;
        }

        double target = lowerOrder is null
            ? (upperOrder is null ? 0 : upperOrder.Value - OrderStep)     // до всех разложенных
            : upperOrder is null
                ? lowerOrder.Value + OrderStep
                : (lowerOrder.Value + upperOrder.Value) / 2;              // посередине

        var current = _stickers[id];
        // Exact double comparison is fine here because an unchanged position recomputes the same
        // midpoint or edge value.
        if (current.Payload.PhoneOrder == target)
        {
            // место не изменилось — записывать нечего, но раскладка могла поменять порядок
            if (relaid) Reordered?.Invoke(this, EventArgs.Empty);
            return;
        }

        var moved = current with { Payload = current.Payload with { PhoneOrder = target }, UpdatedAt = _time.GetUtcNow() };
        _stickers[id] = moved;
        store.Save(moved);

        // After relayout many stickers changed, so a single Reordered stands in for the Updated
        // event of this sticker.
        if (relaid) Reordered?.Invoke(this, EventArgs.Empty);
        else Updated?.Invoke(this, moved);
    }

    /// <summary>Обновить стикер, только если содержимое действительно изменилось.</summary>
    public Sticker Update(Guid id, StickerPayload payload)
    {
        if (!_stickers.TryGetValue(id, out var current))
            throw new InvalidOperationException($"Стикер {id} не найден.");

        // Relies on record value equality of the payload. An identical payload does not change
        // UpdatedAt, does not save and raises no event.
        if (current.Payload == payload) return current;

        var updated = current with { Payload = payload, UpdatedAt = _time.GetUtcNow() };
        _stickers[id] = updated;
        store.Save(updated);
        Updated?.Invoke(this, updated);
        return updated;
    }

    /// <summary>Передвинуть стикер между двумя соседями (above/below, null — край).
    /// Страница берётся у верхнего соседа, иначе у нижнего, иначе остаётся прежней.</summary>
    public void Move(Guid id, Guid? above, Guid? below)
    {
        if (!_stickers.TryGetValue(id, out var current)) return;

        double? aboveOrder = above is Guid a && _stickers.TryGetValue(a, out var up) ? up.Payload.Order : null;
        double? belowOrder = below is Guid b && _stickers.TryGetValue(b, out var down) ? down.Payload.Order : null;

        // The order is computed before the gap check, but it is discarded when renumbering takes
        // over below.
        double order = aboveOrder is null
            ? (belowOrder is null ? 0 : belowOrder.Value - OrderStep)
            : belowOrder is null
                ? aboveOrder.Value + OrderStep
                : (aboveOrder.Value + belowOrder.Value) / 2;

        // Renumbering bypasses Update and does not change the page, so when neighbours are on
        // another page the sticker keeps its own page.
        if (aboveOrder is double va && belowOrder is double vb && Math.Abs(vb - va) < MinOrderGap)
        {
            RenumberAround(current.Id, above, below);
            return;
        }

        int page = above is Guid a2 && _stickers.TryGetValue(a2, out var aboveSticker)
            ? aboveSticker.Payload.Page
            : below is Guid b2 && _stickers.TryGetValue(b2, out var belowSticker)
                ? belowSticker.Payload.Page
                : current.Payload.Page;

        Update(id, current.Payload with { Order = order, Page = page });
    }

    /// <summary>Перенести стикер на другую страницу: он становится на ней последним.</summary>
    public void MoveToPage(Guid id, int page)
    {
        if (!_stickers.TryGetValue(id, out var current)) return;
        if (current.Payload.Page == page) return;

        var onPage = _stickers.Values.Where(s => s.Payload.Page == page).ToList();
        // An empty target page gives order 1024, the same gap as on a non-empty page.
        double order = onPage.Count == 0 ? 0 : onPage.Max(s => s.Payload.Order);

        Update(id, current.Payload with { Page = page, Order = order + OrderStep });
    }

    /// <summary>Удалить стикер из памяти и записать надгробие.</summary>
    public void Delete(Guid id)
    {
        // Only the tombstone is saved. The sticker record itself is not removed from the store
        // here.
        if (!_stickers.Remove(id)) return;

        store.SaveTombstone(id, _time.GetUtcNow());
        Removed?.Invoke(this, id);
    }

    /// <summary>Вернуть стикер («отменить удаление»): снимает пометку удаления,
    /// сохраняет прежнее содержимое и обновляет время правки.</summary>
    public Sticker Restore(Sticker sticker)
    {
        // UpdatedAt is refreshed so that the restored version is newer than the tombstone that was
        // written at deletion.
        var reborn = sticker with { Deleted = false, UpdatedAt = _time.GetUtcNow() };

        _stickers[reborn.Id] = reborn;
        store.Save(reborn);
        Created?.Invoke(this, reborn);
        return reborn;
    }

    /// <summary>
    /// Принять содержимое стикера: существующий обновляется через <see cref="Update"/>,
    /// отсутствующий создаётся заново.
    /// </summary>
    public (Sticker Sticker, bool WasCreated) Put(Guid id, StickerPayload payload)
    {
        return _stickers.ContainsKey(id)
            ? (Update(id, payload), false)
            : (Restore(new Sticker(id, _time.GetUtcNow(), false, payload)), true);
    }

    /// <summary>
    /// Принять пришедшую извне версию стикера целиком, как есть, без обновления
    /// времени правки.
    /// </summary>
    public Sticker ApplyRemote(Sticker sticker)
    {
        bool existed = _stickers.ContainsKey(sticker.Id);
        _stickers[sticker.Id] = sticker;
        store.Save(sticker);

        if (existed) Updated?.Invoke(this, sticker);
        else Created?.Invoke(this, sticker);
        return sticker;
    }

    /// <summary>
    /// Применить пришедшее извне удаление. Надгробие пишется всегда, даже если
    /// стикера здесь не было.
    /// </summary>
    public void ApplyRemoteDelete(Guid id, DateTimeOffset deletedAt)
    {
        bool had = _stickers.Remove(id);
        // The tombstone is written even for an unknown id, so a remote deletion that arrives
        // before the sticker itself is still kept.
        store.SaveTombstone(id, deletedAt);
        if (had) Removed?.Invoke(this, id);
    }

    /// <summary>
    /// Reads an export folder back in. A note whose id is unknown here is added, one whose file
    /// is newer than the sticker replaces it, the rest are left alone; a file that cannot be read
    /// or parsed is skipped. A note without an id gets one written into its file, so the next
    /// import and export know it as the same sticker. The files an added or replacing note lists
    /// come in as its attachments, each under its own id and time unless that id is already here;
    /// <paramref name="prepare"/> gives an image its thumbnail and size.
    /// </summary>
    public ImportResult Import(FolderExportSource source, AttachmentService? attachments = null,
        Func<string, byte[], (byte[]? Thumbnail, int? Width, int? Height)>? prepare = null)
    {
        int added = 0, updated = 0, unchanged = 0, skipped = 0;
        foreach (var note in source.Notes())
        {
            string text;
            try
            {
                text = source.Read(note);
            }
            catch (IOException)
            {
                skipped++;
                continue;
            }
            var parsed = StickerMarkdown.TryParse(text, Path.GetFileNameWithoutExtension(note.Path));
            if (parsed is null)
            {
                skipped++;
                continue;
            }

            // A file without an updated field is as new as its own time.
            var changed = parsed.Updated ?? note.Modified;
            var current = parsed.Id is { } known ? Find(known) : null;
            // Compared to the millisecond, the precision the store keeps, so a file written before a
            // restart is not taken as newer than the same sticker read back.
            var decision = current is null
                ? ImportDecision.Add
                : changed.ToUnixTimeMilliseconds() > current.UpdatedAt.ToUnixTimeMilliseconds()
                    ? ImportDecision.Update
                    : ImportDecision.Unchanged;
            if (decision == ImportDecision.Unchanged)
            {
                unchanged++;
                continue;
            }

            var id = parsed.Id ?? Guid.NewGuid();
            if (parsed.Id is null)
                source.Rewrite(note, StickerMarkdown.WithId(text, id));

            // What the file does not carry is kept from the sticker here; a new one without a
            // position goes last on the last page.
            var payload = parsed.Payload with
            {
                Created = parsed.Payload.Created ?? current?.Payload.Created ?? WholeSeconds(changed),
                PhoneOrder = current?.Payload.PhoneOrder,
                ReminderDoneThrough = current?.Payload.ReminderDoneThrough,
            };
            if (!parsed.Layout)
            {
                payload = current is not null
                    ? payload with { Page = current.Payload.Page, Order = current.Payload.Order }
                    : payload with { Page = LastPage(), Order = LastOrder(LastPage()) + OrderStep };
            }

            ApplyRemote(new Sticker(id, changed, false, payload));
            foreach (var listed in parsed.AttachmentList)
            {
                // One already here is left alone; a file missing from the folder is skipped.
                if (attachments is null || attachments.Find(listed.Id) is not null || source.Attachment(listed) is not { } file)
                    continue;
                var (thumbnail, width, height) = prepare?.Invoke(listed.Name, file.Data) ?? default;
                attachments.Add(id, listed.Name, AttachmentMime.Of(listed.Name), file.Data, thumbnail, width, height, listed.Id, file.Modified);
            }
            if (decision == ImportDecision.Add) added++;
            else updated++;
        }
        return new ImportResult(ImportOutcome.Done, added, updated, unchanged, skipped);
    }

    /// <summary>The highest order on a page, or minus one step when the page is empty.</summary>
    private double LastOrder(int page)
    {
        var onPage = _stickers.Values.Where(s => s.Payload.Page == page).ToList();
        return onPage.Count == 0 ? -OrderStep : onPage.Max(s => s.Payload.Order);
    }

    /// <summary>Если у всех стикеров (двух и более) одинаковый Order, раздать порядок
    /// по последней правке: более свежие — первыми.</summary>
    private void MigrateOrdersIfNeeded()
    {
        // Runs only when every order coincides, for example all 0 in old data. Example: three
        // stickers become 0, 1024, 2048, newest edit first.
        if (_stickers.Count < 2 || _stickers.Values.Select(s => s.Payload.Order).Distinct().Count() > 1)
            return;

        int i = 0;
        foreach (var sticker in _stickers.Values.OrderByDescending(s => s.UpdatedAt).ToList())
        {
            var fixedSticker = sticker with { Payload = sticker.Payload with { Order = i++ * OrderStep } };
            _stickers[fixedSticker.Id] = fixedSticker;
            store.Save(fixedSticker);
        }
    }

    /// <summary>Стикерам без даты создания проставляет её по времени последней правки
    /// (с точностью до секунды) и сразу сохраняет.</summary>
    private void FillCreatedIfMissing()
    {
        foreach (var sticker in _stickers.Values.Where(s => s.Payload.Created is null).ToList())
        {
            var withCreated = sticker with
            {
                Payload = sticker.Payload with { Created = WholeSeconds(sticker.UpdatedAt) },
            };
            _stickers[withCreated.Id] = withCreated;
            store.Save(withCreated);
        }
    }

    /// <summary>Момент в UTC, усечённый вниз до целых секунд.</summary>
    internal static DateTimeOffset WholeSeconds(DateTimeOffset moment) =>
        new(moment.UtcTicks - moment.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);

    /// <summary>Ещё не разложенные стикеры, идущие первыми в <see cref="PhoneSnapshot"/>,
    /// получают PhoneOrder перед всеми уже разложенными, в том же порядке. Возвращает,
    /// было ли что раскладывать.</summary>
    private bool LayOutLoosePhoneOrder()
    {
        // Unplaced stickers always come first in PhoneSnapshot, so TakeWhile collects exactly all
        // of them, newest first.
        var fresh = PhoneSnapshot().TakeWhile(s => !s.Payload.PhoneOrder.HasValue).ToList();
        if (fresh.Count == 0) return false;

        var placed = _stickers.Values.Where(s => s.Payload.PhoneOrder.HasValue).ToList();
        double lowest = placed.Count == 0 ? 0 : placed.Min(s => s.Payload.PhoneOrder!.Value);
        var now = _time.GetUtcNow();
        for (int i = 0; i < fresh.Count; i++)
        {
            var orderly = fresh[i] with
            {
                Payload = fresh[i].Payload with { PhoneOrder = lowest - (fresh.Count - i) * OrderStep },
                UpdatedAt = now,
            };
            _stickers[orderly.Id] = orderly;
            store.Save(orderly);
        }
        return true;
    }

    private void RenumberPhoneAround(Guid id, Guid? above, Guid? below)
    {
        var ids = PhoneSnapshot().Select(s => s.Id).ToList();
        ids.Remove(id);

        // Insertion relies on the below neighbour first. A missing id gives IndexOf -1, and Clamp
        // then places the sticker at the start.
        int position = below is Guid b
            ? ids.IndexOf(b)
            : above is Guid a
                ? ids.IndexOf(a) + 1
                : 0;

        ids.Insert(Math.Clamp(position, 0, ids.Count), id);
        for (int i = 0; i < ids.Count; i++)
        {
            var sticker = _stickers[ids[i]];
            double order = i * OrderStep;
            if (sticker.Payload.PhoneOrder == order) continue;
            var reordered = sticker with { Payload = sticker.Payload with { PhoneOrder = order }, UpdatedAt = _time.GetUtcNow() };
            _stickers[reordered.Id] = reordered;
            store.Save(reordered);
        }
        Reordered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Перенумеровать все стикеры равным шагом, поставив перемещённый
    /// между соседями — когда зазор между ними слишком мал.</summary>
    private void RenumberAround(Guid id, Guid? above, Guid? below)
    {
        var ids = Snapshot().Select(s => s.Id).ToList();
        ids.Remove(id);

        int position = below is Guid b
            ? ids.IndexOf(b)
            : above is Guid a
                ? ids.IndexOf(a) + 1
                : 0;

        ids.Insert(Math.Clamp(position, 0, ids.Count), id);
        for (int i = 0; i < ids.Count; i++)
        {
            var sticker = _stickers[ids[i]];
            double order = i * OrderStep;
            // Stickers already at their slot are not saved again and their UpdatedAt is kept.
            if (Math.Abs(sticker.Payload.Order - order) < double.Epsilon) continue;
            var withOrder = sticker with { Payload = sticker.Payload with { Order = order }, UpdatedAt = _time.GetUtcNow() };
            _stickers[withOrder.Id] = withOrder;
            store.Save(withOrder);
        }
        Reordered?.Invoke(this, EventArgs.Empty);
    }
}
