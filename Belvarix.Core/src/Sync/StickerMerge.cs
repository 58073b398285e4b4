using Belvarix.Core.Model;

namespace Belvarix.Core.Sync;

/// <summary>Слияние двух версий одного стикера, подобранных по id. Last-write-wins
/// целиком отбрасывал бы правку другого устройства, даже когда поля не пересекались
/// (Mac убрал поле «Действия» из листа, телефон поправил текст) — слияние по полям
/// делает результат одинаковым на обеих сторонах. Общая опорная версия по полям —
/// единственное, чем Belvarix «умнее» LWW: чьё время свежее, узнаётся и без неё,
/// а вот какая сторона поле вообще меняла, решается только опорной.
/// Цвет, порядок и страница сливаются так же, как заголовок и текст, но конфликта
/// не дают; создан — момент, когда стикер впервые собрали, и берётся локальный,
/// если он есть; «выполнено» у повторяющегося стикера только растёт, так что
/// «самое позднее из двух» и есть верный итог.</summary>
public static class StickerMerge
{
    public static MergeResult Merge(StickerPayload? based, StickerPayload local, DateTimeOffset localUpdated, StickerPayload remote, DateTimeOffset remoteUpdated)
    {
        // This is record equality. Tags is a list, so it is compared by reference here, and two
        // equal but separate tag lists do not take this shortcut.
        if (local == remote)
            return new MergeResult(remote, Conflicted: false, null);
        // Equal timestamps count as a remote win, so a tie is resolved toward remote in every Pick
        // call and in the choice of copy.
        var localWins = localUpdated > remoteUpdated;
        // Без общей опорной версии (новый id на одной из сторон) опорной считается
        // более старая сторона, так что по каждому полю берётся свежая; расхождение
        // заголовка или текста при этом всё равно считается конфликтом.
        var conflictBased = based ?? (localWins ? remote : local);
        var hasBased = based is not null;
        // With a base, a conflict needs both sides to have changed the field and to still differ.
        // Both editing the title to the same value is not a conflict.
        var conflicted = hasBased
            ? (Changed(based!.Title, local.Title, remote.Title) && local.Title != remote.Title)
                || (Changed(based.Text, local.Text, remote.Text) && local.Text != remote.Text)
            : local.Title != remote.Title || local.Text != remote.Text;
        var merged = new StickerPayload
        {
            Title = Pick(conflictBased.Title, local.Title, remote.Title, localWins),
            Text = Pick(conflictBased.Text, local.Text, remote.Text, localWins),
            Color = Pick(conflictBased.Color, local.Color, remote.Color, localWins),
            Order = Pick(conflictBased.Order, local.Order, remote.Order, localWins),
            Page = Pick(conflictBased.Page, local.Page, remote.Page, localWins),
            PhoneOrder = remote.PhoneOrder is null ? local.PhoneOrder
                : Pick(conflictBased.PhoneOrder, local.PhoneOrder, remote.PhoneOrder, localWins),
            Tags = PickTags(conflictBased.Tags, local.Tags, remote.Tags, localWins),
            Reminder = Pick(conflictBased.Reminder, local.Reminder, remote.Reminder, localWins),
            Created = local.Created ?? remote.Created,
            ReminderDoneThrough = Latest(local.ReminderDoneThrough, remote.ReminderDoneThrough),
        };
        // При конфликте в merged остаётся значение более свежей стороны, а копия
        // берётся у той, что проиграла.
        return new MergeResult(merged, conflicted, conflicted ? (localWins ? remote : local) : null);
    }

    /// <summary>Если в присланной версии нет отметки phoneOrder, а в локальной она
    /// есть, отметка сохраняется: иначе повторная запись уедет без неё и обнулит
    /// отметку на другом устройстве.</summary>
    public static StickerPayload KeepPhoneOrder(StickerPayload? local, StickerPayload remote) =>
        remote.PhoneOrder is null && local?.PhoneOrder is { } stamp
            ? remote with { PhoneOrder = stamp }
            : remote;

    /// <summary>Трёхстороннее слияние поля: совпавшие стороны дают общее значение;
    /// если одна сторона не меняла поле относительно опорной, берётся другая;
    /// если обе изменили по-разному — значение более свежей.</summary>
    private static T Pick<T>(T based, T local, T remote, bool localWins) =>
        Equals(local, remote) ? local :
        Equals(local, based) ? remote :
        Equals(remote, based) ? local :
        localWins ? local : remote;

    /// <summary>То же, что <c>Pick</c>, для списка тегов: списки сравниваются
    /// поэлементно и с учётом порядка, а не по ссылке.</summary>
    private static IReadOnlyList<string> PickTags(IReadOnlyList<string> based, IReadOnlyList<string> local, IReadOnlyList<string> remote, bool localWins)
    {
        // The branch order matters: sides that agree win first, and otherwise the side that left
        // the field unchanged from the base gives way to the other.
        if (local.SequenceEqual(remote))
            return local;
        if (local.SequenceEqual(based))
            return remote;
        if (remote.SequenceEqual(based))
            return local;
        return localWins ? local : remote;
    }

    /// <summary>Поле изменили обе стороны относительно опорной версии.</summary>
    private static bool Changed<T>(T based, T local, T remote) =>
        !Equals(local, based) && !Equals(remote, based);

    /// <summary>Самая поздняя из двух отметок «выполнено за срабатывание». Без отметки на
    /// обеих сторонах — общее «без отметки»; с одной — она. Результат от порядка
    /// аргументов не зависит, так что две стороны сходятся.</summary>
    private static DateTimeOffset? Latest(DateTimeOffset? left, DateTimeOffset? right) =>
        left is not null && right is not null
            ? (left.Value > right.Value ? left : right)
            : left ?? right;
}
