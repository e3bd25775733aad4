/*
 * Stand-in for the vendor's SIM box with its HTTP API (provider dangdangmao_api), for running and
 * testing here. GET /api.jsp?act=... answers {"Code":1,...} the way DangdangmaoApiProvider reads
 * it: checkID, getPortList, getSmsList, sendSms, setSimPoolByPort, setSimPoolByPhone; any other act
 * gets Code 0. The box has three ports COM1..COM3, each with a SIM pool of four slots (slot 1 in
 * use at start); the SIM in slot S of port P has the number 6391700PPSSS. A message sent to the
 * number in use on one of its ports lands in its own SMS list. Control call: POST /sms with
 * {"port","from","message"} adds an incoming SMS from outside.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SimNest.Stubs.Servers;

public sealed class VendorStub : IAsyncDisposable
{
    private const int PortCount = 3;
    private const int SlotCount = 4;

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed class Port
    {
        public string Name = string.Empty;
        public int Number;
        /// <summary>Pool slot in use, 1-based.</summary>
        public int Slot = 1;
        public string Phone(int slot) => "6391700" + Number.ToString("D2", CultureInfo.InvariantCulture) + slot.ToString("D3", CultureInfo.InvariantCulture);
        public string Iccid => "8963017000" + Number.ToString("D4", CultureInfo.InvariantCulture) + Slot.ToString("D5", CultureInfo.InvariantCulture);
        public string Imsi => "51503" + Number.ToString("D5", CultureInfo.InvariantCulture) + Slot.ToString("D5", CultureInfo.InvariantCulture);
    }

    private sealed record Sms(long ID, string Port, string Phone, string From, string Message, string Time);

    private readonly object _gate = new();
    private readonly List<Port> _ports = new();
    private readonly List<Sms> _sms = new();
    private long _lastId;
    private WebApplication? _app;

    public VendorStub()
    {
        for (var i = 1; i <= PortCount; i++)
            _ports.Add(new Port { Name = "COM" + i.ToString(CultureInfo.InvariantCulture), Number = i });
    }

    /// <summary>http://127.0.0.1:port — the agent's dangdangmao.base_url.</summary>
    public string Url { get; private set; } = string.Empty;

    public async Task StartAsync(int port = 0)
    {
        var app = StubHost.Create(port);
        app.MapGet("/api.jsp", (HttpContext ctx) => Reply(Handle(ctx.Request.Query)));
        app.MapPost("/sms", async (HttpContext ctx) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, default, ctx.RequestAborted);
                var root = doc.RootElement;
                var id = AddIncomingSms(root.GetProperty("port").GetString() ?? string.Empty,
                    root.GetProperty("from").GetString() ?? string.Empty,
                    root.GetProperty("message").GetString() ?? string.Empty);
                return Reply(new { ID = id });
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException || ex is ArgumentException)
            {
                return Results.Text(JsonSerializer.Serialize(new { error = ex.Message }, Json), "application/json; charset=utf-8", null, 400);
            }
        });
        await app.StartAsync();
        _app = app;
        Url = "http://127.0.0.1:" + StubHost.Port(app).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>An SMS from outside arrives on one of the box's ports; returns its ID.</summary>
    public long AddIncomingSms(string port, string from, string message)
    {
        lock (_gate)
        {
            var target = Find(port) ?? throw new ArgumentException("没有这个端口 / no such port: " + port);
            return Add(target, from, message);
        }
    }

    private object Handle(IQueryCollection query)
    {
        string Q(string name) => query[name].ToString().Trim();
        var act = Q("act");
        lock (_gate)
        {
            switch (act)
            {
                case "checkID":
                    return new { Code = 1, StartID = _lastId };

                case "getPortList":
                    return new
                    {
                        Code = 1,
                        List = _ports.Select(p => new
                        {
                            Port = p.Name,
                            State = "已连接",
                            Signal = 20 + p.Number,
                            ICCID = p.Iccid,
                            IMSI = p.Imsi,
                            Phone = p.Phone(p.Slot),
                            Operator = "phl-smart",
                            CountryID = "phl",
                            Index = p.Slot,
                            Model = "EC20"
                        }).ToList()
                    };

                case "getSmsList":
                {
                    long.TryParse(Q("StartID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var start);
                    return new { Code = 1, List = _sms.Where(s => s.ID > start).ToList() };
                }

                case "sendSms":
                {
                    var from = Find(Q("Port"));
                    if (from == null) return Fail("没有这个端口 / no such port: " + Q("Port"));
                    var receiver = Q("Receiver").TrimStart('+');
                    if (receiver.Length == 0) return Fail("缺少 Receiver / Receiver missing");
                    var own = _ports.FirstOrDefault(p => p.Phone(p.Slot) == receiver);
                    if (own == null) return new { Code = 1, Msg = "已发送 / sent" };
                    var id = Add(own, from.Phone(from.Slot), query["Sms"].ToString());
                    return new { Code = 1, ID = id, Msg = "已发送 / sent" };
                }

                case "setSimPoolByPort":
                {
                    var port = Find(Q("Port"));
                    if (port == null) return Fail("没有这个端口 / no such port: " + Q("Port"));
                    if (!int.TryParse(Q("Index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var slot) || slot < 1 || slot > SlotCount)
                        return Fail("槽位超出范围 / slot out of range: " + Q("Index"));
                    port.Slot = slot;
                    return new { Code = 1, Port = port.Name, Index = slot, Phone = port.Phone(slot) };
                }

                case "setSimPoolByPhone":
                {
                    var phone = Q("Phone").TrimStart('+');
                    foreach (var port in _ports)
                        for (var slot = 1; slot <= SlotCount; slot++)
                            if (port.Phone(slot) == phone)
                            {
                                port.Slot = slot;
                                return new { Code = 1, Port = port.Name, Index = slot, Phone = phone };
                            }
                    return Fail("号码不在卡池 / number not in the SIM pool: " + Q("Phone"));
                }

                default:
                    return Fail("不认识的 act / unknown act: " + act);
            }
        }
    }

    /// <summary>Caller holds _gate.</summary>
    private long Add(Port port, string from, string message)
    {
        var sms = new Sms(++_lastId, port.Name, port.Phone(port.Slot), from, message,
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        _sms.Add(sms);
        Console.WriteLine("vendor: 短信 / sms #" + sms.ID.ToString(CultureInfo.InvariantCulture) + " " + sms.From + " -> " + sms.Port + " " + sms.Phone + ": " + message);
        return sms.ID;
    }

    private Port? Find(string name) => _ports.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    private static object Fail(string message) => new { Code = 0, Msg = message };

    private static IResult Reply(object body) =>
        Results.Text(JsonSerializer.Serialize(body, Json), "application/json; charset=utf-8", Encoding.UTF8);

    public async ValueTask DisposeAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
