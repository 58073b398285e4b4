// Stands in for the product's servers, which can't be had here: the sync bridge (the endpoints
// HttpSyncApi and HttpBridgeApi call), the error-report handler (POST /report, as ReportSender posts)
// and the update site (updates/desktop.json, as UpdateFeed.Parse reads, and the build it names).
// HTTPS on loopback with a self-signed certificate it makes and writes out as PEM (cert.pem in the
// data folder), so a run can trust it through SSL_CERT_FILE. Plans are billing: every bridge is on
// "free" and every promo code is refused; only a test's own call (GrantPro) makes a bridge "pro".
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Belvarix.Stubs.Server;

public sealed class StubServer : IAsyncDisposable
{
    // Under the client's 60 s timeout.
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(50);
    private const int PageSize = 200;

    private readonly WebApplication _app;
    private readonly Bridges _bridges;
    private readonly string _reports;
    private readonly string _updates;
    private readonly TimeProvider _clock = TimeProvider.System;

    private StubServer(WebApplication app, string folder)
    {
        _app = app;
        _bridges = new Bridges(folder);
        _reports = Path.Combine(folder, "reports");
        _updates = Path.Combine(folder, "updates");
        Directory.CreateDirectory(_reports);
        Directory.CreateDirectory(_updates);
        CertificateFile = Path.Combine(folder, "cert.pem");
    }

    /// <summary>The server's certificate as PEM: point SSL_CERT_FILE at it.</summary>
    public string CertificateFile { get; }

    public X509Certificate2 Certificate { get; private set; } = null!;

    /// <summary>The address it listens on, e.g. https://127.0.0.1:5443/.</summary>
    public Uri Address { get; private set; } = null!;

    /// <summary>Starts listening on <paramref name="url"/> (https on loopback) with its state in <paramref name="folder"/>.</summary>
    public static async Task<StubServer> Start(string url, string folder)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var certificate = SelfSigned.LoadOrCreate(folder);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Attachments are up to MaxAttachmentBytes after encryption's few bytes.
            kestrel.Limits.MaxRequestBodySize = Bridges.MaxAttachmentBytes + 1024 * 1024;
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate);
        });
        var app = builder.Build();
        var server = new StubServer(app, folder) { Certificate = certificate, Address = new Uri(url.TrimEnd('/') + "/") };
        server.Map();
        await app.StartAsync();
        return server;
    }

    /// <summary>For tests only: the billing side granting a bridge the paid plan.</summary>
    public void GrantPro(string bridgeId, DateTimeOffset until)
    {
        lock (_bridges.Gate)
        {
            var bridge = _bridges.Find(bridgeId) ?? throw new ArgumentException("No such bridge", nameof(bridgeId));
            bridge.Plan = "pro";
            bridge.PlanUntil = until;
            _bridges.Save();
        }
    }

    /// <summary>Publishes the files of <paramref name="folder"/> as desktop build <paramref name="version"/>.</summary>
    public void Publish(string folder, string version)
    {
        var zip = Path.Combine(_updates, $"belvarix-{version}.zip");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(folder, zip);
        File.WriteAllText(Path.Combine(_updates, "current.txt"), version);
    }

    /// <summary>The reports received so far, as the JSON files they were kept in.</summary>
    public IReadOnlyList<string> Reports => Directory.GetFiles(_reports, "*.json").Order().ToList();

    /// <summary>Completes when the program is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void Map()
    {
        // --- bridge API ---
        _app.MapGet("/v1/version", () => Results.Json(new
        {
            protocol = Bridges.Protocol,
            maxAttachmentBytes = Bridges.MaxAttachmentBytes,
            maxBridgeBytes = Bridges.MaxBridgeBytes,
            maxDevices = Bridges.MaxDevices,
        }));

        _app.MapPost("/v1/bridges", async (HttpContext context) =>
        {
            var body = await Body<NameBody>(context);
            if (body is null || string.IsNullOrWhiteSpace(body.Name))
                return Error(400, "bad-request", "A device name is needed");
            lock (_bridges.Gate)
            {
                var (bridge, device) = _bridges.Create(body.Name, body.DeviceKey, _clock.GetUtcNow());
                return Results.Json(new { bridgeId = bridge.BridgeId, deviceId = device.DeviceId, token = device.Token, plan = bridge.Plan });
            }
        });

        _app.MapPost("/v1/pair", async (HttpContext context) =>
        {
            var body = await Body<PublicKeyBody>(context);
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out var device) is { } denied)
                    return denied;
                if (body is null || string.IsNullOrEmpty(body.PublicKey))
                    return Error(400, "bad-request", "A pairing key is needed");
                var session = _bridges.StartPairing(bridge, device, body.PublicKey, _clock.GetUtcNow());
                return Results.Json(new { code = Bridges.Display(session.Code), expiresAt = session.ExpiresAt });
            }
        });

        _app.MapGet("/v1/pair/{code}", (HttpContext context, string code) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out var device) is { } denied)
                    return denied;
                if (_bridges.Pairing(code, _clock.GetUtcNow()) is not { } session || session.Bridge != bridge)
                    return NoCode();
                return Results.Json(new { joinerPublicKey = session.JoinerPublicKey, keyDelivered = session.KeyDelivered });
            }
        });

        _app.MapPost("/v1/pair/{code}/join", async (HttpContext context, string code) =>
        {
            var body = await Body<PublicKeyBody>(context);
            if (body is null || string.IsNullOrEmpty(body.PublicKey) || string.IsNullOrWhiteSpace(body.Name))
                return Error(400, "bad-request", "A pairing key and a device name are needed");
            lock (_bridges.Gate)
            {
                var now = _clock.GetUtcNow();
                if (_bridges.Pairing(code, now) is not { JoinerDeviceId: null } session)
                    return NoCode();
                if (_bridges.ActiveDevices(session.Bridge) >= Bridges.MaxDevices)
                    return Error(409, "too-many-devices", "The bridge has as many devices as it can take");
                var device = _bridges.NewDevice(body.Name, body.DeviceKey, "pending", now);
                session.Bridge.Devices.Add(device);
                session.JoinerDeviceId = device.DeviceId;
                session.JoinerPublicKey = body.PublicKey;
                session.ExpiresAt = now + Bridges.ConfirmLife;
                _bridges.Save();
                return Results.Json(new { inviterPublicKey = session.InviterPublicKey, deviceId = device.DeviceId, token = device.Token });
            }
        });

        _app.MapPost("/v1/pair/{code}/key", async (HttpContext context, string code) =>
        {
            var body = await Body<WrappedKeyBody>(context);
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out var device) is { } denied)
                    return denied;
                if (_bridges.Pairing(code, _clock.GetUtcNow()) is not { } session || session.Bridge != bridge)
                    return NoCode();
                if (session.JoinerDeviceId is null)
                    return Error(409, "no-joiner", "Nobody has joined with this code yet");
                if (body is null || string.IsNullOrEmpty(body.WrappedKey))
                    return Error(400, "bad-request", "The wrapped key is missing");
                session.WrappedKey = body.WrappedKey;
                // The inviter confirmed: the joiner is now a device of the bridge.
                var joiner = bridge.Devices.First(other => other.DeviceId == session.JoinerDeviceId);
                joiner.State = "active";
                _bridges.Save();
                return Results.NoContent();
            }
        });

        // The joiner fetches the key; it may come with its new token or with none (the code names the session).
        _app.MapGet("/v1/pair/{code}/key", (HttpContext context, string code) =>
        {
            lock (_bridges.Gate)
            {
                if (_bridges.Pairing(code, _clock.GetUtcNow()) is not { } session)
                    return NoCode();
                if (Token(context) is { } token && _bridges.ByToken(token)?.Device.DeviceId != session.JoinerDeviceId)
                    return Error(401, "unauthorized", "This code belongs to another device");
                if (session.WrappedKey is null)
                    return Error(404, "not-found", "The key has not been handed over yet");
                session.KeyDelivered = true;
                return Results.Json(new { bridgeId = session.Bridge.BridgeId, wrappedKey = session.WrappedKey });
            }
        });

        _app.MapDelete("/v1/pair/{code}", (HttpContext context, string code) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out _, allowPending: true) is { } denied)
                    return denied;
                if (_bridges.Pairing(code, _clock.GetUtcNow()) is { } session && session.Bridge == bridge)
                    _bridges.EndPairing(session);
                return Results.NoContent();
            }
        });

        _app.MapGet("/v1/devices", (HttpContext context) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out var self) is { } denied)
                    return denied;
                return Results.Json(bridge.Devices.Where(device => device.State != "revoked").Select(device => new
                {
                    deviceId = device.DeviceId,
                    name = device.Name,
                    state = device.State,
                    createdAt = device.CreatedAt,
                    lastSeen = device.LastSeen,
                    isSelf = device == self,
                    publicKey = device.PublicKey,
                }).ToList());
            }
        });

        _app.MapDelete("/v1/devices/{id}", (HttpContext context, string id) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out _) is { } denied)
                    return denied;
                if (bridge.Devices.FirstOrDefault(device => device.DeviceId == id && device.State != "revoked") is not { } target)
                    return Error(404, "not-found", "No such device on this bridge");
                target.State = "revoked";
                _bridges.Save();
                return Results.NoContent();
            }
        });

        _app.MapPost("/v1/devices/key", async (HttpContext context) =>
        {
            var body = await Body<PublicKeyBody>(context);
            lock (_bridges.Gate)
            {
                if (Authorize(context, out _, out var device) is { } denied)
                    return denied;
                if (body is null || string.IsNullOrEmpty(body.PublicKey))
                    return Error(400, "bad-request", "The public key is missing");
                device.PublicKey = body.PublicKey;
                _bridges.Save();
                return Results.NoContent();
            }
        });

        // Billing is not here: no code is ever good.
        _app.MapPost("/v1/promo", (HttpContext context) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out _, out _) is { } denied)
                    return denied;
                return Error(404, "promo-not-found", "No such promo code");
            }
        });

        // --- sync API ---
        _app.MapGet("/v1/bridge", (HttpContext context) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out var device) is { } denied)
                    return denied;
                return Results.Json(new
                {
                    bridgeId = bridge.BridgeId,
                    plan = bridge.Plan,
                    usedBytes = _bridges.UsedBytes(bridge),
                    devices = _bridges.ActiveDevices(bridge),
                    lastSeq = bridge.LastSeq,
                    planUntil = bridge.PlanUntil,
                    deviceKeyKnown = device.PublicKey is not null,
                });
            }
        });

        _app.MapGet("/v1/items", async (HttpContext context, long after, int? wait) =>
        {
            var until = _clock.GetUtcNow() + TimeSpan.FromSeconds(Math.Clamp(wait ?? 0, 0, (int)MaxWait.TotalSeconds));
            // A stopping server does not wait out the long polls.
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _app.Lifetime.ApplicationStopping);
            while (true)
            {
                Task changed;
                lock (_bridges.Gate)
                {
                    if (Authorize(context, out var bridge, out _) is { } denied)
                        return denied;
                    var newer = bridge.Items.Values.Where(item => item.Seq > after).OrderBy(item => item.Seq).Take(PageSize + 1).ToList();
                    var left = until - _clock.GetUtcNow();
                    if (newer.Count > 0 || left <= TimeSpan.Zero)
                    {
                        var hasMore = newer.Count > PageSize;
                        var page = newer.Take(PageSize).ToList();
                        return Results.Json(new
                        {
                            items = page.Select(Item).ToList(),
                            lastSeq = hasMore ? page[^1].Seq : bridge.LastSeq,
                            hasMore,
                        });
                    }
                    changed = bridge.Changed.Task.WaitAsync(left, waiting.Token);
                }
                try { await changed; }
                catch (TimeoutException) { }
                catch (OperationCanceledException) { return Results.Empty; }
            }
        });

        _app.MapPost("/v1/items", async (HttpContext context) =>
        {
            var body = await Body<PushBody>(context);
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out _) is { } denied)
                    return denied;
                if (body?.Items is null)
                    return Error(400, "bad-request", "No items");
                var adding = body.Items.Sum(item => item.Blob is null ? 0L : item.Blob.Length * 3L / 4);
                if (_bridges.UsedBytes(bridge) + adding > Bridges.MaxBridgeBytes)
                    return Error(507, "bridge-full", "The bridge is full");
                var accepted = new List<object>();
                var conflicts = new List<object>();
                foreach (var push in body.Items)
                {
                    if (bridge.Items.TryGetValue(push.Id, out var current) && current.Seq != push.BaseSeq)
                    {
                        conflicts.Add(Item(current));
                        continue;
                    }
                    var seq = ++bridge.LastSeq;
                    bridge.Items[push.Id] = new StoredItem
                    {
                        Kind = push.Kind,
                        Id = push.Id,
                        Seq = seq,
                        Deleted = push.Deleted,
                        Blob = push.Deleted ? null : push.Blob,
                    };
                    if (push.Deleted && _bridges.BlobFile(bridge, push.Id) is { } file && File.Exists(file))
                        File.Delete(file);
                    accepted.Add(new { id = push.Id, seq });
                }
                _bridges.Save();
                if (accepted.Count > 0)
                    _bridges.Touched(bridge);
                return Results.Json(new { accepted, conflicts, lastSeq = bridge.LastSeq });
            }
        });

        _app.MapPut("/v1/blobs/{id}", async (HttpContext context, string id) =>
        {
            string file;
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out _) is { } denied)
                    return denied;
                if (_bridges.BlobFile(bridge, id) is not { } path)
                    return Error(400, "bad-request", "Not a blob id");
                if (_bridges.UsedBytes(bridge) + (context.Request.ContentLength ?? 0) > Bridges.MaxBridgeBytes)
                    return Error(507, "bridge-full", "The bridge is full");
                file = path;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".part";
            await using (var output = File.Create(temp))
                await context.Request.Body.CopyToAsync(output, context.RequestAborted);
            File.Move(temp, file, overwrite: true);
            return Results.NoContent();
        });

        _app.MapGet("/v1/blobs/{id}", (HttpContext context, string id) =>
        {
            lock (_bridges.Gate)
            {
                if (Authorize(context, out var bridge, out _) is { } denied)
                    return denied;
                if (_bridges.BlobFile(bridge, id) is not { } file || !File.Exists(file))
                    return Error(404, "not-found", "No such blob");
                return Results.File(file, "application/octet-stream");
            }
        });

        // --- error reports ---
        _app.MapPost("/report", async (HttpContext context) =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var text = await reader.ReadToEndAsync(context.RequestAborted);
            try { using var _ = JsonDocument.Parse(text); }
            catch (JsonException) { return Error(400, "bad-request", "The report is not JSON"); }
            var name = $"{_clock.GetUtcNow():yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json";
            await File.WriteAllTextAsync(Path.Combine(_reports, name), text);
            return Results.StatusCode(201);
        });

        // --- updates ---
        _app.MapGet("/updates/desktop.json", (HttpContext context) =>
        {
            if (Published() is not { } version)
                return Error(404, "not-found", "Nothing is published");
            var url = $"https://{context.Request.Host}/download/belvarix-{version}.zip";
            return Results.Json(new { version, url });
        });

        _app.MapGet("/download/{name}", (string name) =>
        {
            var file = Path.Combine(_updates, Path.GetFileName(name));
            return name.EndsWith(".zip") && File.Exists(file)
                ? Results.File(file, "application/zip")
                : Error(404, "not-found", "No such build");
        });
    }

    private string? Published()
    {
        var file = Path.Combine(_updates, "current.txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    /// <summary>
    /// Finds the device behind the bearer token: none or an unknown one is "unauthorized", a
    /// removed device "revoked", one still waiting for the key "pending".
    /// </summary>
    private IResult? Authorize(HttpContext context, out Bridge bridge, out Device device, bool allowPending = false)
    {
        bridge = null!;
        device = null!;
        if (Token(context) is not { } token || _bridges.ByToken(token) is not { } found)
            return Error(401, "unauthorized", "Unknown device");
        (bridge, device) = found;
        if (device.State == "revoked")
            return Error(401, "revoked", "This device was removed from the bridge");
        if (device.State == "pending" && !allowPending)
            return Error(403, "pending", "Pairing is not finished yet");
        device.LastSeen = _clock.GetUtcNow();
        return null;
    }

    private static string? Token(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7 ? header[7..].Trim() : null;
    }

    private static async Task<T?> Body<T>(HttpContext context) where T : class
    {
        try { return await context.Request.ReadFromJsonAsync<T>(context.RequestAborted); }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { return null; }
    }

    private static IResult Error(int status, string error, string message)
        => Results.Json(new { error, message }, statusCode: status);

    private static IResult NoCode() => Error(404, "not-found", "No such code: it expired, was used or was mistyped");

    private static object Item(StoredItem item)
        => new { kind = item.Kind, id = item.Id, seq = item.Seq, deleted = item.Deleted, blob = item.Blob };

    private sealed record NameBody(string? Name, string? DeviceKey);
    private sealed record PublicKeyBody(string? PublicKey, string? Name, string? DeviceKey);
    private sealed record WrappedKeyBody(string? WrappedKey);
    private sealed record PushItemBody(string Kind, string Id, long BaseSeq, bool Deleted, string? Blob);
    private sealed record PushBody(List<PushItemBody>? Items);
}
