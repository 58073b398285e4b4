/*
 * Implements the bridge API as JSON calls over a caller-supplied HttpClient, with one public
 * method per server endpoint. Each method builds a private request record, passes it through Get,
 * Post or Send, and maps the private reply record onto the shared result type, converting byte
 * arrays to and from Base64 on the way. Failures surface as SyncException: transport errors become
 * "offline", non-2xx statuses go through ErrorAsync, and unreadable or null bodies become
 * "server-error". The pairing calls share one code: StartPairingAsync obtains it, and the others
 * address v1/pair/{code} and its join and key subpaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Belvarix.Core.Sync;

/// <summary>
/// IBridgeApi через HTTP поверх отдельного <see cref="HttpClient"/>:
/// разговор со Belvarix-сервером идёт без содержимого заметок.
/// </summary>
public sealed class HttpBridgeApi : IBridgeApi
{
    private HttpClient client;

    /// <summary>
    /// The client is used as is. Requests carry relative paths such as v1/version, so HttpClient
    /// needs a BaseAddress to resolve them.
    /// </summary>
    public HttpBridgeApi(HttpClient http)
        => client = http;

    public async Task<BridgeVersion> VersionAsync(CancellationToken token = default)
    {
        var reply = await Get<VersionBody>("v1/version", token);

        return new BridgeVersion(reply.Protocol, reply.MaxAttachmentBytes, reply.MaxBridgeBytes, reply.MaxDevices);
    }

    public async Task<NewBridge> CreateBridgeAsync(string deviceName, string publicKey, CancellationToken token = default)
    {
        // The device name goes into the request body as Name, and the public key string goes in as
        // DeviceKey.
        var reply = await Post<NewBridgeBody>("v1/bridges", new NameBody(deviceName, publicKey), token);

        return new NewBridge(reply.BridgeId, reply.DeviceId, reply.Token, reply.Plan);
    }

    public async Task<PairingCode> StartPairingAsync(byte[] publicKey, CancellationToken token = default)
    {
        // Starting a pairing sends only the Base64 public key, with Name and DeviceKey left null.
        // JoinAsync, by contrast, fills both.
        var body = new PublicKeyBody(Encode(publicKey), Name: null, DeviceKey: null);
        var reply = await Post<PairStartBody>("v1/pair", body, token);

        return new PairingCode(reply.Code, reply.ExpiresAt);
    }

    public async Task<byte[]?> JoinerKeyAsync(string code, CancellationToken token = default)
    {
        var reply = await Get<PairStatusBody>($"v1/pair/{code}", token);

        // A null or empty JoinerPublicKey yields null instead of an empty array. A non-empty value
        // must be valid Base64, or Convert.FromBase64String throws FormatException, which is not
        // wrapped in SyncException.
        return reply.JoinerPublicKey is null or []
            ? null
            : Convert.FromBase64String(reply.JoinerPublicKey);
    }

    public async Task PutBridgeKeyAsync(string code, byte[] wrapped, CancellationToken token = default)
    {
        // Send's response is discarded here. Success only means a 2xx status, and any other status
        // throws.
        await Send(HttpMethod.Post, $"v1/pair/{code}/key", new WrappedKeyBody(Encode(wrapped)), token);
    }

    public async Task CancelPairingAsync(string code, CancellationToken token = default)
    {
        await Send(HttpMethod.Delete, $"v1/pair/{code}", null, token);
    }

    public async Task<PairingJoin> JoinAsync(string code, byte[] publicKey, string deviceName, string devicePublicKey,
        CancellationToken token = default)
    {
        var body = new PublicKeyBody(Encode(publicKey), deviceName, devicePublicKey);
        var reply = await Post<PairJoinBody>($"v1/pair/{code}/join", body, token);

        return new PairingJoin(Convert.FromBase64String(reply.InviterPublicKey), reply.DeviceId, reply.Token);
    }

    public async Task<TakenKey?> TakeBridgeKeyAsync(string code, CancellationToken token = default)
    {
        try
        {
            var reply = await Get<PairKeyBody>($"v1/pair/{code}/key", token);

            return new TakenKey(reply.BridgeId, Convert.FromBase64String(reply.WrappedKey));
        }
        catch (SyncException ex) when (ex.Code == "not-found")
        {
            // Only the "not-found" code becomes null, and every other SyncException propagates.
            // That code comes from a 404 without a usable error body, or from a server error body
            // whose Error is "not-found".
            return null;
        }
    }

    public async Task<IReadOnlyList<BridgeDeviceInfo>> DevicesAsync(CancellationToken token = default)
    {
        var devices = await Get<List<DeviceBody>>("v1/devices", token);

        // ToList materializes the mapped devices, so an empty server array gives an empty list
        // rather than null.
        return devices.Select(device => new BridgeDeviceInfo(
            device.DeviceId, device.Name, device.CreatedAt, device.LastSeen, device.IsSelf, device.PublicKey)).ToList();
    }

    public async Task RevokeDeviceAsync(string deviceId, CancellationToken token = default)
    {
        await Send(HttpMethod.Delete, $"v1/devices/{deviceId}", null, token);
    }

    public async Task RegisterDeviceKeyAsync(string publicKey, CancellationToken token = default)
    {
        await Send(HttpMethod.Post, "v1/devices/key", new PublicKeyOnlyBody(publicKey), token);
    }

    public async Task<PromoOutcome?> RedeemPromoAsync(string code, CancellationToken token = default)
    {
        var b = await Post<PromoBody>("v1/promo", new CodeBody(code), token);

        return new PromoOutcome(b.Plan, b.PlanUntil, b.Days);
    }

    // --- HTTP ---

    private async Task<T> Get<T>(string path, CancellationToken token)
        => await ReadAsync<T>(await Send(HttpMethod.Get, path, null, token), token);

    /// <summary>
    /// Get and Post both await Send, which throws on any non-2xx status. ReadAsync therefore only
    /// ever parses a successful response body.
    /// </summary>
    private async Task<T> Post<T>(string path, object? body, CancellationToken token)
        => await ReadAsync<T>(await Send(HttpMethod.Post, path, body, token), token);

    /// <summary>
    /// Единый вызов: метод + путь + JSON-тело (или без него), разбор типизированной ошибки.
    /// Любой неуспех — <see cref="SyncException"/> с кодом ошибки.
    /// </summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body, CancellationToken token)
    {
        // A new request message is created on every call, because HttpClient refuses to send the
        // same HttpRequestMessage twice.
        var request = new HttpRequestMessage(method, path);

        // When there is no body, no Content is set, so GET and DELETE calls go out without a
        // Content-Type header.
        if (body != null)
            request.Content = JsonContent.Create(body, options: HttpSyncApi.Json);

        HttpResponseMessage response;

        try
        {
            response = await client.SendAsync(request, token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException &&
            !token.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled is treated as a
            // timeout and reported as "offline", just like a network failure. If the caller did
            // cancel, the filter is false and the original exception propagates unchanged.
            throw new SyncException("offline", "Сервер моста не отвечает", ex);
        }

        if (response.IsSuccessStatusCode)
            return response;

        // ErrorAsync only builds the exception and the throw happens here, so Send never returns a
        // non-success response.
        throw await ErrorAsync(response, token);
    }

    private static async Task<SyncException> ErrorAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            // The error body is read first. A code from its Error field takes precedence over the
            // status mapping below.
            var reply = await response.Content.ReadFromJsonAsync<ErrorBody>(HttpSyncApi.Json, token);

            // The pattern needs a non-null reply with a non-empty Error string. An empty or
            // missing Error falls through to the status mapping.
            if (reply is { Error.Length: > 0 })
                return new SyncException(reply.Error, reply.Message) { RetryAfter = HttpSyncApi.RetryDelay(response) };
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
        {
        }

        // This point is reached when the body is empty, is not JSON, or lacks Error. For example,
        // a 403 with an HTML page maps to "pending", and a 502 maps to "server-error".
        var code = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "unauthorized",
            System.Net.HttpStatusCode.Forbidden => "pending",
            System.Net.HttpStatusCode.NotFound => "not-found",
            System.Net.HttpStatusCode.Conflict => "conflict",
            System.Net.HttpStatusCode.TooManyRequests => "too-many-requests",
            _ => "server-error"
        };

        // The message carries only the numeric status, for example 429 with code
        // "too-many-requests". RetryAfter is read from the response in both branches.
        return new SyncException(code, $"Сервер ответил {(int)response.StatusCode}") { RetryAfter = HttpSyncApi.RetryDelay(response) };
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<T>(HttpSyncApi.Json, token);

            // A body that parses to null, such as the literal JSON null, becomes "server-error"
            // instead of a null result.
            return body ?? throw new SyncException("server-error", "Пустой ответ сервера");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Only parse failures are wrapped here. An HttpRequestException while reading the
            // stream, and cancellation, pass through unchanged.
            throw new SyncException("server-error", "Ответ сервера не разобрать", ex);
        }
    }

    private static string Encode(byte[] bytes)
        => Convert.ToBase64String(bytes);

    /// <summary>
    /// Request records are serialized with the shared HttpSyncApi.Json options, which decide their
    /// JSON property names.
    /// </summary>
    private sealed record NameBody(string? Name, string? DeviceKey);
    private sealed record CodeBody(string Code);
    private sealed record PublicKeyBody(string PublicKey, string? Name, string? DeviceKey = null);
    private sealed record WrappedKeyBody(string WrappedKey);
    private sealed record PublicKeyOnlyBody(string PublicKey);

    // --- Модели разбора Belvarix-сервера ---
    private sealed record VersionBody(int Protocol, long MaxAttachmentBytes, long MaxBridgeBytes, int MaxDevices);
    /// <summary>
    /// Reply records are deserialized with the same options, so their property names must match the
    /// server's fields under those rules.
    /// </summary>
    private sealed record NewBridgeBody(string BridgeId, string DeviceId, string Token, string Plan);
    private sealed record PairStartBody(string Code, DateTimeOffset ExpiresAt);
    private sealed record PairStatusBody(string? JoinerPublicKey, bool KeyDelivered);
    private sealed record PairJoinBody(string InviterPublicKey, string DeviceId, string Token);
    private sealed record PairKeyBody(string BridgeId, string WrappedKey);
    private sealed record DeviceBody(string DeviceId, string Name, string State, DateTimeOffset CreatedAt,
        DateTimeOffset? LastSeen, bool IsSelf, string? PublicKey);
    private sealed record PromoBody(string Plan, DateTimeOffset? PlanUntil, int Days);

    /// <summary>
    /// Shape of the server's error reply that ErrorAsync reads before falling back to the status
    /// code.
    /// </summary>
    private sealed record ErrorBody(string Error, string Message);
}
