/*
 * Runs one runner per discovered serial port and routes every public operation through that
 * runner. Sends are split into submit PDUs and pushed with AT+CMGS. USSD requests wait for a +CUSD
 * reply, either inside the command response or as a later unsolicited line. Incoming raw PDUs are
 * decoded, and multipart segments are held in groups until they are complete or expire. Each
 * finished message passes a ref-based duplicate check before it gets a sequence number in a
 * bounded in-memory inbox that callers page with a cursor. Number reads send a marker text to an
 * already known number and resolve when that marker comes back through the same inbound path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.At;
using SimNest.Core.Logging;
using SimNest.Core.Pdu;
using SimNest.Core.Ports;
using SimNest.Core.Providers.SerialAt;
using SimNest.Core.Serial;

namespace SimNest.Core.Providers;

/// <summary>
/// serial_at 是这个项目真正的 provider。插着的猫池、卡单模块、4G 路由器 / modem 只要开了一个会
/// 回 AT 的 AT 口,核心就把它扫出来、维持一条只认自己的会话、从它这边收短信、往它那边发短信、
/// 跑 USSD、强制重启,都走标准 AT 指令,不为任何一个硬件厂家写分支。
/// </summary>
public sealed class SerialAtProvider : ProviderBase, IPortWaitable
{
    /// <summary>发短信时,PDU 十六进制数据结束后追在后面的那个 0x1A / terminator after the PDU hex</summary>
    private const string CtrlZ = "\u001A";

    /// <summary>
    /// Group 1 is the status, group 2 the optional quoted text (backslash escapes allowed inside),
    /// and group 3 the optional data coding scheme. Both optional groups may be absent, so "+CUSD:
    /// 2" alone still matches.
    /// </summary>
    private static readonly Regex CusdPattern = new("\\+CUSD:\\s*(\\d+)(?:\\s*,\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*(?:,\\s*(\\d+))?)?", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 is the sending port name and group 2 the 8-hex-digit nonce. The match can sit
    /// anywhere in the body, so extra text around the marker does not stop a match.
    /// </summary>
    private static readonly Regex ProbeMarker = new("SN#(COM\\d+)#([0-9a-f]{8})", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Used to decide whether a USSD payload is hex-encoded octets or already plain text.
    /// </summary>
    private static readonly Regex HexOnly = new("^[0-9A-Fa-f]+$", RegexOptions.CultureInvariant);
    private static readonly Regex CmgsRef = new("\\+CMGS:\\s*(\\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Strips trailing CR, LF and spaces from decoded USSD text.
    /// </summary>
    private static readonly Regex TrailingPad = new("[\\r\\n ]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Quote, CR, LF, Ctrl-Z and ESC are removed from USSD codes so the code cannot close the
    /// quoted AT argument or end the command early.
    /// </summary>
    private static readonly Regex AtUnsafe = new("[\"\\r\\n\\u001A\\u001B]", RegexOptions.CultureInvariant);

    /// <summary>
    /// Passed to discovery and to every runner, so all ports are opened through the same factory.
    /// </summary>
    private readonly ISerialPortFactory _factory;
    private readonly SerialAtOptions _options;
    private readonly ILogger? _log;
    /// <summary>
    /// Guards _ports, _inbox, _seenRefs, _seenOrder, _partials, _numberProbes, _sendRefs and _seq.
    /// Events and awaits always happen after this lock is released.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by the normalized port name, compared case-insensitively, so "com3" and "COM3" resolve
    /// to the same runner.
    /// </summary>
    private readonly Dictionary<string, PortRunner> _ports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ordered by ascending Seq because Deliver only appends. Oldest entries are dropped once the
    /// count exceeds InboxRingSize.
    /// </summary>
    private readonly List<SmsMessage> _inbox = new();
    /// <summary>
    /// Fast membership test for refs already delivered. _seenOrder records the insertion order so
    /// the oldest refs can be evicted.
    /// </summary>
    private readonly HashSet<string> _seenRefs = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenOrder = new();
    /// <summary>
    /// Incomplete multipart groups keyed by the string built in CollectPart. An entry leaves either
    /// when complete or when SweepPartials expires it.
    /// </summary>
    private readonly Dictionary<string, PartialGroup> _partials = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending number reads keyed by lowercase nonce. They are matched from Deliver and removed by
    /// ProbeNumberAsync.
    /// </summary>
    private readonly Dictionary<string, NumberProbe> _numberProbes = new(StringComparer.Ordinal);
    /// <summary>
    /// Last value handed out per port by NextSendRef. A missing entry counts as 0.
    /// </summary>
    private readonly Dictionary<string, int> _sendRefs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by all callers of NextNonce, which locks on it before use.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>
    /// Monotonic inbox sequence. Zero means nothing has been delivered since start, which is also
    /// the cursor an empty inbox returns.
    /// </summary>
    private long _seq;
    private Timer? _partialTimer;
    private bool _disposed;

    public SerialAtProvider(ISerialPortFactory factory, SerialAtOptions? options = null, ILogger? log = null)
    {
        _factory = factory;
        _options = options ?? new SerialAtOptions();
        _log = log;
    }

    public override string Name => "serial_at";
    public override IReadOnlyList<string> Caps => new[] { "sms_in", "sms_out", "ussd", "reboot_port", "scan" };

    public SerialAtOptions Options => _options;

    /// <summary>
    /// 短信的稳定身份:手机上按了删除再重读、进程重启、日志里同一条出现两回,都还是同一个 ref。
    /// 宽度只有 64 bit,因为整条服务时间线上再远的重复也在指纹复用的风险之外,不值得再长一倍。
    /// Stable identity of a message: ICCID plus the first 64 bits of the SHA1 of the PDU hex.
    /// </summary>
    public static string SmsRef(string? iccid, string pduHex)
    {
        // Null PDU text is hashed as empty. The full 20-byte digest becomes 40 hex chars, and only
        // the first 16 are kept. For example, ICCID "A" yields "A:" followed by 16 lowercase hex
        // chars, and an empty ICCID yields "nosim:" plus the same 16 chars.
        using var sha = SHA1.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(pduHex ?? string.Empty));
        var sb = new StringBuilder(40);
        foreach (var b in bytes)
        {
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }
        return (string.IsNullOrEmpty(iccid) ? "nosim" : iccid) + ":" + sb.ToString(0, 16);
    }

    // ---------------------------------------------------------------- 生命周期 / lifecycle

    public override async Task InitAsync(CancellationToken ct)
    {
        // Only ports returned by discovery are added here. The sweeper starts after every runner
        // exists, so it can run against an empty or partly filled map.
        var found = await Discovery.DiscoverAsync(_factory, _options, ct).ConfigureAwait(false);
        _log?.Info("serial_at: 串口发现完成 / discovery done: " + found.Count.ToString(CultureInfo.InvariantCulture) +
            " 个口" + (found.Count > 0 ? "(" + string.Join(", ", Names(found)) + ")" : ",没有匹配 port_filter 的串口 / no matching serial port"));
        foreach (var port in found)
        {
            AddPort(port);
        }
        StartPartialSweeper();
    }

    public override async Task CloseAsync()
    {
        // The timer is detached before disposal so a concurrent StartPartialSweeper or sweep sees
        // null rather than a disposed timer.
        var timer = _partialTimer;
        _partialTimer = null;
        timer?.Dispose();

        NumberProbe[] probes;
        PortRunner[] runners;
        lock (_gate)
        {
            // Snapshots are copied under the lock and cleared at once, so probes and runners are
            // finished outside the lock and new lookups find nothing.
            probes = new List<NumberProbe>(_numberProbes.Values).ToArray();
            _numberProbes.Clear();
            runners = new List<PortRunner>(_ports.Values).ToArray();
            _ports.Clear();
        }
        foreach (var probe in probes)
        {
            // Finishing with null makes each waiting ProbeNumberAsync report a timeout instead of
            // hanging until its own timer fires.
            probe.Finish(null);
        }
        foreach (var runner in runners)
        {
            // One failing runner must not stop the rest from being stopped, so errors are logged
            // and swallowed.
            try
            {
                await runner.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.Debug("serial_at " + runner.Com + ": 关闭出错(忽略)/ stop failed (ignored): " + ex.Message);
            }
        }
    }

    private static IEnumerable<string> Names(IReadOnlyList<DiscoveredPort> ports)
    {
        foreach (var p in ports)
        {
            yield return p.Com;
        }
    }

    /// <summary>
    /// Returns the existing runner when the port is already registered. Otherwise it builds one,
    /// wires all four events, registers it and only then starts it, so nothing the runner raises at
    /// startup is missed.
    /// </summary>
    private PortRunner AddPort(DiscoveredPort found)
    {
        lock (_gate)
        {
            if (_ports.TryGetValue(found.Com, out var existing))
            {
                return existing;
            }
        }
        var runner = new PortRunner(found.Com, found.Path, _factory, _options, _log);
        // Each runner event is forwarded to the matching provider event. Raw SMS goes through
        // OnRawSms for decoding, grouping and deduplication first.
        runner.Changed += (_, snapshot) => RaisePortChanged(snapshot);
        runner.SmsReceived += (_, raw) => OnRawSms(raw);
        runner.SimChanged += (_, info) => RaiseSimChanged(info);
        runner.ErrorEvent += (_, value) => RaiseEvent(value);
        lock (_gate)
        {
            _ports[found.Com] = runner;
        }
        runner.Start();
        return runner;
    }

    private PortRunner Runner(string com)
    {
        // When normalization gives an empty key, the error message falls back to the caller's raw
        // input so the bad value is still visible.
        var key = ComName.Normalize(com);
        lock (_gate)
        {
            if (_ports.TryGetValue(key, out var runner))
            {
                return runner;
            }
        }
        throw new ProviderException("PORT_NOT_FOUND", "没有这个口 / unknown port: " + (key.Length > 0 ? key : com));
    }

    /// <summary>Null when the port is gone.</summary>
    public PortRunner? TryRunner(string com)
    {
        var key = ComName.Normalize(com);
        lock (_gate)
        {
            return _ports.TryGetValue(key, out var runner) ? runner : null;
        }
    }

    /// <summary>Point-in-time list of every runner.</summary>
    public IReadOnlyList<PortRunner> Runners()
    {
        lock (_gate)
        {
            // Returns a copy, so callers can iterate while ports are added or removed.
            return new List<PortRunner>(_ports.Values);
        }
    }

    // ---------------------------------------------------------------- 端口 / ports

    public override Task<IReadOnlyList<PortSnapshot>> ListPortsAsync(CancellationToken ct)
    {
        var list = new List<PortSnapshot>();
        foreach (var runner in Runners())
        {
            list.Add(runner.Snapshot());
        }
        // A missing Index is treated as 0, so ports without an index sort ahead of index 1.
        list.Sort((a, b) => (a.Index ?? 0) - (b.Index ?? 0));
        return Task.FromResult<IReadOnlyList<PortSnapshot>>(list);
    }

    // ---------------------------------------------------------------- 收件箱 / inbox

    public override Task<InboxPage> ReadInboxAsync(long? since, CancellationToken ct)
    {
        // A null cursor returns no messages but hands back the current sequence, so a new reader
        // starts from now rather than replaying the whole ring.
        lock (_gate)
        {
            if (since == null)
            {
                return Task.FromResult(new InboxPage(Array.Empty<SmsMessage>(), _seq));
            }
            var cursor = since.Value;
            if (cursor > _seq)
            {
                // The inbox ring lives in memory only: a core restart puts the sequence back to zero, and a
                // cursor handed out before that restart is now ahead of everything. Handing back an empty page
                // with the cursor unchanged loses every message until the new sequence climbs past it. Reset and
                // replay instead.
                _log?.Info("serial_at: 游标 " + cursor.ToString(CultureInfo.InvariantCulture) +
                    " 比当前序号 " + _seq.ToString(CultureInfo.InvariantCulture) + " 大(进程重启过),从头读 / cursor reset");
                cursor = 0;
            }
            var items = new List<SmsMessage>();
            foreach (var msg in _inbox)
            {
                // The returned page holds clones, so callers cannot mutate inbox entries. With
                // cursor 5 and entries 3 to 8, entries 6, 7 and 8 are returned along with 8 as the
                // next cursor.
                if (msg.Seq > cursor)
                {
                    items.Add(msg.Clone());
                }
            }
            return Task.FromResult(new InboxPage(items, _seq));
        }
    }

    // ---------------------------------------------------------------- 发短信 / send

    public override async Task<SendResult> SendSmsAsync(string? com, string to, string body, CancellationToken ct)
    {
        // Argument checks run before the runner lookup and before a send ref is consumed, so a
        // rejected call does not advance the port's counter.
        var port = ComName.Normalize(com);
        if (port.Length == 0)
        {
            throw new ProviderException("BAD_ARGS", "sendSms 需要 com / sendSms requires com");
        }
        if (string.IsNullOrWhiteSpace(to))
        {
            throw new ProviderException("BAD_ARGS", "sendSms 需要 to / sendSms requires to");
        }
        var runner = Runner(port);
        // The whole multipart message shares one ref from NextSendRef, taken once before the PDUs
        // are built.
        var mr = NextSendRef(port);
        var parts = PduCodec.BuildSubmitPdus(to.Trim(), body ?? string.Empty, mr, false, 8);

        // All parts are sent inside one callback handed to the runner, which calls RequireReady
        // first. An exception from any part propagates out, and MarkSent is then skipped.
        var refs = await runner.ExecAsync(async () =>
        {
            var session = runner.RequireReady();
            var tags = new List<string>();
            foreach (var part in parts)
            {
                // 只是提示符 / only the prompt
                await session.SendAsync("AT+CMGS=" + part.TpLen.ToString(CultureInfo.InvariantCulture),
                    new AtSendOptions { WantPrompt = true, TimeoutMs = _options.CmdTimeoutMs }, ct).ConfigureAwait(false);
                // The PDU hex goes out raw with the Ctrl-Z terminator after the prompt. The wait
                // is at least 30 seconds even when CmdTimeoutMs is shorter, because this step
                // waits for the +CMGS line.
                var response = await session.SendRawAsync(part.Hex + CtrlZ, new AtSendOptions
                {
                    Label = "AT+CMGS 第 " + part.Sequence.ToString(CultureInfo.InvariantCulture) + "/" + part.Total.ToString(CultureInfo.InvariantCulture) + " 段",
                    Prefix = "+CMGS:",
                    TimeoutMs = Math.Max(_options.CmdTimeoutMs, 30000),
                }, ct).ConfigureAwait(false);
                // A part whose response has no +CMGS number adds no tag. ProviderRef is null only
                // when no part returned one.
                var match = CmgsRef.Match(string.Join(" ", response.Lines));
                if (match.Success)
                {
                    tags.Add(match.Groups[1].Value);
                }
            }
            return tags;
        }).ConfigureAwait(false);
        runner.MarkSent(parts.Count);
        // The reported encoding comes from the first part.
        var encoding = EncodingName(parts[0].Encoding);
        _log?.Info("serial_at " + port + ": 已发送 / sent " + parts.Count.ToString(CultureInfo.InvariantCulture) + " 段 (" + encoding + ") mr=" + string.Join(",", refs));
        return new SendResult
        {
            Com = port,
            ProviderRef = refs.Count > 0 ? string.Join(",", refs) : null,
            Segments = parts.Count,
            Encoding = encoding,
            Message = "OK",
        };
    }

    private static string EncodingName(SmsEncoding encoding) =>
        encoding switch
        {
            SmsEncoding.Ucs2 => "ucs2",
            SmsEncoding.Data8Bit => "8bit",
            _ => "gsm7",
        };

    // ---------------------------------------------------------------- USSD

    public override async Task<UssdResult> UssdAsync(string? com, string code, CancellationToken ct)
    {
        var port = ComName.Normalize(com);
        // Empty after trimming and stripping means no usable code, so BAD_ARGS is raised before
        // the port is looked up.
        var request = AtUnsafe.Replace((code ?? string.Empty).Trim(), string.Empty);
        if (request.Length == 0)
        {
            throw new ProviderException("BAD_ARGS", "ussd 需要 code / ussd requires code");
        }
        var runner = Runner(port);
        // UssdTimeoutMs covers the wait for a late +CUSD line. CmdTimeoutMs separately bounds the
        // AT+CUSD command itself.
        var timeoutMs = _options.UssdTimeoutMs;

        return await runner.ExecAsync(async () =>
        {
            var session = runner.RequireReady();
            var waiter = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before the command is sent, so a +CUSD line arriving while
            // SendAsync is still running is caught. TrySetResult keeps only the first line, and
            // later ones are ignored.
            EventHandler<string> onUrc = (_, line) =>
            {
                if (line.StartsWith("+CUSD:", StringComparison.OrdinalIgnoreCase))
                {
                    waiter.TrySetResult(line);
                }
            };
            runner.UrcReceived += onUrc;
            // The timer starts before the command, so the USSD wait is counted from that point and
            // includes the command's own time. On expiry it resolves the waiter with null, which
            // becomes USSD_TIMEOUT.
            var timer = new Timer(_ => waiter.TrySetResult(null), null, timeoutMs, Timeout.Infinite);
            try
            {
                // The quoted request is followed by 15 as the third argument to AT+CUSD.
                var response = await session.SendAsync("AT+CUSD=1,\"" + request + "\",15",
                    new AtSendOptions { TimeoutMs = _options.CmdTimeoutMs }, ct).ConfigureAwait(false);
                string? line = null;
                // A +CUSD line inside the command's own response wins, and the unsolicited wait is
                // used only when none is found.
                foreach (var candidate in response.Lines)
                {
                    if (candidate.StartsWith("+CUSD:", StringComparison.OrdinalIgnoreCase))
                    {
                        line = candidate;
                        break;
                    }
                }
                // 回复可能不和命令挨着来,在同一条串口线上继续听下一条,听到为止 / reply may come later on the same stream
                line ??= await waiter.Task.ConfigureAwait(false);
                if (line == null)
                {
                    throw new ProviderException("USSD_TIMEOUT", port + " USSD " + request + " 超时 " + timeoutMs.ToString(CultureInfo.InvariantCulture) + "ms / timed out");
                }
                var parsed = DecodeCusd(line);
                parsed.Com = port;
                parsed.Code = request;
                return parsed;
            }
            finally
            {
                // Runs on success, timeout and error alike, so no timer or handler outlives the
                // call.
                timer.Dispose();
                runner.UrcReceived -= onUrc;
            }
        }).ConfigureAwait(false);
    }

    /// <summary>把 +CUSD 回复解成人能读的字 / decode one +CUSD reply the way the network encoded it</summary>
    public static UssdResult DecodeCusd(string line)
    {
        // A line that does not match is returned whole as Text, with status 0 and empty Raw. When
        // the dcs group is absent, dcs is 0 and still goes through Dcs.DecodeUssd.
        var match = CusdPattern.Match(line ?? string.Empty);
        if (!match.Success)
        {
            return new UssdResult { Text = line ?? string.Empty };
        }
        var status = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var raw = match.Groups[2].Success ? match.Groups[2].Value : string.Empty;
        var dcs = match.Groups[3].Success ? int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        var text = raw;
        // Only an even-length, all-hex payload of two or more chars is decoded. Odd length or any
        // non-hex char leaves the text as received.
        if (raw.Length >= 2 && raw.Length % 2 == 0 && HexOnly.IsMatch(raw))
        {
            var octets = Hex.ToBytes(raw);
            var encoding = Dcs.DecodeUssd(dcs);
            if (encoding == SmsEncoding.Ucs2)
            {
                text = Ucs2.Decode(octets);
            }
            else if (encoding == SmsEncoding.Gsm7)
            {
                // The septet count is derived from the octet count. For 7 octets, 7 * 8 / 7 gives
                // 8 septets, and for 3 octets integer division gives 24 / 7 = 3.
                text = Gsm7.Decode(Gsm7.Unpack(octets, octets.Length * 8 / 7, 0));
            }
            else
            {
                text = Latin1.GetString(octets);
            }
        }
        return new UssdResult
        {
            Status = status,
            Text = TrailingPad.Replace(text, string.Empty),
            Dcs = dcs,
            Raw = raw,
        };
    }

    // ---------------------------------------------------------------- 重启 / reboot

    public override Task<RebootResult> RebootPortAsync(string? com, CancellationToken ct)
    {
        // The key is normalized before lookup. Runner normalizes again, which leaves an already
        // normalized name unchanged.
        var key = ComName.Normalize(com);
        var runner = Runner(key);
        _log?.Info("serial_at " + key + ": 重启口 / rebooting");
        return runner.RebootAsync(ct);
    }

    // ---------------------------------------------------------------- 重新扫描 / rescan

    public override async Task<ScanResult> ScanAsync(CancellationToken ct)
    {
        // Discovery runs again in full. The seen set holds every port it found and decides which
        // existing runners are stale.
        var found = await Discovery.DiscoverAsync(_factory, _options, ct).ConfigureAwait(false);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var port in found)
        {
            seen.Add(port.Com);
        }

        var added = new List<string>();
        foreach (var port in found)
        {
            // Only ports with no current runner are added. Already known ports keep their runner
            // untouched, including its state.
            if (TryRunner(port.Com) == null)
            {
                AddPort(port);
                added.Add(port.Com);
            }
        }

        var removed = new List<string>();
        foreach (var runner in Runners())
        {
            // Runners not seen in this scan are stopped and then removed. A stop error is logged,
            // and the runner is still removed and reported.
            if (seen.Contains(runner.Com))
            {
                continue;
            }
            try
            {
                await runner.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.Debug("serial_at " + runner.Com + ": 停止出错(忽略)/ stop failed (ignored): " + ex.Message);
            }
            lock (_gate)
            {
                _ports.Remove(runner.Com);
            }
            removed.Add(runner.Com);
        }
        _log?.Info("serial_at: 重新发现 / rescan: " + found.Count.ToString(CultureInfo.InvariantCulture) +
            " 个口,新增 " + added.Count.ToString(CultureInfo.InvariantCulture) + ",移除 " + removed.Count.ToString(CultureInfo.InvariantCulture));
        return new ScanResult
        {
            Ports = found.Count,
            Added = added,
            Removed = removed,
            Items = await ListPortsAsync(ct).ConfigureAwait(false),
        };
    }

    // ---------------------------------------------------------------- IPortWaitable

    public override async Task<PortSnapshot> SetPortEnabledAsync(string com, bool enabled, CancellationToken ct)
    {
        // The snapshot from the runner is broadcast so listeners see the enable change straight
        // away.
        var snapshot = await Runner(com).SetEnabledAsync(enabled).ConfigureAwait(false);
        RaisePortChanged(snapshot);
        return snapshot;
    }

    public Task<PortSnapshot> WaitReadyAsync(string com, int timeoutMs) =>
        Runner(com).WaitReadyAsync(timeoutMs);

    /// <summary>
    /// The slot is stored on the runner, and EmitChangeIfNeeded decides whether a change event goes
    /// out before the fresh snapshot is returned.
    /// </summary>
    public PortSnapshot SetPortSlot(string com, int? slot)
    {
        var runner = Runner(com);
        runner.Slot = slot;
        runner.EmitChangeIfNeeded();
        return runner.Snapshot();
    }

    public PortSnapshot GetPortDetail(string com) => Runner(com).Snapshot();

    // ---------------------------------------------------------------- 取号 / number read

    /// <summary>已知号码的口直接报缓存,其余的靠口之间互发短信读 / cached numbers are reported as is, the rest are read via mutual SMS</summary>
    public override Task<IReadOnlyList<NumberReadResult>> ReadNumberAsync(IReadOnlyList<string>? coms, CancellationToken ct) =>
        ReadNumberByMutualSmsAsync(coms, null, false, null, ct);

    /// <summary>
    /// 号码永远不在 AT+CNUM 里出现的那些卡,唯一能知道自己是谁的就是让别人发一条短信过来,下一条 PDU 里带的发件人号码就是答案。
    /// 点名的每个口各发一条带随机标记的短信到一个已知号码,
    /// 收到标记短信时的发件人号码就是这个口的号码。
    /// Sends a short marker SMS from each target port to a known number, and the first SMS that carries our marker
    /// tells us this port's own number (the "from" number on the incoming SMS). A port that already has its
    /// number cached is skipped unless <paramref name="force"/> is set; <paramref name="via"/> adds destination numbers.
    /// </summary>
    public async Task<IReadOnlyList<NumberReadResult>> ReadNumberByMutualSmsAsync(IReadOnlyList<string>? coms, IReadOnlyList<string>? via, bool force, int? timeoutMs, CancellationToken ct)
    {
        // A null or non-positive timeout falls back to MutualTimeoutMs. With no ports named, every
        // current runner is a target.
        var timeout = timeoutMs is > 0 ? timeoutMs.Value : _options.MutualTimeoutMs;
        var runners = Runners();
        var targets = new List<string>();
        if (coms != null && coms.Count > 0)
        {
            foreach (var com in coms)
            {
                targets.Add(ComName.Normalize(com));
            }
        }
        else
        {
            foreach (var runner in runners)
            {
                targets.Add(runner.Com);
            }
        }

        // 收件方要有号码:已知号码的口,加上 via 里给的号码 / only a known number is a destination
        var pool = new List<PoolEntry>();
        foreach (var runner in runners)
        {
            if (!string.IsNullOrEmpty(runner.Info.Msisdn))
            {
                pool.Add(new PoolEntry(runner.Com, runner.Info.Msisdn!));
            }
        }
        foreach (var raw in via ?? Array.Empty<string>())
        {
            var number = (raw ?? string.Empty).Trim();
            if (number.Length > 0)
            {
                pool.Add(new PoolEntry(null, number));
            }
        }

        var results = new Dictionary<string, NumberReadResult>(StringComparer.OrdinalIgnoreCase);
        var toProbe = new List<string>();
        // Every target starts with its cached number, marked "cnum", or with nulls. Unknown ports
        // get a result with null Slot. Only ports without a cached number, or all targets when
        // force is set, are probed.
        foreach (var com in targets)
        {
            var runner = TryRunner(com);
            var cached = runner?.Info.Msisdn;
            results[com] = new NumberReadResult
            {
                Com = com,
                Msisdn = string.IsNullOrEmpty(cached) ? null : cached,
                Source = string.IsNullOrEmpty(cached) ? null : "cnum",
                Slot = runner?.Slot,
            };
            if (force || string.IsNullOrEmpty(cached))
            {
                toProbe.Add(com);
            }
        }
        if (toProbe.Count == 0)
        {
            return new List<NumberReadResult>(results.Values);
        }
        // Without at least one known destination number no marker can be sent, so every port that
        // needed probing gets this error and nothing is sent.
        if (pool.Count == 0)
        {
            const string NoPeerMessage = "没有任何已知号码可以当收件方 / no known destination number to bootstrap from(先用 AT+CNUM 能读出号码的口、手工写入或 ICCID 表导入至少一个)";
            _log?.Warn("serial_at: 互发取号无法开始 / mutual read cannot start: " + NoPeerMessage);
            foreach (var com in toProbe)
            {
                results[com] = new NumberReadResult { Com = com, Error = NoPeerMessage };
            }
            return new List<NumberReadResult>(results.Values);
        }

        // 所有口并发各发一条 / every port probes concurrently
        var tasks = new List<Task<NumberReadResult>>();
        for (var index = 0; index < toProbe.Count; index++)
        {
            var com = toProbe[index];
            // A port never sends its marker to its own number. If it is the only entry in the
            // pool, it gets an error instead.
            var candidates = pool.FindAll(entry => !string.Equals(entry.Com, com, StringComparison.OrdinalIgnoreCase));
            if (candidates.Count == 0)
            {
                results[com] = new NumberReadResult { Com = com, Error = "只有自己一个口有已知号码 / no peer to send to" };
                continue;
            }
            // 确定性轮换 / deterministic rotation
            var peer = candidates[index % candidates.Count];
            var nonce = NextNonce();
            tasks.Add(ProbeNumberAsync(com, peer.Msisdn, nonce, "SN#" + com + "#" + nonce, timeout, ct));
        }
        // Probes run concurrently. Each result replaces the placeholder set for its port,
        // including cached entries when force is set.
        foreach (var result in await Task.WhenAll(tasks).ConfigureAwait(false))
        {
            results[result.Com] = result;
        }
        return new List<NumberReadResult>(results.Values);
    }

    /// <summary>
    /// The probe is registered under its nonce before the marker is sent, so even a very fast
    /// returning SMS finds it. It is always removed and disposed on every path.
    /// </summary>
    private async Task<NumberReadResult> ProbeNumberAsync(string com, string peer, string nonce, string marker, int timeoutMs, CancellationToken ct)
    {
        var probe = new NumberProbe(com, timeoutMs);
        string? msisdn;
        lock (_gate)
        {
            _numberProbes[nonce] = probe;
        }
        try
        {
            await SendSmsAsync(com, peer, marker, ct).ConfigureAwait(false);
            // This completes with the sender number from MatchNumberProbe, with null when the
            // probe timer fires, or with null when CloseAsync finishes all probes.
            msisdn = await probe.Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                _numberProbes.Remove(nonce);
            }
            probe.Dispose();
            return new NumberReadResult { Com = com, Error = "发标记短信失败 / marker sms failed: " + ex.Message };
        }
        lock (_gate)
        {
            _numberProbes.Remove(nonce);
        }
        probe.Dispose();
        if (msisdn == null)
        {
            return new NumberReadResult
            {
                Com = com,
                Error = "等对端收到标记短信超时 " + timeoutMs.ToString(CultureInfo.InvariantCulture) + "ms / timed out",
            };
        }
        var runner = TryRunner(com);
        // The number is stored on the runner only if the port still exists. The success result is
        // returned either way.
        runner?.SetMsisdn(msisdn);
        _log?.Info("serial_at " + com + ": 互发取号成功 / number read via mutual sms");
        return new NumberReadResult
        {
            Com = com,
            Msisdn = msisdn,
            Source = "mutual_sms",
            Slot = runner?.Slot,
        };
    }

    /// <summary>一次性标识,用来对上标记短信。不是安全随机数 / throwaway tag, not crypto</summary>
    private string NextNonce()
    {
        // Four random bytes give 8 lowercase hex chars, the exact width ProbeMarker matches. Lock
        // on _random because Random is not safe for concurrent use.
        var bytes = new byte[4];
        lock (_random)
        {
            _random.NextBytes(bytes);
        }
        var sb = new StringBuilder(8);
        foreach (var b in bytes)
        {
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------- 收件分发 / inbound

    private void OnRawSms(RawSms raw)
    {
        // Undecodable PDUs and non-DELIVER types are logged and dropped, so they never reach the
        // inbox or the dedup set.
        DecodedPdu decoded;
        try
        {
            decoded = PduCodec.DecodeDeliver(raw.Pdu);
        }
        catch (Exception ex)
        {
            _log?.Warn("serial_at " + raw.Com + ": PDU 解码失败 / cannot decode PDU: " + ex.Message);
            return;
        }
        if (decoded.Type != PduType.Deliver)
        {
            _log?.Debug("serial_at " + raw.Com + ": 跳过非 DELIVER / skipping " + decoded.Type.ToString().ToLowerInvariant());
            return;
        }
        var item = new SmsMessage
        {
            Ref = SmsRef(raw.Iccid, raw.Pdu),
            Com = raw.Com,
            Iccid = raw.Iccid,
            Imsi = raw.Imsi,
            Msisdn = raw.Msisdn,
            Sender = decoded.Sender,
            Body = decoded.Body,
            ReceivedAt = decoded.ReceivedAt,
            Pdu = raw.Pdu,
        };

        var concat = decoded.Udh?.Concat;
        // A missing concat header or a total of 1 means a complete single message, delivered
        // immediately.
        if (concat == null || concat.Total <= 1)
        {
            Deliver(item);
            return;
        }
        CollectPart(item, concat);
    }

    private void CollectPart(SmsMessage item, ConcatInfo concat)
    {
        // 同一张卡、同一个发件人、同一个 reference 才算是同一条长短信 / group by card + sender + reference
        var key = (item.Iccid ?? "nosim") + "|" + (item.Sender ?? "?") + "|" +
            concat.Bits.ToString(CultureInfo.InvariantCulture) + "|" + concat.Reference.ToString(CultureInfo.InvariantCulture) + "|" + concat.Total.ToString(CultureInfo.InvariantCulture);
        PartialGroup group;
        List<SmsMessage>? complete = null;
        lock (_gate)
        {
            // The first segment to arrive becomes Meta and starts the expiry clock.
            if (!_partials.TryGetValue(key, out group!))
            {
                group = new PartialGroup(key, concat.Total, item);
                _partials[key] = group;
            }
            // Segments are keyed by sequence, so a repeated segment replaces the earlier copy and
            // is not counted twice.
            group.Parts[concat.Sequence] = item;
            if (group.Parts.Count >= group.Total)
            {
                _partials.Remove(key);
                complete = new List<SmsMessage>(group.Total);
                // Parts are assembled in sequence order from 1 to Total. The group was removed
                // under the lock, so only one caller ever builds it.
                for (var index = 1; index <= group.Total; index++)
                {
                    if (group.Parts.TryGetValue(index, out var part))
                    {
                        complete.Add(part);
                    }
                }
            }
        }
        if (complete == null || complete.Count == 0)
        {
            return;
        }
        var body = new StringBuilder();
        var pdus = new List<string>();
        foreach (var part in complete)
        {
            body.Append(part.Body);
            if (part.Pdu != null)
            {
                pdus.Add(part.Pdu);
            }
        }
        // Card, port and sender come from whichever segment arrived first. The ref and time come
        // from the lowest-numbered segment, so the ref does not depend on arrival order.
        var merged = group.Meta.Clone();
        merged.Ref = SmsRef(group.Meta.Iccid, complete[0].Pdu ?? string.Empty);
        merged.Body = body.ToString();
        merged.ReceivedAt = complete[0].ReceivedAt;
        // All segment PDUs are stored comma-joined, in sequence order.
        merged.Pdu = string.Join(",", pdus);
        merged.Segments = group.Total;
        Deliver(merged);
    }

    private void StartPartialSweeper()
    {
        _partialTimer?.Dispose();
        // The sweep runs every quarter of PartialTimeoutMs, but never more often than once a
        // second. For 60000 ms that is every 15000 ms, and for 2000 ms it is every 1000 ms. A
        // group therefore expires between one timeout and one timeout plus one interval after its
        // first segment.
        var interval = Math.Max(1000, _options.PartialTimeoutMs / 4);
        _partialTimer = new Timer(_ => SweepPartials(DateTime.UtcNow), null, interval, interval);
    }

    /// <summary>超时还没收齐的一组,每一段按单条上报、标出来 / expire groups that never completed</summary>
    public void SweepPartials(DateTime now)
    {
        // Takes the time as an argument so expiry can be driven with a chosen clock. FirstAt is in
        // UTC, so the caller must pass UTC.
        var expired = new List<PartialGroup>();
        lock (_gate)
        {
            foreach (var kv in _partials)
            {
                if ((now - kv.Value.FirstAt).TotalMilliseconds >= _options.PartialTimeoutMs)
                {
                    expired.Add(kv.Value);
                }
            }
            foreach (var group in expired)
            {
                _partials.Remove(group.Key);
            }
        }
        // Expired groups are removed under the lock and delivered outside it. Each held segment
        // goes out separately, flagged Partial and carrying its segment number, under its own
        // single-PDU ref.
        foreach (var group in expired)
        {
            var indexes = new List<int>(group.Parts.Keys);
            indexes.Sort();
            _log?.Warn("serial_at " + group.Meta.Com + ": 长短信只收到 " + indexes.Count.ToString(CultureInfo.InvariantCulture) + "/" + group.Total.ToString(CultureInfo.InvariantCulture) + " 段,按单条上报 / reporting partial segments");
            foreach (var index in indexes)
            {
                var part = group.Parts[index].Clone();
                part.Partial = true;
                part.Segment = index;
                part.Segments = group.Total;
                Deliver(part);
            }
        }
    }

    /// <summary>
    /// This is the only place messages enter the inbox. A ref seen before is dropped before it
    /// consumes a sequence number, so Seq values stay gap-free.
    /// </summary>
    private void Deliver(SmsMessage item)
    {
        lock (_gate)
        {
            if (_seenRefs.Contains(item.Ref))
            {
                _log?.Debug("serial_at " + item.Com + ": 重复短信,已忽略 / duplicate ref ignored");
                return;
            }
            _seenRefs.Add(item.Ref);
            _seenOrder.Enqueue(item.Ref);
            _seq++;
            item.Seq = _seq;
            _inbox.Add(item);
            // Trims the inbox to InboxRingSize by dropping the oldest entries. Readers whose
            // cursor is older than what remains miss the dropped messages.
            while (_inbox.Count > _options.InboxRingSize)
            {
                _inbox.RemoveAt(0);
            }
            // Dedup memory is twice the inbox size. With InboxRingSize 100, the 201st distinct ref
            // evicts the oldest one, and that ref would be accepted again if it reappeared.
            while (_seenOrder.Count > _options.InboxRingSize * 2)
            {
                _seenRefs.Remove(_seenOrder.Dequeue());
            }
        }
        // Runs after the lock is released. Marker messages still go into the inbox like any other
        // SMS.
        MatchNumberProbe(item);
        RaiseSms(item);
    }

    /// <summary>
    /// 标记短信形如 SN#{发出口}#{nonce};对上一个等待中的取号时,发件人号码就是发出口自己的号码。
    /// Marker SMS looks like SN#{port}#{nonce}; when it matches a pending probe, its sender is that port's own number.
    /// </summary>
    private void MatchNumberProbe(SmsMessage item)
    {
        // Case is ignored by the regex, so the nonce is lowercased to match the keys NextNonce
        // produces.
        var body = item.Body ?? string.Empty;
        var match = ProbeMarker.Match(body);
        if (!match.Success) return;

        // 没有发件人号码就没有答案 / no sender, no answer
        if (string.IsNullOrEmpty(item.Sender)) return;

        NumberProbe? probe;
        var nonce = match.Groups[2].Value.ToLowerInvariant();
        lock (_gate)
        {
            if (!_numberProbes.TryGetValue(nonce, out probe)) return;
        }
        // A nonce that is found but names a different port is ignored. Finish uses TrySetResult,
        // so only the first matching marker sets the number.
        if (!string.Equals(probe.Com, ComName.Normalize(match.Groups[1].Value), StringComparison.OrdinalIgnoreCase)) return;

        probe.Finish(item.Sender);
    }

    // ---------------------------------------------------------------- 杂项 / helpers

    /// <summary>一个新鲜 mr,8 位循环 / per-port 8-bit MR cycle</summary>
    private int NextSendRef(string com)
    {
        // The first ref for a port is 1. After 255 it wraps, since (255 + 1) & 0xFF gives 0.
        lock (_gate)
        {
            _sendRefs.TryGetValue(com, out var current);
            var next = (current + 1) & 0xFF;
            _sendRefs[com] = next;
            return next;
        }
    }

    /// <summary>
    /// Repeated calls do nothing after the first. Disposal blocks the calling thread until
    /// CloseAsync completes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (disposing)
        {
            CloseAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// A possible marker destination. Com is null for numbers given through the via list.
    /// </summary>
    private sealed class PoolEntry
    {
        public PoolEntry(string? com, string msisdn)
        {
            Com = com;
            Msisdn = msisdn;
        }

        public string? Com { get; }
        public string Msisdn { get; }
    }

    /// <summary>
    /// One multipart message being collected. FirstAt is the UTC arrival time of its first segment,
    /// and SweepPartials measures expiry from it.
    /// </summary>
    internal sealed class PartialGroup
    {
        public PartialGroup(string key, int total, SmsMessage meta)
        {
            Key = key;
            Total = total;
            Meta = meta;
            FirstAt = DateTime.UtcNow;
        }

        public string Key { get; }
        public int Total { get; }
        public SmsMessage Meta { get; }
        public DateTime FirstAt { get; }
        public Dictionary<int, SmsMessage> Parts { get; } = new();
    }

    /// <summary>
    /// One pending number read. Its timer resolves the task to null after timeoutMs, and Finish
    /// resolves it with a number. Whichever comes first wins, and Dispose stops the timer.
    /// </summary>
    private sealed class NumberProbe : IDisposable
    {
        private readonly Timer _timer;
        private readonly TaskCompletionSource<string?> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public NumberProbe(string com, int timeoutMs)
        {
            Com = com;
            _timer = new Timer(_ => _tcs.TrySetResult(null), null, timeoutMs, Timeout.Infinite);
        }

        public string Com { get; }
        public Task<string?> Task => _tcs.Task;
        public void Finish(string? msisdn) => _tcs.TrySetResult(msisdn);
        public void Dispose() => _timer.Dispose();
    }
}
