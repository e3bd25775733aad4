/*
 * Keeps one outbound link to the hub alive on a background loop. Start launches RunAsync, which
 * calls ConnectOnceAsync again and again with doubling backoff until the client is stopped or the
 * hub rejects the token. Each connection sends a hello, arms the hello, heartbeat and resend
 * timers, then reads frames and dispatches them on their "t" field. hello_ok marks the link ready
 * and flushes queued texts, ack releases texts from the shared AgentState, and cmd runs on its own
 * task against the modem provider and answers with a cmd result. Every outbound write goes through
 * SendAsync, which reads the current transport and serializes writes with one semaphore; the
 * public send methods return false or zero instead of throwing while the link is not ready.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Logging;
using SimNest.Core.Ports;
using SimNest.Core.Providers;
using SimNest.Core.State;

namespace SimNest.Core.Hub
{
    /// <summary>
    /// The outbound link to Hub. Keeps one connection alive forever: connect,
    /// hello, then serve <c>cmd</c>s and forward sms / events / ports.
    ///
    /// Queued SMS are persisted first and resent until acked.
    /// </summary>
    public sealed class HubClient : IDisposable
    {
        /// <summary>
        /// Thrown by OnError when the hub answers with code AUTH; RunAsync catches it on its own so
        /// a rejected token ends the loop instead of retrying.
        /// </summary>
        private sealed class AuthRejectedException : Exception
        {
            public AuthRejectedException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Supplies the hub URL, device credentials, backoff bounds and timer intervals used
        /// throughout.
        /// </summary>
        private readonly HubOptions _options;
        private readonly IModemProvider _provider;
        private readonly IHubTransportFactory _factory;
        /// <summary>
        /// Shared queue of received texts; entries stay pending until an ack names their refs, so
        /// they outlive reconnects.
        /// </summary>
        private readonly AgentState _state;
        /// <summary>
        /// May be null; every log call goes through ?. so logging is optional.
        /// </summary>
        private readonly ILogger _log;

        /// <summary>
        /// Guards only the swap of _life and _loop between Start and StopAsync.
        /// </summary>
        private readonly object _gate = new object();
        private CancellationTokenSource _life;
        private Task _loop;
        /// <summary>
        /// Starts true, so the client counts as stopped until Start runs; timers and the loop read
        /// it without the lock, hence volatile.
        /// </summary>
        private volatile bool _stopped = true;

        /// <summary>
        /// Live transport, set only after ConnectAsync succeeds and cleared in ConnectOnceAsync's
        /// finally; readers copy it to a local because timer threads race with the reader.
        /// </summary>
        private IHubTransport _transport;
        /// <summary>
        /// One permit, so frames from the reader, command tasks and timers never interleave on the
        /// transport.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by hello_ok and cleared at the start and end of every connection; Connected requires
        /// it.
        /// </summary>
        private volatile bool _ready;
        /// <summary>
        /// Next reconnect wait: starts at ReconnectMinMs, doubles after each ended attempt up to
        /// ReconnectMaxMs, and resets on hello_ok.
        /// </summary>
        private int _backoffMs;
        /// <summary>
        /// UTC ticks of the last received frame, or of the connect start, read by Heartbeat;
        /// Interlocked because timer threads read it.
        /// </summary>
        private long _lastInboundTicks;

        public HubClient(HubOptions options, IModemProvider provider, AgentState state,
            IHubTransportFactory factory = null, ILogger log = null)
        {
            _options = options;
            _provider = provider;
            _state = state;
            _factory = factory ?? new ClientWebSocketTransportFactory();
            _log = log;
            _backoffMs = options.ReconnectMinMs;
        }

        /// <summary>The link settings; a reconnect reads them anew, so a saved token takes effect.</summary>
        public HubOptions Options => _options;

        /// <summary>True once <c>hello_ok</c> arrived. False while reconnecting.</summary>
        public bool Connected => _ready && _transport != null;

        public int PendingCount => _state.PendingCount;

        public event EventHandler Ready;

        public event EventHandler Disconnected;

        /// <summary>Token rejected, stop retrying.</summary>
        public event EventHandler<string> AuthFailed;

        /// <summary>Fired on ack of outbound SMS, with the refs released.</summary>
        public event EventHandler<IReadOnlyList<string>> Acked;

        public event EventHandler<CmdDoneEventArgs> CmdDone;

        /// <summary>Fired after a successful command that may have changed the ports.</summary>
        public event EventHandler PortsStale;

        public event EventHandler<string> ServerError;

        public HubClient Start()
        {
            lock (_gate)
            {
                // A running loop is reused; once a loop has completed (for example after an auth
                // rejection), Start begins a fresh one with a new token.
                if (_loop != null && !_loop.IsCompleted) return this;

                _stopped = false;
                _life = new CancellationTokenSource();
                var token = _life.Token;
                // Task.Run, so the caller never waits on the first connect.
                _loop = Task.Run(() => RunAsync(token));
            }

            return this;
        }

        public async Task StopAsync()
        {
            CancellationTokenSource life;
            Task loop;
            lock (_gate)
            {
                // Set before cancelling, so timers and the reader see the stop and
                // ConnectOnceAsync skips the Disconnected event.
                _stopped = true;
                loop = _loop;
                life = _life;
                _loop = null;
                _life = null;
            }

            life?.Cancel();
            // Also disposes the live transport, so the reader loop is stopped by the token and by
            // the socket at once.
            DropSocket();

            if (loop != null)
            {
                try { await loop.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }

            // Disposed only after the loop has finished, since the loop and its timers hold this
            // source's token until then.
            life?.Dispose();
            _ready = false;
        }

        /// <summary>
        /// Reconnect loop. Example with ReconnectMinMs 1000 and ReconnectMaxMs 30000: the waits
        /// after failed attempts run 1000, 2000, 4000, 8000, 16000, 30000, 30000, and a hello_ok in
        /// between resets the next wait to 1000.
        /// </summary>
        private async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && !_stopped)
            {
                try
                {
                    // Returns normally when the hub closes the stream, or after a timer has
                    // dropped the socket and the read ended.
                    await ConnectOnceAsync(ct).ConfigureAwait(false);

                    // Normal close (server shutdown / network blip) — fall through to backoff.
                }
                catch (AuthRejectedException ex)
                {
                    _log?.Error("hub: 鉴权失败 / authentication rejected —— 检查设备码 / device token");
                    AuthFailed?.Invoke(this, ex.Message);
                    // Marks the client stopped so no further attempt runs; the loop task then
                    // completes, and a later Start may launch a new loop.
                    _stopped = true;
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a receive that ends on a socket disposed by a
                    // timer, is logged and retried after backoff.
                    _log?.Warn("hub: 连接出错 / connection error: " + ex.Message);
                }

                if (ct.IsCancellationRequested || _stopped) break;

                var waitMs = _backoffMs;
                // waitMs is read first and the doubled value is kept for the next round, so the
                // first retry waits the minimum.
                _backoffMs = Math.Min(_options.ReconnectMaxMs, _backoffMs * 2);
                _log?.Info("hub: " + waitMs.ToString(CultureInfo.InvariantCulture) + "ms 后重连 / reconnecting in " + waitMs.ToString(CultureInfo.InvariantCulture) + "ms");

                // Cancellation during the wait exits at once instead of reconnecting.
                try { await Task.Delay(waitMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// One connection lifetime: connect, hello, read until close or error, then tear down and
        /// decide whether to raise Disconnected.
        /// </summary>
        private async Task ConnectOnceAsync(CancellationToken ct)
        {
            _log?.Info("hub: 连接 / connecting " + _options.HubUrl);

            var transport = _factory.Create();
            // A new connection is never ready until its own hello_ok.
            _ready = false;
            // Seeding the last-inbound time keeps Heartbeat from counting the previous
            // connection's silence against this one.
            Interlocked.Exchange(ref _lastInboundTicks, DateTime.UtcNow.Ticks);

            Timer helloTimer = null, pingTimer = null, resendTimer = null;
            var wasReady = false;

            try
            {
                await transport.ConnectAsync(new Uri(_options.HubUrl), ct).ConfigureAwait(false);
                // Published only after the connect succeeds, so SendAsync and DropSocket never see
                // a transport that is still opening.
                _transport = transport;

                // If this send fails, SendAsync returns false without throwing; no hello_ok
                // arrives, and the hello timer then drops the socket.
                await SendAsync(new Protocol.HelloMessage
                {
                    Device = _options.DeviceCode,
                    Token = _options.DeviceToken,
                    Version = _options.Version,
                    Provider = _provider.Name,
                    Caps = _provider.Caps
                }, ct).ConfigureAwait(false);

                // One-shot timer: if hello_ok has not arrived within HelloTimeoutMs, the transport
                // is disposed so this attempt ends and falls into backoff.
                helloTimer = new Timer(_ =>
                {
                    if (!_ready)
                    {
                        _log?.Warn("hub: " + _options.HelloTimeoutMs.ToString(CultureInfo.InvariantCulture) + "ms 内没等到 hello_ok / no hello_ok, reconnecting");
                        DropSocket();
                    }
                }, null, _options.HelloTimeoutMs, Timeout.Infinite);

                // The first ping goes out after one full interval, then every interval after that.
                pingTimer = new Timer(_ => Heartbeat(), null, _options.PingIntervalMs, _options.PingIntervalMs);
                // Retries unacked texts every ResendIntervalMs while the link is ready.
                resendTimer = new Timer(_ => ResendTick(), null, _options.ResendIntervalMs, _options.ResendIntervalMs);

                while (!ct.IsCancellationRequested && !_stopped)
                {
                    var message = await transport.ReceiveAsync(ct).ConfigureAwait(false);
                    // A null from ReceiveAsync marks a closed stream and ends this connection
                    // without an exception.
                    if (message == null) break;

                    Interlocked.Exchange(ref _lastInboundTicks, DateTime.UtcNow.Ticks);
                    // Remembers that this connection reached ready, since _ready may be cleared
                    // elsewhere before the finally block decides about Disconnected.
                    wasReady |= _ready;

                    // Handled inline on the reader, so hello_ok, ack and ping are processed in
                    // arrival order; an AuthRejectedException from an error frame propagates out
                    // of this method.
                    await HandleMessageAsync(message, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                // Timers are disposed before teardown so they start no new ticks against a closing
                // transport.
                helloTimer?.Dispose();
                pingTimer?.Dispose();
                resendTimer?.Dispose();

                wasReady |= _ready;
                _ready = false;
                // Clears the shared field only if it still points at this connection's transport.
                if (ReferenceEquals(_transport, transport)) _transport = null;

                // Close errors are ignored; the socket may already have been disposed by
                // DropSocket.
                try { await transport.CloseAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { }

                transport.Dispose();

                // Disconnected fires only for a connection that reached hello_ok and was not
                // stopped on purpose, so failed connects and rejected hellos show only in the
                // logs.
                if (wasReady && !_stopped)
                {
                    _log?.Warn("hub: 连接断开 / disconnected");
                    Disconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Runs on the ping timer. Any inbound frame counts as a sign of life, not only pong.
        /// Example: with PongTimeoutMs 45000, a last frame 50000 ms ago drops the socket; at 20000
        /// ms a ping is sent, fire-and-forget, with failures logged by SendAsync.
        /// </summary>
        private void Heartbeat()
        {
            var silenceMs = (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastInboundTicks), DateTimeKind.Utc)).TotalMilliseconds;
            if (silenceMs > _options.PongTimeoutMs)
            {
                _log?.Warn("hub: " + ((long)silenceMs).ToString(CultureInfo.InvariantCulture) + "ms 没有任何回包 / silent too long, dropping socket");
                DropSocket();
                return;
            }

            _ = SendAsync(new Protocol.PingMessage(), CancellationToken.None);
        }

        private void ResendTick()
        {
            // Skips when not ready or when nothing is pending.
            if (!Connected || _state.PendingCount == 0) return;

            _log?.Info("hub: 重发未 ack 短信 / resending " + _state.PendingCount.ToString(CultureInfo.InvariantCulture) + " unacked sms");
            // Fire-and-forget; FlushSmsAsync sends the whole pending list again, so the hub may
            // receive the same text several times until it acks it.
            _ = FlushSmsAsync(CancellationToken.None);
        }

        /// <summary>
        /// Disposes without clearing _transport; ConnectOnceAsync's finally clears it once the
        /// pending receive has ended the connection.
        /// </summary>
        private void DropSocket()
        {
            var transport = _transport;
            if (transport == null) return;

            try { transport.Dispose(); }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------
        // Inbound
        // ------------------------------------------------------------------

        private async Task HandleMessageAsync(string raw, CancellationToken ct)
        {
            // Clone copies the root out of the parsed document so it stays valid after the using
            // block disposes it, which matters because cmd frames are handled later on another
            // task.
            JsonElement root;

            try
            {
                using (var doc = JsonDocument.Parse(raw))
                    root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Malformed frames are dropped without ending the connection.
                _log?.Warn("hub: 收到非 JSON 帧 / non-JSON frame, ignored");
                return;
            }

            // A missing "t" gives null and reaches the default branch; a non-string "t" makes
            // GetString throw, which ends the connection through ConnectOnceAsync.
            var type = root.TryGetProperty("t", out var t) ? t.GetString() : null;

            switch (type)
            {
                case "hello_ok":
                    await OnHelloOkAsync(root, ct).ConfigureAwait(false);
                    break;

                case "ack":
                    OnAck(root);
                    break;

                case "cmd":
                    // Run apart from the reader loop so a slow command never stalls acks / heartbeats.
                    // Fire-and-forget on the pool; the connection's token is passed on, so
                    // stopping the client also cancels commands still running.
                    _ = Task.Run(() => OnCmdAsync(root, ct));
                    break;

                case "error":
                    OnError(root);
                    break;

                case "ping":
                    // The reply reuses PingMessage with its T switched to pong.
                    await SendAsync(new Protocol.PingMessage { T = "pong" }, ct).ConfigureAwait(false);
                    break;

                // Nothing to do; the arrival itself already refreshed _lastInboundTicks.
                case "pong":
                    break;

                default:
                    _log?.Warn("hub: 不认识的消息类型 / unknown message type: " + (type ?? "null"));
                    break;
            }
        }

        /// <summary>
        /// The only place that sets ready to true; it also resets backoff so the next drop starts
        /// again from the minimum wait.
        /// </summary>
        private async Task OnHelloOkAsync(JsonElement msg, CancellationToken ct)
        {
            _ready = true;
            _backoffMs = _options.ReconnectMinMs;

            var serverTime = msg.TryGetProperty("server_time", out var st) ? st.GetString() : null;
            _log?.Info("hub: 已鉴权 / authenticated" + (serverTime != null ? " server_time=" + serverTime : string.Empty));

            // Ready fires before the flush, so its handlers already see Connected as true.
            Ready?.Invoke(this, EventArgs.Empty);

            // Resend everything the Hub never confirmed.
            await FlushSmsAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Collects the string refs and skips JSON nulls; a missing or non-array "refs" gives an
        /// empty list. Acked fires with the full list even when nothing matched, and its count is
        /// logged only when above zero.
        /// </summary>
        private void OnAck(JsonElement msg)
        {
            var refs = new List<string>();
            if (msg.TryGetProperty("refs", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var value = item.GetString();
                    if (value != null) refs.Add(value);
                }
            }

            var acked = _state.Ack(refs);
            if (acked > 0)
                _log?.Info("hub: ack " + acked.ToString(CultureInfo.InvariantCulture) + " 条短信 / sms acked,待发 " + _state.PendingCount.ToString(CultureInfo.InvariantCulture));

            Acked?.Invoke(this, refs);
        }

        private void OnError(JsonElement msg)
        {
            // A missing code becomes the empty string, so the AUTH check below is never run
            // against null.
            var code = msg.TryGetProperty("code", out var c) ? (c.GetString() ?? string.Empty) : string.Empty;
            var detail = msg.TryGetProperty("message", out var m) ? m.GetString() : null;

            // Compared case-insensitively; the throw escapes the reader and ConnectOnceAsync, so
            // RunAsync stops retrying.
            if (string.Equals(code, "AUTH", StringComparison.OrdinalIgnoreCase))
                throw new AuthRejectedException(detail ?? "Hub 拒绝鉴权 / authentication rejected");

            _log?.Warn("hub: server error: " + code + " " + (detail ?? string.Empty));
            // Other codes keep the connection open and are only logged and raised as code plus
            // detail.
            ServerError?.Invoke(this, code + ": " + (detail ?? string.Empty));
        }

        private async Task OnCmdAsync(JsonElement msg, CancellationToken ct)
        {
            // cmd_id falls back to 0 when it is missing or not an integer.
            var cmdId = msg.TryGetProperty("cmd_id", out var cid) && cid.ValueKind == JsonValueKind.Number && cid.TryGetInt64(out var value) ? value : 0L;
            // A missing or non-string type becomes empty, which reaches the default branch of
            // ExecuteCommandAsync and is answered as UNKNOWN_CMD.
            var type = msg.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String ? (ty.GetString() ?? string.Empty) : string.Empty;
            // An absent or non-object payload becomes a default element, so every helper returns
            // null or empty for it.
            var payload = msg.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object ? p : default;

            _log?.Info("hub: cmd #" + cmdId.ToString(CultureInfo.InvariantCulture) + " " + type);

            try
            {
                var result = await ExecuteCommandAsync(type, payload, ct).ConfigureAwait(false);

                // Null is the result for a command type this client does not know.
                if (result == null)
                {
                    await SendAsync(new Protocol.CmdResultMessage
                    {
                        CmdId = cmdId,
                        Ok = false,
                        Error = "UNKNOWN_CMD: " + type
                    }, ct).ConfigureAwait(false);

                    // The event carries the bare code, while the hub's reply also names the type.
                    CmdDone?.Invoke(this, new CmdDoneEventArgs { CmdId = cmdId, Type = type, Ok = false, Error = "UNKNOWN_CMD" });
                    return;
                }

                await SendAsync(new Protocol.CmdResultMessage { CmdId = cmdId, Ok = true, Result = result }, ct).ConfigureAwait(false);
                CmdDone?.Invoke(this, new CmdDoneEventArgs { CmdId = cmdId, Type = type, Ok = true });
                // Only these command types, and only on success, mark ports stale; failed commands
                // raise no PortsStale.
                if (type == "switch_sim" || type == "switch_by_phone" || type == "reboot_port" || type == "restart_port" || type == "set_port_enabled") PortsStale?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The failure text comes from Describe and is sent to the hub and raised in
                // CmdDone alike.
                var error = Describe(ex);
                _log?.Warn("hub: cmd #" + cmdId.ToString(CultureInfo.InvariantCulture) + " " + type + " 失败 / failed: " + error);

                await SendAsync(new Protocol.CmdResultMessage { CmdId = cmdId, Ok = false, Error = error }, ct).ConfigureAwait(false);
                CmdDone?.Invoke(this, new CmdDoneEventArgs { CmdId = cmdId, Type = type, Ok = false, Error = error });
            }
        }

        /// <summary>
        /// Unsupported-by-provider errors keep their message unchanged; provider and AT errors are
        /// prefixed with their code; anything else gets CMD_FAILED. Example: an
        /// InvalidOperationException("busy") becomes "CMD_FAILED: busy". The unsupported case is
        /// checked first, so it wins if a type would match several cases.
        /// </summary>
        private static string Describe(Exception error)
        {
            switch (error)
            {
                case NotSupportedByProviderException _:
                    return error.Message;
                case ProviderException pe:
                    return pe.Code + ": " + pe.Message;
                case At.AtException at:
                    return at.Code + ": " + at.Message;
                default:
                    return "CMD_FAILED: " + error.Message;
            }
        }

        /// <summary>Returns null for a command this client doesn't know.</summary>
        private async Task<object> ExecuteCommandAsync(string type, JsonElement payload, CancellationToken ct)
        {
            // Str turns missing fields into empty strings, so providers never receive null for
            // com, to, body or code; only ref stays nullable through StrOrNull.
            switch (type)
            {
                case "send_sms":
                {
                    var result = await _provider.SendSmsAsync(Str(payload, "com"), Str(payload, "to"), Str(payload, "body"), ct).ConfigureAwait(false);
                    return new Protocol.SendSmsResultDto
                    {
                        Ref = StrOrNull(payload, "ref"),
                        Com = result.Com,
                        ProviderRef = result.ProviderRef,
                        Segments = result.Segments,
                        Encoding = result.Encoding,
                        Message = result.Message
                    };
                }

                case "ussd":
                {
                    var result = await _provider.UssdAsync(Str(payload, "com"), Str(payload, "code"), ct).ConfigureAwait(false);
                    return new Protocol.UssdResultDto { Com = result.Com, Code = result.Code, Status = result.Status, Text = result.Text, Dcs = result.Dcs };
                }

                case "reboot_port":
                // Both names run the same reboot.
                case "restart_port":
                {
                    var result = await _provider.RebootPortAsync(Str(payload, "com"), ct).ConfigureAwait(false);
                    return new Protocol.RebootResultDto { Com = result.Com, Message = result.Message, State = result.State, ReopenInMs = result.ReopenInMs };
                }

                case "switch_sim":
                {
                    // The slot is read through Int: "slot":2 and "slot":"2" both give 2, while a
                    // missing field or "slot":2.5 gives null and so slot 0.
                    var result = await _provider.SwitchSimAsync(Str(payload, "com"), Int(payload, "slot") ?? 0, ct).ConfigureAwait(false);
                    return Switch(result);
                }

                case "switch_by_phone":
                {
                    var result = await _provider.SwitchByPhoneAsync(Str(payload, "msisdn"), ct).ConfigureAwait(false);
                    return Switch(result);
                }

                case "scan":
                {
                    var result = await _provider.ScanAsync(ct).ConfigureAwait(false);
                    return new Protocol.ScanResultDto { Ports = result.Ports, Added = result.Added, Removed = result.Removed, Items = Protocol.PortDto.From(result.Items) };
                }

                case "get_ports":
                {
                    var items = await _provider.ListPortsAsync(ct).ConfigureAwait(false);
                    return new Protocol.PortsResultDto { Items = Protocol.PortDto.From(items) };
                }

                case "read_number":
                {
                    // coms is null when the field is absent or not an array; otherwise its empty
                    // entries are already dropped.
                    var coms = StrList(payload, "coms"); var rows = await _provider.ReadNumberAsync(coms, ct).ConfigureAwait(false);
                    var list = new List<Protocol.NumberResultDto>(rows.Count);
                    foreach (var row in rows) list.Add(new Protocol.NumberResultDto { Com = row.Com, Msisdn = row.Msisdn, Source = row.Source, Slot = row.Slot, Error = row.Error });
                    return new Protocol.NumbersResultDto { Items = list };
                }

                case "set_port_enabled":
                {
                    // A missing or unparseable enabled defaults to true.
                    var enabled = Bool(payload, "enabled") ?? true;
                    var item = await _provider.SetPortEnabledAsync(Str(payload, "com"), enabled, ct).ConfigureAwait(false);
                    return new Protocol.PortEnabledResultDto { Com = item.Com, Enabled = item.Enabled, Status = item.Status, StateText = item.StateText };
                }

                default:
                    return null;
            }
        }

        /// <summary>
        /// An empty Com maps to null; the other fields are copied unchanged.
        /// </summary>
        private static Protocol.SwitchResultDto Switch(SwitchResult result)
        {
            return new Protocol.SwitchResultDto
            {
                Com = string.IsNullOrEmpty(result.Com) ? null : result.Com,
                Slot = result.Slot,
                Channel = result.Channel,
                Iccid = result.Iccid,
                Msisdn = result.Msisdn
            };
        }

        // ------------------------------------------------------------------
        // Outbound
        // ------------------------------------------------------------------

        private async Task<bool> SendAsync<T>(T payload, CancellationToken ct)
        {
            // Reads the field once, so a concurrent clear cannot change the transport mid-send;
            // with no transport it returns false without serializing.
            var transport = _transport;
            if (transport == null) return false;

            var json = Protocol.Serialize(payload);

            // The wait honours ct, and a cancellation here throws rather than returning false.
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Transport errors are logged and reported as false; the socket is not dropped
                // here, and the reader or the heartbeat ends the connection.
                await transport.SendAsync(json, ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _log?.Warn("hub: 发送失败 / send failed: " + ex.Message);
                return false;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>Push a full snapshot. False if the socket wasn't up or the send failed.</summary>
        public async Task<bool> SendPortsAsync(IReadOnlyList<PortSnapshot> items, CancellationToken ct)
        {
            // Snapshots are never queued; while the link is not ready the call simply returns
            // false.
            if (!Connected) return false;
            return await SendAsync(new Protocol.PortsMessage { Items = Protocol.PortDto.From(items) }, ct).ConfigureAwait(false);
        }

        public async Task<bool> SendEventAsync(AgentEvent value, CancellationToken ct)
        {
            if (!Connected) return false;

            // A null message is sent as empty, and long text is cut to its first 500 characters,
            // so a 700-character message arrives as 500.
            var text = value.Message ?? string.Empty;
            return await SendAsync(new Protocol.EventMessage
            {
                Level = value.Level,
                Type = value.Type,
                Com = value.Com,
                Message = text.Length > 500 ? text.Substring(0, 500) : text
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Persist, enqueue and try to send. Returns how many new messages were
        /// accepted.
        /// </summary>
        public async Task<int> QueueSmsAsync(IReadOnlyList<SmsMessage> items, CancellationToken ct)
        {
            // Only new messages count; the state is saved before any send, so accepted texts
            // survive a restart even if the hub never saw them.
            var added = _state.Enqueue(items);

            if (added > 0)
            {
                _state.Save();
                _log?.Info("收到 " + added.ToString(CultureInfo.InvariantCulture) + " 条短信入队 / sms queued,待发 " + _state.PendingCount.ToString(CultureInfo.InvariantCulture));
                // When the link is down the flush sends nothing, and the texts wait for the next
                // hello_ok or resend tick.
                await FlushSmsAsync(ct).ConfigureAwait(false);
            }

            return added;
        }

        /// <summary>
        /// Send whatever the Hub hasn't confirmed. Returns how many went out.
        /// Stops at the first failed send and waits for the next tick.
        /// </summary>
        public async Task<int> FlushSmsAsync(CancellationToken ct)
        {
            if (!Connected) return 0;

            var pending = _state.Pending;
            if (pending.Count == 0) return 0;

            // The batch size is at least 1 even when the option is zero or negative. Example: 7
            // pending with batch size 3 go out as 3, 3, 1; if the second send fails, 3 is returned
            // and the rest wait. Sent texts stay pending until acked either way.
            var batchSize = Math.Max(1, _options.SmsBatchSize);
            var sent = 0;

            for (var i = 0; i < pending.Count; i += batchSize)
            {
                var batch = new List<Protocol.SmsDto>(Math.Min(batchSize, pending.Count - i));
                for (var j = i; j < Math.Min(i + batchSize, pending.Count); j++)
                    batch.Add(Protocol.SmsDto.From(pending[j]));

                if (!await SendAsync(new Protocol.SmsInMessage { Items = batch }, ct).ConfigureAwait(false))
                    break;

                sent += batch.Count;
            }

            return sent;
        }

        // ------------------------------------------------------------------
        // JsonElement helpers
        // ------------------------------------------------------------------

        private static string Str(JsonElement payload, string name)
        {
            // Never returns null, so callers can pass the result on without checks.
            return StrOrNull(payload, name) ?? string.Empty;
        }

        private static string StrOrNull(JsonElement payload, string name)
        {
            // Also covers the default element given for a missing payload.
            if (payload.ValueKind != JsonValueKind.Object) return null;
            if (!payload.TryGetProperty(name, out var value)) return null;

            if (value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind == JsonValueKind.String) return value.GetString();
            // Non-string values return their raw JSON text, so a number 5 becomes "5" and an
            // object its JSON.
            return value.ToString();
        }

        private static int? Int(JsonElement payload, string name)
        {
            var text = StrOrNull(payload, name);
            // Invariant integer parse that allows a sign and surrounding white space: "-1" gives
            // -1, while "1.0" or an absent field gives null.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        private static bool? Bool(JsonElement payload, string name)
        {
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var value)) return null;
            if (value.ValueKind == JsonValueKind.True) return true;
            if (value.ValueKind == JsonValueKind.False) return false;
            // Besides JSON booleans it accepts strings such as "true" or "False"; numbers such as
            // 1 give null.
            return bool.TryParse(StrOrNull(payload, name), out var parsed) ? parsed : (bool?)null;
        }

        private static IReadOnlyList<string> StrList(JsonElement payload, string name)
        {
            // Returns null, not an empty list, when the field is missing or not an array;
            // non-string items use their raw text, and empty entries are dropped.
            if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
            var list = new List<string>();
            foreach (var item in arr.EnumerateArray()) { var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString(); if (!string.IsNullOrEmpty(text)) list.Add(text); }
            return list;
        }

        public void Dispose()
        {
            // Blocks until the loop has ended, so the semaphore is disposed only after the reader
            // and timers are gone.
            StopAsync().GetAwaiter().GetResult();
            _sendLock.Dispose();
        }
    }
}
