/*
 * Lets a caller wait for a named port to become ready, up to a timeout in milliseconds, and get
 * its snapshot.
 */
using SimNest.Core.Ports;

namespace SimNest.Core.Providers
{
    public interface IPortWaitable
    {
        Task<PortSnapshot> WaitReadyAsync(string com, int timeoutMs);
    }
}
