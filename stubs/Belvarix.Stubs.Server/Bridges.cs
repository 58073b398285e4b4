// Stands in for the bridge service's storage (the sync server the app talks to through HttpSyncApi
// and HttpBridgeApi): bridges, their devices and tokens, pairing sessions, items and blobs. Kept in
// memory; bridges and devices are also written to bridges.json and blobs to files in the data folder,
// so a restarted server knows them again. Pairing sessions live only in memory.
using System.Security.Cryptography;
using System.Text.Json;

namespace Belvarix.Stubs.Server;

public sealed class StoredItem
{
    public required string Kind { get; set; }
    public required string Id { get; set; }
    public long Seq { get; set; }
    public bool Deleted { get; set; }
    public string? Blob { get; set; }
}

public sealed class Device
{
    public required string DeviceId { get; set; }
    public required string Name { get; set; }
    public required string Token { get; set; }
    /// <summary>"active", "pending" (joined, key not handed over yet) or "revoked".</summary>
    public string State { get; set; } = "active";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastSeen { get; set; }
    public string? PublicKey { get; set; }
}

public sealed class Bridge
{
    public required string BridgeId { get; set; }
    public string Plan { get; set; } = "free";
    public DateTimeOffset? PlanUntil { get; set; }
    public long LastSeq { get; set; }
    public List<Device> Devices { get; set; } = new();
    public Dictionary<string, StoredItem> Items { get; set; } = new();

    // Completed and replaced on every accepted push, so long polls wake up.
    internal TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class PairingSession
{
    public required string Code { get; init; }
    public required Bridge Bridge { get; init; }
    public required string InviterDeviceId { get; init; }
    public required string InviterPublicKey { get; init; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? JoinerPublicKey { get; set; }
    public string? JoinerDeviceId { get; set; }
    public string? WrappedKey { get; set; }
    public bool KeyDelivered { get; set; }
}

public sealed class Bridges
{
    public const int Protocol = 1;
    public const long MaxAttachmentBytes = 50L * 1024 * 1024;
    public const long MaxBridgeBytes = 500L * 1024 * 1024;
    public const int MaxDevices = 5;
    public static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(3);
    // Once joined, the two sides still have to compare the emoji.
    public static readonly TimeSpan ConfirmLife = TimeSpan.FromMinutes(10);

    private const string CodeLetters = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    private readonly string _file;
    private readonly string _blobs;
    private readonly Dictionary<string, Bridge> _bridges = new();
    private readonly Dictionary<string, PairingSession> _pairings = new();

    public Bridges(string folder)
    {
        _file = Path.Combine(folder, "bridges.json");
        _blobs = Path.Combine(folder, "blobs");
        Directory.CreateDirectory(_blobs);
        if (File.Exists(_file))
        {
            foreach (var bridge in JsonSerializer.Deserialize<List<Bridge>>(File.ReadAllText(_file)) ?? [])
                _bridges[bridge.BridgeId] = bridge;
        }
    }

    public object Gate { get; } = new();

    public Bridge? Find(string bridgeId) => _bridges.GetValueOrDefault(bridgeId);

    public (Bridge Bridge, Device Device)? ByToken(string token)
    {
        foreach (var bridge in _bridges.Values)
            foreach (var device in bridge.Devices)
                if (CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(device.Token), System.Text.Encoding.UTF8.GetBytes(token)))
                    return (bridge, device);
        return null;
    }

    public (Bridge Bridge, Device Device) Create(string name, string? publicKey, DateTimeOffset now)
    {
        var bridge = new Bridge { BridgeId = NewId() };
        var device = NewDevice(name, publicKey, "active", now);
        bridge.Devices.Add(device);
        _bridges[bridge.BridgeId] = bridge;
        Save();
        return (bridge, device);
    }

    public Device NewDevice(string name, string? publicKey, string state, DateTimeOffset now) => new()
    {
        DeviceId = NewId(),
        Name = name,
        Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        State = state,
        CreatedAt = now,
        PublicKey = publicKey,
    };

    public PairingSession StartPairing(Bridge bridge, Device inviter, string publicKey, DateTimeOffset now)
    {
        string code;
        do code = RandomNumberGenerator.GetString(CodeLetters, 6);
        while (_pairings.ContainsKey(code));
        var session = new PairingSession
        {
            Code = code,
            Bridge = bridge,
            InviterDeviceId = inviter.DeviceId,
            InviterPublicKey = publicKey,
            ExpiresAt = now + CodeLife,
        };
        _pairings[code] = session;
        return session;
    }

    /// <summary>The live session under a code as typed: letters in any case, the dash optional.</summary>
    public PairingSession? Pairing(string code, DateTimeOffset now)
    {
        var key = Normalize(code);
        if (!_pairings.TryGetValue(key, out var session))
            return null;
        if (session.ExpiresAt > now)
            return session;
        EndPairing(session);
        return null;
    }

    /// <summary>Drops the session and a joiner that never got the key.</summary>
    public void EndPairing(PairingSession session)
    {
        _pairings.Remove(session.Code);
        if (!session.KeyDelivered && session.WrappedKey is null && session.JoinerDeviceId is { } joiner)
        {
            session.Bridge.Devices.RemoveAll(device => device.DeviceId == joiner && device.State == "pending");
            Save();
        }
    }

    public static string Normalize(string code) => code.Replace("-", "").Trim().ToUpperInvariant();

    public static string Display(string code) => code[..3] + "-" + code[3..];

    public int ActiveDevices(Bridge bridge) => bridge.Devices.Count(device => device.State == "active");

    public long UsedBytes(Bridge bridge)
    {
        long used = bridge.Items.Values.Sum(item => item.Blob is null ? 0L : item.Blob.Length * 3L / 4);
        var folder = BlobFolder(bridge);
        if (Directory.Exists(folder))
            used += new DirectoryInfo(folder).EnumerateFiles().Sum(file => file.Length);
        return used;
    }

    public string BlobFolder(Bridge bridge) => Path.Combine(_blobs, bridge.BridgeId);

    /// <summary>A blob's file, or null when the id could name something outside the folder.</summary>
    public string? BlobFile(Bridge bridge, string id)
        => id.Length is 0 or > 200 || id.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.')) || id.StartsWith('.')
            ? null
            : Path.Combine(BlobFolder(bridge), id);

    public void Touched(Bridge bridge)
    {
        var changed = bridge.Changed;
        bridge.Changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
    }

    public void Save()
    {
        var temp = _file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_bridges.Values.ToList()));
        File.Move(temp, _file, overwrite: true);
    }

    private static string NewId() => Guid.NewGuid().ToString("N");
}
