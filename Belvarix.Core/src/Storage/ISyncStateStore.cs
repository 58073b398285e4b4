/*
 * Declares persistence for sync state: one SyncMeta record loaded and saved whole, plus SyncItem
 * records addressed by string id.
 */
using Belvarix.Core.Sync;

namespace Belvarix.Core.Storage;

/// <summary>Synchronization state storage.</summary>
public interface ISyncStateStore
{
    SyncMeta LoadMeta();

    void SaveMeta(SyncMeta meta);

    IReadOnlyDictionary<string, SyncItem> LoadItems();

    void Save(SyncItem item);

    void Delete(string id);

    void Clear();
}
