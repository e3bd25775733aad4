/*
 * Runs one serial modem through a state machine driven by a background loop. Each cycle, LoopAsync
 * pushes StepAsync through the same FIFO drain queue that ExecAsync offers to outside callers, so
 * loop work and queued jobs run strictly one after another. StepAsync reopens the port when no
 * session exists and reads any messages announced by +CMTI. It then branches on State: probe the
 * module, recheck a missing SIM, poll registration, or serve (signal, SIM-swap check and inbox
 * poll, each on its own due time). Failures go to ToErrorAsync, which closes the session and holds
 * off reopening with a doubling backoff; results leave through the Changed, SmsReceived,
 * SimChanged, ErrorEvent and UrcReceived events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.At;
using SimNest.Core.Logging;
using SimNest.Core.Ports;
using SimNest.Core.Serial;

namespace SimNest.Core.Providers.SerialAt
{
    /// <summary>
    /// One serial port's whole lifecycle, as a per-port state machine.
    ///
    ///   init → probing → no_sim ↔(插拔)→ registering → ready
    ///                                          ↘ no_signal;  error;  disabled
    ///
    /// A missing SIM gets a slow recheck, so a pulled SIM is noticed without hammering
    /// the module.
    ///
    /// Locking: shared fields are guarded by an internal lock, taken briefly for job
    /// enqueue, ready-waiter registration and the URC index set. Serial I/O runs
    /// unlocked, one command at a time per port, through ExecAsync's FIFO drain queue;
    /// the background loop's steps go through the same queue.
    /// </summary>
    public sealed class PortRunner
    {
        /// <summary>
        /// Guards _queue, _draining, _cmti and _readyWaiters; every lock covers only a quick
        /// collection operation and is never held across an await or serial I/O.
        /// </summary>
        private readonly object _gate = new object();
        private readonly ISerialPortFactory _factory;
        private readonly SerialAtOptions _options;
        private readonly ILogger? _log;

        /// <summary>
        /// Null whenever the port is closed; StepAsync treats null as the cue to reopen, and
        /// TryAsync/TrySoftAsync throw a Closed-kind error without it.
        /// </summary>
        private AtSession? _session;
        /// <summary>
        /// True while one DrainAsync call owns the queue; later calls see it and return at once,
        /// leaving their jobs to that running drainer.
        /// </summary>
        private bool _draining;
        private Task? _loop;
        /// <summary>
        /// Current error hold-off: starts at ErrorBackoffMinMs, doubles after each error up to
        /// ErrorBackoffMaxMs, and goes back to the minimum after a successful probe, on reaching
        /// ready, and on reboot.
        /// </summary>
        private int _backoffMs;
        /// <summary>
        /// Failed registration checks since the last probe or reboot; compared with RegAttempts to
        /// decide when Registering gives up.
        /// </summary>
        private int _regAttempts;
        /// <summary>
        /// Failed SIM rechecks, capped at 3; stretches the NoSim recheck interval.
        /// </summary>
        private int _simAttempts;
        /// <summary>
        /// Last published change key; null until the first EmitChangeIfNeeded call, so that call
        /// always raises Changed.
        /// </summary>
        private string? _fingerprint;
        private readonly Queue<Job> _queue = new Queue<Job>();
        /// <summary>
        /// Storage indexes announced by +CMTI and not yet read; a set, so a repeated URC for the
        /// same index leads to one read.
        /// </summary>
        private readonly HashSet<int> _cmti = new HashSet<int>();
        private readonly List<ReadyWaiter> _readyWaiters = new List<ReadyWaiter>();
        /// <summary>
        /// Initial count 0 and maximum 1: any number of Kick calls made before the loop waits
        /// collapse into a single wake-up.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Cancelled only by StopAsync; its token ends the loop's wait and is passed to every AT
        /// send the loop makes.
        /// </summary>
        private readonly CancellationTokenSource _life = new CancellationTokenSource();
        /// <summary>
        /// UTC instant before which StepAsync does nothing; set by the error backoff and the reboot
        /// boot window, cleared on re-enable. MinValue means no hold.
        /// </summary>
        private DateTime _holdUntil = DateTime.MinValue;
        /// <summary>
        /// These next-due times are UTC; MinValue makes the matching check due on the very next
        /// step.
        /// </summary>
        private DateTime _dueCsq = DateTime.MinValue;
        private DateTime _dueSim = DateTime.MinValue;
        private DateTime _dueIdentity = DateTime.MinValue;
        private DateTime _duePoll = DateTime.MinValue;

        public string Com { get; }
        public string Path { get; }
        public int? Index => ComName.Index(Com);
        /// <summary>
        /// Changed only through SetState, except in StopAsync, which assigns Closed directly.
        /// </summary>
        public PortState State { get; private set; }
        public bool Enabled { get; private set; } = true;
        public bool Stopped { get; private set; }

        /// <summary>
        /// Raw CSQ rssi value; null when the module reports 99, when the reply does not parse, and
        /// after errors, disable or reboot.
        /// </summary>
        public int? Signal { get; private set; }
        public int? Slot { get; set; }
        public Identity Info { get; } = new Identity();
        public string? LastError { get; private set; }
        public string? LastSmsAt { get; private set; }
        public int SmsInCount { get; private set; }
        public int SmsOutCount { get; private set; }
        public int ErrorCount { get; private set; }

        public event EventHandler<PortSnapshot>? Changed;
        public event EventHandler<RawSms>? SmsReceived;
        public event EventHandler<SimChangedInfo>? SimChanged;
        public event EventHandler<AgentEvent>? ErrorEvent;
        public event EventHandler<string>? UrcReceived;

        public PortRunner(string com, string path, ISerialPortFactory factory, SerialAtOptions options, ILogger? log)
        {
            Com = com;
            Path = path;
            _factory = factory;
            _options = options;
            _log = log;
            // Backoff begins at the minimum, so the first error holds the port for
            // ErrorBackoffMinMs.
            _backoffMs = options.ErrorBackoffMinMs;
        }

        /// <summary>Hub status for a port state: ready → online; error → error;
        /// disabled/closed → offline; everything else → idle.</summary>
        public static string HubStatus(PortState state) => state switch
        {
            PortState.Ready => "online",
            PortState.Error => "error",
            PortState.Disabled or PortState.Closed => "offline",
            _ => "idle",
        };

        /// <summary>The state's enum member name, lowercased.</summary>
        public static string StateText(PortState state) => state.ToString().ToLowerInvariant();

        /// <summary>The plain-data view of this port. Carrier and country are resolved
        /// from the IMSI / reported operator; the raw reported operator stays on the
        /// record.</summary>
        public PortSnapshot Snapshot()
        {
            // Both IMSI and reported operator go to the resolver; its carrier and country go on
            // the snapshot, while Operator keeps the module's raw string.
            var geo = MccMnc.Resolve(Info.Imsi, Info.Operator);
            return new PortSnapshot
            {
                Com = Com,
                Index = Index,
                Status = HubStatus(State),
                Signal = Signal,
                Iccid = Info.Iccid,
                Imsi = Info.Imsi,
                Msisdn = Info.Msisdn,
                Imei = Info.Imei,
                Carrier = geo.Carrier,
                Country = geo.Country,
                Slot = Slot,
                // hardware extras so the UI can show the module + its real state
                ModuleModel = Info.ModuleModel,
                StateText = StateText(State),
                Path = Path,
                Enabled = Enabled,
                Operator = Info.Operator,
                // runtime sms stats / last error (in memory)
                LastSmsAt = LastSmsAt,
                SmsInCount = SmsInCount,
                SmsOutCount = SmsOutCount,
                ErrorCount = ErrorCount,
                LastError = LastError,
            };
        }

        private void SetState(PortState next, string? reason = null)
        {
            // Re-entering the current state still runs EmitChangeIfNeeded, so a signal or identity
            // value changed alongside it is published; only a real transition writes the log line.
            if (State == next)
            {
                EmitChangeIfNeeded();
                return;
            }
            var prev = State;
            State = next;
            _log?.Info($"serial_at {Com}: {StateText(prev)} → {StateText(next)}"
                       + (reason != null ? $" ({reason})" : string.Empty));
            // Waiters are released only on a transition into Ready, before Changed fires, and each
            // gets a fresh snapshot.
            if (next == PortState.Ready) ReleaseReadyWaiters();
            EmitChangeIfNeeded();
        }

        internal void EmitChangeIfNeeded()
        {
            var snapshot = Snapshot();
            // Appending the state text and enabled flag means a change in either yields a new key,
            // so probing → registering, which both map to idle, still raises Changed.
            var fingerprint = snapshot.Fingerprint() + "|" + snapshot.StateText
                              + "|" + (Enabled ? "1" : "0");
            // Ordinal comparison against the last key; an identical snapshot raises nothing, which
            // keeps repeated SetState calls from flooding listeners.
            if (string.Equals(fingerprint, _fingerprint, StringComparison.Ordinal)) return;
            _fingerprint = fingerprint;
            Changed?.Invoke(this, snapshot);
        }

        private void ReleaseReadyWaiters()
        {
            ReadyWaiter[] waiters;
            lock (_gate)
            {
                // Copy and clear under the lock, then complete outside it, so each waiter is
                // completed once and no continuation runs while _gate is held.
                waiters = _readyWaiters.ToArray();
                _readyWaiters.Clear();
            }
            var snapshot = Snapshot();
            foreach (var waiter in waiters) waiter.Complete(snapshot);
        }

        /// <summary>Resolves once the port reaches ready, rejecting if it is disabled,
        /// stopped, or the timeout elapses.</summary>
        public Task<PortSnapshot> WaitReadyAsync(int timeoutMs)
        {
            // Fast paths: an already ready port resolves at once with the current snapshot, and a
            // disabled port rejects at once instead of waiting out the timeout.
            if (State == PortState.Ready) return Task.FromResult(Snapshot());
            if (!Enabled) return Task.FromException<PortSnapshot>(
                new ProviderException("PORT_DISABLED", Com + " 已停用 / port is disabled"));

            var waiter = new ReadyWaiter();
            lock (_gate) { _readyWaiters.Add(waiter); }
            // On timeout the waiter removes itself and fails with PORT_NOT_READY naming the
            // current state; if ReleaseReadyWaiters or StopAsync settled it first, the later
            // TrySetException does nothing, so the first outcome wins.
            waiter.Arm(timeoutMs, () =>
            {
                lock (_gate) { _readyWaiters.Remove(waiter); }
                waiter.Fail(new ProviderException(
                    "PORT_NOT_READY",
                    Com + " 等待 ready 超时 "
                    + timeoutMs.ToString(CultureInfo.InvariantCulture)
                    + "ms(当前 " + StateText(State) + ")/ waitReady timed out"));
            });
            return waiter.Task;
        }

        /// <summary>Start the background loop. Idempotent.</summary>
        public PortRunner Start()
        {
            // Returns at once while a loop task is held, so calling Start twice never starts a
            // second loop.
            if (_loop != null) return this;
            Stopped = false;
            _loop = Task.Run(() => LoopAsync(_life.Token));
            return this;
        }

        /// <summary>Stop: fail ready-waiters and queued commands with PORT_CLOSED, wait
        /// for the loop to end, then close the port.</summary>
        public async Task StopAsync()
        {
            Stopped = true;
            _life.Cancel();
            // Stopped and the cancelled token both end the loop; Kick wakes it from its wait so it
            // notices without waiting out CycleMs.
            Kick();
            ReadyWaiter[] waiters;
            Job[] queued;
            // Waiters and pending jobs are taken out under the lock and failed outside it with one
            // shared PORT_CLOSED error; a job already running in the drain is not among them and
            // ends on its own.
            lock (_gate)
            {
                waiters = _readyWaiters.ToArray();
                _readyWaiters.Clear();
                queued = _queue.ToArray();
                _queue.Clear();
            }
            var closed = new ProviderException("PORT_CLOSED", Com + " 已关闭 / port closed");
            foreach (var waiter in waiters) waiter.Fail(closed);
            foreach (var job in queued) job.Cancel(closed);
            var loop = _loop;
            _loop = null;
            if (loop != null)
            {
                // Awaiting the loop first means the session is closed only after the loop has
                // stopped stepping.
                try { await loop.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            await CloseSessionAsync().ConfigureAwait(false);
            // Assigned directly rather than through SetState, so neither a log line nor a Changed
            // event marks the close.
            State = PortState.Closed;
        }

        /// <summary>Enable/disable this port — a manual operator action, asynchronous.
        /// Disabling closes the port and sits in `disabled` until re-enabled; a disabled
        /// port is reported offline.</summary>
        public async Task<PortSnapshot> SetEnabledAsync(bool enabled)
        {
            // Setting the current value is a no-op that just returns a snapshot.
            if (Enabled == enabled) return Snapshot();
            Enabled = enabled;
            if (!enabled)
            {
                // The session is closed and the signal cleared before entering Disabled, so the
                // published snapshot shows the port offline with no signal; the loop then skips
                // stepping while Enabled is false.
                await CloseSessionAsync().ConfigureAwait(false);
                Signal = null;
                SetState(PortState.Disabled, "人工停用 / disabled by operator");
            }
            else
            {
                // Init plus a cleared hold and a Kick make the next step reopen the port straight
                // away, since the disable left _session null.
                SetState(PortState.Init, "人工启用 / enabled by operator");
                _holdUntil = DateTime.MinValue;
                Kick();
            }
            return Snapshot();
        }

        /// <summary>Wake the loop now (new SMS urc / re-enabled) instead of waiting out
        /// the cycle interval.</summary>
        public void Kick()
        {
            try
            {
                // Release only at count 0 so a pending wake is not doubled; the catches cover
                // another Kick releasing between the check and this call, and a Kick after the
                // semaphore is disposed.
                if (_wake.CurrentCount == 0) _wake.Release();
            }
            catch (SemaphoreFullException) { }
            catch (ObjectDisposedException) { }
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            // Each pass runs one StepAsync through the drain queue, so it waits behind any queued
            // ExecAsync jobs, then sleeps for CycleMs or until Kick, whichever comes first. While
            // disabled it only sleeps.
            while (!ct.IsCancellationRequested && !Stopped)
            {
                try
                {
                    // StepAsync's exceptions come back through the job's TaskCompletionSource;
                    // anything but cancellation puts the port into the error state and the loop
                    // carries on.
                    if (Enabled) await ExecAsync(() => StepAsync(ct)).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception error) { await ToErrorAsync(error).ConfigureAwait(false); }
                try
                {
                    // The timed wait leaves no waiter behind when CycleMs passes first, so the
                    // next Kick wakes this loop; cancellation throws and ends it.
                    await _wake.WaitAsync(_options.CycleMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
            _log?.Debug($"serial_at {Com}: 巡检循环退出 / cycle loop exited (stopped={Stopped})");
        }

        // ─── AT drain queue — one command at a time per port ────────────────

        /// <summary>Run a job alongside the background loop's serial work; jobs run in FIFO
        /// order and the loop's steps go through the same drain.</summary>
        public Task<T> ExecAsync<T>(Func<Task<T>> fn)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // inside TrySetResult, that is, inside the drain loop, where it would delay the next
            // job.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The run delegate never throws: its result or exception goes to tcs, so one failing
            // job cannot stop DrainAsync. Cancel is used only by StopAsync, for jobs that never
            // ran.
            var job = new Job(run: async () =>
            {
                try { tcs.TrySetResult(await fn().ConfigureAwait(false)); }
                catch (Exception error) { tcs.TrySetException(error); }
            }, cancel: error => tcs.TrySetException(error));
            lock (_gate) { _queue.Enqueue(job); }
            // Not awaited: if a drain is already running, this call returns at once and the
            // running drain picks up the new job.
            _ = DrainAsync();
            return tcs.Task;
        }

        /// <summary>
        /// Adapts a void job to the generic form with a dummy true result.
        /// </summary>
        public Task ExecAsync(Func<Task> fn) => ExecAsync(async () =>
        {
            await fn().ConfigureAwait(false);
            return true;
        });

        private async Task DrainAsync()
        {
            lock (_gate)
            {
                if (_draining) return;
                _draining = true;
            }
            try
            {
                while (true)
                {
                    Job job;
                    lock (_gate)
                    {
                        // Empty check and dequeue happen under the lock; the job then runs outside
                        // it and is awaited fully before the next dequeue, which is what keeps one
                        // command at a time on the port.
                        if (_queue.Count == 0) return;
                        job = _queue.Dequeue();
                    }
                    await job.Run().ConfigureAwait(false);
                }
            }
            finally
            {
                lock (_gate) { _draining = false; }
            }
        }

        /// <summary>The open session, or PORT_NOT_READY if not ready.</summary>
        public AtSession RequireReady()
        {
            // Reads _session once, so the null check and the returned value refer to the same
            // session even if a close clears the field meanwhile.
            var session = _session;
            if (State != PortState.Ready || session == null)
                throw new ProviderException(
                    "PORT_NOT_READY", Com + " 未就绪(当前 " + StateText(State) + ")/ port not ready");
            return session;
        }

        // ─── the loop step (runs inside the drain queue) ────────────────────

        private async Task<bool> StepAsync(CancellationToken ct)
        {
            if (Stopped || !Enabled) return false;
            // Back off after an error / boot window. Commands queued during the window
            // still run (drain queue).
            if (DateTime.UtcNow < _holdUntil) return false;

            // Opening also probes and, with a ready SIM, checks registration, so a fresh open is
            // the whole step.
            if (_session == null)
            {
                await OpenAsync(ct).ConfigureAwait(false);
                return true;
            }
            // Announced messages are read before the state-specific work in every state with a
            // session, so a Kick from +CMTI gets them read on the very next step.
            if (HasCmti()) await DrainCmtiAsync(ct).ConfigureAwait(false);

            switch (State)
            {
                case PortState.Probing:
                    await ProbeAsync(ct).ConfigureAwait(false);
                    break;
                case PortState.NoSim:
                    // NoSim only rechecks once its stretched due time has passed; other cycles do
                    // nothing beyond the CMTI reads.
                    if (_dueSim <= DateTime.UtcNow) await CheckSimAsync(ct).ConfigureAwait(false);
                    break;
                case PortState.Registering:
                    await CheckRegistrationAsync(ct).ConfigureAwait(false);
                    break;
                case PortState.Ready:
                case PortState.NoSignal:
                    await ServeAsync(ct).ConfigureAwait(false);
                    break;
            }
            return true;
        }

        private async Task OpenAsync(CancellationToken ct)
        {
            SetState(PortState.Init);
            var handle = _factory.Create(Path, _options.BaudRate);
            await handle.OpenAsync(ct).ConfigureAwait(false);
            var session = new AtSession(handle, _options.CmdTimeoutMs, _log, Com);
            // Subscribed before _session is set, so OnUrc is wired before any step can use the
            // session.
            session.UrcReceived += (_, line) => OnUrc(line);
            _session = session;
            _log?.Debug($"serial_at {Com}: 已打开 / opened {Path}");
            // Probing is entered only after the port opened; a failed open throws out to the
            // loop's error path with State still Init.
            SetState(PortState.Probing);
            await ProbeAsync(ct).ConfigureAwait(false);
        }

        private async Task CloseSessionAsync()
        {
            // Cleared before closing, so anything reading _session during the close already sees
            // the port closed; close errors are logged and dropped so callers always finish their
            // teardown.
            var session = _session;
            _session = null;
            if (session == null) return;
            try { await session.CloseAsync().ConfigureAwait(false); }
            catch (Exception cause) { _log?.Debug($"serial_at {Com}: 关闭会话出错(忽略)/ close failed (ignored): {cause.Message}"); }
        }

        private async Task ToErrorAsync(Exception error)
        {
            ErrorCount += 1;
            // Coded errors keep their code, e.g. an AtException with Code AT_NO_RESPONSE becomes
            // "AT_NO_RESPONSE: <message>"; other exceptions contribute only their message.
            LastError = error is AtException at ? at.Code + ": " + at.Message
                        : error is ProviderException provider ? provider.Code + ": " + provider.Message
                        : error.Message;
            _log?.Warn($"serial_at {Com}: " + LastError);
            await CloseSessionAsync().ConfigureAwait(false);
            Signal = null;
            // The hold uses the value before doubling: with a 1000 ms minimum and 8000 ms maximum,
            // consecutive errors hold 1000, 2000, 4000, 8000, 8000 ms.
            _holdUntil = DateTime.UtcNow.AddMilliseconds(_backoffMs);
            _backoffMs = Math.Min(_options.ErrorBackoffMaxMs, _backoffMs * 2);
            SetState(PortState.Error, LastError);
            ErrorEvent?.Invoke(this, new AgentEvent
            {
                Level = "warn",
                Type = "port_error",
                Com = Com,
                Message = LastError ?? string.Empty,
            });
        }

        /// <summary>A command that may well fail on this module — a rejected URC
        /// subscription, tidy-up — is logged and then IGNORED, because one expected
        /// rejection must never abort the steps after it. Timeouts and a closed port
        /// still propagate.</summary>
        private async Task<AtResponse?> TryAsync(string command, AtSendOptions? options, CancellationToken ct)
        {
            // Without a session the Closed error is thrown outside the try, so it always
            // propagates.
            var session = _session;
            if (session == null)
                throw new AtException(
                    "串口已关闭 / serial port closed", "SERIAL_CLOSED", command, AtErrorKind.Closed, null, null);
            try
            {
                return await session.SendAsync(command, options, ct).ConfigureAwait(false);
            }
            catch (AtException error) when (error.Kind != AtErrorKind.Closed && error.Kind != AtErrorKind.Timeout)
            {
                _log?.Debug($"serial_at {Com}: {command} 失败(忽略)/ failed (ignored): {error.Message}");
                return null;
            }
        }

        /// <summary>As TryAsync but swallowing timeouts too (probe-and-proceed).</summary>
        private async Task<AtResponse?> TrySoftAsync(string command, AtSendOptions? options, CancellationToken ct)
        {
            var session = _session;
            if (session == null)
                throw new AtException(
                    "串口已关闭 / serial port closed", "SERIAL_CLOSED", command, AtErrorKind.Closed, null, null);
            try
            {
                return await session.SendAsync(command, options, ct).ConfigureAwait(false);
            }
            catch (AtException error) when (error.Kind != AtErrorKind.Closed)
            {
                _log?.Debug($"serial_at {Com}: {command} 无应答(忽略)/ no response (ignored): {error.Message}");
                return null;
            }
        }

        // ─── init: probe the module ─────────────────────────────────────────

        private async Task ProbeAsync(CancellationToken ct)
        {
            var alive = false;
            for (var i = 0; i < 3 && !alive; i++)
                alive = await TrySoftAsync("AT", new AtSendOptions { TimeoutMs = Math.Min(2000, _options.CmdTimeoutMs) }, ct).ConfigureAwait(false) != null;
            if (!alive)
                throw new AtException(
                    Com + " 不应答 AT / no response to AT", "AT_NO_RESPONSE", "AT", AtErrorKind.Timeout, null, null);

            // Best-effort configuration: echo off, numeric errors, PDU mode, new-SMS URCs.
            await TryAsync("ATE0", null, ct).ConfigureAwait(false);
            await TryAsync("AT+CMEE=1", null, ct).ConfigureAwait(false);
            await TryAsync("AT+CMGF=0", null, ct).ConfigureAwait(false);
            // The CNMI setting has the module announce each newly stored message with a +CMTI line
            // carrying its storage index, which OnUrc records.
            await TryAsync("AT+CNMI=2,1,0,0,0", null, ct).ConfigureAwait(false);

            var cpin = await TryAsync("AT+CPIN?", null, ct).ConfigureAwait(false);
            // Lines are joined so READY is found on whichever line carries it; a failed query
            // gives empty text, which counts as no SIM.
            var cpinText = cpin == null ? string.Empty : string.Join(" ", cpin.Lines);
            var cpinMatch = CpinPattern.Match(cpinText);
            // Only the first token after the label is kept, e.g. "+CPIN: SIM PIN" stores "SIM" and
            // "+CPIN: READY" stores "READY".
            Info.Cpin = cpinMatch.Success ? cpinMatch.Groups[1].Value : null;

            // Any reply without READY, such as a PIN request or an error, means no usable SIM: SIM
            // data and signal are cleared and a recheck is scheduled one SimRecheckMs out.
            if (!cpinText.ToUpperInvariant().Contains("READY"))
            {
                _simAttempts = 0;
                _dueSim = DateTime.UtcNow.AddMilliseconds(_options.SimRecheckMs);
                Info.ClearSim();
                Signal = null;
                SetState(PortState.NoSim,
                    cpinText.Trim().Length > 0 ? cpinText.Trim() : "+CPIN 无应答 / no +CPIN");
                return;
            }

            // With a ready SIM, identity is read first; then registration count and backoff are
            // reset and registration is checked in this same step.
            await ReadIdentityAsync(ct).ConfigureAwait(false);
            _regAttempts = 0;
            _backoffMs = _options.ErrorBackoffMinMs;
            SetState(PortState.Registering);
            await CheckRegistrationAsync(ct).ConfigureAwait(false);
        }

        private async Task ReadIdentityAsync(CancellationToken ct)
        {
            var model = await TryAsync(
                "AT+CGMM", new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
            // The label is stripped and the first non-empty line becomes the model; if nothing is
            // read, the previous model stays.
            var modelName = FirstNonEmpty(model, @"^\+CGMM:\s*");
            if (modelName is not null) Info.ModuleModel = modelName;

            var imei = await TryAsync(
                "AT+CGSN", new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
            // IMEI is accepted at 14–17 characters; an unreadable IMEI keeps the old value, since
            // it belongs to the module, not the SIM.
            Info.Imei = PickDigits(imei?.Lines, 14, 17) ?? Info.Imei;

            // Captured before the overwrite below; the MSISDN rule compares against it.
            var previousIccid = Info.Iccid;
            string? iccid = null;
            // The ICCID command varies by module: each is tried in order, a failed one yields null
            // and the next is sent, and the first reply giving 15–22 characters ends the search.
            foreach (var command in new[] { "AT+CCID", "AT+ICCID", "AT+QCCID" })
            {
                var response = await TryAsync(
                    command, new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
                iccid = PickDigits(response?.Lines, 15, 22);
                if (iccid != null) break;
            }
            // Assigned even when null, so an unreadable ICCID clears the previous one.
            Info.Iccid = iccid;

            var imsi = await TryAsync(
                "AT+CIMI", new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
            Info.Imsi = PickDigits(imsi?.Lines, 14, 16);

            var cnum = await TryAsync("AT+CNUM", null, ct).ConfigureAwait(false);
            // A CNUM number wins; otherwise the previous MSISDN, including one set through
            // SetMsisdn, survives only if the ICCID was read and equals the one before this read.
            // After ClearSim the previous ICCID is null, so nothing survives.
            Info.Msisdn = ParseCnum(cnum?.Lines) ?? (iccid != null && iccid == previousIccid ? Info.Msisdn : null);

            // Sets the operator format to long alphanumeric so the following query returns a
            // quoted name that CopsQuoted can match.
            await TryAsync("AT+COPS=3,0", null, ct).ConfigureAwait(false);
            var cops = await TryAsync("AT+COPS?", null, ct).ConfigureAwait(false);
            Info.Operator = ParseCops(cops?.FirstLine) ?? Info.Operator;

            // Starts the identity-recheck interval used by ServeAsync, then publishes the new
            // identity.
            _dueIdentity = DateTime.UtcNow.AddMilliseconds(_options.IdentityRecheckMs);
            EmitChangeIfNeeded();
        }

        private async Task CheckSimAsync(CancellationToken ct)
        {
            var cpin = await TryAsync("AT+CPIN?", null, ct).ConfigureAwait(false);
            if ((cpin == null ? string.Empty : string.Join(" ", cpin.Lines))
                .ToUpperInvariant().Contains("READY"))
            {
                Info.Cpin = "READY";
                _simAttempts = 0;
                SetState(PortState.Probing, "检测到插卡 / SIM inserted");
                await ProbeAsync(ct).ConfigureAwait(false);
            }
            else
            {
                _simAttempts = Math.Min(_simAttempts + 1, 3);
                // With SimRecheckMs 10000, successive misses wait 20, 30, 40, 40 s and so on,
                // since the attempt count caps at 3.
                _dueSim = DateTime.UtcNow.AddMilliseconds(_options.SimRecheckMs * (1 + _simAttempts));
            }
        }

        private async Task CheckRegistrationAsync(CancellationToken ct)
        {
            var creg = await TryAsync("AT+CREG?", null, ct).ConfigureAwait(false);
            var cereg = await TryAsync("AT+CEREG?", null, ct).ConfigureAwait(false);
            // CREG and CEREG are both queried because a module may be registered on either
            // network; one registered status is enough, and a failed query simply contributes
            // null.
            var registered = IsRegistered(ParseCregStat(creg?.FirstLine), ParseCregStat(cereg?.FirstLine));

            // CSQ decides ready vs no_signal. CSQ 99 means "unknown" and reads as no signal.
            var csq = await TryAsync("AT+CSQ", null, ct).ConfigureAwait(false);
            Signal = ParseCsq(csq?.FirstLine);
            // Resets the signal check interval, so ServeAsync's first signal check comes a full
            // CsqIntervalMs after this one.
            _dueCsq = DateTime.UtcNow.AddMilliseconds(_options.CsqIntervalMs);

            // Ready needs both registration and a known signal; the operator is queried here only
            // if identity reading left it unknown.
            if (registered && Signal != null)
            {
                if (Info.Operator == null)
                {
                    var cops = await TryAsync("AT+COPS?", null, ct).ConfigureAwait(false);
                    Info.Operator = ParseCops(cops?.FirstLine) ?? Info.Operator;
                }
                _backoffMs = _options.ErrorBackoffMinMs;
                SetState(PortState.Ready);
                return;
            }
            _regAttempts++;
            // With RegAttempts 3, two failing checks stay in Registering and the third switches to
            // NoSignal, whose reason tells registration from signal loss; from there ServeAsync
            // can bring the port back to Ready.
            if (_regAttempts >= _options.RegAttempts)
                SetState(PortState.NoSignal, registered ? "CSQ 读不到信号 / no signal" : "注册不上网络 / not registered");
        }

        private async Task ServeAsync(CancellationToken ct)
        {
            // One timestamp for the whole step; the three checks have independent due times, and
            // all can run in the same step.
            var now = DateTime.UtcNow;

            if (now >= _dueCsq)
            {
                var csq = await TryAsync("AT+CSQ", null, ct).ConfigureAwait(false);
                Signal = ParseCsq(csq?.FirstLine);
                _dueCsq = now.AddMilliseconds(_options.CsqIntervalMs);
                var creg = await TryAsync("AT+CREG?", null, ct).ConfigureAwait(false);
                var cereg = await TryAsync("AT+CEREG?", null, ct).ConfigureAwait(false);
                var stillRegistered = IsRegistered(ParseCregStat(creg?.FirstLine), ParseCregStat(cereg?.FirstLine));
                // Ready needs registration and a known signal, as in CheckRegistrationAsync;
                // calling SetState with the current state just republishes a changed signal value.
                if (stillRegistered && Signal != null) SetState(PortState.Ready);
                else SetState(PortState.NoSignal, stillRegistered ? "CSQ 读不到信号 / no signal" : "掉网 / deregistered");
            }

            if (now >= _dueIdentity)
            {
                // Scheduled before the commands, so an early return to NoSim or a failing command
                // does not make the check repeat every cycle.
                _dueIdentity = now.AddMilliseconds(_options.IdentityRecheckMs);
                // A SIM swap while the port stays up: re-check CPIN + CCID and re-read
                // identity so the same port record is updated.
                var before = Info.Iccid;
                var cpin = await TryAsync("AT+CPIN?", null, ct).ConfigureAwait(false);
                var cpinText = cpin == null ? string.Empty : string.Join(" ", cpin.Lines);
                var cpinMatch = CpinPattern.Match(cpinText);
                var cpinState = cpinMatch.Success ? cpinMatch.Groups[1].Value : null;
                // Same READY test as the probe; a missing or non-READY reply is taken as a pulled
                // SIM, and the step ends without polling the inbox.
                if (!cpinText.ToUpperInvariant().Contains("READY"))
                {
                    Info.Cpin = cpinState;
                    Info.ClearSim();
                    Signal = null;
                    _simAttempts = 0;
                    _dueSim = now.AddMilliseconds(_options.SimRecheckMs);
                    SetState(PortState.NoSim, "拔卡 / SIM removed");
                    return;
                }
                string? after = null;
                foreach (var command in new[] { "AT+CCID", "AT+ICCID", "AT+QCCID" })
                {
                    var response = await TryAsync(
                        command, new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
                    after = PickDigits(response?.Lines, 15, 22);
                    if (after != null) break;
                }
                // A swap is a changed CPIN token or a newly read ICCID that differs from the
                // stored one; an unreadable ICCID alone is not a swap. On a swap the SIM data is
                // cleared before the re-read, so the old MSISDN is not carried over.
                if (!string.Equals(cpinState, Info.Cpin, StringComparison.Ordinal)
                    || (after != null && !string.Equals(after, before, StringComparison.Ordinal)))
                {
                    _log?.Info($"serial_at {Com}: 换卡 / SIM changed {before ?? "-"} → {after ?? "-"},重读身份");
                    Info.Cpin = cpinState;
                    Info.ClearSim();
                    await ReadIdentityAsync(ct).ConfigureAwait(false);
                    // Fired after the re-read, so Iccid is the new card's value and Previous the
                    // old one (either may be null).
                    SimChanged?.Invoke(this, new SimChangedInfo
                    {
                        Com = Com,
                        Iccid = Info.Iccid,
                        Previous = before,
                    });
                }
            }

            if (now >= _duePoll)
            {
                // The periodic listing catches messages whose +CMTI was never seen or whose read
                // failed.
                _duePoll = now.AddMilliseconds(_options.PollMs);
                await ListMessagesAsync(ct).ConfigureAwait(false);
            }
        }

        // ─── inbound SMS ────────────────────────────────────────────────────

        /// <summary>A +CMTI URC records the message's storage index and kicks the loop;
        /// any other URC is passed on.</summary>
        private void OnUrc(string line)
        {
            // E.g. the line "+CMTI: "SM",3" records index 3; the storage name is ignored. The Kick
            // gets it read on the next step instead of after a full cycle.
            var cmti = CmtiPattern.Match(line);
            if (cmti.Success)
            {
                // Taken under the lock because DrainCmtiAsync snapshots and clears the set from
                // the loop.
                lock (_gate)
                    _cmti.Add(int.Parse(cmti.Groups[2].Value, CultureInfo.InvariantCulture));
                Kick();
                return;
            }
            UrcReceived?.Invoke(this, line);
        }

        private bool HasCmti()
        {
            lock (_gate) return _cmti.Count > 0;
        }

        private async Task DrainCmtiAsync(CancellationToken ct)
        {
            int[] indices;
            lock (_gate)
            {
                // Copy and clear in one locked section: indexes announced while these reads run
                // stay in the set for the next step.
                indices = new int[_cmti.Count];
                _cmti.CopyTo(indices);
                _cmti.Clear();
            }
            foreach (var index in indices)
                await ReadMessageAsync(index, ct).ConfigureAwait(false);
        }

        private async Task ReadMessageAsync(int index, CancellationToken ct)
        {
            var response = await TryAsync(
                "AT+CMGR=" + index.ToString(CultureInfo.InvariantCulture),
                new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
            // A failed read returns before the delete, so the message stays in storage for the
            // periodic listing.
            if (response == null) return;
            // Every PDU line in the reply is emitted with the same index; the delete follows even
            // if no PDU was found.
            foreach (var pdu in ExtractPdus(response.Lines))
                EmitSms(pdu, index);
            await TryAsync("AT+CMGD=" + index.ToString(CultureInfo.InvariantCulture), null, ct).ConfigureAwait(false);
        }

        private async Task ListMessagesAsync(CancellationToken ct)
        {
            // Status 4 in PDU mode lists every stored message, read or unread; each is emitted and
            // then deleted by its own index.
            var response = await TryAsync("AT+CMGL=4", new AtSendOptions { CollectRaw = true }, ct).ConfigureAwait(false);
            if (response == null) return;
            foreach (var entry in ParseCmgl(response.Lines))
            {
                EmitSms(entry.Pdu, entry.Index);
                await TryAsync("AT+CMGD=" + entry.Index.ToString(CultureInfo.InvariantCulture), null, ct).ConfigureAwait(false);
            }
        }

        private void EmitSms(string pdu, int storageIndex)
        {
            SmsInCount += 1;
            // UTC time as an ISO-8601 string with milliseconds and a Z suffix, formatted
            // invariantly.
            LastSmsAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            // The event carries the SIM identity as it stands at emit time, together with the
            // undecoded PDU and its storage index.
            SmsReceived?.Invoke(this, new RawSms
            {
                Com = Com,
                Iccid = Info.Iccid,
                Imsi = Info.Imsi,
                Msisdn = Info.Msisdn,
                StorageIndex = storageIndex,
                Pdu = pdu,
            });
        }

        /// <summary>Count messages sent through this port.</summary>
        public void MarkSent(int count = 1)
        {
            // The count is added as given; Changed is raised only if the change key differs.
            SmsOutCount += count;
            EmitChangeIfNeeded();
        }

        /// <summary>Operator-entered MSISDN.</summary>
        public void SetMsisdn(string? msisdn)
        {
            // Stays until identity is read again; that read keeps it only for the same ICCID when
            // CNUM yields nothing.
            Info.Msisdn = msisdn;
            EmitChangeIfNeeded();
        }

        /// <summary>AT+CFUN=1,1 — reset the module; drop the session, probe again once the
        /// boot window has elapsed.</summary>
        public async Task<RebootResult> RebootAsync(CancellationToken ct)
        {
            // Runs inside the drain queue, so the reset waits behind queued jobs and never
            // interleaves with a loop step; with no session nothing is sent, but the teardown
            // below still runs.
            await ExecAsync(async () =>
            {
                if (_session == null) return false;
                // TrySoftAsync (probe-and-proceed): a module may cut power before emitting any
                // terminator, so a timeout is ignored and the reboot is always reported
                // as accepted.
                await TrySoftAsync(
                    "AT+CFUN=1,1", new AtSendOptions
                    {
                        TimeoutMs = Math.Min(3000, _options.CmdTimeoutMs),
                    }, ct).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
            // Teardown happens after the command. All due times go to MinValue so every check runs
            // right after the reopen, and the RebootWaitMs hold keeps StepAsync from reopening
            // while the module boots; with RebootWaitMs 15000 the result reports state "init" and
            // ReopenInMs 15000.
            await CloseSessionAsync().ConfigureAwait(false);
            Signal = null;
            _regAttempts = 0;
            _duePoll = _dueIdentity = _dueSim = _dueCsq = DateTime.MinValue;
            _backoffMs = _options.ErrorBackoffMinMs;
            Info.ClearSim();
            Info.Cpin = null;
            _holdUntil = DateTime.UtcNow.AddMilliseconds(_options.RebootWaitMs);
            SetState(PortState.Init, "重启口 / rebooting");
            return new RebootResult
            {
                Com = Com,
                Message = "AT+CFUN=1,1",
                State = StateText(State),
                ReopenInMs = _options.RebootWaitMs,
            };
        }

        // ─── pure AT parsers ────────────────────────────────────────────────

        /// <summary>+CSQ → the raw rssi value, null while CSQ is 99 (unknown) or the line
        /// does not match.</summary>
        public static int? ParseCsq(string? line)
        {
            // E.g. "+CSQ: 18,99" gives 18 and "+CSQ: 99,99" gives null; only the first number is
            // used, and the bit error rate after the comma is ignored.
            var match = CsqPattern.Match(line ?? string.Empty);
            if (!match.Success) return null;
            var rssi = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            return rssi == 99 ? null : rssi;
        }

        /// <summary>+CREG:/+CEREG: n,<stat> → stat (null if no match).</summary>
        public static int? ParseCregStat(string? line)
        {
            // E.g. "+CEREG: 2,5" gives 5; the pattern also accepts +CGREG, and extra location
            // fields after the status are ignored.
            var match = CregPattern.Match(line ?? string.Empty);
            return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Status 1 is registered on the home network and 5 registered while roaming; any other
        /// value, or null from a failed query, counts as not registered.
        /// </summary>
        private static bool IsRegistered(int? creg, int? cereg)
            => creg == 1 || creg == 5 || cereg == 1 || cereg == 5;

        /// <summary>+COPS: 0,n,"OperatorName" → name, or the unquoted 3rd field
        /// (empty name → null).</summary>
        public static string? ParseCops(string? line)
        {
            var source = line ?? string.Empty;
            // E.g. +COPS: 0,0,"Net A",7 gives "Net A"; +COPS: 0,2,12345,7 gives "12345"; +COPS: 0
            // with no operator matches neither pattern and gives null.
            var quoted = CopsQuoted.Match(source);
            if (quoted.Success)
            {
                var name = quoted.Groups[1].Value.Trim();
                return name.Length == 0 ? null : name;
            }
            var bare = CopsBare.Match(source);
            if (!bare.Success) return null;
            var token = bare.Groups[1].Value.Trim().Trim('"');
            return token.Length == 0 ? null : token;
        }

        /// <summary>+CNUM subscriber number (at least 5 digits; shorter junk counts as
        /// unknown).</summary>
        public static string? ParseCnum(IReadOnlyList<string>? lines)
        {
            foreach (var line in lines ?? Array.Empty<string>())
            {
                var match = CnumPattern.Match(line);
                // The number field needs five consecutive digits, so +CNUM: "","+1234567",145
                // yields "+1234567" and a short or empty field is skipped; the first qualifying
                // line wins.
                if (match.Success && Regex.IsMatch(match.Groups[1].Value, @"\d{5,}"))
                    return match.Groups[1].Value.Trim();
            }
            return null;
        }

        /// <summary>First digit-run ICCID/IMSI/IMEI among AT response lines: strip a
        /// leading +XXXX: label, strip non-hex, keep the first line whose length is within
        /// [min, max] and whose first char is a digit.</summary>
        public static string? PickDigits(IReadOnlyList<string>? lines, int min = 10, int max = 25)
        {
            foreach (var line in lines ?? Array.Empty<string>())
            {
                // E.g. "+CCID: 1234567890123456789F" loses its label and keeps 20 hex characters,
                // F included; with limits 15–22 and a leading digit it is returned. "OK" reduces
                // to nothing and is skipped.
                var stripped = Regex.Replace(line, @"^\+[A-Z]+:\s*", string.Empty, RegexOptions.IgnoreCase);
                var digits = Regex.Replace(stripped, @"[^0-9A-Fa-f]", string.Empty);
                if (digits.Length >= min && digits.Length <= max && digits.Length > 0
                    && char.IsDigit(digits[0]))
                {
                    return digits;
                }
            }
            return null;
        }

        private static string? FirstNonEmpty(AtResponse? response, string stripPattern)
        {
            foreach (var line in response?.Lines ?? Array.Empty<string>())
            {
                // The label pattern is stripped and the rest trimmed, e.g. "+CGMM: ModelX" gives
                // "ModelX"; lines that reduce to nothing are skipped.
                var stripped = Regex.Replace(line, stripPattern, string.Empty, RegexOptions.IgnoreCase).Trim();
                if (stripped.Length > 0) return stripped;
            }
            return null;
        }

        /// <summary>PDU lines from collected AT+CMGR output: 20+ hex chars,
        /// uppercased.</summary>
        public static IReadOnlyList<string> ExtractPdus(IReadOnlyList<string> lines)
        {
            var pdus = new List<string>();
            foreach (var raw in lines ?? Array.Empty<string>())
            {
                var line = raw.Trim();
                // Headers, OK and text lines fail the whole-line test of 20 or more hex characters
                // and are dropped; kept PDUs are uppercased.
                if (PduLine.IsMatch(line)) pdus.Add(line.ToUpperInvariant());
            }
            return pdus;
        }

        /// <summary>+CMGL listing — a "+CMGL: <idx>,..." header followed by its PDU
        /// line.</summary>
        public static IReadOnlyList<CmglEntry> ParseCmgl(IReadOnlyList<string> lines)
        {
            var entries = new List<CmglEntry>();
            // Index from the last header, waiting for its PDU line. "+CMGL: 3,1,,24" followed by a
            // PDU line gives entry (3, PDU); a header with no PDU is replaced by the next header,
            // and a PDU line with no header before it is skipped.
            int? pending = null;
            foreach (var raw in lines ?? Array.Empty<string>())
            {
                var line = raw.Trim();
                var header = CmglHeader.Match(line);
                if (header.Success)
                {
                    pending = int.Parse(header.Groups[1].Value, CultureInfo.InvariantCulture);
                    continue;
                }
                if (pending != null && PduLine.IsMatch(line))
                {
                    entries.Add(new CmglEntry(pending.Value, line.ToUpperInvariant()));
                    pending = null;
                }
            }
            return entries;
        }

        private static readonly Regex CsqPattern = new Regex(
            @"\+CSQ:\s*(\d+)\s*,\s*(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex CregPattern = new Regex(
            @"\+C(?:E|G)?REG:\s*\d+\s*,\s*(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex CopsQuoted = new Regex(
            @"\+COPS:\s*\d+\s*,\s*\d+\s*,\s*""([^""]*)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex CopsBare = new Regex(
            @"\+COPS:\s*\d+\s*,\s*\d+\s*,\s*([^,]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex CnumPattern = new Regex(
            @"\+CNUM:\s*(?:""[^""]*"")?\s*,\s*""([^""]+)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex CpinPattern = new Regex(
            @"\+CPIN:\s*(\S+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The storage name may be quoted or bare; group 2, the index, is the only part used.
        /// </summary>
        private static readonly Regex CmtiPattern = new Regex(
            @"\+CMTI:\s*""?([A-Z]*)""?\s*,\s*(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex CmglHeader = new Regex(
            @"^\+CMGL:\s*(\d+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Anchored at both ends, so a line qualifies only if it is made entirely of 20 or more hex
        /// characters.
        /// </summary>
        private static readonly Regex PduLine = new Regex(
            @"^[0-9A-Fa-f]{20,}$", RegexOptions.CultureInvariant);

        /// <summary>One +CMGL block: its storage index and PDU.</summary>
        public sealed class CmglEntry
        {
            public CmglEntry(int index, string pdu)
            {
                Index = index;
                Pdu = pdu;
            }
            public int Index { get; }
            public string Pdu { get; }
        }

        /// <summary>Module and SIM identity read from the port.</summary>
        public sealed class Identity
        {
            public string? Iccid { get; set; }
            public string? Imsi { get; set; }
            public string? Msisdn { get; set; }
            public string? Imei { get; set; }
            public string? ModuleModel { get; set; }
            public string? Operator { get; set; }
            public string? Cpin { get; set; }

            /// <summary>Forget everything that belongs to the SIM (not the module).</summary>
            public void ClearSim()
            {
                Iccid = null;
                Imsi = null;
                Msisdn = null;
                Operator = null;
            }
        }

        private sealed class Job
        {
            public Job(Func<Task> run, Action<Exception> cancel)
            {
                Run = run;
                Cancel = cancel;
            }
            public Func<Task> Run { get; }
            public Action<Exception> Cancel { get; }
        }

        private sealed class ReadyWaiter
        {
            /// <summary>
            /// Continuations run asynchronously so awaiting callers do not resume inside Complete
            /// or Fail, which run in the release loop, during StopAsync or on the timer thread.
            /// </summary>
            private readonly TaskCompletionSource<PortSnapshot> _tcs =
                new TaskCompletionSource<PortSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            private Timer? _timer;

            public Task<PortSnapshot> Task => _tcs.Task;

            public void Arm(int timeoutMs, Action onTimeout)
            {
                // One-shot timer (period Infinite), kept in a field so that Complete or Fail can
                // dispose it.
                _timer = new Timer(_ => onTimeout(), null, timeoutMs, Timeout.Infinite);
            }

            public void Complete(PortSnapshot snapshot)
            {
                // Disposing the timer stops a pending timeout; if the timeout already fired,
                // TrySetResult and TrySetException keep the later call from changing the outcome.
                _timer?.Dispose();
                _tcs.TrySetResult(snapshot);
            }

            public void Fail(Exception error)
            {
                _timer?.Dispose();
                _tcs.TrySetException(error);
            }
        }
    }
}
