using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;

namespace Belvarix.Core.Sync;

/// <summary>What one pass brought in and sent out.</summary>
public sealed record SyncReport(int Received, int Sent)
{
    public bool Changed => Received + Sent > 0;
}

/// <summary>
/// Keeps this device's stickers and attachments in step with the other devices of its bridge.
/// A pass: the bridge's state, the pages of items after the pull cursor (opened and merged into the
/// local ones), the bytes of attachments that are not here yet, then everything that differs from
/// the server's copy (Base) goes out, sealed under the bridge key.
/// </summary>
public sealed class SyncService
{
    /// <summary>A push that keeps meeting newer versions gives up after this many rounds until the next pass.</summary>
    private const int PushRounds = 3;

    private readonly ISyncStateStore _state;
    private readonly ISecretStore _secrets;
    private readonly StickerService _stickers;
    private readonly AttachmentService _attachments;
    private readonly TimeProvider _clock;
    private readonly Uri _server;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SyncMeta _meta;

    /// <summary>The product's own server, where a bridge is created or joined unless told otherwise.</summary>
    private static readonly Uri OwnServer = new("https://api.notes.example/");

    /// <param name="server">
    /// The server a new bridge is created on or joined through, the product's own when null;
    /// BELVARIX_SERVER replaces it and every stored address.
    /// </param>
    public SyncService(ISyncStateStore state, ISecretStore secrets, StickerService stickers,
        AttachmentService attachments, TimeProvider clock, Uri? server = null)
    {
        _state = state;
        _secrets = secrets;
        _stickers = stickers;
        _attachments = attachments;
        _clock = clock;
        _server = server ?? OwnServer;
        _meta = state.LoadMeta();
    }

    /// <summary>How a client to the server is made (address, token); tests trust the stub server's certificate here.</summary>
    internal Func<string, string?, HttpClient> Connect { get; init; } = HttpSyncApi.Client;

    public SyncMeta Meta => _meta;

    public bool Connected => _meta.Connected;

    /// <summary>Changes from other devices were applied; raised on the thread that ran the pass.</summary>
    public event EventHandler? Applied;

    private string NewServer => (ServerAddress.Override ?? _server).ToString();

    private string Server => ServerAddress.Override?.ToString() ?? _meta.Server ?? _server.ToString();

    private byte[] BridgeKey => _secrets.Read(SecretNames.BridgeKey);

    private HttpClient Client() =>
        Connect(Server, Encoding.UTF8.GetString(_secrets.Read(SecretNames.DeviceToken)));

    public async Task CreateBridgeAsync(string deviceName, CancellationToken token = default)
    {
        var server = NewServer;
        var (privateKey, publicKey) = DeviceKeys.Create();
        using var http = Connect(server, null);
        var bridge = await new HttpBridgeApi(http).CreateBridgeAsync(deviceName, publicKey, token);
        Adopt(server, bridge.BridgeId, bridge.DeviceId, bridge.Token, deviceName, privateKey,
            Envelope.NewBridgeKey(), bridge.Plan);
    }

    public async Task<InviterPairing> StartPairingAsync(CancellationToken token = default)
    {
        var http = Client();
        var pairing = new Pairing();
        try
        {
            var code = await new HttpBridgeApi(http).StartPairingAsync(pairing.PublicKey, token);
            return new InviterPairing(http, pairing, code, BridgeKey, _clock);
        }
        catch
        {
            pairing.Dispose();
            http.Dispose();
            throw;
        }
    }

    public async Task<JoinerPairing> JoinAsync(string code, string deviceName, CancellationToken token = default)
    {
        var server = NewServer;
        var http = Connect(server, null);
        var pairing = new Pairing();
        try
        {
            var (privateKey, publicKey) = DeviceKeys.Create();
            var join = await new HttpBridgeApi(http).JoinAsync(code, pairing.PublicKey, deviceName, publicKey, token);
            var secret = pairing.Agree(join.InviterPublicKey);
            // The key is taken as the device that just joined.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", join.Token);
            return new JoinerPairing(http, pairing, secret, code, _clock, (taken, bridgeKey) =>
                Adopt(server, taken.BridgeId, join.DeviceId, join.Token, deviceName, privateKey, bridgeKey, SyncMeta.Empty.Plan));
        }
        catch
        {
            pairing.Dispose();
            http.Dispose();
            throw;
        }
    }

    public async Task<SyncReport> SyncAsync(SyncTrigger trigger = SyncTrigger.Button, CancellationToken token = default)
    {
        if (!Connected) return new SyncReport(0, 0);
        await _gate.WaitAsync(token);
        try
        {
            return await Revocable(() => PassAsync(token));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Waits on the server up to <paramref name="seconds"/> for items after the pull cursor (the live
    /// mode's long poll); true when there are some to sync.
    /// </summary>
    public async Task<bool> WaitForChangesAsync(int seconds, CancellationToken token = default)
    {
        if (!Connected) return false;
        using var http = Client();
        var page = await Revocable(() => new HttpSyncApi(http).PullAsync(_meta.LastSeq, seconds, token));
        return page.Items.Count > 0;
    }

    public async Task<PromoOutcome> RedeemPromoAsync(string code)
    {
        using var http = Client();
        var outcome = (await new HttpBridgeApi(http).RedeemPromoAsync(code))!;
        Store(_meta with { Plan = outcome.Plan, PlanUntil = outcome.PlanUntil });
        return outcome;
    }

    public async Task RefreshPlanAsync()
    {
        if (!Connected) return;
        using var http = Client();
        var bridge = await Revocable(() => new HttpSyncApi(http).BridgeAsync());
        Store(_meta with { Plan = bridge.Plan, PlanUntil = bridge.PlanUntil });
    }

    public async Task<IReadOnlyList<BridgeDeviceInfo>> DevicesAsync()
    {
        using var http = Client();
        return await Revocable(() => new HttpBridgeApi(http).DevicesAsync());
    }

    /// <summary>
    /// Removes a device from the bridge. Removing another device also rotates the bridge key: the new
    /// one goes to every remaining device sealed to its device key, and a pass seals what the server
    /// holds again under it, so a device that joins next (given only the new key) can read it.
    /// Returns the names of the devices that have no device key and so are left without the new key.
    /// </summary>
    public async Task<IReadOnlyList<string>> RevokeAsync(string deviceId)
    {
        using var http = Client();
        var bridge = new HttpBridgeApi(http);
        await bridge.RevokeDeviceAsync(deviceId);
        if (deviceId == _meta.DeviceId) return [];

        await _gate.WaitAsync();
        try
        {
            var known = _state.LoadItems();
            var key = Envelope.NewBridgeKey();
            var stranded = new List<string>();
            var grants = new List<OutgoingItem>();
            foreach (var device in await bridge.DevicesAsync())
            {
                if (device.IsSelf || device.DeviceId == deviceId) continue;
                if (device.PublicKey is { Length: > 0 } publicKey)
                    grants.Add(new OutgoingItem(ItemKinds.Key, device.DeviceId,
                        known.GetValueOrDefault(device.DeviceId)?.ServerSeq ?? 0, false, KeyGrant.Seal(key, publicKey)));
                else
                    stranded.Add(device.Name);
            }

            var api = new HttpSyncApi(http);
            for (var round = 0; grants.Count > 0 && round < PushRounds; round++)
            {
                var outcome = await api.PushAsync(grants);
                foreach (var (id, seq) in outcome.Accepted)
                    _state.Save(new SyncItem(id, ItemKinds.Key, seq, null, false, false));
                // A grant an earlier rotation left under the same id goes again on top of it.
                grants = [.. outcome.Conflicts.Select(conflict =>
                    grants.First(grant => grant.Id == conflict.Id) with { BaseSeq = conflict.Seq })];
            }

            _secrets.Write(SecretNames.PreviousBridgeKey, BridgeKey);
            _secrets.Write(SecretNames.BridgeKey, key);
            await PassAsync(CancellationToken.None);
            return stranded;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Forgets the bridge here: its state, keys and token.</summary>
    public void Disconnect()
    {
        _state.Clear();
        _secrets.Delete(SecretNames.BridgeKey);
        _secrets.Delete(SecretNames.PreviousBridgeKey);
        _secrets.Delete(SecretNames.DeviceToken);
        _secrets.Delete(SecretNames.DeviceKey);
        _meta = SyncMeta.Empty;
    }

    // ————— the pass —————

    private async Task<SyncReport> PassAsync(CancellationToken token)
    {
        using var http = Client();
        var api = new HttpSyncApi(http);
        var bridge = await api.BridgeAsync(token);
        if (!bridge.DeviceKeyKnown) await RegisterDeviceKeyAsync(new HttpBridgeApi(http), token);

        var meta = _meta with { Plan = bridge.Plan, PlanUntil = bridge.PlanUntil };
        var items = new Dictionary<string, SyncItem>(_state.LoadItems());
        var received = 0;
        var sent = 0;

        RemotePage page;
        do
        {
            page = await api.PullAsync(meta.LastSeq, 0, token);
            // A new key comes before the items sealed under it.
            foreach (var remote in page.Items.OrderBy(item => item.Kind == ItemKinds.Key ? 0 : 1))
                if (Apply(items, remote)) received++;
            meta = meta with { LastSeq = page.LastSeq };
            Store(meta);
        } while (page.HasMore && page.Items.Count > 0);

        await FetchBlobsAsync(api, items, token);

        for (var round = 0; round < PushRounds; round++)
        {
            var outgoing = Outgoing(items);
            if (outgoing.Count == 0) break;
            foreach (var (item, itemKey) in outgoing)
                if (itemKey is not null) await UploadAsync(api, item.Id, itemKey, token);

            var outcome = await api.PushAsync([.. outgoing.Select(entry => entry.Item)], token);
            foreach (var (item, _) in outgoing)
            {
                if (!outcome.Accepted.TryGetValue(item.Id, out var seq)) continue;
                Remember(items, new SyncItem(item.Id, item.Kind, seq, item.Blob, false, item.Blob is not null));
                // A deletion that reached the server can no longer be undone here.
                if (item.Deleted && item.Kind == ItemKinds.Attachment) _attachments.Purge(Guid.Parse(item.Id));
                sent++;
            }
            foreach (var conflict in outcome.Conflicts)
                if (Apply(items, conflict)) received++;
            if (outcome.Conflicts.Count == 0) break;
        }

        Store(meta with { SyncedAt = _clock.GetUtcNow() });
        if (received > 0) Applied?.Invoke(this, EventArgs.Empty);
        return new SyncReport(received, sent);
    }

    private async Task RegisterDeviceKeyAsync(HttpBridgeApi bridge, CancellationToken token)
    {
        var privateKey = _secrets.Read(SecretNames.DeviceKey);
        if (privateKey.Length == 0)
        {
            privateKey = DeviceKeys.Create().PrivateKey;
            _secrets.Write(SecretNames.DeviceKey, privateKey);
        }
        await bridge.RegisterDeviceKeyAsync(Convert.ToBase64String(DeviceKeys.Public(privateKey)), token);
    }

    /// <summary>One item from the server into the local data; true when something here changed.</summary>
    private bool Apply(Dictionary<string, SyncItem> items, RemoteItem remote)
    {
        var known = items.GetValueOrDefault(remote.Id);
        // This device's own pushes come back on the next pull.
        if (known is not null && known.ServerSeq >= remote.Seq) return false;
        switch (remote.Kind)
        {
            case ItemKinds.Key:
                Remember(items, new SyncItem(remote.Id, remote.Kind, remote.Seq, null, false, false));
                if (remote.Id == _meta.DeviceId && remote.Blob is { } grant)
                {
                    var key = KeyGrant.Open(grant, _secrets.Read(SecretNames.DeviceKey));
                    _secrets.Write(SecretNames.PreviousBridgeKey, BridgeKey);
                    _secrets.Write(SecretNames.BridgeKey, key);
                }
                return false;
            case ItemKinds.Sticker when Guid.TryParse(remote.Id, out var id):
                return ApplySticker(items, remote, known, id);
            case ItemKinds.Attachment when Guid.TryParse(remote.Id, out var id):
                return ApplyAttachment(items, remote, known, id);
            default:
                return false;
        }
    }

    private bool ApplySticker(Dictionary<string, SyncItem> items, RemoteItem remote, SyncItem? known, Guid id)
    {
        var local = _stickers.Find(id);
        var based = known?.Base is { } envelope ? SyncBody.FromBytes(Open(envelope)).Payload : null;
        var edited = local is not null && based?.Equals(local.Payload) != true;

        if (remote.Deleted || remote.Blob is null)
        {
            Remember(items, new SyncItem(remote.Id, remote.Kind, remote.Seq, null, false, false));
            // An edit made here outlives the deletion: it goes out again as a new version.
            if (local is null || edited) return false;
            _stickers.ApplyRemoteDelete(id, _clock.GetUtcNow());
            return true;
        }

        var body = SyncBody.FromBytes(Open(remote.Blob));
        Remember(items, new SyncItem(remote.Id, remote.Kind, remote.Seq, remote.Blob, false, true));
        if (local is not null && local.Payload.Equals(body.Payload)) return false;
        if (local is null || !edited)
        {
            _stickers.ApplyRemote(new Sticker(id, body.UpdatedAt, false, StickerMerge.KeepPhoneOrder(local?.Payload, body.Payload)));
            return true;
        }

        // Both sides changed it since the last common version.
        var merge = StickerMerge.Merge(based, local.Payload, local.UpdatedAt, body.Payload, body.UpdatedAt);
        _stickers.ApplyRemote(merge.Merged.Equals(body.Payload)
            ? new Sticker(id, body.UpdatedAt, false, body.Payload)
            : new Sticker(id, _clock.GetUtcNow(), false, merge.Merged));
        if (merge is { Conflicted: true, Copy: { } copy })
        {
            var tag = Regional.Texts(UiLanguage.System, CultureInfo.CurrentUICulture).ConflictTag;
            _stickers.Put(Guid.NewGuid(), ConflictCopies.TagOf(copy) is null ? copy with { Tags = [.. copy.Tags, tag] } : copy);
        }
        return true;
    }

    private bool ApplyAttachment(Dictionary<string, SyncItem> items, RemoteItem remote, SyncItem? known, Guid id)
    {
        var local = _attachments.Find(id);
        if (remote.Deleted || remote.Blob is null)
        {
            Remember(items, new SyncItem(remote.Id, remote.Kind, remote.Seq, null, false, false));
            _attachments.ApplyRemoteDelete(id, _clock.GetUtcNow());
            return local is not null;
        }

        var based = known?.Base is { } envelope ? AttachmentBody.FromBytes(Open(envelope)).ToInfo(id) : null;
        var body = AttachmentBody.FromBytes(Open(remote.Blob));
        var info = body.ToInfo(id);
        Remember(items, new SyncItem(remote.Id, remote.Kind, remote.Seq, remote.Blob, false, true));
        if (local is not null && Same(local, info)) return false;
        // A newer change made here wins and goes out again.
        if (local is not null && based is not null && !Same(local, based) && local.UpdatedAt > info.UpdatedAt) return false;
        _attachments.ApplyRemote(info, body.Thumbnail);
        return true;
    }

    /// <summary>The bytes of attachments known here whose bytes have not arrived yet.</summary>
    private async Task FetchBlobsAsync(HttpSyncApi api, Dictionary<string, SyncItem> items, CancellationToken token)
    {
        foreach (var item in items.Values.Where(item => item.Kind == ItemKinds.Attachment && item.Base is not null).ToList())
        {
            if (!Guid.TryParse(item.Id, out var id) || _attachments.Find(id) is null || _attachments.HasData(id)) continue;
            var itemKey = ReadItemKey(item.Base!);
            using var data = await api.DownloadAsync(item.Id, token);
            if (data is null) continue;
            using var plain = new MemoryStream();
            await AttachmentCipher.DecryptAsync(data, plain, itemKey, token);
            _attachments.ApplyData(id, plain.ToArray());
        }
    }

    private async Task UploadAsync(HttpSyncApi api, string id, byte[] itemKey, CancellationToken token)
    {
        using var plain = new MemoryStream(_attachments.ReadData(Guid.Parse(id)) ?? []);
        using var encrypted = new MemoryStream();
        await AttachmentCipher.EncryptAsync(plain, encrypted, itemKey, token);
        encrypted.Position = 0;
        await api.UploadAsync(id, encrypted, token);
    }

    /// <summary>
    /// Everything that differs from the server's copy, decided against Base: live stickers and
    /// attachments whose content is not Base's, deletions of what the server still has, and items
    /// still sealed under the previous bridge key. Attachments carry the key their bytes go under.
    /// </summary>
    private List<(OutgoingItem Item, byte[]? ItemKey)> Outgoing(Dictionary<string, SyncItem> items)
    {
        var key = BridgeKey;
        var device = _meta.DeviceId!;
        var outgoing = new List<(OutgoingItem, byte[]?)>();

        foreach (var sticker in _stickers.Snapshot())
        {
            var id = sticker.Id.ToString();
            var known = items.GetValueOrDefault(id);
            if (known?.Base is { } envelope && SyncBody.FromBytes(Open(envelope)).Payload.Equals(sticker.Payload))
            {
                if (Reseal(envelope, key) is { } resealed)
                    outgoing.Add((new OutgoingItem(ItemKinds.Sticker, id, known.ServerSeq, false, resealed), null));
                continue;
            }
            var body = new SyncBody(sticker.UpdatedAt, device, sticker.Payload).ToBytes();
            outgoing.Add((new OutgoingItem(ItemKinds.Sticker, id, known?.ServerSeq ?? 0, false, Envelope.Seal(body, key)), null));
            MarkDirty(items, known);
        }

        foreach (var (stickerId, _) in _stickers.Tombstones())
        {
            var known = items.GetValueOrDefault(stickerId.ToString());
            if (known?.Base is null || _stickers.Find(stickerId) is not null) continue;
            outgoing.Add((new OutgoingItem(ItemKinds.Sticker, known.Id, known.ServerSeq, true, null), null));
            MarkDirty(items, known);
        }

        foreach (var stored in _attachments.All())
        {
            var id = stored.Info.Id.ToString();
            var known = items.GetValueOrDefault(id);
            if (stored.Deleted)
            {
                if (known?.Base is null) continue;
                outgoing.Add((new OutgoingItem(ItemKinds.Attachment, id, known.ServerSeq, true, null), null));
                MarkDirty(items, known);
                continue;
            }
            // Bytes that have not arrived yet cannot go anywhere.
            if (!stored.HasData) continue;
            if (known?.Base is { } envelope && Same(AttachmentBody.FromBytes(Open(envelope)).ToInfo(stored.Info.Id), stored.Info))
            {
                if (Reseal(envelope, key) is { } resealed)
                    outgoing.Add((new OutgoingItem(ItemKinds.Attachment, id, known.ServerSeq, false, resealed), null));
                continue;
            }
            var itemKey = RandomNumberGenerator.GetBytes(32);
            var body = AttachmentBody.From(stored.Info, device, _attachments.ReadThumbnail(stored.Info.Id) ?? []).ToBytes();
            outgoing.Add((new OutgoingItem(ItemKinds.Attachment, id, known?.ServerSeq ?? 0, false, Envelope.Seal(body, key, itemKey)), itemKey));
            MarkDirty(items, known);
        }
        return outgoing;
    }

    private void MarkDirty(Dictionary<string, SyncItem> items, SyncItem? known)
    {
        if (known is { Dirty: false }) Remember(items, known with { Dirty = true });
    }

    private void Remember(Dictionary<string, SyncItem> items, SyncItem item)
    {
        items[item.Id] = item;
        _state.Save(item);
    }

    /// <summary>Saves the meta unless the bridge was left meanwhile.</summary>
    private void Store(SyncMeta meta)
    {
        if (meta.BridgeId != _meta.BridgeId) return;
        _state.SaveMeta(meta);
        _meta = meta;
    }

    private void Adopt(string server, string bridgeId, string deviceId, string token, string deviceName,
        byte[] deviceKey, byte[] bridgeKey, string plan)
    {
        _state.Clear();
        _secrets.Delete(SecretNames.PreviousBridgeKey);
        _secrets.Write(SecretNames.BridgeKey, bridgeKey);
        _secrets.Write(SecretNames.DeviceToken, Encoding.UTF8.GetBytes(token));
        _secrets.Write(SecretNames.DeviceKey, deviceKey);
        _meta = SyncMeta.Empty with { BridgeId = bridgeId, DeviceId = deviceId, DeviceName = deviceName, Server = server, Plan = plan };
        _state.SaveMeta(_meta);
    }

    /// <summary>A device the bridge no longer takes forgets the bridge, and says so.</summary>
    private async Task<T> Revocable<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (SyncException error) when (error.Revoked)
        {
            Disconnect();
            throw;
        }
    }

    // ————— keys —————

    /// <summary>Opens with the bridge key, or with the previous one for what was sealed before it rotated.</summary>
    private byte[] Open(byte[] envelope)
    {
        try
        {
            return Envelope.Open(envelope, BridgeKey);
        }
        catch (EnvelopeException) when (_secrets.Read(SecretNames.PreviousBridgeKey) is { Length: > 0 } previous)
        {
            return Envelope.Open(envelope, previous);
        }
    }

    private byte[] ReadItemKey(byte[] envelope)
    {
        try
        {
            return Envelope.ReadItemKey(envelope, BridgeKey);
        }
        catch (EnvelopeException) when (_secrets.Read(SecretNames.PreviousBridgeKey) is { Length: > 0 } previous)
        {
            return Envelope.ReadItemKey(envelope, previous);
        }
    }

    /// <summary>
    /// An envelope still under the previous bridge key, sealed again under the current one with the
    /// same item key (so an attachment's bytes stay readable); null when it already is.
    /// </summary>
    private byte[]? Reseal(byte[] envelope, byte[] key)
    {
        try
        {
            CryptographicOperations.ZeroMemory(Envelope.ReadItemKey(envelope, key));
            return null;
        }
        catch (EnvelopeException)
        {
            var itemKey = ReadItemKey(envelope);
            return Envelope.Seal(Open(envelope), key, itemKey);
        }
    }

    /// <summary>The store keeps moments to the millisecond.</summary>
    private static bool Same(AttachmentInfo left, AttachmentInfo right) =>
        left with { CreatedAt = Millis(left.CreatedAt), UpdatedAt = Millis(left.UpdatedAt) }
        == right with { CreatedAt = Millis(right.CreatedAt), UpdatedAt = Millis(right.UpdatedAt) };

    private static DateTimeOffset Millis(DateTimeOffset moment) =>
        DateTimeOffset.FromUnixTimeMilliseconds(moment.ToUnixTimeMilliseconds());
}
