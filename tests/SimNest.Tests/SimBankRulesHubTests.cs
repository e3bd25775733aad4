/*
 * Job tests through the joined code (ProviderFactory, CompositeProvider over SerialAtProvider and
 * KumaoSimBank, LocalTaskRunner, ClientAgent) over the device stand-ins (stubs/SimNest.Stubs:
 * modems COM101/COM102 fed by bank channels 1/2, the bank on COM33) and the Hub stand-in: the SIM
 * bank (J11: handshake or not detected, positions, switch/next/reset, slot column, switch by
 * phone), the local rules (J12: restart on no signal up to the retry limit, restart on no SMS once
 * a limit, rotation skipped by a provider that cannot switch) and the Hub commands (J16: every cmd type answers cmd_result).
 */
using System.Text.Json;
using SimNest.Core.Agent;
using SimNest.Core.Config;
using SimNest.Core.Ports;
using SimNest.Core.Providers;
using SimNest.Core.Tasks;
using SimNest.Stubs;
using SimNest.Stubs.Servers;
using Xunit;

namespace SimNest.Tests;

/// <summary>
/// Each test builds its own provider or agent over this instance's DeviceBench and temp folder.
/// xUnit makes a new instance for every test method, so bench state, SIM positions and data files
/// are not carried from one test to the next.
/// </summary>
public sealed class SimBankRulesHubTests : IDisposable
{
    /// <summary>
    /// One minute caps every polling loop in PortsAsync, the wait for the Hub connection and each
    /// Hub command round trip.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The GUID gives each test instance its own DataDir, so runs never share stored state. Config
    /// passes it to every provider and agent.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "simnest-bank-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A rebooted bench modem stays in the init state for this 500 ms boot wait before it reopens.
    /// The restart tests wait that out before the next tick.
    /// </summary>
    private readonly DeviceBench _bench = new(bootMs: 500);

    public void Dispose()
    {
        // The delete is recursive. The Exists check covers tests that never created the data
        // folder.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>The settings a user would save for the bench with its SIM bank, short timings.</summary>
    private AppConfig Config(bool bank = true, string bankPort = "/dev/ttyUSB33", string hubUrl = "") => new()
    {
        HubUrl = hubUrl,
        DeviceCode = "DEV-S",
        DeviceToken = "tok-s",
        DataDir = _dir,
        PollMs = 200,
        ReconnectMinMs = 200,
        ReconnectMaxMs = 400,
        SerialAt = { PortFilter = new(), ExcludePorts = new() { "COM0", "COM33" }, PollMs = 1000, CsqIntervalMs = 500, CmdTimeoutMs = 5000 },
        SimBank = { Enabled = bank, Port = bankPort, Channels = 2, SlotsPerChannel = 4, ChannelMap = { ["COM101"] = 1, ["COM102"] = 2 } },
    };

    /// <summary>
    /// Calls ListPortsAsync every 100 ms and returns the first snapshot that the predicate accepts.
    /// The deadline is checked only after the predicate, so a snapshot taken just past the deadline
    /// still gets its chance.
    /// </summary>
    private static async Task<IReadOnlyList<PortSnapshot>> PortsAsync(IModemProvider provider, Func<IReadOnlyList<PortSnapshot>, bool> ok)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            var ports = await provider.ListPortsAsync(None);
            if (ok(ports)) return ports;
            // The message lists each port as Com=StateText, for example "COM101=init,
            // COM102=online", so a failure shows where the ports got stuck.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("ports: " + string.Join(", ", ports.Select(p => p.Com + "=" + p.StateText)));
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Ready means exactly the two bench modems, both online. A missing third port or a port that
    /// is still booting keeps the loop polling.
    /// </summary>
    private static Task<IReadOnlyList<PortSnapshot>> OnlineAsync(IModemProvider provider) =>
        PortsAsync(provider, ps => ps.Count == 2 && ps.All(p => p.Status == "online"));

    /// <summary>
    /// Sorting by channel keeps the text stable whatever the dictionary order is. For example,
    /// {2:3, 1:1} becomes "1:1,2:3".
    /// </summary>
    private static string Pos(IReadOnlyDictionary<int, int> positions) =>
        string.Join(",", positions.OrderBy(p => p.Key).Select(p => p.Key + ":" + p.Value));

    /// <summary>
    /// Port order is kept as the provider returns it. A null Slot prints as nothing, which gives
    /// "COM101:,COM102:" when there is no bank.
    /// </summary>
    private static string Slots(IReadOnlyList<PortSnapshot> ports) => string.Join(",", ports.Select(p => p.Com + ":" + p.Slot));

    [Fact]
    public async Task BankShakesHandsReadsAndMovesSlotsShownOnThePorts()
    {
        // The cast throws unless the factory builds a CompositeProvider for a config with the bank
        // enabled. The cast is needed to reach SimBank.
        using var provider = (CompositeProvider)ProviderFactory.Create(Config(), _bench.Factory);
        await provider.InitAsync(None);
        var bank = provider.SimBank;
        Assert.True(bank.Detected);
        // After the handshake, both channels read slot 1.
        Assert.Equal("1:1,2:1", Pos(await bank.ReadPositionsAsync(None)));

        // Channel 2 maps to COM102 through ChannelMap, so the new slot 3 appears on that port's
        // Slot.
        Assert.Equal("1:1,2:3", Pos((await bank.SwitchAsync(2, 3, None)).Positions));
        Assert.Equal("COM101:1,COM102:3", Slots(await provider.ListPortsAsync(None)));
        // NextAsync(null) moves every channel on by one slot, so 1 becomes 2 and 3 becomes 4. The
        // channel is reported as 0 when none was named.
        var next = await bank.NextAsync(null, None);
        Assert.Equal((0, "1:2,2:4"), (next.Channel, Pos(next.Positions)));
        Assert.Equal("1:1,2:1", Pos((await bank.ResetAsync(null, None)).Positions));

        // Slot 5 is past SlotsPerChannel = 4, and channel 3 is past Channels = 2. Both are
        // rejected as BAD_ARGS, and the following read shows that neither call moved anything.
        Assert.Equal("BAD_ARGS", (await Assert.ThrowsAsync<ProviderException>(() => bank.SwitchAsync(1, 5, None))).Code);
        Assert.Equal("BAD_ARGS", (await Assert.ThrowsAsync<ProviderException>(() => bank.NextAsync(3, None))).Code);
        Assert.Equal("1:1,2:1", Pos(await bank.ReadPositionsAsync(None)));
    }

    [Fact]
    public async Task UnansweredBankIsNotDetectedAndLeavesTheModemSlots()
    {
        // No bench device answers on ttyUSB99, so the handshake never succeeds.
        using var provider = (CompositeProvider)ProviderFactory.Create(Config(bankPort: "/dev/ttyUSB99"), _bench.Factory);
        var events = new List<string>();
        // The lock guards the list, because the provider may raise events on other threads.
        provider.EventRaised += (_, e) => { lock (events) events.Add(e.Type); };
        await provider.InitAsync(None);

        Assert.False(provider.SimBank.Detected);
        Assert.Contains("simbank_not_detected", events);
        Assert.Equal("COM101:,COM102:", Slots(await provider.ListPortsAsync(None)));
        // A switch is refused as SIMBANK_UNAVAILABLE instead of being sent to a bank that is
        // absent.
        Assert.Equal("SIMBANK_UNAVAILABLE", (await Assert.ThrowsAsync<ProviderException>(() => provider.SwitchSimAsync("COM102", 2, None))).Code);
    }

    [Fact]
    public async Task SwitchByPhoneFindsTheReadNumbersPortAndSlot()
    {
        using var provider = (CompositeProvider)ProviderFactory.Create(Config(), _bench.Factory);
        await provider.InitAsync(None);
        await OnlineAsync(provider);
        var own = _bench.Modem("COM102").Sim!.Number;
        // Reading the numbers records which port and slot each MSISDN was seen on. COM102 is on
        // channel 2, slot 1 here.
        var read = await provider.ReadNumberAsync(new[] { "COM101", "COM102" }, None);
        Assert.Equal(own, read.Single(r => r.Com == "COM102").Msisdn);

        // Moving channel 2 to slot 2 takes the read SIM away from COM102. SwitchByPhoneAsync must
        // then find it again from the earlier read and put back slot 1.
        var away = await provider.SwitchSimAsync("COM102", 2, None);
        Assert.Equal(_bench.Bank.SimAt(2, 2)!.Iccid, away.Iccid);
        var back = await provider.SwitchByPhoneAsync(own, None);
        Assert.Equal(("COM102", 1, _bench.Bank.SimAt(2, 1)!.Iccid), (back.Com, back.Slot, back.Iccid));
        Assert.Equal(_bench.Bank.SimAt(2, 1)!.Iccid, (await provider.ListPortsAsync(None)).Single(p => p.Com == "COM102").Iccid);
    }

    [Fact]
    public async Task NoSignalPortIsRestartedUntilTheRetryLimit()
    {
        using var provider = ProviderFactory.Create(Config(bank: false), _bench.Factory);
        await provider.InitAsync(None);
        await OnlineAsync(provider);
        // An RSSI of 99 is the AT+CSQ "not known" value, which the provider reports as a null
        // Signal.
        _bench.SetSignal("COM101", 99, 1);
        await PortsAsync(provider, ps => ps.Single(p => p.Com == "COM101").Signal == null);

        // The port is restarted once it has been without signal for more than 60 s, and at most
        // twice.
        var rules = new LocalTaskRunner(provider, new TaskRuleConfig { RestartOnNoSignal = true, NoSignalSeconds = 60, NoSignalMaxRetries = 2 });
        var t0 = DateTime.UtcNow;
        // The first tick at t0 only starts the no-signal clock, so nothing is restarted.
        Assert.Empty((await rules.TickAsync(t0, None)).Restarted);
        for (var i = 1; i <= 2; i++)
        {
            // Ticks at 61 s and 122 s each fall more than 60 s after the previous mark, so each
            // one restarts COM101.
            Assert.Equal(new[] { "COM101" }, (await rules.TickAsync(t0.AddSeconds(61 * i), None)).Restarted);
            Assert.Equal("init", (await provider.ListPortsAsync(None)).Single(p => p.Com == "COM101").StateText);
            // The reboot ran (init); the port reopens after its boot wait, so the next restart meets a live port.
            await PortsAsync(provider, ps => ps.Single(p => p.Com == "COM101").StateText != "init");
        }

        // The third due tick, at 183 s, is past NoSignalMaxRetries = 2. COM101 is listed as
        // skipped, with an entry that starts with its name, instead of being restarted.
        var last = await rules.TickAsync(t0.AddSeconds(61 * 3), None);
        Assert.Empty(last.Restarted);
        Assert.Contains(last.Skipped, s => s.StartsWith("COM101", StringComparison.Ordinal));
    }

    [Fact]
    public async Task NoSmsPortIsRestartedOncePerLimit()
    {
        using var provider = ProviderFactory.Create(Config(bank: false), _bench.Factory);
        await provider.InitAsync(None);
        // This check also requires a signal, so both runs of the rule judge settled ports.
        Func<IReadOnlyList<PortSnapshot>, bool> healthy = ps => ps.Count == 2 && ps.All(p => p.Status == "online" && p.Signal != null);
        await PortsAsync(provider, healthy);
        // The SMS gives COM101 a LastSmsAt. COM102 never receives one.
        _bench.InjectSms("COM101", "+8613900000001", "hello");
        await PortsAsync(provider, ps => ps.Single(p => p.Com == "COM101").LastSmsAt != null);

        var rules = new LocalTaskRunner(provider, new TaskRuleConfig { RestartOnNoSms = true, NoSmsHours = 1 });
        // With the clock two hours ahead, COM101's SMS is older than NoSmsHours = 1 and COM102 has
        // none, so both ports are restarted.
        var t0 = DateTime.UtcNow.AddHours(2);
        Assert.Equal(new[] { "COM101", "COM102" }, (await rules.TickAsync(t0, None)).Restarted);
        await PortsAsync(provider, ps => ps.All(p => p.StateText != "init"));
        await PortsAsync(provider, healthy);
        // COM101's last SMS is still two hours old, but the restart started a new hour for it.
        Assert.Empty((await rules.TickAsync(t0.AddMinutes(1), None)).Restarted);
    }

    [Fact]
    public async Task RotationIsSkippedByAProviderThatCannotSwitch()
    {
        using var provider = ProviderFactory.Create(Config(bank: false), _bench.Factory);
        await provider.InitAsync(None);
        // Only the port count matters here, because the rotation rule is judged by what the
        // provider can do, not by port state.
        await PortsAsync(provider, ps => ps.Count == 2);

        var rules = new LocalTaskRunner(provider, new TaskRuleConfig { RotateSim = true, RotateMinutes = 10 });
        var t0 = DateTime.UtcNow;
        // At t0 the rotation is not yet due, so nothing is skipped.
        Assert.Empty((await rules.TickAsync(t0, None)).Skipped);
        // Ten minutes equals RotateMinutes, so the rotation comes due. With the bank disabled, the
        // single skip reason says the switch is not supported.
        var report = await rules.TickAsync(t0.AddMinutes(10), None);
        Assert.Empty(report.Rotated);
        Assert.Contains("not supported", Assert.Single(report.Skipped));
    }

    [Fact]
    public async Task EveryHubCommandReachesTheProviderAndAnswersCmdResult()
    {
        // The code and token match DeviceCode and DeviceToken in Config, so the stub accepts the
        // agent.
        await using var hub = new HubStub("DEV-S", "tok-s");
        await hub.StartAsync();
        using var agent = new ClientAgent(Config(hubUrl: hub.Url), null, null, _bench.Factory);
        // Continuations run asynchronously, so setting the result does not run the rest of the
        // test on the agent's event thread.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        agent.ConnectionChanged += (_, up) => { if (up) connected.TrySetResult(); };
        await agent.StartAsync(None);
        await connected.Task.WaitAsync(Wait);
        await OnlineAsync(agent.Provider);

        // JsonElement.ToString gives the raw text of numbers, so slot 1 reads "1", and gives
        // "True" or "False" for booleans.
        static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : null;
        var own = _bench.Modem("COM102").Sim!.Number;
        // The cases depend on their order. switch_sim moves COM102 to slot 2 before
        // switch_by_phone brings it back to slot 1. send_sms and ussd need COM101, so disabling
        // COM101 comes last.
        var cases = new (string Type, string Payload, Func<JsonElement, bool> Check)[]
        {
            ("get_ports", "{}", r => r.GetProperty("items").EnumerateArray().Select(i => Str(i, "slot")).SequenceEqual(new[] { "1", "1" })),
            ("read_number", "{\"coms\":[\"COM101\",\"COM102\"]}", r => r.GetProperty("items").EnumerateArray().Any(i => Str(i, "msisdn") == own)),
            ("send_sms", "{\"com\":\"COM101\",\"to\":\"" + own + "\",\"body\":\"hub says hi\"}", r => Str(r, "segments") == "1" && _bench.Sent.Any(s => s.Text == "hub says hi" && s.DeliveredTo == "COM102")),
            ("ussd", "{\"com\":\"COM101\",\"code\":\"*100#\"}", r => Str(r, "text")!.Contains("balance")),
            ("switch_sim", "{\"com\":\"COM102\",\"slot\":2}", r => Str(r, "iccid") == _bench.Bank.SimAt(2, 2)!.Iccid),
            ("switch_by_phone", "{\"msisdn\":\"" + own + "\"}", r => (Str(r, "slot"), Str(r, "iccid")) == ("1", _bench.Bank.SimAt(2, 1)!.Iccid)),
            ("scan", "{}", r => Str(r, "ports") == "2"),
            ("reboot_port", "{\"com\":\"COM101\"}", r => Str(r, "state") == "init"),
            ("restart_port", "{\"com\":\"COM102\"}", r => Str(r, "state") == "init"),
            ("set_port_enabled", "{\"com\":\"COM101\",\"enabled\":false}", r => (Str(r, "enabled"), Str(r, "status")) == ("False", "offline")),
        };
        foreach (var (type, payload, check) in cases)
        {
            var frame = await hub.SendCmdAsync(type, payload, Wait);
            // The command type and raw frame go into the failure message, so a broken case names
            // itself.
            Assert.True(frame.GetProperty("ok").GetBoolean() && check(frame.GetProperty("result")), type + ": " + frame.GetRawText());
        }

        var unknown = await hub.SendCmdAsync("fly_to_moon", "{}", Wait);
        // An unknown type still gets a cmd_result, with ok false and the command name in the
        // error.
        Assert.Equal((false, "UNKNOWN_CMD: fly_to_moon"), (unknown.GetProperty("ok").GetBoolean(), Str(unknown, "error")));
    }
}
