/*
 * Immutable positional records for pairing, device, key, plan and limit data; they hold no logic
 * and compare by value, field by field.
 */
namespace Belvarix.Core.Sync;

// Shapes a bridge's server returns.

public sealed record BridgeVersion(int Protocol, long MaxAttachmentBytes, long MaxBridgeBytes, int MaxDevices);

public sealed record PairingCode(string Code, DateTimeOffset ExpiresAt);
/// <summary>
/// Record equality compares the key array by reference, not by its bytes.
/// </summary>
public sealed record PairingJoin(byte[] InviterPublicKey, string DeviceId, string Token);
public sealed record TakenKey(string BridgeId, byte[] Wrapped);
/// <summary>
/// PublicKey may be left out, and then it stays null.
/// </summary>
public sealed record BridgeDeviceInfo(
    string DeviceId, string Name, DateTimeOffset CreatedAt, DateTimeOffset? LastSeen,
    bool IsSelf, string? PublicKey = null);
public sealed record NewBridge(string BridgeId, string DeviceId, string Token, string Plan);
public sealed record PromoOutcome(string Plan, DateTimeOffset? PlanUntil, int Days);
