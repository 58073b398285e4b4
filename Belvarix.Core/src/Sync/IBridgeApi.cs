/*
 * Declares the asynchronous bridge management calls: version, creating or joining a bridge, the
 * code-based pairing exchange, listing and revoking devices, registering a device key and
 * redeeming a promo code. Every call takes an optional cancellation token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Sync;

/// <summary>Management of the Belvarix bridge: pairing, devices and keys.</summary>
public interface IBridgeApi
{
    Task<BridgeVersion> VersionAsync(CancellationToken token = default);

    /// <summary>Creates a new bridge with this device.</summary>
    Task<NewBridge> CreateBridgeAsync(string deviceName, string publicKey,
        CancellationToken token = default);

    Task<PairingCode> StartPairingAsync(byte[] publicKey, CancellationToken token = default);

    /// <summary>
    /// Pairing calls name their session by the pairing code string. Pairing key material travels as
    /// raw bytes, while device public keys are strings.
    /// </summary>
    Task<byte[]> JoinerKeyAsync(string code, CancellationToken token = default);

    /// <summary>
    /// Takes the key already wrapped; this method does no wrapping itself.
    /// </summary>
    Task PutBridgeKeyAsync(string code, byte[] wrapped, CancellationToken token = default);

    Task CancelPairingAsync(string code, CancellationToken token = default);

    /// <summary>Joins an existing bridge by a pairing code.</summary>
    Task<PairingJoin> JoinAsync(string code, byte[] publicKey, string deviceName,
        string devicePublicKey, CancellationToken token = default);

    Task<TakenKey> TakeBridgeKeyAsync(string code, CancellationToken token = default);

    Task<IReadOnlyList<BridgeDeviceInfo>> DevicesAsync(CancellationToken token = default);

    Task RevokeDeviceAsync(string deviceId, CancellationToken token = default);

    Task RegisterDeviceKeyAsync(string publicKey, CancellationToken token = default);

    Task<PromoOutcome> RedeemPromoAsync(string code, CancellationToken token = default);
}
