/*
 * The values that pass through IModemProvider: one received SMS, a device event, a SIM change,
 * a page of the inbox, and the results of send, USSD, reboot, scan, switch and number reads.
 */
using SimNest.Core.Ports;

namespace SimNest.Core.Providers
{
    /// <summary>
    /// 一条入站短信。AgentState 把它原样存进 state.json,所以属性都是普通的 get/set。
    /// One received SMS; AgentState keeps it in state.json as it is.
    /// </summary>
    public sealed class SmsMessage
    {
        /// <summary>去重和 ack 用的稳定引用 / stable reference used for dedup and ack.</summary>
        public string Ref { get; set; } = string.Empty;
        public string Com { get; set; } = string.Empty;
        public string? Iccid { get; set; }
        public string? Imsi { get; set; }
        public string? Msisdn { get; set; }
        public string? Sender { get; set; }
        public string? Body { get; set; }

        /// <summary>ISO 8601 文本 / ISO 8601 text.</summary>
        public string ReceivedAt { get; set; } = string.Empty;
        public string? Pdu { get; set; }

        /// <summary>本地收件序号,游标按它前进 / local inbox sequence the cursor advances by.</summary>
        public long Seq { get; set; }

        /// <summary>长短信的总段数 / parts of a concatenated message.</summary>
        public int Segments { get; set; } = 1;

        /// <summary>凑不齐时单独送出的那一段 / the part number when sent on its own.</summary>
        public int Segment { get; set; }

        /// <summary>没凑齐就超时送出 / delivered incomplete after the partial timeout.</summary>
        public bool Partial { get; set; }

        public SmsMessage Clone() => (SmsMessage)MemberwiseClone();
    }

    /// <summary>设备侧事件 / a device-side event.</summary>
    public sealed class AgentEvent
    {
        public string Level { get; set; } = "info";
        public string Type { get; set; } = "agent_event";
        public string? Com { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>某个口的 SIM 换了 / the SIM in a port changed.</summary>
    public sealed class SimChangedInfo
    {
        public string Com { get; set; } = string.Empty;
        public string? Iccid { get; set; }
        public string? Previous { get; set; }
    }

    /// <summary>一页入站短信和读到的游标 / one page of the inbox and the cursor it reached.</summary>
    public sealed class InboxPage
    {
        public InboxPage(IReadOnlyList<SmsMessage> items, long cursor)
        {
            Items = items;
            Cursor = cursor;
        }

        public IReadOnlyList<SmsMessage> Items { get; }
        public long Cursor { get; }
    }

    public sealed class SendResult
    {
        public string Com { get; set; } = string.Empty;
        public string? ProviderRef { get; set; }
        public int Segments { get; set; }
        public string Encoding { get; set; } = "gsm7";
        public string Message { get; set; } = "OK";
    }

    public sealed class UssdResult
    {
        public string Com { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public int? Status { get; set; }
        public string Text { get; set; } = string.Empty;
        public int? Dcs { get; set; }
        public string? Raw { get; set; }
    }

    public sealed class RebootResult
    {
        public string Com { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public int ReopenInMs { get; set; }
    }

    public sealed class ScanResult
    {
        public int Ports { get; set; }
        public IReadOnlyList<string> Added { get; set; } = new string[0];
        public IReadOnlyList<string> Removed { get; set; } = new string[0];
        public IReadOnlyList<PortSnapshot> Items { get; set; } = new PortSnapshot[0];
    }

    public sealed class SwitchResult
    {
        public string Com { get; set; } = string.Empty;
        public int Slot { get; set; }
        public int Channel { get; set; }
        public string? Iccid { get; set; }
        public string? Msisdn { get; set; }
    }

    public sealed class NumberReadResult
    {
        public string Com { get; set; } = string.Empty;
        public string? Msisdn { get; set; }

        /// <summary>"cnum" 或 "mutual_sms" / where the number came from.</summary>
        public string? Source { get; set; }
        public int? Slot { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>provider 层的失败,带一个稳定的代码 / a provider failure with a stable code.</summary>
    public class ProviderException : Exception
    {
        public ProviderException(string code, string message)
            : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }

    /// <summary>
    /// 这个 provider 不支持这个调用;消息里带着代码、provider 和调用名。
    /// The provider does not offer this call; the message carries the code, the provider and the call.
    /// </summary>
    public sealed class NotSupportedByProviderException : ProviderException
    {
        public NotSupportedByProviderException(string provider, string call)
            : base("NOT_SUPPORTED", $"NOT_SUPPORTED: {provider} 不支持 {call} / not supported")
        {
        }
    }
}
