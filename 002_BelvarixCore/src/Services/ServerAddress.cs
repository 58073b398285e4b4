namespace Belvarix.Core.Services;

/// <summary>
/// The setting <c>BELVARIX_SERVER</c> (a base URL such as <c>https://127.0.0.1:5443/</c>), read once
/// at start: when set, every server address of the program points there instead of the product's own.
/// </summary>
public static class ServerAddress
{
    /// <summary>The base address from <c>BELVARIX_SERVER</c>; null when it is not set.</summary>
    public static Uri? Override { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable("BELVARIX_SERVER"), UriKind.Absolute, out var server)
            ? new Uri(server.AbsoluteUri.TrimEnd('/') + "/")
            : null;

    /// <summary>
    /// <paramref name="own"/> as it stands, or its path under <see cref="Override"/> when that is set:
    /// <c>https://api.notes.example/report</c> becomes <c>https://127.0.0.1:5443/report</c>.
    /// </summary>
    public static Uri Resolve(Uri own) =>
        Override is null ? own : new Uri(Override, own.PathAndQuery.TrimStart('/'));
}
