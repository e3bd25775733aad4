/*
 * Runs at most one AT command at a time over a serial port and turns the received byte stream into
 * results. A send claims the single pending slot under a lock, arms a one-shot timer and an
 * optional cancellation hook, then writes without waiting. The returned task completes later from
 * the receive path. Received chunks are buffered, split into lines and classified as echo,
 * terminator, answer, unsolicited code or stray. Timer, cancellation, write failure, port error,
 * close and terminator all funnel into Settle, where whichever comes first frees the slot and
 * completes the task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Logging;
using SimNest.Core.Serial;

namespace SimNest.Core.At;

/// <summary>
/// AT 会话：把串口 RX 流切成 <b>命令 ↔ 应答</b>，并把中间突然插进来的推送分流出去。
/// The AT session: slices the serial RX stream into <b>command ↔ answer</b> pairs and diverts the
/// unsolicited noise that lands in the middle.
/// </summary>
/// <remarks>
/// <para>串口读出来的既可能是命令回显、应答行，也可能是 <b>未请求的结果码</b>（<c>+CMTI:</c>、<c>RING</c>…）。
/// 收到的数据按 CR/LF 切行：回显丢弃，<c>OK</c> / <c>ERROR</c> / <c>+CMS ERROR:</c> / <c>+CME ERROR:</c>
/// 结束当前挂起的命令，主动上报交给 <see cref="UrcReceived"/>。
/// Incoming data is split on CR/LF; the echo is dropped, the terminators settle the pending command,
/// and unsolicited result codes go to <see cref="UrcReceived"/>.</para>
///
/// <para><b>Prompt handling / 处理 <c>&gt;</c> 提示符</b>：<c>AT+CMGS</c> 只回一个 <c>&gt;</c>、<b>没有</b> <c>\r\n</c>。
/// 设了 <see cref="AtSendOptions.WantPrompt"/> 的命令在第一个 <c>&gt;</c> 处完成，随后用
/// <see cref="SendRawAsync"/> 写 PDU。</para>
///
/// <para>会话本身不知道 SMS/CSQ/电话，这些业务命令由 provider 层组装在这之上。</para>
/// </remarks>
public sealed class AtSession : IDisposable
{
    /// <summary>
    /// Owned by the session: the constructor subscribes to its events, and CloseAsync closes and
    /// disposes it.
    /// </summary>
    private readonly ISerialPort _port;
    private readonly ILogger? _log;
    /// <summary>
    /// Guards _pending and _buffer against the receive thread, timer callbacks, cancellation
    /// callbacks and callers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds received text not yet cut into lines; a partial line waits here until a later chunk
    /// brings its CR or LF.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    /// <summary>
    /// The single command slot. It is non-null from admission until Settle clears it, which is what
    /// makes a second send fail with AT_BUSY.
    /// </summary>
    private Pending? _pending;
    /// <summary>
    /// Set only by CloseAsync and checked by DispatchAsync; port errors and port closes fail the
    /// pending command but leave this false.
    /// </summary>
    private bool _closed;

    /// <param name="port">调用方已配置好的串口 / an already-configured port.</param>
    /// <param name="timeoutMs">每条命令的默认期限 / default deadline per command, unless the options override it.</param>
    /// <param name="log">AT 明文日志 / plaintext AT log.</param>
    public AtSession(ISerialPort port, int timeoutMs = 10_000, ILogger? log = null, string? com = null)
    {
        _port = port;
        TimeoutMs = timeoutMs;
        _log = log;
        this.Com = com;
        // Subscribing in the constructor puts the handlers in place before OpenAsync is ever
        // called.
        _port.DataReceived += OnData;
        _port.ErrorOccurred += OnError;
        _port.Closed += OnClosed;
    }

    public int TimeoutMs { get; }

    /// <summary>
    /// Used only to tag log lines.
    /// </summary>
    public string? Com { get; }

    public bool IsClosed => _closed;

    /// <summary>An unsolicited result code arrived (the whole line).</summary>
    public event EventHandler<string>? UrcReceived;

    /// <summary>Every line seen, before it is classified.</summary>
    public event EventHandler<string>? LineReceived;

    /// <summary>
    /// A line arrived with no command pending and it is not an unsolicited result code.
    /// </summary>
    public event EventHandler<string>? StrayReceived;

    /// <summary>Open the serial port the session was constructed with.</summary>
    public Task OpenAsync(CancellationToken ct) => _port.OpenAsync(ct);

    /// <summary>
    /// Fail whatever command is in flight and unsubscribe. Idempotent.
    /// </summary>
    public async Task CloseAsync()
    {
        // Repeated calls return at once, so a Dispose after CloseAsync does nothing more.
        if (_closed)
        {
            return;
        }

        // Set before the pending command is failed, so any send that starts after this point is
        // refused as SERIAL_CLOSED instead of claiming the slot.
        _closed = true;
        Fail(new AtException("串口已关闭 / serial port closed", "SERIAL_CLOSED", kind: AtErrorKind.Closed));
        // Handlers are detached before the port is closed, so events the port raises during its
        // own shutdown no longer reach this session.
        _port.DataReceived -= OnData;
        _port.ErrorOccurred -= OnError;
        _port.Closed -= OnClosed;
        try
        {
            // Errors from closing are only logged; the port is disposed below whichever way the
            // close ends.
            await _port.CloseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log?.Debug($"at {Com}: 关闭串口时出错(忽略)/ close failed (ignored): {e.Message}");
        }

        _port.Dispose();
    }

    /// <summary>
    /// Send one command and wait for its answer.
    /// </summary>
    /// <remarks>
    /// One command at a time: a second command while one is pending fails with <c>AT_BUSY</c>.
    /// </remarks>
    public Task<AtResponse> SendAsync(string command, AtSendOptions? options = null, CancellationToken ct = default)
    {
        // A null options object means all defaults: the session timeout, a prefix derived from the
        // command, and waiting for OK.
        options ??= new AtSendOptions();
        // An explicit Prefix wins; otherwise it comes from the command name, so "AT+CMGL=4"
        // expects "+CMGL:" lines.
        var prefix = options.Prefix ?? ResponsePrefixOf(command);
        // The label stays the bare command so that HandleLine's echo comparison matches it; only
        // the written payload gets the trailing CR.
        return DispatchAsync(command, command + "\r", prefix?.ToUpperInvariant(), options, ct);
    }

    /// <summary>
    /// Send a payload that is <b>not CR-terminated</b>, such as the SMS PDU that follows the
    /// <c>&gt;</c> prompt of <c>AT+CMGS</c>.
    /// </summary>
    /// <remarks>
    /// Same one-at-a-time contract as <see cref="SendAsync"/>; a failure the module reports as a bare
    /// <c>ERROR</c> stays distinct from a silent timeout.
    /// </remarks>
    public Task<AtResponse> SendRawAsync(string payload, AtSendOptions? options = null, CancellationToken ct = default)
    {
        options ??= new AtSendOptions();
        // No prefix is derived here, and logs and exceptions show the label or "<raw>", so the
        // session never logs the payload text.
        return DispatchAsync(options.Label ?? "<raw>", payload, options.Prefix?.ToUpperInvariant(), options, ct);
    }

    /// <summary>Admit one command, arm its deadline and cancellation, then write it.</summary>
    private Task<AtResponse> DispatchAsync(string label, string payload, string? prefix,
        AtSendOptions options, CancellationToken ct)
    {
        // A closed session refuses here, before the slot is claimed, any timer is created or the
        // port is touched.
        if (_closed)
        {
            return Fault(new AtException("串口已关闭 / serial port closed", "SERIAL_CLOSED", label, AtErrorKind.Closed));
        }

        // Only a positive override counts. TimeoutMs 30000 gives a 30 s deadline, while 0 or -1
        // fall back to the session default, which is 10000 unless the constructor was given
        // another value.
        var timeoutMs = options.TimeoutMs is > 0 ? options.TimeoutMs.Value : TimeoutMs;
        var pending = new Pending(label, prefix, options.CollectRaw, options.WantPrompt);
        lock (_gate)
        {
            // Checked again under the lock: a CloseAsync that ran Fail since the check above found
            // no command to fail, so this one is refused here instead of waiting for its deadline.
            if (_closed)
            {
                return Fault(new AtException("串口已关闭 / serial port closed", "SERIAL_CLOSED", label, AtErrorKind.Closed));
            }

            // If another command holds the slot, the new one fails at once with AT_BUSY naming the
            // command in flight, and that pending command is left untouched.
            if (_pending != null)
            {
                return Fault(new AtException("上一条命令还没回来 / command already in flight: " + _pending.Command,
                    "AT_BUSY", label));
            }

            // The slot is claimed before the write, so any reply the module sends is matched
            // against this command.
            _pending = pending;
        }

        // The deadline runs from dispatch; incoming data does not reset it.
        pending.Timer = new Timer(static state =>
        {
            // The state is passed as a tuple to a static lambda, so nothing is captured. The
            // message reports the effective deadline, e.g. "AT+COPS=? 超时 120000ms / timed out".
            var (session, pending, watchdogMs) = ((AtSession, Pending, int))state!;
            // Goes through Settle like every other outcome, so a timer that fires after OK has
            // already settled the command does nothing.
            session.Settle(pending, null, new AtException(
                $"{pending.Command} 超时 {watchdogMs.ToString(CultureInfo.InvariantCulture)}ms / timed out",
                "AT_TIMEOUT", pending.Command, AtErrorKind.Timeout, lines: pending.Snapshot()));
        }, (this, pending, timeoutMs), timeoutMs, Timeout.Infinite);

        // Only cancellable tokens are registered; otherwise Registration stays default, and
        // disposing it in Settle does nothing.
        if (ct.CanBeCanceled)
        {
            pending.Registration = ct.Register(static state =>
            {
                var (session, pending) = ((AtSession, Pending))state!;
                // Reported with Kind Closed but code AT_CANCELLED, so callers tell a cancellation
                // apart from a dropped port by Code.
                session.Settle(pending, null, new AtException(pending.Command + " 被取消 / cancelled",
                    "AT_CANCELLED", pending.Command, AtErrorKind.Closed, lines: pending.Snapshot()));
            }, (this, pending));
        }

        // Logs the label, never the payload; for SendAsync the label is the command itself.
        _log?.Debug($"at {Com} >> {label}");
        // Not awaited: the write runs on its own and reports failure through Settle, so the
        // caller's task reflects write errors, replies and timeouts alike.
        WriteAsync(pending, payload, ct);
        return pending.Completion.Task;
    }

    /// <summary>
    /// Writes the payload as Latin-1 off the caller's thread; a failed write settles the command.
    /// </summary>
    private async void WriteAsync(Pending pending, string payload, CancellationToken ct)
    {
        try
        {
            // The caller's token also reaches the write; if it cancels, whichever of the
            // registration and this catch reaches Settle first decides the exception.
            await _port.WriteAsync(Latin1.GetBytes(payload), ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The exception must be caught here because an async void method has no task to carry
            // it. The failure becomes Kind Closed with code SERIAL_WRITE.
            Settle(pending, null, new AtException($"写串口失败 / write failed: {e.Message}",
                "SERIAL_WRITE", pending.Command, AtErrorKind.Closed));
        }
    }

    /// <summary>A command the session refuses before it touches the port.</summary>
    /// <remarks>Returned as a faulted task rather than thrown.</remarks>
    private static Task<AtResponse> Fault(AtException error)
    {
        // The source is completed at once, so the caller always gets a task, and the refusal
        // surfaces when it is awaited rather than as a synchronous throw.
        var faulted = new TaskCompletionSource<AtResponse>();
        faulted.SetException(error);
        return faulted.Task;
    }

    /// <summary>
    /// Decoded with the same Latin1 used for writing; a chunk may end mid-line, and Feed handles
    /// that.
    /// </summary>
    private void OnData(object? sender, byte[] bytes) => Feed(Latin1.GetString(bytes));

    /// <summary>
    /// Port errors fail only the command in flight; with nothing pending, the error is dropped.
    /// </summary>
    private void OnError(object? sender, Exception error) =>
        Fail(new AtException($"串口错误 / serial error: {error.Message}", "SERIAL_ERROR",
            kind: AtErrorKind.Closed));

    private void OnClosed(object? sender, EventArgs e) =>
        Fail(new AtException("串口已关闭 / serial port closed", "SERIAL_CLOSED", kind: AtErrorKind.Closed));

    /// <summary>
    /// Appends received text and splits it into lines. A command waiting for the prompt completes at
    /// the first <c>&gt;</c>; anything after it stays buffered.
    /// </summary>
    internal void Feed(string chunk)
    {
        // Lines are collected under the lock and handled after it is released, so Settle and the
        // event handlers run without holding _gate.
        var lines = new List<string>();
        Pending? prompted = null;
        lock (_gate)
        {
            _buffer.Append(chunk);
            // Prompt mode takes precedence over line splitting because the module sends '>' with
            // no line ending, so waiting for CR/LF would stall until the timeout.
            if (_pending != null && _pending.WantPrompt)
            {
                var text = _buffer.ToString();
                // The first '>' anywhere in the buffer counts. For "AT+CMGS=23\r\r\n> " the
                // command settles at the '>', the text before it is dropped unclassified, and only
                // the text after it stays buffered.
                var index = text.IndexOf('>');
                if (index >= 0)
                {
                    _buffer.Clear();
                    _buffer.Append(text.Substring(index + 1));
                    prompted = _pending;
                }
            }

            // When a prompt was found, no lines are split in this call; the leftover text is
            // examined when the next chunk arrives.
            if (prompted == null)
            {
                while (true)
                {
                    var text = _buffer.ToString();
                    // Either CR or LF ends a line, so "\r\n" yields an empty line that is skipped.
                    // For example, "+CSQ: 21,0\r\n\r\nOK\r\n" gives "+CSQ: 21,0" and "OK", and a
                    // tail with no line end stays buffered.
                    var end = text.IndexOfAny(new[] { '\r', '\n' });
                    if (end < 0)
                    {
                        break;
                    }

                    // Trim strips surrounding whitespace, so a whitespace-only line is dropped
                    // like an empty one.
                    var line = text.Substring(0, end).Trim();
                    _buffer.Clear();
                    _buffer.Append(text.Substring(end + 1));
                    if (line.Length > 0)
                    {
                        lines.Add(line);
                    }
                }
            }
        }

        if (prompted != null)
        {
            // Completes with the lines gathered so far and ">" as the terminator; the caller then
            // writes the PDU with SendRawAsync.
            Settle(prompted, new AtResponse(prompted.Snapshot(), ">"), null);
            return;
        }

        // Lines are handled in arrival order. An OK in this batch settles the command before any
        // later lines, which then count as unsolicited or stray.
        foreach (var line in lines)
        {
            HandleLine(line);
        }
    }

    /// <summary>Classifies one line: echo, terminator, answer, unsolicited or stray.</summary>
    private void HandleLine(string line)
    {
        // Raised for every non-empty line, including echoes and terminators, before any
        // classification.
        LineReceived?.Invoke(this, line);
        Pending? pending;
        lock (_gate)
        {
            // The slot is read once; if it changes before Settle runs, Settle's identity check
            // makes the call a no-op.
            pending = _pending;
        }

        // 命令回显 / command echo.
        if (pending != null && string.Equals(line, pending.Command, StringComparison.Ordinal))
        {
            // Only an exact, case-sensitive match with the pending label counts as echo and is
            // dropped.
            return;
        }

        // Terminators are matched exactly. With no command pending, an OK or ERROR is discarded
        // rather than reported as stray.
        if (string.Equals(line, "OK", StringComparison.Ordinal))
        {
            if (pending != null)
            {
                Settle(pending, new AtResponse(pending.Snapshot(), "OK"), null);
            }

            return;
        }

        if (string.Equals(line, "ERROR", StringComparison.Ordinal))
        {
            if (pending != null)
            {
                // A bare ERROR carries no code, so AtCode stays null, and the collected lines are
                // attached for diagnosis.
                Settle(pending, null, new AtException(pending.Command + " 返回 ERROR / returned ERROR",
                    "AT_ERROR", pending.Command, AtErrorKind.Error, lines: pending.Snapshot()));
            }

            return;
        }

        // CMS is checked before CME. Both patterns ignore case and read the leading digits, so
        // "+CMS ERROR: 28" gives AtCode 28 and the message from DescribeCms.
        var cms = CmsPattern.Match(line);
        if (cms.Success)
        {
            if (pending != null)
            {
                var code = int.Parse(cms.Groups[1].Value, CultureInfo.InvariantCulture);
                Settle(pending, null, new AtException(AtErrors.DescribeCms(code), "CMS_ERROR",
                    pending.Command, AtErrorKind.Cms, code, pending.Snapshot()));
            }

            return;
        }

        var cme = CmePattern.Match(line);
        if (cme.Success)
        {
            if (pending != null)
            {
                var code = int.Parse(cme.Groups[1].Value, CultureInfo.InvariantCulture);
                Settle(pending, null, new AtException(AtErrors.DescribeCme(code), "CME_ERROR",
                    pending.Command, AtErrorKind.Cme, code, pending.Snapshot()));
            }

            return;
        }

        // Checked before the URC test so that an expected prefix wins: with AT+CSQ pending, "+CSQ:
        // 21,0" counts as an answer even though "+CSQ:" is in UrcPrefixes.
        if (pending != null && BelongsToPending(line, pending))
        {
            pending.Add(line);
            return;
        }

        // Unsolicited codes are diverted even while a command waits, so a "+CMTI:" arriving
        // mid-exchange does not join that command's lines.
        if (IsUrc(line))
        {
            UrcReceived?.Invoke(this, line);
            return;
        }

        // Any other line that arrives while a command is pending is kept as part of its answer,
        // such as reply lines with no prefix.
        if (pending != null)
        {
            pending.Add(line);
            return;
        }

        // Reached only when no command is pending and the line is neither a terminator nor an
        // unsolicited code.
        StrayReceived?.Invoke(this, line);
    }

    private bool BelongsToPending(string line, Pending pending)
    {
        // Prefix is already upper-case, so upper-casing the line makes the match case-insensitive:
        // "+csq: 9,0" matches "+CSQ:".
        if (pending.Prefix != null && line.ToUpperInvariant().StartsWith(pending.Prefix, StringComparison.Ordinal))
        {
            return true;
        }

        // With CollectRaw set, any line that is not an unsolicited code also belongs to the
        // command.
        return pending.CollectRaw && !IsUrc(line);
    }

    /// <summary>URC prefixes that are never read as a command answer unless the pending command expects that prefix.</summary>
    public static readonly IReadOnlyList<string> UrcPrefixes =
    [
        "+CMTI:", "+CMT:", "+CDS:", "+CBM:", "+CUSD:", "+CREG:", "+CEREG:", "+CGREG:",
        "+CPIN:", "+SIMCARD:", "+CSQ:", "RING", "NO CARRIER", "NO DIALTONE", "BUSY",
        "RDY", "PB DONE", "SMS DONE", "CALL READY",
    ];

    private static readonly Regex CmsPattern = new(@"^\+CMS ERROR:\s*(\d+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex CmePattern = new(@"^\+CME ERROR:\s*(\d+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Captures the name after "AT+" up to the first character that is not a letter or digit, such
    /// as '=', '?' or the end of the string.
    /// </summary>
    private static readonly Regex CommandName = new(@"^AT\+([A-Z0-9]+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Whether a line is an unsolicited result code.
    /// <c>OK</c>, <c>ERROR</c> and the prompt are terminators, not unsolicited output.
    /// </summary>
    public static bool IsUrc(string line)
    {
        // Matches by prefix on the upper-cased line, so "ring" counts, as does any line that
        // merely starts with "BUSY".
        var upper = line.ToUpperInvariant();
        foreach (var prefix in UrcPrefixes)
        {
            if (upper.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The prefix a command's answer carries: <c>AT+CSQ</c> → <c>+CSQ:</c>,
    /// <c>AT+SAPBR=0,1</c> → <c>+SAPBR:</c>. Null for plain <c>AT</c> / unrecognised shapes.
    /// </summary>
    public static string? ResponsePrefixOf(string command)
    {
        // Null input is treated as empty and surrounding spaces are ignored. "ATI" or "AT&F" give
        // null because no '+' follows "AT".
        var match = CommandName.Match((command ?? string.Empty).Trim());
        return match.Success ? "+" + match.Groups[1].Value.ToUpperInvariant() + ":" : null;
    }

    /// <summary>
    /// Settles the pending command under the gate. A timeout, a cancellation, a closed port and a
    /// terminator can all race here; only the caller that still owns the slot may settle it,
    /// so the timer and the completion never share state outside the lock.
    /// </summary>
    private void Settle(Pending pending, AtResponse? value, AtException? error)
    {
        lock (_gate)
        {
            // Only the current owner of the slot may settle. A timer, cancellation, error or
            // terminator that arrives after another path has settled the command returns here.
            if (!ReferenceEquals(_pending, pending))
            {
                return;
            }

            _pending = null;
        }

        // Cleanup runs outside the lock, after the slot is freed; the timer and registration are
        // not needed any more for this command.
        pending.Timer?.Dispose();
        pending.Registration.Dispose();
        if (error != null)
        {
            pending.Completion.TrySetException(error);
        }
        else
        {
            pending.Completion.TrySetResult(value!);
        }
    }

    private void Fail(AtException error)
    {
        Pending? pending;
        lock (_gate)
        {
            pending = _pending;
        }

        if (pending != null)
        {
            Settle(pending, null, error);
        }
    }

    /// <summary>
    /// Blocks until CloseAsync finishes: the pending command fails as SERIAL_CLOSED and the port is
    /// disposed.
    /// </summary>
    public void Dispose() => CloseAsync().GetAwaiter().GetResult();

    /// <summary>
    /// A command in flight. The completion source is created with
    /// <see cref="TaskCreationOptions.RunContinuationsAsynchronously"/> so a caller's continuation
    /// never runs inline on the RX thread.
    /// </summary>
    private sealed class Pending
    {
        /// <summary>
        /// Guarded by its own _lock because Add and Snapshot run outside the session's _gate.
        /// </summary>
        private readonly List<string> _lines = new();
        private readonly object _lock = new();

        public Pending(string command, string? prefix, bool collectRaw, bool wantPrompt)
        {
            Command = command;
            Prefix = prefix;
            CollectRaw = collectRaw;
            WantPrompt = wantPrompt;
        }

        public TaskCompletionSource<AtResponse> Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public string Command { get; }

        /// <summary>
        /// Stored upper-cased by the callers of DispatchAsync; BelongsToPending relies on that.
        /// </summary>
        public string? Prefix { get; }

        public bool CollectRaw { get; }

        public bool WantPrompt { get; }

        /// <summary>Fails the command once its deadline passes.</summary>
        public Timer? Timer { get; set; }

        /// <summary>
        /// Stays default when the token cannot be cancelled.
        /// </summary>
        public CancellationTokenRegistration Registration { get; set; }

        /// <summary>Append one information line / records one observed response line.</summary>
        public void Add(string line)
        {
            lock (_lock)
            {
                _lines.Add(line);
            }
        }

        /// <summary>Copy the collected lines / snapshots the accumulated buffer.</summary>
        public IReadOnlyList<string> Snapshot()
        {
            lock (_lock)
            {
                // Returns a copy, so a response or exception keeps the lines exactly as they were
                // at settlement.
                return _lines.ToArray();
            }
        }
    }
}
