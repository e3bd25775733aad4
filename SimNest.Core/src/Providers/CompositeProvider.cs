/*
 * Combines a modem-rack provider with a SIM bank so they act as one provider. SMS, USSD, port
 * listing, scan, enable and reboot go straight to the modem. SIM switching goes to the bank and
 * then waits until the modem port is back online. Each COM port is turned into a bank channel
 * through a configured channel map or through ComName.Index, and listed ports get their Slot
 * overwritten with the bank's current position for that channel. Number reads and successful
 * switches fill a local NumbersStore, and SwitchByPhoneAsync looks numbers up there to choose a
 * port and slot. InitAsync initialises the modem and then opens the bank, and CloseAsync closes
 * them in reverse.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Logging;
using SimNest.Core.Numbers;
using SimNest.Core.Ports;

namespace SimNest.Core.Providers
{
    /// 猫池 provider 与卡池组合:收发短信等交给猫池,切卡交给卡池。
    public sealed class CompositeProvider : ProviderBase
    {
        private readonly IModemProvider _modem;
        private readonly ISimBank _simbank;
        private readonly CompositeOptions _options;
        private readonly ILogger? _log;
        private readonly NumbersStore _numbers;

        /// 配了 channel_map 时按它翻译 com→通道;没配时走 ComName.Index。
        private readonly Dictionary<string, int>? _channelMap;
        /// <summary>
        /// Set after the first failed position read and cleared on the next successful one. A
        /// lasting bank fault therefore logs one warning and raises one simbank_read_failed event,
        /// not one per call.
        /// </summary>
        private bool _positionsWarned;
        /// <summary>
        /// Makes Dispose act at most once, so the inner providers are never disposed twice.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Both inner providers are required, and missing options fall back to defaults. The number
        /// table and the normalized channel map are built once here, so the map stays fixed for the
        /// provider's lifetime.
        /// </summary>
        public CompositeProvider(
            IModemProvider modem,
            ISimBank simbank,
            CompositeOptions? options = null,
            ILogger? log = null)
        {
            _modem = modem ?? throw new System.ArgumentNullException(nameof(modem), "composite: 缺少猫池 provider / missing modem provider");
            _simbank = simbank ?? throw new System.ArgumentNullException(nameof(simbank), "composite: 缺少卡池 provider / missing simbank provider");
            _options = options ?? new CompositeOptions();
            _log = log;
            // 本地号码表:读号和切卡时记 msisdn→com/卡位,按号码切卡时查。
            _numbers = new NumbersStore(_options.NumbersPath, log);
            _channelMap = NormalizeChannelMap(_options.ChannelMap);

            // 把猫池和卡池的事件都转发出去
            _modem.PortChanged += (_, value) => RaisePortChanged(value);
            _modem.SmsReceived += (_, value) => RaiseSms(value);
            _modem.EventRaised += (_, value) => RaiseEvent(value);
            _modem.SimChanged += (_, value) => RaiseSimChanged(value);
            // The bank adds only its generic events; port, SMS and SIM-change events come from the
            // modem alone.
            _simbank.EventRaised += (_, value) => RaiseEvent(value);
        }

        /// <summary>
        /// The modem's own name always comes first, followed by a fixed bank suffix.
        /// </summary>
        public override string Name => _modem.Name + "+kumao_simbank";

        // 组合 Caps:猫池全部能力 + 卡池的切卡能力
        public override IReadOnlyList<string> Caps
        {
            get
            {
                // A new list is built on every read, so the modem's list is left unchanged. The
                // two switching caps are appended only when missing, so a modem that already
                // reports switch_sim keeps a single entry.
                var caps = new List<string>(_modem.Caps);
                foreach (var extra in new[] { "switch_sim", "switch_by_phone" })
                {
                    if (!caps.Contains(extra))
                    {
                        caps.Add(extra);
                    }
                }

                return caps;
            }
        }

        public IModemProvider Modem => _modem;

        public ISimBank SimBank => _simbank;

        /// <summary>
        /// This is the same table instance that SwitchByPhoneAsync and SwitchSimAsync use, so
        /// entries added through it are seen by the next switch.
        /// </summary>
        public NumbersStore Numbers => _numbers;

        /// <summary>
        /// The modem is initialised first and the bank is opened second. If modem init throws, the
        /// bank is never opened.
        /// </summary>
        public override async Task InitAsync(CancellationToken ct)
        {
            await _modem.InitAsync(ct).ConfigureAwait(false);
            await _simbank.OpenAsync(ct).ConfigureAwait(false);
        }

        public override async Task CloseAsync()
        {
            // 先关卡池,再关猫池
            await _simbank.CloseAsync().ConfigureAwait(false);
            await _modem.CloseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// When bank positions are unavailable, the modem's snapshots are returned untouched.
        /// Otherwise each port with a known channel position gets its Slot replaced in place. For
        /// example, with map {COM3: 2} and positions {2: 17}, COM3 reports Slot 17. Unmapped ports,
        /// and channels missing from positions, keep the modem's Slot.
        /// </summary>
        public override async Task<IReadOnlyList<PortSnapshot>> ListPortsAsync(CancellationToken ct)
        {
            var ports = await _modem.ListPortsAsync(ct).ConfigureAwait(false);

            // Slot 改写为卡池当前卡位
            var positions = await PositionsAsync(ct).ConfigureAwait(false);
            if (positions == null)
            {
                return ports;
            }

            foreach (var port in ports)
            {
                var channel = ChannelFor(port.Com);
                if (channel != null && positions.TryGetValue(channel.Value, out var slot))
                {
                    port.Slot = slot;
                }
            }

            return ports;
        }

        /// com 在卡池上的通道:配了 channel_map 按表译(表里没有为 null);没配时取 ComName.Index。
        public int? ChannelFor(string? com)
        {
            var port = ComName.Normalize(com);
            if (port.Length == 0)
            {
                return null;
            }

            if (_channelMap != null)
            {
                // Once a map is configured, ports not in it get null even if their name carries an
                // index; there is no fallback to ComName.Index.
                return _channelMap.TryGetValue(port, out var mapped) ? mapped : (int?)null;
            }

            return ComName.Index(port);
        }

        // 读卡池卡位:卡池不可用或读失败时返回 null,
        // 读失败只记一次 warn,直到再次读成功。
        private async Task<IReadOnlyDictionary<int, int>?> PositionsAsync(CancellationToken ct)
        {
            // An undetected bank is not treated as an error here, because callers read null as
            // keeping the modem's own slots.
            if (!_simbank.Detected)
            {
                return null;
            }

            try
            {
                var positions = await _simbank.ReadPositionsAsync(ct).ConfigureAwait(false);
                // Reset here so that a failure after a recovery warns again.
                _positionsWarned = false;
                return positions;
            }
            catch (System.Exception exception)
            {
                if (!_positionsWarned)
                {
                    _positionsWarned = true;
                    _log?.Warn("composite: 读卡池卡位失败 / cannot read simbank positions: " + exception.Message);
                    RaiseEvent(new AgentEvent
                    {
                        Level = "warn",
                        Type = "simbank_read_failed",
                        Message = exception.Message
                    });
                }

                return null;
            }
        }

        /// <summary>
        /// Runs in a fixed order: check the port, require a detected bank and a channel, snapshot
        /// the old ICCID, switch the bank, reboot the port, then wait for it to come online before
        /// reading the new identity. The BAD_ARGS, SIMBANK_UNAVAILABLE and NO_CHANNEL_MAPPING
        /// errors are all thrown before the bank is touched.
        /// </summary>
        public override async Task<SwitchResult> SwitchSimAsync(string com, int slot, CancellationToken ct)
        {
            var port = ComName.Normalize(com);
            if (port.Length == 0)
            {
                throw new ProviderException("BAD_ARGS", "switchSim 需要 com / switchSim requires com");
            }

            if (!_simbank.Detected)
            {
                throw new ProviderException(
                    "SIMBANK_UNAVAILABLE",
                    $"没有检测到卡池,{port} 切不了卡 / simbank not detected");
            }

            var channel = ChannelFor(port);
            if (channel == null)
            {
                throw new ProviderException(
                    "NO_CHANNEL_MAPPING",
                    $"{port} 没有对应的卡池通道 / no simbank channel for {port}(配 simbank.channel_map)");
            }

            // Read before the switch so the event can show the ICCID change. A failed read yields
            // null, and the event then prints '-'.
            var before = await PortSnapshotAsync(port, ct).ConfigureAwait(false);

            // 先切卡,再重启模块
            await _simbank.SwitchAsync(channel.Value, slot, ct).ConfigureAwait(false);

            // 重启模块让猫池重新读这张卡。
            // 猫池不支持单口重启时切卡本身已成功,只记一行。
            try
            {
                // Only NotSupportedByProviderException is tolerated here. Any other reboot failure
                // propagates after the bank has already switched.
                await _modem.RebootPortAsync(port, ct).ConfigureAwait(false);
            }
            catch (NotSupportedByProviderException)
            {
                _log?.Warn($"composite: {_modem.Name} 不支持 rebootPort,切卡后只能等模块自己重新注册 / cannot reboot {port}");
            }

            // ready 前卡槽和 ICCID 都可能还是旧值,必须等到重新上线才往下走
            var after = await WaitReadyAsync(port, _options.ReadyTimeoutMs, ct).ConfigureAwait(false);

            // An empty ICCID or MSISDN from the ready snapshot is stored as null, so callers test
            // for a single absent case.
            var result = new SwitchResult
            {
                Com = port,
                Slot = slot,
                Channel = channel.Value,
                Iccid = string.IsNullOrEmpty(after?.Iccid) ? null : after!.Iccid,
                Msisdn = string.IsNullOrEmpty(after?.Msisdn) ? null : after!.Msisdn
            };

            // The message reads like 'channel=2 slot=5 iccid A → B', with '-' for any unknown
            // ICCID. Numbers use the invariant culture, so no locale separators appear.
            RaiseEvent(new AgentEvent
            {
                Level = "info",
                Type = "simbank_switched",
                Com = port,
                Message = "channel=" + channel.Value.ToString(CultureInfo.InvariantCulture) +
                    " slot=" + slot.ToString(CultureInfo.InvariantCulture) +
                    $" iccid {before?.Iccid ?? "-"} → {result.Iccid ?? "-"}"
            });

            // 切卡后模块会重新注册,msisdn 也可能变了:给 /numbers 记一条(Msisdn 全空就不记)
            if (result.Msisdn != null)
            {
                // Records the new number against this port and the requested slot, so a later
                // SwitchByPhoneAsync for that number comes back here.
                _numbers.Remember(result.Msisdn, port, result.Slot);
            }

            return result;
        }

        /// <summary>
        /// Only numbers already in the local table can be switched to. The entry's port and slot
        /// drive an ordinary SwitchSimAsync, so its checks, the reboot and the ready wait all
        /// apply.
        /// </summary>
        public override async Task<SwitchResult> SwitchByPhoneAsync(string msisdn, CancellationToken ct)
        {
            var wanted = (msisdn ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                throw new ProviderException("BAD_ARGS", "switchByPhone 需要 msisdn / switchByPhone requires msisdn");
            }

            // The lookup receives the trimmed number; any further matching rules belong to
            // NumbersStore.
            var entry = _numbers.Lookup(wanted);
            if (entry == null)
            {
                // 查不到就得先取号或导入
                throw new ProviderException(
                    "NUMBER_NOT_FOUND",
                    $"本地号码表里没有 {wanted} / unknown msisdn(取号或导入后才能按号码切卡)");
            }

            var result = await SwitchSimAsync(entry.Com, entry.Slot!.Value, ct).ConfigureAwait(false);

            // 切到哪个位置由 entry 决定,msisdn 以调用方传入的为准
            result.Msisdn = wanted;
            return result;
        }

        /// 等单口重新上线(状态 online)。猫池实现了 IPortWaitable 就直接交给它;
        /// 否则轮询 listPorts,超时抛 PORT_NOT_READY。
        public async Task<PortSnapshot> WaitReadyAsync(string com, int timeoutMs, CancellationToken ct)
        {
            var port = ComName.Normalize(com);
            if (_modem is IPortWaitable portWaitable)
            {
                return await portWaitable.WaitReadyAsync(port, timeoutMs).ConfigureAwait(false);
            }

            // The deadline is fixed up front, so time spent inside ListPortsAsync counts against
            // the timeout.
            var deadline = System.DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                // Starts empty, so a failed listing counts as the port being missing for this
                // round.
                IReadOnlyList<PortSnapshot> ports = System.Array.Empty<PortSnapshot>();
                try
                {
                    ports = await _modem.ListPortsAsync(ct).ConfigureAwait(false);
                }
                catch (System.Exception exception)
                {
                    // 猫池瞬时读不到端口不是否决,继续等到 ready 或超时
                    _log?.Debug($"composite: 等口就绪时读端口失败 / listPorts failed while waiting: {exception.Message}");
                }

                PortSnapshot? current = null;
                foreach (var item in ports)
                {
                    // Names are compared after normalization and without regard to case, so names
                    // that differ only in case still match.
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(ComName.Normalize(item.Com), port))
                    {
                        current = item;
                        break;
                    }
                }

                // Only the exact status 'online' counts. Any other status, or an absent port,
                // keeps the loop waiting.
                if (current != null && string.Equals(current.Status, "online", System.StringComparison.Ordinal))
                {
                    return current;
                }

                // Checked after the status test, so a port found online at the deadline is
                // returned rather than timing out.
                var remaining = (deadline - System.DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    throw new ProviderException(
                        "PORT_NOT_READY",
                        port + " " + timeoutMs.ToString(CultureInfo.InvariantCulture) +
                        "ms 内没有重新上线 / not ready within " + timeoutMs.ToString(CultureInfo.InvariantCulture) +
                        $"ms(当前 {current?.Status ?? "missing"})");
                }

                // Sleeps for the smaller of the poll interval and the time left. For example,
                // ReadyPollMs 1000 with 300 ms left waits 300 ms, so the last check lands near the
                // deadline. Cancelling the token ends the delay with an exception.
                await Task.Delay((int)System.Math.Min(_options.ReadyPollMs, remaining), ct).ConfigureAwait(false);
            }
        }

        // 切卡这一刻的端口快照(读不到返回 null,事件里要记录旧 ICCID)
        private async Task<PortSnapshot?> PortSnapshotAsync(string com, CancellationToken ct)
        {
            // Any listing failure is swallowed. The snapshot only feeds the event text, so a
            // failed read never stops a switch.
            try
            {
                var ports = await _modem.ListPortsAsync(ct).ConfigureAwait(false);
                foreach (var item in ports)
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(ComName.Normalize(item.Com), com))
                    {
                        return item;
                    }
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Inbox, sending, USSD, reboot, scan and enable or disable are passed straight to the
        /// modem, with no bank involvement.
        /// </summary>
        public override Task<InboxPage> ReadInboxAsync(long? since, CancellationToken ct)
        {
            return _modem.ReadInboxAsync(since, ct);
        }

        public override Task<SendResult> SendSmsAsync(string com, string to, string body, CancellationToken ct)
        {
            return _modem.SendSmsAsync(com, to, body, ct);
        }

        public override Task<UssdResult> UssdAsync(string com, string code, CancellationToken ct)
        {
            return _modem.UssdAsync(com, code, ct);
        }

        public override Task<RebootResult> RebootPortAsync(string com, CancellationToken ct)
        {
            return _modem.RebootPortAsync(com, ct);
        }

        public override Task<ScanResult> ScanAsync(CancellationToken ct)
        {
            return _modem.ScanAsync(ct);
        }

        public override Task<PortSnapshot> SetPortEnabledAsync(string com, bool enabled, CancellationToken ct)
        {
            return _modem.SetPortEnabledAsync(com, enabled, ct);
        }

        /// <summary>
        /// The results are returned unchanged. The loop only updates the local number table as a
        /// side effect.
        /// </summary>
        public override async Task<IReadOnlyList<NumberReadResult>> ReadNumberAsync(IReadOnlyList<string> coms, CancellationToken ct)
        {
            var results = await _modem.ReadNumberAsync(coms, ct).ConfigureAwait(false);

            // 顺手维护本地号码表,后面按号码切卡用
            foreach (var item in results)
            {
                // Entries without a number or a port are skipped, so failed reads never write to
                // the table.
                if (item?.Msisdn != null && !string.IsNullOrEmpty(item.Com))
                {
                    // 先用猫池报的 slot;没有时按通道从卡池卡位补
                    var slot = item.Slot;
                    if (slot == null)
                    {
                        var channel = ChannelFor(item.Com);
                        if (channel != null && _simbank.Detected)
                        {
                            // Positions are read once for each result that needs a slot. A failed
                            // read leaves slot null, but the number is still remembered.
                            var positions = await PositionsAsync(ct).ConfigureAwait(false);
                            if (positions != null && positions.TryGetValue(channel.Value, out var slotValue))
                            {
                                slot = slotValue;
                            }
                        }
                    }

                    // slot may still be null here. In that case the entry records the port without
                    // a slot.
                    _numbers.Remember(item.Msisdn, item.Com, slot);
                }
            }

            return results;
        }

        // 规范化 com 键:键走 ComName.Normalize,目标通道必须 ≥ 1(0/负没有通道);
        // 全空返回 null(null 与空表都表示"走默认映射")。
        private static Dictionary<string, int>? NormalizeChannelMap(IReadOnlyDictionary<string, int>? raw)
        {
            if (raw == null || raw.Count == 0)
            {
                return null;
            }

            // Keys are matched without regard to case, so ChannelFor finds a port whatever its
            // letter case.
            var result = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var pair in raw)
            {
                var port = ComName.Normalize(pair.Key);
                // An entry whose key normalizes to empty, or whose channel is 0 or less, is
                // dropped silently. For example, {COM1: 0} on its own yields null. Keys that
                // normalize to the same port overwrite each other, and the last value wins.
                if (port.Length == 0 || pair.Value < 1)
                {
                    continue;
                }

                result[port] = pair.Value;
            }

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Both inner providers are disposed only on the explicit path, bank first and then modem,
        /// matching CloseAsync. Dispose itself does not call CloseAsync.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (!disposing)
            {
                return;
            }

            _simbank.Dispose();
            _modem.Dispose();
        }
    }
}
