using Microsoft.Data.Sqlite;

namespace Belvarix.Core.Sync;

/// <summary>
/// What the app remembered about the bridge (<c>sync_state</c>).
/// </summary>
/// <param name="Plan">"free" or "pro".</param>
/// <param name="PlanUntil">null on free.</param>
/// <param name="LastSeq">The newest bridge sequence this vault has seen.</param>
/// <param name="UsedBytes">For the gauge; can lag a little.</param>
/// <param name="Devices">For the "n of 5".</param>
/// <param name="DeviceKeyKnown">Whether the shared sync key is still held.</param>
public sealed record BridgeState(
    string Plan,
    DateTimeOffset? PlanUntil,
    long LastSeq,
    long UsedBytes,
    int Devices,
    bool DeviceKeyKnown = true);
