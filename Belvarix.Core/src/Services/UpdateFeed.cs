using System.Text.Json;

namespace Belvarix.Core.Services;

/// <summary>A published build: its version and where to download it.</summary>
public sealed record PublishedUpdate(string Version, Uri Download);

/// <summary>
/// Reads the small update file the site publishes.
/// </summary>
public static class UpdateFeed
{
    /// <summary>Where the app looks on Android.</summary>
    public static readonly Uri Android = new("https://notes.example/updates/android.json");

    /// <summary>Where Android builds are published.</summary>
    public static readonly Uri AndroidDownload = new("https://notes.example/download/android");

    /// <summary>Where the desktop app looks; under <see cref="ServerAddress"/> when BELVARIX_SERVER is set.</summary>
    public static readonly Uri Desktop = ServerAddress.Resolve(new("https://notes.example/updates/desktop.json"));

    /// <summary>The version and download if the file is well formed, otherwise nothing.</summary>
    public static PublishedUpdate? Parse(string json)
    {
        // Anything other than well-formed JSON with a string "version" that parses as a number and
        // an absolute https "url" gives null rather than an exception.
        try
        {
            using var tree = JsonDocument.Parse(json);
            var root = tree.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("url", out var link)
                || link.ValueKind != JsonValueKind.String
                || Number(version.GetString()!) is null
                || !Uri.TryCreate(link.GetString(), UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
                return null;
            // The version is kept as written, suffix included, so IsNewer can still see the dash.
            return new PublishedUpdate(version.GetString()!, uri);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the published build is newer than the one that is running. A build
    /// with a suffix after a dash comes before the plain build of the same number.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        var offered = Number(candidate);
        var running = Number(current);
        // An unreadable version on either side never counts as newer, so no prompt appears.
        if (offered is null || running is null)
            return false;
        // Numbers decide first; only on a tie does the suffix matter: "2.1.0" is newer than
        // running "2.1.0-beta", but "2.1.0-beta" is not newer than "2.1.0".
        var order = offered.CompareTo(running);
        return order != 0 ? order > 0 : !candidate.Contains('-') && current.Contains('-');
    }

    private static Version? Number(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Only the part before the first dash is parsed, so "1.4.2-rc1" reads as 1.4.2.
        var dash = text.IndexOf('-');
        return Version.TryParse(dash < 0 ? text : text[..dash], out var number) ? number : null;
    }
}
