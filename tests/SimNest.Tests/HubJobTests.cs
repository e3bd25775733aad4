/*
 * Job tests through the joined code against the stand-in servers (stubs/SimNest.Stubs.Servers):
 * the agent's Hub link (J1/J4: hello, Connected, ping; a rejected token stops the retries), the
 * update check (J15: a newer version downloaded and verified, a wrong sha256 leaves no file) and
 * the vendor HTTP box provider (J17: ports, inbox cursor, send, switch by port and by phone).
 */
using SimNest.Core.Agent;
using SimNest.Core.Config;
using SimNest.Core.Providers;
using SimNest.Core.Update;
using SimNest.Stubs.Servers;
using Xunit;

namespace SimNest.Tests;

public sealed class HubJobTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "simnest-tests-" + Guid.NewGuid().ToString("N"));
    private readonly VendorStub _vendor = new();

    public Task InitializeAsync() => _vendor.StartAsync(0);

    public async Task DisposeAsync()
    {
        await _vendor.DisposeAsync();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>The settings a user would save: Hub, vendor box, data folder, short timings.</summary>
    private AppConfig Config(string hubUrl, string token) => new()
    {
        HubUrl = hubUrl,
        DeviceCode = "DEV-T",
        DeviceToken = token,
        Provider = "dangdangmao_api",
        Dangdangmao = { BaseUrl = _vendor.Url },
        DataDir = _dir,
        PollMs = 200,
        PingIntervalMs = 300,
        ReconnectMinMs = 200,
        ReconnectMaxMs = 400,
    };

    private static bool IsHello(System.Text.Json.JsonElement f) => f.GetProperty("t").GetString() == "hello";

    [Fact]
    public async Task AgentSaysHelloGetsConnectedAndPings()
    {
        await using var hub = new HubStub("DEV-T", "tok-good");
        await hub.StartAsync();
        using var http = new HttpClient();
        using var agent = new ClientAgent(Config(hub.Url, "tok-good"), null, null, null, null, http);
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        agent.ConnectionChanged += (_, up) => { if (up) connected.TrySetResult(); };

        await agent.StartAsync(CancellationToken.None);

        var hello = await hub.WaitForFrameAsync("hello", Wait);
        Assert.Equal("dangdangmao_api", hello.GetProperty("provider").GetString());
        await connected.Task.WaitAsync(Wait);
        Assert.True(agent.Connected);
        await hub.WaitForFrameAsync("ping", Wait);
    }

    [Fact]
    public async Task RejectedTokenRaisesAuthFailedAndStopsRetrying()
    {
        await using var hub = new HubStub("DEV-T", "tok-good");
        await hub.StartAsync();
        using var http = new HttpClient();
        using var agent = new ClientAgent(Config(hub.Url, "tok-wrong"), null, null, null, null, http);
        var failed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        agent.AuthFailed += (_, message) => failed.TrySetResult(message);

        await agent.StartAsync(CancellationToken.None);
        await failed.Task.WaitAsync(Wait);

        // Seven reconnect-min intervals: a retrying agent would have said hello again by now.
        await Task.Delay(1500);
        Assert.Single(hub.Frames, IsHello);
        Assert.False(agent.Connected);
    }

    [Fact]
    public async Task UpdateDownloadsOnlyAVerifiedNewerBundle()
    {
        var served = Directory.CreateDirectory(Path.Combine(_dir, "srv")).FullName;
        var bundle = Path.Combine(served, "SimNest-Setup.exe");
        var bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(bundle, bytes);
        await using var update = new UpdateStub(served, "99.0.0", "SimNest-Setup.exe");
        await update.StartAsync();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var checker = new UpdateChecker(http);

        var info = await checker.GetLatestAsync(update.Url, CancellationToken.None);
        Assert.NotNull(info);
        Assert.True(UpdateChecker.IsNewer(ClientAgent.Version, info!.Version));
        var target = Path.Combine(_dir, "dl", "SimNest-Setup-" + info.Version + ".exe");
        await checker.DownloadAndVerifyAsync(info, target, CancellationToken.None);
        Assert.Equal(bytes, File.ReadAllBytes(target));

        // The bundle is replaced after latest.json was read: its sha256 no longer matches.
        File.WriteAllBytes(bundle, bytes.Reverse().ToArray());
        var tampered = Path.Combine(_dir, "dl", "tampered.exe");
        await Assert.ThrowsAsync<InvalidOperationException>(() => checker.DownloadAndVerifyAsync(info, tampered, CancellationToken.None));
        Assert.False(File.Exists(tampered));
    }

    [Fact]
    public async Task VendorBoxMapsPortsFollowsTheInboxSendsAndSwitches()
    {
        var ct = CancellationToken.None;
        using var http = new HttpClient();
        using var provider = ProviderFactory.Create(Config(string.Empty, "tok"), null, null, http);
        var raised = new List<string>();
        provider.SmsReceived += (_, sms) => raised.Add(sms.Ref);
        await provider.InitAsync(ct);

        var ports = await provider.ListPortsAsync(ct);
        Assert.Equal(new[] { "COM1", "COM2", "COM3" }, ports.Select(p => p.Com));
        Assert.All(ports, p => Assert.Equal(("online", 1), (p.Status, p.Slot)));
        Assert.Equal(("Smart", "PH", 21), (ports[0].Carrier, ports[0].Country, ports[0].Signal));
        Assert.False(DangdangmaoApiProvider.IsOnlineState("disconnected") || DangdangmaoApiProvider.IsOnlineState("not ready"));
        // The client has sent requests now; another provider can still share it.
        using (new DangdangmaoApiProvider(new DangdangmaoOptions(), http)) { }

        // The cursor starts at the newest id: what was there before is not read.
        var oldId = _vendor.AddIncomingSms("COM1", "+639990000001", "old");
        var start = await provider.ReadInboxAsync(null, ct);
        Assert.Empty(start.Items);
        Assert.Equal(oldId, start.Cursor);

        var newId = _vendor.AddIncomingSms("COM2", "+639990000002", "code 4711");
        var page = await provider.ReadInboxAsync(start.Cursor, ct);
        var sms = Assert.Single(page.Items);
        Assert.Equal(("COM2", ports[1].Msisdn, "+639990000002", "code 4711"), (sms.Com, sms.Msisdn, sms.Sender, sms.Body));
        Assert.Equal(newId, page.Cursor);

        // Sent from COM1 to the box's own number on COM3, the text comes back in the inbox.
        await provider.SendSmsAsync("COM1", ports[2].Msisdn, "hello 3", ct);
        var own = await provider.ReadInboxAsync(page.Cursor, ct);
        sms = Assert.Single(own.Items);
        Assert.Equal(("COM3", ports[0].Msisdn, "hello 3"), (sms.Com, sms.Sender, sms.Body));
        Assert.True(own.Cursor > page.Cursor);
        Assert.Equal(new[] { page.Items[0].Ref, sms.Ref }, raised);

        // Switch COM2 to slot 3 by port, then back to its first SIM by phone number.
        await provider.SwitchSimAsync("COM2", 3, ct);
        var switched = (await provider.ListPortsAsync(ct))[1];
        Assert.Equal(3, switched.Slot);
        Assert.NotEqual(ports[1].Msisdn, switched.Msisdn);
        await provider.SwitchByPhoneAsync(ports[1].Msisdn, ct);
        var back = (await provider.ListPortsAsync(ct))[1];
        Assert.Equal((1, ports[1].Msisdn), (back.Slot, back.Msisdn));
    }
}
