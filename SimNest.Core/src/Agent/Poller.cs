/*
 * Runs a background loop that, each tick, reads the inbox from the persisted cursor and queues new
 * messages to the hub, then lists the ports and sends them to the hub only when their combined
 * fingerprint changes or the full-report interval has passed. Start and StopAsync swap the
 * cancellation source and loop task under _gate, and TickAsync uses a running flag under the same
 * lock so overlapping ticks return at once. Read failures go through a per-type table: a first or
 * changed message sends one warn event, repeats only raise a count, and the next successful read
 * sends a matching recovered event. SendFullPortsAsync and MarkPortsStale let callers force a port
 * report outside the regular cadence.
 */
using System.Globalization;
using SimNest.Core.Hub;
using SimNest.Core.Logging;
using SimNest.Core.Ports;
using SimNest.Core.Providers;
using SimNest.Core.State;

namespace SimNest.Core.Agent
{
    /// <summary>
    /// 把 provider 报出来的状态送往上级的那个循环。
    ///
    /// 每一轮:先跑一轮短信,再跑一轮端口。端口这轮做一次"变化才上报"的差分;
    /// 没有变化时也会按 <see cref="PollerOptions.PortsFullIntervalMs"/> 的间隔上报一次全量。
    /// </summary>
    public sealed class Poller
    {
        private readonly IModemProvider _provider;
        private readonly HubClient _hub;
        private readonly AgentState _state;
        private readonly PollerOptions _options;
        private readonly ILogger _log;

        /// <summary>
        /// _life and _loop are only swapped inside _gate; both are null before Start and after
        /// StopAsync.
        /// </summary>
        private CancellationTokenSource? _life;
        private Task? _loop;
        /// <summary>
        /// Guards TickAsync against overlap, whether the tick comes from the loop or from an
        /// outside caller.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Fingerprint of the last port list that was reported; null makes the next tick count as
        /// changed.
        /// </summary>
        private string? _lastFingerprint;
        private readonly object _gate = new();

        // ── 告警去重 ─────────────────────────────────────────────────────────
        // 端口一直读不出来,每轮读一次就等于每轮送一条。一样的就吞掉。
        private sealed class Failure { public string Message = string.Empty; public int Count; public DateTime Since; }
        /// <summary>
        /// Keyed by failure type, here "inbox_read_failed" or "ports_read_failed", compared
        /// ordinally.
        /// </summary>
        private readonly Dictionary<string, Failure> _failures = new(StringComparer.Ordinal);

        /// <summary>
        /// Replaced on every successful port read, even when nothing goes to the hub.
        /// </summary>
        public IReadOnlyList<PortSnapshot> LastPorts { get; private set; } = Array.Empty<PortSnapshot>();
        /// <summary>
        /// Raised after every successful port list, whether or not the list differs from the last
        /// report.
        /// </summary>
        public event EventHandler<IReadOnlyList<PortSnapshot>>? PortsUpdated;

        public Poller(IModemProvider provider, HubClient hub, AgentState state, PollerOptions options, ILogger? log = null)
            => (_provider, _hub, _state, _options, _log) = (provider, hub, state, options, log);

        public Poller Start()
        {
            lock (_gate)
            {
                // While a loop is still running, Start returns this instance without a second
                // loop; a finished loop gets replaced.
                if (_loop is not null && !_loop.IsCompleted) return this;
                _life = new CancellationTokenSource();
                var token = _life.Token;
                // The token is captured before Task.Run, so the loop keeps its own token after
                // StopAsync clears the field.
                _loop = Task.Run(() => LoopAsync(token));
            }
            return this;
        }

        public async Task StopAsync()
        {
            CancellationTokenSource? life;
            Task? loop;
            lock (_gate)
            {
                loop = _loop;
                life = _life;
                // Clearing both fields inside the lock lets a later Start create a fresh source
                // instead of reusing the cancelled one.
                _loop = null;
                _life = null;
            }
            life?.Cancel();
            // LoopAsync normally ends by breaking out on cancellation; a cancellation exception
            // that still surfaces is swallowed here.
            if (loop is not null) { try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { } }
            // Disposed only after the loop has finished, so the running loop never holds a
            // disposed source.
            life?.Dispose();
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            // One pass is a tick followed by a PollMs delay, so the real period is the tick time
            // plus PollMs.
            while (!ct.IsCancellationRequested)
            {
                try { await TickAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    // 一轮失败不能把循环带死,但也不能吞了看不见。
                    _log?.Error("poller: 这一轮出错 / tick failed: " + e.Message);
                }
                // Cancelling during the delay breaks out at once instead of waiting for the full
                // interval.
                try { await Task.Delay(_options.PollMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            _log?.Debug("poller: 轮询循环退出 / poll loop exited");
        }

        /// <summary>立刻上报一次全量端口快照(上级重新连上时用)。</summary>
        public async Task<IReadOnlyList<PortSnapshot>?> SendFullPortsAsync(CancellationToken ct)
        {
            // Any exception, whether from listing or from the hub send, is reported as
            // ports_read_failed and makes the method return null.
            try
            {
                var ports = await _provider.ListPortsAsync(ct).ConfigureAwait(false);
                LastPorts = ports;
                // Fingerprint and send time are stored only when the hub took the list, so the next
                // regular tick treats it as reported; an unsent list is sent again by that tick.
                if (await _hub.SendPortsAsync(ports, ct).ConfigureAwait(false))
                {
                    _lastFingerprint = Fingerprint(ports);
                    _lastPortsSentAt = DateTime.UtcNow;
                }
                PortsUpdated?.Invoke(this, ports);
                _log?.Info("ports: 全量上报 / full snapshot sent, " + ports.Count.ToString(CultureInfo.InvariantCulture) + " 个口");
                return ports;
            }
            catch (Exception e) { await ReportFailureAsync("ports_read_failed", e, ct).ConfigureAwait(false); return null; }
        }

        /// <summary>
        /// 下一轮强制上报端口(换卡一类事件用)。
        /// </summary>
        public void MarkPortsStale() => _lastFingerprint = null;

        // ── 一拍 ─────────────────────────────────────────────────────────────
        public async Task TickAsync(CancellationToken ct)
        {
            lock (_gate)
            {
                // A tick that is already in progress makes this call return without polling
                // anything.
                if (_running) return;
                _running = true; // 有入站等待,一轮还没结束下一轮就会叠上去。
            }
            try
            {
                // The inbox always goes first; its failures are caught inside PollInboxAsync, so
                // the port poll still runs.
                await PollInboxAsync(ct).ConfigureAwait(false);
                await PollPortsAsync(ct).ConfigureAwait(false);
            }
            finally { lock (_gate) { _running = false; } }
        }

        private async Task PollInboxAsync(CancellationToken ct)
        {
            try
            {
                // Reads from the persisted cursor; the page carries the items and the cursor to
                // continue from.
                var page = await _provider.ReadInboxAsync(_state.Cursor, ct).ConfigureAwait(false);

                // Sends a recovered event only if an inbox failure was recorded; otherwise this
                // returns without doing anything.
                await ClearFailureAsync("inbox_read_failed", ct).ConfigureAwait(false);

                // An empty page skips the hub call. If queueing throws, the catch reports it as
                // inbox_read_failed and the cursor is not advanced, so the same page is read again
                // next tick.
                if (page.Items.Count > 0) await _hub.QueueSmsAsync(page.Items, ct).ConfigureAwait(false);

                // 一定要推进游标 —— 哪怕这一轮是空的。
                // 游标不动的话,每一轮都是在重新读同一页,已经送走的短信会一遍遍上报。
                _state.SetCursor(page.Cursor);
                // Follows SetCursor so the new cursor is handed to the state's flush within the
                // same tick.
                _state.FlushIfDirty();
            }
            catch (Exception e) { await ReportFailureAsync("inbox_read_failed", e, ct).ConfigureAwait(false); }
        }

        private async Task PollPortsAsync(CancellationToken ct)
        {
            IReadOnlyList<PortSnapshot> ports;
            // On failure the tick stops here, and LastPorts, the fingerprint and the send time all
            // stay unchanged.
            try { ports = await _provider.ListPortsAsync(ct).ConfigureAwait(false); }
            catch (Exception e) { await ReportFailureAsync("ports_read_failed", e, ct).ConfigureAwait(false); return; }

            await ClearFailureAsync("ports_read_failed", ct).ConfigureAwait(false);

            LastPorts = ports;
            PortsUpdated?.Invoke(this, ports); // 本地控制台要用,不看差分。

            var print = Fingerprint(ports);
            var changed = !string.Equals(print, _lastFingerprint, StringComparison.Ordinal);
            // Example: with PortsFullIntervalMs at 60000 and the last send 61 s ago, full is true
            // and the unchanged list is still sent as a heartbeat.
            var full = (DateTime.UtcNow - _lastPortsSentAt).TotalMilliseconds >= _options.PortsFullIntervalMs;
            if (!changed && !full) return;

            // Only a true result from the hub updates the fingerprint and the send time.
            if (await _hub.SendPortsAsync(ports, ct).ConfigureAwait(false))
            {
                _lastFingerprint = print;
                _lastPortsSentAt = DateTime.UtcNow;
                _log?.Debug("ports: 上报 / sent (" + (changed ? "changed" : "heartbeat") + "), " + ports.Count.ToString(CultureInfo.InvariantCulture) + " 个口");
            }
            // 发送失败不更新指纹:这样下一轮还是"变了",连接一恢复立刻补发,不用等全量间隔。
        }

        /// <summary>
        /// Starting at MinValue makes the first interval check exceed any configured interval, so
        /// the first tick always sends.
        /// </summary>
        private DateTime _lastPortsSentAt = DateTime.MinValue;

        /// <summary>各口指纹排序后拼起来,与端口的先后顺序无关。</summary>
        public static string Fingerprint(IReadOnlyList<PortSnapshot> ports)
        {
            // Example: ports reported as B then A give the same string as A then B because the
            // lines are sorted. An empty list gives an empty string, which still differs from a
            // null fingerprint.
            var lines = new List<string>(ports.Count);
            foreach (var p in ports) lines.Add(p.Fingerprint());
            lines.Sort(StringComparer.Ordinal);
            return string.Join("\n", lines);
        }

        // ── 告警:首次必发、持续折叠、恢复配对 ───────────────────────────────
        private async Task ReportFailureAsync(string type, Exception error, CancellationToken ct)
        {
            // ProviderException messages carry their code, so the same text with a different code
            // counts as a new failure.
            var msg = error is ProviderException pe ? pe.Code + ": " + pe.Message : error.Message;

            Failure? existing;
            lock (_gate) _failures.TryGetValue(type, out existing);

            // The same type with the same message only raises the count. A different message
            // replaces the entry, resets Since and sends a new warn event.
            if (existing is not null && string.Equals(existing.Message, msg, StringComparison.Ordinal))
            {
                existing.Count++;
                _log?.Debug("poller: " + type + " 持续 / still failing (#" + existing.Count.ToString(CultureInfo.InvariantCulture) + "): " + msg);
                return;
            }

            lock (_gate) _failures[type] = new Failure { Message = msg, Count = 1, Since = DateTime.UtcNow };
            _log?.Warn("poller: " + type + ": " + msg);
            // If this send throws, the exception escapes the caller's catch and ends the tick,
            // which LoopAsync logs. The entry is already stored, so the next identical failure is
            // folded.
            await _hub.SendEventAsync(new AgentEvent { Level = "warn", Type = type, Message = msg }, ct).ConfigureAwait(false);
        }

        private async Task ClearFailureAsync(string type, CancellationToken ct)
        {
            Failure failure;
            lock (_gate)
            {
                // With no recorded failure nothing is sent; this is the path taken after every
                // normal successful read.
                if (!_failures.TryGetValue(type, out failure!)) return;
                _failures.Remove(type);
            }
            // Measured from when the current message first appeared and rounded, so 90.4 s reports
            // as 90.
            var seconds = (int)Math.Round((DateTime.UtcNow - failure.Since).TotalSeconds);
            _log?.Info("poller: " + type + " 恢复 / recovered after " + failure.Count.ToString(CultureInfo.InvariantCulture) + " failures, " + seconds.ToString(CultureInfo.InvariantCulture) + "s");
            // Example: "ports_read_failed" becomes "ports_recovered"; a type without that suffix
            // just gets "_recovered" appended.
            var recovered = type.EndsWith("_failed", StringComparison.Ordinal)
                ? type.Substring(0, type.Length - "_failed".Length) + "_recovered"
                : type + "_recovered";
            await _hub.SendEventAsync(new AgentEvent
            {
                Level = "info",
                Type = recovered,
                Message = "after " + failure.Count.ToString(CultureInfo.InvariantCulture) + " failures, " + seconds.ToString(CultureInfo.InvariantCulture) + "s",
            }, ct).ConfigureAwait(false);
        }
    }
}
