/*
 * Holds the poller's two intervals in milliseconds: a 5 s poll and a 60 s full snapshot.
 */
namespace SimNest.Core.Agent;

/// <summary>
/// Intervals for the <see cref="Poller"/>: the periodic poll and the full ports snapshot.
/// </summary>
public sealed class PollerOptions
{
    public int PollMs { get; set; } = 5000;

    public int PortsFullIntervalMs { get; set; } = 60000;
}
