/*
 * The contract between higher layers and the modem hardware: a name and the capabilities found
 * this session, events that push port, SMS, device and SIM changes, and async calls for polling,
 * sending, USSD, rebooting, scanning, switching slots and enabling ports. The poller calls only
 * ListPortsAsync and ReadInboxAsync each tick and advances its stored cursor from the returned
 * page. The self-check calls InitAsync first and then reads the inbox twice with explicit
 * positions, so it leaves no cursor changed.
 */
using SimNest.Core.Ports;

namespace SimNest.Core.Providers
{
    /// <summary>
    /// 上层只认这一层,在这上面工作的代码看不见 AT、串口或任何具体设备。
    /// </summary>
    public interface IModemProvider : IDisposable
    {
        /// <summary>"serial_at" 或 "dangdangmao_api"。</summary>
        string Name { get; }

        /// <summary>这次会话实际探到的能力。</summary>
        IReadOnlyList<string> Caps { get; }

        /// <summary>某个口的状态变了。</summary>
        event EventHandler<PortSnapshot>? PortChanged;

        /// <summary>短信入站。一条新消息送出一次。</summary>
        event EventHandler<SmsMessage>? SmsReceived;

        /// <summary>设备侧发生事件,例如 SIM 被拔出。</summary>
        event EventHandler<AgentEvent>? EventRaised;

        /// <summary>某个口上的 SIM 卡插入或拔出。</summary>
        event EventHandler<SimChangedInfo>? SimChanged;

        /// <summary>
        /// The self-check treats any exception from this call as a failed check with exit code 1.
        /// </summary>
        Task InitAsync(CancellationToken ct);

        /// <summary>关掉所有端口。</summary>
        Task CloseAsync();

        /// <summary>当前快照:各口状态、信号、卡、运营商、号码。</summary>
        Task<IReadOnlyList<PortSnapshot>> ListPortsAsync(CancellationToken ct);

        /// <summary>
        /// 从 <paramref name="since"/> 之后读入站短信。
        /// </summary>
        Task<InboxPage> ReadInboxAsync(long? since, CancellationToken ct);

        /// <summary>
        /// 发送一条短信。
        /// </summary>
        Task<SendResult> SendSmsAsync(string com, string to, string body, CancellationToken ct);

        /// <summary>运营商 USSD。一次交换。</summary>
        Task<UssdResult> UssdAsync(string com, string code, CancellationToken ct);

        /// <summary>重启某一路通道。对设备是有影响的操作,上层决定什么时候调。</summary>
        Task<RebootResult> RebootPortAsync(string com, CancellationToken ct);

        /// <summary>重新枚举、重新探测。</summary>
        Task<ScanResult> ScanAsync(CancellationToken ct);

        /// <summary>
        /// 切换某一路的 SIM 卡槽。
        /// </summary>
        Task<SwitchResult> SwitchSimAsync(string com, int slot, CancellationToken ct);

        /// <summary>
        /// 按手机号切到对应的卡。
        /// </summary>
        Task<SwitchResult> SwitchByPhoneAsync(string msisdn, CancellationToken ct);

        /// <summary>读一组口上正在插的电话卡的号码。</summary>
        Task<IReadOnlyList<NumberReadResult>> ReadNumberAsync(IReadOnlyList<string> coms, CancellationToken ct);

        /// <summary>
        /// 启用或禁用一个口。
        /// </summary>
        Task<PortSnapshot> SetPortEnabledAsync(string com, bool enabled, CancellationToken ct);
    }
}
