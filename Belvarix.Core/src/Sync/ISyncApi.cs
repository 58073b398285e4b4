using System.Text.Json.Serialization;
using Belvarix.Core.Model;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Sync;

/// <summary>Access to the Belvarix synchronization service.</summary>
/// <remarks>
/// <para>
/// Devices exchange items through the bridge. Item payloads are encrypted with a key that
/// the devices share when pairing, so the server does not know what is there.
/// </para>
/// </remarks>
public interface ISyncApi
{
    /// <summary>State of the bridge.</summary>
    Task<BridgeState> BridgeAsync(CancellationToken token = default);

    /// <summary>Items changed after <paramref name="after"/>.</summary>
    Task<RemotePage> PullAsync(long after, int wait = 0, CancellationToken token = default);

    /// <summary>
    /// Sends local changes. PushOutcome carries the service's answer.
    /// </summary>
    Task<PushOutcome> PushAsync(IReadOnlyList<OutgoingItem> items, CancellationToken token = default);

    /// <summary>
    /// Sends content as a stream under an item id, apart from the item record.
    /// </summary>
    Task UploadAsync(string id, Stream data, CancellationToken token = default);

    /// <summary>
    /// The caller owns the returned stream and disposes it.
    /// </summary>
    Task<Stream> DownloadAsync(string id, CancellationToken token = default);
}
