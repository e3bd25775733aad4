/*
 * The common base of the providers: the four events with their raise helpers, the calls every
 * provider must give, and NOT_SUPPORTED for the calls a provider leaves out.
 */
using SimNest.Core.Ports;

namespace SimNest.Core.Providers
{
    /// <summary>
    /// C# events can only be invoked by their declaring class, so derived providers raise them
    /// through the protected Raise helpers below. Each optional call throws NOT_SUPPORTED, with the
    /// call name in the message, until a provider overrides it.
    /// </summary>
    public abstract class ProviderBase : IModemProvider
    {
        public abstract string Name { get; }

        public abstract IReadOnlyList<string> Caps { get; }

        public event EventHandler<PortSnapshot>? PortChanged;

        public event EventHandler<SmsMessage>? SmsReceived;

        public event EventHandler<AgentEvent>? EventRaised;

        public event EventHandler<SimChangedInfo>? SimChanged;

        public abstract Task InitAsync(CancellationToken ct);

        /// <summary>
        /// Providers with nothing to release can keep this completed task.
        /// </summary>
        public virtual Task CloseAsync() => Task.CompletedTask;

        public abstract Task<IReadOnlyList<PortSnapshot>> ListPortsAsync(CancellationToken ct);

        public abstract Task<InboxPage> ReadInboxAsync(long? since, CancellationToken ct);

        public abstract Task<SendResult> SendSmsAsync(string com, string to, string body, CancellationToken ct);

        /// <summary>
        /// These defaults are not async, so the exception is thrown at the call itself rather than
        /// stored in a returned Task.
        /// </summary>
        public virtual Task<UssdResult> UssdAsync(string com, string code, CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "ussd");

        public virtual Task<RebootResult> RebootPortAsync(string com, CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "reboot_port");

        public virtual Task<ScanResult> ScanAsync(CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "scan");

        public virtual Task<SwitchResult> SwitchSimAsync(string com, int slot, CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "switch_sim");

        public virtual Task<SwitchResult> SwitchByPhoneAsync(string msisdn, CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "switch_by_phone");

        public virtual Task<IReadOnlyList<NumberReadResult>> ReadNumberAsync(IReadOnlyList<string> coms, CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "read_number");

        public virtual Task<PortSnapshot> SetPortEnabledAsync(string com, bool enabled, CancellationToken ct) =>
            throw new NotSupportedByProviderException(Name, "set_port_enabled");

        /// <summary>
        /// The null-conditional invoke lets these helpers run with no subscribers; handlers run
        /// synchronously on the raising thread.
        /// </summary>
        protected void RaisePortChanged(PortSnapshot snapshot) => PortChanged?.Invoke(this, snapshot);

        protected void RaiseSms(SmsMessage sms) => SmsReceived?.Invoke(this, sms);

        protected void RaiseEvent(AgentEvent value) => EventRaised?.Invoke(this, value);

        protected void RaiseSimChanged(SimChangedInfo info) => SimChanged?.Invoke(this, info);

        /// <summary>
        /// Dispose does not call CloseAsync; it only runs Dispose(true) and suppresses
        /// finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty in the base; providers holding resources override this to release them when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
