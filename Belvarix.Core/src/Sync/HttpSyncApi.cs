/*
 * Maps sync operations onto a bridge server's HTTP endpoints under v1/, converting private JSON
 * wire records to and from the domain types. Bridge, pull, push and upload requests go through
 * SendAsync, which turns transport failures into an "offline" SyncException and non-success
 * statuses into a SyncException whose code comes from the error body or the status. Successful
 * bodies are then parsed by Read, which reports unparseable or null JSON as "server-error". Item
 * blobs travel inside JSON as base64 strings, while UploadAsync and DownloadAsync send and receive
 * raw octet streams.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvarix.Core.Sync;

/// <summary>
/// HTTP-реализация <see cref="ISyncApi"/>.
/// </summary>
public sealed class HttpSyncApi : ISyncApi
{
    // Тела строчными camelCase, как принимает сервер; null поля (Blob, когда нет
    // файла) не шлём — в JSON должен быть отсутствующий ключ, а не null.
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Field order differs from the BridgeState constructor, so BridgeAsync passes the values in a
    /// different order by hand.
    /// </summary>
    private sealed record BridgeBody(
        string BridgeId,
        string Plan,
        long UsedBytes,
        int Devices,
        long LastSeq,
        DateTimeOffset? PlanUntil,
        bool DeviceKeyKnown);
    /// <summary>
    /// Blob is null when the server's JSON has no blob key.
    /// </summary>
    private sealed record ItemBody(string Kind, string Id, long Seq, bool Deleted, string? Blob);
    private sealed record ItemsBody(IReadOnlyList<ItemBody> Items, long LastSeq, bool HasMore);
    private sealed record PushItemBody(string Kind, string Id, long BaseSeq, bool Deleted, string? Blob);
    private sealed record PushBody(IReadOnlyList<PushItemBody> Items);
    private sealed record AcceptedBody(string Id, long Seq);
    /// <summary>
    /// Accepted pairs each pushed id with its new Seq; conflicting items come back whole and are
    /// converted like pulled items.
    /// </summary>
    private sealed record PushResultBody(IReadOnlyList<AcceptedBody> Accepted, IReadOnlyList<ItemBody> Conflicts, long LastSeq);
    private sealed record ErrorBody(string Error, string Message);

    private HttpClient http;

    public HttpSyncApi(HttpClient http) { this.http = http; }

    /// <summary>Готовый клиент к бриджу по адресу и токену.</summary>
    public static HttpClient Client(string server, string? token)
    {
        var http = new HttpClient
        {
            BaseAddress = new Uri(server.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        // With a null token no Authorization header is set at all.
        if (token != null)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return http;
    }

    public async Task<BridgeState> BridgeAsync(CancellationToken token = default)
    {
        // The request is passed as a lambda so it starts inside SendAsync's try and its failures
        // are translated there.
        var body = await Read<BridgeBody>(await SendAsync(() => http.GetAsync("v1/bridge", token), token), token);
        return new BridgeState(body.Plan, body.PlanUntil, body.LastSeq, body.UsedBytes, body.Devices, body.DeviceKeyKnown);
    }

    public async Task<RemotePage> PullAsync(long after, int wait = 0, CancellationToken token = default)
    {
        // wait is appended only when positive: after=42, wait=30 gives
        // "v1/items?after=42&wait=30", while wait=0 gives just "v1/items?after=42".
        string query = $"v1/items?after={after}" + (wait > 0 ? $"&wait={wait}" : string.Empty);
        var body = await Read<ItemsBody>(await SendAsync(() => http.GetAsync(query, token), token), token);
        return new RemotePage(body.Items.Select(Item).ToList(), body.LastSeq, body.HasMore);
    }

    public async Task<PushOutcome> PushAsync(IReadOnlyList<OutgoingItem> items, CancellationToken token = default)
    {
        // A null Blob stays null, so WhenWritingNull drops the key instead of sending an empty
        // string.
        var request = new PushBody(items.Select(item => new PushItemBody(item.Kind, item.Id, item.BaseSeq, item.Deleted, item.Blob == null ? null : Convert.ToBase64String(item.Blob))).ToList());
        var body = await Read<PushResultBody>(await SendAsync(() => http.PostAsJsonAsync("v1/items", request, Json, token), token), token);
        return new PushOutcome(
            body.Accepted.ToDictionary(accepted => accepted.Id, accepted => accepted.Seq),
            body.Conflicts.Select(Item).ToList(),
            body.LastSeq);
    }

    public async Task UploadAsync(string id, Stream data, CancellationToken token = default)
    {
        var content = new StreamContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        await SendAsync(() => http.PutAsync("v1/blobs/" + id, content, token), token);
    }

    public async Task<Stream?> DownloadAsync(string id, CancellationToken token = default)
    {
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the blob is not buffered and the
            // returned stream reads from the connection.
            response = await http.GetAsync("v1/blobs/" + id, HttpCompletionOption.ResponseHeadersRead, token);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new SyncException("offline", "Сервер моста не отвечает", error);
        }
        // 404 is checked before EnsureAsync so a missing blob yields null rather than a
        // "not-found" exception.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
        await EnsureAsync(response, token);
        return await response.Content.ReadAsStreamAsync(token);
    }

    // Запрос с одним обработчиком сетевых сбоев и разбором тела ошибки сервера.
    private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, CancellationToken token)
    {
        HttpResponseMessage response;
        try
        {
            response = await send();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new SyncException("offline", "Сервер моста не отвечает", error);
        }
        await EnsureAsync(response, token);
        return response;
    }

    private static async Task EnsureAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var body = await Error(response, token);
        throw new SyncException(body.Error, body.Message) { RetryAfter = RetryDelay(response) };
    }

    /// <summary>
    /// A delta wins over an absolute date; a date already past gives a negative span, and no header
    /// gives null.
    /// </summary>
    internal static TimeSpan? RetryDelay(HttpResponseMessage response)
        => response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;

    // Код ошибки — из тела сервера; если разобрать не вышло, сводим статус
    // к тем же кодам, по которым клиент сообщает нужные действия.
    private static async Task<ErrorBody> Error(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, token);
            // A parsed body with a null or empty Error falls through to the status mapping below.
            if (body != null && body.Error is { Length: > 0 })
            {
                return body;
            }
        }
        catch (Exception error) when (error is JsonException or HttpRequestException or NotSupportedException)
        {
        }
        // Statuses not listed, such as 500 or 503, become "server-error".
        string code = (int)response.StatusCode switch
        {
            401 => "unauthorized",
            403 => "pending",
            404 => "not-found",
            429 => "too-many-requests",
            507 => "bridge-full",
            _ => "server-error",
        };
        return new ErrorBody(code, $"Сервер ответил {(int)response.StatusCode}");
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<T>(Json, token);
            // A body of literal JSON null deserializes to null and is reported as an empty
            // response.
            return body ?? throw new SyncException("server-error", "Пустой ответ сервера");
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            throw new SyncException("server-error", "Ответ сервера не разобрать", error);
        }
    }

    private static RemoteItem Item(ItemBody body)
        => new(body.Kind, body.Id, body.Seq, body.Deleted, body.Blob == null ? null : Convert.FromBase64String(body.Blob));
}
