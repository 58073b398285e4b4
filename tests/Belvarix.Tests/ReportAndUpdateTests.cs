using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Belvarix.Core.Services.Reports;
using Belvarix.Stubs.Server;

namespace Belvarix.Tests;

/// <summary>
/// The stub server for this test process, on a free loopback port that BELVARIX_SERVER names
/// (read once, so it is set before anything reads it).
/// </summary>
internal static class TestServer
{
    public static readonly int Port = FreePort();

    [ModuleInitializer]
    internal static void PointAtStub() =>
        Environment.SetEnvironmentVariable("BELVARIX_SERVER", $"https://127.0.0.1:{Port}/");

    public static Task<StubServer> Start(string folder) => StubServer.Start($"https://127.0.0.1:{Port}", folder);

    /// <summary>A client that trusts the server's self-signed certificate, as SSL_CERT_FILE does for the program.</summary>
    public static HttpClient Trusting(StubServer server) => new(new SocketsHttpHandler
    {
        SslOptions =
        {
            CertificateChainPolicy = new X509ChainPolicy
            {
                TrustMode = X509ChainTrustMode.CustomRootTrust,
                CustomTrustStore = { server.Certificate },
            },
        },
    });

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

// One class: its tests share the server's port, so they run one after another.
public sealed class ReportAndUpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("belvarix-stub-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task ReportReachesTheServerAndIsOfflineOnceItStops()
    {
        var server = await TestServer.Start(Path.Combine(_folder, "server"));
        using var http = TestServer.Trusting(server);
        var sender = new ReportSender(http, string.Empty);
        var report = ErrorReport.Create("1.0.0", "Linux", "en-US", "The stack did not open", "me@mail.test", "log line", "");

        Assert.Equal(ReportOutcome.Sent, await sender.SendAsync(report, TestContext.Current.CancellationToken));
        Assert.Contains("The stack did not open", File.ReadAllText(Assert.Single(server.Reports)));

        await server.DisposeAsync();
        Assert.Equal(ReportOutcome.Offline, await sender.SendAsync(report, TestContext.Current.CancellationToken));
    }
}
