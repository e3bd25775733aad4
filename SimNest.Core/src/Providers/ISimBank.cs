/*
 * A SIM bank with a number of channels and slots per channel. It is opened before use, raises
 * device events, reports its positions as an integer map, and can switch, advance or reset slots.
 */
namespace SimNest.Core.Providers
{
    public interface ISimBank : IDisposable
    {
        string Name { get; }

        string Port { get; }

        bool Detected { get; }

        int Channels { get; }

        int SlotsPerChannel { get; }

        event EventHandler<AgentEvent>? EventRaised;

        Task<SimBankOpenResult> OpenAsync(CancellationToken ct);

        Task CloseAsync();

        Task<IReadOnlyDictionary<int, int>> ReadPositionsAsync(CancellationToken ct);

        /// <summary>
        /// The channel is nullable, so a call may leave it out; the slot is always required.
        /// </summary>
        Task<SimBankSwitchResult> SwitchAsync(int? channel, int slot, CancellationToken ct);

        Task<SimBankSwitchResult> NextAsync(int? channel, CancellationToken ct);

        Task<SimBankSwitchResult> ResetAsync(int? channel, CancellationToken ct);
    }
}
