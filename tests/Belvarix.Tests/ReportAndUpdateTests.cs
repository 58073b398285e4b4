/*
 * Exercises report sending and self-update against a local HTTPS StubServer, plus the update
 * card's postpone rule. TestServer picks one free loopback port and points BELVARIX_SERVER at it
 * from a module initializer, so the variable is set before any test code reads it. It also hands
 * out HttpClients that trust the server's own certificate. Every test in the class reuses that
 * port, so each test starts and disposes its own server over a temp folder, one test at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Belvarix.Core.Localization;
using Belvarix.Core.Services;
using Belvarix.Core.Services.Reports;
using Belvarix.Desktop.Platform;
using Belvarix.Stubs.Server;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;
using Belvarix.Ui.Views;

namespace Belvarix.Tests;

/// <summary>
/// The stub server for this test process, on a free loopback port that BELVARIX_SERVER names
/// (read once, so it is set before anything reads it).
/// </summary>
internal static class TestServer
{
    /// <summary>
    /// Computed once, when TestServer is first touched; the module initializer touches it, so the
    /// environment variable and Start always agree on the port.
    /// </summary>
    public static readonly int Port = FreePort();

    /// <summary>
    /// Runs when the test assembly loads, before any test can read the variable.
    /// </summary>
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

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. The listener stops when disposed,
    /// leaving the port for the server to take.
    /// </summary>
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

    /// <summary>
    /// Removes the server's files and any downloaded or staged update with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [AvaloniaFact]
    public async Task Report_reaches_the_server_and_says_offline_once_it_stops()
    {
        var server = await TestServer.Start(Path.Combine(_folder, "server"));
        using var http = TestServer.Trusting(server);
        // As StickerHost opens the report window.
        var sent = new ReportViewModel(new ReportSender(http, AppInfo.ReportKey!))
        {
            Description = "The stack did not open",
            Contact = "me@mail.test",
        };

        // A successful submit sets a status that is not a failure, and the server keeps exactly
        // one report file holding both fields.
        await sent.SubmitCommand.ExecuteAsync(null);

        Assert.Equal((true, false), (sent.HasStatus, sent.IsFailure));
        var kept = File.ReadAllText(Assert.Single(server.Reports));
        Assert.Contains("The stack did not open", kept);
        Assert.Contains("me@mail.test", kept);

        // Once the server is disposed, nothing listens on the port, so the next submit fails and
        // shows the offline text in whichever language the localizer is using.
        await server.DisposeAsync();
        var offline = new ReportViewModel(new ReportSender(http, AppInfo.ReportKey!)) { Description = "Again" };
        await offline.SubmitCommand.ExecuteAsync(null);

        Assert.Equal((true, true), (offline.HasStatus, offline.IsFailure));
        Assert.Contains(offline.StatusText, new[] { Texts.English.ReportOffline, Texts.Russian.ReportOffline });
        sent.Detach();
        offline.Detach();
    }

    [AvaloniaFact]
    public async Task A_newer_published_build_is_downloaded_staged_and_announced()
    {
        var build = Directory.CreateDirectory(Path.Combine(_folder, "build")).FullName;
        // The published build is a folder with one file of known content, published as version
        // 99.1.0 and later compared byte for byte after staging.
        File.WriteAllText(Path.Combine(build, "Belvarix.dll"), "new build");
        await using var server = await TestServer.Start(Path.Combine(_folder, "server"));
        server.Publish(build, "99.1.0");
        using var http = TestServer.Trusting(server);
        var updater = new DesktopUpdater(http, Path.Combine(_folder, "data", "update"));
        // As StickerHost starts it.
        var updates = new UpdateScheduler(updater);
        var downloaded = new TaskCompletionSource<string>();
        // The Downloaded handler completes the task with the version string it reports.
        updates.Downloaded += downloaded.SetResult;

        updates.Start();

        // The scheduler works in the background, so the test waits up to 30 seconds for the
        // download event.
        Assert.Equal("99.1.0", await downloaded.Task.WaitAsync(TimeSpan.FromSeconds(30), TestContext.Current.CancellationToken));
        Assert.Equal("99.1.0", updates.Ready);
        // Asking the updater again returns the staged folder's path, whose file must match what
        // was published.
        var staged = await updater.CheckAndDownloadAsync(TestContext.Current.CancellationToken);
        Assert.Equal("new build", File.ReadAllText(Path.Combine(staged!, "Belvarix.dll")));
        updates.Stop();
    }

    [AvaloniaFact]
    public void The_update_card_names_the_version_and_Later_keeps_it_away_for_a_day()
    {
        var settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        // The postponement is computed from real wall-clock time, and the checks below are offsets
        // from this instant.
        var now = DateTimeOffset.UtcNow;
        // As StickerHost shows the card and postpones on "Later".
        var model = new UpdateCardViewModel("99.1.0", settings, () => { },
            () => settings.Update(UpdatePrompt.Postpone(settings.Current, "99.1.0", now)));
        // Shown in the headless platform so the window builds a visual tree that can be searched
        // for the title.
        var card = new UpdateCardWindow { DataContext = model };
        card.Show();

        Assert.Contains(card.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == model.Title);
        model.LaterCommand.Execute(null);

        // After Later at now, the card stays hidden 23 hours on, and shows again once HideFor has
        // passed.
        Assert.False(UpdatePrompt.ShouldShow("99.1.0", settings.Current, now.AddHours(23)));
        Assert.True(UpdatePrompt.ShouldShow("99.1.0", settings.Current, now + UpdatePrompt.HideFor));
        card.Close();
    }
}
