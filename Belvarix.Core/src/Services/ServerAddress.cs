namespace Belvarix.Core.Services;

/// <summary>
/// The one setting that points every server address at this machine: the environment variable
/// <c>BELVARIX_SERVER</c> (a base URL such as <c>https://127.0.0.1:5443/</c>), read once at start.
/// Without it the program's own addresses stand.
/// </summary>
public static class ServerAddress
{
    public const string Variable = "BELVARIX_SERVER";

    /// <summary>The base address every server call goes to instead of its own, or null.</summary>
    public static Uri? Override { get; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable(Variable), UriKind.Absolute, out var address) ? address : null;

    /// <summary>
    /// <paramref name="own"/> as it stands, or its path under <see cref="Override"/> when that is set:
    /// <c>https://api.notes.example/report</c> becomes <c>https://127.0.0.1:5443/report</c>.
    /// </summary>
    public static Uri Resolve(Uri own) =>
        Override is null ? own : new Uri(Override.AbsoluteUri.TrimEnd('/') + "/" + own.PathAndQuery.TrimStart('/'));
}
