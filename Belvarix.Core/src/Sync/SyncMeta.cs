using System.Text.Json;
using Belvarix.Core.Model;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Sync;

/// <summary>The one row of sync_meta: the bridge this device belongs to and the pull cursor.</summary>
public sealed record SyncMeta(
    string? BridgeId,
    string? DeviceId,
    string? DeviceName,
    string? Server,
    long LastSeq,
    string Plan,
    DateTimeOffset? PlanUntil,
    DateTimeOffset? SyncedAt)
{
    /// <summary>The table defaults: no bridge, cursor at zero, the free plan.</summary>
    public static SyncMeta Empty { get; } = new(null, null, null, null, 0, "free", null, null);

    /// <summary>Whether this device belongs to a bridge.</summary>
    public bool Connected => BridgeId is not null && DeviceId is not null;
}

/// <summary>
/// The server's copy of one item as last seen (Base, null when none), and whether local edits wait
/// to be sent.
/// </summary>
public sealed record SyncItem(string Id, string Kind, long ServerSeq, byte[]? Base, bool Dirty, bool HasData);
