/*
 * The SIM bank driver: one serial control port spoken to through an AtSession. It shakes hands
 * with AT, reads the slot of every channel with AT+POS?, and switches, advances or resets slots
 * with AT+SWITCH, AT+NEXT and AT+RESET, where channel 0 stands for every channel. A bank that does
 * not answer is not an error at open: it stays undetected and every later call is refused.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SimNest.Core.At;
using SimNest.Core.Logging;
using SimNest.Core.Serial;

namespace SimNest.Core.Providers
{
    /// <summary>OpenAsync 的结果 / the outcome of OpenAsync.</summary>
    public sealed class SimBankOpenResult
    {
        /// <summary>
        /// True only when the plain AT handshake was answered; on failure Message carries the
        /// exception text, while Port is filled in either way.
        /// </summary>
        public bool Detected { get; set; }
        public string Port { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>切卡之后的通道、卡位和重新读到的位置 / channel, slot and the positions read after a change.</summary>
    public sealed class SimBankSwitchResult
    {
        /// <summary>0 表示所有通道 / 0 means every channel.</summary>
        public int Channel { get; set; }
        /// <summary>
        /// For Switch this is the requested slot and for Reset it is 1. For Next it is the slot
        /// read back for that channel, or 0 when the command targeted every channel or the channel
        /// was missing from the reply.
        /// </summary>
        public int Slot { get; set; }
        public IReadOnlyDictionary<int, int> Positions { get; set; } = new Dictionary<int, int>();
    }

    public sealed class KumaoSimBank : ISimBank
    {
        /// <summary>
        /// Matches a reply line such as "+POS: 2, 5" as channel 2, slot 5; spaces are allowed
        /// around the comma, and anything after the second number is ignored.
        /// </summary>
        private static readonly Regex PosLine = new(@"^\+POS:\s*(\d+)\s*,\s*(\d+)", RegexOptions.Compiled);

        private readonly ISerialPortFactory _factory;
        private readonly SimBankOptions _options;
        private readonly ILogger? _log;
        /// <summary>AtSession 一次只接一条命令 / the session takes one command at a time.</summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Null while the bank is undetected or closed; Session() turns that null into a
        /// SIMBANK_UNAVAILABLE error.
        /// </summary>
        private AtSession? _session;

        public KumaoSimBank(ISerialPortFactory factory, SimBankOptions options, ILogger? log = null)
        {
            _factory = factory;
            _options = options;
            _log = log;
        }

        public string Name => "kumao_simbank";

        public string Port => _options.Port;

        public bool Detected { get; private set; }

        public int Channels => _options.Channels;

        public int SlotsPerChannel => _options.SlotsPerChannel;

        public event EventHandler<AgentEvent>? EventRaised;

        public async Task<SimBankOpenResult> OpenAsync(CancellationToken ct)
        {
            // Closing first means a second OpenAsync replaces the old session instead of leaving
            // it open beside the new one.
            await CloseAsync().ConfigureAwait(false);
            AtSession? session = null;
            try
            {
                session = new AtSession(_factory.Create(_options.Port, _options.BaudRate), _options.CommandTimeoutMs, _log, _options.Port);
                await session.OpenAsync(ct).ConfigureAwait(false);
                // The handshake uses OpenTimeoutMs rather than the session-wide CommandTimeoutMs,
                // so detection can fail faster or slower than later commands.
                await session.SendAsync("AT", new AtSendOptions { TimeoutMs = _options.OpenTimeoutMs }, ct).ConfigureAwait(false);
                // The session is published only after AT has answered, so no other call ever sees
                // a port that failed its handshake.
                _session = session;
                Detected = true;
                _log?.Info($"simbank {Port}: 已握手 / detected, {Channels} × {SlotsPerChannel}");
                return new SimBankOpenResult { Detected = true, Port = Port, Message = "OK" };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Only the local session is closed here, since _session was never set;
                // cancellation is not caught and reaches the caller instead of being reported as
                // not detected.
                if (session != null) await session.CloseAsync().ConfigureAwait(false);
                var message = $"{Port} 握不上手,当作没有卡池 / no handshake, simbank not detected: {e.Message}";
                _log?.Warn("simbank: " + message);
                EventRaised?.Invoke(this, new AgentEvent { Level = "warn", Type = "simbank_not_detected", Message = message });
                return new SimBankOpenResult { Detected = false, Port = Port, Message = message };
            }
        }

        public async Task CloseAsync()
        {
            var session = _session;
            // The field and the flag are cleared before awaiting the close, so calls made
            // meanwhile already fail with SIMBANK_UNAVAILABLE.
            _session = null;
            Detected = false;
            if (session != null) await session.CloseAsync().ConfigureAwait(false);
        }

        public async Task<IReadOnlyDictionary<int, int>> ReadPositionsAsync(CancellationToken ct)
        {
            // Taking the lock keeps this AT+POS? query from interleaving with a change command on
            // the same session.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await PositionsAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task<SimBankSwitchResult> SwitchAsync(int? channel, int slot, CancellationToken ct)
        {
            // The slot is checked before the channel, so with 8 slots a call with slot 9 throws
            // BAD_ARGS without anything being sent.
            if (slot < 1 || slot > SlotsPerChannel)
            {
                throw new ProviderException("BAD_ARGS", $"卡位超出范围 / slot {slot} out of 1..{SlotsPerChannel}");
            }

            return ChangeAsync("AT+SWITCH=" + Channel(channel) + "," + slot.ToString(CultureInfo.InvariantCulture), channel, slot, ct);
        }

        public Task<SimBankSwitchResult> NextAsync(int? channel, CancellationToken ct) =>
            ChangeAsync("AT+NEXT=" + Channel(channel), channel, null, ct);

        public Task<SimBankSwitchResult> ResetAsync(int? channel, CancellationToken ct) =>
            ChangeAsync("AT+RESET=" + Channel(channel), channel, 1, ct);

        /// <summary>
        /// Blocks the calling thread until the session has closed.
        /// </summary>
        public void Dispose() => CloseAsync().GetAwaiter().GetResult();

        /// <summary>null 就是 0,所有通道 / null stands for 0, every channel.</summary>
        private string Channel(int? channel)
        {
            // Only null maps to 0. An explicit 0 fails the check, so with 4 channels both 0 and 5
            // throw, while null becomes "0".
            if (channel.HasValue && (channel.Value < 1 || channel.Value > Channels))
            {
                throw new ProviderException("BAD_ARGS", $"通道超出范围 / channel {channel.Value} out of 1..{Channels}");
            }

            return (channel ?? 0).ToString(CultureInfo.InvariantCulture);
        }

        private async Task<SimBankSwitchResult> ChangeAsync(string command, int? channel, int? slot, CancellationToken ct)
        {
            // The command and the follow-up AT+POS? run under one hold of the lock, so the
            // positions returned reflect this change and no other. A failing command throws before
            // any read or event.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await Session().SendAsync(command, null, ct).ConfigureAwait(false);
                var positions = await PositionsAsync(ct).ConfigureAwait(false);
                // With positions {3: 2}, Next on channel 3 reports slot 2; Next on all channels
                // reports 0.
                var result = new SimBankSwitchResult
                {
                    Channel = channel ?? 0,
                    // Next has no slot of its own: it is the one the channel reached.
                    Slot = slot ?? (channel.HasValue && positions.TryGetValue(channel.Value, out var now) ? now : 0),
                    Positions = positions,
                };
                // The event handler runs synchronously while the lock is still held.
                EventRaised?.Invoke(this, new AgentEvent
                {
                    Level = "info",
                    Type = "simbank_switched",
                    Message = command + " → channel=" + result.Channel.ToString(CultureInfo.InvariantCulture) +
                        " slot=" + result.Slot.ToString(CultureInfo.InvariantCulture)
                });
                return result;
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<IReadOnlyDictionary<int, int>> PositionsAsync(CancellationToken ct)
        {
            // Callers must already hold _lock; this method does not take it.
            var response = await Session().SendAsync("AT+POS?", null, ct).ConfigureAwait(false);
            var positions = new Dictionary<int, int>();
            foreach (var line in response.Lines)
            {
                var match = PosLine.Match(line);
                // Lines that don't match are skipped, so an empty reply yields an empty map. If a
                // channel appears twice, its last line wins.
                if (match.Success)
                {
                    positions[int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)] =
                        int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                }
            }

            return positions;
        }

        private AtSession Session() =>
            _session ?? throw new ProviderException("SIMBANK_UNAVAILABLE", $"没有检测到卡池 / simbank not detected ({Port})");
    }
}
