/*
 * Drives a vendor HTTP API as a provider. Every operation is a GET to BaseUrl/api.jsp with an act
 * name and query parameters, and CallAsync turns the JSON reply into a detached element or a
 * ProviderException. Port and inbox entries come from the reply's List array and are mapped field
 * by field through small text helpers, which turn missing or null fields into empty strings. The
 * inbox works on an SMS ID cursor: the first call with no cursor only reads StartID, and later
 * calls fetch from that ID and return the largest ID seen. A SIM switch is one API call with no
 * wait for the port to return.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Logging;
using SimNest.Core.Ports;

namespace SimNest.Core.Providers
{
    /// <summary>
    /// BaseUrl has its trailing slashes removed before /api.jsp is appended. HttpTimeoutMs is
    /// raised to at least 1000 ms when the provider is built.
    /// </summary>
    public sealed class DangdangmaoOptions
    {
        public string BaseUrl { get; set; } = string.Empty;

        public int HttpTimeoutMs { get; set; } = 10000;
    }

    public sealed class DangdangmaoApiProvider : ProviderBase
    {
        private readonly HttpClient _http;
        private readonly DangdangmaoOptions _options;
        private readonly ILogger? _log;
        /// <summary>
        /// True only when this provider created the HttpClient itself. A client passed in is left
        /// for the caller to dispose.
        /// </summary>
        private readonly bool _ownsHttp;
        private bool _disposed;

        public DangdangmaoApiProvider(DangdangmaoOptions options, HttpClient? http = null, ILogger? log = null)
        {
            _options = options;
            _ownsHttp = http == null;
            _http = http ?? new HttpClient();
            // The timeout is written to whichever client is used, including one passed in that has
            // sent no request yet; a client already in use refuses it and keeps its own. Values
            // below 1000 ms are raised, so 300 becomes 1000.
            try { _http.Timeout = System.TimeSpan.FromMilliseconds(System.Math.Max(1000, options.HttpTimeoutMs)); }
            catch (System.InvalidOperationException) { }
            _log = log;
        }

        public override string Name => "dangdangmao_api";

        /// <summary>
        /// A new array is returned on each read. Only SMS in and out and the two switching caps are
        /// advertised.
        /// </summary>
        public override IReadOnlyList<string> Caps => new[]
        {
            "sms_in",
            "sms_out",
            "switch_sim",
            "switch_by_phone"
        };

        /// <summary>
        /// Any HTTP, JSON or Code failure from the checkID call makes init throw. StartID is only
        /// logged here; the inbox cursor is taken on the first ReadInboxAsync.
        /// </summary>
        public override async Task InitAsync(CancellationToken ct)
        {
            var data = await CallAsync("checkID", null, ct).ConfigureAwait(false);
            _log?.Info($"dangdangmao_api: 接口就绪 / api ready: {_options.BaseUrl} StartID=" +
                (data.TryGetProperty("StartID", out var start) ? start.ToString() : "-"));
        }

        public override async Task<IReadOnlyList<PortSnapshot>> ListPortsAsync(CancellationToken ct)
        {
            var data = await CallAsync("getPortList", null, ct).ConfigureAwait(false);
            var result = new List<PortSnapshot>();
            foreach (var item in Items(data))
            {
                // Entries with no usable Port are dropped rather than failing the whole list.
                var com = ComName.Normalize(Text(item, "Port"));
                if (com.Length == 0)
                {
                    continue;
                }

                var state = Text(item, "State");
                // Status is 'online' when State contains an online hint, 'error' for any other
                // non-empty State, and 'offline' only when State is missing or empty. Slot prefers
                // the Index field and falls back to Slot, and is null when neither holds an
                // integer.
                result.Add(new PortSnapshot
                {
                    Com = com,
                    Index = ComName.Index(com),
                    Status = IsOnlineState(state) ? "online" : state.Length > 0 ? "error" : "offline",
                    Signal = ParseSignal(Text(item, "Signal")),
                    Iccid = NullIfEmpty(Text(item, "ICCID")),
                    Imsi = NullIfEmpty(Text(item, "IMSI")),
                    Msisdn = NullIfEmpty(Text(item, "Phone")),
                    Imei = NullIfEmpty(Text(item, "IMEI")),
                    Carrier = NormalizeCarrier(Text(item, "Operator")),
                    Country = NormalizeCountry(Text(item, "CountryID")),
                    Slot = (Num(Text(item, "Index")) ?? Num(Text(item, "Slot"))) is { } slot ? (int)slot : (int?)null,
                    ModuleModel = NullIfEmpty(Text(item, "Model")),
                    StateText = state.Length > 0 ? state : "unknown"
                });
            }

            return result;
        }

        public override async Task<InboxPage> ReadInboxAsync(long? since, CancellationToken ct)
        {
            if (since == null)
            {
                // 首次读取拿游标:已有的短信不会补推
                var status = await CallAsync("checkID", null, ct).ConfigureAwait(false);
                // A missing or non-numeric StartID gives cursor 0, so the next call sends
                // StartID=0.
                var current = Num(status.TryGetProperty("StartID", out var start) ? start.ToString() : null) ?? 0;
                _log?.Info("dangdangmao_api: inbox 游标初始化 / cursor initialized: " +
                    current.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return new InboxPage(System.Array.Empty<SmsMessage>(), current);
            }

            // Negative cursors are clamped to 0 before being sent.
            var data = await CallAsync("getSmsList", new Dictionary<string, string>
            {
                ["StartID"] = System.Math.Max(0, since.Value).ToString(System.Globalization.CultureInfo.InvariantCulture)
            }, ct).ConfigureAwait(false);

            var cursor = since.Value;
            var messages = new List<SmsMessage>();
            foreach (var item in Items(data))
            {
                // The ID is taken from ID, Id or id, and the first integer wins. Entries without
                // one are skipped and do not move the cursor.
                var smsID = Num(Text(item, "ID")) ?? Num(Text(item, "Id")) ?? Num(Text(item, "id"));
                if (smsID == null)
                {
                    continue;
                }

                // The cursor becomes the largest ID seen, not the last one. For example, since 10
                // with IDs 14 and 12 gives 14.
                if (smsID.Value > cursor)
                {
                    cursor = smsID.Value;
                }

                // Body prefers Message and falls back to Content. ReceivedAt falls back to the
                // current time when Time is missing or cannot be parsed.
                messages.Add(new SmsMessage
                {
                    Ref = "ddm:" + smsID.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Com = ComName.Normalize(Text(item, "Port")),
                    Iccid = NullIfEmpty(Text(item, "ICCID")),
                    Imsi = NullIfEmpty(Text(item, "IMSI")),
                    Msisdn = NullIfEmpty(Text(item, "Phone")),
                    Sender = NullIfEmpty(Text(item, "From")),
                    Body = Text(item, "Message").Length > 0 ? Text(item, "Message") : Text(item, "Content"),
                    ReceivedAt = ToIso(Text(item, "Time"))
                });
            }

            // 接口回的 StartID 更大时也推进游标,避免下轮重扫
            var reportedStart = Num(data.TryGetProperty("StartID", out var apiStart) ? apiStart.ToString() : null);
            if (reportedStart != null && reportedStart.Value > cursor)
            {
                cursor = reportedStart.Value;
            }

            // 新短信也报给界面 / new texts are also raised for the UI's SMS list.
            foreach (var sms in messages) RaiseSms(sms);

            // When nothing new arrived and StartID is not larger, the returned cursor equals
            // since.
            return new InboxPage(messages, cursor);
        }

        /// <summary>
        /// Port and recipient are required, while a null body is sent as empty. Segments is always
        /// reported as 1, whatever the body length. Message falls back to 'OK' when the reply has
        /// no Msg.
        /// </summary>
        public override async Task<SendResult> SendSmsAsync(string com, string to, string body, CancellationToken ct)
        {
            var port = ComName.Normalize(com);
            if (port.Length == 0)
            {
                throw new ProviderException("BAD_ARGS", "sendSms 需要 com / sendSms requires com");
            }

            if (string.IsNullOrWhiteSpace(to))
            {
                throw new ProviderException("BAD_ARGS", "sendSms 需要 to / sendSms requires to");
            }

            var data = await CallAsync("sendSms", new Dictionary<string, string>
            {
                ["Port"] = port,
                ["Receiver"] = to.Trim(),
                ["Sms"] = body ?? string.Empty
            }, ct).ConfigureAwait(false);

            // ID / SmsID / StartID 取第一个有值的
            return new SendResult
            {
                Com = port,
                ProviderRef = NullIfEmpty(Text(data, "ID")) ?? NullIfEmpty(Text(data, "SmsID")) ?? NullIfEmpty(Text(data, "StartID")),
                Segments = 1,
                Message = Text(data, "Msg").Length > 0 ? Text(data, "Msg") : "OK"
            };
        }

        /// <summary>
        /// Only the port is checked here. The slot goes to the API as given, and a Code of '1' is
        /// the only confirmation of the switch.
        /// </summary>
        public override async Task<SwitchResult> SwitchSimAsync(string com, int slot, CancellationToken ct)
        {
            var port = ComName.Normalize(com);
            if (port.Length == 0)
            {
                throw new ProviderException("BAD_ARGS", "switchSim 需要 com / switchSim requires com");
            }

            await CallAsync("setSimPoolByPort", new Dictionary<string, string>
            {
                ["Port"] = port,
                ["Index"] = slot.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }, ct).ConfigureAwait(false);

            // api 不回身份(iccid/msisdn 为空):身份留给后续 /ports 刷新——切卡后模块要重新注册才能读到号码
            return new SwitchResult { Com = port, Slot = slot };
        }

        /// <summary>
        /// The API chooses the port itself, and the reply is not read. The result therefore carries
        /// only the number, with an empty Com and Slot 0.
        /// </summary>
        public override async Task<SwitchResult> SwitchByPhoneAsync(string msisdn, CancellationToken ct)
        {
            var wanted = (msisdn ?? string.Empty).Trim();
            if (wanted.Length == 0)
            {
                throw new ProviderException("BAD_ARGS", "switchByPhone 需要 msisdn / switchByPhone requires msisdn");
            }

            await CallAsync("setSimPoolByPhone", new Dictionary<string, string>
            {
                ["Phone"] = wanted
            }, ct).ConfigureAwait(false);

            return new SwitchResult { Msisdn = wanted, Com = string.Empty, Slot = 0 };
        }

        // ===== HTTP =====

        private async Task<JsonElement> CallAsync(string act, IReadOnlyDictionary<string, string>? parameters, CancellationToken ct)
        {
            // Escapes the act and every parameter key and value. For example, act sendSms with
            // Port COM3 gives BaseUrl/api.jsp?act=sendSms&Port=COM3&… in dictionary order.
            var builder = new StringBuilder(_options.BaseUrl.TrimEnd('/'))
                .Append("/api.jsp?act=")
                .Append(System.Uri.EscapeDataString(act));
            foreach (var pair in parameters ?? new Dictionary<string, string>())
            {
                builder.Append('&')
                    .Append(System.Uri.EscapeDataString(pair.Key))
                    .Append('=')
                    .Append(System.Uri.EscapeDataString(pair.Value));
            }

            string text;
            try
            {
                using (var response = await _http.GetAsync(builder.ToString(), ct).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new ProviderException(
                            "PROVIDER_HTTP",
                            act + " HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }

                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (ProviderException)
            {
                throw;
            }
            catch (System.Exception exception)
            {
                throw new ProviderException(
                    "PROVIDER_UNREACHABLE",
                    $"{act} 请求失败 / request failed: {exception.Message}");
            }

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                // At most 200 characters of the reply go into the error message.
                var snippet = text.Length > 200 ? text.Substring(0, 200) : text;
                throw new ProviderException("PROVIDER_BAD_RESPONSE", $"{act} 返回的不是 JSON / non-JSON response: {snippet}");
            }

            using (document)
            {
                // Cloned so the returned element stays valid after the document is disposed at the
                // end of this block.
                var data = document.RootElement.Clone();
                // Code is compared as text, so numeric 1 and string "1" both pass. Any other
                // value, or a missing Code, raises PROVIDER_ERROR with Msg when present.
                var code = data.TryGetProperty("Code", out var codeValue) ? codeValue.ToString() : null;
                if (!string.Equals(code, "1", System.StringComparison.Ordinal))
                {
                    var msg = Text(data, "Msg");
                    throw new ProviderException(
                        "PROVIDER_ERROR",
                        msg.Length > 0 ? msg : $"{act} failed (Code={code ?? "null"})");
                }

                return data;
            }
        }

        /// data.List 是数组时逐项返回;不是数组或没有时不返回任何项。
        private static IEnumerable<JsonElement> Items(JsonElement data)
        {
            if (data.TryGetProperty("List", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Missing properties, non-object elements and JSON null all read as empty. Strings are
        /// taken without quotes, other kinds as their raw JSON text, and the result is trimmed, so
        /// 5 becomes "5".
        /// </summary>
        private static string Text(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty(name, out var value))
            {
                return string.Empty;
            }

            if (value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Undefined)
            {
                return string.Empty;
            }

            var text = value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.ToString();
            return text.Trim();
        }

        private static string? NullIfEmpty(string value)
        {
            return value.Length == 0 ? null : value;
        }

        /// <summary>
        /// Accepts a plain integer in the invariant culture, with an optional sign and surrounding
        /// whitespace. Anything else, including decimals, gives null.
        /// </summary>
        private static long? Num(string? value)
        {
            var text = (value ?? string.Empty).Trim();
            return long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)
                ? (long?)number
                : null;
        }

        private static readonly string[] OnlineHints = { "已连接", "在线", "online", "connected", "ready" };

        /// <summary>Negated states that contain an online hint.</summary>
        private static readonly string[] OfflineHints = { "disconnected", "not connected", "not ready", "不在线" };

        /// getPortList 的 State 多为中文,"已连接"等及英文镜像都算在线。
        public static bool IsOnlineState(string? state)
        {
            // Matching is a lowercase substring test, so 'READY' or 'online (4G)' counts as
            // online, unless a negated form such as 'disconnected' or 'not ready' is found first.
            // An empty state never does.
            var normalized = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Length == 0)
            {
                return false;
            }

            if (System.Array.Exists(OfflineHints, hint => normalized.IndexOf(hint, System.StringComparison.Ordinal) >= 0))
            {
                return false;
            }

            foreach (var hint in OnlineHints)
            {
                if (normalized.IndexOf(hint.ToLowerInvariant(), System.StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// 纯数字原样返回;A/B 格式取 B,超出 0~31 为 null;其余为 null。
        public static int? ParseSignal(string? value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }

            if (Digits.IsMatch(text))
            {
                return int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Only the part after the first slash is read. For example, '18/25' gives 25 and
            // '18/40' gives null, while '25dBm' or '-5' gives null.
            var parts = text.Split('/');
            if (parts.Length >= 2 && Digits.IsMatch(parts[1].Trim()))
            {
                var number = int.Parse(parts[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                return number >= 0 && number <= 31 ? (int?)number : null;
            }

            return null;
        }

        /// <summary>
        /// Anchored at both ends, so any sign, space or letter makes the match fail.
        /// </summary>
        private static readonly Regex Digits = new Regex(@"^\d+$", RegexOptions.CultureInvariant);

        /// 运营商代码:phl-smart→Smart,其余保留厂商原文本
        public static string? NormalizeCarrier(string? value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }

            // The comparison ignores case, so 'PHL-SMART' maps too.
            return string.Equals(text, "phl-smart", System.StringComparison.OrdinalIgnoreCase)
                ? "Smart"
                : text;
        }

        /// CountryID:phl→PH,其余保留厂商原文本
        public static string? NormalizeCountry(string? value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }

            return string.Equals(text, "phl", System.StringComparison.OrdinalIgnoreCase)
                ? "PH"
                : text;
        }

        /// 平台时间 yyyy-MM-dd HH:mm:ss 转 UTC ISO;解析失败用当前时间
        private static string ToIso(string value)
        {
            var text = (value ?? string.Empty).Trim();
            var now = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
            if (text.Length == 0)
            {
                return now;
            }

            // Spaces become T unless a T is already present.
            var iso = text.IndexOf('T') >= 0 ? text : text.Replace(" ", "T");
            // Text without an offset is read as local time on this machine and converted to UTC,
            // then written with milliseconds and a Z suffix.
            return System.DateTime.TryParse(
                iso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var parsed)
                ? parsed.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)
                : now;
        }

        /// <summary>
        /// Only a client this provider created is disposed, and repeated calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (disposing && _ownsHttp)
            {
                _http.Dispose();
            }
        }
    }
}
