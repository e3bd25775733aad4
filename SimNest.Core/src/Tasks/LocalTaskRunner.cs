/*
 * Polls the modem provider for its ports and applies three rules: reboot a port that has been
 * offline or without signal too long, reboot a healthy port that has received no SMS too long, and
 * move every port to its next SIM slot on a timer. Start launches a background loop that calls
 * TickAsync once per check interval until StopAsync cancels it; tests can call TickAsync directly
 * with their own time. Per-port timers and retry counts live in a dictionary filled on first sight
 * and kept for the runner's life, while the rotation timestamp is shared by all ports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Logging;
using SimNest.Core.Ports;
using SimNest.Core.Config;
using SimNest.Core.Providers;

namespace SimNest.Core.Tasks
{
    /// <summary>
    /// 本地规则调度器:监视各端口的状态,按配置自动重启、定时切卡。
    ///
    /// Runs the local rules: restart a port when there has been no signal for too long,
    /// restart a port that has gone quiet on SMS, rotate the SIM on a timer. Works only
    /// over the provider interface.
    /// </summary>
    public sealed class LocalTaskRunner
    {
        private readonly IModemProvider _provider;
        private readonly TaskRuleConfig _rules;
        private readonly ILogger? _log;
        private CancellationTokenSource? _life;
        private Task? _loop;
        /// <summary>
        /// Guards both the loop and token pair and the per-port dictionary.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Case-insensitive, so COM3 and com3 share one state entry.
        /// </summary>
        private readonly Dictionary<string, PortRuleState> _ports = new Dictionary<string, PortRuleState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MinValue means no rotation tick has run yet.
        /// </summary>
        private DateTime _lastRotateAt = DateTime.MinValue;

        public LocalTaskRunner(IModemProvider provider, TaskRuleConfig rules, ILogger? log = null)
        {
            _provider = provider;
            _rules = rules;
            _log = log;
        }

        /// <summary>开关都关着就根本不起循环 / Starts nothing when every rule is off.</summary>
        public bool AnyRuleEnabled => _rules.RestartOnNoSignal || _rules.RestartOnNoSms || _rules.RotateSim;

        /// <summary>
        /// 启动后台循环;已经在跑就什么都不做 / Start the background loop; no-op when it is
        /// already running.
        /// </summary>
        public LocalTaskRunner Start()
        {
            lock (_gate)
            {
                // A finished loop is replaced with a new one; a running one is left as it is.
                if (_loop != null && !_loop.IsCompleted) return this;
                if (!AnyRuleEnabled)
                {
                    _log?.Info("tasks: 没有启用任何规则 / no rule enabled");
                    return this;
                }
                _life = new CancellationTokenSource();
                var token = _life.Token;
                _loop = Task.Run(() => LoopAsync(token));
            }
            return this;
        }

        /// <summary>停掉循环,等它退出 / Stops the loop and waits for it to finish.</summary>
        public async Task StopAsync()
        {
            Task? loop;
            CancellationTokenSource? life;
            // Fields are taken and cleared under the lock so a Start running meanwhile creates a
            // new loop instead of reusing the one being stopped; cancelling and waiting happen
            // outside the lock.
            lock (_gate)
            {
                loop = _loop;
                life = _life;
                _loop = null;
                _life = null;
            }
            life?.Cancel();
            if (loop != null)
            {
                // LoopAsync handles its own errors, so only cancellation is expected here.
                try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
            }
            life?.Dispose();
        }

        private async Task LoopAsync(CancellationToken ct)
        {
            // Waits at least 5000 ms per cycle: a configured 1000 becomes 5000, while 30000 stays
            // 30000.
            var interval = Math.Max(5000, _rules.CheckIntervalMs);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await TickAsync(DateTime.UtcNow, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    // Any other failure, such as the provider failing to list ports, is logged and
                    // the next tick still runs after the usual delay.
                    _log?.Error("tasks: 这一轮出错 / tick failed: " + e.Message);
                }
                try { await Task.Delay(interval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            _log?.Debug("tasks: 规则循环退出 / rule loop exited");
        }

        /// <summary>
        /// 跑一轮,供测试直接调 / One pass of the rules, public so a test can drive time
        /// instead of waiting for it.
        /// </summary>
        public async Task<TickReport> TickAsync(DateTime now, CancellationToken ct)
        {
            var report = new TickReport();
            // Returns an empty report without calling the provider when every rule is off.
            if (!AnyRuleEnabled) return report;

            var ports = await _provider.ListPortsAsync(ct).ConfigureAwait(false);

            foreach (var port in ports)
            {
                if (!port.Enabled) continue;
                var state = StateOf(port.Com);
                // Healthy requires the status to be exactly lower-case online and a signal value
                // present; anything else counts as unhealthy.
                var healthy = string.Equals(port.Status, "online", StringComparison.Ordinal) && port.Signal.HasValue;

                if (healthy)
                {
                    state.LastHealthyAt = now;
                    state.NoSignalRetries = 0;
                }
                else if (state.LastHealthyAt == DateTime.MinValue)
                {
                    // 进程刚起就按规则做事会误重启,先当它健康过一会 / just started, so give it a grace period
                    state.LastHealthyAt = now;
                }

                // 无信号超过 N 秒就重启 / No signal for longer than N seconds: restart.
                if (_rules.RestartOnNoSignal && !healthy)
                {
                    var quietSeconds = (now - state.LastHealthyAt).TotalSeconds;
                    // With NoSignalSeconds 300 and a 60 s interval, a port first seen unhealthy at
                    // t gets LastHealthyAt t from the grace step, is rebooted at t+300, then at
                    // t+600, until NoSignalRetries reaches NoSignalMaxRetries; after that each
                    // tick only records a skip until the port turns healthy and the count resets.
                    if (quietSeconds >= _rules.NoSignalSeconds)
                    {
                        if (state.NoSignalRetries >= _rules.NoSignalMaxRetries)
                        {
                            report.Skipped.Add(port.Com + ": 无信号重启已达上限 " + _rules.NoSignalMaxRetries.ToString(CultureInfo.InvariantCulture) + " 次 / max retries reached");
                        }
                        else
                        {
                            // The attempt is counted before the reboot, so a failed reboot still
                            // uses one retry; resetting LastHealthyAt makes the next attempt wait
                            // a full NoSignalSeconds.
                            state.NoSignalRetries++;
                            state.LastHealthyAt = now;
                            if (await RestartAsync(port.Com, "无信号 " + ((int)quietSeconds).ToString(CultureInfo.InvariantCulture) + "s / no signal", ct).ConfigureAwait(false))
                                report.Restarted.Add(port.Com);
                            // A port rebooted for lack of signal is not checked further this tick.
                            continue;
                        }
                    }
                }

                // 健康但久没收到短信 / Healthy but no inbound SMS for too long.
                if (_rules.RestartOnNoSms && healthy)
                {
                    // The later of the port's own last-SMS time and SeenAt counts. SeenAt, set when
                    // the port was first seen and after each no-SMS reboot, stands in when that
                    // value is missing or unreadable, and spaces the reboots NoSmsHours apart.
                    var parsed = ParseTime(port.LastSmsAt);
                    var last = parsed > state.SeenAt ? parsed.Value : state.SeenAt;
                    if ((now - last).TotalHours >= _rules.NoSmsHours)
                    {
                        // Reset whether or not the reboot succeeds, so reboots are spaced
                        // NoSmsHours apart.
                        state.SeenAt = now;
                        if (await RestartAsync(port.Com, _rules.NoSmsHours.ToString(CultureInfo.InvariantCulture) + "h 没收到短信 / no inbound sms", ct).ConfigureAwait(false))
                            report.Restarted.Add(port.Com);
                    }
                }
            }

            // 定时切卡 / Timed SIM rotation.
            if (_rules.RotateSim && _rules.RotateMinutes > 0)
            {
                // The first tick with rotation on only starts the clock, so no port switches right
                // after startup.
                if (_lastRotateAt == DateTime.MinValue)
                {
                    _lastRotateAt = now;
                }
                else if ((now - _lastRotateAt).TotalMinutes >= _rules.RotateMinutes)
                {
                    _lastRotateAt = now;
                    // Uses the port list fetched at the start of this tick, including ports just
                    // rebooted.
                    foreach (var port in ports)
                    {
                        if (!port.Enabled) continue;
                        // A port in slot 2 is sent to 3; a port reporting no slot is sent to 1.
                        var next = (port.Slot ?? 0) + 1;
                        try
                        {
                            await _provider.SwitchSimAsync(port.Com, next, ct).ConfigureAwait(false);
                            report.Rotated.Add(port.Com);
                            _log?.Info("tasks: " + port.Com + " 定时切到卡位 " + next.ToString(CultureInfo.InvariantCulture) + " / rotated");
                        }
                        catch (NotSupportedByProviderException)
                        {
                            report.Skipped.Add(port.Com + ": provider 不支持切卡 / switchSim not supported");
                            // The provider cannot switch SIMs at all, so the remaining ports are
                            // not tried; any other error skips only that one port.
                            break;
                        }
                        catch (Exception e)
                        {
                            report.Skipped.Add(port.Com + ": " + e.Message);
                        }
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// Returns false instead of throwing so one failed reboot does not end the tick; only
        /// successful reboots appear in the report.
        /// </summary>
        private async Task<bool> RestartAsync(string com, string reason, CancellationToken ct)
        {
            try
            {
                await _provider.RebootPortAsync(com, ct).ConfigureAwait(false);
                _log?.Warn("tasks: " + com + " 自动重启 / auto restart(" + reason + ")");
                return true;
            }
            catch (Exception e)
            {
                _log?.Warn("tasks: " + com + " 自动重启失败 / auto restart failed: " + e.Message);
                return false;
            }
        }

        private PortRuleState StateOf(string com)
        {
            lock (_gate)
            {
                if (!_ports.TryGetValue(com, out var state))
                {
                    // SeenAt takes the wall clock, not the tick's now, so with a test-supplied
                    // time the no-SMS fallback starts from the real current time.
                    state = new PortRuleState { SeenAt = DateTime.UtcNow };
                    _ports[com] = state;
                }
                return state;
            }
        }

        private static DateTime? ParseTime(string? value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // A time with no offset is taken as UTC and any offset is converted to UTC, so it
            // compares directly with the UTC now used by the loop.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return null;
            return parsed;
        }

        /// <summary>一轮的结果,供测试和界面用 / What one tick did, for tests and the UI.</summary>
        public sealed class TickReport
        {
            public List<string> Restarted { get; } = new List<string>();
            public List<string> Rotated { get; } = new List<string>();
            public List<string> Skipped { get; } = new List<string>();
        }

        private sealed class PortRuleState
        {
            public DateTime SeenAt { get; set; }
            public int NoSignalRetries { get; set; }
            /// <summary>
            /// MinValue marks a port that has been neither healthy nor given its grace start.
            /// </summary>
            public DateTime LastHealthyAt { get; set; } = DateTime.MinValue;
        }
    }
}
