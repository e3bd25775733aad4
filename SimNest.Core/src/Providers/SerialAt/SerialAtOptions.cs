/*
 * Holds the settings for the serial AT provider: which ports discovery keeps, the baud rate, and a
 * set of timeouts, intervals, retry counts and sizes. Discovery reads PortFilter, ExcludePorts and
 * MaxPorts.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SimNest.Core.Providers.SerialAt;

public sealed class SerialAtOptions
{
    public IReadOnlyList<string> PortFilter { get; set; } = new[] { "CH34", "USB", "wch" };
    public IReadOnlyList<string> ExcludePorts { get; set; } = new[] { "COM33", "COM256" };
    public int BaudRate { get; set; } = 115200;
    public int CmdTimeoutMs { get; set; } = 10_000;
    public int PollMs { get; set; } = 5000;
    public int CycleMs { get; set; } = 1000;
    public int SimRecheckMs { get; set; } = 15_000;
    public int IdentityRecheckMs { get; set; } = 60_000;
    public int RegAttempts { get; set; } = 10;
    public int CsqIntervalMs { get; set; } = 30_000;
    public int ErrorBackoffMinMs { get; set; } = 3000;
    public int ErrorBackoffMaxMs { get; set; } = 60_000;
    public int RebootWaitMs { get; set; } = 3000;
    public int InboxRingSize { get; set; } = 5000;
    /// <summary>
    /// Discovery replaces zero or a negative value with 128.
    /// </summary>
    public int MaxPorts { get; set; } = 128;
    public int PartialTimeoutMs { get; set; } = 60_000;
    public int UssdTimeoutMs { get; set; } = 30_000;
    public int ReadyTimeoutMs { get; set; } = 120_000;
    public int MutualTimeoutMs { get; set; } = 60_000;

    /// <summary>
    /// MemberwiseClone is shallow, so a clone shares the same PortFilter and ExcludePorts list
    /// instances with the original.
    /// </summary>
    public SerialAtOptions Clone() => (SerialAtOptions)MemberwiseClone();

    /// <summary>
    /// Summarizes only the filters, exclusions, baud rate, poll interval and cap, formatted with
    /// the invariant culture so the output does not change with locale.
    /// </summary>
    public string Describe()
        => string.Format(CultureInfo.InvariantCulture,
            "filter=[{0}] exclude=[{1}] baud={2} poll={3}ms max={4}",
            string.Join(",", PortFilter), string.Join(",", ExcludePorts), BaudRate, PollMs, MaxPorts);
}
