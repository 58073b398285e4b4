/*
 * These tests check that devices sync stickers and attachments through a stub server. Each device
 * has its own database and secrets folder, and each test instance starts its own server.
 * InitializeAsync chooses a free loopback port for the server. NewDevice builds a device's service
 * stack and records the device so DisposeAsync can close it before the server stops and the folder
 * is removed. Pair and Bridge run the invite, join and confirm handshake so a test can start from
 * joined devices. The later tests drive SyncScheduler and SettingsViewModel the way the UI does.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using Belvarix.Core.Localization;
using Belvarix.Core.Model;
using Belvarix.Core.Services;
using Belvarix.Core.Storage;
using Belvarix.Core.Sync;
using Belvarix.Stubs.Platform;
using Belvarix.Stubs.Server;
using Belvarix.Ui.Localization;
using Belvarix.Ui.Services;
using Belvarix.Ui.ViewModels;

namespace Belvarix.Tests;

/// <summary>
/// Devices with their own data folders, joined as the program joins them, syncing through a stub
/// server of their own (BELVARIX_SERVER names the port other tests' server listens on, so the
/// devices' clients are pointed at this one).
/// </summary>
public sealed class SyncTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets a new temp folder holding the server's data and every device's data,
    /// so no state crosses tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("belvarix-sync-").FullName;
    /// <summary>
    /// Every device built by NewDevice is kept here so DisposeAsync can dispose its database.
    /// </summary>
    private readonly List<Device> _devices = [];
    /// <summary>
    /// Set in InitializeAsync, which xUnit awaits before the test body runs, hence the null! start.
    /// </summary>
    private StubServer _server = null!;

    /// <summary>
    /// xUnit's per-test token; every awaited sync step takes it so a cancelled run stops waiting.
    /// </summary>
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    public async ValueTask InitializeAsync()
    {
        // Binding port 0 makes the OS choose a free port; the listener is stopped only to learn
        // that number for the server.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The server keeps its data under "server" in the same temp folder, next to the device
        // folders.
        _server = await StubServer.Start($"https://127.0.0.1:{port}", Path.Combine(_folder, "server"));
    }

    public async ValueTask DisposeAsync()
    {
        // Databases are disposed first so their files are closed when the folder is deleted.
        _devices.ForEach(device => device.Database.Dispose());
        await _server.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// One device's services, all sharing the same database.
    /// </summary>
    private sealed record Device(BelvarixDatabase Database, StickerService Stickers, AttachmentService Attachments, SyncService Sync);

    /// <summary>
    /// Without connect, the device reaches the stub server through Trusting; a test passes its own
    /// factory to point a device elsewhere.
    /// </summary>
    private Device NewDevice(string name, Func<string, string?, HttpClient>? connect = null)
    {
        var folder = Path.Combine(_folder, name);
        var database = new BelvarixDatabase(Path.Combine(folder, "belvarix.db"));
        var stickers = new StickerService(new SqliteStickerStore(database, new JsonPayloadCodec()), TimeProvider.System);
        // Stickers are loaded first because attachments.Load takes their tombstones.
        stickers.Load();
        var attachments = new AttachmentService(new SqliteAttachmentStore(database), TimeProvider.System);
        attachments.Load(stickers.Tombstones());
        // Secrets go to a file store in the device's own folder, and Connect replaces how the
        // service builds its HTTP client.
        var sync = new SyncService(new SqliteSyncStateStore(database), new FileSecretStore(Path.Combine(folder, "secrets")),
            stickers, attachments, TimeProvider.System, _server.Address) { Connect = connect ?? Trusting };
        var device = new Device(database, stickers, attachments, sync);
        _devices.Add(device);
        return device;
    }

    /// <summary>Settings as the program opens it on a device.</summary>
    private static SettingsViewModel Settings(Device device, SettingsService settings) =>
        new(settings, new XdgAutostart(), new LoggedAudioCue(), new ReminderTests.Gate(), () => { },
            device.Stickers, null, TimeProvider.System, device.Attachments, null, null, device.Sync);

    /// <summary>
    /// Ignores the server argument and always targets _server.Address; a Bearer header is added
    /// only when a token is given.
    /// </summary>
    private HttpClient Trusting(string server, string? token)
    {
        var http = TestServer.Trusting(_server);
        http.BaseAddress = _server.Address;
        if (token is not null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    /// <summary>The Settings flow: A shows a code, B joins with it, both show the same emoji, A confirms, B takes the key.</summary>
    private static async Task Pair(Device inviting, Device joining, string name)
    {
        // Both pairing handles are disposed when Pair returns.
        using var inviter = await inviting.Sync.StartPairingAsync(Token);
        using var joiner = await joining.Sync.JoinAsync(inviter.Code, name, Token);
        // The inviter's wait returns the emoji it shows, which must equal the joiner's.
        Assert.Equal(joiner.Emoji, await inviter.WaitForJoinerAsync(Token));
        // The joiner's wait starts before the inviter confirms and is awaited only after
        // ConfirmAsync, since the key arrives through the confirm.
        var key = joiner.WaitForKeyAsync(Token);
        await inviter.ConfirmAsync(Token);
        Assert.True(await key);
        Assert.Equal(inviting.Sync.Meta.BridgeId, joining.Sync.Meta.BridgeId);
    }

    private async Task<(Device A, Device B)> Bridge()
    {
        var a = NewDevice("a");
        var b = NewDevice("b");
        // A creates the bridge alone, then B joins it through the pairing flow.
        await a.Sync.CreateBridgeAsync("A", Token);
        await Pair(a, b, "B");
        return (a, b);
    }

    [Fact]
    public async Task StickerAttachmentEditAndDeletionTravelBetweenPairedDevices()
    {
        var (a, b) = await Bridge();
        // Counts Applied events on B to check how often a pass reports changes.
        var applied = 0;
        b.Sync.Applied += (_, _) => applied++;

        var note = a.Stickers.Create(StickerColor.Blue);
        a.Stickers.Update(note.Id, note.Payload with { Text = "Milk" });
        var file = a.Attachments.Add(note.Id, "list.txt", "text/plain", "eggs, bread"u8.ToArray(), null);
        // A's first pass counts two items, the edited sticker and its attachment, and nothing in
        // the other slot.
        Assert.Equal(new SyncReport(0, 2), await a.Sync.SyncAsync(token: Token));
        Assert.Equal(2, (await b.Sync.SyncAsync(token: Token)).Received);

        // Two items arrived in one pass but Applied fired once: the event is per pass, not per
        // item.
        Assert.Equal(1, applied);
        Assert.Equal(("Milk", StickerColor.Blue), (b.Stickers.Find(note.Id)!.Payload.Text, b.Stickers.Find(note.Id)!.Payload.Color));
        Assert.Equal("list.txt", b.Attachments.For(note.Id).Single().Name);
        Assert.Equal("eggs, bread"u8.ToArray(), b.Attachments.ReadData(file.Id));

        b.Stickers.Update(note.Id, b.Stickers.Find(note.Id)!.Payload with { Text = "Milk and tea" });
        await b.Sync.SyncAsync(token: Token);
        await a.Sync.SyncAsync(token: Token);
        Assert.Equal("Milk and tea", a.Stickers.Find(note.Id)!.Payload.Text);
        // Applying B's edit on A is no edit of A's own: nothing goes back.
        Assert.Equal(new SyncReport(0, 0), await a.Sync.SyncAsync(token: Token));

        // The attachment is deleted before its sticker; after both passes B has neither.
        a.Attachments.Delete(file.Id);
        a.Stickers.Delete(note.Id);
        await a.Sync.SyncAsync(token: Token);
        await b.Sync.SyncAsync(token: Token);
        Assert.Null(b.Stickers.Find(note.Id));
        Assert.Empty(b.Attachments.For(note.Id));
    }

    [Fact]
    public async Task EditsMadeOnBothSidesOfflineEndInOneConflictCopyOnBoth()
    {
        var (a, b) = await Bridge();
        var note = a.Stickers.Create();
        a.Stickers.Update(note.Id, note.Payload with { Text = "Plan" });
        await a.Sync.SyncAsync(token: Token);
        await b.Sync.SyncAsync(token: Token);

        // Both sides edit the same text before either syncs. A pushes first, B meets the clash on
        // its pass, and A's third pass fetches what B resolved.
        a.Stickers.Update(note.Id, a.Stickers.Find(note.Id)!.Payload with { Text = "Plan: beach" });
        b.Stickers.Update(note.Id, b.Stickers.Find(note.Id)!.Payload with { Text = "Plan: mountains" });
        await a.Sync.SyncAsync(token: Token);
        await b.Sync.SyncAsync(token: Token);
        await a.Sync.SyncAsync(token: Token);

        foreach (var device in new[] { a, b })
        {
            // Each device must hold both texts, with exactly one sticker tagged as a conflict
            // copy.
            var texts = device.Stickers.Snapshot().Select(sticker => sticker.Payload.Text).Order().ToList();
            Assert.Equal(["Plan: beach", "Plan: mountains"], texts);
            Assert.Single(device.Stickers.Snapshot(), sticker => sticker.Payload.Tags.Any(ConflictCopies.IsTag));
        }
    }

    [Fact]
    public async Task RevokedDeviceIsToldSoAndTheOthersGoOnUnderTheNewKey()
    {
        var (a, b) = await Bridge();
        var c = NewDevice("c");
        await Pair(a, c, "C");
        var before = a.Stickers.Create();
        a.Stickers.Update(before.Id, before.Payload with { Text = "Before the revoke" });
        await a.Sync.SyncAsync(token: Token);

        // A revokes B; the call's result is empty here.
        Assert.Empty(await a.Sync.RevokeAsync(b.Sync.Meta.DeviceId!));
        // B's next pass fails with Revoked set, and B is left disconnected.
        var refused = await Assert.ThrowsAsync<SyncException>(() => b.Sync.SyncAsync(token: Token));
        Assert.True(refused.Revoked);
        Assert.False(b.Sync.Connected);
        // Joining again right after, given only the new key, it reads what was sealed before.
        await Pair(a, b, "B");
        await b.Sync.SyncAsync(token: Token);
        Assert.Equal("Before the revoke", b.Stickers.Find(before.Id)!.Payload.Text);

        var note = a.Stickers.Create();
        a.Stickers.Update(note.Id, note.Payload with { Text = "After the revoke" });
        await a.Sync.SyncAsync(token: Token);
        await c.Sync.SyncAsync(token: Token);
        Assert.Equal("After the revoke", c.Stickers.Find(note.Id)!.Payload.Text);
        // The three devices are A, B after rejoining, and C.
        Assert.Equal(3, (await a.Sync.DevicesAsync()).Count);

        // Leaving, as Settings does it: the device takes itself off and forgets the bridge.
        Assert.Empty(await c.Sync.RevokeAsync(c.Sync.Meta.DeviceId!));
        // Disconnect makes C forget the bridge locally after it has taken itself off the server.
        c.Sync.Disconnect();
        Assert.False(c.Sync.Connected);
        Assert.DoesNotContain(await a.Sync.DevicesAsync(), device => device.Name == "C");
    }

    [AvaloniaFact]
    public async Task SchedulerInEventModePassesAtStartAndStopWaitsForThePass()
    {
        var (a, b) = await Bridge();
        var settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        // OnEvents mode, with a new sticker on A waiting to go out.
        settings.Update(settings.Current with { SyncMode = SyncMode.OnEvents });
        a.Stickers.Create();

        var scheduler = new SyncScheduler(a.Sync, settings, TimeProvider.System);
        // Stop comes right after Start, so B receiving one item shows the start pass ran and Stop
        // waited for it to end.
        scheduler.Start(passOnStart: true);
        scheduler.Stop();
        Assert.Equal(1, (await b.Sync.SyncAsync(token: Token)).Received);
    }

    [AvaloniaFact]
    public async Task PassBeforeTheBridgeLeavesSyncNowWorkingAfterIt()
    {
        var a = NewDevice("a");
        // The default settings are used, and no pass runs at start.
        var scheduler = new SyncScheduler(a.Sync, new SettingsService(Path.Combine(_folder, "settings.json")), TimeProvider.System);
        scheduler.Start(passOnStart: false);
        // SyncNow runs before any bridge exists; the scheduler must survive it.
        scheduler.SyncNow();
        await a.Sync.CreateBridgeAsync("A", Token);
        a.Stickers.Create();

        // After the bridge is created, SyncNow then Stop must leave a completed pass, seen in
        // SyncedAt.
        scheduler.SyncNow();
        scheduler.Stop();
        Assert.NotNull(a.Sync.Meta.SyncedAt);
    }

    [AvaloniaFact]
    public async Task TheyDifferWithTheServerGoneEndsPairingAndSaysSo()
    {
        var a = NewDevice("a");
        await a.Sync.CreateBridgeAsync("A", Token);
        // The settings model is opened over a device already in a bridge.
        var model = Settings(a, new SettingsService(Path.Combine(_folder, "settings.json")));
        await model.InviteCommand.ExecuteAsync(null);
        Assert.Equal(SyncScreen.Invite, model.SyncScreen);

        // The server is gone before the user says the emoji differ. Cancelling the invite then
        // fails, and the screen must fall back to Connected with the offline message.
        await _server.DisposeAsync();
        await model.EmojiDifferCommand.ExecuteAsync(null);

        Assert.Equal((SyncScreen.Connected, Localizer.Instance.T.SyncErrorOffline), (model.SyncScreen, model.SyncStatus));
        // Detaching unhooks the model from the services it watches.
        model.Detach();
    }

    [AvaloniaFact]
    public async Task CancelWhileJoinStillWaitsOnTheServerEndsTheStep()
    {
        // A server that takes the connection and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The listener is started but never answers, so the join request hangs until cancelled.
        var b = NewDevice("b", (_, _) => new HttpClient { BaseAddress = new Uri($"https://{silent.LocalEndpoint}/") });
        var model = Settings(b, new SettingsService(Path.Combine(_folder, "settings.json")));
        model.JoinCode = "ABC-DEF";

        var join = model.JoinCommand.ExecuteAsync(null);
        // Cancel runs while the join is still pending, and awaiting join afterwards must finish
        // with the screen Off and not busy.
        model.CancelSyncStepCommand.Execute(null);
        await join;

        Assert.Equal((SyncScreen.Off, false), (model.SyncScreen, model.SyncBusy));
        model.Detach();
    }

    /// <summary>The licence rule as Settings applies it: a free bridge is refused the Pro modes, a paid one gets them.</summary>
    [AvaloniaFact]
    public async Task ProModesAreRefusedOnTheFreePlanAndManualStaysChecked()
    {
        var a = NewDevice("a");
        await a.Sync.CreateBridgeAsync("A", Token);
        var settings = new SettingsService(Path.Combine(_folder, "settings.json"));
        var model = Settings(a, settings);
        var told = new List<string?>();
        // Records every property name raised so the test can check the mode buttons were told to
        // refresh.
        model.PropertyChanged += (_, e) => told.Add(e.PropertyName);

        // On the free plan the Pro notice shows and the saved mode stays Manual. IsModeEvents is
        // still raised so a checked Events button reverts to Manual.
        await model.UseEventSyncCommand.ExecuteAsync(null);
        Assert.True(model.ShowProOnly);
        Assert.Equal(SyncMode.Manual, settings.Current.SyncMode);
        Assert.Contains(nameof(model.IsModeEvents), told);
        Assert.True(model.IsModeManual);

        // The stub server grants Pro to this bridge for 30 days, and the same command then
        // succeeds and saves OnEvents.
        _server.GrantPro(a.Sync.Meta.BridgeId!, DateTimeOffset.UtcNow.AddDays(30));
        await model.UseEventSyncCommand.ExecuteAsync(null);
        Assert.False(model.ShowProOnly);
        Assert.Equal(SyncMode.OnEvents, settings.Current.SyncMode);
        model.Detach();
    }
}
