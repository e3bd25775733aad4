/*
 * Job tests for the modem jobs through the joined code (ProviderFactory, ClientAgent, SelfCheck)
 * over the device stand-ins (stubs/SimNest.Stubs: two modems, COM101 and COM102, and a SIM bank
 * on COM33, as in-memory serial ports): self-check exit codes (J3), SMS in to the Hub with the
 * state.json queue until ack (J5), SMS out between the modems (J6), discovery, ready state,
 * restart and enable/disable (J7/J8), USSD (J9) and number reads by CNUM and mutual SMS (J10).
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SimNest.Core.Agent;
using SimNest.Core.Config;
using SimNest.Core.Ports;
using SimNest.Core.Providers;
using SimNest.Core.Serial;
using SimNest.Stubs;
using SimNest.Stubs.Servers;
using Xunit;

namespace SimNest.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own bench, temporary folder
/// and received queue, and nothing carries over between tests.
/// </summary>
public sealed class ModemJobTests : IDisposable
{
    /// <summary>
    /// The upper limit for every awaited condition in PortsAsync and Until. Modem boots and Hub
    /// reconnects on the short timings below finish well inside it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Config sets DataDir to this folder, so the agent's files for one test live here and Dispose
    /// removes them recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "simnest-modem-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Its Factory serves the in-memory ports to the agent. Modem, Bank, Sent and InjectSms let the
    /// tests read and drive the devices directly.
    /// </summary>
    private readonly DeviceBench _bench = new(bootMs: 500);
    /// <summary>
    /// The SmsReceived handler adds to this while Until and Received poll it, so it needs a
    /// thread-safe collection.
    /// </summary>
    private readonly ConcurrentQueue<SmsMessage> _received = new();

    public void Dispose()
    {
        // Only the folder is cleaned up here; each test disposes its own agent and providers with
        // using.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>The settings a user would save for the bench: every port but COM0/COM33, short timings.</summary>
    private AppConfig Config(string hubUrl = "") => new()
    {
        HubUrl = hubUrl,
        DeviceCode = "DEV-M",
        DeviceToken = "tok-m",
        DataDir = _dir,
        PollMs = 200,
        ReconnectMinMs = 200,
        ReconnectMaxMs = 400,
        SerialAt = { PortFilter = new(), ExcludePorts = new() { "COM0", "COM33" }, PollMs = 1000, CsqIntervalMs = 1000, CmdTimeoutMs = 5000 },
    };

    /// <summary>An agent over the bench, started, with both modems ready (online, ICCID, signal).</summary>
    private async Task<ClientAgent> StartAsync(string hubUrl = "")
    {
        // Passing the bench factory routes all serial traffic to the in-memory modems and the bank
        // instead of real ports.
        var agent = new ClientAgent(Config(hubUrl), null, null, _bench.Factory);
        // Subscribed before StartAsync so that messages raised during startup are not missed.
        agent.SmsReceived += (_, sms) => _received.Enqueue(sms);
        await agent.StartAsync(None);
        // COM0 and COM33 are excluded in Config, so a count of 2 means both modems are listed, and
        // every one must be online.
        await PortsAsync(agent, ps => ps.Count == 2 && ps.All(p => p.Status == "online"));
        return agent;
    }

    /// <summary>The next PortsUpdated list that satisfies ok.</summary>
    private static async Task<IReadOnlyList<PortSnapshot>> PortsAsync(ClientAgent agent, Func<IReadOnlyList<PortSnapshot>, bool> ok)
    {
        // Continuations run asynchronously so the awaiting test does not resume inline inside the
        // agent's event raise.
        var seen = new TaskCompletionSource<IReadOnlyList<PortSnapshot>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult because later matching updates keep arriving after the first one; SetResult
        // would throw on the second.
        EventHandler<IReadOnlyList<PortSnapshot>> handler = (_, ports) => { if (ok(ports)) seen.TrySetResult(ports); };
        agent.PortsUpdated += handler;
        // WaitAsync throws TimeoutException after Wait. The finally block unsubscribes on success
        // and on timeout alike, so handlers do not pile up on the agent across waits.
        try { return await seen.Task.WaitAsync(Wait); }
        finally { agent.PortsUpdated -= handler; }
    }

    /// <summary>
    /// Single fails the test when the port is missing or appears twice.
    /// </summary>
    private static PortSnapshot Port(IReadOnlyList<PortSnapshot> ports, string com) => ports.Single(p => p.Com == com);

    /// <summary>
    /// The condition is checked before the deadline, so a condition that holds at the deadline
    /// still passes. Otherwise it polls every 100 ms and throws with the given description.
    /// </summary>
    private static async Task Until(Func<bool> ok, string what)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (!ok())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Enumerating a ConcurrentQueue works on a snapshot, so this is safe to call while the handler
    /// enqueues. It returns null when nothing matches yet.
    /// </summary>
    private SmsMessage? Received(Func<SmsMessage, bool> match) => _received.FirstOrDefault(match);

    /// <summary>Moves the bank (COM33) as its serial line is driven: the modems take the new SIM at their next restart.</summary>
    private async Task SwitchBankAsync(string command)
    {
        // Opening COM33 through the same factory reaches the bench's bank. The command ends with a
        // carriage return like any AT line, and the port is released when the method returns.
        using var bank = _bench.Factory.Create("COM33", 115200);
        await bank.OpenAsync(None);
        await bank.WriteAsync(Encoding.ASCII.GetBytes(command + "\r"), None);
    }

    [Fact]
    public async Task SelfCheckExitsTwoOneOrZeroWithThePortTable()
    {
        // Counts ListAsync calls, which shows whether self-check got as far as listing ports.
        var never = new ListFails();
        var bad = Config();
        bad.Provider = "nope";
        // An unknown provider name gives exit code 2 before any listing is tried, which is why
        // Calls is still 0 afterwards.
        using (var provider = ProviderFactory.Create(bad, never))
            Assert.Equal(2, (await SelfCheck.RunAsync(bad, provider, new StringWriter(), None)).ExitCode);
        Assert.Equal(0, never.Calls);

        using (var provider = ProviderFactory.Create(Config(), never))
        {
            // The listing exception gives exit code 1 after exactly one attempt, and its message
            // reaches Error.
            var failed = await SelfCheck.RunAsync(Config(), provider, new StringWriter(), None);
            Assert.Equal((1, 1), (failed.ExitCode, never.Calls));
            Assert.Contains("no port listing", failed.Error);
        }

        var output = new StringWriter();
        using (var provider = ProviderFactory.Create(Config(), _bench.Factory))
        {
            var ok = await SelfCheck.RunAsync(Config(), provider, output, None);
            Assert.Equal(0, ok.ExitCode);
            Assert.Equal(new[] { "COM101", "COM102" }, ok.Ports.Select(p => p.Com));
        }

        // Lines starting with "COM1" pick out the COM101 and COM102 table rows, one row per modem.
        var rows = output.ToString().Split('\n').Where(l => l.StartsWith("COM1", StringComparison.Ordinal)).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Contains("self-check OK", output.ToString());
    }

    [Fact]
    public async Task ReceivedSmsStayQueuedInStateUntilTheHubAcks()
    {
        // The Hub is down at first: its port is taken now and served only later.
        int port;
        // Binding to port 0 gets a free port from the OS. The listener is disposed before the
        // agent starts, so the Hub URL points at nothing until HubStub takes that port later.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        using var agent = await StartAsync("ws://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        var config = agent.Config;
        // Each repetition is 24 characters, so the body has 144. The Chinese text forces UCS-2,
        // and at 67 units per part it splits into 67, 67 and 10, which gives the 3 parts asserted
        // below.
        var longText = string.Concat(Enumerable.Repeat("您的验证码是 4711,五分钟内有效,请勿泄露。", 6));
        _bench.InjectSms("COM101", "+8613912345678", "code 4711");
        Assert.Equal(3, _bench.InjectSms("COM102", "10086", longText).Count);

        // Both messages reach the agent while the Hub is unreachable, so local delivery does not
        // wait for the Hub.
        await Until(() => _received.Count >= 2, "sms in");
        var single = Received(s => s.Com == "COM101")!;
        Assert.Equal(("+8613912345678", "code 4711"), (single.Sender, single.Body));
        var joined = Received(s => s.Com == "COM102")!;
        Assert.Equal((longText, 3), (joined.Body, joined.Segments));
        // Exactly two messages: the three parts were joined into one rather than raised
        // separately.
        Assert.Equal(2, _received.Count);

        var refs = new[] { single.Ref, joined.Ref };
        // Compared without regard to order because the test does not fix which modem's message is
        // queued first. Polling covers the delay before the file is written.
        await Until(() => PendingRefs(config.StatePath).OrderBy(r => r).SequenceEqual(refs.OrderBy(r => r)), "pending in state.json");
        Assert.Equal(2, agent.State.PendingCount);

        await using var hub = new HubStub("DEV-M", "tok-m");
        // HubStub takes the reserved port, and the agent reconnects on its own within its 200 to
        // 400 ms reconnect window.
        await hub.StartAsync(port);
        foreach (var r in refs)
            await hub.WaitForFrameAsync("sms_in", Wait, f => f.GetProperty("items").EnumerateArray().Any(i => i.GetProperty("ref").GetString() == r));
        // Both the in-memory queue and state.json must be empty before the acks count as done.
        await Until(() => agent.State.PendingCount == 0 && PendingRefs(config.StatePath).Count == 0, "acked");
    }

    private static List<string> PendingRefs(string statePath)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(statePath));
            // A file with no "pending" key counts as an empty queue.
            return doc.RootElement.TryGetProperty("pending", out var pending)
                ? pending.EnumerateArray().Select(p => p.GetProperty("ref").GetString()!).ToList()
                : new List<string>();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            // This marker never equals a real reference, so a half-written or locked file makes
            // the caller's wait poll again instead of failing.
            return new List<string> { "(unreadable)" };
        }
    }

    [Fact]
    public async Task SmsSentFromOneModemArrivesOnTheOther()
    {
        using var agent = await StartAsync();
        var from = _bench.Modem("COM101").Sim!.Number;
        var to = _bench.Modem("COM102").Sim!.Number;
        // Each repetition is 32 GSM 7-bit characters, 192 in all. That is over the single-part
        // limit of 160, so it goes out as 153 and 39, which is why 2 segments are expected.
        var text = string.Concat(Enumerable.Repeat("Meeting moved to 15:30, room B. ", 6));

        var sent = await agent.Provider.SendSmsAsync("COM101", to, text, None);

        Assert.Equal(("COM101", 2, "gsm7"), (sent.Com, sent.Segments, sent.Encoding));
        // ProviderRef holds one comma-separated reference per segment sent.
        Assert.Equal(2, sent.ProviderRef!.Split(',').Length);
        await Until(() => Received(s => s.Com == "COM102") != null, "sms on COM102");
        var sms = Received(s => s.Com == "COM102")!;
        // The receiver sees the sending SIM's number as sender and gets both segments joined back
        // into the full text.
        Assert.Equal((from, text, 2), (sms.Sender, sms.Body, sms.Segments));
    }

    [Fact]
    public async Task PortsComeUpRestartAndGoOfflineWhenDisabled()
    {
        using var agent = await StartAsync();
        var ports = await PortsAsync(agent, ps => ps.All(p => p.Iccid != null && p.Signal != null));
        Assert.Equal(new[] { "COM101", "COM102" }, ports.Select(p => p.Com));
        foreach (var p in ports)
            Assert.Equal((_bench.Modem(p.Com).Sim!.Iccid, 23), (p.Iccid, p.Signal));

        // The bank moves channel 1 on first: only a real AT+CFUN=1,1 brings that SIM into COM101.
        await SwitchBankAsync("AT+SWITCH=1,2");
        // Started before the reboot call, so the elapsed time covers the whole boot wait.
        var clock = Stopwatch.StartNew();
        var reboot = await agent.Provider.RebootPortAsync("COM101", None);
        // The reboot call returns while the port is still in "init". The port comes back online
        // later, through PortsUpdated.
        Assert.Equal("init", reboot.State);
        var newIccid = _bench.Bank.SimAt(1, 2)!.Iccid;
        await PortsAsync(agent, ps => Port(ps, "COM101") is { Status: "online" } p && p.Iccid == newIccid);
        // ReopenInMs is a lower bound: the port must not reopen before it.
        Assert.True(clock.ElapsedMilliseconds >= reboot.ReopenInMs, "reopened before the boot wait");

        // Disabling returns the offline snapshot at once. Enabling again takes the port back
        // through startup to online.
        var off = await agent.Provider.SetPortEnabledAsync("COM102", false, None);
        Assert.Equal(("offline", false), (off.Status, off.Enabled));
        await PortsAsync(agent, ps => Port(ps, "COM102").Status == "offline");
        await agent.Provider.SetPortEnabledAsync("COM102", true, None);
        await PortsAsync(agent, ps => Port(ps, "COM102") is { Status: "online", Enabled: true });
    }

    [Fact]
    public async Task UssdReplyIsDecodedByItsDcs()
    {
        using var agent = await StartAsync();
        // Formatted with the invariant culture and two decimals so the expected text does not
        // depend on the machine's culture.
        var balance = _bench.Modem("COM101").Sim!.Balance.ToString("0.00", CultureInfo.InvariantCulture);

        var reply = await agent.Provider.UssdAsync("COM101", "*100#", None);

        // A DCS of 72 is 0x48, which the 3GPP 23.038 general coding group maps to UCS-2, matching
        // the Chinese reply text.
        Assert.Equal(("COM101", "*100#", 0, 72), (reply.Com, reply.Code, reply.Status, reply.Dcs));
        Assert.Equal("余额 " + balance + " 元 / balance", reply.Text);
        // Cell-broadcast language groups: 0x08 is Portuguese in GSM 7-bit, 0x11 UCS-2 behind a language prefix.
        Assert.Equal("Saldo", SerialAtProvider.DecodeCusd("+CUSD: 0,\"D3309BFC06\",8").Text);
        Assert.EndsWith("余额", SerialAtProvider.DecodeCusd("+CUSD: 0,\"65374F59989D\",17").Text);
    }

    [Fact]
    public async Task NumbersComeFromCnumOrMutualSmsAndNeedOneKnownNumber()
    {
        using var agent = await StartAsync();

        // An empty array supplies no known numbers, so the provider has to find them by itself.
        var read = await agent.Provider.ReadNumberAsync(Array.Empty<string>(), None);
        var byCom = read.ToDictionary(r => r.Com);
        // Source records how each number was found: COM101's came from AT+CNUM and COM102's from
        // the mutual SMS exchange.
        Assert.Equal((_bench.Modem("COM101").Sim!.Number, "cnum"), (byCom["COM101"].Msisdn, byCom["COM101"].Source));
        Assert.Equal((_bench.Modem("COM102").Sim!.Number, "mutual_sms"), (byCom["COM102"].Msisdn, byCom["COM102"].Source));
        var ports = await agent.Provider.ListPortsAsync(None);
        // A number found by mutual SMS also shows up in the port listing afterwards.
        Assert.Equal(_bench.Modem("COM102").Sim!.Number, Port(ports, "COM102").Msisdn);

        // Both channels move to SIMs whose number AT+CNUM does not show; after the restart nothing is known.
        await SwitchBankAsync("AT+SWITCH=0,2");
        // Both ports restart at the same time so that both take their new SIMs.
        await Task.WhenAll(agent.Provider.RebootPortAsync("COM101", None), agent.Provider.RebootPortAsync("COM102", None));
        // Channel 1 belongs to COM101 and channel 2 to COM102. Waiting for the new ICCIDs shows
        // that both restarts finished.
        await PortsAsync(agent, ps => ps.All(p => p.Status == "online" && p.Iccid == _bench.Bank.SimAt(p.Com == "COM101" ? 1 : 2, 2)!.Iccid));
        // Recording the count lets the test show that no bootstrap SMS was attempted.
        var sentBefore = _bench.Sent.Count;

        read = await agent.Provider.ReadNumberAsync(Array.Empty<string>(), None);

        Assert.Equal(2, read.Count);
        Assert.All(read, r => Assert.Contains("no known destination number to bootstrap from", r.Error));
        Assert.Equal(sentBefore, _bench.Sent.Count);
    }

    /// <summary>A serial factory whose listing fails, counting the attempts.</summary>
    private sealed class ListFails : ISerialPortFactory
    {
        /// <summary>
        /// A public field, so Interlocked.Increment can take it by ref.
        /// </summary>
        public int Calls;

        public Task<IReadOnlyList<SerialPortInfo>> ListAsync(CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            // Every call fails, so self-check cannot get past the listing step.
            throw new IOException("no port listing");
        }

        /// <summary>
        /// Never reached in these tests, because the listing fails before any port is opened.
        /// </summary>
        public ISerialPort Create(string name, int baudRate) => throw new NotSupportedException();
    }
}
