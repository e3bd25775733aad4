/*
 * Runs the self-check command: it validates the config, initialises the provider, prints a port
 * table and the last few inbox messages to the given writer, and returns the counts with an exit
 * code. Config errors give exit code 2 and an init failure gives 1, both returning early;
 * exceptions from listing ports or reading the inbox are not caught and propagate to the caller.
 * Inbox reads pass explicit positions and never touch the agent's stored cursor.
 */
using System.Globalization;
using SimNest.Core.Config;
using SimNest.Core.Logging;
using SimNest.Core.Providers;

namespace SimNest.Core.Agent
{
    public sealed class SelfCheckResult
    {
        /// <summary>
        /// 0 when the check passed, 1 when provider init failed, 2 when the config is invalid.
        /// </summary>
        public int ExitCode { get; set; }
        public IReadOnlyList<Ports.PortSnapshot> Ports { get; set; } = Array.Empty<Ports.PortSnapshot>();
        public int PortCount { get; set; }
        public int SmsCount { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// `self-check` 子命令。
    /// </summary>
    public static class SelfCheck
    {
        public static async Task<SelfCheckResult> RunAsync(AppConfig config, IModemProvider provider, TextWriter output, CancellationToken ct)
        {
            var result = new SelfCheckResult();

            // Validation happens before any provider call, so an invalid config returns without
            // calling any provider method.
            var errors = config.Validate();
            if (errors.Count > 0)
            {
                foreach (var error in errors) output.WriteLine("配置错误 / config error: " + error);
                result.ExitCode = 2;
                result.Error = string.Join("; ", errors);
                return result;
            }

            output.WriteLine("SimNest 自检 / self-check —— provider=" + provider.Name + " version=" + ClientAgent.Version);
            output.WriteLine("配置 / config: " + config.Path());

            try
            {
                await provider.InitAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Same message format as the poller's failure events: the code is prefixed for
                // ProviderException.
                var msg = e is ProviderException pe ? pe.Code + ": " + pe.Message : e.Message;
                output.WriteLine("自检失败 / self-check failed: " + msg);
                result.ExitCode = 1;
                result.Error = msg;
                return result;
            }

            // Not wrapped in try, so an exception here reaches the caller instead of producing
            // exit code 1.
            var ports = await provider.ListPortsAsync(ct).ConfigureAwait(false);
            result.Ports = ports;
            result.PortCount = ports.Count;

            output.WriteLine();
            output.WriteLine("端口 / ports (" + ports.Count.ToString(CultureInfo.InvariantCulture) + ")");
            output.WriteLine("COM        STATUS    SIGNAL  SLOT  MSISDN           ICCID");
            foreach (var port in ports)
            {
                // The MSISDN is masked through LogRedactor before it is printed, while the ICCID
                // is printed in full; missing signal or slot shows as "-".
                output.WriteLine(
                    Pad(port.Com, 10) + " " +
                    Pad(port.StateText, 9) + " " +
                    Pad(port.Signal?.ToString(CultureInfo.InvariantCulture) ?? "-", 7) + " " +
                    Pad(port.Slot?.ToString(CultureInfo.InvariantCulture) ?? "-", 5) + " " +
                    Pad(LogRedactor.MaskMsisdn(port.Msisdn ?? string.Empty), 16) + " " +
                    (port.Iccid ?? "-"));
            }

            // 读一下最近的短信,只看得到、不改游标 —— 自检不该有任何副作用。
            var head = await provider.ReadInboxAsync(null, ct).ConfigureAwait(false);
            // Example: a head cursor of 57 gives since 47, and a cursor of 4 gives 0 because Max
            // keeps it from going negative. How many items come back depends on the provider's
            // paging.
            var since = Math.Max(0, head.Cursor - 10);
            var recent = await provider.ReadInboxAsync(since, ct).ConfigureAwait(false);
            // Counts only the items in this second page, not everything after since.
            result.SmsCount = recent.Items.Count;

            output.WriteLine();
            output.WriteLine("最近短信 / recent sms (" + recent.Items.Count.ToString(CultureInfo.InvariantCulture) + "),游标 cursor=" + head.Cursor.ToString(CultureInfo.InvariantCulture));
            foreach (var sms in recent.Items)
            {
                // Only the body length is printed, never the text itself.
                output.WriteLine(
                    sms.ReceivedAt + "  " +
                    Pad(sms.Com, 8) + " " +
                    Pad(LogRedactor.MaskMsisdn(sms.Msisdn ?? string.Empty), 16) + " " +
                    "from=" + Pad(sms.Sender ?? "-", 12) + " " +
                    (sms.Body?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " chars" +
                    "  ref=" + sms.Ref);
            }

            // No ports still passes with exit code 0; only a hint naming the configured port
            // filter is printed.
            if (ports.Count == 0)
            {
                output.WriteLine();
                output.WriteLine("没有发现任何串口 / no serial port matched —— 这在开发机上是正常的;真机上请检查驱动与 serial_at.port_filter(" + string.Join(",", config.SerialAt.PortFilter) + ")");
            }

            output.WriteLine();
            output.WriteLine("自检通过 / self-check OK");
            result.ExitCode = 0;
            return result;
        }

        /// <summary>
        /// A value at or over the width is returned unchanged, so long values shift later columns
        /// instead of being cut.
        /// </summary>
        private static string Pad(string value, int width) => (value ?? string.Empty).Length >= width ? value ?? string.Empty : (value ?? string.Empty).PadRight(width);

        /// <summary>
        /// An empty DataDir prints a default label instead of a path.
        /// </summary>
        private static string Path(this AppConfig config)
            => string.IsNullOrEmpty(config.DataDir) ? "(默认 / default)" : System.IO.Path.Combine(config.DataDir, "config.json");
    }
}
