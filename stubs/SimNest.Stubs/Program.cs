/*
 * The stand-in bench process (replaces the modem rack and the SIM bank, for running here). It opens
 * a pty per device, linked as /dev/ttyUSB101, /dev/ttyUSB102 (modems) and /dev/ttyUSB33 (SIM bank),
 * prints the SIMs, and serves control calls on 127.0.0.1:
 *   POST /sms    {"com":"COM102","from":"+8613912345678","text":"..."}  an SMS from outside
 *   POST /signal {"com":"COM101","rssi":99,"reg":1}                       a modem's signal and registration
 *   GET  /sent                                                            the SMS the modems sent
 * Arguments: --control <url> (default http://127.0.0.1:18700/), --boot-ms <ms> (default 2500).
 * It runs until it is ended (SIGTERM / Ctrl-C), then removes its links.
 */
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using SimNest.Stubs;

var control = "http://127.0.0.1:18700/";
var bench = new DeviceBench();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--control") control = args[i + 1];
    else if (args[i] == "--boot-ms") bench.BootMs = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
}

var links = new List<PtyLink>();
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => links.ForEach(l => l.Dispose()));
using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => links.ForEach(l => l.Dispose()));
foreach (var device in bench.Devices)
{
    links.Add(new PtyLink(device));
    Console.WriteLine($"{device.Com}: {device.Path} → {links[^1].SlavePath}");
}

for (var c = 1; c <= bench.Bank.Channels; c++)
{
    for (var s = 1; s <= bench.Bank.Slots; s++)
    {
        var sim = bench.Bank.SimAt(c, s);
        Console.WriteLine($"卡池 / bank channel {c} slot {s}: " + (sim == null ? "空 / empty" : $"{sim.Iccid} {sim.Imsi} {sim.Number}" + (sim.ShowsNumber ? " (AT+CNUM)" : "")));
    }
}

var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var listener = new HttpListener();
listener.Prefixes.Add(control);
listener.Start();
Console.WriteLine("控制 / control: " + control);
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    object result;
    try
    {
        var call = context.Request.HasEntityBody ? JsonSerializer.Deserialize<ControlCall>(context.Request.InputStream, json)! : new ControlCall();
        result = (context.Request.HttpMethod, context.Request.Url!.AbsolutePath) switch
        {
            ("POST", "/sms") => new { call.Com, Indexes = bench.InjectSms(call.Com, call.From, call.Text) },
            ("POST", "/signal") => Signal(call),
            ("GET", "/sent") => bench.Sent,
            _ => throw new KeyNotFoundException("没有这个控制调用 / no such control call"),
        };
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {call.Com}");
    }
    catch (Exception e)
    {
        context.Response.StatusCode = e is KeyNotFoundException ? 404 : 400;
        result = new { Error = e.Message };
    }

    context.Response.ContentType = "application/json; charset=utf-8";
    JsonSerializer.Serialize(context.Response.OutputStream, result, json);
    context.Response.Close();
}

object Signal(ControlCall call)
{
    bench.SetSignal(call.Com, call.Rssi, call.Reg);
    return new { call.Com, call.Rssi, call.Reg };
}

/// <summary>The body of a control call; each call reads the fields it needs.</summary>
internal sealed class ControlCall
{
    public string Com { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public int Rssi { get; set; } = 23;
    public int Reg { get; set; } = 1;
}
