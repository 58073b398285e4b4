using Belvarix.Core.Model;

namespace Belvarix.Core.Storage;

/// <summary>How the stickers are stored.</summary>
public interface IStickerStore
{
    IReadOnlyList<Sticker> LoadAll();

    /// <summary>Identifiers and moments of deleted stickers.</summary>
    IReadOnlyList<(Guid Id, DateTimeOffset UpdatedAt)> LoadTombstones();

    void Save(Sticker sticker);

    /// <summary>
    /// Records a deletion moment, which LoadTombstones reads back.
    /// </summary>
    void SaveTombstone(Guid id, DateTimeOffset updatedAt);
}
