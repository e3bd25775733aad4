/*
 * Defines the JSON wire format between the agent and the hub. It has payload classes for ports and
 * received texts, the agent-to-hub messages that wrap them, and the result bodies carried inside a
 * command result. Every message goes through Serialize with the shared Json options, so key names
 * come only from the JsonPropertyName attributes and null-valued properties are left out. Port and
 * SMS data enter through the From converters, which turn PortSnapshot and SmsMessage into the DTOs
 * carried by PortsMessage, SmsInMessage and the scan and ports results. Each message class carries
 * a fixed "t" tag naming its kind.
 */
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimNest.Core.Ports;
using SimNest.Core.Providers;

namespace SimNest.Core.Hub
{
    /// <summary>通信协议:设备端与 Hub 之间的有线格式都在这里。</summary>
    public static class Protocol
    {
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // 中文短信不转义 / keep CJK readable
        };

        /// <summary>
        /// Single entry point for outbound messages, so every message shares the same options.
        /// Members declared as object, such as CmdResultMessage.Result, are still written with
        /// their runtime type's keys.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value, Json);
        }

        // ------------------------------------------------------------------
        // 值类型 / payload types (PortDto / SmsDto)
        // ------------------------------------------------------------------

        /// <summary>槽位快照 / port snapshot with the wire's snake_case keys.</summary>
        public sealed class PortDto
        {
            /// <summary>
            /// Com is not nullable and defaults to an empty string, so the com key is always
            /// present. The nullable fields below drop out when unknown.
            /// </summary>
            [JsonPropertyName("com")]
            public string Com { get; set; } = string.Empty;

            [JsonPropertyName("index")]
            public int? Index { get; set; }

            /// <summary>
            /// Starts as "offline", so a DTO built without From reports the port as offline.
            /// </summary>
            [JsonPropertyName("status")]
            public string Status { get; set; } = "offline";

            [JsonPropertyName("signal")]
            public int? Signal { get; set; }

            [JsonPropertyName("iccid")]
            public string? Iccid { get; set; }

            [JsonPropertyName("imsi")]
            public string? Imsi { get; set; }

            /// <summary>本机号码 / own number. null 时省略。</summary>
            [JsonPropertyName("msisdn")]
            public string? Msisdn { get; set; }

            [JsonPropertyName("imei")]
            public string? Imei { get; set; }

            [JsonPropertyName("carrier")]
            public string? Carrier { get; set; }

            [JsonPropertyName("country")]
            public string? Country { get; set; }

            /// <summary>SIM 箱当前槽位 / current SIM-box slot.</summary>
            [JsonPropertyName("slot")]
            public int? Slot { get; set; }

            /// <summary>模块型号 / module model.</summary>
            [JsonPropertyName("module_model")]
            public string? ModuleModel { get; set; }

            /// <summary>可读状态文本 / readable state text.</summary>
            [JsonPropertyName("state_text")]
            public string? StateText { get; set; }

            /// <summary>是否允许接码 / whether the port is enabled.</summary>
            [JsonPropertyName("enabled")]
            public bool Enabled { get; set; }

            /// <summary>
            /// Kept as a string, so the text reaches the hub exactly as the snapshot holds it, with
            /// no date parsing or reformatting here.
            /// </summary>
            [JsonPropertyName("last_sms_at")]
            public string? LastSmsAt { get; set; }

            /// <summary>
            /// The counters and Enabled are not nullable, so they are always written, even as 0 or
            /// false.
            /// </summary>
            [JsonPropertyName("sms_in_count")]
            public int SmsInCount { get; set; }

            [JsonPropertyName("sms_out_count")]
            public int SmsOutCount { get; set; }

            /// <summary>
            /// Copies every snapshot field one-to-one with no conversion; a null field on the
            /// snapshot becomes an omitted key on the wire.
            /// </summary>
            public static PortDto From(PortSnapshot port)
            {
                return new PortDto
                {
                    Com = port.Com,
                    Index = port.Index,
                    Status = port.Status,
                    Signal = port.Signal,
                    Iccid = port.Iccid,
                    Imsi = port.Imsi,
                    Msisdn = port.Msisdn,
                    Imei = port.Imei,
                    Carrier = port.Carrier,
                    Country = port.Country,
                    Slot = port.Slot,
                    ModuleModel = port.ModuleModel,
                    StateText = port.StateText,
                    Enabled = port.Enabled,
                    LastSmsAt = port.LastSmsAt,
                    SmsInCount = port.SmsInCount,
                    SmsOutCount = port.SmsOutCount,
                };
            }

            public static List<PortDto> From(IReadOnlyList<PortSnapshot> ports)
            {
                // Capacity is preset from Count so the list never regrows. Order follows the
                // input, an empty input gives an empty list, and a null input throws when Count is
                // read.
                var items = new List<PortDto>(ports.Count);
                foreach (var port in ports)
                {
                    items.Add(From(port));
                }
                return items;
            }
        }

        /// <summary>SMS metadata sent to the Hub.</summary>
        public sealed class SmsDto
        {
            [JsonPropertyName("com")]
            public string? Com { get; set; }

            [JsonPropertyName("iccid")]
            public string? Iccid { get; set; }

            [JsonPropertyName("imsi")]
            public string? Imsi { get; set; }

            [JsonPropertyName("msisdn")]
            public string? Msisdn { get; set; }

            [JsonPropertyName("sender")]
            public string? Sender { get; set; }

            [JsonPropertyName("body")]
            public string Body { get; set; } = string.Empty;

            [JsonPropertyName("received_at")]
            public string ReceivedAt { get; set; } = string.Empty;

            [JsonPropertyName("ref")]
            public string Ref { get; set; } = string.Empty;

            [JsonPropertyName("pdu")]
            public string? Pdu { get; set; }

            public static SmsDto From(SmsMessage sms)
            {
                // An empty Com becomes null so the com key is omitted rather than sent as "": Com
                // "" yields no com key, while "COM5" is kept. A null Body becomes "" so body is
                // always present.
                return new SmsDto
                {
                    Com = string.IsNullOrEmpty(sms.Com) ? null : sms.Com,
                    Iccid = sms.Iccid,
                    Imsi = sms.Imsi,
                    Msisdn = sms.Msisdn,
                    Sender = sms.Sender,
                    Body = sms.Body ?? string.Empty,
                    ReceivedAt = sms.ReceivedAt,
                    Pdu = sms.Pdu,
                    Ref = sms.Ref,
                };
            }
        }

        // ------------------------------------------------------------------
        // Agent → Hub 上行消息类型(device → hub messages)
        // ------------------------------------------------------------------

        /// <summary>{t:"hello",device,token,version,provider,caps[]} — 连上来的第一条消息 / the first message sent on connect.</summary>
        public sealed class HelloMessage
        {
            /// <summary>
            /// Read-only expression property: the serializer writes the constant tag on every
            /// message. Since there is no setter, the value is never filled in when reading JSON.
            /// </summary>
            [JsonPropertyName("t")]
            public string T => "hello";

            [JsonPropertyName("device")]
            public string Device { get; set; } = string.Empty;

            [JsonPropertyName("token")]
            public string Token { get; set; } = string.Empty;

            [JsonPropertyName("version")]
            public string Version { get; set; } = string.Empty;

            [JsonPropertyName("provider")]
            public string Provider { get; set; } = string.Empty;

            /// <summary>
            /// Defaults to an empty array, so caps is written as [] rather than omitted when no
            /// capabilities are set.
            /// </summary>
            [JsonPropertyName("caps")]
            public IReadOnlyList<string> Caps { get; set; } = new string[0];
        }

        /// <summary>{t:"ports",items:[...]}</summary>
        public sealed class PortsMessage
        {
            [JsonPropertyName("t")]
            public string T => "ports";

            [JsonPropertyName("items")]
            public IReadOnlyList<PortDto> Items { get; set; } = new PortDto[0];
        }

        /// <summary>{t:"sms_in",items:[...]}</summary>
        public sealed class SmsInMessage
        {
            [JsonPropertyName("t")]
            public string T => "sms_in";

            [JsonPropertyName("items")]
            public IReadOnlyList<SmsDto> Items { get; set; } = new SmsDto[0];
        }

        /// <summary>{t:"event",com?,level,type,message}</summary>
        public sealed class EventMessage
        {
            [JsonPropertyName("t")]
            public string T => "event";

            [JsonPropertyName("com")]
            public string? Com { get; set; }

            [JsonPropertyName("level")]
            public string Level { get; set; } = "info";

            [JsonPropertyName("type")]
            public string Type { get; set; } = "agent_event";

            [JsonPropertyName("message")]
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>{t:"ping"} — 心跳 / heartbeat.</summary>
        public sealed class PingMessage
        {
            /// <summary>
            /// Unlike the other message classes, this tag has a setter, so it can be reassigned and
            /// can be filled in when JSON is read.
            /// </summary>
            [JsonPropertyName("t")]
            public string T { get; set; } = "ping";
        }

        // ------------------------------------------------------------------
        // 命令结果类型(command result payloads)
        // ------------------------------------------------------------------

        /// <summary>{t:"cmd_result",cmd_id,ok,result?,error?}</summary>
        public sealed class CmdResultMessage
        {
            [JsonPropertyName("t")]
            public string T => "cmd_result";

            /// <summary>
            /// Declared long, so ids beyond the int range are kept intact.
            /// </summary>
            [JsonPropertyName("cmd_id")]
            public long CmdId { get; set; }

            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            /// <summary>
            /// Declared as object, so System.Text.Json writes the runtime type's properties; a
            /// SendSmsResultDto placed here appears with its own ref, com and segments keys.
            /// Whichever of result and error is null is left out by the shared options.
            /// </summary>
            [JsonPropertyName("result")]
            public object? Result { get; set; }

            [JsonPropertyName("error")]
            public string? Error { get; set; }
        }

        /// <summary>result of a `send_sms` command.</summary>
        public sealed class SendSmsResultDto
        {
            [JsonPropertyName("ref")]
            public string? Ref { get; set; }

            [JsonPropertyName("com")]
            public string Com { get; set; } = string.Empty;

            [JsonPropertyName("provider_ref")]
            public string? ProviderRef { get; set; }

            [JsonPropertyName("segments")]
            public int Segments { get; set; }

            /// <summary>
            /// If the sender leaves these unset, the hub receives "gsm7" and "OK".
            /// </summary>
            [JsonPropertyName("encoding")]
            public string Encoding { get; set; } = "gsm7";

            [JsonPropertyName("message")]
            public string Message { get; set; } = "OK";
        }

        /// <summary>result of a `ussd` command.</summary>
        public sealed class UssdResultDto
        {
            [JsonPropertyName("com")]
            public string Com { get; set; } = string.Empty;

            [JsonPropertyName("code")]
            public string Code { get; set; } = string.Empty;

            [JsonPropertyName("text")]
            public string Text { get; set; } = string.Empty;

            /// <summary>
            /// Nullable, so status and dcs disappear from the result when they are not set.
            /// </summary>
            [JsonPropertyName("status")]
            public int? Status { get; set; }

            [JsonPropertyName("dcs")]
            public int? Dcs { get; set; }
        }

        /// <summary>result of a `reboot_port` / `restart_port` command.</summary>
        public sealed class RebootResultDto
        {
            [JsonPropertyName("com")]
            public string Com { get; set; } = string.Empty;

            [JsonPropertyName("message")]
            public string Message { get; set; } = string.Empty;

            /// <summary>
            /// Not nullable, so reopen_in_ms is always written, as 0 when unset.
            /// </summary>
            [JsonPropertyName("reopen_in_ms")]
            public int ReopenInMs { get; set; }

            [JsonPropertyName("state")]
            public string State { get; set; } = string.Empty;
        }

        /// <summary>result of a `switch_sim` / `switch_by_phone` command.</summary>
        public sealed class SwitchResultDto
        {
            [JsonPropertyName("com")]
            public string? Com { get; set; }

            /// <summary>
            /// Slot and Channel are not nullable and are always written; com, iccid and msisdn drop
            /// out when null.
            /// </summary>
            [JsonPropertyName("slot")]
            public int Slot { get; set; }

            [JsonPropertyName("channel")]
            public int Channel { get; set; }

            [JsonPropertyName("iccid")]
            public string? Iccid { get; set; }

            [JsonPropertyName("msisdn")]
            public string? Msisdn { get; set; }
        }

        /// <summary>result of a `scan` command.</summary>
        public sealed class ScanResultDto
        {
            /// <summary>
            /// A plain count set separately from the items list; nothing here derives one from the
            /// other.
            /// </summary>
            [JsonPropertyName("ports")]
            public int Ports { get; set; }

            [JsonPropertyName("added")]
            public IReadOnlyList<string> Added { get; set; } = new string[0];

            [JsonPropertyName("removed")]
            public IReadOnlyList<string> Removed { get; set; } = new string[0];

            [JsonPropertyName("items")]
            public IReadOnlyList<PortDto> Items { get; set; } = new PortDto[0];
        }

        /// <summary>result of a `get_ports` command.</summary>
        public sealed class PortsResultDto
        {
            [JsonPropertyName("items")]
            public IReadOnlyList<PortDto> Items { get; set; } = new PortDto[0];
        }

        /// <summary>one-port block of a `read_number` command: <c>{com,msisdn?,source?,slot?,error?}</c>.</summary>
        public sealed class NumberResultDto
        {
            [JsonPropertyName("com")]
            public string Com { get; set; } = string.Empty;

            [JsonPropertyName("msisdn")]
            public string? Msisdn { get; set; }

            [JsonPropertyName("source")]
            public string? Source { get; set; }

            [JsonPropertyName("slot")]
            public int? Slot { get; set; }

            [JsonPropertyName("error")]
            public string? Error { get; set; }
        }

        /// <summary>result of a `read_number` command.</summary>
        public sealed class NumbersResultDto
        {
            /// <summary>
            /// An empty list serializes as [], never as an omitted key.
            /// </summary>
            [JsonPropertyName("items")]
            public IReadOnlyList<NumberResultDto> Items { get; set; } = new NumberResultDto[0];
        }

        /// <summary>result of a `set_port_enabled` command.</summary>
        public sealed class PortEnabledResultDto
        {
            [JsonPropertyName("com")]
            public string Com { get; set; } = string.Empty;

            [JsonPropertyName("status")]
            public string Status { get; set; } = string.Empty;

            [JsonPropertyName("enabled")]
            public bool Enabled { get; set; }

            /// <summary>
            /// Nullable, so state_text is omitted when no text is set, while status and enabled are
            /// always present.
            /// </summary>
            [JsonPropertyName("state_text")]
            public string? StateText { get; set; }
        }
    }
}
