using System.Net;
using System.Text;

namespace Belvarix.Core.Services.Reports;

/// <summary>Posts a report to the handler. One shape and one header, for the desktop and for Android alike.</summary>
public sealed class ReportSender
{
    /// <summary>Where a report goes; under <see cref="ServerAddress"/> when BELVARIX_SERVER is set.</summary>
    public static readonly Uri Endpoint = ServerAddress.Resolve(new("https://api.notes.example/report"));

    /// <summary>Query, body and reply fit well inside this; what does not is no reason to stay in line behind other reports.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly string _key;

    /// <summary>
    /// <paramref name="key"/> is sent when it is not empty; a blank one simply sends none.
    /// </summary>
    public ReportSender(HttpClient http, string key)
    {
        _http = http;
        _key = key;
    }

    /// <summary>
    /// One attempt at sending a report.
    /// </summary>
    /// <remarks>
    /// Its own timeout rather than the client's: a crash report is made after something has already gone
    /// wrong, and it must not sit there for as long as a sync call is allowed to.
    /// </remarks>
    public async Task<ReportOutcome> SendAsync(ErrorReport report, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(report.ToJson(), Encoding.UTF8, "application/json"),
        };
        // The header is left off entirely rather than sent empty.
        if (!string.IsNullOrEmpty(_key))
            request.Headers.Add("X-Belvarix-Key", _key);

        // Linked to the caller's token, so either the caller or the timer can stop the send.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(Timeout);
        try
        {
            // Disposing the reply releases the connection; the body is never read.
            using var reply = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            // The success check comes first; 429 is kept apart from other client errors so it can
            // be handled differently, and any 5xx is treated as the handler being unreachable.
            return reply.StatusCode switch
            {
                _ when reply.IsSuccessStatusCode => ReportOutcome.Sent,
                HttpStatusCode.TooManyRequests => ReportOutcome.TooMany,
                >= HttpStatusCode.InternalServerError => ReportOutcome.Offline,
                _ => ReportOutcome.Rejected,
            };
        }
        catch (HttpRequestException)
        {
            // A network failure is reported as Offline, the same as a server error, so the caller
            // can try again later.
            return ReportOutcome.Offline;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The reply did not come in time.
            return ReportOutcome.Offline;
        }
    }
}
